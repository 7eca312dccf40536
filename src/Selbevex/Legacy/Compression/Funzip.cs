using System.Text;

namespace Selbevex.Legacy.Compression;

/// <summary>Unzips gzip data that arrived as a string of one char per byte (0..255).</summary>
public static class Funzip
{
    /// <summary>Inflates the byte string with <see cref="ManagedGZip"/> and reads the result as UTF-8.</summary>
    public static string UnZip(string byteString)
    {
        ArgumentNullException.ThrowIfNull(byteString);
        var bytes = new byte[byteString.Length];
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] = byteString[i] <= 0xff ? (byte)byteString[i] : throw new InvalidDataException("not a byte string");
        return Encoding.UTF8.GetString(ManagedGZip.Decompress(bytes));
    }
}
