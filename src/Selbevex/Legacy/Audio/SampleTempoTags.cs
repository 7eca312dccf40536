using System.Buffers.Binary;
using Selbevex.Services;

namespace Selbevex.Legacy.Audio;

/// <summary>Reads the tempo tags (the ACID "acid" chunk) of a WAV file.</summary>
public static class SampleTempoTags
{
    /// <summary>The ACID beats and tempo, or null for a file that is not a WAV or has no such chunk.</summary>
    public static AcidInfo? FromWavFile(byte[] fileBytes)
    {
        if (fileBytes is not { Length: >= 12 } f || f[0] != 'R' || f[1] != 'I' || f[2] != 'F' || f[3] != 'F'
            || f[8] != 'W' || f[9] != 'A' || f[10] != 'V' || f[11] != 'E') return null;
        // Chunks follow the 12-byte header: a four-letter id, a little-endian size, the data padded to even length.
        for (int at = 12; at + 8 <= f.Length;)
        {
            int size = BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(at + 4));
            if (size < 0) return null;
            // An acid chunk holds flags, root note, two unknowns, beats (at 12), meter, and tempo (float, at 20).
            if (f[at] == 'a' && f[at + 1] == 'c' && f[at + 2] == 'i' && f[at + 3] == 'd' && size >= 24 && at + 32 <= f.Length)
                return new AcidInfo(BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(at + 20)),
                    BinaryPrimitives.ReadSingleLittleEndian(f.AsSpan(at + 28)));
            at += 8 + size + (size & 1);
        }
        return null;
    }
}
