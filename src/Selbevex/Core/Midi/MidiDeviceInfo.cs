namespace Selbevex.Core.Midi;

/// <summary>One MIDI input device as a backend lists it; the <see cref="Id"/> is the backend's own and
/// the <see cref="Name"/> is what the user sees (and what a re-plugged device is known by).</summary>
public sealed record MidiDeviceInfo(string Id, string Name);
