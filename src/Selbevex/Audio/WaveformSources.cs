using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>Sample-clip helpers.</summary>
public static class SampleClipMath
{
    /// <summary>True when the clip plays its whole entry (from frame 0 to the end).</summary>
    public static bool IsWholeSample(SampleClipSource source) => source.Start <= 0 && source.Length is null;
}

/// <summary>The renderer's cache of sample-clip regions (cut, and reversed where asked) from the decoded bank:
///  regions are asked for by the waveform sources and rendered by <see cref="Pump"/> off the game thread.</summary>
public sealed class SampleClipCache
{
    readonly NaiveSongRenderer renderer;
    readonly object gate = new();
    readonly Dictionary<(Guid Entry, long From, long To, bool Reverse), (short[] L, short[] R)?> regions = new();
    readonly Queue<(Guid, long, long, bool)> pending = new();

    internal SampleClipCache(NaiveSongRenderer renderer) => this.renderer = renderer;

    /// <summary>True while regions wait to be rendered.</summary>
    public bool HasWork
    {
        get { lock (gate) return pending.Count > 0; }
    }

    /// <summary>Renders up to <paramref name="batch"/> waiting regions; with <paramref name="decodeMissing"/> false a
    ///  region whose entry is not decoded yet waits instead of decoding it. True when any region was rendered.</summary>
    public bool Pump(int batch, bool decodeMissing, CancellationToken cancellationToken)
    {
        bool worked = false;
        for (int i = 0; i < batch && !cancellationToken.IsCancellationRequested; i++)
        {
            (Guid Entry, long From, long To, bool Reverse) key;
            lock (gate)
                if (!pending.TryDequeue(out key)) break;
            if (!decodeMissing && !renderer.HasBankPcm(key.Entry) || !renderer.TryGetBankEntryPcm(key.Entry, out var l, out var r, out _))
            {
                lock (gate) regions.Remove(key);
                continue;
            }
            long to = Math.Min(key.To, Math.Min(l.Length, r.Length)), from = Math.Clamp(key.From, 0, to);
            var left = l.AsSpan((int)from, (int)(to - from)).ToArray();
            var right = r.AsSpan((int)from, (int)(to - from)).ToArray();
            if (key.Reverse)
            {
                Array.Reverse(left);
                Array.Reverse(right);
            }
            lock (gate) regions[key] = (left, right);
            worked = true;
        }
        return worked;
    }

    /// <summary>Drops every region and request.</summary>
    public void Clear()
    {
        lock (gate)
        {
            regions.Clear();
            pending.Clear();
        }
    }

    /// <summary>The region's PCM as mono, or null after queueing it for <see cref="Pump"/>.</summary>
    internal float[]? Mono(Guid entry, long from, long? length, bool reverse)
    {
        var key = (entry, from, length is long n ? from + n : long.MaxValue, reverse);
        lock (gate)
        {
            if (regions.TryGetValue(key, out var pcm))
                return pcm is { } p ? Pcm.Mono(p.L, p.R, 0, p.L.Length) : null;
            regions[key] = null;
            pending.Enqueue(key);
            return null;
        }
    }
}

/// <summary>A quarter (slice 0..3) of a decoded loop.</summary>
public sealed class LoopSliceWaveformSource(NaiveSongRenderer renderer, Guid loopKey, int slice) : IWaveformSource
{
    /// <inheritdoc/>
    public WaveformSourceId Id { get; } = new(loopKey, slice);

    /// <inheritdoc/>
    public float[]? ReadMono()
    {
        if (!renderer.TryGetLoopPcm(loopKey, out var l, out var r)) return null;
        long frames = Math.Min(l.Length, r.Length);
        return Pcm.Mono(l, r, frames * slice / 4, frames * (slice + 1) / 4);
    }
}

/// <summary>A whole wave-bank entry.</summary>
public sealed class WaveBankEntryWaveformSource(NaiveSongRenderer renderer, Guid entryId) : IWaveformSource
{
    /// <inheritdoc/>
    public WaveformSourceId Id { get; } = new(entryId, 0);

    /// <inheritdoc/>
    public float[]? ReadMono() => renderer.TryGetBankEntryPcm(entryId, out var l, out var r, out _) ? Pcm.Mono(l, r, 0, l.Length) : null;
}

/// <summary>The region a sample clip plays, reversed where the clip is.</summary>
public sealed class SampleRegionWaveformSource(NaiveSongRenderer renderer, SampleClipSource source) : IWaveformSource
{
    const int Slice = 1;
    readonly (Guid Entry, long Start, long? Length, bool Reverse) region = (source.EntryId, source.Start, source.Length, source.Reverse);

    /// <inheritdoc/>
    public WaveformSourceId Id { get; } = IdFor(source);

    /// <summary>The id of a region: the entry id with the region folded in, so equal regions share it.</summary>
    public static WaveformSourceId IdFor(SampleClipSource source) => new(Fold(source.EntryId, source.Start, source.Length ?? -1, source.Reverse ? 1 : 0), Slice);

    /// <inheritdoc/>
    public float[]? ReadMono() => renderer.SampleClipCache.Mono(region.Entry, region.Start, region.Length, region.Reverse);

    internal static Guid Fold(Guid entry, long a, long b, long c)
    {
        var hash = DeterministicHash.Create();
        hash.Add(a);
        hash.Add(b);
        hash.Add(c);
        Span<byte> bytes = stackalloc byte[16];
        entry.TryWriteBytes(bytes);
        long folded = BitConverter.ToInt64(bytes[8..]) ^ hash.ToHash();
        BitConverter.TryWriteBytes(bytes[8..], folded);
        return new Guid(bytes);
    }
}

/// <summary>The intro of a sample clip: from its intro start up to its region's start.</summary>
public sealed class SampleIntroWaveformSource(NaiveSongRenderer renderer, SampleClipSource source) : IWaveformSource
{
    const int Slice = 2;
    readonly (Guid Entry, long From, long To) intro = (source.EntryId, source.IntroStart ?? 0, source.Start);

    /// <inheritdoc/>
    public WaveformSourceId Id { get; } = IdFor(source);

    /// <summary>The id of a clip's intro.</summary>
    public static WaveformSourceId IdFor(SampleClipSource source) =>
        new(SampleRegionWaveformSource.Fold(source.EntryId, source.IntroStart ?? 0, source.Start, 2), Slice);

    /// <inheritdoc/>
    public float[]? ReadMono() => renderer.SampleClipCache.Mono(intro.Entry, intro.From, Math.Max(0, intro.To - intro.From), false);
}

/// <summary>The pack loop a pattern plays, whole.</summary>
public sealed class PackLoopWaveformSource(NaiveSongRenderer renderer, Guid patternId, Guid loopId) : IWaveformSource
{
    const int Slice = 3;

    /// <inheritdoc/>
    public WaveformSourceId Id { get; } = IdFor(patternId);

    /// <summary>The id of a pattern's pack-loop waveform.</summary>
    public static WaveformSourceId IdFor(Guid patternId) => new(patternId, Slice);

    /// <inheritdoc/>
    public float[]? ReadMono() => renderer.TryGetLoopPcm(loopId, out var l, out var r) ? Pcm.Mono(l, r, 0, l.Length) : null;
}
