using System.Text.Json;

namespace Selbevex.Core;

/// <summary>Per product: the version first seen (baseline), the newest version told about, and the versions skipped.</summary>
public class ModuleUpdateLedger
{
    private sealed class Row
    {
        public int Baseline { get; set; }
        public int Told { get; set; }
        public SortedSet<int> Skipped { get; set; } = new();
    }

    private readonly Dictionary<string, Row> rows = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The ledger in <paramref name="text"/>; blank text is an empty ledger, corrupt text throws.</summary>
    public static ModuleUpdateLedger Parse(string? text)
    {
        var ledger = new ModuleUpdateLedger();
        if (string.IsNullOrWhiteSpace(text)) return ledger;
        var read = JsonSerializer.Deserialize<Dictionary<string, Row>>(text)
            ?? throw new JsonException("the update ledger is not an object");
        foreach (var (flc, row) in read) ledger.rows[flc] = row;
        return ledger;
    }

    /// <summary>The ledger as one preference string.</summary>
    public string Format() => JsonSerializer.Serialize(rows);

    /// <summary>Records <paramref name="version"/> as the product's baseline (and told) if it has none; true when added.</summary>
    public bool EnsureBaseline(string flc, int version)
    {
        if (rows.ContainsKey(flc)) return false;
        rows[flc] = new Row { Baseline = version, Told = version };
        return true;
    }

    /// <summary>The product's baseline, or null when it was never seen.</summary>
    public int? BaselineFor(string flc) => rows.TryGetValue(flc, out var row) ? row.Baseline : null;

    /// <summary>The newest version the user was told about; 0 when none.</summary>
    public int ToldFor(string flc) => rows.TryGetValue(flc, out var row) ? row.Told : 0;

    /// <summary>Records that the user was told about <paramref name="version"/>.</summary>
    public void MarkTold(string flc, int version) => RowFor(flc).Told = Math.Max(RowFor(flc).Told, version);

    /// <summary>Records that the user does not want <paramref name="version"/> offered again.</summary>
    public void Skip(string flc, int version) => RowFor(flc).Skipped.Add(version);

    /// <summary>The versions of the product the user skipped.</summary>
    public IReadOnlySet<int> SkippedFor(string flc) => rows.TryGetValue(flc, out var row) ? row.Skipped : new SortedSet<int>();

    private Row RowFor(string flc) => rows.TryGetValue(flc, out var row) ? row : rows[flc] = new Row();
}

/// <summary>Which heading an update is listed under.</summary>
public enum ModuleUpdateGroup
{
    /// <summary>Modules of an individual author.</summary>
    Modules,
    /// <summary>Modules issued by an artist group.</summary>
    ArtistModules,
    /// <summary>Preset packs.</summary>
    PresetPacks,
    /// <summary>Content packs.</summary>
    ContentPacks,
}

/// <summary>An installed product as the update check sees it.</summary>
public record ModuleUpdateProduct(string Flc, string Name, string AuthorName, ModuleUpdateGroup Group, bool IsModule,
    IReadOnlyList<SealedVersion> Versions)
{
    /// <summary>The heading for a product of this kind and issuer.</summary>
    public static ModuleUpdateGroup GroupOf(bool isPresetPack, bool isContentPack, bool issuerIsGroup) =>
        isPresetPack ? ModuleUpdateGroup.PresetPacks
        : isContentPack ? ModuleUpdateGroup.ContentPacks
        : issuerIsGroup ? ModuleUpdateGroup.ArtistModules : ModuleUpdateGroup.Modules;
}

/// <summary>One product's pending update from <paramref name="FromVersion"/> to <paramref name="ToVersion"/>; <paramref name="Versions"/> newest first.</summary>
public record ModuleUpdate(string Flc, string Name, string AuthorName, ModuleUpdateGroup Group, bool IsModule,
    int FromVersion, int ToVersion, bool Breaking, bool Announced, List<SealedVersion> Versions)
{
    /// <summary>"v2 → v5".</summary>
    public string VersionLine => $"v{FromVersion} → v{ToVersion}";
}

