using System.Text.RegularExpressions;
using Selbevex.Core;
using Selbevex.Legacy.Audio;

namespace Selbevex.Audio;

/// <summary>What <see cref="SampleTempo.Resolve"/> reads: a sample's file, name and length.</summary>
public sealed class SampleTempoQuery
{
    /// <summary>Frames of decoded audio.</summary>
    public int Frames { get; set; }

    /// <summary>Its rate.</summary>
    public int SampleRate { get; set; }

    /// <summary>The file's name.</summary>
    public string FileName { get; set; } = "";

    /// <summary>The file's bytes.</summary>
    public byte[]? File { get; set; }
}

/// <summary>The tempo a sample file declares: its ACID tags, else a "120bpm" token in its name.</summary>
public static class SampleTempo
{
    /// <summary>Seconds of audio <see cref="MonoHead"/> keeps for detection.</summary>
    private const int HeadSeconds = 30;

    /// <summary>The declared tempo and bars, or <see cref="SampleTempoResult.None"/>.</summary>
    public static SampleTempoResult Resolve(SampleTempoQuery query)
    {
        var acid = query.File is { } file ? SampleTempoTags.FromWavFile(file) : null;
        var named = Regex.Matches(query.FileName ?? "", @"(\d{2,3})\s*bpm", RegexOptions.IgnoreCase);
        double bpm = acid is { Bpm: > 20 and < 400 } ? acid.Bpm
            : named.Count > 0 && int.Parse(named[^1].Groups[1].Value) is > 20 and < 400 and var n ? n : 0;
        if (bpm <= 0 || query.SampleRate <= 0 || query.Frames <= 0) return SampleTempoResult.None;
        double bars = acid is { Beats: > 0 } && acid.Bpm == bpm ? acid.Beats / 4.0 : query.Frames / (double)query.SampleRate * bpm / 240;
        if (NearWholeBars(bars)) bars = Math.Round(bars);
        return new SampleTempoResult(bpm, bars, 1);
    }

    /// <summary>True within 4 % of a whole number (at least one) of bars, which then counts as whole.</summary>
    internal static bool NearWholeBars(double bars) => bars >= 1 && Math.Abs(bars - Math.Round(bars)) / bars < 0.04;

    /// <summary>Writes a declared tempo into the entry; false (entry untouched) when there is none.</summary>
    public static bool ApplyTo(WaveBankEntry entry, SampleTempoResult resolution)
    {
        if (resolution is not { Bpm: > 0 }) return false;
        (entry.SourceBpm, entry.DeclaredBars, entry.BpmSource) = (resolution.Bpm, resolution.Bars, "file");
        return true;
    }

    /// <summary>The first <see cref="HeadSeconds"/> seconds of interleaved 16-bit stereo as mono floats.</summary>
    public static float[] MonoHead(byte[] pcm, int frames, int rate)
    {
        int n = Math.Min(Math.Min(frames, pcm.Length / 4), Math.Max(1, rate) * HeadSeconds);
        var mono = new float[Math.Max(0, n)];
        for (int i = 0; i < mono.Length; i++)
            mono[i] = ((short)(pcm[i * 4] | pcm[i * 4 + 1] << 8) + (short)(pcm[i * 4 + 2] | pcm[i * 4 + 3] << 8)) / 65536f;
        return mono;
    }
}
