namespace RalriTor;

/// <summary>Durations as people read them.</summary>
public static class DurationText
{
    /// <summary>"0.45 s", "12.3 s", or "2:05" from a minute up.</summary>
    public static string OfFrames(int frames, int sampleRate)
    {
        double seconds = sampleRate > 0 ? frames / (double)sampleRate : 0;
        if (seconds >= 60) return $"{(int)seconds / 60}:{(int)seconds % 60:00}";
        return seconds.ToString(seconds < 10 ? "0.00" : "0.0", System.Globalization.CultureInfo.InvariantCulture) + " s";
    }
}
