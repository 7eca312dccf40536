// Stand-in for the selbevex central store service (the "selbevex-central" registry entry) and its
// module catalogue client: the store server cannot be reached from this build, so nobody signs in
// (no account, no account key), nothing is bought, and the store lists no modules, preset packs or
// sound packs, so no pack loop is readable.
using RalriTor;
using Selbevex.Legacy;
using Selbevex.Services;

namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>The "selbevex-central" store: unreachable here, with no account.</summary>
public class SelbevexCentralService : ServiceBase
{
    /// <inheritdoc/>
    public override string Id => "selbevex-central";

    /// <inheritdoc/>
    public override string Name => "selbevex central";

    /// <inheritdoc/>
    public override string Description => "The module store (not reachable from this build).";

    /// <inheritdoc/>
    public override ServiceCapabilities Capabilities => ServiceCapabilities.Store;

    /// <summary>Why the last call failed.</summary>
    public string LastError { get; private set; } = "";

    /// <summary>How the last connection went: never reachable here.</summary>
    public ServiceConnectionState State { get; private set; } = ServiceConnectionState.Unknown;

    /// <inheritdoc/>
    public override Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        State = ServiceConnectionState.Unreachable;
        LastError = "The selbevex central store cannot be reached from this build.";
        Console.WriteLine("[selbevex-central] " + LastError);
        return Task.CompletedTask;
    }

    /// <summary>The store's preset packs for a target: none here.</summary>
    public Task<IReadOnlyList<PresetPackProduct>> GetPresetPacksAsync(string target, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<PresetPackProduct>>(Array.Empty<PresetPackProduct>());
    }

    /// <summary>The packs the account holds licences for: none, as nobody signs in.</summary>
    public Task<IReadOnlyList<PackProduct>> GetLicensedPacksAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<PackProduct>>(Array.Empty<PackProduct>());
    }

    /// <summary>A pack's channel types and loops: null (unavailable), as the store serves no packs.</summary>
    public Task<IReadOnlyList<LegacyChannelType>?> LoadPackAsync(Guid productId, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        LastError = $"pack {productId} is not licensed: the store cannot be reached from this build";
        return Task.FromResult<IReadOnlyList<LegacyChannelType>?>(null);
    }

    /// <summary>A loop file of a pack: null, as no pack is held.</summary>
    public byte[]? GetLoopBytes(Guid productId, string path)
    {
        LastError = $"\"{path}\" is in no held pack ({productId})";
        return null;
    }

    /// <summary>A pack loop as the wave browser offers it.</summary>
    public sealed class PackLoopHandle(PackLoopPack? pack, LegacyLoop loop)
    {
        /// <summary>The pack it came from, if known.</summary>
        public PackLoopPack? Pack { get; } = pack;

        /// <summary>The loop.</summary>
        public LegacyLoop Loop { get; } = loop;
    }
}

/// <summary>The pack of a <see cref="SelbevexCentralService.PackLoopHandle"/>.</summary>
public sealed record PackLoopPack(Guid BetterPackId);

/// <summary>The store service that pack loops are read through.</summary>
public static class PackLicensing
{
    /// <summary>The registered "selbevex-central" service, or null.</summary>
    public static SelbevexCentralService? Central => ServiceHost.Registry.Find("selbevex-central") as SelbevexCentralService;
}

/// <summary>A preset pack the store sells.</summary>
public class PresetPackProduct
{
    /// <summary>Product code.</summary>
    public string Flc { get; init; } = "";

    /// <summary>Pack name.</summary>
    public string Name { get; init; } = "";
}

/// <summary>A store listing.</summary>
public class ModuleProductInfo
{
    /// <summary>Product code.</summary>
    public string Flc { get; init; } = "";

    /// <summary>Product name.</summary>
    public string Name { get; init; } = "";

    /// <summary>The module's id.</summary>
    public Guid ModuleId { get; init; }

    /// <summary>Price; 0 or less = free.</summary>
    public decimal Price { get; init; }

    /// <summary>The listing of a module in a catalogue, or null.</summary>
    public static ModuleProductInfo? ForModule(IReadOnlyList<ModuleProductInfo> catalogue, Guid moduleId) =>
        catalogue.FirstOrDefault(p => p.ModuleId == moduleId);
}

/// <summary>The store catalogue client: the store is unreachable, so the catalogue is empty.</summary>
public static class ModuleStoreClient
{
    /// <summary>The store's module listings: none here.</summary>
    public static Task<IReadOnlyList<ModuleProductInfo>> CatalogueAsync(bool refresh, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Console.WriteLine("[selbevex-central] the store catalogue cannot be reached from this build");
        return Task.FromResult<IReadOnlyList<ModuleProductInfo>>(Array.Empty<ModuleProductInfo>());
    }
}
