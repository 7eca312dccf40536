namespace RalriTor.Data;

using System;
using System.Collections.Generic;
using RalriTor;
using GustUI.Elements;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Extensions;
using GustUI.TraitValues;
using static GustUI.UIFont;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// The game's side of GustUI's file-drop path (§Architecture — no file dialogue). GustUI knows a drop landed on a
/// <see cref="FileDropTrait"/> element and hands the file to it; what it cannot know is <i>which</i> files a window
/// wants — so the window says so (<c>FileDrop.Accept</c> in its props) and we refuse, with a sentence, what
/// it didn't ask for. The only thing standing between "dropped into the field" and "went through" is those props.
///
/// <para>Deliberately desktop-only and at the drop boundary: a browser denies drags into a canvas, so nothing here is
/// reached on the web build — audio import still drives the browser's own dialogue, by design.</para>
/// </summary>
public static class FileDrops
{
    /// <summary>The audio a channel accepts.</summary>
    public static readonly string[] AudioExtensions = { ".wav", ".mp3", ".ogg", ".flac", ".aiff", ".aif" };

    /// <summary>The artwork a song accepts.</summary>
    public static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

    /// <summary>Whether the name carries one of the <see cref="AudioExtensions"/>. Delegates the extension rule to
    /// GustUI so the rule has one home.</summary>
    public static bool IsAudio(string name) => Array.IndexOf(AudioExtensions, TVFileDrop.ExtensionOf(name)) >= 0;

