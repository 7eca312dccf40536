namespace Selbevex.Core;

/// <summary>An undoable change to a song.</summary>
public interface IEdit
{
    /// <summary>What the edit does, for "Undid: …" messages.</summary>
    string Description { get; }

    /// <summary>Makes the change. Returns null when done, else why it cannot apply (the song is then unchanged).</summary>
    string? Apply(Song song);

    /// <summary>Reverses exactly what the last <see cref="Apply"/> did.</summary>
    void Revert(Song song);

    /// <summary>
    /// Takes in <paramref name="next"/>, an already applied edit of the same kind and target, so
    /// both undo as one step. False leaves this edit unchanged.
    /// </summary>
    bool Absorb(IEdit next) => false;
}

/// <summary>What an <see cref="EditHistory"/> change was.</summary>
public enum EditHistoryChangeKind
{
    /// <summary>A new undo step.</summary>
    Done,
    /// <summary>An edit merged into the newest step (coalesced or amended).</summary>
    Coalesced,
    /// <summary>The newest step was undone.</summary>
    Undone,
    /// <summary>An undone step was applied again.</summary>
    Redone,
}

/// <summary>
/// The undo/redo stack of one song. Consecutive edits of the same kind and target coalesce into
/// one step until <see cref="BreakCoalescing"/>; an edit that cannot apply is refused and not recorded.
/// </summary>
public class EditHistory
{
    private sealed class Step(IEdit edit)
    {
        public IEdit Edit { get; } = edit;
        public List<IEdit> Amends { get; } = new();
    }

    private readonly List<Step> undo = new();
    private readonly List<Step> redo = new();
    private readonly int capacity;
    private bool coalescing;

    /// <summary>A history for <paramref name="song"/> keeping at most <paramref name="capacity"/> undo steps.</summary>
    public EditHistory(Song song, int capacity)
    {
        Song = song ?? throw new ArgumentNullException(nameof(song));
        this.capacity = Math.Max(1, capacity);
    }

    /// <summary>Runs every change to the song (e.g. inside the renderer's lock); null runs it directly.</summary>
    public Action<Action>? ApplyGuard { get; set; }

    /// <summary>Raised with the reason when an edit cannot apply.</summary>
    public event Action<string>? Refused;

    /// <summary>Raised after every recorded change, with the step's edit.</summary>
    public event Action<EditHistoryChangeKind, IEdit>? Changed;

    /// <summary>The song edited.</summary>
    public Song Song { get; }

    /// <summary>The edit the next <see cref="Undo"/> reverses; null when there is none.</summary>
    public IEdit? NextUndo => undo.Count > 0 ? undo[^1].Edit : null;

    /// <summary>Grows with every change, undo and redo included.</summary>
    public long Revision { get; private set; }

    /// <summary>Applies <paramref name="edit"/> and records it, merged into the newest step when it coalesces.</summary>
    public void Do(IEdit edit) => TryDo(edit);

    /// <summary>Applies <paramref name="edit"/> as part of the newest step, so one undo reverses both.</summary>
    public void Amend(IEdit edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        if (undo.Count == 0)
        {
            TryDo(edit);
            return;
        }
        if (!Applied(edit)) return;
        var top = undo[^1];
        top.Amends.Add(edit);
        redo.Clear();
        Revision++;
        Changed?.Invoke(EditHistoryChangeKind.Coalesced, top.Edit);
    }

    /// <summary>Ends the current group: the next edit starts a new undo step.</summary>
    public void BreakCoalescing() => coalescing = false;

    /// <summary>Reverses the newest step; false when there is nothing to undo.</summary>
    public bool Undo()
    {
        if (undo.Count == 0) return false;
        var step = undo[^1];
        undo.RemoveAt(undo.Count - 1);
        Guard(() =>
        {
            for (int i = step.Amends.Count - 1; i >= 0; i--) step.Amends[i].Revert(Song);
            step.Edit.Revert(Song);
        });
        redo.Add(step);
        coalescing = false;
        Revision++;
        Changed?.Invoke(EditHistoryChangeKind.Undone, step.Edit);
        return true;
    }

    /// <summary>Applies the newest undone step again; false when there is nothing to redo or it no longer applies.</summary>
    public bool Redo()
    {
        if (redo.Count == 0) return false;
        var step = redo[^1];
        redo.RemoveAt(redo.Count - 1);
        string? refusal = null;
        Guard(() =>
        {
            refusal = step.Edit.Apply(Song);
            for (int i = 0; refusal is null && i < step.Amends.Count; i++)
            {
                refusal = step.Amends[i].Apply(Song);
                if (refusal is null) continue;
                for (int j = i - 1; j >= 0; j--) step.Amends[j].Revert(Song);
                step.Edit.Revert(Song);
            }
        });
        if (refusal is not null)
        {
            redo.Clear();
            Refuse(refusal);
            return false;
        }
        undo.Add(step);
        coalescing = false;
        Revision++;
        Changed?.Invoke(EditHistoryChangeKind.Redone, step.Edit);
        return true;
    }

    /// <summary>Does <paramref name="edit"/>; false when it was refused.</summary>
    internal bool TryDo(IEdit edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        if (!Applied(edit)) return false;
        redo.Clear();
        Revision++;
        var top = undo.Count > 0 ? undo[^1] : null;
        if (coalescing && top is not null && top.Amends.Count == 0 && top.Edit.Absorb(edit))
        {
            Changed?.Invoke(EditHistoryChangeKind.Coalesced, top.Edit);
            return true;
        }
        undo.Add(new Step(edit));
        if (undo.Count > capacity) undo.RemoveAt(0);
        coalescing = true;
        Changed?.Invoke(EditHistoryChangeKind.Done, edit);
        return true;
    }

    private bool Applied(IEdit edit)
    {
        string? refusal = null;
        Guard(() => refusal = edit.Apply(Song));
        if (refusal is null) return true;
        Refuse(refusal);
        return false;
    }

    private void Refuse(string reason)
    {
        Console.WriteLine("[history] refused: " + reason);
        Refused?.Invoke(reason);
    }

    private void Guard(Action mutate)
    {
        if (ApplyGuard is { } guard) guard(mutate);
        else mutate();
    }
}
