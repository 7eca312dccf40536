namespace Selbevex.Services;

/// <summary>A per-service blob cache.</summary>
public interface IServiceCache
{
    /// <summary>The blob stored under <paramref name="key"/>, or null.</summary>
    byte[]? GetBlob(string key);

    /// <summary>Stores a blob; a sensitive one is readable by this user only.</summary>
    void PutBlob(string key, byte[] bytes, bool sensitive);
}

/// <summary>A blob cache of one file per key in a folder, written crash-safe.</summary>
public sealed class DiskServiceCache(string folder) : IServiceCache
{
    /// <inheritdoc/>
    public byte[]? GetBlob(string key)
    {
        var file = FileFor(key);
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    /// <inheritdoc/>
    public void PutBlob(string key, byte[] bytes, bool sensitive)
    {
        Directory.CreateDirectory(folder);
        var file = FileFor(key);
        AtomicFile.WriteAllBytes(file, bytes, project: false);
        if (sensitive && !OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    private string FileFor(string key) => Path.Combine(folder, Uri.EscapeDataString(key ?? throw new ArgumentNullException(nameof(key))));
}

/// <summary>The signed-in account of a service.</summary>
public class ServiceAccount(string id, string displayName)
{
    /// <summary>Account id.</summary>
    public string Id { get; } = id;

    /// <summary>Name shown for it.</summary>
    public string DisplayName { get; } = displayName;
}

/// <summary>What a service offers.</summary>
[Flags]
public enum ServiceCapabilities
{
    /// <summary>Nothing listed.</summary>
    None = 0,
    /// <summary>Waves to browse.</summary>
    WaveSource = 1,
    /// <summary>A store with accounts and licences.</summary>
    Store = 2,
}

/// <summary>A service of the registry.</summary>
public abstract class ServiceBase
{
    /// <summary>Registry id.</summary>
    public abstract string Id { get; }

    /// <summary>Name shown to the user.</summary>
    public abstract string Name { get; }

    /// <summary>One line about it.</summary>
    public abstract string Description { get; }

    /// <summary>Its web site, if any.</summary>
    public virtual string? Website => null;

    /// <summary>What it offers.</summary>
    public abstract ServiceCapabilities Capabilities { get; }

    /// <summary>The signed-in account; null when nobody is signed in.</summary>
    public virtual ServiceAccount? Account => null;

    /// <summary>Connects; the service's state says how it went.</summary>
    public abstract Task ConnectAsync(CancellationToken cancellationToken = default);
}

/// <summary>The services this run offers, by id.</summary>
public class ServiceRegistry
{
    private readonly Dictionary<string, ServiceBase> services = new(StringComparer.Ordinal);

    /// <summary>Adds (or replaces) a service.</summary>
    public void Register(ServiceBase service) => services[service.Id] = service;

    /// <summary>The service with this id, or null.</summary>
    public ServiceBase? Find(string serviceId) => services.GetValueOrDefault(serviceId ?? "");

    /// <summary>The registered source that turns drag handles (without their scheme) into files, with the id it
    /// resolves; (null, "") when no service can.</summary>
    public (IDragSource? Source, string Id) ResolveDragHandle(string handle) =>
        services.Values.OfType<IDragSource>().FirstOrDefault() is { } source ? (source, handle) : (null, "");

    /// <summary>The registered song importers, by service id.</summary>
    public IEnumerable<(string Key, ISongImporter Importer)> SongImporters() =>
        services.Values.OfType<ISongImporter>().Select(i => (((ServiceBase)i).Id, i));
}

/// <summary>How a service's last connection went.</summary>
public enum ServiceConnectionState
{
    /// <summary>Not tried yet.</summary>
    Unknown,
    /// <summary>The service answered.</summary>
    Reachable,
    /// <summary>The service could not be reached.</summary>
    Unreachable,
}

/// <summary>A sound-pack product the user holds a licence for.</summary>
public class PackProduct(Guid id)
{
    /// <summary>Product id.</summary>
    public Guid Id { get; } = id;
}
