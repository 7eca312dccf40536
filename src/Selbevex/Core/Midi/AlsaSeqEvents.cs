namespace Selbevex.Core.Midi;

/// <summary>
/// Pure helpers for the ALSA sequencer backend: they read the fixed 28-byte part of
/// <c>snd_seq_event_t</c> (type@0, source client@12 and port@13, data@16; the note data is
/// channel@16, note@17, velocity@18; the control data is channel@16, param@20, value@24, both
/// native-endian 32-bit; an announced address is client@16, port@17) and make device names and ids.
/// </summary>
public static class AlsaSeqEvents
{
    const byte NoteOn = 6, NoteOff = 7, KeyPress = 8, Controller = 10, ProgramChange = 11,
               ChannelPressure = 12, PitchBend = 13, Control14 = 14,
               ClientStart = 60, ClientExit = 61, PortStart = 63, PortExit = 64, PortChange = 65;

    const uint CapRead = 0x01, CapSubscribeRead = 0x20, CapNoExport = 0x80;

    const string IdPrefix = "alsa:";

    /// <summary>A port that can send to a subscriber, is not hidden, and belongs neither to the system
    /// client (0) nor to one of <paramref name="ours"/>.</summary>
    public static bool IsInputPort(int client, uint caps, int[] ours)
        => client != 0 && (caps & (CapRead | CapSubscribeRead)) == (CapRead | CapSubscribeRead)
           && (caps & CapNoExport) == 0 && Array.IndexOf(ours, client) < 0;

    /// <summary>The port's name where it already starts with the client's ("USB Keys MIDI 1"), else
    /// "client: port"; a name handed out before gets " (2)", " (3)" … and is recorded in
    /// <paramref name="taken"/>.</summary>
    public static string DeviceName(string clientName, string portName, Dictionary<string, int> taken)
    {
        var name = string.IsNullOrWhiteSpace(portName) ? clientName
                 : portName.StartsWith(clientName, StringComparison.Ordinal) ? portName
                 : $"{clientName}: {portName}";
        var count = taken.GetValueOrDefault(name) + 1;
        taken[name] = count;
        return count == 1 ? name : $"{name} ({count})";
    }

    /// <summary>"alsa:client:port:name"; the name keeps a port that re-appears under the same address
    /// for another device from passing as the old one.</summary>
    public static string DeviceId(int client, int port, string name) => $"{IdPrefix}{client}:{port}:{name}";

    /// <summary>Reads the address back from a <see cref="DeviceId"/>; false for any other id.</summary>
    public static bool TryParseDeviceId(string id, out int client, out int port)
    {
        client = port = -1;
        var parts = id.StartsWith(IdPrefix, StringComparison.Ordinal) ? id[IdPrefix.Length..].Split(':', 3) : [];
        return parts.Length == 3 && int.TryParse(parts[0], out client) && int.TryParse(parts[1], out port)
               && client is >= 0 and < 256 && port is >= 0 and < 256;
    }

    /// <summary>The event type.</summary>
    public static byte Type(byte[] ev) => ev[0];

    /// <summary>A client or port start, exit or change announced by the system client.</summary>
    public static bool IsAnnouncement(byte type)
        => type is ClientStart or ClientExit or PortStart or PortExit or PortChange;

    /// <summary>The client and port an announcement is about.</summary>
    public static (int Client, int Port) AnnouncedAddress(byte[] ev) => (ev[16], ev[17]);

    /// <summary>The client and port that sent the event.</summary>
    public static (int Client, int Port) Source(byte[] ev) => (ev[12], ev[13]);

    /// <summary>Writes the raw MIDI of a channel event into <paramref name="midi"/> (at most 6 bytes: a
    /// 14-bit controller below 32 becomes its MSB and LSB controllers) and returns the count; 0 for
    /// any other event.</summary>
    public static int ToMidiBytes(byte[] ev, byte[] midi)
    {
        var channel = (byte)(ev[16] & 0x0F);
        var param = (int)BitConverter.ToUInt32(ev, 20);
        var value = BitConverter.ToInt32(ev, 24);
        switch (ev[0])
        {
            case NoteOn or NoteOff or KeyPress:
                // 0x90, 0x80, 0xA0 for types 6, 7, 8.
                midi[0] = (byte)((ev[0] == NoteOn ? 0x90 : ev[0] == NoteOff ? 0x80 : 0xA0) | channel);
                midi[1] = (byte)(ev[17] & 0x7F);
                midi[2] = (byte)(ev[18] & 0x7F);
                return 3;
            case Controller:
                return Control(midi, 0, channel, param, value);
            case ProgramChange or ChannelPressure:
                midi[0] = (byte)((ev[0] == ProgramChange ? 0xC0 : 0xD0) | channel);
                midi[1] = (byte)(value & 0x7F);
                return 2;
            case PitchBend:
                var bend = Math.Clamp(value + 8192, 0, 16383);
                midi[0] = (byte)(0xE0 | channel);
                midi[1] = (byte)(bend & 0x7F);
                midi[2] = (byte)(bend >> 7);
                return 3;
            case Control14:
                if (param >= 32) return Control(midi, 0, channel, param, value);
                Control(midi, 0, channel, param, value >> 7);
                return 3 + Control(midi, 3, channel, param + 32, value);
            default:
                return 0;
        }
    }

    static int Control(byte[] midi, int at, byte channel, int param, int value)
    {
        midi[at] = (byte)(0xB0 | channel);
        midi[at + 1] = (byte)(param & 0x7F);
        midi[at + 2] = (byte)(value & 0x7F);
        return 3;
    }
}
