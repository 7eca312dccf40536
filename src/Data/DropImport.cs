using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace RalriTor.Data;

/// <summary>
/// Native file drop → the UI thread.
///
/// <para>GustUI surfaces a native drop through <see cref="Microsoft.Xna.Framework.GameWindow.FileDrop"/>, which
/// the host raises on its window-proc thread. The rest of the game runs on the XNA loop, so we buffer here and the game
/// drains the buffer once per frame on the UI thread. Nothing here builds UI, touches the store, or decodes a file.</para>
///
/// <para>Identity is the file <i>name</i>, never <c>record Dropped</c>'s structural <c>GetHashCode</c>/<c>Equals</c>:
/// that record hashes its <c>byte[]</c> member by reference, so the <i>same file dropped twice</i> never compares
/// equal.</para>
/// </summary>
public static class DropImport
{
    /// <summary>
    /// Locked on itself: the native drop hook fills it on the window-proc thread while the UI loop empties it.
    /// </summary>
    private static readonly Queue<Dropped> queue = new();
    /// <summary>
    /// Makes Attach idempotent, so the FileDrop handler is never subscribed twice and a drop is
    /// never queued twice.
    /// </summary>
    private static bool attached;

    /// <summary>
    /// One dropped file. An OS drop carries a path and no bytes: reading the file at the moment of the drop, on the
    /// window-proc thread, is where a locked or over-size file would throw with nothing around it to catch it.
    /// </summary>
    /// <remarks>
    /// <b>Not</b> for collection membership: its members are compared structurally and one is a <c>byte[]</c>, so it
    /// hashes by reference. See <see cref="DropImport"/>.
    /// </remarks>
    public sealed record Dropped(string Name, string? Path, byte[]? Bytes, Vector2? Point);

    /// Wired once from the game. `GameWindow.FileDrop` fires on the host window-proc thread, so the handler only
    /// buffers; `Pump` does the delivery on the loop thread.
    public static void Attach(GameWindow window)
    {
        // A null window is ignored without setting the flag, so a later call with a real window
        // can still attach.
        if (attached || window == null) return;
        attached = true;
        window.FileDrop += OnFileDrop;
        // Called after the flag is set, so the hook is installed only on the first successful
        // attach.
        EnsureExternalDrag();
    }

    /// <summary>
    /// Install the OS drag hook on the native window and bind its callbacks and the Splice asset resolver. Each binding
    /// is made with <c>??=</c>, so a repeat call keeps what an earlier one bound.
    /// </summary>
    public static void EnsureExternalDrag()
    {
        ExternalFileDrag.Install(NativeWindow.Handle());
        // Drag points arrive in client pixels and are converted here, so FileDrops only ever sees
        // GustUI coordinates.
        ExternalFileDrag.DragMoved ??= (path, x, y) => FileDrops.DragOver(path, FileDrops.ClientToGustUi(x, y));
        ExternalFileDrag.DragCancelled ??= FileDrops.EndDrag;
        ExternalFileDrag.Dropped ??=
            (paths, x, y) => EnqueuePaths(paths, FileDrops.ClientToGustUi(x, y));

        // A drag handle resolves through the service registry to the source that owns it; with no registry, or no
        // owner, it resolves to nothing.
        DroppedFileWaveSource.AssetResolver ??= (handle, cancellationToken) =>
        {
            var registry = ServiceHost.Registry;
            // A missing registry is treated as an unowned handle: a null source and an empty id.
            var (source, id) = registry == null ? (null, "") : registry.ResolveDragHandle(handle);
            // A handle nobody owns completes at once with a null path instead of faulting the
            // task.
            return source != null
                ? source.ResolveDragAsync(id, cancellationToken)
                : Task.FromResult<string>(null!);
        };
    }

    /// <summary>
    /// Drive a native drag of <paramref name="path"/> headlessly, at the given client point.
    /// </summary>
    public static (bool Registered, bool Dropped) SimulateOsDrag(string path, int clientX, int clientY)
        => ExternalFileDrag.Simulate(path, clientX, clientY);

    /// GustUI's `GameWindow.FileDrop` args. Paths from the OS, bytes never.
    private static void OnFileDrop(object? sender, FileDropEventArgs e)
    {
        // The mouse here is where the drop actually happened, in the same GustUI coordinates every other drop point is
        // stamped with; off the client area, it is null and the drop lands where it lands.
        EnqueuePaths(e.Files, FileDrops.MousePoint());
    }

    /// <summary>
    /// Queue each path with its file name and null bytes: the consumer reads the file on the loop thread, which is
    /// where the error is caught. A Splice asset handle, or a path with no file name, is queued under the path itself.
    /// </summary>
    public static void EnqueuePaths(IEnumerable<string> files, Vector2? point)
    {
        foreach (var path in files)
        {
            // Empty entries are skipped here so Enqueue never has to refuse one.
            if (string.IsNullOrEmpty(path)) continue;
            // Splice handles skip GetFileName, so they are named by the full handle, matching
            // FileDrops.NameOf.
            string? name = path.StartsWith(DroppedFileWaveSource.AssetPrefix, StringComparison.Ordinal)
                ? null
                : Path.GetFileName(path);
            Enqueue(name is { Length: > 0 } ? name : path, path, null, point);
        }
    }

    public static void Enqueue(string name, string? path, byte[]? bytes, Vector2? point)
    {
        // A drop needs a name plus either bytes or a path; anything less could not be read later,
        // so it is dropped without queueing.
        if (string.IsNullOrEmpty(name) || (bytes == null && string.IsNullOrEmpty(path))) return;
        lock (queue) queue.Enqueue(new Dropped(name, path, bytes, point));
    }

    /// Pop one dropped file, or null when nothing is waiting. UI thread only.
    public static Dropped? Take()
    {
        lock (queue) return queue.Count > 0 ? queue.Dequeue() : null;
    }
}
