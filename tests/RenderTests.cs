/*
 * Exercises offline rendering end to end: pattern bodies and tails, wave-bank decoding, the song
 * mix through effect devices, note bends, modulation routing, preview stretching, tempo detection
 * and playback through the audio bridge. RenderBody, Loudest and Checksum are shared helpers. Each
 * test builds its own song and NaiveSongRenderer at 44100 Hz. Most checks compare sample peaks or
 * derived frequencies against ranges rather than exact samples. The exceptions are the cached-body
 * test and the peaks comparisons, where the expected values are computed by the same routines the
 * code under test uses.
 */
using RalriTor.Audio;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Core.Editing;
using Xunit;

namespace RalriTor.Tests;

public class RenderTests
{
    /// <summary>
    /// Renders one pattern on one channel to completion by feeding the worker 2048-frame slices
    /// until Done, then returns it so callers can read Left, Right and Peaks, or continue into the
    /// tail. Sample rate, bar length, beats per bar, module definitions and graph services all come
    /// from the renderer and song, so the body matches what that renderer would produce.
    /// </summary>
    static PatternRenderWorker RenderBody(NaiveSongRenderer renderer, Song song, Pattern pattern, Channel channel)
    {
        var worker = new PatternRenderWorker(pattern, channel, renderer.SampleRate, renderer.BarFrames, song.ModuleDefinitions, renderer.GraphServices,
            null, true, 0, 64, renderer.BeatsPerBar);
        while (!worker.Done) worker.Advance(2048);
        return worker;
    }

    /// <summary>
    /// Each sample is widened to int before Math.Abs, because Math.Abs on a short throws for
    /// -32768. DefaultIfEmpty(0) makes an empty buffer report 0 instead of Max throwing.
    /// </summary>
    static int Loudest(short[] pcm) => pcm.Select(s => Math.Abs((int)s)).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Builds the body checksum from the same inputs the pattern cache keys on: the pattern, the
    /// channel's generator device, the wave bank, the time-stretch settings and the resolved
    /// stretch algorithm's version. The tests use it to tell a current cached body from a stale
    /// one.
    /// </summary>
    static long Checksum(Song song, Pattern pattern, Channel channel) => PatternCacheChecksum.ComputeBodyChecksum(
        pattern, PatternCacheChecksum.GeneratorDevice(channel), song.WaveBank, song.TimeStretch, StretchAlgorithms.Resolve(song.PitchEngine, null).Version);

    [Fact]
    public void PatternBodiesRenderTheirNotesWithPeaksAndTailAndAKnobChangesChecksumAndSound()
    {
        var song = SynthDemoSong.Build();
        var renderer = new NaiveSongRenderer(song, 44100, true);
        var (synth, drums) = (song.Channels[0], song.Channels[1]);
        var bass = song.Patterns.Find(p => p.Name == "Bassline")!;

        var body = RenderBody(renderer, song, bass, synth);
        // The bassline body is exactly one bar of frames long.
        Assert.Equal(renderer.BarFrames, body.Left.Length);
        Assert.True(Loudest(body.Left) > 3000);
        // Mixes to mono as (l + r) / 65536, which is the channel average scaled to about -1..1; l
        // = r = 16384 gives 0.5. The worker's peaks must equal ComputePeaks over this mix at the
        // 64 columns RenderBody asked for.
        var mono = body.Left.Select((l, i) => (l + body.Right[i]) / 65536f).ToArray();
        Assert.Equal(WaveformPeaksCache.ComputePeaks(mono, 64), body.Peaks);
        // The lead's last note is released at the body's end and rings on in the tail.
        var tail = RenderBody(renderer, song, song.Patterns.Find(p => p.Name == "Lead")!, synth).ContinueAsTail()!;
        while (!tail.Done) tail.Advance(2048);
        // The tail must hold at least one frame and at most one second at 44100 Hz.
        Assert.InRange(tail.TailLeft.Length, 1, 44100);

        // A one-bar pattern with no notes must render exact silence on both sides.
        var empty = RenderBody(renderer, song, new Pattern { LengthBars = 1 }, synth);
        Assert.Equal(0, Loudest(empty.Left) + Loudest(empty.Right));
        // The sampler plays the bank slot a note's pitch names; a slot past the bank plays nothing.
        Assert.True(Loudest(RenderBody(renderer, song, song.Patterns.Find(p => p.Name == "Kick")!, drums).Left) > 10000);
        var pastBank = new Pattern { LengthBars = 1, Notes = { new Note { Pitch = 5, LengthBeats = 1 } } };
        Assert.Equal(0, Loudest(RenderBody(renderer, song, pastBank, drums).Left));

        var before = Checksum(song, bass, synth);
        var device = synth.Chain[0];
        var filter = device.Components.Find(c => c.ModuleTypeId == "synth.filter")!;
        // The cutoff goes to 200 through EditHistory, the same route a user edit takes. The
        // checksum must change, and a fresh render of the same pattern must peak below the first
        // body.
        new EditHistory(song, 200).Do(new SetModuleParamEdit(synth.Id, filter.Id, "cutoff", filter.Params["cutoff"], 200, device.Id));
        Assert.NotEqual(before, Checksum(song, bass, synth));
        Assert.True(Loudest(RenderBody(renderer, song, bass, synth).Left) < Loudest(body.Left));
    }

