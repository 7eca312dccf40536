using System.Text.Json;

namespace Selbevex.Core;

/// <summary>The header-only row of one installed product, as the installed index stores it.</summary>
public class InstalledModuleEntry
{
    /// <summary>Four-letter product code.</summary>
    public string Flc { get; set; } = "";

    /// <summary>Product name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Author's name.</summary>
    public string AuthorName { get; set; } = "";

    /// <summary>The module definition's id (a content pack's pack id).</summary>
    public Guid ModuleId { get; set; }

    /// <summary>Instrument or effect.</summary>
    public ChainDeviceKind Kind { get; set; }

    /// <summary>The grant the package was issued under.</summary>
    public ModuleGrant Grant { get; set; }

    /// <summary>A preset pack for another module.</summary>
    public bool IsPresetPack { get; set; }

    /// <summary>A content pack for the pack browser.</summary>
    public bool IsContentPack { get; set; }

    /// <summary>A preset pack's target type id.</summary>
    public string TargetTypeId { get; set; } = "";

    /// <summary>A preset pack's target name.</summary>
    public string TargetName { get; set; } = "";

    /// <summary>How many presets (or content items) it carries.</summary>
    public int PresetCount { get; set; }

    /// <summary>Library category.</summary>
    public string Category { get; set; } = "";

    /// <summary>Size of the sealed package.</summary>
    public long PackageBytes { get; set; }

    /// <summary>When it was installed.</summary>
    public DateTimeOffset InstalledAt { get; set; }

    /// <summary>The versions the header lists.</summary>
    public List<SealedVersion> Versions { get; set; } = new();

    /// <summary>The newest version not withdrawn; below 1 when none is left.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int LatestCompatible => Versions.Where(v => !v.Yanked).Select(v => v.N).DefaultIfEmpty(0).Max();

    /// <summary>The row for a package header.</summary>
    public static InstalledModuleEntry FromHeader(SealedHeader header, DateTimeOffset installedAt, long packageBytes) => new()
    {
        Flc = header.Flc.ToUpperInvariant(), Name = header.Name, AuthorName = header.AuthorName, ModuleId = header.ModuleId,
        Kind = header.Kind, Grant = header.Grant.ToModuleGrant(), IsPresetPack = header.Product.IsPresetPack,
        IsContentPack = header.Product.IsContentPack, Versions = header.Versions, InstalledAt = installedAt, PackageBytes = packageBytes,
    };

    /// <summary>Version <paramref name="n"/>, or null.</summary>
    public SealedVersion? FindVersion(int n) => Versions.Find(v => v.N == n);

    /// <summary>A device reference to version <paramref name="version"/>.</summary>
    public ModuleRef ToRef(int version, ModulePinPolicy policy) => new()
    {
        ProductCode = Flc, Name = Name, AuthorName = AuthorName, ModuleId = ModuleId, Version = version, PinPolicy = policy,
        Permissions = FindVersion(version)?.Permissions,
    };

    /// <summary>
    /// The version a device holding <paramref name="version"/> loads: that one under Exact and Strict;
    /// the newest with the same interface under FollowSafeUpdates; the newest under AnyVersion. Null when
    /// the package has none of them.
    /// </summary>
    public int? ResolveVersion(int version, ModulePinPolicy policy)
    {
        var held = FindVersion(version);
        switch (policy)
        {
        case ModulePinPolicy.AnyVersion:
            return LatestCompatible >= 1 ? LatestCompatible : held?.N;
        case ModulePinPolicy.FollowSafeUpdates when held is not null:
            return Versions.Where(v => !v.Yanked && v.N >= version && v.InterfaceHash == held.InterfaceHash)
                .Select(v => (int?)v.N).DefaultIfEmpty(version).Max();
        default:
            return held?.N;
        }
    }
}

/// <summary>The installed entries of one author.</summary>
public record InstalledModuleGroup(string AuthorName, IReadOnlyList<InstalledModuleEntry> Entries);

/// <summary>The installed-products index, kept as JSON in the settings store.</summary>
public class InstalledModuleIndex
{
    /// <summary>Every installed product.</summary>
    public List<InstalledModuleEntry> Entries { get; } = new();

    /// <summary>The index in <paramref name="json"/>; empty for none or bad text.</summary>
    public static InstalledModuleIndex Parse(string? json)
    {
        var index = new InstalledModuleIndex();
        if (string.IsNullOrWhiteSpace(json)) return index;
        try
        {
            index.Entries.AddRange(JsonSerializer.Deserialize<List<InstalledModuleEntry>>(json, SongSerializer.JsonOptions) ?? new());
        }
        catch (JsonException ex)
        {
            Console.WriteLine("[modules] installed index unreadable, starting empty: " + ex.Message);
        }
        return index;
    }

