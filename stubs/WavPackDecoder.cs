// Stand-in: no served package decodes WavPack (.wv), and a decoder would outgrow its callers. This reads the
// first block header for the channel count and length, then reports that it cannot decode the samples, so the
// loop is left silent at its true length.
using System;
using System.Buffers.Binary;
using System.IO;

namespace Selbevex.Audio.WavPack;

/// <summary>Stand-in WavPack reader: header only, no sample decoding.</summary>
public sealed class WavPackDecoder : IDisposable
{
    /// <summary>Reads the first "wvpk" block header; throws <see cref="InvalidDataException"/> when there is none.</summary>
    public WavPackDecoder(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length < 32 || data[0] != 'w' || data[1] != 'v' || data[2] != 'p' || data[3] != 'k')
            throw new InvalidDataException("not a WavPack file");
        var total = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12));
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(24));
        // 0xFFFFFFFF marks an unknown length; bit 2 of the flags marks a mono stream.
        SampleCount = total == uint.MaxValue ? 0 : (int)Math.Min(total, int.MaxValue / 4);
        Channels = (flags & 4) != 0 ? 1 : 2;
    }

    /// <summary>Channels in the stream (1 or 2).</summary>
    public int Channels { get; }

    /// <summary>Frames the header declares.</summary>
    public int SampleCount { get; }

    /// <summary>Decodes nothing: logs that WavPack samples can't be decoded here and returns 0.</summary>
    public int GetSamples(byte[] dest, int byteOffset, int frames)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        Console.WriteLine($"[wavpack] cannot decode WavPack samples here ({SampleCount} frames, {Channels} ch): the loop stays silent");
        return 0;
    }

    bool disposed;

    /// <summary>Ends the reader; later reads throw.</summary>
    public void Dispose() => disposed = true;
}
