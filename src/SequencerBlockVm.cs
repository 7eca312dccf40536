using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

/// <summary>One drawn arrangement block: a clip on its row, with what the binder draws for it.</summary>
public sealed class SequencerBlockVm
{
    /// <summary>The clip drawn.</summary>
    public LoopClip Clip { get; init; }
    /// <summary>Whether this is a ghost (a repeat drawn for another clip).</summary>
    public bool IsGhost { get; init; }
    /// <summary>The clip a ghost repeats.</summary>
    public LoopClip GhostSourceClip { get; init; }
    /// <summary>Whether the ghost is part of a labelled run.</summary>
    public bool IsGhostRun { get; init; }
    /// <summary>Whether the block is drawn on another row than its owner's.</summary>
    public bool IsHoisted { get; init; }
    /// <summary>The row of the channel that owns the clip.</summary>
    public int OwnerRow { get; init; }
    /// <summary>The row it is drawn on.</summary>
    public int Channel { get; init; }
    /// <summary>Whether the clip is selected.</summary>
    public bool Selected { get; init; }
    /// <summary>First bar.</summary>
    public int Bar { get; init; }
    /// <summary>Length in bars.</summary>
    public int LengthBars { get; init; }
    /// <summary>Bars one repeat of the content lasts.</summary>
    public double TileLengthBars { get; init; } = 1;
    /// <summary>The pack loop played; null for a pattern.</summary>
    public Guid? LoopKey { get; init; }
    /// <summary>The waveform drawn in the body.</summary>
    public WaveformSourceId? WaveSource { get; init; }
    /// <summary>The tail waveform that rings past each repeat.</summary>
    public WaveformSourceId? TailWaveSource { get; init; }

    /// <summary>Loop seams drawn across <paramref name="width"/> pixels.</summary>
    public int LoopSeamCount(float width, int maxSeams, float minTileWidth) =>
        SequencerViewMath.LoopSeamCount(SequencerViewMath.TileCount(LengthBars, TileLengthBars), width, maxSeams, minTileWidth);
}

/// <summary>Sequencer layout math.</summary>
public static class SequencerViewMath
{
    /// <summary>True when a bound block only moved sideways in a pan: same block, row, width and bind pass, no drag.</summary>
    public static bool CanSlideBoundBlock(bool rebindPanOnly, bool notDragging, int viewGeneration, int hostGeneration,
        bool sameBlock, int boundChannel, int channel, float boundWidth, float width) =>
        rebindPanOnly && notDragging && viewGeneration == hostGeneration && sameBlock && boundChannel == channel && boundWidth == width;

    /// <summary>Repeats of a <paramref name="tileLengthBars"/> tile over <paramref name="lengthBars"/>, the last maybe partial; at least 1.</summary>
    public static int TileCount(double lengthBars, double tileLengthBars) =>
        tileLengthBars <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(lengthBars / tileLengthBars - 1e-6));

    /// <summary>How much of the last tile shows, 0..1.</summary>
    public static float LastTileFraction(double lengthBars, double tileLengthBars) =>
        tileLengthBars <= 0 ? 1f : (float)Math.Clamp(lengthBars / tileLengthBars - (TileCount(lengthBars, tileLengthBars) - 1), 0, 1);

    /// <summary>Pixels of one whole tile when <paramref name="tiles"/> tiles (the last a fraction) fill <paramref name="width"/>.</summary>
    public static float TileWidthPx(int tiles, float lastTileFraction, float width) =>
        width / Math.Max(0.0001f, Math.Max(1, tiles) - 1 + (lastTileFraction > 0f ? lastTileFraction : 1f));

    /// <summary>Seams between tiles: none when tiles are narrower than <paramref name="minTileWidth"/>, at most <paramref name="maxSeams"/>.</summary>
    public static int LoopSeamCount(int tiles, float width, int maxSeams, float minTileWidth) =>
        tiles <= 1 || width / tiles < minTileWidth ? 0 : Math.Clamp(tiles - 1, 0, Math.Max(0, maxSeams));
}

/// <summary>The identity of one placed clip, for the selection's dimming.</summary>
public readonly record struct ClipInstanceKey(Guid ClipId);

/// <summary>Clip-instance keys and the opacity of unselected clips.</summary>
public static class ClipInstanceIdentity
{
    /// <summary>Opacity of a clip that is not selected while others are.</summary>
    public const float DimOpacity = 0.4f;

    /// <summary>The key of a clip.</summary>
    public static ClipInstanceKey KeyOf(LoopClip clip) => new(clip.Id);

    /// <summary>1 for a selected clip, else <see cref="DimOpacity"/>.</summary>
    public static float OpacityFor(ClipInstanceKey key, HashSet<ClipInstanceKey> selected) => selected.Contains(key) ? 1f : DimOpacity;
}

/// <summary>Pitch span of a channel's notes, for the mini piano roll's scale.</summary>
public static class ChannelPitchRangeMath
{
    /// <summary>Lowest and highest pitch of the patterns the channel's clips play, one semitone of room each side; C3..C5 when there are none.</summary>
    public static (float Min, float Max) ComputePitchRange(Channel channel, List<Pattern> patterns)
    {
        var used = new HashSet<Guid>(channel.Clips.Where(c => c.PatternId.HasValue).Select(c => c.PatternId!.Value));
        var pitches = patterns.Where(p => used.Contains(p.Id)).SelectMany(p => p.Notes).Select(n => n.Pitch).ToList();
        return pitches.Count == 0 ? (48f, 72f) : (pitches.Min() - 1f, pitches.Max() + 1f);
    }
}
