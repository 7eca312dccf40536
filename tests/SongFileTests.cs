using GustUI.Elements;
using GustUI.Managers;
using RalriTor.Data;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests;

public class SongFileTests
{
    [Fact]
    public void SaveAsWritesACleanProjectSaveRewritesItAndOpenBringsTheSavedSongBackWhileATextFileIsRefused()
    {
        var dir = TestData.NewFolder("songs");
        SongRepository.EnsureLoading(new HttpClient());
        SongRepository.SwitchToSong(SynthDemoSong.Build());
        SongRepository.CurrentProjectPath = null;
        var file = new SequencerView(new WindowElement(), new InputManager(), new SequencerModel()).MenuSections()[0].SubItems;
        void Choose(string text) => file.Single(i => i.Text == text).Action(null!);
        var song = SongRepository.Song!;
        song.Name = "Round trip";
        SongRepository.MarkSongDirty();

        var path = Path.Combine(dir, "a.ezproj");
        SaveFilePicker.Queue(path);
        Choose("Save as...");
        Assert.True(File.Exists(path));
        Assert.Equal(path, SongRepository.CurrentProjectPath);
        Assert.False(SongRepository.IsSongDirty);
        var saved = File.ReadAllBytes(path);

        song.Bpm = 97;
        SongRepository.MarkSongDirty();
        Choose("Save");
        Assert.Equal(saved, File.ReadAllBytes(path + ".bak"));
        Assert.False(SongRepository.IsSongDirty);

        var text = Path.Combine(dir, "notes.txt");
        File.WriteAllText(text, "not a song");
        FilePicker.Queue(text);
        Choose("Open...");
        Assert.Same(song, SongRepository.Song);

        FilePicker.Queue(path);
        Choose("Open...");
        Assert.NotSame(song, SongRepository.Song);
        Assert.Equal(("Round trip", 97.0), (SongRepository.Song!.Name, SongRepository.Song.Bpm));
        Assert.Equal(path, SongRepository.CurrentProjectPath);
    }
}
