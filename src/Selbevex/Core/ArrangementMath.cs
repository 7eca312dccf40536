namespace Selbevex.Core;

/// <summary>Pitch-bend curve sampling.</summary>
public static class BendCurve
{
    /// <summary>Points sampled per beat, at least 2 and at most 64 per note.</summary>
    private const int PointsPerBeat = 8;

    /// <summary>The bend in semitones at even steps along a note, read linearly between the vertices (held flat before the first and after the last).</summary>
    public static float[] Sample(List<BendVertex> bend, double lengthBeats)
    {
        var points = Math.Clamp((int)Math.Ceiling(lengthBeats * PointsPerBeat), 2, 64);
        var offsets = new float[points];
        if (bend == null || bend.Count == 0) return offsets;
        var sorted = bend.OrderBy(v => v.Beat).ToList();
        for (var i = 0; i < points; i++)
        {
            var beat = lengthBeats * i / (points - 1);
            var next = sorted.FindIndex(v => v.Beat >= beat);
            if (next < 0) offsets[i] = sorted[^1].Semitones;
            else if (next == 0) offsets[i] = sorted[0].Semitones;
            else
            {
                var (a, b) = (sorted[next - 1], sorted[next]);
                var t = b.Beat > a.Beat ? (beat - a.Beat) / (b.Beat - a.Beat) : 1.0;
                offsets[i] = (float)(a.Semitones + (b.Semitones - a.Semitones) * t);
            }
        }
        return offsets;
    }
}

/// <summary>Channel-tree helpers.</summary>
public static class ChannelTreeMath
{
    /// <summary>The channels grouped under <paramref name="owner"/>: channels are not nested in this song model, so none.</summary>
    public static List<Channel> DescendantsOf(List<Channel> all, Channel owner) => new();
}

/// <summary>Clip placement helpers.</summary>
public static class ClipPlacementMath
{
    /// <summary>How fast the clip plays its content against the song: the renderer plays every clip at the song's tempo, so 1.</summary>
    public static double TempoRatio(LoopClip clip) => 1.0;
}
