// Replacement: no served package decodes FLAC, so this is a small decoder written from the format's public
// specification (STREAMINFO, frames with constant, verbatim, fixed and LPC subframes, Rice residuals, stereo
// decorrelation). It skips the CRCs and the MD5 check, and reads only what ExternalAudioDecoder hands it.
using System;
using System.Collections.Generic;
using System.IO;

namespace Selbevex.Legacy.Audio;

/// <summary>Decodes a whole native FLAC file ("fLaC") to 16-bit stereo.</summary>
static class FlacDecoder
{
    /// <summary>Decodes every frame; throws <see cref="InvalidDataException"/> on a stream it cannot follow.</summary>
    public static DecodedAudio Decode(byte[] file)
    {
        var bits = new BitReader(file, 4);
        int rate = 0, depth = 0;
        long total = 0;
        for (var last = false; !last; )
        {
            last = bits.Read(1) == 1;
            var type = bits.Read(7);
            var length = bits.Read(24);
            var next = bits.BytePosition + length;
            if (type == 0)
            {
                bits.Read(32); // smallest and largest block size
                bits.Read(24);
                bits.Read(24); // smallest and largest frame size
                rate = bits.Read(20);
                bits.Read(3); // channels, which each frame states again
                depth = bits.Read(5) + 1;
                total = (long)bits.Read(4) << 32 | (uint)bits.Read(32);
            }
            bits.Seek(next);
        }
        if (rate == 0) throw new InvalidDataException("a FLAC file without STREAMINFO");

        var left = new List<short>();
        var right = new List<short>();
        while (bits.BytePosition + 2 < file.Length && (total == 0 || left.Count < total))
        {
            var frame = ReadFrame(ref bits, depth);
            var shift = frame.Depth - 16;
            var l = frame.Samples[0];
            var r = frame.Samples[Math.Min(1, frame.Samples.Length - 1)];
            for (var i = 0; i < l.Length; i++)
            {
                left.Add(To16(l[i], shift));
                right.Add(To16(r[i], shift));
            }
        }
        if (left.Count == 0) throw new InvalidDataException("the FLAC file holds no frames");
        return new DecodedAudio(left.ToArray(), right.ToArray(), rate);
    }

    static short To16(long v, int shift) => (short)Math.Clamp(shift >= 0 ? v >> shift : v << -shift, short.MinValue, short.MaxValue);

    static (long[][] Samples, int Depth) ReadFrame(ref BitReader bits, int streamDepth)
    {
        if (bits.Read(14) != 0x3FFE) throw new InvalidDataException("lost FLAC frame sync");
        bits.Read(2);
        var sizeCode = bits.Read(4);
        var rateCode = bits.Read(4);
        var assignment = bits.Read(4);
        var depthCode = bits.Read(3);
        bits.Read(1);
        // The frame or sample number is UTF-8 coded: the lead byte's top ones count the bytes that follow.
        var lead = bits.Read(8);
        for (var extra = lead < 0x80 ? 0 : lead < 0xE0 ? 1 : lead < 0xF0 ? 2 : lead < 0xF8 ? 3 : lead < 0xFC ? 4 : lead < 0xFE ? 5 : 6; extra > 0; extra--)
            bits.Read(8);
        var size = sizeCode switch
        {
            1 => 192,
            >= 2 and <= 5 => 576 << (sizeCode - 2),
            6 => bits.Read(8) + 1,
            7 => bits.Read(16) + 1,
            >= 8 => 256 << (sizeCode - 8),
            _ => throw new InvalidDataException("a reserved FLAC block size"),
        };
        if (rateCode == 12) bits.Read(8);
        else if (rateCode is 13 or 14) bits.Read(16);
        bits.Read(8); // CRC-8 of the header
        var depth = depthCode switch { 0 => streamDepth, 1 => 8, 2 => 12, 4 => 16, 5 => 20, 6 => 24, 7 => 32, _ => throw new InvalidDataException("a reserved FLAC sample size") };
        var channels = assignment < 8 ? assignment + 1 : 2;
        if (assignment > 10)
            throw new InvalidDataException("a reserved FLAC channel assignment");

        var samples = new long[channels][];
        for (var c = 0; c < channels; c++)
        {
            // The side channel carries one bit more: the second of left/side and mid/side, the first of side/right.
            var side = assignment == 9 ? c == 0 : assignment is 8 or 10 && c == 1;
            samples[c] = ReadSubframe(ref bits, size, depth + (side ? 1 : 0));
        }
        bits.AlignToByte();
        bits.Read(16); // CRC-16 of the frame

        if (assignment >= 8)
        {
            long[] a = samples[0], b = samples[1];
            for (var i = 0; i < size; i++)
            {
                if (assignment == 8) b[i] = a[i] - b[i];
                else if (assignment == 9) a[i] += b[i];
                else
                {
                    var mid = a[i] << 1 | b[i] & 1;
                    (a[i], b[i]) = ((mid + b[i]) >> 1, (mid - b[i]) >> 1);
                }
            }
        }
        return (samples, depth);
    }

