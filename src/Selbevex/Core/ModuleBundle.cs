using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Selbevex.Core;

/// <summary>
/// The .ezmodsrc module bundle and the preset pack: a zip holding <c>manifest.json</c> and
/// <c>content.json</c> (module) or <c>presets.json</c> and an optional <c>art</c> entry (pack),
/// plus the refusals that keep store content out of both.
/// </summary>
public static class ModuleBundle
{
    private const string ManifestEntry = "manifest.json";
    private const string ContentEntry = "content.json";
    private const string PresetsEntry = "presets.json";
    private const string ArtEntry = "art";

    /// <summary>Why a bundle or pack could not be made or read.</summary>
    public sealed class Failure(string message)
    {
        /// <summary>Text for the user.</summary>
        public string Message { get; } = message;

        /// <inheritdoc/>
        public override string ToString() => Message;
    }

    /// <summary>The body of content.json.</summary>
    private sealed class Body
    {
        public ModuleDefinition? Definition { get; set; }
        public List<ModuleDefinition> Nested { get; set; } = new();
        public ModuleUiLayout? Layout { get; set; }
        public List<Preset> Presets { get; set; } = new();
        public List<ModuleBundleImageAsset> Images { get; set; } = new();
    }

    /// <summary>Reads a module bundle; a file that is not one gives a failure, never an exception.</summary>
    public static (ModuleBundleContent? content, Failure? failure) Read(byte[] bytes)
    {
        if (bytes is not { Length: > 0 }) return (null, new Failure("The file is empty."));
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bytes, writable: false), ZipArchiveMode.Read);
            if (zip.GetEntry(ContentEntry) is not { } entry)
                return (null, new Failure(zip.GetEntry(PresetsEntry) is null
                    ? "That file is not a module bundle." : "That file is a preset pack, not a module bundle."));
            var body = ReadJson<Body>(entry);
            if (body?.Definition is null) return (null, new Failure("The bundle holds no module."));
            var manifest = zip.GetEntry(ManifestEntry) is { } m ? ReadJson<ModuleBundleManifest>(m) : null;
            return (new ModuleBundleContent
            {
                Definition = body.Definition, Nested = body.Nested, Layout = body.Layout, Presets = body.Presets,
                Images = body.Images, Manifest = manifest ?? new ModuleBundleManifest(),
            }, null);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException)
        {
            Console.WriteLine("[module-bundle] read failed: " + ex.Message);
            return (null, new Failure("The bundle is damaged: " + ex.Message));
        }
    }

    /// <summary>Writes a module bundle.</summary>
    public static byte[] Write(ModuleBundleContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var body = new Body
        {
            Definition = content.Definition, Nested = content.Nested, Layout = content.Layout,
            Presets = content.Presets, Images = content.Images,
        };
        return Zip((ManifestEntry, Json(content.Manifest)), (ContentEntry, Json(body)));
    }

    /// <summary>Refuses a bundle whose closure holds a store module its author did not open here.</summary>
    public static Failure? ExportRefusal(ModuleDefinition definition, IReadOnlyList<ModuleDefinition> nested)
    {
        foreach (var d in nested.Prepend(definition))
            if (d.Origin is { PublishedAs: { } published, OpenedByAuthor: false })
                return new Failure($"\"{d.Name}\" is the store module {published.Name} by {published.AuthorName}: its licence does not allow exporting it.");
        return null;
    }

    /// <summary>A file name for a bundle or pack called <paramref name="name"/>.</summary>
    public static string FileNameFor(string name)
    {
        var clean = new string((name ?? "").Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        return (clean.Length == 0 ? "module" : clean) + ".ezmodsrc";
    }

    /// <summary>A copy of a definition with its store identity dropped: the user's own module from then on.</summary>
    public static ModuleDefinition Unpublished(ModuleDefinition definition)
    {
        var copy = definition.ShallowCopy();
        copy.Origin = null;
        return copy;
    }

    /// <summary>Puts a manifest's voice count on the definition it describes.</summary>
    public static void TakeManifestVoices(ModuleDefinition? primary, ModuleBundleManifest? manifest)
    {
        if (primary is not null && manifest is { MaxVoices: > 0 }) primary.MaxVoices = manifest.MaxVoices;
    }

    /// <summary>Lower-case hex SHA-256.</summary>
    public static string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Refuses an empty pack, a pack without a target, presets for another target, and presets an
    /// installed package lends unless its author opened that package here.
    /// </summary>
    public static Failure? PresetPackRefusal(IReadOnlyList<Preset> presets, string? targetTypeId, Func<string, bool> openedByAuthor)
    {
        if (presets is not { Count: > 0 }) return new Failure("Choose at least one preset for the pack.");
        if (string.IsNullOrWhiteSpace(targetTypeId)) return new Failure("The pack has no target module.");
        foreach (var preset in presets)
        {
            if (!string.Equals(preset.TargetTypeId, targetTypeId, StringComparison.Ordinal))
                return new Failure($"\"{preset.Name}\" is a preset for another module.");
            if (PackageSeeds.Presets.OwnerOf(preset.Id) is { } flc && !openedByAuthor(flc))
                return new Failure($"\"{preset.Name}\" comes with the installed package {flc}: its licence does not allow passing it on.");
        }
        return null;
    }

    /// <summary>Writes a preset pack; throws <see cref="InvalidOperationException"/> when it is refused.</summary>
    public static byte[] WritePresetPack(PresetPackContent content, Func<string, bool> openedByAuthor)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (PresetPackRefusal(content.Presets, content.Manifest.TargetTypeId, openedByAuthor) is { } refusal)
            throw new InvalidOperationException(refusal.Message);
        var entries = new List<(string, byte[])> { (ManifestEntry, Json(content.Manifest)), (PresetsEntry, Json(content.Presets)) };
        if (content.Art is { Length: > 0 } art) entries.Add((ArtEntry, art));
        return Zip(entries.ToArray());
    }

    private static byte[] Json<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, SongSerializer.JsonOptions);

    private static T? ReadJson<T>(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return JsonSerializer.Deserialize<T>(stream, SongSerializer.JsonOptions);
    }

    private static byte[] Zip(params (string Name, byte[] Bytes)[] entries)
    {
        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, bytes) in entries)
            {
                using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                stream.Write(bytes);
            }
        return output.ToArray();
    }
}

