using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using RalriTor.Audio;
using RalriTor.Data;
using Selbevex.Core;
using static GustUI.Managers.InputManager;

namespace RalriTor;

/// <summary>The game's wave pickers, file drops, bank-entry conversions and microphone recorder.</summary>
public partial class RalriTorGame
{
    private WavePickerView? wavePicker, samplePicker;
    private OpenAlCapture? recorder;
    private MemoryStream recorded = new();
    private double recordedSeconds;

    /// <summary>Routes OS file drops through DropImport/FileDrops and binds the recorder's shortcut; once, at start.</summary>
    private void InitializeWavePickers()
    {
        DropImport.Attach(Window);
        ShortcutRegistry.Add("Sequencer", new KeyboardShortcut(Keys.R, KeyboardModifiers.Control), ToggleRecording,
            "Record from the audio input into a new wave (again to stop)");
    }

    /// <summary>Once a frame: delivers drops, runs the open pickers, stamps detected tempos, drains the recorder.</summary>
    private void UpdateWavePickers(GameTime gameTime)
    {
        FileDrops.Pump();
        wavePicker?.Update(gameTime);
        samplePicker?.Update(gameTime);
        SampleTempoBackground.Pump();
        DrainRecorder(gameTime.ElapsedGameTime.TotalSeconds);
    }

    /// <summary>Opens the wave picker on a pattern, for the channel whose clip plays it.</summary>
    public void OpenWavePicker(Guid patternId)
    {
        CloseWavePicker();
        var song = SongRepository.Song;
        var channel = song?.Channels.Find(c => c.Clips.Exists(k => k.PatternId == patternId));
        // A picker made for a missing pattern closes itself at once, so none is made.
        if (channel == null || !song!.Patterns.Exists(p => p.Id == patternId))
        {
            Console.WriteLine($"[wavepicker] no channel plays pattern {patternId}");
            return;
        }
        wavePicker = new WavePickerView(root, this, patternId, channel.Id);
    }

    /// <summary>Closes the pattern's wave picker.</summary>
    public void CloseWavePicker()
    {
        var picker = wavePicker;
        wavePicker = null;
        picker?.Close();
    }

    /// <summary>Opens the wave picker for another chooser; with no song it only closes the selection.</summary>
    public void OpenSamplePicker(WaveSlotSelection selection)
    {
        CloseSamplePicker();
        if (SongRepository.Song == null || selection == null) { selection?.Close(); return; }
        samplePicker = new WavePickerView(root, this, selection);
    }

    /// <summary>Closes the chooser's wave picker.</summary>
    public void CloseSamplePicker()
    {
        var picker = samplePicker;
        samplePicker = null;
        picker?.Close();
    }

    /// <summary>Splits a bank entry at its onsets into pads (new slots) that a new drum channel plays in place, as one
    /// undoable edit; returns the status line.</summary>
    public string ChopBankEntry(Guid entryId)
    {
        if (BankAudio(entryId) is not (var song, var entry, var left, var right, var rate)) return "That wave has no audio to convert.";
        var onsets = Onsets(Mono(left, right), rate);
        var pattern = new Pattern { Name = entry.Name + " kit" };
        var pads = new List<WaveBankEntry>();
        for (int i = 0; i < onsets.Count; i++)
        {
            int from = onsets[i], to = i + 1 < onsets.Count ? onsets[i + 1] : left.Length;
            var pcm = new byte[(to - from) * 4];
            for (int f = from; f < to; f++)
                (pcm[(f - from) * 4], pcm[(f - from) * 4 + 1], pcm[(f - from) * 4 + 2], pcm[(f - from) * 4 + 3])
                    = ((byte)left[f], (byte)(left[f] >> 8), (byte)right[f], (byte)(right[f] >> 8));
            pads.Add(new WaveBankEntry { Name = $"{entry.Name} pad {i + 1}", Pcm = pcm, SampleRate = rate });
            pattern.Notes.Add(new Note { Pitch = song.WaveBank.Entries.Count + i, StartBeats = Beats(song, from, rate), LengthBeats = Beats(song, to - from, rate) });
        }
        return AddChannel(song, "Sampler", pattern, pads, $"{pads.Count} pad{(pads.Count == 1 ? "" : "s")}");
    }

