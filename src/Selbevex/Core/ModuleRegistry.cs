using System.Security.Cryptography;
using System.Text;

namespace Selbevex.Core;

/// <summary>Definition closures, content formats and device labels.</summary>
public static partial class ModuleRegistry
{
    /// <summary>
    /// <paramref name="root"/> first, then every definition it nests (a device in a component's chain
    /// built from it), found in <paramref name="available"/>, else among the factory definitions, else
    /// the package seeds. A nested definition found nowhere is logged and left out.
    /// </summary>
    public static List<ModuleDefinition> CollectClosure(ModuleDefinition root, IReadOnlyList<ModuleDefinition> available)
    {
        ArgumentNullException.ThrowIfNull(root);
        var closure = new List<ModuleDefinition> { root };
        var seen = new HashSet<Guid> { root.Id };
        for (int i = 0; i < closure.Count; i++)
            foreach (var id in NestedIds(closure[i].Components))
            {
                if (!seen.Add(id)) continue;
                var found = available.FirstOrDefault(d => d.Id == id)
                    ?? InstrumentCatalog.FactoryDefinition(id)
                    ?? PackageSeeds.Definitions.All.FirstOrDefault(d => d.Id == id);
                if (found is null) Console.WriteLine($"[modules] {closure[i].Name} nests {id}, which is not available; left out");
                else closure.Add(found);
            }
        return closure;
    }

    private static IEnumerable<Guid> NestedIds(IEnumerable<ModuleInstance> components)
    {
        foreach (var component in components)
            foreach (var device in component.Chain)
            {
                if (device.SourceDefinitionId is { } id) yield return id;
                foreach (var inner in NestedIds(device.Components)) yield return inner;
            }
    }

    /// <summary>The content formats the closure's content ports accept, each once.</summary>
    public static List<string> ContentFormatsOf(IReadOnlyList<ModuleDefinition> closure) => closure
        .SelectMany(d => d.CustomPorts).Where(p => p.Kind == PortKind.Content)
        .SelectMany(p => p.Formats).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The device's name, else its definition's, else its first component's type.</summary>
    public static string DeviceDisplayName(ChainDevice device, IEnumerable<ModuleDefinition>? definitions)
    {
        if (!string.IsNullOrWhiteSpace(device.Name)) return device.Name;
        var definition = definitions?.FirstOrDefault(d => d.Id == device.SourceDefinitionId);
        if (!string.IsNullOrWhiteSpace(definition?.Name)) return definition.Name;
        return device.Components.FirstOrDefault()?.ModuleTypeId ?? "Device";
    }
}

/// <summary>Builds a device's graph from a definition.</summary>
public static class ModuleMaterializer
{
    /// <summary>
    /// Gives <paramref name="device"/> a fresh copy of the definition's components (new ids), wires,
    /// ports and pattern editor, set to its kept knob values (<see cref="ChainDevice.RefState"/>). Throws <see cref="InvalidOperationException"/> when a wire names a
    /// component the definition lacks; the device is then left as it was.
    /// </summary>
    public static void Materialize(ChainDevice device, ModuleDefinition definition)
    {
        var copy = SongSerializer.DeserializeDefinition(SongSerializer.SerializeDefinition(definition));
        var ids = new Dictionary<Guid, Guid>();
        foreach (var component in copy.Components) ids[component.Id] = component.Id = Guid.NewGuid();
        foreach (var wire in copy.Wires)
        {
            if (!ids.TryGetValue(wire.FromModuleId, out var from) || !ids.TryGetValue(wire.ToModuleId, out var to))
                throw new InvalidOperationException($"{definition.Name} has a wire to a component it does not hold.");
            wire.FromModuleId = from;
            wire.ToModuleId = to;
        }
        // A linked device's kept knob values go onto the fresh components, matched by slot.
        var slotsOf = PresetMath.ComponentSlots(copy.Components);
        foreach (var component in copy.Components)
            if (device.RefState?.GetValueOrDefault(slotsOf[component.Id]) is { } values)
                foreach (var (param, value) in values) component.Params[param] = value;
        device.Components = copy.Components;
        device.Wires = copy.Wires;
        device.CustomPorts = copy.CustomPorts;
        device.PatternEditor = copy.PatternEditor;
    }
}

/// <summary>The hash of a module's public interface: what presets and panels bind to.</summary>
public static class InterfaceHash
{
    /// <summary>
    /// SHA-256 hex over the voice count and, for the primary and then each dependency, its component
    /// slots with their types and param ids, and its ports. Knob values and names of the module do not count.
    /// </summary>
    public static string Compute(ModuleDefinition primary, List<ModuleDefinition> dependencies, int maxVoices)
    {
        var text = new StringBuilder().Append("voices ").Append(maxVoices).Append('\n');
        foreach (var definition in dependencies.OrderBy(d => d.Id).Prepend(primary))
        {
            text.Append("module\n");
            var slots = PresetMath.ComponentSlots(definition.Components);
            foreach (var component in definition.Components)
                text.Append(slots[component.Id]).Append('|').Append(component.ModuleTypeId).Append('|')
                    .AppendJoin(',', component.Params.Keys.Order(StringComparer.Ordinal)).Append('\n');
            foreach (var port in definition.CustomPorts)
                text.Append("port ").Append(port.Id).Append('|').Append(port.Direction).Append('|').Append(port.Kind).Append('\n');
        }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}

/// <summary>Preset targets and component slots.</summary>
public static class PresetMath
{
    /// <summary>Component id → stable, distinct slot name: its name (else its type), with " 2", " 3"… for repeats in list order.</summary>
    public static Dictionary<Guid, string> ComponentSlots(List<ModuleInstance> components)
    {
        var slots = new Dictionary<Guid, string>();
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var component in components)
        {
            var name = string.IsNullOrWhiteSpace(component.Name) ? component.ModuleTypeId : component.Name;
            var slot = name;
            for (int n = 2; !taken.Add(slot); n++) slot = name + " " + n;
            slots[component.Id] = slot;
        }
        return slots;
    }

