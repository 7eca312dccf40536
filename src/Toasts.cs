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

    private static readonly List<Toast> kept = new();

    /// <summary>The toasts kept until dismissed, oldest first.</summary>
    public static IReadOnlyList<Toast> Kept
    {
        get { lock (kept) return kept.ToList(); }
    }

    /// <summary>Shows <paramref name="message"/> until it is dismissed.</summary>
    public static Toast Keep(string message, ToastKind kind) => Raise(new Toast(message, kind, null, null));

    /// <summary>Shows <paramref name="message"/> with a button running <paramref name="onAction"/>, until dismissed; null for a blank message.</summary>
    public static Toast? Action(string message, string actionLabel, Action onAction, ToastKind kind) =>
        string.IsNullOrWhiteSpace(message) ? null : Raise(new Toast(message, kind, actionLabel, onAction));

    private static Toast Raise(Toast toast)
    {
        Console.WriteLine($"[toast] {toast.Kind.ToString().ToLowerInvariant()} (kept): {toast.Message}");
        lock (kept) kept.Add(toast);
        return toast;
    }

    internal static bool Remove(Toast toast)
    {
        lock (kept) return kept.Remove(toast);
    }

    /// <summary>Shows <paramref name="message"/> for <see cref="ShowSeconds"/>.</summary>
    public static void Show(string message, ToastKind kind)
    {
        Console.WriteLine($"[toast] {kind.ToString().ToLowerInvariant()}: {message}");
        lock (shown) shown.Add((message, kind, DateTime.UtcNow.AddSeconds(ShowSeconds)));
    }
}

/// <summary>A toast kept until dismissed, with an optional action button.</summary>
public sealed class Toast(string message, ToastKind kind, string? actionLabel, Action? onAction)
{
    /// <summary>The text.</summary>
    public string Message => message;

    /// <summary>How serious it is.</summary>
    public ToastKind Kind => kind;

    /// <summary>The action button's label; null for none.</summary>
    public string? ActionLabel => actionLabel;

    /// <summary>A second button beside the action: its label and what it runs before the toast is dismissed; null for none.</summary>
    public (string Label, Action Run)? Second { get; set; }

    /// <summary>Run once when the toast is dismissed.</summary>
    public Action? OnDismissed { get; set; }

    /// <summary>Runs the action, then dismisses the toast.</summary>
    public void Act()
    {
        onAction?.Invoke();
        Dismiss();
    }

    /// <summary>Takes the toast off screen; the first call runs <see cref="OnDismissed"/>.</summary>
    public void Dismiss()
    {
        if (Toasts.Remove(this)) OnDismissed?.Invoke();
    }
}