    static long[] ReadSubframe(ref BitReader bits, int size, int depth)
    {
        bits.Read(1);
        var type = bits.Read(6);
        var wasted = 0;
        if (bits.Read(1) == 1)
            for (wasted = 1; bits.Read(1) == 0; wasted++) { }
        depth -= wasted;
        var s = new long[size];
        if (type == 0)
            Array.Fill(s, bits.ReadSigned(depth));
        else if (type == 1)
            for (var i = 0; i < size; i++) s[i] = bits.ReadSigned(depth);
        else if (type is >= 8 and <= 12)
        {
            var order = type - 8;
            for (var i = 0; i < order; i++) s[i] = bits.ReadSigned(depth);
            ReadResidual(ref bits, s, order);
            for (var i = order; i < size; i++)
                s[i] += order switch
                {
                    0 => 0,
                    1 => s[i - 1],
                    2 => 2 * s[i - 1] - s[i - 2],
                    3 => 3 * s[i - 1] - 3 * s[i - 2] + s[i - 3],
                    _ => 4 * s[i - 1] - 6 * s[i - 2] + 4 * s[i - 3] - s[i - 4],
                };
        }
        else if (type >= 32)
        {
            var order = type - 31;
            for (var i = 0; i < order; i++) s[i] = bits.ReadSigned(depth);
            var precision = bits.Read(4) + 1;
            var shift = (int)bits.ReadSigned(5);
            var coefficients = new long[order];
            for (var i = 0; i < order; i++) coefficients[i] = bits.ReadSigned(precision);
            ReadResidual(ref bits, s, order);
            for (var i = order; i < size; i++)
            {
                long sum = 0;
                for (var j = 0; j < order; j++) sum += coefficients[j] * s[i - 1 - j];
                s[i] += sum >> shift;
            }
        }
        else throw new InvalidDataException("a reserved FLAC subframe type");
        if (wasted > 0)
            for (var i = 0; i < size; i++) s[i] <<= wasted;
        return s;
    }

    /// <summary>Rice-coded residuals into <paramref name="s"/> after the warm-up samples; a partition whose
    ///  parameter is the escape code holds plain signed samples of a given width.</summary>
    static void ReadResidual(ref BitReader bits, long[] s, int order)
    {
        var method = bits.Read(2);
        if (method > 1) throw new InvalidDataException("a reserved FLAC residual coding");
        var paramBits = method == 0 ? 4 : 5;
        var escape = (1 << paramBits) - 1;
        var partitionOrder = bits.Read(4);
        var i = order;
        for (var p = 0; p < 1 << partitionOrder; p++)
        {
            var count = (s.Length >> partitionOrder) - (p == 0 ? order : 0);
            var k = bits.Read(paramBits);
            if (k == escape)
            {
                var width = bits.Read(5);
                for (var n = 0; n < count; n++) s[i++] = width == 0 ? 0 : bits.ReadSigned(width);
                continue;
            }
            for (var n = 0; n < count; n++)
            {
                long q = 0;
                while (bits.Read(1) == 0) q++;
                var u = q << k | (uint)bits.Read(k);
                s[i++] = (u >> 1) ^ -(u & 1);
            }
        }
    }

    /// <summary>Reads big-endian bit fields, most significant bit first.</summary>
    struct BitReader(byte[] data, int start)
    {
        long bit = start * 8L;

        public readonly int BytePosition => (int)(bit >> 3);

        public void Seek(int bytePosition) => bit = bytePosition * 8L;

        public void AlignToByte() => bit = (bit + 7) & ~7L;

        /// <summary>An unsigned field of up to 32 bits; reading past the end throws.</summary>
        public int Read(int count)
        {
            long v = 0;
            for (var n = 0; n < count; n++, bit++)
            {
                if (bit >> 3 >= data.Length) throw new InvalidDataException("the FLAC stream ends mid-frame");
                v = v << 1 | (uint)(data[bit >> 3] >> (7 - (int)(bit & 7))) & 1;
            }
            return (int)v;
        }

        /// <summary>A two's-complement field of up to 32 bits.</summary>
        public long ReadSigned(int count)
        {
            long v = (uint)Read(count);
            return count < 64 && (v >> (count - 1) & 1) == 1 ? v - (1L << count) : v;
        }
    }
}
