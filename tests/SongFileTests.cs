using RalriTor.Data;
using Xunit;

namespace RalriTor.Tests;

[Collection("graphics")]
public class SongFileTests(GraphicsFixture fixture) : DemoSongWindow(fixture)
{
    [Fact]
    public void SaveAsWritesACleanProjectSaveRewritesItAndOpenBringsTheSavedSongBackWhileATextFileIsRefused()
    {
        var dir = TestData.NewFolder("songs");
        SongRepository.CurrentProjectPath = null;
        var menu = new SequencerView(root, input, new SequencerModel()).MenuSections();
        song.Name = "Round trip";
        SongRepository.MarkSongDirty();

        var path = Path.Combine(dir, "a.ezproj");
        SaveFilePicker.Queue(path);
        Choose(menu, "File", "Save as...");
        Assert.True(File.Exists(path));
        Assert.Equal(path, SongRepository.CurrentProjectPath);
        Assert.False(SongRepository.IsSongDirty);
        var saved = File.ReadAllBytes(path);

        song.Bpm = 97;
        SongRepository.MarkSongDirty();
        Choose(menu, "File", "Save");
        Assert.Equal(saved, File.ReadAllBytes(path + ".bak"));
        Assert.False(SongRepository.IsSongDirty);

        var text = Path.Combine(dir, "notes.txt");
        File.WriteAllText(text, "not a song");
        FilePicker.Queue(text);
        Choose(menu, "File", "Open...");
        Assert.Same(song, SongRepository.Song);

        FilePicker.Queue(path);
        Choose(menu, "File", "Open...");
        Assert.NotSame(song, SongRepository.Song);
        Assert.Equal(("Round trip", 97.0), (SongRepository.Song!.Name, SongRepository.Song.Bpm));
        Assert.Equal(path, SongRepository.CurrentProjectPath);
    }
}