/// <summary>The update rules: what is new since the baseline, what may move live, what a song-open prompt offers.</summary>
public static class ModuleUpdates
{
    /// <summary>
    /// Every product whose newest usable version is above its baseline. A product seen for the first
    /// time gets its baseline here and is not listed. Told versions are listed as announced.
    /// </summary>
    public static List<ModuleUpdate> Find(List<ModuleUpdateProduct> products, ModuleUpdateLedger ledger)
    {
        var found = new List<ModuleUpdate>();
        foreach (var product in products)
        {
            int latest = ModuleVersions.Newest(product.Versions, 0, null) ?? 0;
            if (ledger.EnsureBaseline(product.Flc, latest) || ledger.BaselineFor(product.Flc) is not { } from || latest <= from) continue;
            found.Add(new ModuleUpdate(product.Flc, product.Name, product.AuthorName, product.Group, product.IsModule, from, latest,
                ModuleVersions.Breaks(product.Versions, from, latest), ledger.ToldFor(product.Flc) >= latest,
                product.Versions.Where(v => !v.Yanked && v.N > from).OrderByDescending(v => v.N).ToList()));
        }
        return found;
    }

    /// <summary>The one message for the untold updates; null when nothing is untold.</summary>
    public static string? ToastMessage(IReadOnlyList<ModuleUpdate> updates)
    {
        var fresh = updates.Where(u => !u.Announced).ToList();
        if (fresh.Count == 0) return null;
        int breaking = fresh.Count(u => u.Breaking);
        if (fresh.Count == 1)
            return $"{fresh[0].Name} has a new version ({fresh[0].VersionLine}){(breaking > 0 ? " that changes its controls" : "")}.";
        return $"{fresh.Count} store products have new versions{(breaking > 0 ? $" ({breaking} change their controls)" : "")}.";
    }

    /// <summary>Devices are moved only while nothing plays or records.</summary>
    public static bool MayApplyLive(bool isPlaying, bool isRecording) => !isPlaying && !isRecording;

    /// <summary>
    /// The version a device may be moved to without asking: the newest with the same interface under
    /// FollowSafeUpdates, the newest under AnyVersion; null when it stays.
    /// </summary>
    public static int? LiveTarget(IReadOnlyList<SealedVersion> versions, ModuleRef reference) =>
        reference.PinPolicy is ModulePinPolicy.FollowSafeUpdates or ModulePinPolicy.AnyVersion
            ? ModuleVersions.Offer(versions, reference.Version, reference.PinPolicy).Offered : null;

    /// <summary>
    /// The breaking version a song-open prompt offers a Strict or FollowSafeUpdates device: the newest
    /// usable one with another interface, not skipped and above the one offered before; else null.
    /// </summary>
    public static int? PromptVersion(IReadOnlyList<SealedVersion> versions, ModuleRef reference, IReadOnlySet<int> skipped)
    {
        if (reference.PinPolicy is not (ModulePinPolicy.Strict or ModulePinPolicy.FollowSafeUpdates)) return null;
        string? held = versions.FirstOrDefault(v => v.N == reference.Version)?.InterfaceHash;
        int? offer = versions.Where(v => !v.Yanked && v.N > reference.Version && !skipped.Contains(v.N) && v.InterfaceHash != held)
            .Select(v => (int?)v.N).Max();
        return offer > reference.UpdatePromptedVersion ? offer : null;
    }
}

/// <summary>The version offered to a device, and whether it changes the device's interface.</summary>
public record ModuleVersionOffer(int? Offered, bool Breaking)
{
    /// <summary>Nothing offered.</summary>
    public static ModuleVersionOffer None { get; } = new(null, false);
}

/// <summary>Version rules over a product's sealed versions.</summary>
public static class ModuleVersions
{
    /// <summary>
    /// The newest usable version above <paramref name="currentVersion"/> (with the same interface under
    /// FollowSafeUpdates; none under Exact).
    /// </summary>
    public static ModuleVersionOffer Offer(IReadOnlyList<SealedVersion> versions, int currentVersion, ModulePinPolicy policy)
    {
        if (policy == ModulePinPolicy.Exact) return ModuleVersionOffer.None;
        string? held = versions.FirstOrDefault(v => v.N == currentVersion)?.InterfaceHash;
        int? offered = Newest(versions, currentVersion, policy == ModulePinPolicy.FollowSafeUpdates ? held : null);
        return offered is { } n ? new ModuleVersionOffer(n, Breaks(versions, currentVersion, n)) : ModuleVersionOffer.None;
    }

