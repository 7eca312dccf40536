using System;
using System.Collections.Generic;

namespace Selbevex.Audio;

/// <summary>Names one waveform: a loop, bank entry or pattern face by <paramref name="Key"/>, and which part of
///  it by <paramref name="Slice"/> (loop quarters 0..3; other kinds of source use their own slice numbers).</summary>
public readonly record struct WaveformSourceId(Guid Key, int Slice);

/// <summary>A waveform the peaks cache can show.</summary>
public interface IWaveformSource
{
    /// <summary>The waveform's name in the cache.</summary>
    WaveformSourceId Id { get; }

    /// <summary>Mono PCM (±1) to compute the peaks from; null while it is not there yet, and always for a source
    ///  whose peaks are handed in through <see cref="WaveformPeaksCache.SetPeaks"/>.</summary>
    float[]? ReadMono();
}

/// <summary>The peaks of one waveform.</summary>
public sealed class WaveformPeaks
{
    internal WaveformPeaks(float[] minMax, int generation)
    {
        MinMax = minMax;
        Generation = generation;
    }

    /// <summary>Bumped each time this waveform's peaks change.</summary>
    public int Generation { get; }

    /// <summary>A minimum then a maximum for each column.</summary>
    public float[] MinMax { get; }
}

/// <summary>Waveform peaks per source: computed off the game thread from a source's PCM, or handed in by the
///  pattern renderers; keeps the most recently used ones up to its capacity.</summary>
public sealed class WaveformPeaksCache
{
    /// <summary>Frames drawn into one column.</summary>
    const int FramesPerColumn = 512;

    const int MaxColumns = 4096;

    readonly object gate = new();
    readonly int capacity;
    readonly Dictionary<WaveformSourceId, IWaveformSource> sources = new();
    readonly HashSet<WaveformSourceId> pending = new();
    readonly Dictionary<WaveformSourceId, (WaveformPeaks Peaks, long Used)> peaks = new();
    readonly Dictionary<WaveformSourceId, int> generations = new();
    long clock;

    /// <summary>A cache that keeps the peaks of at most <paramref name="capacity"/> sources.</summary>
    public WaveformPeaksCache(int capacity) => this.capacity = Math.Max(1, capacity);

    /// <summary>Bumped on every change to any peaks.</summary>
    public int Version { get; private set; }

    /// <summary>Adds a source; its peaks are computed by <see cref="ComputePending"/> once its PCM is there.</summary>
    public void Register(IWaveformSource source)
    {
        lock (gate)
        {
            sources[source.Id] = source;
            if (!peaks.ContainsKey(source.Id)) pending.Add(source.Id);
        }
    }

    /// <summary>Drops a source's peaks so they are computed again from its current PCM.</summary>
    public void Invalidate(WaveformSourceId id)
    {
        lock (gate)
        {
            if (peaks.Remove(id)) Version++;
            if (sources.ContainsKey(id)) pending.Add(id);
        }
    }

    /// <summary>Removes a source and its peaks.</summary>
    public void Forget(WaveformSourceId id)
    {
        lock (gate)
        {
            sources.Remove(id);
            pending.Remove(id);
            if (peaks.Remove(id)) Version++;
        }
    }

    /// <summary>Removes every source and all peaks.</summary>
    public void Clear()
    {
        lock (gate)
        {
            sources.Clear();
            pending.Clear();
            peaks.Clear();
            Version++;
        }
    }

    /// <summary>Stores peaks made elsewhere (a rendered pattern face) for <paramref name="id"/>.</summary>
    public void SetPeaks(WaveformSourceId id, float[] minMax)
    {
        lock (gate)
        {
            pending.Remove(id);
            Store(id, minMax);
        }
    }

    /// <summary>The peaks of a source, if computed; a source whose peaks were evicted is queued again.</summary>
    public bool TryGet(WaveformSourceId id, out WaveformPeaks peaks)
    {
        lock (gate)
        {
            if (this.peaks.TryGetValue(id, out var entry))
            {
                this.peaks[id] = (entry.Peaks, ++clock);
                peaks = entry.Peaks;
                return true;
            }
            if (sources.ContainsKey(id)) pending.Add(id);
            peaks = null!;
            return false;
        }
    }

