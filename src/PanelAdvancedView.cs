namespace RalriTor;

/// <summary>Per-song state of the panels: which devices show their advanced section.</summary>
public static class PanelAdvancedView
{
    private static readonly HashSet<Guid> open = new();

    /// <summary>Forgets every device's state (the song changed).</summary>
    public static void Clear() => open.Clear();
}