    [Fact]
    public void AWavPackBankEntryDecodesToTheToneItHoldsAndItsWaveformPeaksMatchItsPcm()
    {
        // tests/data/tone.wv: sox's 0.05 s of a 440 Hz sine at half scale, mono at 8 kHz, packed by the wavpack tool.
        var song = SynthDemoSong.Build();
        // The entry carries only the packed bytes; TryGetBankEntryPcm decodes them on request.
        var entry = new WaveBankEntry { Name = "tone", PcmWv = File.ReadAllBytes(TestData.DataFile("tone.wv")) };
        song.WaveBank.Entries.Add(entry);
        var renderer = new NaiveSongRenderer(song, 44100, true);
        Assert.True(renderer.TryGetBankEntryPcm(entry.Id, out var left, out var right, out var rate));
        // 0.05 s at 8 kHz is 400 frames, and the reported rate stays 8000, so the decoded PCM is
        // not resampled to the renderer's 44100.
        Assert.Equal((400, 8000), (left.Length, rate));
        // A mono source decodes into identical left and right arrays.
        Assert.Equal(left, right);
        // Half scale is about 16384, so the peak must fall between 16000 and 16400.
        Assert.InRange(Loudest(left), 16000, 16400);
        // Counts steps from a negative sample to a non-negative one. 440 Hz over 0.05 s is 22
        // cycles, and the check expects 21 such steps.
        Assert.Equal(21, left.Zip(left.Skip(1)).Count(p => p.First < 0 && p.Second >= 0));

        var cache = new WaveformPeaksCache(8);
        var source = new WaveBankEntryWaveformSource(renderer, entry.Id);
        cache.Register(source);
        // A budget of 1 << 20 is large enough for the single registered source, so exactly one is
        // computed.
        Assert.Equal(1, cache.ComputePending(1 << 20));
        Assert.True(cache.TryGet(source.Id, out var peaks));
        var mono = left.Select((l, i) => (l + right[i]) / 65536f).ToArray();
        // The cached peaks must equal a direct ComputePeaks of the same mono mix, at the column
        // count the cache picks for 400 frames.
        Assert.Equal(WaveformPeaksCache.ComputePeaks(mono, cache.ColumnsFor(mono.Length)), peaks.MinMax);
    }

    [Fact]
    public void SongRendererMixesChannelsThroughTheirEffectsAndPrefersACurrentCachedBody()
    {
        var song = SynthDemoSong.Build();
        var renderer = new NaiveSongRenderer(song, 44100, true);
        // Restarts playback at frame 0 on every call and renders interleaved stereo, so the buffer
        // holds two shorts per frame.
        short[] Play(int frames)
        {
            var pcm = new short[frames * 2];
            renderer.Start(0);
            renderer.Render(pcm, frames);
            return pcm;
        }
        // 22050 frames is half a second of the demo song.
        Assert.True(Loudest(Play(22050)) > 5000);

        // A muting effect device on each channel silences the song; turning its knob back up restores it.
        var mutes = song.Channels.Select(c =>
        {
            // Each channel gets an effect device holding a zero gain and a module of an unknown
            // type. Rendering must still succeed and come out silent.
            var gain = new ModuleInstance { ModuleTypeId = "fx.gain", Params = { ["gain"] = 0f } };
            c.Chain.Add(new ChainDevice { Kind = ChainDeviceKind.Effect, Components = { gain, new ModuleInstance { ModuleTypeId = "fx.unknown" } } });
            return gain;
        }).ToList();
        Assert.Equal(0, Loudest(Play(22050)));
        // All gains return to 1 inside RunExclusive before the next Play.
        renderer.RunExclusive(() => mutes.ForEach(m => m.Params["gain"] = 1f));
        var live = Play(renderer.BarFrames);
        Assert.True(Loudest(live) > 5000);

        // With a current body and tail the clip plays its cached PCM; a stale checksum falls back to live.
        var synth = song.Channels[0];
        var bass = song.Patterns.Find(p => p.Name == "Bassline")!;
        // Removing the drum channel leaves the synth's clips as the only source, so the first
        // samples show whether the cached body was used.
        song.Channels.Remove(song.Channels[1]);
        // One bar of constant 1000 makes a cached body easy to recognise in the output.
        var flat = Enumerable.Repeat((short)1000, renderer.BarFrames).ToArray();
        // An empty tail is set so the bass pattern has both a body and a tail, which is what a
        // cached play needs.
        renderer.SetPatternTailPcm(bass.Id, [], []);
        // The checksum is one off, so the body is stale and the first sample must come from a live
        // render instead of 1000.
        renderer.SetPatternBody(bass.Id, Checksum(song, bass, synth) + 1, PcmBuffer.Create(flat, flat, PcmStore.Compact));
        Assert.NotEqual(1000, Play(4)[0]);
        renderer.SetPatternBody(bass.Id, Checksum(song, bass, synth), PcmBuffer.Create(flat, flat, PcmStore.Compact));
        // With the exact checksum, the first frame is the cached 1000 on both sides, passing
        // unchanged through the effect devices now at gain 1.
        Assert.Equal(new short[] { 1000, 1000 }, Play(1));
    }

