using RalriTor.Data;
using Selbevex.Core;

namespace RalriTor;

/// <summary>Studio-wide options, from the settings store.</summary>
public static class StudioOptions
{
    /// <summary>The demo song built at start (settings key <c>studio.demo_song</c>); "synth" by default.</summary>
    public static string DemoSong => DesktopStore.Get("studio.demo_song")?.Trim() is { Length: > 0 } name ? name : "synth";
}

/// <summary>The sequencer's model: the song it arranges, which is the repository's current song.</summary>
public sealed class SequencerModel
{
    private static readonly SequencerModel current = new();

    /// <summary>The studio's model.</summary>
    public static SequencerModel Current() => current;

    /// <summary>The song, or null before one is loaded.</summary>
    public Song? Song => SongRepository.Song;
}

/// <summary>Per-song state of the panels: which devices show their advanced section.</summary>
public static class PanelAdvancedView
{
    private static readonly HashSet<Guid> open = new();

    /// <summary>True when <paramref name="deviceId"/>'s advanced section is shown.</summary>
    public static bool IsOpen(Guid deviceId) => open.Contains(deviceId);

    /// <summary>Shows or hides <paramref name="deviceId"/>'s advanced section.</summary>
    public static void SetOpen(Guid deviceId, bool shown)
    {
        if (shown) open.Add(deviceId);
        else open.Remove(deviceId);
    }

    /// <summary>Forgets every device's state (the song changed).</summary>
    public static void Clear() => open.Clear();
}

/// <summary>Local usage counts of editing (never sent anywhere): edits by kind and type, kept in the
///  settings store under <c>usage.edits</c>.</summary>
public static class UsageTelemetry
{
    private const string Key = "usage.edits";
    private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(30);
    private static Dictionary<string, long>? counts;
    private static DateTime lastSave;

    /// <summary>Counts one history change ("Done DeleteNotesEdit", ...); the tally is saved at most
    ///  every 30 seconds.</summary>
    public static void OnHistoryChanged(EditHistoryChangeKind kind, IEdit edit)
    {
        counts ??= (DesktopStore.Get(Key) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('='))
            .Where(p => p.Length == 2 && long.TryParse(p[1], out _))
            .ToDictionary(p => p[0], p => long.Parse(p[1]));
        var name = kind + " " + (edit?.GetType().Name ?? "edit");
        counts[name] = counts.GetValueOrDefault(name) + 1;
        if (DateTime.UtcNow - lastSave < SaveEvery) return;
        lastSave = DateTime.UtcNow;
        DesktopStore.Set(Key, string.Join("\n", counts.Select(c => c.Key + "=" + c.Value)));
    }
}
