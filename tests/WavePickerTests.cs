/*
 * Tests for the wave picker: audio decoding, tempo and key taken from dropped file names, the drop
 * queue shared across threads, importing drops into the song's wave bank, placing a note from a
 * pick, and microphone capture. The song, the root element and the graphics collection come from
 * DemoSongWindow.
 */
using System.Runtime.InteropServices;
using GustUI.Elements;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using RalriTor.Audio;
using RalriTor.Data;
using Xunit;

namespace RalriTor.Tests;

[Collection("graphics")]
public class WavePickerTests(GraphicsFixture fixture) : DemoSongWindow(fixture)
{
    [Fact]
    public void DecodeAudioReadsOggAsStereoAndRefusesJunk()
    {
        var (pcm, rate, frames) = WavePickerView.DecodeAudio(File.ReadAllBytes(TestData.DataFile("tone.ogg")));
        // The PCM holds four bytes per frame for the stereo output, so the byte length must be
        // exactly frames * 4.
        Assert.Equal((8000, frames * 4), (rate, pcm.Length));
        // About a quarter second at 8000 Hz; the frame count is only checked loosely.
        Assert.InRange(frames, 1900, 2100);
        Assert.Contains(pcm, b => b != 0);
        var junk = Assert.Throws<InvalidDataException>(() => WavePickerView.DecodeAudio("not audio at all"u8.ToArray()));
        Assert.StartsWith("not an audio file", junk.Message);
    }

    [Fact]
    public void DroppedFileNamesGiveTempoAndKeyWithinRange()
    {
        var item = DroppedFileWaveSource.For("/s/Pad_F#min_90bpm_Loop_140BPM.wav").Item;
        // The name keeps the underscores but loses the folder and extension. When two bpm tokens
        // appear, the later 140BPM wins over 90bpm, case ignored, and "min" becomes "m".
        Assert.Equal(("Pad_F#min_90bpm_Loop_140BPM", 140f, "F#m"), (item.Name, item.Bpm, item.Key));
        item = DroppedFileWaveSource.For("/s/Hit_Bbmaj_400bpm.ogg").Item;
        // 400 bpm is out of range, so Bpm stays null, while "maj" yields the bare key.
        Assert.Equal((null, "Bb"), (item.Bpm, item.Key));
        // With a space instead of an underscore, the key token is not recognised.
        Assert.Null(DroppedFileWaveSource.For("/s/Pad F#min.wav").Item.Key);
    }

    [Fact]
    public void ADroppedSpliceHandleIsQueuedUnderTheWholeHandleAndDropsFromTheWindowThreadAllArrive()
    {
        // A handle with a scheme is queued as one whole name, and the queue is empty after one
        // Take.
        DropImport.EnqueuePaths(["splice-asset:https://h/s.wav"], null);
        Assert.Equal("splice-asset:https://h/s.wav", DropImport.Take()!.Name);
        Assert.Null(DropImport.Take());

        // The native hook queues on its own thread while the loop takes.
        var dropper = Task.Run(() => { for (int i = 0; i < 100000; i++) DropImport.EnqueuePaths(["/d/" + i + ".wav"], null); });
        var names = new List<string>();
        while (!dropper.IsCompleted)
            if (DropImport.Take() is { } next) names.Add(next.Name);
        while (DropImport.Take() is { } rest) names.Add(rest.Name);
        // Each Name is the bare file name without its folder.
        Assert.Equal(Enumerable.Range(0, 100000).Select(i => i + ".wav"), names);
    }

    [Fact]
    public void DroppedAudioIsAddedInOrderOthersAreRefusedAndAPickMakesOneFullNote()
    {
        var kick = song.Patterns.Single(p => p.Name == "Kick");
        var picker = new WavePickerView(root, null!, kick.Id, song.Channels[1].Id);
        root.Update();
        var dir = TestData.NewFolder("drops");
        File.WriteAllBytes(Path.Combine(dir, "one.wav"), AudioTests.Wav(1, 1, 16, new byte[2000]));
        File.Copy(TestData.DataFile("tone.ogg"), Path.Combine(dir, "two.ogg"));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
        DropImport.EnqueuePaths(new[] { "one.wav", "two.ogg", "notes.txt" }.Select(n => Path.Combine(dir, n)), new Vector2(640, 400));
        // Pump hands the queued drops on, and the text file raises the refusal prompt.
        FileDrops.Pump();

        var prompt = root.Children.OfType<ModalWindowElement>().Single(w => w.Title == "Can't use that here");
        // Entries arrive while Update runs, so the loop polls for up to 10 seconds.
        for (var end = Environment.TickCount64 + 10000; song.WaveBank.Entries.Count < 3 && Environment.TickCount64 < end;)
        {
            picker.Update(new GameTime());
            Thread.Sleep(10);
        }
        // The existing generated entry stays first, and the dropped files follow in drop order.
        Assert.Equal(["Generated kick", "one.wav", "two.ogg"], song.WaveBank.Entries.Select(e => e.Name));

        var modal = root.Children.OfType<ModalWindowElement>().Single(w => w.Title.StartsWith("Wave picker - Kick"));
        var row = modal.Children["content"].Children["wavepicker-list"].Children["wave-row-" + song.WaveBank.Entries[2].Id];
        // Invoking the row's release handler is the same as clicking it to pick that wave.
        row.ElementTrait<OnMouseRelease>().Value().Invoke(null!);
        var note = Assert.Single(kick.Notes);
        // The pick replaces any notes with one note from beat 0 to beat 4.
        Assert.Equal((2f, 0.0, 4.0), (note.Pitch, note.StartBeats, note.LengthBeats));
        prompt.Close();
        picker.Close();
        Assert.DoesNotContain(modal, root.Children);
    }

    /// <summary>ALSA's default device is a file plugin whose capture reads a 440 Hz tone (see WaveOut.Install).</summary>
    [Fact]
    public void CaptureRecordsTheFileMicrophone()
    {
        var capture = OpenAlCapture.TryOpen(44100, TimeSpan.FromMilliseconds(100), out var error);
        Assert.True(capture != null, error);
        var taken = new List<short>();
        var buffer = new byte[44100];
        // Reads until 22050 mono samples, half a second at 44100 Hz, or until 5 seconds pass.
        for (var end = Environment.TickCount64 + 5000; taken.Count < 22050 && Environment.TickCount64 < end; Thread.Sleep(20))
            taken.AddRange(MemoryMarshal.Cast<byte, short>(buffer.AsSpan(0, capture.Read(buffer))).ToArray());
        capture.Stop();
        Assert.Equal((44100, 1), (capture.SampleRate, capture.Channels));
        Assert.InRange(taken.Max(), 16000, 16384);
        // 440 Hz crosses zero upwards about 220 times in half a second.
        int rising = Enumerable.Range(1, 22049).Count(i => taken[i - 1] < 0 && taken[i] >= 0);
        Assert.InRange(rising, 215, 225);
    }
}
