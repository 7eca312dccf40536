using GustUI.Resources;
using Microsoft.Xna.Framework.Input;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Core.Midi;

namespace RalriTor.Audio;

/// <summary>
/// Plays notes live on a channel's instrument: the chain's instrument and effects (as the renderer builds them) run on
/// the game thread, and <see cref="Pump"/> streams their output through <see cref="LivePreviewStream"/> while a note sounds.
/// </summary>
public static class LiveAudition
{
    private const int Rate = 44100, ChunkFrames = 1024, QueuedChunks = 3;
    private static IInstrument? instrument;
    private static List<IEffect> effects = new();
    private static Guid channelId;
    private static bool streaming;
    private static readonly HashSet<int> held = new();
    private static float[] left = new float[ChunkFrames], right = new float[ChunkFrames];

    /// <summary>The channel MIDI notes play; null = the song's first channel with an instrument.</summary>
    public static Guid? ArmedChannelId { get; set; }

    /// <summary>Starts a note on the channel's instrument (built anew once the one before has fallen silent).</summary>
    public static void NoteOn(Channel channel, Song song, int pitch, float velocity)
    {
        if (instrument == null || channel.Id != channelId || (instrument.Silent && held.Count == 0))
        {
            var services = SongRepository.Renderer?.GraphServices ?? new GraphServices();
            instrument = ChainSound.Instrument(channel.Chain.Find(d => d.Kind == ChainDeviceKind.Instrument), song.ModuleDefinitions, services, Rate);
            effects = ChainSound.Effects(channel, song.ModuleDefinitions, Rate);
            channelId = channel.Id;
        }
        if (instrument == null) return;
        instrument.NoteOn(pitch, pitch, velocity);
        held.Add(pitch);
        if (!streaming) streaming = LivePreviewStream.Start(Rate);
    }

    /// <summary>Releases a note.</summary>
    public static void NoteOff(int pitch)
    {
        if (held.Remove(pitch)) instrument?.NoteOff(pitch);
    }

    /// <summary>Releases every held note.</summary>
    public static void AllOff()
    {
        foreach (int pitch in held.ToList()) NoteOff(pitch);
    }

    /// <summary>Plays a MIDI note message on the armed channel of the current song.</summary>
    public static void Midi(MidiMessage message)
    {
        if (message.Kind == MidiMessageKind.NoteOff || (message.Kind == MidiMessageKind.NoteOn && message.Value == 0))
            NoteOff(message.Number);
        else if (message.Kind == MidiMessageKind.NoteOn && SongRepository.Song is { } song
            && song.Channels.Find(c => ArmedChannelId is Guid id ? c.Id == id : c.Chain.Exists(d => d.Kind == ChainDeviceKind.Instrument)) is { } channel)
        {
            Console.WriteLine($"[audition] midi note {message.Number} vel {message.Value} on {channel.Name}");
            NoteOn(channel, song, message.Number, message.Value / 127f);
        }
    }

    /// <summary>Once a frame: keeps a few chunks queued while anything sounds.</summary>
    public static void Pump()
    {
        for (int queued = LivePreviewStream.PendingChunks; streaming && queued < QueuedChunks; queued++)
        {
            if (instrument == null || (instrument.Silent && held.Count == 0))
            {
                streaming = false;
                return;
            }
            Array.Clear(left);
            Array.Clear(right);
            instrument.Render(left, right);
            foreach (var effect in effects) effect.Process(left, right);
            var pcm = new byte[ChunkFrames * 4];
            for (int i = 0; i < ChunkFrames; i++)
            {
                BitConverter.TryWriteBytes(pcm.AsSpan(i * 4), (short)(Math.Clamp(left[i], -1f, 1f) * short.MaxValue));
                BitConverter.TryWriteBytes(pcm.AsSpan(i * 4 + 2), (short)(Math.Clamp(right[i], -1f, 1f) * short.MaxValue));
            }
            LivePreviewStream.Submit(pcm);
        }
    }
}

/// <summary>Keyboard jamming: while <see cref="JammingShortcuts.Enabled"/>, the letter keys play the channel's instrument.</summary>
public static class NoteAudition
{
    private static readonly (Keys Key, int Pitch)[] Map =
    {
        (Keys.A, 60), (Keys.W, 61), (Keys.S, 62), (Keys.E, 63), (Keys.D, 64), (Keys.F, 65), (Keys.T, 66),
        (Keys.G, 67), (Keys.Y, 68), (Keys.H, 69), (Keys.U, 70), (Keys.J, 71), (Keys.K, 72),
    };

    /// <summary>Starts the notes of keys newly down and releases those let go; <paramref name="held"/> tracks them.</summary>
    public static void Update(HashSet<Keys> held, Channel channel, Song song)
    {
        KeyboardState keys = JammingShortcuts.Enabled && StaticResources.InputManager?.TextFieldFocused != true ? Keyboard.GetState() : default;
        bool control = keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl);
        foreach (var (key, pitch) in Map)
        {
            bool down = keys.IsKeyDown(key) && !control;
            if (down && held.Add(key)) LiveAudition.NoteOn(channel, song, pitch, 0.8f);
            else if (!down && held.Remove(key)) LiveAudition.NoteOff(pitch);
        }
    }
}
