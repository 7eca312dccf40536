using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Selbevex.Audio.WavPack;

/// <summary>Reads a WavPack (.wv) file through the system's libwavpack (Debian's <c>libwavpack1</c>), as 16-bit PCM.</summary>
public sealed class WavPackDecoder : IDisposable
{
    private const string Lib = "libwavpack.so.1";
    private const int OpenNormalize = 0x10, ModeFloat = 0x8;

    [DllImport(Lib)] static extern nint WavpackOpenFileInput([MarshalAs(UnmanagedType.LPUTF8Str)] string path, byte[] error, int flags, int normOffset);
    [DllImport(Lib)] static extern int WavpackGetNumChannels(nint context);
    [DllImport(Lib)] static extern uint WavpackGetNumSamples(nint context);
    [DllImport(Lib)] static extern uint WavpackGetSampleRate(nint context);
    [DllImport(Lib)] static extern int WavpackGetBytesPerSample(nint context);
    [DllImport(Lib)] static extern int WavpackGetMode(nint context);
    [DllImport(Lib)] static extern uint WavpackUnpackSamples(nint context, int[] buffer, uint samples);
    [DllImport(Lib)] static extern nint WavpackCloseFile(nint context);

    private nint context;
    private readonly int shift;
    private readonly bool floats;

    /// <summary>Opens the file in <paramref name="data"/>; throws <see cref="InvalidDataException"/> when libwavpack refuses it.</summary>
    public WavPackDecoder(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // libwavpack reads files: the bytes go to a temporary one, gone from the folder once it is open.
        var path = Path.GetTempFileName();
        var error = new byte[80];
        try
        {
            File.WriteAllBytes(path, data);
            context = WavpackOpenFileInput(path, error, OpenNormalize, 0);
        }
        finally
        {
            File.Delete(path);
        }
        if (context == 0)
            throw new InvalidDataException("not a WavPack file: " + System.Text.Encoding.UTF8.GetString(error).TrimEnd('\0'));
        Channels = WavpackGetNumChannels(context);
        SampleRate = (int)WavpackGetSampleRate(context);
        var total = WavpackGetNumSamples(context);
        SampleCount = total == uint.MaxValue ? 0 : (int)Math.Min(total, int.MaxValue / 4);
        shift = WavpackGetBytesPerSample(context) * 8 - 16;
        floats = (WavpackGetMode(context) & ModeFloat) != 0;
    }

    /// <summary>Channels in the stream.</summary>
    public int Channels { get; }

    /// <summary>The file's sample rate.</summary>
    public int SampleRate { get; }

    /// <summary>Frames the file holds.</summary>
    public int SampleCount { get; }

    /// <summary>Decodes up to <paramref name="frames"/> frames as interleaved 16-bit PCM into <paramref name="dest"/> from
    /// <paramref name="byteOffset"/>; returns the frames decoded, 0 at the end.</summary>
    public int GetSamples(byte[] dest, int byteOffset, int frames)
    {
        ObjectDisposedException.ThrowIf(context == 0, this);
        var samples = new int[frames * Channels];
        int got = (int)WavpackUnpackSamples(context, samples, (uint)frames);
        for (int i = 0; i < got * Channels; i++)
        {
            int s = samples[i];
            float value = floats ? BitConverter.Int32BitsToSingle(s) * 32767f : shift >= 0 ? s >> shift : s << -shift;
            BitConverter.TryWriteBytes(dest.AsSpan(byteOffset + i * 2), (short)Math.Clamp(value, -32768f, 32767f));
        }
        return got;
    }

    /// <summary>Closes the file; later reads throw.</summary>
    public void Dispose()
    {
        if (context != 0) WavpackCloseFile(context);
        context = 0;
    }
}
