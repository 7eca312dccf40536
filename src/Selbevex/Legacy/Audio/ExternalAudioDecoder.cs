using System;
using System.Buffers.Binary;
using System.IO;
using Selbevex.Audio;

namespace Selbevex.Legacy.Audio;

/// <summary>A whole decoded file as 16-bit stereo.</summary>
public sealed class DecodedAudio
{
    /// <summary>Wraps decoded channels of equal length.</summary>
    public DecodedAudio(short[] left, short[] right, int sampleRate)
    {
        Left = left;
        Right = right;
        SampleRate = sampleRate;
    }

    /// <summary>Left channel samples.</summary>
    public short[] Left { get; }

    /// <summary>Right channel samples (a copy of the left one for mono files).</summary>
    public short[] Right { get; }

    /// <summary>Frames per second.</summary>
    public int SampleRate { get; }

    /// <summary>Frames in each channel.</summary>
    public int FrameCount => Left.Length;

    /// <summary>Length in seconds.</summary>
    public double DurationSeconds => SampleRate > 0 ? FrameCount / (double)SampleRate : 0;
}

/// <summary>Decodes whole audio files by their content: WAV, AIFF/AIFC, FLAC, Ogg Vorbis (NVorbis) and MP3
///  (NLayer).</summary>
public static class ExternalAudioDecoder
{
    /// <summary>Decodes a file; null when its container is not one of those read here. The file name, when
    ///  given, only helps spot an MP3 that starts without a tag or frame sync. Throws when a recognised
    ///  container holds data that cannot be decoded.</summary>
    public static DecodedAudio? Decode(byte[] file, string? fileNameOrNull)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (Is(file, 0, "RIFF") && Is(file, 8, "WAVE"))
        {
            var (pcm, rate, frames) = WavDecoder.Decode(file);
            var (left, right) = Pcm.Split(pcm, frames);
            return new DecodedAudio(left, right, rate);
        }
        if (Is(file, 0, "FORM") && (Is(file, 8, "AIFF") || Is(file, 8, "AIFC")))
            return DecodeAiff(file);
        if (Is(file, 0, "fLaC"))
            return FlacDecoder.Decode(file);
        if (Is(file, 0, "OggS"))
        {
            using var vorbis = new NVorbis.VorbisReader(new MemoryStream(file), true);
            return FromFloats(vorbis.Channels, vorbis.SampleRate, vorbis.ReadSamples);
        }
        var mpegSync = file.Length > 1 && file[0] == 0xFF && (file[1] & 0xE0) == 0xE0;
        if (Is(file, 0, "ID3") || mpegSync || fileNameOrNull?.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) == true)
        {
            var mpeg = new NLayer.MpegFile(new MemoryStream(file));
            try { return FromFloats(mpeg.Channels, mpeg.SampleRate, mpeg.ReadSamples); }
            finally { mpeg.Dispose(); }
        }
        return null;
    }

    /// <summary>Reads interleaved float samples to the end and splits them into 16-bit channels.</summary>
    static DecodedAudio FromFloats(int channels, int rate, Func<float[], int, int, int> read)
    {
        if (channels < 1 || rate <= 0) throw new InvalidDataException("the stream declares no channels or rate");
        var left = new List<short>();
        var right = new List<short>();
        var buffer = new float[4096 * channels];
        int got;
        while ((got = read(buffer, 0, buffer.Length)) > 0)
            for (var i = 0; i + channels <= got; i += channels)
            {
                left.Add(Pcm.ToShort(buffer[i]));
                right.Add(Pcm.ToShort(buffer[channels > 1 ? i + 1 : i]));
            }
        if (left.Count == 0) throw new InvalidDataException("the stream holds no audio");
        return new DecodedAudio(left.ToArray(), right.ToArray(), rate);
    }

    /// <summary>AIFF and uncompressed AIFC ("NONE", or "sowt" for little-endian 16-bit): COMM gives the
    ///  layout, SSND the samples.</summary>
    static DecodedAudio DecodeAiff(byte[] f)
    {
        int channels = 0, bits = 0, rate = 0, dataAt = -1, dataLength = 0;
        var littleEndian = false;
        for (var at = 12; at + 8 <= f.Length; )
        {
            var length = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(at + 4)), (uint)(f.Length - at - 8));
            var body = at + 8;
            if (Is(f, at, "COMM") && length >= 18)
            {
                channels = BinaryPrimitives.ReadInt16BigEndian(f.AsSpan(body));
                bits = BinaryPrimitives.ReadInt16BigEndian(f.AsSpan(body + 6));
                rate = (int)Math.Round(Extended(f.AsSpan(body + 8)));
                if (Is(f, 8, "AIFC") && length >= 22)
                {
                    littleEndian = Is(f, body + 18, "sowt");
                    if (!littleEndian && !Is(f, body + 18, "NONE"))
                        throw new InvalidDataException("compressed AIFC is not supported");
                }
            }
            else if (Is(f, at, "SSND") && length >= 8)
            {
                var offset = (int)BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(body));
                dataAt = body + 8 + offset;
                dataLength = Math.Max(0, length - 8 - offset);
            }
            at = body + length + (length & 1);
        }
        var width = (bits + 7) / 8;
        if (channels < 1 || width is < 1 or > 4 || rate <= 0 || dataAt < 0)
            throw new InvalidDataException("an AIFF without a readable COMM or SSND chunk");
        var frames = dataLength / (width * channels);
        var left = new short[frames];
        var right = new short[frames];
        for (var i = 0; i < frames; i++)
        {
            var frame = dataAt + i * width * channels;
            left[i] = BigSample(f, frame, width, littleEndian);
            right[i] = channels > 1 ? BigSample(f, frame + width, width, littleEndian) : left[i];
        }
        return new DecodedAudio(left, right, rate);
    }

    /// <summary>The top 16 bits of a signed big-endian sample (8-bit AIFF is signed too).</summary>
    static short BigSample(byte[] f, int at, int width, bool littleEndian)
    {
        if (littleEndian) return BinaryPrimitives.ReadInt16LittleEndian(f.AsSpan(at));
        return width == 1 ? (short)(f[at] << 8) : (short)(f[at] << 8 | f[at + 1]);
    }

    /// <summary>An 80-bit IEEE extended float, as AIFF stores its sample rate.</summary>
    static double Extended(ReadOnlySpan<byte> b)
    {
        var exponent = (b[0] & 0x7F) << 8 | b[1];
        var mantissa = BinaryPrimitives.ReadUInt64BigEndian(b[2..]);
        var value = mantissa * Math.Pow(2, exponent - 16383 - 63);
        return (b[0] & 0x80) != 0 ? -value : value;
    }

    static bool Is(byte[] f, int at, string tag)
    {
        if (at + tag.Length > f.Length) return false;
        for (var i = 0; i < tag.Length; i++)
            if (f[at + i] != tag[i]) return false;
        return true;
    }
}