    /// <summary>The device's knob values by component slot, then param id.</summary>
    public static Dictionary<string, Dictionary<string, float>> CaptureValues(ChainDevice device) =>
        ComponentSlots(device.Components).ToDictionary(p => p.Value,
            p => new Dictionary<string, float>(device.Components.First(c => c.Id == p.Key).Params));

    /// <summary>
    /// The type presets and panels of a device are kept under: <c>user.&lt;definition id&gt;</c> for a
    /// device built from a definition (or a store module), else its first component's type.
    /// </summary>
    public static string ResolveTargetTypeId(ChainDevice device)
    {
        var id = device.SourceDefinitionId ?? device.Ref?.ModuleId;
        return id is { } definitionId && definitionId != Guid.Empty
            ? "user." + definitionId.ToString("N")
            : device.Components.FirstOrDefault()?.ModuleTypeId ?? "";
    }
}

/// <summary>Canonical category labels for the browser's tabs.</summary>
public static class ModuleCategories
{
    private static readonly string[] Known = { "Synth", "Sampler", "Drums", "Bass", "Keys", "Pad", "Effect", "Utility" };

    /// <summary>A known label in its own spelling, another label trimmed, "Other" for none.</summary>
    public static string Normalise(string? category)
    {
        var text = (category ?? "").Trim();
        if (text.Length == 0) return "Other";
        return Known.FirstOrDefault(k => string.Equals(k, text, StringComparison.OrdinalIgnoreCase)) ?? text;
    }
}

/// <summary>Publish rules.</summary>
public static class ModulePublish
{
    /// <summary>Where a voice count came from.</summary>
    public enum VoiceCountSource
    {
        /// <summary>Nothing gave one: 1.</summary>
        Default,
        /// <summary>The definition's own.</summary>
        Definition,
        /// <summary>A device of the song.</summary>
        Saved,
        /// <summary>The installed package.</summary>
        Installed,
        /// <summary>The published record.</summary>
        Published,
    }

    /// <summary>
    /// The voice count to publish or export: a song device's (counted as published when that device
    /// came from the store), else the definition's, else the installed package's, else the published
    /// record's, else 1. The two callbacks run only when needed.
    /// </summary>
    public static int PickVoices(int definitionVoices, int? savedVoices, Func<int> installedVoices, Func<int> publishedVoices,
        out VoiceCountSource source, bool usedPublished)
    {
        if (savedVoices is > 0)
        {
            source = usedPublished ? VoiceCountSource.Published : VoiceCountSource.Saved;
            return savedVoices.Value;
        }
        if (definitionVoices > 0)
        {
            source = VoiceCountSource.Definition;
            return definitionVoices;
        }
        int n = installedVoices();
        if (n > 0)
        {
            source = VoiceCountSource.Installed;
            return n;
        }
        n = publishedVoices();
        source = n > 0 ? VoiceCountSource.Published : VoiceCountSource.Default;
        return Math.Max(1, n);
    }
}

/// <summary>A pre-publish check: what was checked, whether it passed, and why not.</summary>
public record ModuleCheck(string Name, bool Passed, string Message);

/// <summary>An asset a publish embeds in the package.</summary>
public record ModulePublishEmbed(Guid Id, string Name, long Bytes);

/// <summary>The 4-tap echo's panel moved from its old type id to its factory definition's.</summary>
public static class FourTapEchoIdentity
{
    /// <summary>The type id the echo's panels had before it became a factory definition.</summary>
    public const string LegacyTargetTypeId = "fx.echo4";

    /// <summary>Its type id now.</summary>
    public const string TargetTypeId = "user." + InstrumentCatalog.FourTapEchoIdN;

    /// <summary>Moves layouts of the old id to the new one (dropping the old when one exists already); true if anything changed.</summary>
    public static bool RekeyLayouts(List<ModuleUiLayout> layouts)
    {
        bool hasNew = layouts.Exists(l => l.TargetTypeId == TargetTypeId);
        bool changed = false;
        foreach (var layout in layouts.Where(l => l.TargetTypeId == LegacyTargetTypeId).ToList())
        {
            if (hasNew) layouts.Remove(layout);
            else layout.TargetTypeId = TargetTypeId;
            hasNew = changed = true;
        }
        return changed;
    }
}
