namespace Selbevex.Audio;

/// <summary>
/// Holds re-renders back while the user is editing: items deferred during a burst of edits (or an
/// open gesture) are released once the edits have been quiet for the quiet gap, or at the latest
/// when the burst has lasted the maximum hold. A later item for the same key replaces the earlier one.
/// </summary>
public sealed class EditRenderDebounce<TKey, TItem> where TKey : notnull
{
    private readonly int quietMs;
    private readonly int maxHoldMs;
    private readonly Dictionary<TKey, TItem> pending = new();
    private readonly HashSet<object> gestures = new(ReferenceEqualityComparer.Instance);
    private bool burst;
    private long burstStart;
    private long lastEdit;

    /// <summary>A debounce releasing after <paramref name="quietMs"/> without edits, or <paramref name="maxHoldMs"/> into a burst.</summary>
    public EditRenderDebounce(int quietMs, int maxHoldMs)
    {
        this.quietMs = quietMs;
        this.maxHoldMs = maxHoldMs;
    }

    /// <summary>Items waiting.</summary>
    public int PendingCount => pending.Count;

    /// <summary>Notes an edit at <paramref name="nowMs"/>.</summary>
    public void MarkEdit(long nowMs)
    {
        if (!burst) (burst, burstStart) = (true, nowMs);
        lastEdit = nowMs;
    }

    /// <summary>Holds renders while <paramref name="owner"/>'s gesture (e.g. a drag) is open.</summary>
    public void BeginGesture(object owner, long nowMs)
    {
        gestures.Add(owner);
        MarkEdit(nowMs);
    }

    /// <summary>Ends <paramref name="owner"/>'s gesture; the quiet gap then runs from its last edit.</summary>
    public void EndGesture(object owner) => gestures.Remove(owner);

    /// <summary>True while renders should wait.</summary>
    public bool IsHolding(long nowMs)
    {
        if (!burst) return false;
        if (gestures.Count == 0 && nowMs - lastEdit >= quietMs)
        {
            burst = false;
            return false;
        }
        return nowMs - burstStart < maxHoldMs;
    }

    /// <summary>Keeps <paramref name="item"/> until released, replacing an earlier one for <paramref name="key"/>.</summary>
    public void Defer(TKey key, TItem item) => pending[key] = item;

    /// <summary>Moves every waiting item into <paramref name="into"/> and ends the burst.</summary>
    public void TakeAll(List<TItem> into)
    {
        into.AddRange(pending.Values);
        pending.Clear();
        burst = false;
    }

    /// <summary>Moves the waiting items into <paramref name="into"/> when the hold is over; true when it moved any.</summary>
    public bool TryTakeDue(long nowMs, List<TItem> into)
    {
        if (pending.Count == 0 || IsHolding(nowMs)) return false;
        bool stillEditing = burst;
        TakeAll(into);
        // A burst cut by the maximum hold goes on: the next hold window starts now.
        if (stillEditing) (burst, burstStart) = (true, nowMs);
        return true;
    }

    /// <summary>Drops every waiting item, gesture and burst.</summary>
    public void Clear()
    {
        pending.Clear();
        gestures.Clear();
        burst = false;
    }
}
