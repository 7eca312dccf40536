using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// JSON forms of songs and module definitions, and the .ezproj project file: a zip holding
/// <c>song.json</c> (the song with every large array replaced by <c>{"$blob": n}</c>) followed by
/// the arrays themselves as <c>blobs/n</c> (raw little-endian elements).
/// </summary>
public static class SongSerializer
{
    private const string SkeletonEntry = "song.json";

    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter(), new BlobConverter<byte>(), new BlobConverter<short>(), new BlobConverter<float>() },
    };

    /// <summary>Arrays set aside while a capture serialises (null outside a capture: arrays are written inline).</summary>
    [ThreadStatic] private static List<Array>? deferred;

    /// <summary>Reads blob n while a project file is read.</summary>
    [ThreadStatic] private static Func<int, byte[]>? blobs;

    /// <summary>
    /// Snapshots <paramref name="song"/> on the calling thread: the skeleton is serialised now, the
    /// large arrays are only referenced (edits replace arrays rather than change them) and written
    /// later by <see cref="SongCapture.WriteTo"/>.
    /// </summary>
    public static SongCapture Capture(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        deferred = new List<Array>();
        try
        {
            var skeleton = JsonSerializer.SerializeToUtf8Bytes(song, Options);
            return new SongCapture(skeleton, deferred);
        }
        finally
        {
            deferred = null;
        }
    }

    /// <summary>Reads a project file written by <see cref="SongCapture.WriteTo"/>. Throws <see cref="InvalidDataException"/> when it is not one.</summary>
    public static Song Read(Stream stream)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        var entry = zip.GetEntry(SkeletonEntry) ?? throw new InvalidDataException("not a project file: it has no " + SkeletonEntry);
        blobs = n => ReadAll(zip.GetEntry("blobs/" + n) ?? throw new InvalidDataException($"project file lacks blob {n}"));
        try
        {
            using var json = entry.Open();
            return JsonSerializer.Deserialize<Song>(json, Options) ?? throw new InvalidDataException("empty project file");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("damaged project file: " + ex.Message, ex);
        }
        finally
        {
            blobs = null;
        }
    }

    /// <summary>A module definition as JSON.</summary>
    public static string SerializeDefinition(ModuleDefinition definition) => JsonSerializer.Serialize(definition, Options);

    /// <summary>A module definition from <see cref="SerializeDefinition"/>'s JSON. Throws <see cref="JsonException"/> on bad text.</summary>
    public static ModuleDefinition DeserializeDefinition(string json) =>
        JsonSerializer.Deserialize<ModuleDefinition>(json, Options) ?? throw new JsonException("no definition in the text");

    /// <summary>A panel layout as JSON.</summary>
    public static string SerializeUiLayout(ModuleUiLayout layout) => JsonSerializer.Serialize(layout, Options);

    /// <summary>A panel layout from <see cref="SerializeUiLayout"/>'s JSON. Throws <see cref="JsonException"/> on bad text.</summary>
    public static ModuleUiLayout DeserializeUiLayout(string json) =>
        JsonSerializer.Deserialize<ModuleUiLayout>(json, Options) ?? throw new JsonException("no layout in the text");

    /// <summary>The options every module JSON form (bundles, sealed bundles) is written with.</summary>
    internal static JsonSerializerOptions JsonOptions => Options;

    /// <summary>A deep copy of a device (same ids).</summary>
    internal static ChainDevice Copy(ChainDevice device) =>
        JsonSerializer.Deserialize<ChainDevice>(JsonSerializer.SerializeToUtf8Bytes(device, Options), Options)!;

    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        using var source = entry.Open();
        var bytes = new byte[entry.Length];
        source.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>Writes large arrays as blob references during a capture, inline otherwise; reads both forms.</summary>
    private sealed class BlobConverter<T> : JsonConverter<T[]> where T : unmanaged
    {
        public override void Write(Utf8JsonWriter writer, T[] value, JsonSerializerOptions options)
        {
            if (deferred is not null && value.Length > 0)
            {
                writer.WriteStartObject();
                writer.WriteNumber("$blob", deferred.Count);
                writer.WriteEndObject();
                deferred.Add(value);
                return;
            }
            if (value is byte[] bytes)
            {
                writer.WriteBase64StringValue(bytes);
                return;
            }
            writer.WriteStartArray();
            foreach (var item in value)
            {
                if (item is short s) writer.WriteNumberValue(s);
                else writer.WriteNumberValue(Convert.ToSingle(item));
            }
            writer.WriteEndArray();
        }

        public override T[]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
            case JsonTokenType.String when typeof(T) == typeof(byte):
                return (T[])(object)reader.GetBytesFromBase64();
            case JsonTokenType.StartObject:
                reader.Read();
                if (reader.TokenType != JsonTokenType.PropertyName || reader.GetString() != "$blob") throw new JsonException("expected a $blob reference");
                reader.Read();
                int n = reader.GetInt32();
                reader.Read();
                var raw = (blobs ?? throw new JsonException("a $blob reference outside a project file"))(n);
                return MemoryMarshal.Cast<byte, T>(raw).ToArray();
            case JsonTokenType.StartArray:
                var items = new List<T>();
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    items.Add(typeof(T) == typeof(short) ? (T)(object)reader.GetInt16()
                        : typeof(T) == typeof(float) ? (T)(object)reader.GetSingle() : (T)(object)reader.GetByte());
                return items.ToArray();
            default:
                throw new JsonException($"unexpected {reader.TokenType} for an array");
            }
        }
    }
}

/// <summary>A song snapshot: its serialised skeleton now, its large arrays written later by <see cref="WriteTo"/> (off the game thread).</summary>
public sealed class SongCapture
{
    private readonly byte[] skeleton;
    private readonly List<Array> arrays;

    internal SongCapture(byte[] skeleton, List<Array> arrays)
    {
        this.skeleton = skeleton;
        this.arrays = arrays;
    }

    /// <summary>Size of the serialised skeleton.</summary>
    public long SkeletonBytes => skeleton.Length;

    /// <summary>How many arrays are left for <see cref="WriteTo"/>.</summary>
    public int DeferredArrays => arrays.Count;

    /// <summary>Writes the .ezproj project file to <paramref name="stream"/>.</summary>
    public void WriteTo(Stream stream)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        using (var json = zip.CreateEntry("song.json", CompressionLevel.Optimal).Open())
            json.Write(skeleton);
        for (int i = 0; i < arrays.Count; i++)
        {
            using var blob = zip.CreateEntry("blobs/" + i, CompressionLevel.Fastest).Open();
            blob.Write(Bytes(arrays[i]));
        }
    }

    private static ReadOnlySpan<byte> Bytes(Array array) => array switch
    {
        byte[] b => b,
        short[] s => MemoryMarshal.AsBytes(s.AsSpan()),
        float[] f => MemoryMarshal.AsBytes(f.AsSpan()),
        _ => throw new NotSupportedException(array.GetType().Name),
    };
}
