using System.Text;
using Selbevex.Core;
using Selbevex.Audio;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;

namespace RalriTor.Data;

/// <summary>
/// The desktop's PRESET PACK EXPORT driver (<see cref="PresetPackMath"/> +
/// <see cref="ModuleBundle.WritePresetPack"/>) — and its one piece of host
/// knowledge: resolving the open device's target identity.
///
/// Resolution order: the device's `ModuleRef` pin (a catalog device exporting
/// its own interface line), else its definition's closure, else a SHAPE hash —
/// a kind+voices identity for a device with neither.
/// </summary>
public static class PresetPackExport
{
    /// <param name="InterfaceHash">The target's interface hash: the pinned version's, the definition closure's, or a shape hash.</param>
    /// <param name="Version">0 = no numbered version.</param>
    public sealed record Target(string TypeId, string Name, string InterfaceHash, int Version, bool Published)
    {
        /// <summary> The pack's target label — the name, with its version when numbered. </summary>
        public string Display => Version > 0 ? Name + " v" + Version : Name;
    }

    /// <summary>The outcome of an export: the pack's bytes and file name, or why it was refused.</summary>
    public sealed record Result(byte[] Bytes, string FileName, ModuleBundle.Failure Error, PresetPackContent Content);

    public static Target TargetFor(ChainDevice device, Song song)
    {
        ArgumentNullException.ThrowIfNull(device);
        string typeId = PresetMath.ResolveTargetTypeId(device);
        string displayName = ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions);
        ModuleRef pin = device.Ref;
        // A pin without a product code cannot be found in the install index, so it is treated as
        // no pin.
        if (pin != null && !string.IsNullOrWhiteSpace(pin.ProductCode))
        {
            InstalledModuleEntry entry = InstalledModules.Current.Find(pin.ProductCode);
            // A pinned version that is no longer installed falls back to the latest compatible one
            // before the pin is abandoned.
            SealedVersion version = entry?.FindVersion(pin.Version) ?? entry?.FindVersion(entry.LatestCompatible);
            if (entry != null && version != null)
                return new Target(typeId, string.IsNullOrWhiteSpace(entry.Name) ? displayName : entry.Name, version.InterfaceHash ?? "", version.N, true);
        }
        if (device.SourceDefinitionId is Guid definitionId)
        {
            List<ModuleDefinition> definitions = ModuleLibrary.AllDefinitions(song);
            ModuleDefinition definition = definitions.Find(d => d.Id == definitionId);
            if (definition != null)
            {
                List<ModuleDefinition> closure = ModuleRegistry.CollectClosure(definition, definitions);
                // Voices are clamped to at least 1 so this hash matches the one computed for packs
                // on the library side.
                string interfaceHash = InterfaceHash.Compute(closure[0], closure.Skip(1).ToList(), Math.Max(1, device.MaxVoices));
                return new Target(typeId, string.IsNullOrWhiteSpace(definition.Name) ? displayName : definition.Name, interfaceHash, 0, false);
            }
        }
        // Example: type "X" with 0 voices hashes "presetpack-shape\nX\n1", the same as with 1
        // voice.
        return new Target(typeId, displayName, ShapeHash(typeId, device.MaxVoices), 0, false);
    }

    /// <summary>A kind+voices identity for a device with no pinned version and no definition.</summary>
    public static string ShapeHash(string typeId, int maxVoices) =>
        ModuleBundle.Sha256Hex(Encoding.UTF8.GetBytes("presetpack-shape\n" + typeId + "\n" + Math.Max(1, maxVoices)));

    public static PresetPackContent Gather(IReadOnlyList<Preset> presets, Target target, string name, string description, byte[] art = null)
    {
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(target);
        return new PresetPackContent
        {
            Presets = presets.Select(Copy).ToList(),
            Art = art,
            Manifest = new ModuleBundleManifest
            {
                Name = (name ?? "").Trim(),
                Description = (description ?? "").Trim(),
                Author = Author(),
                TargetTypeId = target.TypeId,
                TargetName = target.Name,
                TargetInterfaceHash = target.InterfaceHash,
                ExportedAt = DateTimeOffset.UtcNow,
            },
        };
    }

    public static Result Write(IReadOnlyList<Preset> presets, Target target, string name, string description, byte[] art = null)
    {
        // The file name is worked out first so that refusals and failures still report it.
        string fileName = ModuleBundle.FileNameFor(string.IsNullOrWhiteSpace(name) ? "preset pack" : name);
        Func<string, bool> openedByAuthor = flc => InstalledModules.Current?.IsOpenedByAuthor(flc) ?? false;
        // Refusal is checked before gathering, so a refused export never builds content or reads
        // the account.
        ModuleBundle.Failure refusal = ModuleBundle.PresetPackRefusal(presets, target?.TypeId, openedByAuthor);
        if (refusal != null) return new Result(null, fileName, refusal, null);
        PresetPackContent content = Gather(presets, target, name, description, art);
        try
        {
            return new Result(ModuleBundle.WritePresetPack(content, openedByAuthor), fileName, null, content);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[preset-pack] export failed: " + ex);
            // The message is appended to a fixed prefix; the full exception goes only to the
            // console.
            return new Result(null, fileName, new ModuleBundle.Failure("Could not write the pack: " + ex.Message), null);
        }
    }

    private static Preset Copy(Preset preset) => PresetPackMath.PackCopy(preset);

    private static ModuleBundleAuthor Author()
    {
        ServiceAccount account = ServiceHost.Registry?.Find("selbevex-central")?.Account;
        // Without the service or a signed-in account, the author fields are empty strings rather
        // than null.
        return new ModuleBundleAuthor { UserId = account?.Id ?? "", Name = account?.DisplayName ?? "" };
    }
}