    [Fact]
    public void SoundFontInstrumentPlaysTheBuiltInGeneralMidiFont()
    {
        var song = SynthDemoSong.Build();
        var piano = new ChainDevice { Kind = ChainDeviceKind.Instrument, Components = { new ModuleInstance { ModuleTypeId = "synth.soundfont", Params = { ["preset"] = 0 } } } };
        var channel = new Channel { Chain = { piano } };
        song.Channels.Add(channel);
        // The song must name a built-in General MIDI font for the soundfont instrument to load.
        Assert.True(BuiltInSoundFonts.NamedBy(song));
        var renderer = new NaiveSongRenderer(song, 44100, true);
        AudioProbe.OfflineThread = true;
        // One beat of pitch 60 at full velocity must produce a clearly audible body.
        var pattern = new Pattern { LengthBars = 1, Notes = { new Note { Pitch = 60, LengthBeats = 1, Velocity = 1 } } };
        Assert.True(Loudest(RenderBody(renderer, song, pattern, channel).Left) > 1000);
    }

    [Fact]
    public void ANoteBendMovesItsPitch()
    {
        var song = new Song();
        var osc = new ModuleInstance { ModuleTypeId = "synth.osc", Params = { ["wave"] = 0 } };
        var channel = new Channel { Chain = { new ChainDevice { Kind = ChainDeviceKind.Instrument, Components = { osc } } } };
        song.Channels.Add(channel);
        var renderer = new NaiveSongRenderer(song, 44100, true);
        double Hz(List<BendVertex>? bend)
        {
            // Pitch 57 held for the whole four-beat bar on a bare oscillator. Hz measures the left
            // channel's frequency from zero crossings.
            var pattern = new Pattern { LengthBars = 1, Notes = { new Note { Pitch = 57, LengthBeats = 4, Bend = bend } } };
            return PreviewStretch.ZeroCrossingHz(RenderBody(renderer, song, pattern, channel).Left, 44100, 4410, 44100);
        }
        // In MIDI numbering, 69 is 440 Hz, so 57 is an octave lower at 220 Hz.
        Assert.InRange(Hz(null), 215, 225);
        // A +12 semitone bend from beat 0 doubles the frequency to about 440 Hz for the whole
        // note.
        Assert.InRange(Hz([new BendVertex { Beat = 0, Semitones = 12 }]), 430, 450);
    }

    [Fact]
    public void ARoutedEnvelopeOrLfoMovesTheFilterByItsDepthAndAnUnroutedOneAddsNothing()
    {
        // Builds a fresh demo instrument device on every call so routings never carry over. It
        // adds an LFO source, attaches the labelled source to the Filter at the given depth, plays
        // pitch 48 and returns the first 8192 left samples.
        float[] Render(string source, float depth)
        {
            var device = SynthDemoSong.Build().Channels[0].Chain[0];
            ModMatrixMath.AddSource(device, "synth.lfo");
            var from = ModMatrixMath.Sources(device.Components).Find(s => s.Label == source)!;
            ModMatrixMath.Attach(device.Components, device.Wires, from, device.Components.Find(c => c.Name == "Filter")!, null, depth);
            var instrument = ChainSound.Instrument(device, null, new GraphServices(), 44100)!;
            instrument.NoteOn(1, 48, 1);
            var (left, right) = (new float[8192], new float[8192]);
            instrument.Render(left, right);
            return left;
        }
        var dry = Render("Envelope", 0);
        // At depth 0, routing the LFO gives the same samples as routing the envelope, so a
        // zero-depth route adds nothing.
        Assert.Equal(dry, Render("LFO", 0));
        // Any non-zero depth, positive or negative, must change the output.
        Assert.NotEqual(dry, Render("Envelope", 0.5f));
        Assert.NotEqual(dry, Render("LFO", -0.5f));
    }

