namespace RalriTor;

/// <summary>How serious a toast is.</summary>
public enum ToastKind
{
    /// <summary>Something to know.</summary>
    Info,
    /// <summary>Something to look at.</summary>
    Warning,
    /// <summary>Something went wrong.</summary>
    Problem,
}

/// <summary>Short messages to the user: logged, and kept for a few seconds for a view to show.</summary>
public static class Toasts
{
    /// <summary>How long a shown toast stays up.</summary>
    public const double ShowSeconds = 4;

    private static readonly List<(string Message, ToastKind Kind, DateTime Until)> shown = new();

    /// <summary>The toasts still up, oldest first.</summary>
    public static IReadOnlyList<(string Message, ToastKind Kind)> Visible
    {
        get
        {
            lock (shown)
            {
                shown.RemoveAll(t => t.Until <= DateTime.UtcNow);
                return shown.Select(t => (t.Message, t.Kind)).ToList();
            }
        }
    }

    /// <summary>Shows <paramref name="message"/> for <see cref="ShowSeconds"/>.</summary>
    public static void Show(string message, ToastKind kind)
    {
        Console.WriteLine($"[toast] {kind.ToString().ToLowerInvariant()}: {message}");
        lock (shown) shown.Add((message, kind, DateTime.UtcNow.AddSeconds(ShowSeconds)));
    }
}
