/*
 * Decodes a single gzip member with a managed inflater. Decompress checks the fixed header and
 * skips the optional fields that the flag byte announces. It then hands the start of the deflate
 * data to an Inflater, whose Run reads blocks until it reaches the one marked last. The inflater
 * pulls bits from a shared input position, and each Huffman-coded block decodes with canonical
 * tables built from code lengths. The output is then checked against the CRC-32 and size stored in
 * the last eight bytes of the input.
 */
using System.Buffers.Binary;

namespace Selbevex.Legacy.Compression;

/// <summary>Gzip (RFC 1952) in managed code with its own inflate (RFC 1951), independent of the
///  native zlib behind <see cref="System.IO.Compression.GZipStream"/>.</summary>
public static class ManagedGZip
{
    /// <summary>Inflates one gzip member and checks its CRC-32 and length; throws
    ///  <see cref="InvalidDataException"/> for a damaged or non-gzip stream.</summary>
    public static byte[] Decompress(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The 18-byte minimum is the 10-byte fixed header plus the 8-byte trailer. Bytes 0 and 1
        // are the gzip magic, and byte 2 must be compression method 8, deflate.
        if (data.Length < 18 || data[0] != 0x1f || data[1] != 0x8b || data[2] != 8)
            throw new InvalidDataException("not a gzip stream");
        var flags = data[3];
        var at = 10;
        try
        {
            // These are the RFC 1952 flag bits. Flag 4 is FEXTRA: a little-endian two-byte length,
            // then that many bytes. Flags 8 and 16 are a zero-terminated name and comment, each
            // skipped past its terminator. An index past the end is turned into
            // InvalidDataException.
            if ((flags & 4) != 0) at += 2 + (data[at] | data[at + 1] << 8);
            if ((flags & 8) != 0) while (data[at++] != 0) { }
            if ((flags & 16) != 0) while (data[at++] != 0) { }
        }
        catch (IndexOutOfRangeException) { throw new InvalidDataException("gzip header runs past the data"); }
        // Flag 2 marks a two-byte header CRC, which is skipped without being checked.
        if ((flags & 2) != 0) at += 2;
        var output = new Inflater(data, at).Run();
        // The trailer is always read from the last eight bytes of the input: the CRC-32, then the
        // size modulo 2^32, both little-endian. That modulo is why the output length is cast to
        // uint.
        var tail = data.AsSpan(data.Length - 8);
        if (Crc32(output) != BinaryPrimitives.ReadUInt32LittleEndian(tail)
            || (uint)output.Length != BinaryPrimitives.ReadUInt32LittleEndian(tail[4..]))
            throw new InvalidDataException("gzip checksum or length mismatch");
        return output;
    }

    private static uint Crc32(byte[] bytes)
    {
        // The CRC starts from all ones and is inverted at the end, so an empty array gives 0.
        var crc = ~0u;
        foreach (var b in bytes)
        {
            crc ^= b;
            // This is the bitwise reflected CRC-32 with polynomial 0xEDB88320. 0u - (crc & 1) is
            // all ones when the low bit is set and zero otherwise, so the polynomial is XORed in
            // only when a 1 bit is shifted out.
            for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }
        return ~crc;
    }

    /// <summary>Canonical Huffman code: codes per length, and symbols in code order.</summary>
    private sealed class Huffman
    {
        /// <summary>
        /// Count[n] is how many symbols have code length n. Count[0] also collects unused symbols,
        /// but Decode starts at length 1 and never reads it.
        /// </summary>
        public readonly int[] Count = new int[16];
        public readonly int[] Symbol;

        public Huffman(int[] lengths)
        {
            Symbol = new int[lengths.Length];
            foreach (var length in lengths) Count[length]++;
            var offsets = new int[16];
            // offsets[n] is where the length-n symbols begin in Symbol, so symbols end up ordered
            // by length and then by value, the canonical order. Example: lengths {2, 1, 2} give
            // Count[1]=1, Count[2]=2 and Symbol = {1, 0, 2}.
            for (var length = 1; length < 15; length++) offsets[length + 1] = offsets[length] + Count[length];
            for (var s = 0; s < lengths.Length; s++)
                if (lengths[s] != 0) Symbol[offsets[lengths[s]]++] = s;
        }
    }

    private sealed class Inflater(byte[] data, int pos)
    {
        /// <summary>
        /// These are the RFC 1951 tables for length symbols 257 to 285 and distance symbols 0 to
        /// 29: each value is the base plus that many extra bits.
        /// </summary>
        private static readonly int[] LengthBase = { 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258 };
        private static readonly int[] LengthExtra = { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0 };
        private static readonly int[] DistanceBase = { 1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577 };
        private static readonly int[] DistanceExtra = { 0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13 };
        private static readonly int[] CodeLengthOrder = { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };
        /// <summary>
        /// Fixed-block codes: literal/length symbols 0-143 use 8 bits, 144-255 use 9, 256-279 use 7
        /// and 280-287 use 8. All 30 distance symbols use 5 bits.
        /// </summary>
        private static readonly Huffman FixedLiterals = new(Enumerable.Range(0, 288).Select(s => s < 144 ? 8 : s < 256 ? 9 : s < 280 ? 7 : 8).ToArray());
        private static readonly Huffman FixedDistances = new(Enumerable.Repeat(5, 30).ToArray());

        /// <summary>
        /// Back-references read from this list, so it holds the whole output so far rather than a
        /// window.
        /// </summary>
        private readonly List<byte> output = new();
        /// <summary>
        /// Holds bits loaded from data but not yet used, lowest first; bitCount of them are valid.
        /// </summary>
        private int bitBuffer, bitCount;

