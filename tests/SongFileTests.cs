/*
 * Drives the sequencer's File menu through queued file pickers: Save as writes a project and
 * clears the dirty flag, and Save keeps the previous file as a .bak. Open refuses a text file, but
 * a project file replaces the song and closes the old song's module panel. A drop of both files
 * opens the song and shows one refusal prompt.
 */
using GustUI.Elements;
using Microsoft.Xna.Framework;
using RalriTor.Data;
using Xunit;

namespace RalriTor.Tests;

[Collection("graphics")]
public class SongFileTests(GraphicsFixture fixture) : DemoSongWindow(fixture)
{
    [Fact]
    public void SaveAsWritesACleanProjectSaveRewritesItAndOpenOrADropBringsTheSavedSongBackClosingTheOldSongsPanelWhileATextFileIsRefused()
    {
        var dir = TestData.NewFolder("songs");
        // With no current path, Save as is the step that sets it.
        SongRepository.CurrentProjectPath = null;
        var view = new SequencerView(root, input, new SequencerModel());
        view.AttachFileCommands();
        var menu = view.MenuSections();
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
        // Saving again keeps the previous bytes as a .bak beside the project.
        Assert.Equal(saved, File.ReadAllBytes(path + ".bak"));
        Assert.False(SongRepository.IsSongDirty);

        var text = Path.Combine(dir, "notes.txt");
        File.WriteAllText(text, "not a song");
        FilePicker.Queue(text);
        Choose(menu, "File", "Open...");
        // Opening a text file leaves the current song in place.
        Assert.Same(song, SongRepository.Song);

        // Sets the static Current game through reflection so opening a song can close its module
        // panel. It is reset to null afterwards.
        typeof(RalriTorGame).GetProperty(nameof(RalriTorGame.Current))!.SetValue(null, game);
        game.OpenModuleUi(synth.Id, device.Id);
        FilePicker.Queue(path);
        Choose(menu, "File", "Open...");
        Assert.NotSame(song, SongRepository.Song);
        Assert.Equal(("Round trip", 97.0), (SongRepository.Song!.Name, SongRepository.Song.Bpm));
        Assert.Equal(path, SongRepository.CurrentProjectPath);
        Assert.Null(game.OpenModulePanel);
        // Only the Sequencer window is left open.
        Assert.Equal(["Sequencer"], root.Children.OfType<ModalWindowElement>().Select(w => w.Title));
        typeof(RalriTorGame).GetProperty(nameof(RalriTorGame.Current))!.SetValue(null, null);

        // Dropped together, the song opens and the text file is refused once.
        var opened = SongRepository.Song;
        view.Update(0);
        // Drops the text file and the project together at one screen point; FileDrops.Pump
        // processes them.
        DropImport.EnqueuePaths([text, path], new Vector2(640, 400));
        FileDrops.Pump();
        Assert.NotSame(opened, SongRepository.Song);
        var prompt = Assert.Single(root.Children.OfType<ModalWindowElement>(), w => w.Title == "Can't use that here");
        Assert.Contains(Tree(prompt), e => TextOf(e) == "Sequencer doesn't know what to do with .txt files.");
    }
}
