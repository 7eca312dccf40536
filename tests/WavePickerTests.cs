using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GustUI.Elements;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Theme;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using RalriTor.Audio;
using RalriTor.Data;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests;

/// <summary>The stand-in microphone: ALSA's default device is a file plugin whose capture reads
///  <see cref="Raw"/> (a 440 Hz tone, 16-bit mono at 44100 Hz), set up as the test assembly loads.</summary>
static class FileMicrophone
{
    public static string Raw = "";

    [ModuleInitializer]
    internal static void Install()
    {
        var dir = Path.Combine(TestData.Root, "mic");
        Directory.CreateDirectory(dir);
        Raw = Path.Combine(dir, "mic.raw");
        var tone = new byte[44100 * 2 * 3];
        for (int i = 0; i < tone.Length / 2; i++)
            BitConverter.TryWriteBytes(tone.AsSpan(i * 2), (short)(Math.Sin(2 * Math.PI * 440 * i / 44100) * 16384));
        File.WriteAllBytes(Raw, tone);
        var conf = Path.Combine(dir, "asound.conf");
        File.WriteAllText(conf, $"pcm.!default {{ type file slave.pcm {{ type null }} file \"/dev/null\" infile \"{Raw}\" format \"raw\" }}\n");
        setenv("ALSA_CONFIG_PATH", conf, 1);
    }

    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);
}

[Collection("graphics")]
public class WavePickerTests
{
    private readonly WindowElement root = new();

    public WavePickerTests(GraphicsFixture fixture)
    {
        _ = TestData.Root;
        root.ElementTrait<SizeTrait>().Set(new TVVector(1280, 760));
        StaticResources.Initialize(fixture.Game.GraphicsDevice, root, new InputManager(), new ThemeColors());
        SongRepository.EnsureLoading(new HttpClient());
        SongRepository.SwitchToSong(SynthDemoSong.Build());
    }

    private static string Ogg([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "data", "tone.ogg");

    private static byte[] Wav() => AudioTests.Wav(1, 1, 16, new byte[2000]);

    [Fact]
    public void DecodeAudioReadsWavAndOggAsStereoAndRefusesJunk()
    {
        var (pcm, rate, frames) = WavePickerView.DecodeAudio(Wav());
        Assert.Equal((22050, 1000, 4000), (rate, frames, pcm.Length));
        (pcm, rate, frames) = WavePickerView.DecodeAudio(File.ReadAllBytes(Ogg()));
        Assert.Equal(8000, rate);
        Assert.InRange(frames, 1900, 2100);
        Assert.Contains(pcm, b => b != 0);
        var junk = Assert.Throws<InvalidDataException>(() => WavePickerView.DecodeAudio("not audio at all"u8.ToArray()));
        Assert.StartsWith("not an audio file", junk.Message);
    }

    [Fact]
    public void DroppedFileNamesGiveTempoAndKeyWithinRange()
    {
        var item = DroppedFileWaveSource.For("/s/Pad_F#min_90bpm_Loop_140BPM.wav").Item;
        Assert.Equal(("Pad_F#min_90bpm_Loop_140BPM", 140f, "F#m"), (item.Name, item.Bpm, item.Key));
        item = DroppedFileWaveSource.For("/s/Hit_Bbmaj_400bpm.ogg").Item;
        Assert.Equal((null, "Bb"), (item.Bpm, item.Key));
        Assert.Null(DroppedFileWaveSource.For("/s/Pad F#min.wav").Item.Key);
    }

    [Fact]
    public void DropImportQueuesInOrderByFileNameAndSkipsEmptyPaths()
    {
        DropImport.EnqueuePaths(["/x/b.wav", "", "splice-asset:https://h/s.wav", "/y/a.ogg"], null);
        Assert.Equal(["b.wav", "splice-asset:https://h/s.wav", "a.ogg"],
            new[] { DropImport.Take(), DropImport.Take(), DropImport.Take() }.Select(d => d!.Name));
        Assert.Null(DropImport.Take());
    }

    [Fact]
    public void DroppedAudioIsAddedInOrderOthersAreRefusedAndAPickMakesOneFullNote()
    {
        var song = SongRepository.Song!;
        var drums = song.Channels[1];
        var kick = song.Patterns.Single(p => p.Name == "Kick");
        var picker = new WavePickerView(root, null!, kick.Id, drums.Id);
        root.Update();
        var dir = TestData.NewFolder("drops");
        File.WriteAllBytes(Path.Combine(dir, "one.wav"), Wav());
        File.Copy(Ogg(), Path.Combine(dir, "two.ogg"));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
        DropImport.EnqueuePaths(new[] { "one.wav", "two.ogg", "notes.txt" }.Select(n => Path.Combine(dir, n)), new Vector2(640, 400));
        FileDrops.Pump();

        var prompt = root.Children.OfType<ModalWindowElement>().Single(w => w.Title == "Can't use that here");
        for (var end = Environment.TickCount64 + 10000; song.WaveBank.Entries.Count < 3 && Environment.TickCount64 < end;)
        {
            picker.Update(new GameTime());
            Thread.Sleep(10);
        }
        Assert.Equal(["Generated kick", "one.wav", "two.ogg"], song.WaveBank.Entries.Select(e => e.Name));

        var modal = root.Children.OfType<ModalWindowElement>().Single(w => w.Title.StartsWith("Wave picker - Kick"));
        var row = modal.Children["content"].Children["wavepicker-list"].Children["wave-row-" + song.WaveBank.Entries[2].Id];
        row.ElementTrait<OnMouseRelease>().Value().Invoke(null!);
        var note = Assert.Single(kick.Notes);
        Assert.Equal((2f, 0.0, 4.0), (note.Pitch, note.StartBeats, note.LengthBeats));
        prompt.Close();
        picker.Close();
        Assert.DoesNotContain(modal, root.Children);
    }

    [Fact]
    public void CaptureRecordsTheFileMicrophone()
    {
        var capture = OpenAlCapture.TryOpen(44100, TimeSpan.FromMilliseconds(100), out var error);
        Assert.True(capture != null, error);
        var taken = new List<short>();
        var buffer = new byte[44100];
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
