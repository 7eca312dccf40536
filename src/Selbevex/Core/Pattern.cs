namespace Selbevex.Core;

/// <summary>A pattern of notes, placed on the arrangement by clips.</summary>
public class Pattern
{
    /// <summary>Stable identity.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Name shown in editors.</summary>
    public string Name { get; set; } = "";

    /// <summary>Length in bars.</summary>
    public double LengthBars { get; set; } = 1;

    /// <summary>The notes, in no required order.</summary>
    public List<Note> Notes { get; set; } = new();
}

/// <summary>One note. On a sample-editor channel the pitch is a wave-bank slot index.</summary>
public class Note
{
    /// <summary>Stable identity, made at construction.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>MIDI pitch (or wave-bank slot).</summary>
    public float Pitch { get; set; }

    /// <summary>Start, in beats from the pattern start.</summary>
    public double StartBeats { get; set; }

    /// <summary>Length in beats.</summary>
    public double LengthBeats { get; set; }

    /// <summary>Velocity, 0..1.</summary>
    public float Velocity { get; set; } = 1;

    /// <summary>Pitch-bend curve; null when the note is not bent.</summary>
    public List<BendVertex>? Bend { get; set; }
}

/// <summary>One point of a note's pitch-bend curve.</summary>
public class BendVertex
{
    /// <summary>Position in beats from the note start.</summary>
    public double Beat { get; set; }

    /// <summary>Bend in semitones.</summary>
    public float Semitones { get; set; }
}

/// <summary>Beat constants.</summary>
public static class PatternBeats
{
    /// <summary>Beats in one bar.</summary>
    public const int PerBar = 4;
}

/// <summary>Which editor a channel's patterns use.</summary>
public enum PatternEditorKind
{
    /// <summary>Notes on a piano roll.</summary>
    PianoRoll,
    /// <summary>Each note plays the wave-bank slot its pitch names.</summary>
    Sampler,
}
