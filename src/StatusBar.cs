namespace RalriTor;

/// <summary>The one-line status message at the bottom of the window, shown for a few seconds.</summary>
public static class StatusBar
{
    private static (string Text, DateTime Until) shown = ("", DateTime.MinValue);

    /// <summary>The message still up, or null.</summary>
    public static string? Text => shown.Until > DateTime.UtcNow ? shown.Text : null;

    /// <summary>Shows <paramref name="message"/> for <see cref="Toasts.ShowSeconds"/>, replacing the one before.</summary>
    public static void ShowTransient(string message)
    {
        Console.WriteLine("[status] " + message);
        shown = (message, DateTime.UtcNow.AddSeconds(Toasts.ShowSeconds));
    }
}
