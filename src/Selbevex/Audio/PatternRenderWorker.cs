using System.Buffers.Binary;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>Plays one pattern's notes through an instrument from silence: notes start at their beat and end at
///  their length or at the pattern's end, whichever is first; after that the instrument rings out.</summary>
internal sealed class PatternEngine
{
    readonly IInstrument? instrument;
    const int Off = 0, On = 1, Bend = 2, BendFrames = 256;
    readonly (long Frame, int Kind, int Id, float Pitch, float Velocity)[] events;
    int next;

    public PatternEngine(Pattern pattern, IInstrument? instrument, double beatFrames, long lengthFrames)
    {
        this.instrument = instrument;
        Length = lengthFrames;
        var list = new List<(long Frame, int Kind, int Id, float Pitch, float Velocity)>();
        for (int i = 0; i < pattern.Notes.Count; i++)
        {
            var note = pattern.Notes[i];
            long start = (long)Math.Round(note.StartBeats * beatFrames);
            if (start < 0 || start >= lengthFrames) continue;
            long end = Math.Clamp((long)Math.Round((note.StartBeats + Math.Max(0, note.LengthBeats)) * beatFrames), start + 1, lengthFrames);
            list.Add((start, On, i, note.Pitch + BendAt(note, 0), note.Velocity));
            list.Add((end, Off, i, note.Pitch, 0));
            if (note.Bend is { Count: > 0 })
                for (long f = start + BendFrames; f < end; f += BendFrames)
                    list.Add((f, Bend, i, note.Pitch + BendAt(note, (f - start) / beatFrames), 0));
        }
        // Offs before ons on the same frame, so a repeated note retriggers.
        events = list.OrderBy(e => e.Frame).ThenBy(e => e.Kind).ToArray();
    }

    /// <summary>The bend in semitones <paramref name="beat"/> beats into a note: straight lines between its vertices,
    ///  level before the first and after the last.</summary>
    static float BendAt(Note note, double beat)
    {
        if (note.Bend is not { Count: > 0 } bend) return 0;
        var points = bend.OrderBy(v => v.Beat).ToList();
        if (beat <= points[0].Beat) return points[0].Semitones;
        for (int i = 1; i < points.Count; i++)
            if (beat <= points[i].Beat)
            {
                var (a, b) = (points[i - 1], points[i]);
                double t = b.Beat > a.Beat ? (beat - a.Beat) / (b.Beat - a.Beat) : 1;
                return (float)(a.Semitones + (b.Semitones - a.Semitones) * t);
            }
        return points[^1].Semitones;
    }

    /// <summary>Frames of the pattern body.</summary>
    public long Length { get; }

    /// <summary>Frames rendered so far.</summary>
    public long Position { get; private set; }

    /// <summary>True once the body is over and no voice sounds.</summary>
    public bool Finished => Position >= Length && (instrument?.Silent ?? true);

    /// <summary>Adds the next frames, firing note events on their exact frames.</summary>
    public void Render(Span<float> left, Span<float> right)
    {
        int done = 0;
        while (done < left.Length)
        {
            while (next < events.Length && events[next].Frame <= Position)
            {
                var e = events[next++];
                if (e.Kind == On) instrument?.NoteOn(e.Id, e.Pitch, e.Velocity);
                else if (e.Kind == Off) instrument?.NoteOff(e.Id);
                else instrument?.Bend(e.Id, e.Pitch);
            }
            int run = left.Length - done;
            if (next < events.Length) run = (int)Math.Min(run, events[next].Frame - Position);
            instrument?.Render(left.Slice(done, run), right.Slice(done, run));
            done += run;
            Position += run;
        }
    }

    /// <summary>An engine for <paramref name="pattern"/> on <paramref name="channel"/>'s instrument.</summary>
    public static PatternEngine For(Pattern pattern, Channel channel, int sampleRate, int barFrames, int beatsPerBar,
        List<ModuleDefinition>? definitions, GraphServices services) =>
        new(pattern, ChainSound.Instrument(PatternCacheChecksum.GeneratorDevice(channel), definitions, services, sampleRate),
            (double)barFrames / Math.Max(1, beatsPerBar), (long)Math.Round(Math.Max(0, pattern.LengthBars) * barFrames));
}

/// <summary>Renders a pattern body (its channel's instrument, no effects) off the game thread, a step at a time,
///  with peaks for the waveform views; it can go on as the pattern's tail.</summary>
public sealed class PatternRenderWorker
{
    readonly PatternEngine engine;
    readonly int sampleRate, peakColumns;
    readonly bool keepPcm;
    float[] scratchL = new float[2048], scratchR = new float[2048];

