using System.Runtime.InteropServices;
using Selbevex.Audio.WavPack;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>Decoded wave-bank PCM by slot.</summary>
public interface IWaveBankSampleSource
{
    /// <summary>The PCM of bank slot <paramref name="slot"/>; false when the slot is empty or not decoded.</summary>
    bool TryGetSample(int slot, out short[] left, out short[] right, out int rate);
}

/// <summary>What device graphs render with: the bank's PCM, the SoundFonts and the stretch settings.</summary>
public sealed class GraphServices
{
    /// <summary>Wave-bank PCM for samplers.</summary>
    public IWaveBankSampleSource? WaveBank { get; set; }

    /// <summary>The song's SoundFonts.</summary>
    public SoundFontSet? SoundFonts { get; set; }

    /// <summary>The song's pitch/stretch engine name.</summary>
    public string? PitchEngineName { get; set; }

    /// <summary>True for offline renders that play samples at their own pitch without a pitch shifter.</summary>
    public bool BypassPitchShift { get; set; }

    /// <summary>Whether loops are stretched to the song tempo.</summary>
    public bool TimeStretch { get; set; }
}

/// <summary>
/// Plays a song at a fixed rate, stereo: each channel mixes its clips (a pattern clip as its cached body and tail PCM
/// when their checksum is current, else live through the channel's instrument, each repeat of the pattern from silence;
/// a pack-loop clip as its decoded loop), runs its effects (<see cref="ChainSound"/>), and the channels sum to the
/// master. Holds the decoded loop, bank and pattern PCM the song uses.
/// </summary>
public sealed class NaiveSongRenderer : IWaveBankSampleSource
{
    readonly Song song;
    readonly bool threaded;
    readonly object gate = new();
    readonly Dictionary<Guid, (short[] L, short[] R)> loops = new();
    readonly Dictionary<Guid, (byte[]? Source, short[] L, short[] R, int Rate)> bank = new();
    readonly Dictionary<Guid, (long Checksum, PcmBuffer Body)> bodies = new();
    readonly Dictionary<Guid, (short[] L, short[] R)> tails = new();
    readonly List<(Guid ChannelId, Guid PatternId)> neededPcm = new();
    readonly HashSet<(Guid ChannelId, Guid PatternId)> askedPcm = new();
    readonly Dictionary<Guid, ChannelState> channels = new();
    float[] mixL = new float[2048], mixR = new float[2048];
    bool compileGraphs;

    /// <summary>A renderer of <paramref name="song"/> at <paramref name="sampleRate"/>; <paramref name="threaded"/>
    ///  lets it use worker threads (bank decoding, graph compiling).</summary>
    public NaiveSongRenderer(Song song, int sampleRate, bool threaded)
    {
        this.song = song;
        this.threaded = threaded;
        SampleRate = sampleRate;
        SampleClipCache = new SampleClipCache(this);
        GraphServices = new GraphServices { WaveBank = this, SoundFonts = new SoundFontSet(song), PitchEngineName = song.PitchEngine, TimeStretch = song.TimeStretch };
        foreach (var channel in song.Channels)
            foreach (var clip in channel.Clips)
                if (LoopKey(clip) is Guid key) NeededLoops.Add(key);
        foreach (var entry in song.WaveBank.Entries)
            if (entry.LoopId is Guid key) NeededLoops.Add(key);
    }

    /// <summary>Output rate in Hz.</summary>
    public int SampleRate { get; }

    /// <summary>When true (set from <see cref="GeneratorPcmState.IsCacheless"/>), every pattern clip plays live.</summary>
    public bool IsChannelCacheless { get; set; }

    /// <summary>When set true, each channel's effects are built on the thread pool ahead of playback.</summary>
    public bool CompileGraphsInBackground
    {
        get => compileGraphs;
        set
        {
            compileGraphs = value;
            if (value && threaded) Task.Run(() => RunExclusive(() => { foreach (var c in song.Channels) StateOf(c); }));
        }
    }

    /// <summary>Loop keys the song's clips and bank entries play.</summary>
    public HashSet<Guid> NeededLoops { get; } = new();

    /// <summary>Loops decoded so far.</summary>
    public int LoopsReady
    {
        get { lock (gate) return loops.Count; }
    }

