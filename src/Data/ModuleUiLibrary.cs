/*
 * Stores saved module panel layouts in a desktop key/value store. An index key lists each layout's
 * id, name and target, and each layout sits under the prefix plus its id. AllLayouts fills a
 * static cache once. Save, Delete and RekeyFourTapEcho each call it first, change the cache, then
 * Persist rewrites every listed entry and the index. LayoutFor lets PackageSeeds.PickLayout choose
 * between the stored layout and a package seed for the same target type.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data
{
    public static class ModuleUiLibrary
    {
        private const string IndexKey = "selbevex.moduleUiLibrary.index";
        private const string EntryPrefix = "selbevex.moduleUiLibrary.";
        private static List<ModuleUiLayout>? cache;
        // Set when the stored layouts could not be read whole; they are then not written over this run.
        private static bool libraryUnreadable;

        public static IReadOnlyList<ModuleUiLayout> AllLayouts()
        {
            if (cache is not null) return cache;
            // The cache is set before reading, so a failed or partial read still leaves a usable
            // list and is never retried; Persist then leaves the stored layouts as they are.
            cache = new List<ModuleUiLayout>();
            try
            {
                var json = BrowserStore.Get(IndexKey);
                // An absent or empty index is an empty library, not an unreadable one, so later
                // writes go ahead.
                if (string.IsNullOrEmpty(json)) return cache;
                var index = JsonSerializer.Deserialize<List<IndexEntry>>(json) ?? new List<IndexEntry>();
                foreach (var entry in index)
                {
                    var stored = BrowserStore.Get(EntryPrefix + entry.Id);
                    // An index entry whose stored layout is missing is skipped without marking the
                    // library unreadable.
                    if (string.IsNullOrEmpty(stored)) continue;
                    // A layout that fails to deserialize ends the loop through the catch, keeping
                    // only the layouts read before it.
                    cache.Add(SongSerializer.DeserializeUiLayout(stored));
                }
                Console.WriteLine($"[module-ui] library loaded: {cache.Count} saved layout(s)");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[module-ui] library read failed: " + ex.Message);
                libraryUnreadable = true;
            }
            return cache;
        }

        public static ModuleUiLayout? LayoutFor(string targetTypeId) =>
            PackageSeeds.PickLayout(StoredLayoutFor(targetTypeId), PackageSeeds.Layouts.Find(targetTypeId));

        public static ModuleUiLayout? StoredLayoutFor(string targetTypeId)
        {
            foreach (var layout in AllLayouts())
                if (string.Equals(layout.TargetTypeId, targetTypeId, StringComparison.Ordinal))
                    return layout;
            return null;
        }

        /// <summary>
        /// A seeded layout counts as package-owned only until the user edits it.
        /// </summary>
        public static bool IsPackageOwned(ModuleUiLayout? layout) =>
            layout is not null && PackageSeeds.Layouts.Owns(layout.Id) && !layout.UserEdited;

        public static ModuleUiLayout? LayoutFor(ChainDevice? device) =>
            device is null ? null : LayoutFor(PresetMath.ResolveTargetTypeId(device));

        public static ModuleUiLayout? ShownLayoutFor(ChainDevice? device)
        {
            if (device is null) return null;
            var target = PresetMath.ResolveTargetTypeId(device);
            // When neither a stored nor a seeded layout exists, the panel comes from the store
            // module's fallback.
            return LayoutFor(target) ?? StoreModuleSources.PanelFallback(target);
        }

        public static void Save(ModuleUiLayout layout)
        {
            ArgumentNullException.ThrowIfNull(layout);
            AllLayouts();
            // Removing by id or by target keeps at most one saved layout per target: saving a new
            // layout for target X drops X's old one even if its id differs.
            cache!.RemoveAll(l => l.Id == layout.Id || string.Equals(l.TargetTypeId, layout.TargetTypeId, StringComparison.Ordinal));
            cache.Add(layout);
            Persist();
            Console.WriteLine($"[module-ui] saved \"{layout.Name}\" for {layout.TargetTypeId}; library now {cache.Count}");
        }

        public static ModuleUiLayout AuthorFromCode(StoreModuleSources.Source source)
        {
            ArgumentNullException.ThrowIfNull(source);
            var layout = source.BuildUi();
            if (!string.Equals(layout.TargetTypeId, source.TargetTypeId, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    $"{source.Name}'s panel targets {layout.TargetTypeId}, not the module's own {source.TargetTypeId}.");
            // Marking the layout as user-edited makes IsPackageOwned false for it.
            layout.UserEdited = true;
            Save(layout);
            return layout;
        }

        public static bool RekeyFourTapEcho()
        {
            AllLayouts();
            // Persist runs only when the rekey reports that it changed a layout in the cache.
            if (!FourTapEchoIdentity.RekeyLayouts(cache!)) return false;
            Persist();
            Console.WriteLine("[module-ui] moved the 4-tap echo panel to " + FourTapEchoIdentity.TargetTypeId);
            return true;
        }

        public static void Delete(string targetTypeId)
        {
            AllLayouts();
            // Nothing is written when no layout matched the target.
            if (cache!.RemoveAll(l => string.Equals(l.TargetTypeId, targetTypeId, StringComparison.Ordinal)) == 0) return;
            Persist();
        }

        private static void Persist()
        {
            // An index written from a partial read would drop the layouts that were not read, so
            // this run's changes stay in memory only.
            if (libraryUnreadable)
            {
                Console.WriteLine("[module-ui] library not written, as the stored layouts could not be read");
                return;
            }
            try
            {
                var index = new List<IndexEntry>();
                // Layouts removed from the cache keep their stored entries but leave the index, so
                // AllLayouts no longer loads them.
                foreach (var layout in cache!)
                {
                    index.Add(new IndexEntry { Id = layout.Id, Name = layout.Name, TargetTypeId = layout.TargetTypeId });
                    BrowserStore.Set(EntryPrefix + layout.Id, SongSerializer.SerializeUiLayout(layout));
                }
                BrowserStore.Set(IndexKey, JsonSerializer.Serialize(index));
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the change stays in the cache for the rest of the
                // run.
                Console.WriteLine("[module-ui] library write failed: " + ex.Message);
            }
        }

        private sealed class IndexEntry
        {
            public Guid Id { get; set; }
            public string Name { get; set; } = "";
            public string TargetTypeId { get; set; } = "";
        }

        /// <summary>
        /// Forwards the library's reads and writes to DesktopStore.
        /// </summary>
        private static class BrowserStore
        {
            public static string Get(string key) => DesktopStore.Get(key);
            public static void Set(string key, string value) => DesktopStore.Set(key, value);
        }
    }
}
