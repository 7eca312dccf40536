using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>What the licence lets the user do with a module; <see cref="Reason"/> is the key of the refusal.</summary>
public sealed record ModuleAccessDecision(bool CanUse, bool CanOpenGraph, bool CanEditPanel, bool CanEmbed, string Reason)
{
    /// <summary>Everything allowed: the user's own modules and the factory ones.</summary>
    public static ModuleAccessDecision Own { get; } = new(true, true, true, true, "");
}

/// <summary>
/// The licence gate of a module. A device with no store reference is the user's own and may do
/// anything. A store module needs its package installed and a version not withdrawn; its author, once
/// the package opened under the author grant, may then do anything, anyone else what the installed
/// index lists for that version once its package opens, and nothing when the index lacks the version
/// or its permissions.
/// </summary>
public static class ModuleGate
{
    /// <summary>The decision for a device of the song.</summary>
    public static ModuleAccessDecision For(ChainDevice device)
    {
        if (device.Ref is not { } reference) return ModuleAccessDecision.Own;
        var entry = InstalledModules.Current.Find(reference.ProductCode);
        if (entry is null) return new(false, false, false, false, "not-installed");
        return Decide(entry, entry.FindVersion(reference.Version));
    }

    /// <summary>The decision for an installed product at its newest usable version.</summary>
    public static ModuleAccessDecision For(InstalledModuleEntry entry) => Decide(entry, entry.FindVersion(entry.LatestCompatible));

    private static ModuleAccessDecision Decide(InstalledModuleEntry entry, SealedVersion? version)
    {
        if (entry.IsPresetPack || entry.IsContentPack) return new(false, false, false, false, "not-a-module");
        if (entry.LatestCompatible < 1) return new(false, false, false, false, "withdrawn");
        if (InstalledModules.Current.IsOpenedByAuthor(entry.Flc)) return ModuleAccessDecision.Own;
        if (version is null) return new(false, false, false, false, "version-not-installed");
        if (version.Permissions is not { } permissions) return new(false, false, false, false, "no-permissions");
        if (!InstalledModules.Current.TryOpen(entry.Flc)) return new(false, false, false, false, "package-closed");
        return new(true, permissions.OpenGraph, permissions.EditPanel, permissions.Embed, "");
    }
}
