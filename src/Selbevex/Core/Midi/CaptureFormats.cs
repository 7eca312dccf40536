namespace Selbevex.Core.Midi;

/// <summary>The formats an audio input is asked for, and the stereo-to-mono mix of what it gives.</summary>
public static class CaptureFormats
{
    /// <summary>16-bit formats to try in order: the preferred rate mono, then stereo, then 48000 and 44100 Hz.</summary>
    public static IEnumerable<(int rate, int channels)> Candidates(int preferredRate) =>
        new[] { preferredRate, 48000, 44100 }.Where(r => r > 0).Distinct()
            .SelectMany(r => new[] { (r, 1), (r, 2) });

    /// <summary>Averages <paramref name="frames"/> 16-bit stereo frames into mono at <paramref name="monoOffset"/>;
    /// returns the bytes written.</summary>
    public static int DownmixStereo16(byte[] stereo, int frames, byte[] mono, int monoOffset)
    {
        for (int i = 0; i < frames; i++)
        {
            int sum = (short)(stereo[i * 4] | stereo[i * 4 + 1] << 8) + (short)(stereo[i * 4 + 2] | stereo[i * 4 + 3] << 8);
            short m = (short)(sum >> 1);
            mono[monoOffset + i * 2] = (byte)m;
            mono[monoOffset + i * 2 + 1] = (byte)(m >> 8);
        }
        return frames * 2;
    }
}
