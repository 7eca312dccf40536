// Game-side custom images: the assets a studio user imported themselves, laid over Selbevex.Core's `PackageImages`,
// which holds the *package's*. Persisted in a flat key/value store: one index entry per asset and one entry per
// asset's base64 content.
namespace RalriTor.Data;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Selbevex.Audio;
using Selbevex.Core;
using GustUI.Resources;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// A custom image for the studio: an image is a *bitmap*, so its id is a <c>Guid</c> (never text).
/// Only a studio that lets a user <b>import</b> their own art holds a runtime asset collection at all.
/// </summary>
public static class ImageAssetLibrary
{
    /// <summary>
    /// The index key shares the entry prefix, so an asset id can never collide with it: ids are
    /// GUIDs, never "index".
    /// </summary>
    private const string IndexKey = "selbevex.imageAssets.index";
    private const string EntryPrefix = "selbevex.imageAssets.";

    /// The largest image an import takes, in bytes: base64 in the store is the real cost, so the front gate is the size.
    public const int MaxBytes = 1_000_000;

    /// <summary>
    /// Null means the store has not been read yet; after the first All it holds the live list that
    /// Save and Delete mutate.
    /// </summary>
    private static List<ImageAsset>? cache;

    /// <summary>
    /// Set when the stored library could not be read; it is then not written over this run.
    /// </summary>
    private static bool libraryUnreadable;

    /// <summary>
    /// Decoded <b>renderer</b> caches (<c>Texture2D</c>) keyed on the id.
    /// </summary>
    /// <remarks>
    /// Dropped for every package-owned id, and every failed decode, when the package seeds change; dropped for one id
    /// when that asset is saved or deleted here.
    /// </remarks>
    private static readonly Dictionary<Guid, Texture2D?> textures = new();

    static ImageAssetLibrary() =>
        PackageSeeds.Changed += _ =>
        {
            // Collected first, because removing keys while enumerating the dictionary would throw.
            var stale = new List<Guid>();
            foreach (var id in textures.Keys)
                if (PackageSeeds.Images.Owns(id) || textures[id] == null) stale.Add(id);
            foreach (var id in stale) textures.Remove(id);
        };

    public static IReadOnlyList<ImageAsset> All()
    {
        if (cache != null) return cache;
        // The cache is set before reading, so a failed or partial read still leaves a list and is
        // never retried this run; Persist then leaves the stored library as it is.
        cache = new List<ImageAsset>();
        try
        {
            var index = BrowserStore.Get(IndexKey);
            if (string.IsNullOrEmpty(index)) return cache;
            // Index entries whose content entry is missing or empty are skipped rather than loaded
            // as blank assets.
            foreach (var entry in JsonSerializer.Deserialize<List<IndexEntry>>(index) ?? new List<IndexEntry>())
            {
                var data = BrowserStore.Get(EntryPrefix + entry.Id);
                if (!string.IsNullOrEmpty(data))
                    cache.Add(new ImageAsset { Id = entry.Id, Name = entry.Name, Data = data });
            }
            Console.WriteLine($"[images] library loaded: {cache.Count} asset(s)");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[images] library read failed: " + ex.Message);
            libraryUnreadable = true;
        }
        return cache;
    }

    /// <summary>
    /// A library asset (user-imported — editable, deletable) and Core's provider both resolve to one <see cref="ImageAsset"/>
    /// with one id and the <c>{ id, name, data }</c> shape.
    /// </summary>
    public static ImageAsset? Find(Guid id)
    {
        // Library assets are checked first, so a user asset shadows a package or store image with
        // the same id.
        foreach (var a in All()) if (a.Id == id) return a;

        // Package-owned: `PackageImages` holds the id → bytes table.
        if (PackageSeeds.Images.FindById(id) is { } packageImage)
            return new ImageAsset { Id = packageImage.Id, Name = packageImage.Name, Data = Convert.ToBase64String(packageImage.Bytes) };

        // Last, the store modules' sources, asked in turn; a source answering with a name and bytes resolves here too.
        if (StoreModuleSources.Image(id) is ({ } providedName, { } providedBytes))
            return new ImageAsset
            {
                Id = id, Name = providedName,
                Data = Convert.ToBase64String(providedBytes),
            };
        return null;
    }

