namespace Selbevex.Core;

/// <summary>
/// Content lent by opened packages for the session, keyed by the owning product code: definitions,
/// panel layouts, presets and images. Nothing here is saved; an uninstall or sign-out clears it.
/// </summary>
public static class PackageSeeds
{
    /// <summary>Raised with the product code after a package's seeds were rebuilt.</summary>
    public static event Action<string>? Changed;

    /// <summary>Definitions lent by packages.</summary>
    public static PackageDefinitions Definitions { get; } = new();

    /// <summary>Layouts lent by packages.</summary>
    public static PackageLayouts Layouts { get; } = new();

    /// <summary>Presets lent by packages.</summary>
    public static PackagePresets Presets { get; } = new();

    /// <summary>Images lent by packages.</summary>
    public static PackageImages Images { get; } = new();

    /// <summary>Drops everything <paramref name="flc"/> lent, without raising <see cref="Changed"/>.</summary>
    public static void Clear(string flc)
    {
        Definitions.Clear(flc);
        Layouts.Clear(flc);
        Presets.Clear(flc);
        Images.Clear(flc);
    }

    /// <summary>Raises <see cref="Changed"/> for <paramref name="flc"/>.</summary>
    public static void NotifyChanged(string flc) => Changed?.Invoke(flc);

    /// <summary>The layout to show: the user's edited one over the package's, else the package's, else the stored one.</summary>
    public static ModuleUiLayout? PickLayout(ModuleUiLayout? stored, ModuleUiLayout? seed) =>
        stored is { UserEdited: true } || seed is null ? stored ?? seed : seed;
}

/// <summary>Items lent by packages, each with its owning product code.</summary>
public class PackageTable<T>
{
    /// <summary>The items and their owners, in the order they were added.</summary>
    protected readonly List<(string Flc, T Item)> Rows = new();

    /// <summary>Lends <paramref name="item"/> on behalf of <paramref name="flc"/>.</summary>
    public void Add(string flc, T item) => Rows.Add((flc, item));

    /// <summary>Every lent item.</summary>
    public IEnumerable<T> All => Rows.Select(r => r.Item);

    internal void Clear(string flc) => Rows.RemoveAll(r => string.Equals(r.Flc, flc, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Definitions lent by packages.</summary>
public class PackageDefinitions : PackageTable<ModuleDefinition>;

/// <summary>Panel layouts lent by packages.</summary>
public class PackageLayouts : PackageTable<ModuleUiLayout>
{
    /// <summary>The lent layout for a target, or null.</summary>
    public ModuleUiLayout? Find(string targetTypeId) => All.LastOrDefault(l => string.Equals(l.TargetTypeId, targetTypeId, StringComparison.Ordinal));

    /// <summary>True when a package lent the layout with this id.</summary>
    public bool Owns(Guid layoutId) => All.Any(l => l.Id == layoutId);
}

/// <summary>Presets lent by packages.</summary>
public class PackagePresets : PackageTable<Preset>
{
    /// <summary>The product code that lent the preset, or null.</summary>
    public string? OwnerOf(Guid presetId) => Rows.Find(r => r.Item.Id == presetId).Flc;
}

/// <summary>Images lent by packages.</summary>
public class PackageImages : PackageTable<PackageImage>
{
    /// <summary>True when a package lent the image.</summary>
    public bool Owns(Guid id) => FindById(id) is not null;

    /// <summary>The lent image, or null.</summary>
    public PackageImage? FindById(Guid id) => All.FirstOrDefault(i => i.Id == id);
}

/// <summary>An image lent by a package (the same fields as one a bundle carries).</summary>
public class PackageImage : ModuleBundleImageAsset;

/// <summary>Listen packages: opened for one session only, never installed.</summary>
public class ListenSessions
{
    private readonly Dictionary<string, OpenedSealedPackage> packages = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The session's listen packages.</summary>
    public static ListenSessions Current { get; } = new();

    /// <summary>Drops every listen package (on an account change).</summary>
    public void Clear() => packages.Clear();

    /// <summary>Keeps only the listen packages <paramref name="song"/> plays.</summary>
    public void RetainFor(Song song)
    {
        var used = SongModules.ReferencedDevices(song).Select(d => d.Ref!.ProductCode).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var flc in packages.Keys.Where(k => !used.Contains(k)).ToList()) packages.Remove(flc);
    }
}