    /// <summary>A body render of <paramref name="pattern"/> on <paramref name="channel"/>. <paramref name="automation"/>
    ///  is the automation the render follows from <paramref name="startBar"/>; the song model holds no automation lanes
    ///  yet, so only null is passed and the start bar does not change the sound. With <paramref name="keepPcm"/> false
    ///  only the peaks are kept.</summary>
    public PatternRenderWorker(Pattern pattern, Channel channel, int sampleRate, int barFrames, List<ModuleDefinition>? definitions,
        GraphServices services, object? automation, bool keepPcm, int startBar, int peakColumns, int beatsPerBar)
    {
        engine = PatternEngine.For(pattern, channel, sampleRate, barFrames, beatsPerBar, definitions, services);
        this.sampleRate = sampleRate;
        this.keepPcm = keepPcm;
        this.peakColumns = Math.Max(1, peakColumns);
        Left = new short[engine.Length];
        Right = new short[engine.Length];
    }

    /// <summary>0..1 of the body rendered.</summary>
    public float Progress => engine.Length == 0 ? 1 : (float)engine.Position / engine.Length;

    /// <summary>True once the whole body is rendered.</summary>
    public bool Done => engine.Position >= engine.Length;

    /// <summary>The body, left (empty when PCM is not kept).</summary>
    public short[] Left { get; private set; }

    /// <summary>The body, right (empty when PCM is not kept).</summary>
    public short[] Right { get; private set; }

    /// <summary>Min/max peak pairs of the body, once done.</summary>
    public float[] Peaks { get; private set; } = [];

    /// <summary>Renders up to <paramref name="frames"/> more frames of the body.</summary>
    public void Advance(int frames)
    {
        int n = (int)Math.Min(frames, engine.Length - engine.Position);
        if (n <= 0) return;
        if (scratchL.Length < n) (scratchL, scratchR) = (new float[n], new float[n]);
        var l = scratchL.AsSpan(0, n);
        var r = scratchR.AsSpan(0, n);
        l.Clear();
        r.Clear();
        int at = (int)engine.Position;
        engine.Render(l, r);
        Pcm.ToShorts(l, Left.AsSpan(at, n));
        Pcm.ToShorts(r, Right.AsSpan(at, n));
        if (!Done) return;
        Peaks = WaveformPeaksCache.ComputePeaks(Pcm.Mono(Left, Right, 0, Left.Length), peakColumns);
        if (!keepPcm) (Left, Right) = ([], []);
    }

    /// <summary>The tail worker that goes on from where this finished body left its voices; null before it is done.</summary>
    public PatternTailRenderWorker? ContinueAsTail() => Done ? new PatternTailRenderWorker(engine, sampleRate) : null;
}

/// <summary>Renders what a pattern's instrument plays on after the body ends (released voices), up to
///  <see cref="MaxSeconds"/>, trimmed of its silent end.</summary>
public sealed class PatternTailRenderWorker
{
    /// <summary>Longest tail kept.</summary>
    public const int MaxSeconds = 8;

    readonly PatternEngine engine;
    readonly int maxFrames;
    readonly List<short> left = new(), right = new();
    float[] scratchL = new float[2048], scratchR = new float[2048];

    /// <summary>A tail render that first plays the body silently to reach the voices' state at its end.</summary>
    public PatternTailRenderWorker(Pattern pattern, Channel channel, int sampleRate, int barFrames, List<ModuleDefinition>? definitions,
        GraphServices services, int startBar, int beatsPerBar)
        : this(PatternEngine.For(pattern, channel, sampleRate, barFrames, beatsPerBar, definitions, services), sampleRate)
    {
    }

    internal PatternTailRenderWorker(PatternEngine engine, int sampleRate)
    {
        this.engine = engine;
        maxFrames = sampleRate * MaxSeconds;
    }

    /// <summary>True once the voices have died out or the tail reached its longest.</summary>
    public bool Done => engine.Finished || engine.Position - engine.Length >= maxFrames;

    /// <summary>The tail, left.</summary>
    public short[] TailLeft { get; private set; } = [];

    /// <summary>The tail, right.</summary>
    public short[] TailRight { get; private set; } = [];