    [Fact]
    public void PreviewFitKeepsPitchAtTheTargetLengthAndStartsOnTheBarGrid()
    {
        // One second of a 441 Hz sine at 22050 Hz, at an amplitude of 10000.
        var tone = Enumerable.Range(0, 22050).Select(i => (short)(10000 * Math.Sin(i * 2 * Math.PI * 441 / 22050))).ToArray();
        // Fits 22050 source frames to 88200 frames at 44100 Hz, which is two seconds and twice the
        // source duration. The pitch must stay at 441 Hz rather than halving.
        var (l, r) = PreviewStretch.Fit(tone, tone, 0, tone.Length, 22050, 44100, 88200, true, StretchAlgorithms.Default);
        Assert.Equal((88200, 88200), (l.Length, r.Length));
        Assert.InRange(PreviewStretch.ZeroCrossingHz(l, 44100, 0, -1), 430, 452);
        // An algorithm name the registry doesn't know must throw ArgumentException.
        Assert.Throws<ArgumentException>(() => PreviewStretch.Fit(tone, tone, 0, 100, 22050, 44100, 100, true, "other"));

        // 2.5 normalises to 2, 100 to 4, and NaN to 1.
        Assert.Equal((2d, 4d, 1d), (PreviewTiming.NormaliseMultiplier(2.5), PreviewTiming.NormaliseMultiplier(100), PreviewTiming.NormaliseMultiplier(double.NaN)));
        // With the last flag false the phase offset is 0; with it true the same inputs give 250
        // frames.
        Assert.Equal(0, PreviewTiming.PhaseOffsetFrames(5.25, 1000, 4000, false));
        Assert.Equal(250, PreviewTiming.PhaseOffsetFrames(5.25, 1000, 4000, true));
        // Compared to six decimal places.
        Assert.Equal(-0.5, PreviewTiming.PhaseErrorBars(8.5, 5, 2), 6);
    }

    [Fact]
    public void TempoJobFindsAClickTrackTempoNearTheSongTempoInWholeBars()
    {
        // Clicks every half second (120 BPM) over 8 s: 4 bars. Against a 60 BPM song the octave below is chosen.
        var clicks = Enumerable.Range(0, 22050 * 8).Select(i => i % 11025 < 200 ? (float)Math.Sin(i * 0.3) : 0f).ToArray();
        SampleTempoResult Detect(double songBpm)
        {
            var job = new SampleTempoInput(clicks, 22050, clicks.Length, songBpm).CreateJob();
            // Step(8) returns true once detection has finished.
            while (!job.Step(8)) { }
            return job.Result;
        }
        var found = Detect(125);
        // 120 BPM over 8 s is 16 beats, which is four bars of four beats.
        Assert.Equal((120d, 4d), (Math.Round(found.Bpm, 3), found.Bars));
        Assert.Equal(60, Detect(60).Bpm, 3);
        // 100 silent samples must finish in one step with None. If the step isn't done the
        // expression yields null, and the assertion fails.
        Assert.Equal(SampleTempoResult.None, new SampleTempoInput(new float[100], 22050, 100, 120).CreateJob() is var j && j.Step(8) ? j.Result : null);
    }

    [Fact]
    public void DemoSongPlaysThroughTheBridgeAndFallsSilentAfterStop()
    {
        var song = SynthDemoSong.Build();
        // The bridge holds the renderer and song as shared state, so play, stop and position all
        // refer to this song.
        SongAudioBridge.AttachRenderer(new NaiveSongRenderer(song, 44100, true), song);
        SongAudioBridge.RequestPlay(0, false);
        Assert.True(SongAudioBridge.IsPlaying);
        // Records how much output was written before playback so Loudest checks only new samples.
        var before = WaveOut.Written().Length;
        WaveOut.Pump(900);
        Assert.True(WaveOut.Loudest(WaveOut.Written(), before) > 5000);
        // After the pump, the position must be past 0.05 bars but within the demo's first two
        // bars.
        Assert.InRange(SongAudioBridge.PositionBars, 0.05, 2);

        SongAudioBridge.RequestStop();
        Assert.False(SongAudioBridge.IsPlaying);
        WaveOut.AssertFallsSilent();
    }
}