    /// <summary>Reads a bank entry's pitch track into the notes of a new instrument channel, as one undoable edit;
    /// returns the status line.</summary>
    public string MelodyBankEntry(Guid entryId)
    {
        if (BankAudio(entryId) is not (var song, var entry, var left, var right, var rate)) return "That wave has no audio to convert.";
        var mono = Mono(left, right);
        var pattern = new Pattern { Name = entry.Name + " melody" };
        const int Window = 2048, Hop = 1024;
        Note? open = null;
        for (int at = 0; at + Window <= mono.Length; at += Hop)
        {
            int? pitch = PitchAt(mono, at, Window, rate);
            if (open != null && pitch == (int)open.Pitch) { open.LengthBeats += Beats(song, Hop, rate); continue; }
            if (pitch is not int p) { open = null; continue; }
            pattern.Notes.Add(open = new Note { Pitch = p, StartBeats = Beats(song, at, rate), LengthBeats = Beats(song, Hop, rate) });
        }
        // A note shorter than two hops is a glitch between steadier pitches.
        pattern.Notes.RemoveAll(n => n.LengthBeats < Beats(song, 2 * Hop, rate) - 1e-9);
        if (pattern.Notes.Count == 0) return $"\"{entry.Name}\" has no steady pitch to turn into notes.";
        return AddChannel(song, "Synth", pattern, [], $"{pattern.Notes.Count} note{(pattern.Notes.Count == 1 ? "" : "s")}");
    }

    /// <summary>The song, the entry and its decoded audio; null when there is none.</summary>
    private static (Song, WaveBankEntry, short[], short[], int)? BankAudio(Guid entryId)
    {
        var song = SongRepository.Song;
        var entry = song?.WaveBank.Entries.Find(e => e.Id == entryId);
        if (entry == null || SongRepository.Renderer?.TryGetBankEntryPcm(entryId, out var left, out var right, out int rate) != true
            || left.Length == 0 || rate <= 0) return null;
        return (song!, entry, left, right, rate);
    }

    private static float[] Mono(short[] left, short[] right)
    {
        var mono = new float[Math.Min(left.Length, right.Length)];
        for (int i = 0; i < mono.Length; i++) mono[i] = (left[i] + right[i]) / 65536f;
        return mono;
    }

    private static double Beats(Song song, int frames, int rate) => frames / (double)rate * song.Bpm / 60;

    /// <summary>Where hits start: the first sound, then each hop of 512 frames whose level jumps past twice the
    /// hop before it (and a tenth of the loudest), at least 0.1 s apart; at most 16.</summary>
    internal static List<int> Onsets(float[] mono, int rate)
    {
        const int Hop = 512;
        var level = new float[mono.Length / Hop];
        for (int h = 0; h < level.Length; h++)
        {
            float sum = 0;
            for (int i = h * Hop; i < (h + 1) * Hop; i++) sum += mono[i] * mono[i];
            level[h] = MathF.Sqrt(sum / Hop);
        }
        float floor = level.DefaultIfEmpty(0).Max() / 10;
        var onsets = new List<int>();
        for (int h = 0; h < level.Length && onsets.Count < 16; h++)
            if (level[h] > floor && (onsets.Count == 0 || level[h] > 2 * level[h - 1] && (h * Hop - onsets[^1]) > rate / 10))
                onsets.Add(h * Hop);
        if (onsets.Count == 0) onsets.Add(0);
        return onsets;
    }

    /// <summary>The MIDI note of the strongest period (50..1000 Hz) in a window, or null when it is quiet or unpitched.</summary>
    internal static int? PitchAt(float[] mono, int at, int window, int rate)
    {
        double energy = 0;
        for (int i = at; i < at + window; i++) energy += mono[i] * mono[i];
        if (energy / window < 1e-4) return null;
        // Correlation per lag; past the lobe around lag 0 (where it first dips below zero), the period is the first
        // peak within a tenth of the highest, so a multiple of the period does not win over the period itself.
        int maxLag = Math.Min(rate / 50, window / 2), dip = 0;
        var score = new double[maxLag + 2];
        for (int lag = rate / 2000; lag <= maxLag + 1; lag++)
        {
            double sum = 0;
            for (int i = at; i + lag < at + window; i++) sum += mono[i] * mono[i + lag];
            score[lag] = sum / (energy * (window - lag) / window);
            if (dip == 0 && score[lag] <= 0) dip = lag;
        }
        if (dip == 0 || dip > maxLag) return null;
        double top = score.Skip(dip).Take(maxLag - dip + 1).Max();
        int best = Array.FindIndex(score, dip, s => s >= top * 0.9);
        while (best < maxLag && score[best + 1] > score[best]) best++;
        return score[best] < 0.5 ? null : (int)Math.Round(69 + 12 * Math.Log2(rate / (double)best / 440));
    }

