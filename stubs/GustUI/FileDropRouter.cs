// Stand-in for the GustUI library, which can't be had here: routing OS file drops to the element under the pointer.
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace GustUI.Managers;

/// <summary>One dropped file: its name, its path and/or bytes, and where it landed.</summary>
public class DroppedFileEventArgs
{
    private readonly string path;
    private byte[] bytes;

    /// <summary>A file by name, with a path to read or the bytes themselves, and the drop point (null: the pointer).</summary>
    public DroppedFileEventArgs(string name, string path, byte[] bytes, Vector2? point)
    {
        Name = name;
        this.path = path;
        this.bytes = bytes;
        Point = point;
    }

    /// <summary>The file name.</summary>
    public string Name { get; }
    /// <summary>The dropped file's path; null when only bytes were dropped.</summary>
    public string Path => path;
    /// <summary>The bytes, read from the path on first use (which may throw).</summary>
    public byte[] Bytes => bytes ??= File.ReadAllBytes(path);
    internal Vector2? Point { get; }
}

/// <summary>What became of a drop.</summary>
public enum FileDropOutcome
{
    Delivered,
    Claimed,
    Missed,
}

/// <summary>Hands a drop (or a drag passing over) to the nearest element with a <see cref="FileDropTrait"/> under the point.</summary>
public static class FileDropRouter
{
    internal static Element Lit { get; private set; }

    /// <summary>Lights the target that would take the dragged file, or none.</summary>
    public static void DragOver(Element root, DroppedFileEventArgs args)
    {
        ModalWindowElement walk = null;
        Lit = Target(root, args, ref walk);
    }

    /// <summary>Unlights the target.</summary>
    public static void EndDrag() => Lit = null;

    /// <summary>Delivers the file to the target under its point; <paramref name="walk"/> is set to the window it reached.</summary>
    public static FileDropOutcome Drop(Element root, DroppedFileEventArgs args, ref ModalWindowElement walk)
    {
        Lit = null;
        var target = Target(root, args, ref walk);
        if (target != null)
        {
            target.Find<FileDropTrait>().Value().Deliver(args);
            return FileDropOutcome.Delivered;
        }
        return walk != null ? FileDropOutcome.Claimed : FileDropOutcome.Missed;
    }

    private static Element Target(Element root, DroppedFileEventArgs args, ref ModalWindowElement walk)
    {
        var mouse = StaticResources.InputManager?.CurrentMouseState ?? default;
        var hit = InputManager.HitTest(root, args.Point ?? new Vector2(mouse.X, mouse.Y));
        walk = null;
        Element target = null;
        for (var e = hit; e != null; e = e.Parent)
        {
            if (target == null && e.Find<FileDropTrait>()?.Value() is { } drop && drop.Accepts(args.Name)) target = e;
            if (walk == null && e is ModalWindowElement window) walk = window;
        }
        return target;
    }
}
