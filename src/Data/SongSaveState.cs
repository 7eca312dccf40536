using System.Runtime.CompilerServices;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// Remembers exactly which committed song state was last reflected on disk.
///
/// A single saved-version number is not enough: the user can undo back to the saved state.
/// Remembering the next-undo edit at save time, together with how many edits had been
/// coalesced into it, identifies that state exactly.
/// </summary>
public sealed class SongSaveState
{
    /// <summary>
    /// Weak keys, so edits that drop out of the history do not stay alive through these counts.
    /// </summary>
    private ConditionalWeakTable<IEdit, StrongBox<long>> coalesces = new();
    private IEdit savedEdit;
    private long savedEditCoalesces;
    private bool dirtyOutsideHistory;
    private long outsideRevision;

    /// <summary>Forget everything — a new document is clean.</summary>
    public void Reset()
    {
        // outsideRevision is not reset; it only grows, so a stamp from before the reset cannot
        // match a later revision by chance.
        savedEdit = null;
        savedEditCoalesces = 0;
        coalesces = new ConditionalWeakTable<IEdit, StrongBox<long>>();
        dirtyOutsideHistory = false;
    }

    /// <summary>Start counting how many edits are coalesced into each recorded edit.</summary>
    public void Attach(EditHistory history)
    {
        ArgumentNullException.ThrowIfNull(history);
        history.Changed += (kind, edit) =>
        {
            if (kind == EditHistoryChangeKind.Coalesced)
                coalesces.GetValue(edit, _ => new StrongBox<long>()).Value++;
        };
    }

    /// <summary>Mark set by edits that are deliberately outside the timeline history.</summary>
    public void MarkDirty() { dirtyOutsideHistory = true; outsideRevision++; }

    /// <summary>True when the song differs from its last save.</summary>
    public bool IsDirty(Song? song, EditHistory? history)
    {
        if (song is null) return false;                       // nothing to lose
        // Changes made outside the history cannot be undone back to the saved state, so only a
        // save clears them.
        if (dirtyOutsideHistory) return true;                 // changed outside the history
        if (history is null) return false;
        var next = history.NextUndo;
        // Dirty if the next undo is a different edit, or the same edit with more merges than at
        // save time. Undoing back to the saved edit reads as clean.
        return !ReferenceEquals(next, savedEdit) || CoalescesOf(next) != savedEditCoalesces;
    }

    /// <summary>
    /// Includes the revision and the outside counter, so any change gives an unequal tuple, even
    /// one that IsDirty would call clean.
    /// </summary>
    public object? Marker(Song? song, EditHistory? history) =>
        (song, history?.NextUndo, history?.Revision ?? 0, outsideRevision, dirtyOutsideHistory);

    public SaveStamp Stamp(Song? song, EditHistory? history)
    {
        // Remember where we are: after this point a coalesced edit is a NEW state, not
        // part of the one a worker is about to write.
        history?.BreakCoalescing();
        var next = history?.NextUndo;
        return new SaveStamp(song, next, CoalescesOf(next), outsideRevision);
    }

    /// <param name="currentSong">The host's current song. A stamp taken for another song
    /// is ignored.</param>
    public void MarkSaved(SaveStamp stamp, Song currentSong)
    {
        // The save result is dropped if the song was swapped while it was being written.
        if (stamp.Song is null || !ReferenceEquals(stamp.Song, currentSong)) return;

        savedEdit = stamp.NextUndo;
        savedEditCoalesces = stamp.NextUndoCoalesces;
        // An outside change made after the stamp keeps the song dirty.
        if (outsideRevision == stamp.OutsideRevision) dirtyOutsideHistory = false;
    }

    private long CoalescesOf(IEdit edit) =>
        edit is not null && coalesces.TryGetValue(edit, out var box) ? box.Value : 0;
}

/// <summary>Everything needed to carry a save's answer back to the song it belongs to.</summary>
public readonly struct SaveStamp(
    Song song,
    IEdit nextUndo,
    long nextUndoCoalesces,
    long outsideRevision)
{
    public Song Song { get; } = song;
    public IEdit NextUndo { get; } = nextUndo;
    public long NextUndoCoalesces { get; } = nextUndoCoalesces;
    public long OutsideRevision { get; } = outsideRevision;
}
