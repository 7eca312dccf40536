/*
 * Builds an exportable module bundle and picks the voice count that goes into it. Gather assembles
 * the content: the definition's closure, with SoundFonts copied in from the song, plus its panel
 * layout, its own presets, the images the layout and channel art use, and a manifest. Write calls
 * Gather, asks ModuleBundle for a refusal, and only then serializes. A refusal or any exception
 * becomes a Failure in the Result instead of being thrown. MaxVoicesFor chooses the count a caller
 * passes to Write, from a matching device in the song, the definition, the installed module or the
 * published registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data
{
    public static class ModuleBundleExport
    {
        /// <summary>
        /// On success Bytes and Content are both set and Error is null; on refusal or failure Bytes
        /// and Content are null and Error is set. FileName is filled in every case.
        /// </summary>
        public sealed record Result(byte[]? Bytes, string FileName, ModuleBundle.Failure? Error, ModuleBundleContent? Content);

        public static Result Write(ModuleDefinition definition, Song? song, int maxVoices)
        {
            ArgumentNullException.ThrowIfNull(definition);
            var content = Gather(definition, song, maxVoices);
            // The refusal check runs on the gathered content, so the nested definitions are judged
            // as well, and nothing is serialized when it refuses.
            var refusal = ModuleBundle.ExportRefusal(content.Definition, content.Nested);
            if (refusal is not null)
                return new Result(null, ModuleBundle.FileNameFor(definition.Name), refusal, null);
            try
            {
                return new Result(ModuleBundle.Write(content), ModuleBundle.FileNameFor(definition.Name), null, content);
            }
            catch (Exception ex)
            {
                // Any exception from the writer is logged and turned into a Failure, so callers
                // must check Error rather than catch.
                Console.WriteLine($"[module-bundle] export failed: {ex}");
                return new Result(null, ModuleBundle.FileNameFor(definition.Name),
                    new ModuleBundle.Failure("Could not write the bundle: " + ex.Message), null);
            }
        }

        public static int MaxVoicesFor(ModuleDefinition definition, Song? song) =>
            MaxVoicesFor(definition, song, out _);

        /// <summary>
        /// Scans every channel chain in the song and keeps only the first device built from this
        /// definition. fromPublished is true when that device carries a Ref or the definition has a
        /// PublishedAs origin. The installed and registry lookups are passed as delegates, so they
        /// run only if PickVoices invokes them.
        /// </summary>
        public static int MaxVoicesFor(ModuleDefinition definition, Song? song, out ModulePublish.VoiceCountSource source)
        {
            int? savedValue = null;
            var fromPublished = false;
            // A null song yields an empty sequence, leaving savedValue null and fromPublished
            // false.
            foreach (var channel in song?.Channels ?? [])
                foreach (var device in channel.Chain)
                    if (savedValue is null && device.SourceDefinitionId is { } sourceId && sourceId == definition.Id)
                    {
                        savedValue = device.MaxVoices;
                        fromPublished = device.Ref is not null || definition.Origin?.PublishedAs is not null;
                    }
            return ModulePublish.PickVoices(
                definition.MaxVoices,
                savedValue,
                () => InstalledVoices(definition.Id),
                () => PublishedModuleRegistry.Find(definition.Id)?.MaxVoices ?? 0,
                out source,
                usedPublished: fromPublished);
        }

        /// <summary>The voice count of the installed module's latest compatible version, or zero.</summary>
        public static int InstalledVoices(Guid moduleId)
        {
            // Returns the value from the first store entry whose ModuleId matches; a missing
            // store, version or manifest gives zero, and any exception is logged and also gives
            // zero.
            try
            {
                var store = InstalledModules.Current;
                if (store is null) return 0;
                foreach (var entry in store.Entries)
                    if (entry.ModuleId == moduleId)
                        return store.Open(entry.Flc).Bundle.FindVersion(entry.LatestCompatible)?.Manifest?.MaxVoices ?? 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[publish] could not read the installed voice count: " + ex.Message);
            }
            return 0;
        }

        /// <summary>The stable target type id of a module definition.</summary>
        public static string TargetTypeIdFor(ModuleDefinition definition) =>
            "user." + definition.Id.ToString("N");

        /// <summary>
        /// The first closure entry becomes the exported Definition and every later entry a nested
        /// one; the layout and presets are looked up under the "user." plus id target type, not
        /// under the module's name.
        /// </summary>
        public static ModuleBundleContent Gather(ModuleDefinition definition, Song? song, int maxVoices)
        {
            ArgumentNullException.ThrowIfNull(definition);
            var library = ModuleLibrary.AllDefinitions(song);
            var closure = ModuleRegistry.CollectClosure(definition, library)
                .Select(entry => WithSongSoundFonts(entry, song)).ToList();
            var target = TargetTypeIdFor(definition);
            var layout = ModuleUiLibrary.LayoutFor(target);
            return new ModuleBundleContent
            {
                Definition = closure[0],
                Nested = closure.Skip(1).ToList(),
                Layout = layout,
                Presets = OwnPresetsFor(target),
                Images = ImagesFor(layout, definition.ChannelArtAssetId),
                Manifest = new ModuleBundleManifest
                {
                    Author = Author(), Permissions = ModulePermissions.Open,
                    Description = definition.Description ?? "", MaxVoices = Math.Max(1, maxVoices),
                    ExportedAt = DateTimeOffset.UtcNow, Credits = new List<WaveCredit>(),
                    ContentFormats = ModuleRegistry.ContentFormatsOf(closure),
                },
            };
        }

        /// <summary>The presets this module carries — its own only; a preset still sitting in the unsorted
        /// bucket is left behind.</summary>
        private static List<Preset> OwnPresetsFor(string target) =>
            PresetFolders.SplitForUpload(
                PresetPackMath.OwnPresetsOnly(PresetLibrary.PresetsFor(target), PresetLibrary.IsPackageOwned)).presets;

        /// <summary>How many own presets the bundle would lose to the unsorted bucket.</summary>
        public static int ImportFolderPresetCount(ModuleDefinition definition) =>
            PresetFolders.SplitForUpload(PresetPackMath.OwnPresetsOnly(
                PresetLibrary.PresetsFor(TargetTypeIdFor(definition)), PresetLibrary.IsPackageOwned)).unplaced.Count;

        /// <summary>The images the bundle must carry — the instance's channel-strip art, the background and
        /// every picture.</summary>
        private static List<ModuleBundleImageAsset> ImagesFor(ModuleUiLayout? layout, Guid? channelArt)
        {
            // Images keep first-seen order: channel art, then background, then each element's
            // picture.
            var images = new List<ModuleBundleImageAsset>();
            var seen = new HashSet<Guid>();
            void Add(Guid? id)
            {
                // Null ids are skipped, and the set makes an asset used by both the art and an
                // element go in once.
                if (id is not { } assetId || !seen.Add(assetId)) return;
                var stored = ImageAssetLibrary.Find(assetId);
                // Assets missing from the library or with empty data are left out silently.
                if (stored is null || string.IsNullOrEmpty(stored.Data)) return;
                try
                {
                    images.Add(new ModuleBundleImageAsset
                    {
                        Id = stored.Id,
                        Name = stored.Name,
                        Bytes = Convert.FromBase64String(stored.Data),
                    });
                }
                catch (FormatException)
                {
                    Console.WriteLine("[module-bundle] image " + assetId + " is not valid base64; left out");
                }
            }
            Add(channelArt);
            if (layout is not null)
            {
                Add(layout.BackgroundImageAssetId);
                foreach (var element in layout.Elements) Add(element.ImageAssetId);
            }
            return images;
        }

        private static ModuleBundleAuthor Author()
        {
            // With no registered service or no signed-in account, the author's id and name are
            // empty strings.
            var account = ServiceHost.Registry?.Find("selbevex-central")?.Account;
            return new ModuleBundleAuthor { UserId = account?.Id ?? "", Name = account?.DisplayName ?? "" };
        }

        /// <summary>Copies the SoundFonts a definition's components use from the song into a copy of the definition.</summary>
        private static ModuleDefinition WithSongSoundFonts(ModuleDefinition entry, Song? song)
        {
            // Each component's SoundFont is looked for first in the song's own list, then in each
            // module definition of the song. Fonts the entry already holds, or that were already
            // picked up, are skipped.
            if (song is null) return entry;
            List<SoundFontEntry>? extra = null;
            foreach (var component in entry.Components)
            {
                if (component.SoundFontId is not { } id) continue;
                if (entry.SoundFonts.Exists(font => font.Id == id)) continue;
                if (extra?.Exists(font => font.Id == id) == true) continue;
                var fromSong = song.SoundFonts.Find(font => font.Id == id);
                if (fromSong is null)
                {
                    foreach (var definition in song.ModuleDefinitions)
                    {
                        fromSong = definition.SoundFonts.Find(font => font.Id == id);
                        if (fromSong is not null) break;
                    }
                }
                // && binds tighter than ||, so a found font is dropped only when it has neither
                // data nor a built-in key; a font with null Data and a non-empty BuiltInKey is
                // kept.
                if (fromSong is null || fromSong.Data is not { Length: > 0 } && fromSong.BuiltInKey.Length == 0) continue;
                (extra ??= []).Add(fromSong);
            }
            // When nothing was added, the same instance comes back, unchanged.
            if (extra is null) return entry;
            var copy = new List<SoundFontEntry>(entry.SoundFonts);
            copy.AddRange(extra);
            // The copy gets a new list, so the original entry's SoundFonts list is not modified.
            var result = entry.ShallowCopy();
            result.SoundFonts = copy;
            return result;
        }
    }
}
