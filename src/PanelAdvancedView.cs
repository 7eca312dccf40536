namespace RalriTor;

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