/// <summary>What a module bundle carries.</summary>
public class ModuleBundleContent
{
    /// <summary>The exported module.</summary>
    public ModuleDefinition Definition { get; set; } = new();

    /// <summary>The definitions it nests.</summary>
    public List<ModuleDefinition> Nested { get; set; } = new();

    /// <summary>Its panel.</summary>
    public ModuleUiLayout? Layout { get; set; }

    /// <summary>Its presets.</summary>
    public List<Preset> Presets { get; set; } = new();

    /// <summary>Images the module and its panel show.</summary>
    public List<ModuleBundleImageAsset> Images { get; set; } = new();

    /// <summary>Who made it and what it allows.</summary>
    public ModuleBundleManifest Manifest { get; set; } = new();
}

/// <summary>Manifest of a module bundle or preset pack.</summary>
public class ModuleBundleManifest
{
    /// <summary>Pack name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Text shown with it.</summary>
    public string Description { get; set; } = "";

    /// <summary>Library category.</summary>
    public string? Category { get; set; }

    /// <summary>Who exported it.</summary>
    public ModuleBundleAuthor Author { get; set; } = new();

    /// <summary>What the licence permits.</summary>
    public ModulePermissions Permissions { get; set; } = ModulePermissions.Open;

    /// <summary>Polyphony of the module.</summary>
    public int MaxVoices { get; set; }

    /// <summary>When it was written.</summary>
    public DateTimeOffset ExportedAt { get; set; }

    /// <summary>Credits of the samples it carries.</summary>
    public List<WaveCredit> Credits { get; set; } = new();

    /// <summary>Content formats its content ports accept.</summary>
    public List<string> ContentFormats { get; set; } = new();

    /// <summary>A preset pack's target type.</summary>
    public string? TargetTypeId { get; set; }

    /// <summary>A preset pack's target name.</summary>
    public string? TargetName { get; set; }

    /// <summary>A preset pack's target interface hash.</summary>
    public string? TargetInterfaceHash { get; set; }
}

/// <summary>Author stamped into a manifest.</summary>
public class ModuleBundleAuthor
{
    /// <summary>Account id; "" without a signed-in account.</summary>
    public string UserId { get; set; } = "";

    /// <summary>Display name.</summary>
    public string Name { get; set; } = "";
}

/// <summary>An image carried in a bundle.</summary>
public class ModuleBundleImageAsset
{
    /// <summary>The asset id the panel names.</summary>
    public Guid Id { get; set; }

    /// <summary>File name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Image bytes.</summary>
    public byte[] Bytes { get; set; } = Array.Empty<byte>();
}

/// <summary>A credit for a sample a bundle carries.</summary>
public class WaveCredit
{
    /// <summary>The sample.</summary>
    public string Name { get; set; } = "";

    /// <summary>Who made it.</summary>
    public string Author { get; set; } = "";
}

/// <summary>What a preset pack carries.</summary>
public class PresetPackContent
{
    /// <summary>The pack's copies of the presets.</summary>
    public List<Preset> Presets { get; set; } = new();

    /// <summary>Cover image.</summary>
    public byte[]? Art { get; set; }

    /// <summary>Name, author and target.</summary>
    public ModuleBundleManifest Manifest { get; set; } = new();
}