    /// <summary>The newest version not withdrawn above <paramref name="above"/>, limited to <paramref name="hash"/> when given.</summary>
    internal static int? Newest(IReadOnlyList<SealedVersion> versions, int above, string? hash) =>
        versions.Where(v => !v.Yanked && v.N > above && (hash is null || v.InterfaceHash == hash)).Select(v => (int?)v.N).Max();

    /// <summary>Whether version <paramref name="to"/> has another interface than <paramref name="from"/>.</summary>
    internal static bool Breaks(IReadOnlyList<SealedVersion> versions, int from, int to) =>
        versions.FirstOrDefault(v => v.N == from)?.InterfaceHash != versions.FirstOrDefault(v => v.N == to)?.InterfaceHash;
}

/// <summary>The store links of a song.</summary>
public static class SongModules
{
    /// <summary>Every device of the song linked to a store product, nested ones included.</summary>
    public static IEnumerable<ChainDevice> ReferencedDevices(Song song) => song.Channels
        .SelectMany(c => c.Chain.SelectMany(d => ChainMath.DescendantPaths(d).Select(p => p[^1]).Prepend(d)))
        .Where(d => d.Ref is not null);
}

/// <summary>Moving a device to another version of its store module.</summary>
public static class ModuleUpgrade
{
    /// <summary>The channel whose chain holds the device, nested or not; null if none.</summary>
    public static Channel? OwningChannel(Song song, Guid deviceId) =>
        song.Channels.Find(c => ChainMath.DeviceById(c.Chain, deviceId) is not null);

    /// <summary>
    /// A plan to rebuild <paramref name="device"/> from <paramref name="target"/> under <paramref name="reference"/>:
    /// the knob values are kept, components are matched by slot name, and slots the target lacks are dropped.
    /// Throws when the target cannot be materialised.
    /// </summary>
    public static ModuleUpgradePlan Plan(ChainDevice device, ModuleDefinition target, ModuleRef reference)
    {
        var rebuilt = new ChainDevice
        {
            Id = device.Id, Name = device.Name, Kind = device.Kind, Mix = device.Mix, MaxVoices = device.MaxVoices,
            RefState = PresetMath.CaptureValues(device),
        };
        ModuleMaterializer.Materialize(rebuilt, target);
        var newSlots = PresetMath.ComponentSlots(rebuilt.Components).ToDictionary(p => p.Value, p => p.Key, StringComparer.Ordinal);
        var remap = new Dictionary<Guid, Guid>();
        var dropped = new List<string>();
        foreach (var (id, slot) in PresetMath.ComponentSlots(device.Components))
        {
            if (!newSlots.TryGetValue(slot, out var now)) dropped.Add(slot);
            else if (now != id) remap[id] = now;
        }
        return new ModuleUpgradePlan(reference, rebuilt, remap, dropped);
    }
}

/// <summary>A device rebuilt at another version, ready to be swapped in as one edit.</summary>
public class ModuleUpgradePlan(ModuleRef reference, ChainDevice rebuilt, Dictionary<Guid, Guid> remap, List<string> dropped)
{
    /// <summary>The link the device gets.</summary>
    public ModuleRef Reference => reference;

    /// <summary>Whether the move loses any component.</summary>
    public bool DropsAnything => dropped.Count > 0;

    /// <summary>The edit that swaps the device in <paramref name="channelId"/> for the rebuilt one.</summary>
    public IEdit EditFor(Guid channelId) => new LinkDeviceToPublishedEdit(channelId, rebuilt.Id, reference, rebuilt.Components,
        rebuilt.Wires, rebuilt.SubDevices, rebuilt.CustomPorts, rebuilt.Kind, rebuilt.PatternEditor, rebuilt.RefState ?? new(), remap);
}