    /// <summary>Renders up to <paramref name="frames"/> more frames (of the body first, then of the tail).</summary>
    public void Advance(int frames)
    {
        if (Done) return;
        long bodyLeft = engine.Length - engine.Position;
        int n = bodyLeft > 0 ? (int)Math.Min(frames, bodyLeft) : frames;
        if (scratchL.Length < n) (scratchL, scratchR) = (new float[n], new float[n]);
        var l = scratchL.AsSpan(0, n);
        var r = scratchR.AsSpan(0, n);
        l.Clear();
        r.Clear();
        engine.Render(l, r);
        if (bodyLeft <= 0)
            for (int i = 0; i < n; i++)
            {
                left.Add(Pcm.ToShort(l[i]));
                right.Add(Pcm.ToShort(r[i]));
            }
        if (!Done) return;
        int end = left.Count;
        while (end > 0 && Math.Abs((int)left[end - 1]) < 2 && Math.Abs((int)right[end - 1]) < 2) end--;
        TailLeft = left.GetRange(0, end).ToArray();
        TailRight = right.GetRange(0, end).ToArray();
    }
}

/// <summary>Float and 16-bit sample conversions.</summary>
internal static class Pcm
{
    public static short ToShort(float x) => (short)Math.Clamp(MathF.Round(x * 32767f), -32768, 32767);

    public static void ToShorts(ReadOnlySpan<float> from, Span<short> to)
    {
        for (int i = 0; i < from.Length; i++) to[i] = ToShort(from[i]);
    }

    /// <summary>The channels of <paramref name="frames"/> frames of interleaved 16-bit little-endian stereo.</summary>
    public static (short[] L, short[] R) Split(ReadOnlySpan<byte> pcm, int frames)
    {
        var (left, right) = (new short[frames], new short[frames]);
        for (int i = 0; i < frames; i++)
            (left[i], right[i]) = (BinaryPrimitives.ReadInt16LittleEndian(pcm[(i * 4)..]), BinaryPrimitives.ReadInt16LittleEndian(pcm[(i * 4 + 2)..]));
        return (left, right);
    }

    /// <summary>Mono (±1) of a stereo range.</summary>
    public static float[] Mono(short[] left, short[] right, long from, long to)
    {
        to = Math.Min(to, Math.Min(left.Length, right.Length));
        var mono = new float[Math.Max(0, to - from)];
        for (int i = 0; i < mono.Length; i++) mono[i] = (left[from + i] + right[from + i]) * (1f / 65536f);
        return mono;
    }
}

/// <summary>Content checksums of pattern renders: a render is reused while its checksum is unchanged.</summary>
public static class PatternCacheChecksum
{
    /// <summary>The device whose sound a body render holds: the channel's instrument.</summary>
    public static ChainDevice? GeneratorDevice(Channel channel) => channel.Chain.Find(d => d.Kind == ChainDeviceKind.Instrument);

    /// <summary>A checksum of everything a body render depends on: the notes (with bends) and length, the generator's graph and
    ///  params, the wave-bank entries it can play, and the stretch settings.</summary>
    public static long ComputeBodyChecksum(Pattern pattern, ChainDevice? generator, WaveBank? waveBank, bool timeStretch, int stretchVersion)
    {
        var hash = DeterministicHash.Create();
        hash.Add(BitConverter.DoubleToInt64Bits(pattern.LengthBars));
        foreach (var note in pattern.Notes)
        {
            hash.Add(BitConverter.SingleToInt32Bits(note.Pitch));
            hash.Add(BitConverter.DoubleToInt64Bits(note.StartBeats));
            hash.Add(BitConverter.DoubleToInt64Bits(note.LengthBeats));
            hash.Add(BitConverter.SingleToInt32Bits(note.Velocity));
            foreach (var v in note.Bend ?? [])
            {
                hash.Add(BitConverter.DoubleToInt64Bits(v.Beat));
                hash.Add(BitConverter.SingleToInt32Bits(v.Semitones));
            }
        }
        if (generator != null)
        {
            hash.Add(generator.MaxVoices);
            AddGuid(ref hash, generator.SourceDefinitionId ?? Guid.Empty);
            foreach (var c in generator.Components)
            {
                AddString(ref hash, c.ModuleTypeId);
                AddGuid(ref hash, c.Id);
                AddGuid(ref hash, c.SoundFontId ?? Guid.Empty);
                AddString(ref hash, c.LuaFile?.Name ?? "");
                hash.Add(c.LuaFile?.Data?.Length ?? -1);
                foreach (var (id, value) in c.Params.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    AddString(ref hash, id);
                    hash.Add(BitConverter.SingleToInt32Bits(value));
                }
            }
            foreach (var w in generator.Wires)
            {
                AddGuid(ref hash, w.FromModuleId);
                AddGuid(ref hash, w.ToModuleId);
                AddString(ref hash, w.ToPortId);
            }
        }
        foreach (var entry in waveBank?.Entries ?? [])
        {
            AddGuid(ref hash, entry.Id);
            hash.Add(entry.SampleRate);
            hash.Add(entry.Normalize ? 1 : 0);
            hash.Add(entry.Pcm?.Length ?? -1);
            // A sparse sample of the PCM: a replaced recording of the same length still changes the checksum.
            if (entry.Pcm is { } pcm)
                for (int i = 0; i < pcm.Length; i += Math.Max(1, pcm.Length / 64)) hash.Add(pcm[i]);
            AddGuid(ref hash, entry.LoopId ?? Guid.Empty);
        }
        hash.Add(timeStretch ? 1 : 0);
        hash.Add(stretchVersion);
        return hash.ToHash();
    }

