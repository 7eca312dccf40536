/*
 * Defines the undoable edits to a pattern's notes: add, change and delete. Each finds the pattern
 * again by id through EditTargets and refuses with Gone when the pattern or note has left the
 * song. ChangeNoteEdit merges consecutive changes of the same note through Absorb, and
 * DeleteNoteEdit records the note's position so undo puts it back where it was.
 */
namespace Selbevex.Core;

/// <summary>Adds a note to a pattern.</summary>
public class AddNoteEdit(Guid patternId, Note note) : IEdit
{
    /// <inheritdoc/>
    public string Description => "add note";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        var pattern = EditTargets.Pattern(song, patternId);
        if (pattern is null) return EditTargets.Gone(this, "pattern");
        pattern.Notes.Add(note);
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song) => EditTargets.Pattern(song, patternId)?.Notes.Remove(note);
}

/// <summary>Moves, resizes or repitches a note; a drag of the same note coalesces into one step.</summary>
public class ChangeNoteEdit(Guid patternId, Guid noteId, float oldPitch, double oldStart, double oldLength,
    float newPitch, double newStart, double newLength) : IEdit
{
    private float newPitch = newPitch;
    private double newStart = newStart;
    private double newLength = newLength;

    /// <inheritdoc/>
    public string Description => "change note";

    /// <inheritdoc/>
    public string? Apply(Song song) => Set(song, newPitch, newStart, newLength);

    /// <inheritdoc/>
    public void Revert(Song song) => Set(song, oldPitch, oldStart, oldLength);

    /// <inheritdoc/>
    public bool Absorb(IEdit next)
    {
        // Merging keeps the first edit's old pitch, start and length and takes the latest new
        // values.
        if (next is not ChangeNoteEdit change || change.Target != Target) return false;
        (newPitch, newStart, newLength) = (change.newPitch, change.newStart, change.newLength);
        return true;
    }

    private (Guid, Guid) Target => (patternId, noteId);

    private string? Set(Song song, float pitch, double start, double length)
    {
        var note = EditTargets.Pattern(song, patternId)?.Notes.Find(n => n.Id == noteId);
        if (note is null) return EditTargets.Gone(this, "note");
        (note.Pitch, note.StartBeats, note.LengthBeats) = (pitch, start, length);
        return null;
    }
}

/// <summary>Deletes a note; undo puts it back in its place.</summary>
public class DeleteNoteEdit(Guid patternId, Guid noteId) : IEdit
{
    private Note? removed;
    private int index;

    /// <inheritdoc/>
    public string Description => "delete note";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        var notes = EditTargets.Pattern(song, patternId)?.Notes;
        // A missing pattern and a missing note both give -1 and the same refusal.
        index = notes?.FindIndex(n => n.Id == noteId) ?? -1;
        if (notes is null || index < 0) return EditTargets.Gone(this, "note");
        removed = notes[index];
        notes.RemoveAt(index);
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        var notes = EditTargets.Pattern(song, patternId)?.Notes;
        if (notes is null || removed is null) return;
        // The index is clamped in case the list has shrunk since the delete.
        notes.Insert(Math.Min(index, notes.Count), removed);
    }
}