    /// <summary>Adds a channel playing <paramref name="pattern"/> from bar 0 on a catalogue instrument of the
    /// category, with the pads it plays, as one undoable edit.</summary>
    private static string AddChannel(Song song, string category, Pattern pattern, List<WaveBankEntry> pads, string what)
    {
        var instrument = InstrumentCatalog.All.First(e => !e.IsEffect && e.Category == category);
        var device = new ChainDevice { Name = instrument.Name, Kind = ChainDeviceKind.Instrument, MaxVoices = 8 };
        ModuleMaterializer.Materialize(device, instrument.BuildDefinition());
        double beats = pattern.Notes.Max(n => n.StartBeats + n.LengthBeats);
        pattern.LengthBars = Math.Max(1, Math.Ceiling(beats / PatternBeats.PerBar));
        var channel = new Channel { Name = pattern.Name, Chain = { device } };
        channel.Clips.Add(new LoopClip { PatternId = pattern.Id, Bar = 0, LengthBars = (int)pattern.LengthBars });
        SongRepository.GetOrCreateHistory(song)!.Do(new AddChannelEdit(channel, pattern, pads));
        Console.WriteLine($"[wavepicker] made channel \"{channel.Name}\": {what}");
        return $"Made the channel \"{channel.Name}\" ({instrument.Name}, {what}); undo takes it away again";
    }

    /// <summary>Adds a channel, its pattern and the wave-bank pads it plays.</summary>
    private sealed class AddChannelEdit(Channel channel, Pattern pattern, List<WaveBankEntry> pads) : IEdit
    {
        public string Description => $"make the channel \"{channel.Name}\"";

        public string? Apply(Song song)
        {
            song.WaveBank.Entries.AddRange(pads);
            song.Patterns.Add(pattern);
            song.Channels.Add(channel);
            return null;
        }

        public void Revert(Song song)
        {
            song.Channels.Remove(channel);
            song.Patterns.Remove(pattern);
            foreach (var pad in pads) song.WaveBank.Entries.Remove(pad);
        }
    }

    /// <summary>Starts recording from the default audio input, or stops and adds the take to the wave bank as a new
    /// slot (one undoable edit).</summary>
    public void ToggleRecording()
    {
        if (recorder == null)
        {
            recorder = OpenAlCapture.TryOpen(44100, TimeSpan.FromMilliseconds(100), out var error);
            if (recorder == null) { Toasts.Keep("Could not record: " + error, ToastKind.Problem); return; }
            (recorded, recordedSeconds) = (new MemoryStream(), 0);
            StatusBar.ShowTransient($"Recording from \"{recorder.Name}\" at {recorder.SampleRate} Hz — Ctrl+R stops");
            return;
        }
        DrainRecorder(1 / 60.0);
        var capture = recorder;
        recorder = null;
        capture.Stop();
        var mono = recorded.ToArray();
        var song = SongRepository.Song;
        if (mono.Length < 2 || song == null) { StatusBar.ShowTransient("Nothing was recorded"); return; }
        // 16-bit mono becomes the bank's interleaved stereo: each sample twice.
        var pcm = new byte[mono.Length / 2 * 4];
        for (int i = 0; i + 1 < mono.Length; i += 2)
            (pcm[2 * i], pcm[2 * i + 1], pcm[2 * i + 2], pcm[2 * i + 3]) = (mono[i], mono[i + 1], mono[i], mono[i + 1]);
        var entry = new WaveBankEntry { Name = "Recording " + DateTime.Now.ToString("HH.mm.ss"), Pcm = pcm, SampleRate = capture.SampleRate };
        SongRepository.GetOrCreateHistory(song)!.Do(new AddWaveBankEntryEdit(entry));
        StatusBar.ShowTransient($"Recorded \"{entry.Name}\" ({DurationText.OfFrames(pcm.Length / 4, entry.SampleRate)}) into slot {song.WaveBank.Entries.Count - 1}");
    }

    /// <summary>Moves what the input captured since the last frame (<paramref name="seconds"/> ago) into the take:
    /// never more than the time recorded so far (plus 0.1 s) can hold, so the take lasts as long as the recording did
    /// even from an input that hands over more at once; the rest waits in the device.</summary>
    private void DrainRecorder(double seconds)
    {
        if (recorder == null) return;
        recordedSeconds += seconds;
        long room = (long)((recordedSeconds + 0.1) * recorder.SampleRate) - recorded.Length / 2;
        if (room <= 0) return;
        var buffer = new byte[Math.Min(room, recorder.SampleRate) * 2];
        recorded.Write(buffer, 0, recorder.Read(buffer));
    }
}
