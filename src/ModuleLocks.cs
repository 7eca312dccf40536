using System;
using Selbevex.Core;
using RalriTor.Data;
using GustUI.Resources;

namespace RalriTor;

/// <summary>
/// The checks asked before a module device's graph or panel is opened, or a module is used, instantiated or embedded.
/// The device is resolved from the live song by id, and a refusal opens the module's About window over the whole UI,
/// saying why.
/// </summary>
static class ModuleLocks
{
    /// <summary>May a graph window open for the device with <paramref name="deviceId"/> in that channel? A device with no
    /// module reference, or one that is not in the live song, passes.</summary>
    internal static bool MayOpenGraph(Guid channelId, Guid deviceId)
        => May(channelId, deviceId, d => d.CanOpenGraph, "graph-closed");

    /// <summary>May the panel be edited for that device?</summary>
    internal static bool MayEditPanel(Guid channelId, Guid deviceId)
        => May(channelId, deviceId, d => d.CanEditPanel, "panel-locked");

    /// <summary>May this device be used? A device with no module reference always may.</summary>
    internal static bool MayUse(ChainDevice device)
    {
        // A null device also passes here, as does a device that holds no module reference.
        if (device?.Ref is null) return true;
        ModuleAccessDecision decision = ModuleGate.For(device);
        if (decision.CanUse) return true;
        Refuse(device, decision.Reason);
        return false;
    }

    /// <summary>May a module be put into a song or a preset?</summary>
    internal static bool MayInstantiate(InstalledModuleEntry entry)
    {
        // A null entry passes; only a real entry is checked against its access decision.
        if (entry is null) return true;
        ModuleAccessDecision decision = ModuleGate.For(entry);
        if (decision.CanUse) return true;
        // The About window opens over the root window, not the caller's, so the refusal shows
        // whatever window asked.
        ModuleAboutModal.ShowFor(GustUI.Resources.StaticResources.RootWindow, entry, reasonKey: decision.Reason);
        return false;
    }

    /// <summary>May a module be embedded into the song? It must be both usable and embeddable.</summary>
    internal static bool MayEmbed(InstalledModuleEntry entry)
    {
        if (entry is null) return true;
        ModuleAccessDecision decision = ModuleGate.For(entry);
        // Both rights are needed. When the module is usable but not embeddable, the specific
        // "embed-not-allowed" reason is shown instead of the gate's own.
        if (decision.CanEmbed && decision.CanUse) return true;
        ModuleAboutModal.ShowFor(GustUI.Resources.StaticResources.RootWindow, entry, reasonKey: decision.CanUse ? "embed-not-allowed" : decision.Reason);
        return false;
    }

    /// <summary>Shows the module's About window over the whole UI, saying why.</summary>
    internal static void Refuse(ChainDevice device, string reasonKey)
    {
        ModuleAboutModal.ShowFor(GustUI.Resources.StaticResources.RootWindow, device, reasonKey: reasonKey);
    }

    /// <summary>Resolves the device from the live song by its channel's id and its own, searching nested chains and
    /// sub-devices; null if it is not there.</summary>
    internal static ChainDevice Device(Guid channelId, Guid deviceId)
    {
        // A song that is not loaded, or a channel that is not found, gives null, which the checks
        // treat as a pass.
        Channel channel = SongRepository.Song?.Channels.Find(c => c.Id == channelId);
        if (channel is null) return null;
        foreach (ChainDevice device in channel.Chain)
        {
            ChainDevice live = Find(device, deviceId);
            if (live is not null) return live;
        }
        return null;
    }

    /// <summary>
    /// Shared by the graph and panel checks. When the module is usable, the refusal names the
    /// specific closed feature; otherwise the gate's reason for not using it comes first.
    /// </summary>
    static bool May(Guid channelId, Guid deviceId, Func<ModuleAccessDecision, bool> allowed, string closedKey)
    {
        ChainDevice device = Device(channelId, deviceId);
        if (device?.Ref is null) return true; // no module reference, or no live device
        ModuleAccessDecision decision = ModuleGate.For(device);
        if (allowed(decision)) return true;
        Refuse(device, decision.CanUse ? closedKey : decision.Reason);
        return false;
    }

    /// <summary>
    /// Depth-first, returning the first match. It searches the device itself, then the chains
    /// inside each component, then its sub-devices.
    /// </summary>
    static ChainDevice Find(ChainDevice device, Guid id)
    {
        if (device.Id == id) return device;
        foreach (ModuleInstance component in device.Components)
        {
            foreach (ChainDevice nested in component.Chain)
            {
                ChainDevice found = Find(nested, id);
                if (found is not null) return found;
            }
        }
        foreach (ChainDevice nested in device.SubDevices)
        {
            ChainDevice found = Find(nested, id);
            if (found is not null) return found;
        }
        return null;
    }
}
