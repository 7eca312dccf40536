namespace RalriTor;

/// <summary>Studio-wide options, from the settings store.</summary>
public static class StudioOptions
{
    /// <summary>The demo song built at start (settings key <c>studio.demo_song</c>); "synth" by default.</summary>
    public static string DemoSong => DesktopStore.Get("studio.demo_song")?.Trim() is { Length: > 0 } name ? name : "synth";
}
