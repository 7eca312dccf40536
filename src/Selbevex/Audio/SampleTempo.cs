using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>What tempo detection reads: the start of a sample as mono, its rate and full length, and the song's
///  tempo (to choose between tempos an octave apart).</summary>
public sealed class SampleTempoInput(float[] monoHead, int rate, int frames, double songBpm)
{
    /// <summary>A detection job over this input.</summary>
    public SampleTempoJob CreateJob() => new(monoHead, rate, frames, songBpm);
}

/// <summary>Detected tempo of a sample.</summary>
public sealed record SampleTempoResult(double Bpm, double Bars, double Confidence)
{
    /// <summary>No tempo found.</summary>
    public static SampleTempoResult None { get; } = new(0, 0, 0);
}

/// <summary>
/// Tempo detection in steps: an onset envelope (rises in energy per 512-frame hop), then its autocorrelation over the
/// lags of 60..200 BPM. The strongest lag's tempo is moved by octaves to the one nearest the song tempo, then nudged
/// so the whole sample holds a whole number of 4-beat bars when it is within 4 % of one.
/// </summary>
public sealed class SampleTempoJob
{
    const int Hop = 512;
    readonly float[] mono;
    readonly int rate, frames;
    readonly double songBpm;
    readonly List<float> onsets = new();
    int at, lag, minLag, maxLag;
    double bestScore, zeroScore;
    int bestLag;
    float previous;

    internal SampleTempoJob(float[] mono, int rate, int frames, double songBpm)
    {
        (this.mono, this.rate, this.frames, this.songBpm) = (mono, Math.Max(1, rate), frames, songBpm);
    }

    /// <summary>The tempo, once <see cref="Step"/> returned true.</summary>
    public SampleTempoResult Result { get; private set; } = SampleTempoResult.None;

    /// <summary>Does <paramref name="batch"/> units of work (64 hops or 16 lags each); true once finished.</summary>
    public bool Step(int batch)
    {
        for (int i = 0; i < batch * 64 && at + Hop <= mono.Length; i++, at += Hop)
        {
            float energy = 0;
            for (int f = at; f < at + Hop; f++) energy += mono[f] * mono[f];
            energy = MathF.Sqrt(energy / Hop);
            onsets.Add(Math.Max(0, energy - previous));
            previous = energy;
        }
        if (at + Hop <= mono.Length) return false;
        if (lag == 0)
        {
            double hopsPerMinute = 60.0 * rate / Hop;
            (minLag, maxLag) = ((int)(hopsPerMinute / 200), (int)Math.Ceiling(hopsPerMinute / 60));
            if (onsets.Count <= maxLag || minLag < 1) return Finish();
            zeroScore = Correlate(0);
            lag = minLag;
        }
        for (int i = 0; i < batch * 16 && lag <= maxLag; i++, lag++)
        {
            double score = Correlate(lag);
            if (score > bestScore) (bestScore, bestLag) = (score, lag);
        }
        return lag > maxLag ? Finish() : false;
    }

    double Correlate(int l)
    {
        double sum = 0;
        for (int i = 0; i + l < onsets.Count; i++) sum += onsets[i] * onsets[i + l];
        return sum / Math.Max(1, onsets.Count - l);
    }

    bool Finish()
    {
        if (bestLag == 0 || zeroScore <= 0)
        {
            Result = SampleTempoResult.None;
            return true;
        }
        double bpm = 60.0 * rate / Hop / bestLag;
        if (songBpm > 0)
        {
            while (bpm * 2 - songBpm < songBpm - bpm && bpm * 2 <= 300) bpm *= 2;
            while (songBpm - bpm / 2 < bpm - songBpm && bpm / 2 >= 40) bpm /= 2;
        }
        double bars = frames / (double)rate * bpm / 240;
        if (SampleTempo.NearWholeBars(bars))
        {
            bars = Math.Round(bars);
            bpm = bars * 240 * rate / frames;
        }
        Result = new SampleTempoResult(bpm, bars, Math.Clamp(bestScore / zeroScore, 0, 1));
        return true;
    }
}

/// <summary>Restores what a loaded song's imported waves (embedded audio from files and recordings) derive from
///  their audio but a file may leave out: the sample rate, and the bar count their tempo implies.</summary>
public static class ExternalWaveImport
{
    /// <summary>Fills a missing rate (44100 Hz, the rate embedded audio is stored at) and, where a source tempo is
    ///  known, the declared bars (whole bars when within 4 % of them).</summary>
    public static void Rehydrate(Song song)
    {
        int filled = 0;
        foreach (var entry in song.WaveBank.Entries)
        {
            if (entry.Pcm is not { Length: >= 4 } pcm) continue;
            if (entry.SampleRate <= 0) (entry.SampleRate, filled) = (44100, filled + 1);
            if (entry.DeclaredBars is not null || entry.SourceBpm is not > 0) continue;
            double bars = pcm.Length / 4.0 / entry.SampleRate * entry.SourceBpm.Value / 240;
            entry.DeclaredBars = SampleTempo.NearWholeBars(bars) ? Math.Round(bars) : Math.Round(bars, 3);
            filled++;
        }
        if (filled > 0) Console.WriteLine($"[song] rehydrated {filled} imported wave field(s) of \"{song.Name}\"");
    }
}
