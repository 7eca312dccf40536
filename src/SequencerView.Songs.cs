using GustUI.Models;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework.Input;
using RalriTor.Data;
using Selbevex.Core;
using Selbevex.Services;
using static GustUI.Managers.InputManager;

namespace RalriTor;

/// <summary>The sequencer's File section: open, save and save as.</summary>
public sealed partial class SequencerView
{
    private static readonly KeyboardShortcut OpenKeys = new(Keys.O, KeyboardModifiers.Control),
        SaveKeys = new(Keys.S, KeyboardModifiers.Control), SaveAsKeys = new(Keys.S, KeyboardModifiers.Control, KeyboardModifiers.Shift);

    /// <summary>The File menu: Open..., Save and Save as..., with their shortcuts.</summary>
    private MenuItemModel FileSection() => new()
    {
        Text = "File",
        SubItems = new List<MenuItemModel>
        {
            new() { Text = "Open...", Shortcut = OpenKeys, Action = _ => OpenSong() },
            new() { Text = "Save", Shortcut = SaveKeys, Action = _ => SaveSong(SongRepository.CurrentProjectPath) },
            new() { Text = "Save as...", Shortcut = SaveAsKeys, Action = _ => SaveSong(null) },
        },
    };

    /// <summary>Binds the File section's shortcuts and opens song files dropped on the sequencer; once, at start.</summary>
    public void AttachFileCommands()
    {
        ShortcutRegistry.Add("Sequencer", OpenKeys, () => OpenSong(), "Open a song file");
        ShortcutRegistry.Add("Sequencer", SaveKeys, () => SaveSong(SongRepository.CurrentProjectPath), "Save the song (asks for a file the first time)");
        ShortcutRegistry.Add("Sequencer", SaveAsKeys, () => SaveSong(null), "Save the song to a new file");
        content.AddTrait<FileDropTrait>().Set(TVFileDrop.For([AtomicFile.ProjectExtension],
            drop => { if (FileDrops.ReadBytes(drop) is { } bytes) OpenSong(drop.Name, bytes, drop.Path); }));
    }

    /// <summary>Asks for a project file and makes it the current song.</summary>
    private static void OpenSong()
    {
        FilePicker.Open(AtomicFile.ProjectExtension);
        if (FilePicker.TakePicked() is { } pick) OpenSong(pick.Name, pick.Bytes, FilePicker.LastPickedFullPath);
    }

    /// <summary>Reads a project file and makes it the current song, saved to <paramref name="path"/>; a file that is not
    /// a project is refused with a message and the current song stays.</summary>
    private static void OpenSong(string name, byte[] bytes, string? path)
    {
        Song song;
        try
        {
            using var stream = new MemoryStream(bytes);
            song = SongSerializer.Read(stream);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[song] could not open \"{name}\": {FailureSummary.Describe(ex)}");
            Toasts.Keep($"Could not open \"{name}\": {FailureSummary.UserMessage(ex)}", ToastKind.Problem);
            return;
        }
        SongRepository.SwitchToSong(song);
        SongRepository.CurrentProjectPath = path;
        Console.WriteLine($"[song] opened \"{song.Name}\" from {path ?? name}");
    }

    /// <summary>Writes the song to <paramref name="path"/>, or to a file the user picks when it is null or blank; a
    /// written song is clean (its recovery copy goes), a cancelled pick changes nothing, a failed write is shown.</summary>
    private static void SaveSong(string? path)
    {
        if (SongRepository.Song is not { } song) return;
        var stamp = SongRepository.StampForSave(song);
        using var bytes = new MemoryStream();
        SongSerializer.Capture(song).WriteTo(bytes);
        if (!string.IsNullOrEmpty(path)) SaveFilePicker.Queue(path);
        var outcome = SaveFilePicker.Save(string.IsNullOrWhiteSpace(song.Name) ? null : song.Name + AtomicFile.ProjectExtension, bytes.ToArray());
        if (outcome.Failed) Toasts.Keep($"Could not save \"{song.Name}\": {outcome.Error}", ToastKind.Problem);
        if (outcome.Path == null) return;
        SongRepository.CurrentProjectPath = outcome.Path;
        SongRepository.MarkSongSaved(stamp);
        Console.WriteLine($"[song] saved \"{song.Name}\" to {outcome.Path}");
    }
}