    /// <summary>Whether the drop is a song Library's import can take — a context-limited question, since the importer
    /// set lives in the service on the other end of a drop, not in this file.</summary>
    public static bool IsSongImport(string name)
    {
        // Without a started registry no importer exists to ask, so every name is refused rather
        // than throwing.
        if (!ServiceHost.Started || ServiceHost.Registry == null) return false;
        // Extensions are compared case-insensitively, so ".WAV" from the importer list matches
        // ".wav" from the name.
        string ext = TVFileDrop.ExtensionOf(name);
        foreach (var (_, importer) in ServiceHost.Registry.SongImporters())
            foreach (var e in importer.ImportExtensions)
                if (string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Null until the root window exists; every entry point below returns early or falls back when
    /// it is.
    /// </summary>
    private static Element? Root => StaticResources.RootWindow;

    /// <summary>
    /// A point in client pixels → GustUI screen coordinates, scaled by the root's logical width against the client
    /// width. Exposed for tests.
    /// </summary>
    public static Vector2 ClientToGustUi(int clientX, int clientY)
    {
        float logicalWidth = Root?.GetSize().X ?? 0f;
        int clientWidth = RalriTorGame.Current?.Window?.ClientBounds.Width ?? 0;
        // The scale stays 1 when either width is unknown or degenerate, so the point passes
        // through unscaled instead of dividing by zero. With a 2560-pixel client over a 1280-wide
        // root the scale is 2, and client (800, 400) becomes (400, 200).
        float scale = logicalWidth > 1f && clientWidth > 1 ? clientWidth / logicalWidth : 1f;
        return new Vector2(clientX / scale, clientY / scale);
    }

    /// <summary>
    /// Where the pointer is now, in GustUI coordinates, or null when it is outside the client area.
    /// </summary>
    public static Vector2? MousePoint()
    {
        try
        {
            var mouse = Microsoft.Xna.Framework.Input.Mouse.GetState();
            var client = RalriTorGame.Current?.Window?.ClientBounds;
            var bounds = client ?? new Rectangle();
            // A missing window gives an empty rectangle, which this check turns into null like any
            // point outside the client area.
            if (bounds.Width <= 0 || bounds.Height <= 0
                || mouse.X < 0 || mouse.Y < 0 || mouse.X >= bounds.Width || mouse.Y >= bounds.Height)
                return null;
            return ClientToGustUi(mouse.X, mouse.Y);
        }
        catch (Exception ex)
        {
            // A mouse read that throws is logged and treated as "no point", so a drop still queues
            // without a position.
            Console.WriteLine("[drop] could not read the mouse: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A path dragged from the OS is over the window — highlight its drop site before the user lets go.
    /// </summary>
    public static void DragOver(string path, Vector2 point)
    {
        // An empty path cannot be routed, and with no root there is nothing to light.
        if (Root == null || string.IsNullOrEmpty(path)) return;
        FileDropRouter.DragOver(Root, new DroppedFileEventArgs(NameOf(path), path, null, point));
    }

    /// <summary>The drag entered nothing, left, or ended — clear the lit drop site. Harmless when nothing was lit.</summary>
    public static void EndDrag() => FileDropRouter.EndDrag();

    /// <summary>The name a window is asked about — the file name, or the path itself for a Splice asset handle or a
    /// path without one.</summary>
    private static string NameOf(string path)
    {
        // A Splice asset handle has no file name of its own; the whole handle is what a window is
        // asked about.
        if (path.StartsWith(DroppedFileWaveSource.AssetPrefix, StringComparison.Ordinal)) return path;
        string name = Path.GetFileName(path);
        // A path ending in a separator yields an empty file name, so the path itself stands in.
        return name is { Length: > 0 } ? name : path;
    }

    /// <summary>
    /// Called once a frame on the UI thread: take whatever the host thread queued and deliver it to this frame's element
    /// tree, then tell the user in one sentence what a window could not use.
    /// </summary>
    public static void Pump()
    {
        if (Root == null) return;
        // Allocated only on the first claimed drop, so a frame with no refusals allocates nothing.
        List<(ModalWindowElement Walk, string Name)>? claimed = null;
        // Passed by ref, so the router reports which window each drop reached; it carries over
        // between drops in the same batch.
        ModalWindowElement? walk = null;
        // Drains everything queued since the last frame, including drops that arrive while this
        // loop runs.
        for (var dropped = DropImport.Take(); dropped != null; dropped = DropImport.Take())
        {
            var drop = new DroppedFileEventArgs(dropped.Name, dropped.Path, dropped.Bytes, dropped.Point);
            FileDropOutcome outcome;
            try
            {
                outcome = FileDropRouter.Drop(Root, drop, ref walk);
            }
            catch (Exception ex)
            {
                // One bad file must not poison the batch.
                Console.WriteLine($"[drop] {dropped.Name}: {FailureSummary.Describe(ex)}");
                // The toast is kept, not transient, so the user sees which file failed even when
                // the batch held others.
                Toasts.Keep("Could not use \"" + dropped.Name + "\": " + FailureSummary.UserMessage(ex), ToastKind.Problem);
                continue;
            }
            Console.WriteLine($"[drop] {dropped.Name} at {(dropped.Point is { } at ? $"{(int)at.X},{(int)at.Y}" : "no point")} -> {walk?.ActiveTitle ?? "no window"}: {outcome}");
            // A claimed outcome with no window has nobody to name in a sentence, so it is not
            // recorded.
            if (outcome == FileDropOutcome.Claimed && walk != null)
                (claimed ??= new List<(ModalWindowElement Walk, string Name)>()).Add((walk, dropped.Name));
        }
        // Nothing refused this frame, so no prompt.
        if (claimed == null) return;
        // The refusal that actually happened, *in that window*, as one sentence: the first window's, with the names
        // that window was handed.
        var target = claimed[0].Walk;
        // Only names handed to the first refusing window are listed; refusals from other windows
        // in the same batch are logged but not shown.
        var names = new List<string>();
        foreach (var (window, name) in claimed)
            if (ReferenceEquals(window, target)) names.Add(name);
        PromptModal.Tell(
            Root as WindowElement,
            "Can't use that here",
            RefusalMessage(WindowName(target), names)
        );
    }

    /// <summary>The live window's name, for a sentence — its <c>ActiveTitle</c> with the per-song half ("One Way — 2
    /// stems") dropped, because a refusal belongs to the *window* and "Mixer — 2 stems doesn't know what to do with
    /// that" is two things at once. <c>"This window"</c> when it has no title, rather than a window grammar that
    /// assumes a noun.</summary>
    private static string WindowName(ModalWindowElement window)
    {
        string title = window.ActiveTitle ?? "";
        // Only a dash at index 1 or later cuts, so a title that starts with the separator is kept
        // whole. "Mixer — 2 stems" becomes "Mixer".
        int dash = title.IndexOf(" — ", StringComparison.Ordinal);
        if (dash > 0) title = title[..dash];
        title = title.Trim();
        return title.Length > 0 ? title : "This window";
    }

    /// <summary>
    /// The bytes a drop carries. Null when reading them fails (and toasts, because a silently ignored drop is the
    /// failure this exists to stop).
    /// </summary>
    public static byte[]? ReadBytes(DroppedFileEventArgs drop)
    {
        // Only the Bytes getter runs inside the try, so any exception it throws is reported to the
        // user instead of escaping to the caller.
        try { return drop.Bytes; }
        catch (Exception ex)
        {
            Console.WriteLine("[drop] read failed: " + FailureSummary.Describe(ex));
            Toasts.Keep("Could not read \"" + drop.Name + "\": " + FailureSummary.UserMessage(ex), ToastKind.Problem);
            return null;
        }
    }

    /// <summary>
    /// The refusal sentence, factored out of <see cref="Pump"/> so the grammar can be asserted without standing up a
    /// window tree (§Testing): names the window and lists the types refused — once each; an extensionless name is quoted:
    /// <c>Mixer doesn't know what to do with .vst files.</c>
    /// </summary>
    public static string RefusalMessage(string windowName, IEnumerable<string> fileNames)
    {
        var refused = new List<string>();
        foreach (var raw in fileNames)
        {
            // A null name is read as empty, so it has no extension and ends up quoted as "".
            var ext = Path.GetExtension(raw ?? "").ToLowerInvariant();
            var what = ext.Length > 0 ? ext : "\"" + raw + "\"";
            // Extensions are lowercased before de-duplication, so "a.WAV" and "b.wav" give one
            // ".wav".
            if (!refused.Contains(what)) refused.Add(what);
        }
        // Three types read ".vst, .dll or .exe"; two read ".vst or .dll"; an empty list falls back
        // to "these files".
        var typeList = refused.Count switch
        {
            0 => "these",
            1 => refused[0],
            _ => string.Join(", ", refused.GetRange(0, refused.Count - 1)) + " or " + refused[^1],
        };
        return windowName + " doesn't know what to do with " + typeList + " files.";
    }
}
