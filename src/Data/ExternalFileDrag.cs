namespace RalriTor.Data;

/// <summary>
/// The OS drag-and-drop hook on the native window. On this desktop build SDL owns the window's drop target and
/// reports finished drops through <c>GameWindow.FileDrop</c>, so installing records the window and the callbacks
/// are raised by <see cref="Simulate"/>, which plays a whole drag (over, then drop) at a client point.
/// </summary>
public static class ExternalFileDrag
{
    private static nint window;

    /// <summary>A file dragged over the window at a client point.</summary>
    public static Action<string, int, int>? DragMoved { get; set; }

    /// <summary>The drag left the window or was cancelled.</summary>
    public static Action? DragCancelled { get; set; }

    /// <summary>Files dropped at a client point.</summary>
    public static Action<IEnumerable<string>, int, int>? Dropped { get; set; }

    /// <summary>Hooks the native window (once; a zero handle is ignored).</summary>
    public static void Install(nint nativeWindow)
    {
        if (nativeWindow == 0 || window != 0) return;
        window = nativeWindow;
        Console.WriteLine("[drag] drop hook on window " + nativeWindow);
    }

    /// <summary>Runs one drag of <paramref name="path"/> to a client point: whether the hook is installed, and
    /// whether the drop was handed on.</summary>
    public static (bool Registered, bool Dropped) Simulate(string path, int clientX, int clientY)
    {
        if (window == 0) return (false, false);
        DragMoved?.Invoke(path, clientX, clientY);
        if (Dropped is not { } dropped)
        {
            DragCancelled?.Invoke();
            return (true, false);
        }
        dropped(new[] { path }, clientX, clientY);
        return (true, true);
    }
}

/// <summary>The game window's native handle.</summary>
public static class NativeWindow
{
    /// <summary>The handle, or zero before the window exists.</summary>
    public static nint Handle() => RalriTorGame.Current?.Window?.Handle ?? 0;
}