    /// <summary>
    /// Whether the package owns the id and no library asset shadows it: a library asset with the package's own id
    /// wins, and must not be reported as the package's.
    /// </summary>
    public static bool IsPackageOwned(Guid id) => PackageSeeds.Images.Owns(id) && !All().Any(a => a.Id == id);

    /// <summary>Import an image file into the studio asset library. Returns null for no bytes, or when over
    /// <see cref="MaxBytes"/> — the over-size refusal, never a silent truncation — else the new asset's id.</summary>
    public static Guid? Import(string name, byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;
        // The limit applies to raw bytes; the stored base64 text is about a third larger, roughly
        // 1.33 MB at the cap.
        if (bytes.Length > MaxBytes)
        {
            Console.WriteLine($"[images] \"{name}\" is {bytes.Length} bytes; limit is {MaxBytes}");
            return null;
        }
        // The new asset receives a fresh Guid from its initializer, so every import is stored as a
        // separate asset even when the bytes repeat.
        var asset = new ImageAsset { Name = name, Data = Convert.ToBase64String(bytes) };
        Save(asset);
        return asset.Id;
    }

    /// <summary>
    /// Writes (new or existing) and persists every asset.
    /// </summary>
    public static void Save(ImageAsset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // Loads the store first, so saving before any read cannot overwrite persisted assets with
        // a one-item list.
        All();
        cache!.RemoveAll(a => a.Id == asset.Id);
        cache.Add(asset);
        // The id's decoded texture is evicted and released, so the next draw decodes the new content.
        if (textures.Remove(asset.Id, out var old)) old?.Dispose();
        Persist();
    }

    public static void Delete(Guid id)
    {
        All();
        // An unknown id changes nothing and skips the write.
        if (cache!.RemoveAll(a => a.Id == id) == 0) return;
        if (textures.Remove(id, out var old)) old?.Dispose();
        Persist();
        // Its content goes too, once the index no longer names it.
        BrowserStore.Set(EntryPrefix + id, null!);
    }

    /// <summary>
    /// Decoded GPU texture for a drawn-image element, or null (the element then draws nothing). Decoded once, on first
    /// request, and cached — a failed decode is cached as null too.
    /// </summary>
    public static Texture2D? Texture(Guid? id)
    {
        if (id is not { } guid) return null;
        // Cached nulls return here too, so a failed decode is not retried until an eviction clears
        // it.
        if (textures.TryGetValue(guid, out var cached)) return cached;
        Texture2D? tex = null;
        try
        {
            if (Find(guid) is { } asset && !string.IsNullOrEmpty(asset.Data)
                && StaticResources.GraphicsDevice != null)
            {
                using var ms = new MemoryStream(Convert.FromBase64String(asset.Data));
                tex = Texture2D.FromStream(StaticResources.GraphicsDevice, ms);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[images] decode failed for " + guid + ": " + ex.Message);
        }
        // Cached even when null, which includes the case where the device was not ready yet.
        textures[guid] = tex;
        return tex;
    }

    private static void Persist()
    {
        // An index written from a failed read would drop every asset it did not read, so this
        // run's changes stay in memory only.
        if (libraryUnreadable)
        {
            Console.WriteLine("[images] library not written, as the stored library could not be read");
            return;
        }
        try
        {
            var index = new List<IndexEntry>();
            // Every content entry is rewritten on each save; Delete removes a deleted asset's.
            foreach (var asset in cache!)
            {
                index.Add(new IndexEntry { Id = asset.Id, Name = asset.Name });
                BrowserStore.Set(EntryPrefix + asset.Id, asset.Data);
            }
            // The index is written last, so a failure partway leaves the old index naming only
            // content that already exists.
            BrowserStore.Set(IndexKey, JsonSerializer.Serialize(index));
        }
        catch (Exception ex)
        {
            Console.WriteLine("[images] library write failed: " + ex.Message);
        }
    }

    public sealed class ImageAsset
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public string Data { get; set; } = "";
    }

    private sealed class IndexEntry
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
    }

    private static class BrowserStore
    {
        // Desktop → `DesktopStore`, whose file outlives a run.
        public static string? Get(string key) => DesktopStore.Get(key);

        public static void Set(string key, string value) => DesktopStore.Set(key, value);
    }
}