    /// <summary>Beats in a bar.</summary>
    public int BeatsPerBar => PatternBeats.PerBar;

    /// <summary>Frames in a bar at the song's tempo.</summary>
    public int BarFrames => (int)Math.Round(SampleRate * 60.0 / Math.Max(1, song.Bpm) * BeatsPerBar);

    /// <summary>Renders region PCM of sample clips for their waveforms.</summary>
    public SampleClipCache SampleClipCache { get; }

    /// <summary>What face workers render with.</summary>
    public GraphServices GraphServices { get; }

    /// <summary>True while <see cref="Start"/> has playback running.</summary>
    public bool Playing { get; private set; }

    /// <summary>The song frame the next <see cref="Render"/> starts at.</summary>
    public long PositionFrames { get; private set; }

    /// <summary>The frame after the last clip ends.</summary>
    public long EndFrames
    {
        get
        {
            lock (gate) return song.Channels.SelectMany(c => c.Clips).Select(c => (long)(c.Bar + c.LengthBars) * BarFrames).DefaultIfEmpty(0).Max();
        }
    }

    /// <summary>Pattern faces playback wanted as PCM and found missing.</summary>
    public int NeededPatternPcmCount
    {
        get { lock (gate) return neededPcm.Count; }
    }

    /// <summary>The loop key a clip plays: its archive id, else its legacy id; null for a pattern clip.</summary>
    public static Guid? LoopKey(LoopClip clip) => clip.PatternId != null ? null : clip.BetterLoopId ?? clip.LoopId;

    /// <summary>Whether a clip can play from its pattern's rendered body: a placement of that pattern on a channel
    ///  with an instrument. Under time stretch, sampler channels play live (their samples follow the tempo).</summary>
    public static bool ClipEligibleForBodySubstrate(Channel channel, LoopClip? clip, Pattern pattern, bool timeStretch) =>
        clip?.PatternId == pattern.Id && channel.IsModuleChannel()
        && !(timeStretch && ChainMath.ChannelPatternEditor(channel) == PatternEditorKind.Sampler);

    /// <summary>Runs <paramref name="action"/> while no render reads the song.</summary>
    public void RunExclusive(Action action)
    {
        lock (gate) action();
    }

    /// <summary>Decodes every bank entry's PCM ahead of use, on up to <paramref name="workers"/> threads, reporting (done, total).</summary>
    public void PredecodeSampleClipEntries(int workers, Action<int, int>? onDecoded)
    {
        var ids = song.WaveBank.Entries.Select(e => e.Id).ToList();
        int done = 0;
        Parallel.ForEach(ids, new ParallelOptions { MaxDegreeOfParallelism = threaded ? Math.Max(1, workers) : 1 }, id =>
        {
            TryGetBankEntryPcm(id, out _, out _, out _);
            onDecoded?.Invoke(Interlocked.Increment(ref done), ids.Count);
        });
    }

    /// <summary>Drops decoded bank PCM after the bank changed, so entries decode again from their current data.</summary>
    public void Reindex()
    {
        lock (gate) bank.Clear();
    }

    /// <summary>The decoded PCM of a loop.</summary>
    public bool TryGetLoopPcm(Guid loopKey, out short[] left, out short[] right)
    {
        lock (gate)
        {
            var found = loops.TryGetValue(loopKey, out var pcm);
            (left, right) = found ? pcm : ([], []);
            return found;
        }
    }

    /// <summary>Keeps a loop's decoded PCM.</summary>
    public void SetLoopPcm(Guid loopKey, short[] left, short[] right)
    {
        lock (gate) loops[loopKey] = (left, right);
    }

