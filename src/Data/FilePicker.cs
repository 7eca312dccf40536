namespace RalriTor.Data;

using System;
using System.IO;

/// <summary>
/// Native file picking. Wraps the <see cref="NativeDialogs"/> Open File dialogue, filtered by what the caller accepts,
/// and hands the pick over one frame later through <see cref="TakePicked"/>.
/// </summary>
/// <remarks>
/// The picker keeps the absolute path the <c>(fileName, bytes)</c> contract otherwise discards, in
/// <see cref="LastPickedFullPath"/>.
/// </remarks>
public static class FilePicker
{
    /// The absolute path behind the last pick, or null when there was none. The two-value picker contract stays
    /// unchanged.
    public static string? LastPickedFullPath { get; private set; }

    /// A path queued for the next open — consumed by the next <see cref="Open"/> instead of the dialogue, which a
    /// scripted run cannot drive.
    public static void Queue(string path) => queuedPath = path;

    /// Whether a queued path is waiting for the next <see cref="Open"/>.
    public static bool HasQueued => !string.IsNullOrEmpty(queuedPath);

    /// <summary>
    /// Cleared on every take, so a queued path serves exactly one Open.
    /// </summary>
    private static string? queuedPath;

    /// The queued path as a pick — a missing file is logged, not thrown.
    private static (string Name, byte[] Bytes, string? FullPath)? TakeQueued()
    {
        var path = queuedPath;
        // Cleared before any check, so a bad queued path is consumed too and never retried.
        queuedPath = null;
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            if (!File.Exists(path)) { Console.WriteLine("[filepick] queued file does not exist: " + path); return null; }
            // The whole file is read here, so a read error surfaces in the catch below as a logged
            // null pick.
            return (Path.GetFileName(path), File.ReadAllBytes(path), path);
        }
        catch (Exception ex) { Console.WriteLine("[filepick] queued open failed: " + ex.Message); return null; }
    }

    /// <summary>
    /// Picks a file matching <paramref name="accept"/> — the queued path when there is one, else through the native
    /// dialogue — and holds it for <see cref="TakePicked"/>.
    /// </summary>
    public static void Open(string accept)
    {
        // A queued path replaces the dialogue entirely, even when reading it fails and leaves no
        // pick.
        if (HasQueued) { pending = TakeQueued(); return; }
        try
        {
            var full = NativeDialogs.OpenFile(accept);
            // A cancelled dialogue or a vanished file leaves any earlier unclaimed pick in place.
            if (!string.IsNullOrEmpty(full) && File.Exists(full))
            {
                pending = (Path.GetFileName(full), File.ReadAllBytes(full), full);
            }
        }
        catch (Exception ex) { Console.WriteLine("[filepick] open failed: " + ex.Message); }
    }

    /// <summary>
    /// One-frame pickup, consumer-side: the GustUI <c>FilePickerElement</c> calls
    /// this each frame and treats the value as new.
    /// </summary>
    public static (string Name, byte[] Bytes)? TakePicked()
    {
        var p = pending;
        // Cleared on read, so each pick is handed out once; the next frame gets null.
        pending = null;
        // Overwritten on every take, so it goes back to null on a frame with no pick.
        LastPickedFullPath = p?.FullPath;
        return p is { } v ? (v.Name, v.Bytes) : null;
    }

    /// <summary>(human name, bytes, absolute path). The path rides along but is <i>not</i> part of the success payload —
    /// only <see cref="LastPickedFullPath"/> reports it.</summary>
    private static (string Name, byte[] Bytes, string? FullPath)? pending;
}
