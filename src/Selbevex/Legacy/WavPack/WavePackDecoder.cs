using System;

namespace Selbevex.Legacy.WavPack;

/// <summary>One channel pair of decoded loop PCM, as 16-bit sample bytes per channel.</summary>
public sealed class WavePackAudioData
{
    /// <summary>Wraps split channel bytes.</summary>
    public WavePackAudioData(byte[] leftBytes, byte[] rightBytes)
    {
        LeftBytes = leftBytes;
        RightBytes = rightBytes;
    }

    /// <summary>Left channel, two bytes a sample.</summary>
    public byte[] LeftBytes { get; }

    /// <summary>Right channel, two bytes a sample.</summary>
    public byte[] RightBytes { get; }
}

/// <summary>Splits decoded interleaved loop PCM into its channels.</summary>
public static class WavePackDecoder
{
    /// <summary>Splits interleaved 16-bit PCM of <paramref name="channels"/> channels: mono goes to both
    ///  sides, channels past the second are dropped.</summary>
    public static WavePackAudioData GetAudioData(byte[] pcm, int channels)
    {
        ArgumentNullException.ThrowIfNull(pcm);
        if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels));
        var frame = 2 * channels;
        var frames = pcm.Length / frame;
        var left = new byte[frames * 2];
        var right = new byte[frames * 2];
        for (var i = 0; i < frames; i++)
        {
            var at = i * frame;
            var r = channels > 1 ? at + 2 : at;
            left[i * 2] = pcm[at];
            left[i * 2 + 1] = pcm[at + 1];
            right[i * 2] = pcm[r];
            right[i * 2 + 1] = pcm[r + 1];
        }
        return new WavePackAudioData(left, right);
    }
}