        public byte[] Run()
        {
            int last;
            do
            {
                // Each block header is BFINAL and then the two-bit BTYPE, read in that order
                // because deflate packs fields from the lowest bit.
                last = Bits(1);
                switch (Bits(2))
                {
                    case 0: Stored(); break;
                    case 1: Codes(FixedLiterals, FixedDistances); break;
                    case 2: Dynamic(); break;
                    default: throw new InvalidDataException("bad deflate block type");
                }
            } while (last == 0);
            return output.ToArray();
        }

        private int Bits(int n)
        {
            // New bytes go above the bits already held, because deflate fills each byte from its
            // least significant bit. Example: holding 3 bits, Bits(5) loads one byte at bit 3,
            // returns the low 5 bits and leaves 6. The most bits asked for at once is 13, so the
            // buffer stays under 21 bits.
            while (bitCount < n)
            {
                if (pos >= data.Length) throw new InvalidDataException("deflate stream ends early");
                bitBuffer |= data[pos++] << bitCount;
                bitCount += 8;
            }
            var value = bitBuffer & ((1 << n) - 1);
            bitBuffer >>= n;
            bitCount -= n;
            return value;
        }

        private void Stored()
        {
            // Bytes are loaded one at a time, so dropping the buffered bits aligns to the next byte.
            bitBuffer = bitCount = 0;
            // A stored block has LEN and NLEN, its ones' complement, as little-endian 16-bit
            // values, followed by LEN raw bytes that are copied straight to the output.
            if (pos + 4 > data.Length) throw new InvalidDataException("deflate stream ends early");
            var length = data[pos] | data[pos + 1] << 8;
            if (length != (~(data[pos + 2] | data[pos + 3] << 8) & 0xffff) || pos + 4 + length > data.Length)
                throw new InvalidDataException("bad stored block");
            output.AddRange(new ArraySegment<byte>(data, pos + 4, length));
            pos += 4 + length;
        }

        /// <summary>
        /// Reads one bit at a time with the first bit most significant. At each length it tests
        /// whether the value falls among that length's codes: first is the lowest code of the
        /// current length, and index counts the symbols of shorter lengths. With the {1, 0, 2}
        /// table, bits 1,0 miss at length 1 (1 - 0 is not below 1), then make first 2 and bits 2,
        /// and return Symbol[1 + 0] = 0.
        /// </summary>
        private int Decode(Huffman code)
        {
            int bits = 0, first = 0, index = 0;
            for (var length = 1; length < 16; length++)
            {
                bits |= Bits(1);
                var count = code.Count[length];
                if (bits - first < count) return code.Symbol[index + bits - first];
                index += count;
                first = (first + count) << 1;
                bits <<= 1;
            }
            throw new InvalidDataException("bad Huffman code");
        }

        private void Codes(Huffman literals, Huffman distances)
        {
            while (true)
            {
                var symbol = Decode(literals);
                // Literals below 256 are appended and 256 ends the block. Symbols 257 to 285 are
                // lengths, and 286 or 287 fall past the tables.
                if (symbol < 256) { output.Add((byte)symbol); continue; }
                if (symbol == 256) return;
                symbol -= 257;
                if (symbol >= 29) throw new InvalidDataException("bad length code");
                // Example: symbol 265 is index 8, base 11 plus one extra bit, so the length is 11
                // or 12.
                var length = LengthBase[symbol] + Bits(LengthExtra[symbol]);
                var d = Decode(distances);
                if (d >= 30) throw new InvalidDataException("bad distance code");
                // The copy starts at the current size minus the distance.
                var from = output.Count - DistanceBase[d] - Bits(DistanceExtra[d]);
                if (from < 0) throw new InvalidDataException("distance before the start");
                // The copy goes byte by byte from the growing list, so a distance shorter than the
                // length repeats bytes. For example, distance 1 with length 4 writes the last byte
                // four more times.
                for (var i = 0; i < length; i++) output.Add(output[from + i]);
            }
        }

        private void Dynamic()
        {
            // These are HLIT, HDIST and HCLEN: 257-288 literal/length lengths, 1-32 distance
            // lengths and 4-19 code-length code lengths. Code-length entries not listed stay 0.
            int literalCount = Bits(5) + 257, distanceCount = Bits(5) + 1, codeCount = Bits(4) + 4;
            var codeLengths = new int[19];
            for (var i = 0; i < codeCount; i++) codeLengths[CodeLengthOrder[i]] = Bits(3);
            var lengthCode = new Huffman(codeLengths);
            var lengths = new int[literalCount + distanceCount];
            for (var index = 0; index < lengths.Length;)
            {
                var symbol = Decode(lengthCode);
                // Symbols 0-15 are lengths themselves. Symbol 16 repeats the previous length 3-6
                // times, 17 writes 3-10 zeros and 18 writes 11-138 zeros. Both tables share one
                // array, so a run may cross from literal lengths into distance lengths.
                if (symbol < 16) { lengths[index++] = symbol; continue; }
                if (symbol == 16 && index == 0) throw new InvalidDataException("repeat with no length before it");
                var repeated = symbol == 16 ? lengths[index - 1] : 0;
                var times = symbol == 16 ? 3 + Bits(2) : symbol == 17 ? 3 + Bits(3) : 11 + Bits(7);
                if (index + times > lengths.Length) throw new InvalidDataException("too many code lengths");
                while (times-- > 0) lengths[index++] = repeated;
            }
            // The lengths split at literalCount into the two tables, and the block body then
            // decodes the same way as a fixed one.
            Codes(new Huffman(lengths[..literalCount]), new Huffman(lengths[literalCount..]));
        }
    }
}
