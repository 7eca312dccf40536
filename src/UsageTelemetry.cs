using Selbevex.Core;

namespace RalriTor;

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