    /// <summary>The PCM of a bank entry: its embedded audio (normalised when the entry asks) or its loop's PCM.</summary>
    public bool TryGetBankEntryPcm(Guid entryId, out short[] left, out short[] right, out int rate)
    {
        (left, right, rate) = ([], [], SampleRate);
        WaveBankEntry? entry;
        lock (gate)
        {
            entry = song.WaveBank.Entries.Find(e => e.Id == entryId);
            if (entry == null) return false;
            if (bank.TryGetValue(entryId, out var known) && ReferenceEquals(known.Source, entry.Pcm ?? entry.PcmWv))
            {
                if (known.L == null) return false;
                (left, right, rate) = (known.L, known.R, known.Rate);
                return true;
            }
            if (entry.Pcm == null && entry.PcmWv == null)
            {
                if (entry.LoopId is not Guid loop || !loops.TryGetValue(loop, out var pcm)) return false;
                (left, right) = pcm;
                return true;
            }
        }
        var decoded = Decode(entry);
        // A slot that can't be decoded is kept as such, so it is not decoded again on every request.
        lock (gate) bank[entryId] = decoded ?? (entry.PcmWv, null!, null!, 0);
        if (decoded == null) return false;
        (left, right, rate) = (decoded.Value.L, decoded.Value.R, decoded.Value.Rate);
        return true;
    }

    /// <summary>True when the entry's PCM is decoded already.</summary>
    internal bool HasBankPcm(Guid entryId)
    {
        lock (gate) return bank.ContainsKey(entryId);
    }

