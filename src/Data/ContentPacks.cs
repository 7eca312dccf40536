using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>An installed content pack.</summary>
public class ContentPack
{
    /// <summary>Its manifest.</summary>
    public ContentPackManifest Manifest { get; init; } = new();

    /// <summary>Its items.</summary>
    public List<ContentPackItem> Items { get; init; } = new();
}

/// <summary>A content pack's manifest.</summary>
public class ContentPackManifest
{
    /// <summary>The pack's id.</summary>
    public Guid Id { get; init; }

    /// <summary>The pack's name.</summary>
    public string Name { get; init; } = "";
}

/// <summary>One item of a content pack.</summary>
public class ContentPackItem
{
    /// <summary>Its id.</summary>
    public Guid Id { get; init; }

    /// <summary>Its name.</summary>
    public string Name { get; init; } = "";

    /// <summary>Its format (see <see cref="ContentFormats"/>).</summary>
    public string Format { get; init; } = "";
}

/// <summary>
/// The content packs installed on this machine: the content-pack entries of <see cref="InstalledModules"/>, whose files
/// <see cref="Install"/> unpacked into the data folder's <c>content-packs/&lt;flc&gt;</c>. Installing one needs the account key.
/// </summary>
public static class InstalledContentPacks
{
    private static List<ContentPack>? all;

    /// <summary>The installed packs, read on first use and again after an install.</summary>
    public static List<ContentPack> All => all ??= InstalledModules.Current.Entries.Where(e => e.IsContentPack).Select(e => new ContentPack
    {
        Manifest = new ContentPackManifest { Id = IdOf(e.Flc), Name = e.Name },
        Items = Files(e.Flc).Select(f => new ContentPackItem { Id = IdOf(e.Flc + "/" + f), Name = Path.GetFileNameWithoutExtension(f), Format = ContentFormats.Normalise(Path.GetExtension(f)) }).ToList(),
    }).ToList();

    /// <summary>The installer of <see cref="InstalledModules.ContentPackInstaller"/>: unpacks the pack's zip (replacing an earlier copy).</summary>
    public static InstalledModules.ContentPackInstall Install(string fileName, byte[] zip, string flc)
    {
        string folder = AppDataRoot.Folder("content-packs", flc);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        System.IO.Compression.ZipFile.ExtractToDirectory(new MemoryStream(zip), folder);
        all = null;
        var files = Files(flc);
        Console.WriteLine($"[content-packs] unpacked {fileName}: {files.Count} item(s)");
        return new(IdOf(flc), files.Count, string.Join(",", files.Select(f => ContentFormats.Normalise(Path.GetExtension(f))).Distinct()));
    }

    private static List<string> Files(string flc)
    {
        string folder = AppDataRoot.Folder("content-packs", flc);
        return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).Order().ToList() : new();
    }

    private static Guid IdOf(string text) => new(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

    /// <summary>The song's reference to a pack item.</summary>
    public static ContentRef RefFor(ContentPack pack, ContentPackItem item) => new() { ItemId = item.Id, Name = item.Name };
}
