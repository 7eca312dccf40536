namespace Selbevex.Core;

/// <summary>Where in a pattern the song is.</summary>
public static class PatternSignals
{
    /// <summary>The beat within <paramref name="pattern"/> that a clip plays at song position
    /// <paramref name="positionBars"/> (the pattern repeats over a longer clip); null outside the clip.</summary>
    public static double? PatternBeatAt(Pattern pattern, LoopClip clip, double positionBars, int beatsPerBar)
    {
        double into = positionBars - clip.Bar;
        if (into < 0 || into >= clip.LengthBars) return null;
        double length = Math.Max(1e-9, pattern.LengthBars * beatsPerBar);
        return into * beatsPerBar % length;
    }
}
