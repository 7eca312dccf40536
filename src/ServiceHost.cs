using System;
using System.Net.NetworkInformation;
using RalriTor.Data;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;

namespace RalriTor;

/// <summary>
/// Host of the online services: the registry (built on first use, holding the selbevex central store),
/// a blob cache per service under <see cref="AppDataRoot"/>, service addresses and network state.
/// </summary>
public static class ServiceHost
{
    private static ServiceRegistry? registry;

    /// <summary>The registry, built on first use.</summary>
    public static ServiceRegistry Registry => registry ??= Build();

    /// <summary>True once the registry has been built.</summary>
    public static bool Started => registry != null;

    /// <summary>True when the machine has a network connection up.</summary>
    public static bool NetworkAvailable => NetworkInterface.GetIsNetworkAvailable();

    /// <summary>The blob cache of a service: <c>cache/&lt;id&gt;</c> under the data root.</summary>
    public static IServiceCache CacheFor(string serviceId) =>
        new DiskServiceCache(AppDataRoot.Folder("cache", Uri.EscapeDataString(serviceId ?? throw new ArgumentNullException(nameof(serviceId)))));

    /// <summary>
    /// A service's address: the environment variable <c>RALRITOR_SERVICE_&lt;ID&gt;</c> (id upper-cased,
    /// '-' as '_'), else the settings key <c>service.&lt;id&gt;.url</c>, else <paramref name="fallbackUrl"/>.
    /// </summary>
    public static string ResolveUrl(string serviceId, string fallbackUrl)
    {
        var variable = "RALRITOR_SERVICE_" + serviceId.ToUpperInvariant().Replace('-', '_');
        var url = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrWhiteSpace(url)) url = DesktopStore.Get("service." + serviceId + ".url");
        return string.IsNullOrWhiteSpace(url) ? fallbackUrl : url.Trim();
    }

    private static ServiceRegistry Build()
    {
        var built = new ServiceRegistry();
        built.Register(new SelbevexCentralService());
        built.Register(DroppedFileWaveSource.Service);
        built.Register(RecordingWaveSource.Service);
        Console.WriteLine("[services] registry started");
        return built;
    }
}
