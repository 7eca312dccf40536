namespace Selbevex.Core.Midi;

/// <summary>What a parsed channel message does.</summary>
public enum MidiMessageKind
{
    /// <summary>A key pressed.</summary>
    NoteOn,
    /// <summary>A key released (or pressed at velocity 0).</summary>
    NoteOff,
    /// <summary>A controller moved.</summary>
    Controller,
    /// <summary>The pitch wheel moved.</summary>
    PitchBend,
}

/// <summary>
/// One channel message parsed by <see cref="MidiInput.ReceiveBytes"/>.
/// <see cref="Number"/> is the note or controller number; <see cref="Value"/> is the velocity, the
/// controller value, or the pitch bend from -8192 to 8191. <see cref="Channel"/> runs 0..15.
/// </summary>
public readonly record struct MidiMessage(string DeviceId, MidiMessageKind Kind, int Channel, int Number, int Value);
