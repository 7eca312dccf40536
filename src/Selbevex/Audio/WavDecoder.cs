using System;
using System.Buffers.Binary;
using System.IO;

namespace Selbevex.Audio;

/// <summary>Reads RIFF/WAVE files (integer PCM of 8 to 32 bits, 32/64-bit float, plain or extensible) into
///  interleaved 16-bit stereo.</summary>
public static class WavDecoder
{
    /// <summary>Decodes a WAV file to interleaved s16le stereo PCM (mono is doubled, channels past two are
    ///  dropped). A data chunk longer than the file, as a writer still recording leaves it, is read as far as
    ///  the file goes. Throws <see cref="InvalidDataException"/> on anything else it cannot read, and when
    ///  the file holds no frames.</summary>
    public static (byte[] Pcm, int Rate, int Frames) Decode(byte[] wavFile)
    {
        var f = wavFile ?? throw new ArgumentNullException(nameof(wavFile));
        if (f.Length < 12 || Tag(f, 0) != "RIFF" || Tag(f, 8) != "WAVE")
            throw new InvalidDataException("not a RIFF/WAVE file");

        int format = 0, channels = 0, rate = 0, align = 0, bits = 0, dataAt = -1, dataLength = 0;
        // Chunks follow the 12-byte header, each an id, a length and the body, padded to an even length.
        for (var at = 12; at + 8 <= f.Length; )
        {
            var id = Tag(f, at);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(f.AsSpan(at + 4));
            var body = at + 8;
            var available = f.Length - body;
            if (id == "fmt ")
            {
                if (length < 16 || available < 16) throw new InvalidDataException("the fmt chunk is cut short");
                format   = BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(body));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(body + 2));
                rate     = BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(body + 4));
                align    = BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(body + 12));
                bits     = BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(body + 14));
                // WAVE_FORMAT_EXTENSIBLE keeps the real format in the first two bytes of its sub-format GUID.
                if (format == 0xFFFE && length >= 40 && available >= 26)
                    format = BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(body + 24));
            }
            else if (id == "data")
            {
                dataAt = body;
                dataLength = (int)Math.Min(length, (uint)Math.Max(0, available));
                break;
            }
            at = (int)Math.Min(f.Length, body + (long)length + (length & 1));
        }

        if (channels == 0) throw new InvalidDataException("no fmt chunk before the data");
        if (dataAt < 0) throw new InvalidDataException("no data chunk");
        var width = bits / 8;
        var known = format == 1 && width is >= 1 and <= 4 || format == 3 && width is 4 or 8;
        if (!known || align < channels * width || rate <= 0)
            throw new InvalidDataException($"unsupported WAV encoding (format {format}, {bits} bits)");

        var frames = dataLength / align;
        if (frames == 0) throw new InvalidDataException("the WAV holds no audio");
        var pcm = new byte[frames * 4];
        for (var i = 0; i < frames; i++)
        {
            var frame = dataAt + i * align;
            var left = Sample(f, frame, format, width);
            var right = channels > 1 ? Sample(f, frame + width, format, width) : left;
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4), left);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4 + 2), right);
        }
        return (pcm, rate, frames);
    }

    /// <summary>One sample scaled to 16 bits: 8-bit PCM is unsigned, wider PCM keeps its top 16 bits, float
    ///  is clamped to ±1.</summary>
    static short Sample(byte[] f, int at, int format, int width)
    {
        if (format == 3)
        {
            var v = width == 4 ? BinaryPrimitives.ReadSingleLittleEndian(f.AsSpan(at)) : BinaryPrimitives.ReadDoubleLittleEndian(f.AsSpan(at));
            return (short)Math.Round(Math.Clamp(v, -1.0, 1.0) * 32767);
        }
        return width switch
        {
            1 => (short)((f[at] - 128) << 8),
            2 => BinaryPrimitives.ReadInt16LittleEndian(f.AsSpan(at)),
            3 => (short)(f[at + 1] | f[at + 2] << 8),
            _ => (short)(BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(at)) >> 16),
        };
    }

    static string Tag(byte[] f, int at) => System.Text.Encoding.ASCII.GetString(f, at, 4);
}
