/*
 * Exercises the shared SongRepository with a live demo song: background rendering of pattern faces
 * and their peaks, loop-slice peaks, the autosave recovery copy and the play-in-time loop player.
 * The repository is static, so Loaded resets it to a fresh demo song for each test. Until drives
 * the repository's pumps every 20 ms until a condition holds, failing after 30 s. Work scheduled
 * by a test only completes while those pumps run.
 */
using System.Reflection;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests;

public class RepositoryTests
{
    /// <summary>The repository loaded the way the game starts it, with the demo song (another test may have opened a song).</summary>
    static Song Loaded()
    {
        // Reads TestData.Root for its side effect before the repository loads.
        _ = TestData.Root;
        // Loading must already be Ready when this call returns.
        SongRepository.EnsureLoading(new HttpClient());
        Assert.Equal(SongRepository.LoadState.Ready, SongRepository.State);
        // Switches to a fresh demo song, because another test may have left its own song open.
        SongRepository.SwitchToSong(SynthDemoSong.Build());
        return SongRepository.Song!;
    }

    static void Until(Func<bool> done, string what)
    {
        var until = Environment.TickCount64 + 30000;
        while (!done())
        {
            Assert.True(Environment.TickCount64 < until, "timed out waiting for " + what);
            // The false pump is the ordinary one; the edit test passes true to flush faces held
            // back by an edit.
            SongRepository.PumpDeferredPatternFaces(false);
            SongRepository.PumpNeededPatternPcm();
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void RepositoryLoadsTheDemoSongAndAScheduledFaceGetsPeaksAndANewChecksumAfterAnEdit()
    {
        var song = Loaded();
        var (synth, bass) = (song.Channels[0], song.Patterns.Find(p => p.Name == "Bassline")!);
        // Reads the bass pattern's cached body checksum, or 0 while no cache entry exists yet.
        long Checksum() => song.PatternRenderCache.Find(e => e.PatternId == bass.Id)?.BodyChecksum ?? 0;

        var face = SongRepository.SchedulePatternFace(bass, synth);
        // Waits for both the cache entry and the face's column-0 peaks.
        Until(() => Checksum() != 0 && SongRepository.PeaksCache.TryGet(new WaveformSourceId(face, 0), out _), "the face");
        var first = Checksum();
        PcmBuffer body = default!;
        // The cached body must be retrievable under exactly the checksum recorded for it.
        Assert.True(SongRepository.Renderer!.TryGetPatternBody(bass.Id, first, ref body));

        var note = bass.Notes[0];
        // Raises the first note by 5 semitones, keeping its start and length.
        SongRepository.GetOrCreateHistory(song).Do(new ChangeNoteEdit(bass.Id, note.Id, note.Pitch, note.StartBeats, note.LengthBeats,
            note.Pitch + 5, note.StartBeats, note.LengthBeats));
        SongRepository.SchedulePatternFace(bass, synth);
        // The edit holds the re-render back; playback starting flushes it.
        Assert.Equal(1, SongRepository.DeferredPatternFaceCount);
        SongRepository.PumpDeferredPatternFaces(true);
        // The re-render must store a body under a new checksum.
        Until(() => Checksum() != first, "the edited face");
        Assert.True(SongRepository.Renderer.TryGetPatternBody(bass.Id, Checksum(), ref body));
    }

    [Fact]
    public void LoopSliceWaveformPeaksMatchTheLoopPcm()
    {
        Loaded();
        var key = Guid.NewGuid();
        // The pattern i * 7 % 20000 - 10000 spans -10000 to 9999. The right side is half the left,
        // so a mix that dropped a side would not match.
        var left = Enumerable.Range(0, 8000).Select(i => (short)(i * 7 % 20000 - 10000)).ToArray();
        var right = left.Select(s => (short)(s / 2)).ToArray();
        SongRepository.Renderer!.SetLoopPcm(key, left, right);
        SongRepository.EnsureWaveformSource(key, 1);
        WaveformPeaks peaks = null!;
        Until(() => SongRepository.PeaksCache.TryGet(new WaveformSourceId(key, 1), out peaks), "the peaks");
        // Slice 1's peaks must come from frames 2000 to 3999 only, mixed the same way as the
        // renderer's mono.
        var mono = Enumerable.Range(2000, 2000).Select(i => (left[i] + right[i]) / 65536f).ToArray();
        Assert.Equal(WaveformPeaksCache.ComputePeaks(mono, SongRepository.PeaksCache.ColumnsFor(mono.Length)), peaks.MinMax);
    }

    [Fact]
    public void AnEditLeavesARecoveryCopyThatReadsBackStaysAsItIsWhileOfferedAndASaveClearsItAndTheOffer()
    {
        var song = Loaded();
        var lead = song.Patterns.Find(p => p.Name == "Lead")!;
        SongRepository.GetOrCreateHistory(song).Do(new AddNoteEdit(lead.Id, new Note { Pitch = 90, StartBeats = 1, LengthBeats = 1 }));
        // Keeps writing until a recovery copy is on offer, since the copy follows the edit
        // asynchronously.
        Until(() =>
        {
            AutosaveRecovery.WriteIfChanged();
            return AutosaveRecovery.Pending() != null;
        }, "the recovery copy");
        Assert.Equal("Synth demo", AutosaveRecovery.Pending()!.Name);
        // A crash that cut the metadata short still leaves the copy on offer.
        var meta = AppDataRoot.Folder("recovery", "recovery.json");
        var text = File.ReadAllText(meta);
        // Cutting the metadata file in half makes Pending fall back to the name "Recovered song"
        // while still offering the copy.
        File.WriteAllText(meta, text[..(text.Length / 2)]);
        Assert.Equal("Recovered song", AutosaveRecovery.Pending()!.Name);
        File.WriteAllText(meta, text);
        // The recovered bytes deserialize as a song whose Lead pattern holds the pitch 90 note.
        using (var stream = new MemoryStream(AutosaveRecovery.ReadBytes()!))
            Assert.Contains(SongSerializer.Read(stream).Patterns.Find(p => p.Id == lead.Id)!.Notes, n => n.Pitch == 90);

        // Offered after a crash, the copy stays as it is through later edits until a save takes it and the offer away.
        var copy = AutosaveRecovery.ReadBytes();
        // Calls the game's private OfferRecoveryCopy through reflection, as startup after a crash
        // would.
        typeof(RalriTorGame).GetMethod("OfferRecoveryCopy", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        var offer = Assert.Single(Toasts.Kept, t => t.ActionLabel == "Restore");
        SongRepository.GetOrCreateHistory(song).Do(new AddNoteEdit(lead.Id, new Note { Pitch = 91, StartBeats = 2, LengthBeats = 1 }));
        // Fifty writes, 10 ms apart, after a further edit must leave the offered copy
        // byte-for-byte unchanged.
        for (int i = 0; i < 50; i++, Thread.Sleep(10)) AutosaveRecovery.WriteIfChanged();
        Assert.Equal(copy, AutosaveRecovery.ReadBytes());
        // Saving clears the dirty flag, removes the Restore toast and deletes the copy and its
        // metadata.
        SongRepository.MarkSongSaved(SongRepository.StampForSave(song));
        Assert.DoesNotContain(offer, Toasts.Kept);
        Assert.False(SongRepository.IsSongDirty);
        Assert.Null(AutosaveRecovery.Pending());
        Assert.Null(AutosaveRecovery.ReadBytes());
    }

    [Fact]
    public void PlayInTimeFitsADeclaredSlotToTheSongAndPlaysAnUnknownOneAsItIs()
    {
        var song = Loaded();
        var kick = song.WaveBank.Entries[0];
        Assert.True(SongRepository.Renderer!.TryGetBankEntryPcm(kick.Id, out var left, out var right, out var rate));
        // The demo kick declares no tempo, so it plays as it is and is marked not in time.
        PlayInTime.Play("kick", left, right, 0, left.Length, rate, kick.Id, PlayInTime.BankEntryBars(kick));
        Assert.Equal("tempo unknown", PlayInTime.Last!.Why);
        Assert.False(PlayInTime.Last.InTime);

        // A one-bar tone at 100 BPM fitted to the song's bar.
        var tone = Enumerable.Range(0, 105840).Select(i => (short)(8000 * Math.Sin(i * 0.05))).ToArray();
        PlayInTime.Play("tone", tone, tone, 0, tone.Length, 44100, Guid.NewGuid(), 1);
        // Fitting happens in the background, so the test waits until the tone becomes the last
        // played entry.
        Until(() => PlayInTime.Last!.Key == "tone", "the fitted loop");
        Assert.True(PlayInTime.Last!.InTime);
        // The target length is one song bar at the engine rate.
        Assert.Equal(RalriTor.Audio.SongTiming.BarFrames(song, RalriTor.Audio.SongAudioBridge.EngineRate), PlayInTime.Last.TargetFrames);
        Assert.True(PlayInTime.IsLooping("tone"));
        PlayInTime.Stop();
        Assert.False(PlayInTime.IsLooping("tone"));
    }
}
