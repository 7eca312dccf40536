using Selbevex.Core;

namespace RalriTor.Audio;

/// <summary>Tempo-fit math of play-in-time previews: a loop of some bars is fitted to a whole number of song bars
///  and started on the song's bar grid.</summary>
public static class PreviewTiming
{
    /// <summary>The length multiplier as a power of two from 1/4 to 4 (the nearest one; 1 for nonsense).</summary>
    public static double NormaliseMultiplier(double multiplier) =>
        double.IsFinite(multiplier) && multiplier > 0 ? Math.Pow(2, Math.Clamp(Math.Round(Math.Log2(multiplier)), -2, 2)) : 1;

    /// <summary>Frames the fitted loop lasts: its bars times the multiplier, in song bars.</summary>
    public static int TargetFrames(double sourceBars, double multiplier, int barFrames) =>
        (int)Math.Max(1, Math.Round(sourceBars * multiplier * barFrames));

    /// <summary>Where in its lap the loop starts so that its top falls on the bar line before the song position: the
    ///  position's offset past that bar line; 0 while the song is stopped.</summary>
    public static int PhaseOffsetFrames(double submitBars, int barFrames, int loopFrames, bool transportRunning)
    {
        if (!transportRunning || loopFrames <= 0 || !double.IsFinite(submitBars)) return 0;
        return (int)(Math.Round((submitBars - PreviousBar(submitBars)) * barFrames) % loopFrames);
    }

    /// <summary>How much the loop is stretched: target length over source length.</summary>
    public static double StretchRatio(int sourceFramesAtEngineRate, int targetFrames) =>
        sourceFramesAtEngineRate > 0 ? targetFrames / (double)sourceFramesAtEngineRate : 1;

    /// <summary>The tempo the source plays at, from its length and bars.</summary>
    public static double SourceBpm(int frames, int sampleRate, double bars, double quarterNotesPerBar) =>
        frames > 0 && sampleRate > 0 ? bars * quarterNotesPerBar * 60 / (frames / (double)sampleRate) : 0;

    /// <summary>The bar line at or before a position.</summary>
    public static double PreviousBar(double bars) => Math.Floor(bars);

    /// <summary>How far (in bars, ±half a loop) a heard loop top lies from the nearest lap start after the anchor bar.</summary>
    public static double PhaseErrorBars(double heardBars, double anchorBar, double loopBars)
    {
        if (loopBars <= 0) return heardBars - anchorBar;
        double off = (heardBars - anchorBar) % loopBars;
        if (off < 0) off += loopBars;
        return off > loopBars / 2 ? off - loopBars : off;
    }
}

/// <summary>Song timing at a sample rate.</summary>
public static class SongTiming
{
    /// <summary>Frames in one bar of <paramref name="song"/> at <paramref name="rate"/>.</summary>
    public static int BarFrames(Song song, int rate) => (int)Math.Round(rate * 60.0 / Math.Max(1, song.Bpm) * QuarterNotesPerBar(song));

    /// <summary>Quarter notes in a bar.</summary>
    public static double QuarterNotesPerBar(Song song) => PatternBeats.PerBar;
}

/// <summary>Fits preview loops to a length: resampled to the output rate, then time-stretched by waveform-similarity
///  overlap-add (keeping pitch; the loop wraps at its ends), or simply resampled to the length (pitch follows).</summary>
public static class PreviewStretch
{
    const int Window = 2048, Hop = Window / 4;

    /// <summary>The range fitted to <paramref name="targetFrames"/> at <paramref name="dstRate"/>. Throws for an
    ///  algorithm other than "signalsmith-lite", a bad rate or an empty range.</summary>
    public static (short[] L, short[] R) Fit(short[] left, short[] right, int from, int count, int srcRate, int dstRate,
        int targetFrames, bool keepPitch, string algorithm)
    {
        if (algorithm != Selbevex.Audio.StretchAlgorithms.Default) throw new ArgumentException("unknown stretch algorithm " + algorithm);
        from = Math.Max(0, from);
        count = Math.Min(count, Math.Min(left.Length, right.Length) - from);
        if (count <= 0 || srcRate <= 0 || dstRate <= 0 || targetFrames <= 0) throw new ArgumentException("nothing to fit");
        int resampled = keepPitch ? (int)Math.Max(1, Math.Round(count * (double)dstRate / srcRate)) : targetFrames;
        var l = Resample(left, from, count, resampled);
        var r = Resample(right, from, count, resampled);
        return keepPitch ? Stretch(l, r, targetFrames) : (ToShorts(l), ToShorts(r));
    }

    /// <summary>Average pitch by zero crossings (half the crossings per second); <paramref name="count"/> -1 reads to the end.</summary>
    public static double ZeroCrossingHz(short[] samples, int rate, int from, int count)
    {
        from = Math.Max(0, from);
        int end = count < 0 ? samples.Length : Math.Min(samples.Length, from + count);
        if (end - from < 2 || rate <= 0) return 0;
        int crossings = 0;
        for (int i = from + 1; i < end; i++)
            if (samples[i - 1] < 0 != samples[i] < 0) crossings++;
        return crossings / 2.0 / ((end - from) / (double)rate);
    }

    static float[] Resample(short[] s, int from, int count, int frames)
    {
        var o = new float[frames];
        double step = frames > 1 ? (count - 1) / (double)(frames - 1) : 0;
        for (int i = 0; i < frames; i++)
        {
            double p = i * step;
            int a = (int)p, b = Math.Min(a + 1, count - 1);
            o[i] = (float)(s[from + a] + (s[from + b] - s[from + a]) * (p - a));
        }
        return o;
    }

    /// <summary>WSOLA: grains taken where the ratio puts them, each moved (within a search span) to where it best
    ///  continues the grain before, found on the left channel and used for both so the sides stay aligned.</summary>
    static (short[] L, short[] R) Stretch(float[] left, float[] right, int frames)
    {
        const int Search = 512;
        int n = left.Length;
        int Wrap(int i) => ((i % n) + n) % n;
        var (yl, yr, norm) = (new float[frames], new float[frames], new float[frames]);
        double ratio = n / (double)frames;
        int previous = int.MinValue;
        for (int outAt = -Window / 2; outAt < frames; outAt += Hop)
        {
            int inAt = (int)Math.Round(outAt * ratio);
            if (previous != int.MinValue)
            {
                double best = double.MinValue;
                int natural = previous + Hop, chosen = inAt;
                for (int d = -Search; d <= Search; d += 8)
                {
                    double score = 0;
                    for (int i = 0; i < Window / 2; i += 4) score += left[Wrap(natural + i)] * left[Wrap(inAt + d + i)];
                    if (score > best) (best, chosen) = (score, inAt + d);
                }
                inAt = chosen;
            }
            previous = inAt;
            for (int i = 0; i < Window; i++)
            {
                int o = outAt + i;
                if (o < 0 || o >= frames) continue;
                float w = 0.5f - 0.5f * MathF.Cos(2 * MathF.PI * i / Window);
                yl[o] += w * left[Wrap(inAt + i)];
                yr[o] += w * right[Wrap(inAt + i)];
                norm[o] += w;
            }
        }
        for (int i = 0; i < frames; i++)
            if (norm[i] > 1e-3f) (yl[i], yr[i]) = (yl[i] / norm[i], yr[i] / norm[i]);
        return (ToShorts(yl), ToShorts(yr));
    }

    static short[] ToShorts(float[] x) => Array.ConvertAll(x, v => (short)Math.Clamp(MathF.Round(v), -32768, 32767));
}
