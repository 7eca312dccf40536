using System;
using System.Collections.Generic;
using System.Text.Json;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data
{
    /// <summary>
    /// "My Modules" — the author's personal instrument library. Module definitions are
    /// songs-within-a-song; rather than re-authoring a Piano's nested program in every
    /// project, an author saves it once and then adds it to any song from the Modules
    /// panel as a ready instrument.
    ///
    /// The on-disk shape is SEPARATE FROM the song file, deliberately: a SoundFont travels
    /// with a song (it belongs to that rendering), but a personal library travels with the
    /// AUTHOR across every project. So saving into the library embeds the referenced .sf2
    /// into each definition, and the library is its own key/value entries — index + one
    /// serialized definition each.
    /// </summary>
    public static class ModuleLibrary
    {
        // One entry per saved definition (Guid in the key), plus an index so the panel can
        // list names without decoding every payload.
        private const string IndexKey = "selbevex.moduleLibrary.index";
        private const string EntryPrefix = "selbevex.moduleLibrary.";

        // The persisted factory-id record. Two sets: "Seen" = every factory id the
        // library has ever been checked against; "Seeded" = the seeded ones not since
        // promoted by a user save. A retirement candidate must be SEEDED (a definition
        // a user saved keeps its id and is never pruned) and must have been SEEN, or be
        // one of the ids retired before the record existed.
        private const string SeenFactoryKey = "selbevex.moduleLibrary.factoryIdsSeen";
        private const string SeededFactoryKey = "selbevex.moduleLibrary.factoryIdsSeeded";

        /// <summary>Factory ids that were already retired before the record was first
        /// written; they count as seen and seeded when no Seeded record exists.</summary>
        private static readonly Guid[] RetiredBeforeHistory =
        {
            Guid.Parse("51d00000-1000-4000-8000-000000000001"),
            Guid.Parse("e18b17b0-0001-4000-8000-000000000001"),
            Guid.Parse("70cef000-1000-4000-8000-000000000001"),
        };

        private static FactoryProvenance provenance;
        private static List<ModuleDefinition> cache;

        // Set when the stored library could not be read whole; it is then not written over this run.
        private static bool libraryUnreadable;

        // Instrument/effect kind of each factory definition, noted per run.
        private static readonly Dictionary<Guid, bool> factoryKinds = new();

        /// <summary>Track the instrument/effect kind of a factory definition for
        /// THIS run. <paramref name="isEffect"/> = has an In port (audio arrives).</summary>
        public static void NoteFactoryKind(Guid definitionId, bool isEffect)
            => factoryKinds[definitionId] = isEffect;

        /// <summary>True when this run has noted a factory kind for <paramref
        /// name="definitionId"/>.</summary>
        public static bool IsFactory(Guid definitionId) => factoryKinds.ContainsKey(definitionId);

        /// <summary>The Modules column's sections: every definition in the song, the
        /// library's factory instruments and processors, the author's other saved
        /// definitions ("Mine"), and the installed modules grouped by author.</summary>
        public readonly record struct Sources(
            IReadOnlyList<ModuleDefinition> InSong,
            IReadOnlyList<ModuleDefinition> Instruments,
            IReadOnlyList<ModuleDefinition> Processors,
            IReadOnlyList<ModuleDefinition> Mine,
            IReadOnlyList<InstalledModuleGroup> Installed);

        public static Sources SplitDefinitions(Song song)
        {
            var inSong = new List<ModuleDefinition>();
            var inSongIds = new HashSet<Guid>();
            var instruments = new List<ModuleDefinition>();
            var processors = new List<ModuleDefinition>();
            var uncategorized = new List<ModuleDefinition>();
            if (song != null)
            {
                foreach (var definition in song.ModuleDefinitions)
                {
                    if (inSongIds.Add(definition.Id)) inSong.Add(definition);
                }
            }

            // Every saved library definition not already in the song is listed once: a
            // factory kind noted this run sorts it into Instruments or Processors,
            // everything else goes under "Mine".
            foreach (var entry in LibraryDefinitions())
            {
                // This also adds the id to the set, so a library entry that duplicates one already
                // in the song, or another library entry, is skipped.
                if (!inSongIds.Add(entry.Id)) continue;
                // A factory kind is known only once NoteFactoryKind has run this session. Until
                // then, factory entries fall under Mine.
                if (factoryKinds.TryGetValue(entry.Id, out bool isEffect))
                    (isEffect ? processors : instruments).Add(entry);
                else
                    uncategorized.Add(entry);
            }
            inSong.Sort(ByName);
            instruments.Sort(ByName);
            processors.Sort(ByName);
            uncategorized.Sort(ByName);

            // Installed modules are host-level, never a song's, grouped by author.
            IReadOnlyList<InstalledModuleGroup> installed;
            // A failing installed index must not blank the whole Modules column, so it degrades to
            // an empty Installed section.
            try
            {
                installed = InstalledModules.Current.GroupedByAuthor();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[modules] installed index unavailable: " + ex.Message);
                installed = Array.Empty<InstalledModuleGroup>();
            }
            return new Sources(inSong, instruments, processors, uncategorized, installed);
        }

        // Every category label in use on this host: the loaded definitions' and the
        // installed index's.
        public static List<string> CategoriesInUse(Song song)
        {
            var result = new List<string>();
            // Labels are neither deduplicated nor filtered, so repeats and empty or null
            // categories are kept as they come.
            foreach (var definition in AllDefinitions(song))
            {
                result.Add(definition.Category);
            }

            try
            {
                foreach (var entry in InstalledModules.Current.Entries)
                {
                    result.Add(entry.Category);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[modules] installed categories unavailable: " + ex.Message);
            }

            return result;
        }

        private static int ByName(ModuleDefinition a, ModuleDefinition b)
            => string.Compare(a?.Name ?? "", b?.Name ?? "", StringComparison.CurrentCultureIgnoreCase);

        /// <summary>Every definition this studio currently knows: the song's embedded
        /// palette, the author's library, and the package seeds. Children resolve their
        /// sub-instruments (piano_t → piano_t_key) against this, so nesting works the same
        /// wherever the parent lives. Each id appears once; earlier sources win.</summary>
        public static List<ModuleDefinition> AllDefinitions(Song song)
        {
            // The order sets precedence: the song's copy shadows the library's, which shadows the
            // package seed with the same id.
            var all = new List<ModuleDefinition>();
            var seen = new HashSet<Guid>();
            if (song != null)
            {
                foreach (var definition in song.ModuleDefinitions)
                {
                    if (seen.Add(definition.Id)) all.Add(definition);
                }
            }

            foreach (var definition in LibraryDefinitions())
            {
                if (seen.Add(definition.Id)) all.Add(definition);
            }

            foreach (var definition in PackageSeeds.Definitions.All)
            {
                if (seen.Add(definition.Id)) all.Add(definition);
            }

            return all;
        }

        public static ModuleDefinition SourceDefinitionOf(ChainDevice device, Song song)
        {
            var id = device?.SourceDefinitionId;
            // This rebuilds the full list on each call. It returns null when the device, its
            // source id, or a match is missing.
            return id == null ? null : AllDefinitions(song).Find(d => d.Id == id);
        }

        /// <summary>The saved definitions (lazy-loaded once per run).</summary>
        public static IReadOnlyList<ModuleDefinition> LibraryDefinitions()
        {
            // The cache is filled once and then edited in place by every save, removal and prune;
            // the store is read again only on the next run. A failed read still caches what it
            // read, so nothing retries before then, and Persist leaves the stored library as it is.
            if (cache != null) return cache;
            var result = new List<ModuleDefinition>();
            try
            {
                var indexJson = BrowserStore.Get(IndexKey);
                if (string.IsNullOrEmpty(indexJson)) return cache = result;
                var index = JsonSerializer.Deserialize<List<IndexEntry>>(indexJson) ?? new();
                foreach (var entry in index)
                {
                    var json = BrowserStore.Get(EntryPrefix + entry.Id);
                    if (!string.IsNullOrEmpty(json))
                    {
                        result.Add(SongSerializer.DeserializeDefinition(json));
                    }
                }

                Console.WriteLine($"[modules] library loaded: {result.Count} saved module(s)");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[modules] library read failed: " + ex.Message);
                libraryUnreadable = true;
            }

            return cache = result;
        }

        // Last value written per key, so no-change saves do not hit the store.
        private static readonly Dictionary<Guid, string> written = new();

        /// <summary>Save (or overwrite) a definition and every sub-instrument it nests,
        /// embedding the referenced .sf2 the way a project save does. No instance is added
        /// to any song — the library is a palette, not a mixer.</summary>
        public static void SaveToLibrary(ModuleDefinition definition, IReadOnlyList<ModuleDefinition> available, Song song = null)
            => Save(definition, available, song, factorySeed: false);

        /// <summary>Remove a saved definition from the author's library. Returns true when
        /// it existed. Songs that already carry a copy rebuild from THEIR embedded palette
        /// on their next load, so removal affects only new additions.</summary>
        public static bool RemoveFromLibrary(Guid id)
        {
            LibraryDefinitions();
            // Calling LibraryDefinitions above makes sure cache is non-null here. Persist drops
            // the id from the index, but its entry key stays in the store and is no longer listed.
            if (cache.RemoveAll(d => d.Id == id) == 0) return false;
            Persist($"removed {id} from the library");
            return true;
        }

        public static bool InLibrary(Guid id)
        {
            foreach (var entry in LibraryDefinitions())
            {
                if (entry.Id == id) return true;
            }

            return false;
        }

        /// <summary>Save a factory definition (and its nested definitions) into the library
        /// and record their ids as seeded, so a later release can retire them.</summary>
        public static void SeedFactoryDefinition(ModuleDefinition definition)
            => Save(definition, Array.Empty<ModuleDefinition>(), null, factorySeed: true);

        private static void Save(ModuleDefinition definition, IReadOnlyList<ModuleDefinition> available, Song song, bool factorySeed)
        {
            var entries = ModuleRegistry.CollectClosure(definition, available);
            // This ensures the cache is loaded before it is edited, so a save made before any read
            // does not drop the stored entries.
            LibraryDefinitions();
            var liveIds = new List<Guid>(entries.Count);
            foreach (var entry in entries)
            {
                var stored = WithEmbeddedSoundFonts(entry, song);
                // A published module the author opened for editing is saved as an
                // unpublished bundle of its own.
                var origin = stored.Origin;
                // The swap happens before the id is recorded, so the provenance bookkeeping below
                // uses the id that is actually stored.
                if (origin != null && origin.OpenedByAuthor && origin.PublishedAs != null)
                {
                    stored = ModuleBundle.Unpublished(stored);
                }
                // This replaces by id. A nested definition shared by several parents is stored
                // once, and the most recent save wins.
                cache.RemoveAll(d => d.Id == stored.Id);
                cache.Add(stored);
                liveIds.Add(stored.Id);
            }

            var ledger = Provenance();
            // Each save records ownership explicitly. A factory seed adds its ids to Seeded, and a
            // user save removes them, which protects that entry from pruning from then on.
            if (factorySeed ? ledger.NoteFactorySeed(liveIds) : ledger.NoteUserSave(liveIds))
                WriteProvenance(ledger, seen: false);
            Persist($"saved \"{definition.Name}\" ({entries.Count} definition(s) incl. nested)");
        }

        /// <summary>Remove the library entries the instrument catalog identifies as
        /// superseded factory duplicates of <paramref name="factoryIds"/>.</summary>
        public static void RemoveSupersededFactoryEntries(IReadOnlyDictionary<string, List<Guid>> factoryIds)
        {
            LibraryDefinitions();
            var removed = cache.RemoveAll(d => InstrumentCatalog.IsSupersededFactoryEntry(d, factoryIds));
            if (removed > 0) Persist($"removed {removed} superseded factory duplicate(s)");
        }

        /// <summary>Prune the seeded factory entries whose ids no current seed spells any
        /// more (a renamed or removed instrument's id is gone in all future versions).
        /// Entries a user saved are no longer recorded as seeded and stay untouched.
        /// The factory-id record is updated either way.</summary>
        public static void RemoveRetiredFactoryEntries(IReadOnlyCollection<Guid> currentFactoryIds)
        {
            // An empty current list would make every seeded entry look retired, so it is treated
            // as "no information" and nothing is pruned or recorded.
            if (currentFactoryIds == null || currentFactoryIds.Count == 0) return;
            LibraryDefinitions();
            var ledger = Provenance();
            var liveIds = new List<Guid>(cache.Count);
            foreach (var d in cache) liveIds.Add(d.Id);
            // Retire runs against every cached id, including user saves. NoteUserSave removed
            // those from Seeded, so they are skipped.
            var retired = ledger.Retire(liveIds, currentFactoryIds);
            var removed = cache.RemoveAll(d => retired.Contains(d.Id));
            // This is written even when nothing was removed, so Seen records the current ids and a
            // later release that drops one can retire it.
            WriteProvenance(ledger, seen: true);
            if (removed > 0) Persist($"removed {removed} retired factory entr(y/ies)");
        }

        private static FactoryProvenance Provenance()
        {
            if (provenance != null) return provenance;
            try
            {
                provenance = FactoryProvenance.Load(
                    BrowserStore.Get(SeenFactoryKey), BrowserStore.Get(SeededFactoryKey),
                    RetiredBeforeHistory);
            }
            catch (Exception ex)
            {
                // FAIL OPEN: an unreadable record prunes nothing this run, and is
                // not overwritten.
                Console.WriteLine("[modulelibrary] could not read the factory id history: " + ex.Message);
                // A non-blank Seeded text that holds no valid Guid parses to an empty set, so
                // nothing counts as seeded and Retire returns nothing. A null or blank text would
                // instead make the retired-before-history ids count as seeded and prunable.
                provenance = FactoryProvenance.Load(null, Guid.Empty.ToString(), Array.Empty<Guid>());
                // Once this is set, WriteProvenance does nothing for the rest of the run, so the
                // unreadable record is left as it was and not replaced by the empty one.
                provenanceUnreadable = true;
            }
            return provenance;
        }

        private static bool provenanceUnreadable;

        private static string writtenIndex;

        private static void WriteProvenance(FactoryProvenance p, bool seen)
        {
            if (provenanceUnreadable) return;
            try
            {
                // Seen is written only after a retirement check, since only Retire grows it; saves
                // change only Seeded.
                if (seen) BrowserStore.Set(SeenFactoryKey, FactoryProvenance.Format(p.Seen));
                BrowserStore.Set(SeededFactoryKey, FactoryProvenance.Format(p.Seeded));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[modulelibrary] could not record the factory id history: " + ex.Message);
            }
        }

        private static void Persist(string what)
        {
            // FAIL OPEN, as with the factory-id record: an index written from a partial read would
            // drop the entries that were not read, so this run's changes stay in memory only.
            if (libraryUnreadable)
            {
                Console.WriteLine($"[modules] {what}; not written, as the stored library could not be read");
                return;
            }
            try
            {
                var index = new List<IndexEntry>();
                foreach (var definition in cache)
                {
                    index.Add(new IndexEntry { Id = definition.Id, Name = definition.Name });
                    var json = SongSerializer.SerializeDefinition(definition);
                    // The comparison is against the last string written this run, so after a
                    // restart every entry is rewritten once even if nothing changed.
                    if (!written.TryGetValue(definition.Id, out var previous) || !string.Equals(previous, json, StringComparison.Ordinal))
                    {
                        BrowserStore.Set(EntryPrefix + definition.Id, json);
                        written[definition.Id] = json;
                    }
                }

                var indexJson = JsonSerializer.Serialize(index);
                // When index and entries are identical, this skips the write. For example,
                // removing nothing leaves the store untouched.
                if (!string.Equals(indexJson, writtenIndex, StringComparison.Ordinal))
                {
                    BrowserStore.Set(IndexKey, indexJson);
                    writtenIndex = indexJson;
                }

                Console.WriteLine($"[modules] {what}; library now {cache.Count}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[modules] library write failed: " + ex.Message);
            }
        }

        /// <summary>Embed each SoundFont a component references — taken from the song's
        /// bank if present, else from any of the song's definitions — into the definition,
        /// so a saved module carries its own samples. No-op when there is no song or
        /// nothing needs embedding.</summary>
        private static ModuleDefinition WithEmbeddedSoundFonts(ModuleDefinition entry, Song song)
        {
            if (song == null) return entry;
            var extra = new List<SoundFontEntry>();
            // This checks both the banks already embedded and the ones collected so far, so a bank
            // shared by two components is added only once.
            bool HasSample(Guid id) => entry.SoundFonts.Exists(f => f.Id == id) || extra.Exists(f => f.Id == id);

            foreach (var module in entry.Components)
            {
                var id = module.SoundFontId;
                if (id is not { } wanted || HasSample(wanted)) continue;

                // The song's own bank wins over the banks its definitions carry.
                SoundFontEntry source = song.SoundFonts.Find(f => f.Id == wanted);
                if (source == null)
                {
                    foreach (var candidate in song.ModuleDefinitions)
                    {
                        source = candidate.SoundFonts.Find(f => f.Id == wanted);
                        if (source != null) break;
                    }
                }
                if (source == null) continue;
                // A built-in bank has no payload; it is carried by its key.
                if ((source.Data == null || source.Data.Length == 0) && source.BuiltInKey.Length == 0) continue;
                extra.Add(source);
            }

            // The original instance is returned unchanged when nothing is added. Only a changed
            // definition is copied.
            if (extra.Count == 0) return entry;
            var soundFonts = new List<SoundFontEntry>(entry.SoundFonts);
            soundFonts.AddRange(extra);
            // The copy carries every property of the definition; only the SoundFont list is new.
            return new ModuleDefinition
            {
                Id = entry.Id,
                Name = entry.Name,
                Category = entry.Category, MaxVoices = entry.MaxVoices, Origin = entry.Origin,
                Description = entry.Description, ChannelArtAssetId = entry.ChannelArtAssetId,
                PatternEditor = entry.PatternEditor,
                Components = entry.Components,
                Wires = entry.Wires,
                CustomPorts = entry.CustomPorts,
                SoundFonts = soundFonts
            };
        }

        /// <summary>Add a definition (and its closure) to the song's palette, as undoable
        /// edits, before an instance of it is added. Definitions already present are
        /// skipped.</summary>
        public static void EnsureDefinitionInSong(Song song, ModuleDefinition definition, EditHistory history)
        {
            if (song == null || definition == null || history == null) return;
            foreach (var entry in ModuleRegistry.CollectClosure(definition, AllDefinitions(song)))
            {
                // Skipping existing ids keeps each undo step to a real addition. The song's copy
                // is never replaced by the library's.
                if (song.ModuleDefinitions.Find(d => d.Id == entry.Id) != null) continue;
                history.Do(new AddModuleDefinitionEdit(entry));
            }
        }

        private sealed class IndexEntry
        {
            public Guid Id { get; set; }
            public string Name { get; set; } = "";
        }

        private static class BrowserStore
        {
            // The desktop store: the studio library is per-user app data.
            public static string Get(string key) => DesktopStore.Get(key);
            public static void Set(string key, string value) => DesktopStore.Set(key, value);
        }
    }

    /// <summary>The written record of which factory ids have ever been seen, and
    /// which seeded ones a user has not since saved as their own.</summary>
    internal sealed class FactoryProvenance
    {
        public HashSet<Guid> Seen { get; }
        public HashSet<Guid> Seeded { get; }
        private readonly HashSet<Guid> retiredBeforeHistory;

        private FactoryProvenance(HashSet<Guid> seen, HashSet<Guid> seeded, HashSet<Guid> retiredBeforeHistory)
        {
            Seen = seen;
            Seeded = seeded;
            this.retiredBeforeHistory = retiredBeforeHistory;
        }

        /// <summary>Read the record: comma-separated Guids per set; members that do not
        /// parse are skipped.</summary>
        /// <param name="seededText">null or blank = no Seeded record yet; the ids in
        /// <paramref name="retiredBeforeHistory"/> then count as seeded.</param>
        /// <param name="retiredBeforeHistory">Ids known to be gone from every release,
        /// seeded before any record was kept; retireable without having been seen.</param>
        public static FactoryProvenance Load(string seenText, string seededText, IEnumerable<Guid> retiredBeforeHistory)
        {
            var retired = new HashSet<Guid>(retiredBeforeHistory);
            // Before any Seeded record exists, the historically retired ids are treated as seeded
            // so they can still be pruned.
            var seeded = string.IsNullOrWhiteSpace(seededText) ? new HashSet<Guid>(retired) : Parse(seededText);
            return new FactoryProvenance(Parse(seenText), seeded, retired);
        }

        /// <summary>Mark seed-written entries as seeded. Returns whether the record
        /// changed.</summary>
        public bool NoteFactorySeed(IEnumerable<Guid> ids)
        {
            bool changed = false;
            foreach (var id in ids) changed |= Seeded.Add(id);
            return changed;
        }

        /// <summary>Ownership is recorded by the studio's writers, not inferred: once
        /// an id has been saved by a user it is no longer seeded. Returns whether the
        /// record changed.</summary>
        public bool NoteUserSave(IEnumerable<Guid> ids)
        {
            bool changed = false;
            foreach (var id in ids) changed |= Seeded.Remove(id);
            return changed;
        }

        /// <summary>Returns the library ids that are RETIRED: spelled by no current
        /// seed, still seeded (not owned by a user), and either seen before or retired
        /// before the record existed. Then Seen gains the current ids (it never shrinks)
        /// and Seeded keeps only current ids, so the record compacts.</summary>
        public HashSet<Guid> Retire(IEnumerable<Guid> libraryIds, IReadOnlyCollection<Guid> current)
        {
            var currentSet = new HashSet<Guid>(current);
            var retired = new HashSet<Guid>();
            foreach (var id in libraryIds)
            {
                if (currentSet.Contains(id)) continue;
                if (!Seeded.Contains(id)) continue; // user-owned: untouchable
                // An id must have been seen in an earlier check. That way an id this host has
                // never compared against cannot be pruned on its first run.
                if (Seen.Contains(id) || retiredBeforeHistory.Contains(id)) retired.Add(id);
            }
            Seen.UnionWith(currentSet);
            // Seeded keeps only the current ids, so the retired ones drop out of the record along
            // with their entries.
            Seeded.IntersectWith(currentSet);
            return retired;
        }

        /// <summary>
        /// This produces the comma-separated form that Parse reads back; an empty set formats as an
        /// empty string.
        /// </summary>
        public static string Format(HashSet<Guid> ids) => string.Join(",", ids);

        private static HashSet<Guid> Parse(string text)
        {
            var ids = new HashSet<Guid>();
            if (string.IsNullOrWhiteSpace(text)) return ids;
            foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (Guid.TryParse(part.Trim(), out var id)) ids.Add(id);
            }
            return ids;
        }
    }
}
