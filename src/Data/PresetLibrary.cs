using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// The user's presets, kept in the desktop store as one JSON list, with the presets installed packages
/// lend listed beside them.
/// </summary>
public static class PresetLibrary
{
    private const string StoreKey = "selbevex.presetLibrary";
    private const string SeededKey = "selbevex.presetLibrary.seeded";

    private static List<Preset>? cache;

    private static List<Preset> Library()
    {
        if (cache != null) return cache;
        cache = new List<Preset>();
        try
        {
            var json = DesktopStore.Get(StoreKey);
            if (!string.IsNullOrEmpty(json)) cache = JsonSerializer.Deserialize<List<Preset>>(json) ?? cache;
        }
        catch (JsonException ex)
        {
            Console.WriteLine("[presets] library read failed: " + ex.Message);
        }
        return cache;
    }

    /// <summary>The presets for a target: the user's, then those packages lend that no user preset shadows.</summary>
    public static IEnumerable<Preset> PresetsFor(string targetTypeId)
    {
        var own = Library().Where(p => string.Equals(p.TargetTypeId, targetTypeId, StringComparison.Ordinal)).ToList();
        return own.Concat(PackageSeeds.Presets.All.Where(p => string.Equals(p.TargetTypeId, targetTypeId, StringComparison.Ordinal)
            && !own.Exists(o => o.Id == p.Id)));
    }

    /// <summary>True when a package lends the preset and the user has no preset with its id.</summary>
    public static bool IsPackageOwned(Preset preset) =>
        PackageSeeds.Presets.OwnerOf(preset.Id) != null && !Library().Exists(p => p.Id == preset.Id);

    /// <summary>Saves (or replaces by id) a preset.</summary>
    public static void Save(Preset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        Library().RemoveAll(p => p.Id == preset.Id);
        cache!.Add(preset);
        Persist();
    }

    /// <summary>
    /// Plants a shipped preset once: false when it was planted before, even if the user has since
    /// deleted it.
    /// </summary>
    public static bool SeedIfAbsent(Preset preset)
    {
        var seeded = (DesktopStore.Get(SeededKey) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        if (!seeded.Add(preset.Id.ToString()) || Library().Exists(p => p.Id == preset.Id)) return false;
        Save(preset);
        DesktopStore.Set(SeededKey, string.Join(",", seeded));
        return true;
    }

    /// <summary>Moves presets of the 4-tap echo's old type id to its current one; true if any moved.</summary>
    public static bool RekeyFourTapEcho()
    {
        var old = Library().FindAll(p => p.TargetTypeId == FourTapEchoIdentity.LegacyTargetTypeId);
        foreach (var preset in old) preset.TargetTypeId = FourTapEchoIdentity.TargetTypeId;
        if (old.Count > 0) Persist();
        return old.Count > 0;
    }

    /// <summary>Files presets whose folder names the import bucket in another spelling (" imported ")
    /// under <see cref="PresetFolders.Unsorted"/> itself.</summary>
    public static void MigrateImportFolders()
    {
        var moved = Library().FindAll(p => p.Folder != PresetFolders.Unsorted
            && string.Equals(p.Folder?.Trim(), PresetFolders.Unsorted, StringComparison.OrdinalIgnoreCase));
        foreach (var preset in moved) preset.Folder = PresetFolders.Unsorted;
        if (moved.Count > 0) Persist();
    }

    private static void Persist()
    {
        DesktopStore.Set(StoreKey, JsonSerializer.Serialize(cache));
        Console.WriteLine($"[presets] library now {cache!.Count} preset(s)");
    }
}
