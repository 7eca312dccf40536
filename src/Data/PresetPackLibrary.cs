using Selbevex.Core;
using Selbevex.Audio;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;

namespace RalriTor.Data;

/// <summary>
/// The desktop end of the preset-pack surfaces: the picker's grouped read
/// (<see cref="PresetPackMath.Group"/> stands), the target's document for a
/// pack's recorded type id, and the pack menu's product list.
/// </summary>
public static class PresetPackLibrary
{
    /// <summary>
    /// Resolves what a pack's target type id names on this machine: an installed
    /// module with its sealed version history, a module definition on disk, the
    /// supplied device, or an unresolved target.
    /// </summary>
    public static PresetPackTarget TargetFor(string targetTypeId, ChainDevice device, Song song, string recordedName = null)
    {
        // A null id is treated as empty, so an absent target classifies and compares like a blank
        // one.
        string type = (targetTypeId ?? "").Trim();
        // The recorded name falls back to the type id, so every unresolved target still carries a
        // label.
        string recorded = string.IsNullOrWhiteSpace(recordedName) ? type : recordedName.Trim();
        PresetPackTargetKind kind = PresetPackMath.Classify(type, out Guid moduleId);
        if (kind == PresetPackTargetKind.Device)
        {
            // An installed module is versioned by its own sealed history: latest compatible first, else the last sealed version; rows without an interface hash stay out of the history.
            foreach (InstalledModuleEntry entry in InstalledModules.Current.Entries)
            {
                // Packs share the install index with modules, so they are skipped here; the first
                // non-pack entry with this module id wins.
                if (entry.IsPresetPack || entry.ModuleId != moduleId) continue;
                // A latest-compatible id that matches no version falls back to the last sealed
                // one; with no versions at all, current is null and the version reported is 0.
                SealedVersion current = entry.FindVersion(entry.LatestCompatible) ?? (entry.Versions.Count > 0 ? entry.Versions[^1] : null);
                Dictionary<string, int> history = new (StringComparer.OrdinalIgnoreCase);
                foreach (SealedVersion version in entry.Versions)
                {
                    string hash = (version.InterfaceHash ?? "").Trim();
                    // Later versions overwrite earlier ones for the same hash, so a hash maps to
                    // the highest-indexed version that carried it.
                    if (hash.Length > 0) history[hash] = version.N;
                }
                return new PresetPackTarget(type, string.IsNullOrWhiteSpace(entry.Name) ? recorded : entry.Name, true, current?.InterfaceHash, current?.N ?? 0, history);
            }

            // Not installed: a definition on disk answers with the interface hash
            // of its closure, unversioned.
            List<ModuleDefinition> definitions = ModuleLibrary.AllDefinitions(song);
            // The module id from Classify is matched against definition ids, so a definition found
            // here has the same identity as the pack's target.
            ModuleDefinition definition = definitions.Find(d => d.Id == moduleId);
            if (definition != null)
            {
                IReadOnlyList<ModuleDefinition> closure = ModuleRegistry.CollectClosure(definition, definitions);
                // The closure's first element is the definition itself and the rest are its
                // dependencies; voices are clamped to at least 1, as ShapeHash does, so hashes
                // agree for a null or zero-voice device.
                string interfaceHash = InterfaceHash.Compute(closure[0], closure.Skip(1).ToList(), Math.Max(1, device?.MaxVoices ?? 1));
                return new PresetPackTarget(type, string.IsNullOrWhiteSpace(definition.Name) ? recorded : definition.Name, true, interfaceHash, 0, null);
            }
            return new PresetPackTarget(type, recorded, false, null, 0, null);
        }

        // Any other target: the supplied device is the only live target when its
        // type id matches; otherwise the target is judged on its kind alone.
        if (device != null && string.Equals(PresetMath.ResolveTargetTypeId(device), type, StringComparison.Ordinal))
            return new PresetPackTarget(type, ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions), true, PresetPackExport.ShapeHash(type, device.MaxVoices), 0, null);
        // Only the kind is tested here; the module id Classify also returns is not used.
        return new PresetPackTarget(type, recorded, PresetPackMath.Classify(type, out _) == PresetPackTargetKind.Module, null, 0, null);
    }

    /// <summary>
    /// Every installed pack targeting <paramref name="targetTypeId"/>, described
    /// against its resolved target and sorted by name for the pickers.
    /// </summary>
    public static List<PresetPackListing> ListingsFor(string targetTypeId, ChainDevice device, Song song)
    {
        List<PresetPackListing> listings = new ();
        // A null id is passed on as empty, so the lookup never receives null.
        IReadOnlyList<InstalledModuleEntry> installed = InstalledModules.Current.PresetPacksFor(targetTypeId ?? "");
        // With no packs, target resolution is skipped and no module or definition lookup runs.
        if (installed.Count == 0) return listings;
        // The first non-blank name recorded by any installed pack labels the target when it cannot
        // be resolved locally.
        PresetPackTarget target = TargetFor(targetTypeId ?? "", device, song, recordedName: installed.Select(p => p.TargetName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)));
        foreach (InstalledModuleEntry entry in installed) listings.Add(PresetPackMath.Describe(entry, target));
        // Sorted case-insensitively in the current culture, so the picker order follows the user's
        // locale.
        listings.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return listings;
    }

    /// <summary>
    /// A device's presets grouped for the PRESET PACKS submenu, one bucket per
    /// owning pack, keyed by the installed listings for the target.
    /// </summary>
    public static List<PresetGroup> Grouped(IReadOnlyList<Preset> presets, string targetTypeId, ChainDevice device, Song song)
    {
        List<PresetPackListing> listings = ListingsFor(targetTypeId, device, song);
        Dictionary<string, PresetPackListing> byFlc = new (StringComparer.OrdinalIgnoreCase);
        // Keys are case-insensitive; when two listings share an id the later one is kept.
        foreach (PresetPackListing listing in listings) byFlc[listing.Flc] = listing;
        Dictionary<Guid, Preset> byId = new(presets.Count);
        // TryAdd keeps the first preset for a repeated id, so duplicates do not throw.
        foreach (Preset p in presets) byId.TryAdd(p.Id, p);
        return PresetPackMath.Group(presets, id => PackageSeeds.Presets.OwnerOf(id),
            flc => byFlc.TryGetValue(flc, out PresetPackListing found) ? found : null,
            id => !PresetLibrary.IsPackageOwned(byId.TryGetValue(id, out Preset known) ? known : new Preset { Id = id }));
    }

    /// <summary>
    /// Whether ANY pack is on this machine's install index, whatever it targets
    /// — the picker menu's entry gate.
    /// </summary>
    public static bool AnyInstalled => InstalledModules.Current.PresetPacks().Count > 0;

    /// <summary>
    /// Preset packs on Selbevex Central for a target — the pack menu's store
    /// section. Empty when no central service is registered or the listing fails.
    /// </summary>
    public static async Task<IReadOnlyList<PresetPackProduct>> PacksForAsync(string target, CancellationToken cancellationToken = default)
    {
        // The lookup goes by service name; an absent registry or a service of another type both
        // yield the empty list.
        SelbevexCentralService central = ServiceHost.Registry?.Find("selbevex-central") as SelbevexCentralService;
        if (central == null) return Array.Empty<PresetPackProduct>();
        // Cancellation also falls into the catch below and returns empty rather than throwing.
        try { return await central.GetPresetPacksAsync(target, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) { Console.WriteLine("[preset-packs] could not list packs for " + target + ": " + ex.Message); return Array.Empty<PresetPackProduct>(); }
    }
}