    static (byte[]? Source, short[] L, short[] R, int Rate)? Decode(WaveBankEntry entry)
    {
        int rate = entry.SampleRate > 0 ? entry.SampleRate : 44100;
        short[] left, right;
        if (entry.Pcm is { } pcm) (left, right) = Pcm.Split(pcm, pcm.Length / 4);
        else
        {
            try
            {
                using var wv = new WavPackDecoder(entry.PcmWv!);
                if (entry.SampleRate <= 0) rate = wv.SampleRate;
                var bytes = new byte[wv.SampleCount * 2 * wv.Channels];
                var split = Legacy.WavPack.WavePackDecoder.GetAudioData(bytes[..(wv.GetSamples(bytes, 0, wv.SampleCount) * 2 * wv.Channels)], wv.Channels);
                (left, right) = (MemoryMarshal.Cast<byte, short>(split.LeftBytes).ToArray(), MemoryMarshal.Cast<byte, short>(split.RightBytes).ToArray());
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[render] bank entry \"{entry.Name}\" cannot be decoded: {ex.Message}");
                return null;
            }
        }
        if (entry.Normalize)
        {
            int peak = Math.Max(1, left.Concat(right).Select(s => Math.Abs((int)s)).DefaultIfEmpty(1).Max());
            float scale = 32000f / peak;
            for (int i = 0; i < left.Length; i++) (left[i], right[i]) = (Pcm.ToShort(left[i] * scale / 32767f), Pcm.ToShort(right[i] * scale / 32767f));
        }
        return (entry.Pcm ?? entry.PcmWv, left, right, rate);
    }

    /// <summary>Slot <paramref name="slot"/> of the bank, by index.</summary>
    public bool TryGetSample(int slot, out short[] left, out short[] right, out int rate)
    {
        Guid id;
        lock (gate)
        {
            if (slot < 0 || slot >= song.WaveBank.Entries.Count)
            {
                (left, right, rate) = ([], [], SampleRate);
                return false;
            }
            id = song.WaveBank.Entries[slot].Id;
        }
        return TryGetBankEntryPcm(id, out left, out right, out rate);
    }

    /// <summary>The rendered body of a pattern, if it was rendered for <paramref name="checksum"/>.</summary>
    public bool TryGetPatternBody(Guid patternId, long checksum, ref PcmBuffer body)
    {
        lock (gate)
        {
            if (!bodies.TryGetValue(patternId, out var known) || known.Checksum != checksum) return false;
            body = known.Body;
            return true;
        }
    }

    /// <summary>The last rendered body of a pattern, whatever it was rendered for.</summary>
    public bool TryGetPatternBody(Guid patternId, ref PcmBuffer body)
    {
        lock (gate)
        {
            if (!bodies.TryGetValue(patternId, out var known)) return false;
            body = known.Body;
            return true;
        }
    }

    /// <summary>Keeps a pattern's rendered body.</summary>
    public void SetPatternBody(Guid patternId, long checksum, PcmBuffer body)
    {
        lock (gate)
        {
            bodies[patternId] = (checksum, body);
            askedPcm.RemoveWhere(k => k.PatternId == patternId);
        }
    }

    /// <summary>Keeps a pattern's rendered tail.</summary>
    public void SetPatternTailPcm(Guid patternId, short[] left, short[] right)
    {
        lock (gate) tails[patternId] = (left, right);
    }

    /// <summary>Drops a pattern's tail (its render went stale).</summary>
    public void RemovePatternTailPcm(Guid patternId)
    {
        lock (gate) tails.Remove(patternId);
    }

    /// <summary>Moves the (channel, pattern) faces playback found missing into <paramref name="into"/>.</summary>
    public void DrainNeededPatternPcm(List<(Guid ChannelId, Guid PatternId)> into)
    {
        lock (gate)
        {
            into.AddRange(neededPcm);
            neededPcm.Clear();
        }
    }

    /// <summary>Starts playback at song frame <paramref name="frame"/>, from silence.</summary>
    public void Start(long frame)
    {
        lock (gate)
        {
            channels.Clear();
            askedPcm.Clear();
            PositionFrames = Math.Max(0, frame);
            Playing = true;
        }
    }

    /// <summary>Stops playback.</summary>
    public void Stop()
    {
        lock (gate)
        {
            Playing = false;
            channels.Clear();
        }
    }

    /// <summary>Renders the next <paramref name="frames"/> frames of the song into interleaved 16-bit stereo and moves on.</summary>
    public void Render(Span<short> interleaved, int frames)
    {
        lock (gate)
        {
            if (mixL.Length < frames) (mixL, mixR) = (new float[frames], new float[frames]);
            var outL = mixL.AsSpan(0, frames);
            var outR = mixR.AsSpan(0, frames);
            outL.Clear();
            outR.Clear();
            foreach (var channel in song.Channels) RenderChannel(channel, PositionFrames, outL, outR);
            for (int i = 0; i < frames; i++)
            {
                interleaved[i * 2] = Pcm.ToShort(outL[i]);
                interleaved[i * 2 + 1] = Pcm.ToShort(outR[i]);
            }
            PositionFrames += frames;
        }
    }

    sealed class ChannelState
    {
        public long EffectsKey;
        public List<IEffect>? Effects;
        public readonly Dictionary<(Guid Clip, long Start), PatternEngine?> Live = new();
        public float[] L = [], R = [];
    }

    ChannelState StateOf(Channel channel)
    {
        if (!channels.TryGetValue(channel.Id, out var state)) channels[channel.Id] = state = new ChannelState();
        // Effects are rebuilt (from silence) when any of their params change, so a turned knob is heard at once.
        var key = DeterministicHash.Create();
        foreach (var d in channel.Chain.Where(d => d.Kind == ChainDeviceKind.Effect))
        {
            key.Add(BitConverter.SingleToInt32Bits(d.Mix));
            foreach (var c in ChainSound.GraphOf(d, song.ModuleDefinitions).Components)
            {
                key.Add(c.ModuleTypeId.GetHashCode());
                foreach (var (id, v) in c.Params) key.Add(id.GetHashCode() * 31L + BitConverter.SingleToInt32Bits(v));
            }
        }
        if (state.Effects == null || state.EffectsKey != key.ToHash())
            (state.EffectsKey, state.Effects) = (key.ToHash(), ChainSound.Effects(channel, song.ModuleDefinitions, SampleRate));
        return state;
    }

    void RenderChannel(Channel channel, long from, Span<float> outL, Span<float> outR)
    {
        int frames = outL.Length;
        var state = StateOf(channel);
        if (state.L.Length < frames) (state.L, state.R) = (new float[frames], new float[frames]);
        var l = state.L.AsSpan(0, frames);
        var r = state.R.AsSpan(0, frames);
        l.Clear();
        r.Clear();
        long to = from + frames, bar = BarFrames, tailMax = (long)SampleRate * PatternTailRenderWorker.MaxSeconds;
        var generator = PatternCacheChecksum.GeneratorDevice(channel);
        var live = new HashSet<(Guid, long)>();
        foreach (var clip in channel.Clips)
        {
            long clipStart = clip.Bar * bar, clipEnd = clipStart + clip.LengthBars * bar;
            if (LoopKey(clip) is Guid loopKey)
            {
                if (clipEnd > from && clipStart < to && loops.TryGetValue(loopKey, out var loop)) MixLoop(loop, clip, clipStart, clipEnd, from, l, r);
                continue;
            }
            var pattern = song.Patterns.Find(p => p.Id == clip.PatternId);
            if (pattern == null || clipEnd + tailMax <= from || clipStart >= to) continue;
            long patFrames = Math.Max(1, (long)Math.Round(pattern.LengthBars * bar));
            (long Checksum, PcmBuffer Body) body = default;
            tails.TryGetValue(pattern.Id, out var tail);
            bool cached = !IsChannelCacheless && tail.L != null && bodies.TryGetValue(pattern.Id, out body)
                && body.Body.Frames == patFrames && ClipEligibleForBodySubstrate(channel, clip, pattern, song.TimeStretch)
                && body.Checksum == PatternCacheChecksum.ComputeBodyChecksum(pattern, generator, song.WaveBank, song.TimeStretch,
                    StretchAlgorithms.Resolve(song.PitchEngine, null).Version);
            for (long start = clipStart; start < clipEnd; start += patFrames)
            {
                long length = Math.Min(patFrames, clipEnd - start);
                if (start + length + tailMax <= from || start >= to) continue;
                if (cached && length == patFrames)
                {
                    MixPcm(body.Body.Left, body.Body.Right, start, from, l, r);
                    MixPcm(tail.L!, tail.R!, start + patFrames, from, l, r);
                    continue;
                }
                live.Add((clip.Id, start));
                if (!state.Live.TryGetValue((clip.Id, start), out var engine))
                {
                    var cut = length == patFrames ? pattern : new Pattern { Id = pattern.Id, LengthBars = (double)length / bar, Notes = pattern.Notes };
                    engine = PatternEngine.For(cut, channel, SampleRate, BarFrames, BeatsPerBar, song.ModuleDefinitions, GraphServices);
                    // Joining a clip part-way plays its beginning silently first (into one thrown-away buffer), so the
                    // voices are where they would be.
                    float[] silent = from > start ? new float[4096] : [];
                    for (long skip = from - start; skip > 0; skip -= 4096)
                    {
                        var part = silent.AsSpan(0, (int)Math.Min(4096, skip));
                        engine.Render(part, part);
                    }
                    state.Live[(clip.Id, start)] = engine;
                    if (channel.IsModuleChannel() && askedPcm.Add((channel.Id, pattern.Id))) neededPcm.Add((channel.Id, pattern.Id));
                }
                if (engine == null || engine.Finished) continue;
                int offset = (int)Math.Max(0, start - from);
                engine.Render(l[offset..], r[offset..]);
                if (engine.Finished) state.Live[(clip.Id, start)] = null;
            }
        }
        foreach (var key in state.Live.Keys.Where(k => !live.Contains(k)).ToList()) state.Live.Remove(key);
        foreach (var effect in state.Effects!) effect.Process(l, r);
        for (int i = 0; i < frames; i++)
        {
            outL[i] += l[i];
            outR[i] += r[i];
        }
    }

    static void MixPcm(short[] left, short[] right, long start, long from, Span<float> l, Span<float> r)
    {
        long first = Math.Max(from, start), last = Math.Min(from + l.Length, start + Math.Min(left.Length, right.Length));
        for (long t = first; t < last; t++)
        {
            l[(int)(t - from)] += left[t - start] / 32768f;
            r[(int)(t - from)] += right[t - start] / 32768f;
        }
    }

    static void MixLoop((short[] L, short[] R) loop, LoopClip clip, long clipStart, long clipEnd, long from, Span<float> l, Span<float> r)
    {
        int length = Math.Min(loop.L.Length, loop.R.Length);
        if (length == 0) return;
        long offset = length * (long)Math.Clamp(clip.Slice, 0, 3) / 4;
        for (long t = Math.Max(from, clipStart); t < Math.Min(from + l.Length, clipEnd); t++)
        {
            long i = (t - clipStart + offset) % length;
            l[(int)(t - from)] += loop.L[i] / 32768f;
            r[(int)(t - from)] += loop.R[i] / 32768f;
        }
    }
}
