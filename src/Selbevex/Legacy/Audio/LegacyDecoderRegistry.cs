using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Selbevex.Legacy.Audio;

/// <summary>Decodes legacy loop files that are not WavPack, by handing them to
///  <see cref="ExternalAudioDecoder"/>.</summary>
public static class LegacyDecoderRegistry
{
    /// <summary>Reads the whole stream and returns each channel as 16-bit PCM bytes in machine order; throws
    ///  <see cref="InvalidDataException"/> for a format none of the decoders reads.</summary>
    public static (byte[] Left, byte[] Right) Decode(string path, Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var audio = ExternalAudioDecoder.Decode(copy.ToArray(), Path.GetFileName(path))
            ?? throw new InvalidDataException("no decoder for the loop " + Path.GetFileName(path));
        return (MemoryMarshal.AsBytes(audio.Left.AsSpan()).ToArray(), MemoryMarshal.AsBytes(audio.Right.AsSpan()).ToArray());
    }
}
