/*
 * Builds the song shown at start in code, without loading a file. A synth device is created, and
 * its components and wires, taken from the copy that SongSerializer.Copy returns, become a palette
 * definition whose id is the device's SourceDefinitionId, linking the two. A sample channel plays
 * a wave-bank entry whose PCM is synthesised here as a decaying, downward-swept sine. Patterns are
 * built from (pitch, start, length) tuples, and clips place them bar by bar on the two channels.
 */
using System.Buffers.Binary;

namespace Selbevex.Core;

/// <summary>
/// The song shown at start, over eight bars: a synth channel whose instrument is built from the "Demo Synth"
/// definition in the song's palette (osc → filter "in" → gain "in", envelope → gain "gain"), and a sample channel
/// whose <c>sampler.bank</c> instrument (<see cref="PatternEditorKind.Sampler"/>) plays the wave-bank slot a note's pitch names.
/// </summary>
public static class SynthDemoSong
{
    /// <summary>
    /// Samples per second, used both to synthesise the kick and as the wave-bank entry's sample
    /// rate.
    /// </summary>
    private const int Rate = 44100;

    /// <summary>Builds a new copy of the demo song.</summary>
    public static Song Build()
    {
        var song = new Song { Name = "Synth demo", Author = "RalriTor", Bpm = 120 };

        var synth = SynthDevice();
        // The definition takes its lists from this copy rather than from synth itself, so the
        // definition and the device on the channel hold different list objects.
        var graph = SongSerializer.Copy(synth);
        var definition = new ModuleDefinition
        {
            Id = synth.SourceDefinitionId!.Value, Name = synth.Name, Category = "Synth", MaxVoices = synth.MaxVoices,
            Description = "A one-oscillator subtractive synth.", Components = graph.Components, Wires = graph.Wires,
        };
        song.ModuleDefinitions.Add(definition);

        var sampler = new ChainDevice { Name = "Sample Player", Kind = ChainDeviceKind.Instrument, MaxVoices = 8, PatternEditor = PatternEditorKind.Sampler };
        sampler.Components.Add(new ModuleInstance { Name = "Sample Player", ModuleTypeId = "sampler.bank", Params = { ["gain"] = 1f } });

        // The only wave-bank entry, so it is slot 0, which every note of the kick pattern names
        // with pitch 0.
        song.WaveBank.Entries.Add(new WaveBankEntry { Name = "Generated kick", Pcm = Kick(), SampleRate = Rate });

        // Tuples are (pitch, start beat, length in beats); the bassline is one bar of four notes.
        var bass = Pattern("Bassline", 1, (36, 0, 0.5), (36, 1, 0.5), (43, 2, 0.5), (41, 3, 0.5));
        var lead = Pattern("Lead", 2, (60, 0, 1), (63, 1, 1), (67, 2, 1.5), (70, 4, 0.5), (67, 4.5, 0.5), (63, 5, 2), (62, 7, 1));
        var kick = Pattern("Kick", 1, (0, 0, 0.5), (0, 1, 0.5), (0, 2, 0.5), (0, 3, 0.5));
        song.Patterns.AddRange(new[] { bass, lead, kick });

        var synthChannel = new Channel { Name = "Synth", Chain = { synth } };
        // The bassline repeats in all eight bars, and the two-bar lead is layered on bars 4 and 6,
        // covering bars 4 to 7.
        for (int bar = 0; bar < 8; bar++) synthChannel.Clips.Add(Clip(bass, bar));
        synthChannel.Clips.Add(Clip(lead, 4));
        synthChannel.Clips.Add(Clip(lead, 6));
        var sampleChannel = new Channel { Name = "Drums", Chain = { sampler } };
        for (int bar = 0; bar < 8; bar++) sampleChannel.Clips.Add(Clip(kick, bar));
        song.Channels.Add(synthChannel);
        song.Channels.Add(sampleChannel);
        return song;
    }

    private static ChainDevice SynthDevice()
    {
        var osc = new ModuleInstance { Name = "Oscillator", ModuleTypeId = "synth.osc", Params = { ["wave"] = 1f, ["detune"] = 0f, ["level"] = 0.8f } };
        var filter = new ModuleInstance { Name = "Filter", ModuleTypeId = "synth.filter", Params = { ["cutoff"] = 2400f, ["resonance"] = 0.3f } };
        var env = new ModuleInstance { Name = "Envelope", ModuleTypeId = "synth.env", Params = { ["attack"] = 0.005f, ["decay"] = 0.2f, ["sustain"] = 0.6f, ["release"] = 0.25f } };
        var gain = new ModuleInstance { Name = "Amp", ModuleTypeId = "synth.gain", Params = { ["gain"] = 0.7f } };
        return new ChainDevice
        {
            Name = "Demo Synth", Kind = ChainDeviceKind.Instrument, MaxVoices = 8, SourceDefinitionId = new Guid("f0c7de30-0001-4000-8000-000000000001"),
            Components = { osc, filter, env, gain },
            Wires =
            {
                new Wire { FromModuleId = osc.Id, ToModuleId = filter.Id, ToPortId = "in" },
                new Wire { FromModuleId = filter.Id, ToModuleId = gain.Id, ToPortId = "in" },
                new Wire { FromModuleId = env.Id, ToModuleId = gain.Id, ToPortId = "gain" },
            },
        };
    }

    /// <summary>
    /// Every note gets velocity 0.9; only pitch, start and length vary.
    /// </summary>
    private static Pattern Pattern(string name, double bars, params (float Pitch, double Start, double Length)[] notes)
    {
        var pattern = new Pattern { Name = name, LengthBars = bars };
        foreach (var (pitch, start, length) in notes)
            pattern.Notes.Add(new Note { Pitch = pitch, StartBeats = start, LengthBeats = length, Velocity = 0.9f });
        return pattern;
    }

    /// <summary>
    /// A clip spans the pattern's length rounded up to whole bars, so a 1.5-bar pattern would take
    /// 2.
    /// </summary>
    private static LoopClip Clip(Pattern pattern, int bar) =>
        new() { PatternId = pattern.Id, Bar = bar, LengthBars = (int)Math.Ceiling(pattern.LengthBars) };

    /// <summary>A 0.4 s kick: a sine swept from 150 Hz to 45 Hz under an exponential decay, 16-bit stereo.</summary>
    private static byte[] Kick()
    {
        // 44100 × 2 / 5 = 17640 frames, 0.4 s; four bytes per frame hold a 16-bit left and right
        // sample.
        int frames = Rate * 2 / 5;
        var pcm = new byte[frames * 4];
        double phase = 0;
        for (int i = 0; i < frames; i++)
        {
            double t = (double)i / Rate;
            // The frequency is added into the phase sample by sample, so the sweep stays
            // continuous: 150 Hz at t = 0, about 50 Hz at t = 0.1 s, settling towards 45 Hz.
            phase += 2 * Math.PI * (45 + 105 * Math.Exp(-t * 30)) / Rate;
            // The amplitude decays as e^(-9t) under a 0.9 ceiling: about 0.37 of full scale at t =
            // 0.1 s.
            short sample = (short)(Math.Sin(phase) * Math.Exp(-t * 9) * 0.9 * short.MaxValue);
            // The same sample is written to both channels in little-endian order, so the kick is
            // mono in a stereo buffer.
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4), sample);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4 + 2), sample);
        }
        return pcm;
    }
}
