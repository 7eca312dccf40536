/*
 * Keeps a list of published modules, one entry per module id, stored as JSON under a single key in
 * the desktop store. All loads it on first use and caches it. Save and Remove build a new list
 * from the cache, replace the cache and write the whole list back. Read and write errors are
 * logged, not thrown, and a failed read leaves an empty list cached for the rest of the run.
 */
using System.Collections.Generic;
using System.Text.Json;
using Selbevex.Core;

namespace RalriTor.Data;

public sealed class PublishedModule
{
    public Guid ModuleId { get; set; }
    public string ProductCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public ModulePermissions Permissions { get; set; } = new();
    public decimal Price { get; set; }
    public int CurrentVersion { get; set; }
    public int MaxVoices { get; set; }
    public Guid? ArtAssetId { get; set; }
    public DateTimeOffset LastPublishedAt { get; set; }
}

public static class PublishedModuleRegistry
{
    private static class BrowserStore
    {
        public static string? Get(string key) => DesktopStore.Get(key);
        public static void Set(string key, string value) => DesktopStore.Set(key, value);
    }

    private const string StoreKey = "selbevex.publishedModules";

    /// <summary>
    /// Case-insensitive names let stored JSON bind even when its property casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions Options =
        new() { PropertyNameCaseInsensitive = true };

    private static List<PublishedModule>? cache;

    public static IReadOnlyList<PublishedModule> All()
    {
        // Once loaded, the cache is returned without rereading the store, so later outside changes
        // to the stored value are not seen.
        if (cache != null) return cache;
        cache = new List<PublishedModule>();
        try
        {
            var raw = BrowserStore.Get(StoreKey);
            if (!string.IsNullOrEmpty(raw))
            {
                var decoded = JsonSerializer.Deserialize<List<PublishedModule>>(raw, Options);
                // A stored literal null decodes to null and is treated as an empty list.
                cache = decoded ?? new List<PublishedModule>();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[publish] registry read failed: " + ex.Message);
            cache = new List<PublishedModule>();
        }
        return cache;
    }

    public static PublishedModule? Find(Guid moduleId)
    {
        foreach (var entry in All())
            if (entry.ModuleId == moduleId) return entry;
        return null;
    }

    /// <summary>
    /// A module with no entry starts at version 1; otherwise the result is one above the stored
    /// current version.
    /// </summary>
    public static int NextVersionFor(Guid moduleId)
        => (Find(moduleId)?.CurrentVersion ?? 0) + 1;

    public static void Save(PublishedModule entry)
    {
        // Null entries and an empty module id are ignored without any message.
        if (entry == null || entry.ModuleId == Guid.Empty) return;
        var list = new List<PublishedModule>(All());
        // Replaces any entry with the same id, so each module keeps one entry and the saved one
        // moves to the end.
        list.RemoveAll(e => e.ModuleId == entry.ModuleId);
        list.Add(entry);
        cache = list;
        Flush();
    }

    public static void Remove(Guid moduleId)
    {
        var list = new List<PublishedModule>(All());
        // Nothing is written when no entry matched.
        if (list.RemoveAll(e => e.ModuleId == moduleId) == 0) return;
        cache = list;
        Flush();
    }

    private static void Flush()
    {
        try
        {
            // A failed write is only logged, so the cache can hold changes that the store does
            // not.
            BrowserStore.Set(StoreKey, JsonSerializer.Serialize(cache ?? new List<PublishedModule>(), Options));
        }
        catch (Exception ex)
        {
            Console.WriteLine("[publish] registry write failed: " + ex.Message);
        }
    }
}