    /// <summary>Computes the peaks of waiting sources whose PCM is there, until about <paramref name="budget"/>
    ///  frames have been read; returns how many sources got peaks.</summary>
    public int ComputePending(int budget)
    {
        List<IWaveformSource> waiting;
        lock (gate)
        {
            waiting = new List<IWaveformSource>(pending.Count);
            foreach (var id in pending) waiting.Add(sources[id]);
        }

        var done = 0;
        foreach (var source in waiting)
        {
            if (budget <= 0) break;
            var mono = source.ReadMono();
            if (mono == null) continue;
            var minMax = ComputePeaks(mono, ColumnsFor(mono.Length));
            budget -= Math.Max(1, mono.Length);
            lock (gate)
            {
                // A source forgotten or already served meanwhile is left as it is.
                if (!pending.Remove(source.Id) || !ReferenceEquals(sources.GetValueOrDefault(source.Id), source)) continue;
                Store(source.Id, minMax);
            }
            done++;
        }
        return done;
    }

    /// <summary>Columns for a waveform of <paramref name="frames"/> frames: one per 512 frames, 1 to 4096.</summary>
    public int ColumnsFor(long frames) => (int)Math.Clamp((frames + FramesPerColumn - 1) / FramesPerColumn, 1, MaxColumns);

    /// <summary>Splits <paramref name="mono"/> into <paramref name="columns"/> even runs and gives each run's
    ///  minimum and maximum (0 and 0 for a run with no samples).</summary>
    public static float[] ComputePeaks(float[] mono, int columns)
    {
        columns = Math.Max(1, columns);
        var minMax = new float[columns * 2];
        for (var c = 0; c < columns; c++)
        {
            var from = (int)((long)mono.Length * c / columns);
            var to = (int)((long)mono.Length * (c + 1) / columns);
            if (from >= to) continue;
            float min = mono[from], max = mono[from];
            for (var i = from + 1; i < to; i++)
            {
                if (mono[i] < min) min = mono[i];
                else if (mono[i] > max) max = mono[i];
            }
            minMax[c * 2] = min;
            minMax[c * 2 + 1] = max;
        }
        return minMax;
    }

    /// <summary>Keeps new peaks under a fresh generation and evicts the least recently used beyond capacity.
    ///  Called under the lock.</summary>
    void Store(WaveformSourceId id, float[] minMax)
    {
        var generation = generations.GetValueOrDefault(id) + 1;
        generations[id] = generation;
        peaks[id] = (new WaveformPeaks(minMax, generation), ++clock);
        Version++;
        if (peaks.Count <= capacity) return;
        var oldest = id;
        var oldestUse = long.MaxValue;
        foreach (var (key, entry) in peaks)
            if (entry.Used < oldestUse)
            {
                oldest = key;
                oldestUse = entry.Used;
            }
        peaks.Remove(oldest);
    }
}

/// <summary>A rendered pattern body face; its peaks come from the pattern render workers.</summary>
public sealed class PatternWaveformSource : IWaveformSource
{
    /// <summary>A face named <paramref name="id"/>.</summary>
    public PatternWaveformSource(WaveformSourceId id) => Id = id;

    /// <inheritdoc/>
    public WaveformSourceId Id { get; }

    /// <summary>Null: the peaks are handed in, not read.</summary>
    public float[]? ReadMono() => null;
}

/// <summary>A rendered pattern tail (the release after the body); its peaks are handed in.</summary>
public sealed class PatternTailWaveformSource : IWaveformSource
{
    /// <summary>The slice number that tells a tail from the body face of the same pattern.</summary>
    const int TailSlice = -1;

    /// <summary>A tail named <paramref name="id"/>.</summary>
    public PatternTailWaveformSource(WaveformSourceId id) => Id = id;

    /// <inheritdoc/>
    public WaveformSourceId Id { get; }

    /// <summary>The id of a pattern's tail.</summary>
    public static WaveformSourceId TailId(Guid patternId) => new(patternId, TailSlice);

    /// <summary>Null: the peaks are handed in, not read.</summary>
    public float[]? ReadMono() => null;
}