    /// <summary>The index as JSON.</summary>
    public string Serialize() => JsonSerializer.Serialize(Entries, SongSerializer.JsonOptions);

    /// <summary>The entry for a product code, or null.</summary>
    public InstalledModuleEntry? Find(string flc) => Entries.Find(e => string.Equals(e.Flc, flc, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds or replaces the entry with the same code.</summary>
    public void Upsert(InstalledModuleEntry entry)
    {
        Remove(entry.Flc);
        Entries.Add(entry);
    }

    /// <summary>Removes a product; false when it was not there.</summary>
    public bool Remove(string flc) => Entries.RemoveAll(e => string.Equals(e.Flc, flc, StringComparison.OrdinalIgnoreCase)) > 0;

    /// <summary>Entries grouped by author, authors and names sorted.</summary>
    public List<InstalledModuleGroup> GroupedByAuthor() => Entries
        .GroupBy(e => e.AuthorName, StringComparer.CurrentCultureIgnoreCase)
        .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
        .Select(g => new InstalledModuleGroup(g.Key, g.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList()))
        .ToList();

    /// <summary>The installed preset packs.</summary>
    public List<InstalledModuleEntry> PresetPacks() => Entries.FindAll(e => e.IsPresetPack);

    /// <summary>The preset packs made for <paramref name="targetTypeId"/>.</summary>
    public List<InstalledModuleEntry> PresetPacksFor(string? targetTypeId) =>
        Entries.FindAll(e => e.IsPresetPack && string.Equals(e.TargetTypeId, targetTypeId ?? "", StringComparison.Ordinal));
}

/// <summary>The session copy of an opened installed package.</summary>
public class OpenedModule(InstalledModuleEntry entry, SealedHeader header, SealedBundle bundle,
    IReadOnlyDictionary<int, IReadOnlyList<ModuleDefinition>> definitionsByVersion)
{
    /// <summary>Its index row.</summary>
    public InstalledModuleEntry Entry { get; } = entry;

    /// <summary>Its verified header.</summary>
    public SealedHeader Header { get; } = header;

    /// <summary>Its decrypted body.</summary>
    public SealedBundle Bundle { get; } = bundle;

    /// <summary>The definitions of every version the header lists.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<ModuleDefinition>> DefinitionsByVersion { get; } = definitionsByVersion;

    /// <summary>The module of version <paramref name="version"/>, or null when the package lacks it.</summary>
    public ModuleDefinition? Definition(int version) => DefinitionsByVersion.TryGetValue(version, out var list)
        ? list.FirstOrDefault(d => d.Id == Entry.ModuleId) ?? list.FirstOrDefault() : null;
}

/// <summary>Primes package crypto and cache off the startup path where the platform needs it.</summary>
public interface IModulePackagePreparer
{
    /// <summary>Warms the crypto for one package.</summary>
    Task PrimeAsync(byte[] package, ModuleKey key);

    /// <summary>Writes primed state out.</summary>
    Task FlushAsync();

    /// <summary>Loads the stored state.</summary>
    Task HydrateAsync();

    /// <summary>A stored package, or null.</summary>
    Task<byte[]?> LoadAsync(string blobKey);
}

/// <summary>The signed-in account's module key: only signing in to the store gives one.</summary>
public class ModuleKey(byte[] key, byte[] signingPublicKey)
{
    /// <summary>The 32-byte grant key.</summary>
    public byte[] Key { get; } = key;

    /// <summary>The store's signing key, SPKI DER.</summary>
    public byte[] SigningPublicKey { get; } = signingPublicKey;
}

/// <summary>Holds the account's module key for the session; empty until a sign-in stores one.</summary>
public class ModuleKeyStore
{
    private ModuleKey? key;

    /// <summary>The session's store.</summary>
    public static ModuleKeyStore Current { get; } = new();

    /// <summary>Raised when the key changes.</summary>
    public event Action? Changed;

    /// <summary>The stored key, or null when nobody signed in.</summary>
    public ModuleKey? Get() => key;

    /// <summary>Stores the key a sign-in returned; null signs out.</summary>
    public void Set(ModuleKey? value)
    {
        key = value;
        Changed?.Invoke();
    }
}
