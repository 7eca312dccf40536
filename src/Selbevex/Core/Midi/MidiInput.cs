using System.Collections.Concurrent;

namespace Selbevex.Core.Midi;

/// <summary>
/// The platform-neutral MIDI input hub. A desktop backend plugs in through the <c>Desktop*</c> hooks
/// and hands every byte it receives to <see cref="ReceiveBytes"/>; the parsed messages wait in a queue
/// that the program empties on its own thread with <see cref="TryTake"/> once a frame.
/// </summary>
public static class MidiInput
{
    /// <summary>The backend in use, with the reason when it is unavailable.</summary>
    public static string BackendName { get; set; } = "none";

    /// <summary>Lists the backend's input devices; an unavailable backend lists none.</summary>
    public static Func<IReadOnlyList<MidiDeviceInfo>>? DesktopEnumerate { get; set; }

    /// <summary>Opens a device: null on success, else the error text.</summary>
    public static Func<MidiDeviceInfo, string?>? DesktopOpen { get; set; }

    /// <summary>Closes an opened device.</summary>
    public static Action<MidiDeviceInfo>? DesktopClose { get; set; }

    /// <summary>The devices the backend listed last: at <see cref="OpenAll"/> or after a hot-plug.</summary>
    public static IReadOnlyList<MidiDeviceInfo> Devices { get { lock (sync) return devices; } }

    /// <summary>The state of one device's byte stream; running status carries over between calls.</summary>
    sealed class ParseState
    {
        public byte Status, First;
        public bool HasFirst;
    }

    static readonly object sync = new();
    static IReadOnlyList<MidiDeviceInfo> devices = [];

    /// <summary>Opened devices by name; null while an opened device is unplugged, so it is opened again
    /// when a device of that name re-appears.</summary>
    static readonly Dictionary<string, MidiDeviceInfo?> opened = new();

    static readonly Dictionary<string, ParseState> streams = new();
    static readonly ConcurrentQueue<MidiMessage> received = new();

    /// <summary>The start-up auto-open: lists the backend's devices and opens every one.</summary>
    public static void OpenAll()
    {
        var list = DesktopEnumerate?.Invoke() ?? [];
        lock (sync)
        {
            devices = list;
            foreach (var device in list) Open(device);
        }
        Console.WriteLine($"[midi] {BackendName}: {list.Count} input(s) [{string.Join(", ", list.Select(d => d.Name))}]");
    }

    /// <summary>Replaces the device list after a hot-plug: an opened device that vanished is closed and
    /// remembered, every remembered one that is listed is opened again (opening an open one is
    /// harmless, and a port that went and came back within one re-list needs it), and a new one is opened.</summary>
    public static void Refresh(IReadOnlyList<MidiDeviceInfo> list)
    {
        lock (sync)
        {
            devices = list;
            Console.WriteLine($"[midi] inputs now: {string.Join(", ", list.Select(d => d.Name))}");
            foreach (var (name, device) in opened.ToList())
            {
                var now = list.FirstOrDefault(d => d.Name == name);
                if (device != null && now?.Id != device.Id)
                {
                    DesktopClose?.Invoke(device);
                    opened[name] = null;
                    Console.WriteLine($"[midi] {name} went away");
                }
                if (now != null && Open(now) && device == null) Console.WriteLine($"[midi] {name} is back");
            }
            foreach (var device in list.Where(d => !opened.ContainsKey(d.Name)))
                if (Open(device)) Console.WriteLine($"[midi] {device.Name} plugged in");
        }
    }

    static bool Open(MidiDeviceInfo device)
    {
        var error = DesktopOpen is { } open ? open(device) : "no MIDI backend";
        if (error != null)
        {
            Console.WriteLine($"[midi] cannot open {device.Name}: {error}");
            return false;
        }
        opened[device.Name] = device;
        return true;
    }

    /// <summary>
    /// Parses raw MIDI from a device (any thread): note on (velocity 0 is a note off), note off,
    /// controllers and pitch bend are queued for <see cref="TryTake"/>. Running status carries over
    /// between calls for the same device; real-time bytes are skipped where they fall, and system
    /// messages (SysEx included) cancel running status and are dropped.
    /// </summary>
    public static void ReceiveBytes(string deviceId, ReadOnlySpan<byte> bytes)
    {
        lock (sync)
        {
            if (!streams.TryGetValue(deviceId, out var s)) streams[deviceId] = s = new ParseState();
            foreach (var b in bytes)
            {
                if (b >= 0xF8) continue;
                if (b >= 0x80)
                {
                    s.Status = b < 0xF0 ? b : (byte)0;
                    s.HasFirst = false;
                    continue;
                }
                // A data byte with no status to run on is dropped.
                if (s.Status == 0) continue;
                var kind = s.Status & 0xF0;
                var single = kind is 0xC0 or 0xD0;
                if (!single && !s.HasFirst)
                {
                    s.First = b;
                    s.HasFirst = true;
                    continue;
                }
                s.HasFirst = false;
                if (single) continue;
                int channel = s.Status & 0x0F, a = s.First;
                MidiMessage? message = kind switch
                {
                    0x80 => new(deviceId, MidiMessageKind.NoteOff, channel, a, b),
                    0x90 => new(deviceId, b == 0 ? MidiMessageKind.NoteOff : MidiMessageKind.NoteOn, channel, a, b),
                    0xB0 => new(deviceId, MidiMessageKind.Controller, channel, a, b),
                    0xE0 => new(deviceId, MidiMessageKind.PitchBend, channel, 0, (b << 7 | a) - 8192),
                    // Poly aftertouch and program change have no player.
                    _ => null,
                };
                if (message is { } m) received.Enqueue(m);
            }
        }
    }

    /// <summary>Takes the oldest parsed message; false when none is waiting.</summary>
    public static bool TryTake(out MidiMessage message) => received.TryDequeue(out message);
}
