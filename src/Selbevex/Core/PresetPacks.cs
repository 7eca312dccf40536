namespace Selbevex.Core;

/// <summary>Preset folder rules.</summary>
public static class PresetFolders
{
    /// <summary>Where imported presets wait until the user files them.</summary>
    public const string Unsorted = "Imported";

    /// <summary>Splits presets into those a publish or bundle carries and those still unsorted, left behind.</summary>
    public static (List<Preset> presets, List<Preset> unplaced) SplitForUpload(IReadOnlyList<Preset> presets)
    {
        var placed = new List<Preset>();
        var unplaced = new List<Preset>();
        foreach (var preset in presets)
            (string.Equals(preset.Folder, Unsorted, StringComparison.OrdinalIgnoreCase) ? unplaced : placed).Add(preset);
        return (placed, unplaced);
    }
}

/// <summary>What a preset pack's target type id names.</summary>
public enum PresetPackTargetKind
{
    /// <summary>A module definition or store product (<c>user.&lt;id&gt;</c>).</summary>
    Device,
    /// <summary>A built-in engine module type.</summary>
    Module,
    /// <summary>No type at all.</summary>
    Unknown,
}

/// <summary>A pack's target as resolved on this machine.</summary>
public record PresetPackTarget(string TypeId, string Name, bool Resolved, string? InterfaceHash, int Version, Dictionary<string, int>? VersionByHash);

/// <summary>An installed preset pack, described against its target.</summary>
public class PresetPackListing
{
    /// <summary>Product code.</summary>
    public string Flc { get; init; } = "";

    /// <summary>Pack name.</summary>
    public string Name { get; init; } = "";

    /// <summary>Its author.</summary>
    public string AuthorName { get; init; } = "";

    /// <summary>How many presets it carries.</summary>
    public int PresetCount { get; init; }

    /// <summary>The target's name here.</summary>
    public string TargetName { get; init; } = "";
}

/// <summary>Presets of one owner: the user's own (<see cref="Flc"/> null) or one pack's.</summary>
public class PresetGroup
{
    /// <summary>Heading.</summary>
    public string Name { get; init; } = "";

    /// <summary>The owning pack, null for the user's own.</summary>
    public string? Flc { get; init; }

    /// <summary>The presets, in the order given.</summary>
    public List<Preset> Presets { get; } = new();
}

/// <summary>Preset-pack rules.</summary>
public static class PresetPackMath
{
    /// <summary>The presets a package does not own.</summary>
    public static List<Preset> OwnPresetsOnly(IEnumerable<Preset> presets, Func<Preset, bool> isPackageOwned) =>
        presets.Where(p => !isPackageOwned(p)).ToList();

    /// <summary>The pack's own copy of a preset: a new id, the same values, unfiled.</summary>
    public static Preset PackCopy(Preset preset) => new()
    {
        Name = preset.Name, TargetTypeId = preset.TargetTypeId,
        Values = preset.Values.ToDictionary(slot => slot.Key, slot => new Dictionary<string, float>(slot.Value)),
    };

    /// <summary><c>user.&lt;guid&gt;</c> is a <see cref="PresetPackTargetKind.Device"/> with that id; any other type a module; blank unknown.</summary>
    public static PresetPackTargetKind Classify(string typeId, out Guid moduleId)
    {
        moduleId = Guid.Empty;
        if (string.IsNullOrWhiteSpace(typeId)) return PresetPackTargetKind.Unknown;
        return typeId.StartsWith("user.", StringComparison.Ordinal) && Guid.TryParse(typeId["user.".Length..], out moduleId)
            ? PresetPackTargetKind.Device : PresetPackTargetKind.Module;
    }

    /// <summary>An installed pack as the pickers list it.</summary>
    public static PresetPackListing Describe(InstalledModuleEntry entry, PresetPackTarget target) => new()
    {
        Flc = entry.Flc, Name = entry.Name, AuthorName = entry.AuthorName, PresetCount = entry.PresetCount,
        TargetName = target.Name,
    };

    /// <summary>
    /// The user's own presets first, then one group per owning pack in order of appearance, headed by
    /// its listing's name (else its code). A preset neither the user's nor a pack's is left out.
    /// </summary>
    public static List<PresetGroup> Group(IReadOnlyList<Preset> presets, Func<Guid, string?> ownerFlcOf,
        Func<string, PresetPackListing?> listingFor, Func<Guid, bool> isUserOwned)
    {
        var mine = new PresetGroup { Name = "My presets" };
        var packs = new Dictionary<string, PresetGroup>(StringComparer.OrdinalIgnoreCase);
        var groups = new List<PresetGroup> { mine };
        foreach (var preset in presets)
        {
            if (isUserOwned(preset.Id))
            {
                mine.Presets.Add(preset);
                continue;
            }
            if (ownerFlcOf(preset.Id) is not { } flc) continue;
            if (!packs.TryGetValue(flc, out var group))
            {
                packs[flc] = group = new PresetGroup { Name = listingFor(flc)?.Name ?? flc, Flc = flc };
                groups.Add(group);
            }
            group.Presets.Add(preset);
        }
        groups.RemoveAll(g => g.Presets.Count == 0);
        return groups;
    }
}
