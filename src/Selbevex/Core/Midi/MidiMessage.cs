namespace Selbevex.Core.Midi;

/// <summary>What a parsed channel message does.</summary>
public enum MidiMessageKind
{
    NoteOn,
    NoteOff,
    Controller,
    PitchBend,
}

/// <summary>
/// One channel message parsed by <see cref="MidiInput.ReceiveBytes"/>.
/// <see cref="Number"/> is the note or controller number; <see cref="Value"/> is the velocity, the
/// controller value, or the pitch bend from -8192 to 8191. <see cref="Channel"/> runs 0..15.
/// </summary>
public readonly record struct MidiMessage(string DeviceId, MidiMessageKind Kind, int Channel, int Number, int Value);