    /// <summary>The checksum of the tail that follows a body with <paramref name="bodyChecksum"/>.</summary>
    public static long ComputeTailChecksum(long bodyChecksum)
    {
        var hash = DeterministicHash.Create();
        hash.Add(bodyChecksum);
        hash.Add(0x7461696C); // "tail"
        return hash.ToHash();
    }

    static void AddGuid(ref DeterministicHash hash, Guid id)
    {
        Span<byte> b = stackalloc byte[16];
        id.TryWriteBytes(b);
        hash.Add(BitConverter.ToInt64(b));
        hash.Add(BitConverter.ToInt64(b[8..]));
    }

    static void AddString(ref DeterministicHash hash, string s)
    {
        hash.Add(s.Length);
        foreach (var ch in s) hash.Add(ch);
    }
}

/// <summary>Which channel a pattern's shared face belongs to, and the face ids of its other placements.</summary>
public static class PatternFaces
{
    /// <summary>True when <paramref name="channel"/> is the pattern's home: the first channel (top down) that places
    ///  it, or any channel when none does.</summary>
    public static bool IsHome(List<Channel>? channels, Guid patternId, Channel channel)
    {
        var home = channels?.Find(c => c.Clips.Exists(clip => clip.PatternId == patternId));
        return home == null || ReferenceEquals(home, channel);
    }

    /// <summary>The face id of <paramref name="faceId"/> placed on another channel: the channel id folded in byte by byte.</summary>
    public static Guid ChannelFaceId(Guid faceId, Guid channelId)
    {
        Span<byte> a = stackalloc byte[16], b = stackalloc byte[16];
        faceId.TryWriteBytes(a);
        channelId.TryWriteBytes(b);
        for (int i = 0; i < 16; i++) a[i] ^= (byte)(b[i] * 31 + i);
        return new Guid(a);
    }
}

/// <summary>Fingerprints of the automation a generator's render follows. The song model carries no automation lanes,
///  so no channel has lanes that change a render: every fingerprint is 0 (the unautomated face).</summary>
public static class GeneratorAutomationFingerprint
{
    /// <summary>The fingerprint of the lanes over <paramref name="bars"/> bars from <paramref name="startBeat"/>; 0 when none applies.</summary>
    public static long Compute(Channel channel, ChainDevice? generator, double startBeat, int bars) => 0;

    /// <summary>Whether the channel has lanes acting on the generator: never, while the model holds no lanes.</summary>
    public static bool HasRelevantLanes(Channel channel, ChainDevice? generator) => false;
}

/// <summary>The time-stretch engines a song can name.</summary>
public static class StretchAlgorithms
{
    /// <summary>The engine previews and stretched loops use.</summary>
    public const string Default = "signalsmith-lite";

    /// <summary>The engine <paramref name="engine"/> names (the default for null or an unknown name).</summary>
    public static StretchAlgorithm Resolve(string? engine, object? options) => new(Default, 1);
}

/// <summary>A resolved stretch engine; its version goes into render checksums.</summary>
public sealed record StretchAlgorithm(string Name, int Version);

/// <summary>Flags of the thread a render runs on.</summary>
public static class AudioProbe
{
    [ThreadStatic] static bool offline;

    /// <summary>True on a thread rendering offline (face workers), where waiting on a load is allowed.</summary>
    public static bool OfflineThread
    {
        get => offline;
        set => offline = value;
    }
}
