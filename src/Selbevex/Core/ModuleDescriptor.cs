namespace Selbevex.Core;

/// <summary>How a param's range is swept.</summary>
public enum ParamScale
{
    /// <summary>Evenly.</summary>
    Linear,
    /// <summary>By ratio (frequencies, times).</summary>
    Exponential,
}

/// <summary>One param of a module type: range, default and sweep.</summary>
public record ParamDesc(string Id, string Name, float Min, float Max, float Default, ParamScale Scale = ParamScale.Linear);

/// <summary>What a module type offers: its params (each also a control input port) and its ports.</summary>
public class ModuleDescriptor(string typeId, List<ParamDesc> parameters, List<PortDescriptor> ports)
{
    /// <summary>The type.</summary>
    public string TypeId { get; } = typeId;

    /// <summary>The params.</summary>
    public List<ParamDesc> Params { get; } = parameters;

    /// <summary>Every port: a control input per param, then the type's audio, content and output ports.</summary>
    public List<PortDescriptor> Ports { get; } =
        parameters.Select(p => new PortDescriptor(p.Id, p.Name, PortDirection.Input, PortKind.Control)).Concat(ports).ToList();

    /// <summary>The editor drawn for a component of this type (the LFO's curve); null for none.</summary>
    public UiElementKind? EditorKind { get; init; }

    /// <summary>The ports a knob can set: the param inputs.</summary>
    public IEnumerable<PortDescriptor> BasicPorts() => Ports.Where(p => p.Kind == PortKind.Control && p.Direction == PortDirection.Input);

    /// <summary>The param <paramref name="id"/>, or null.</summary>
    public ParamDesc? Param(string id) => Params.Find(p => p.Id == id);
}

public static partial class ModuleRegistry
{
    private static readonly PortDescriptor AudioIn = new("in", "In", PortDirection.Input, PortKind.Audio);
    private static readonly PortDescriptor AudioOut = new("out", "Out", PortDirection.Output, PortKind.Audio);
    private static readonly PortDescriptor ControlOut = new("out", "Out", PortDirection.Output, PortKind.Control);

    private static readonly Dictionary<string, ModuleDescriptor> Types = new ModuleDescriptor[]
    {
        new("synth.osc", [new("wave", "Wave", 0, 3, 0), new("detune", "Detune", -24, 24, 0), new("level", "Level", 0, 1, 1)], [AudioOut]),
        new("synth.filter", [new("cutoff", "Cutoff (Hz)", 20, 20000, 2000, ParamScale.Exponential), new("resonance", "Resonance", 0, 1, 0)], [AudioIn, AudioOut]),
        new("synth.env", [new("attack", "Attack (s)", 0.001f, 5, 0.01f, ParamScale.Exponential), new("decay", "Decay (s)", 0.001f, 5, 0.2f, ParamScale.Exponential),
            new("sustain", "Sustain", 0, 1, 1), new("release", "Release (s)", 0.001f, 10, 0.25f, ParamScale.Exponential)], [ControlOut]),
        new("synth.gain", [new("gain", "Gain", 0, 2, 1)], [AudioIn, AudioOut]),
        new("synth.lfo", [new("rate", "Rate (Hz)", 0.01f, 40, 2, ParamScale.Exponential), new("wave", "Wave", 0, 3, 0)], [ControlOut]) { EditorKind = UiElementKind.LfoCurve },
        new("sampler.bank", [new("gain", "Gain", 0, 2, 1), new("slot", "Sample slot", -1, 127, -1)], [AudioOut]),
        new("synth.soundfont", [new("preset", "Preset", 0, 127, 0), new("bank", "Bank", 0, 128, 0), new("gain", "Gain", 0, 2, 1)], [AudioOut]),
        new("fx.gain", [new("gain", "Gain", 0, 4, 1)], [AudioIn, AudioOut]),
        new("fx.filter", [new("cutoff", "Cutoff (Hz)", 20, 20000, 2000, ParamScale.Exponential), new("resonance", "Resonance", 0, 1, 0)], [AudioIn, AudioOut]),
        new("fx.delay", [new("time", "Time (s)", 0.001f, 4, 0.25f, ParamScale.Exponential), new("feedback", "Feedback", 0, 0.98f, 0), new("mix", "Mix", 0, 1, 0.5f)], [AudioIn, AudioOut]),
        new(ModMatrixMath.AmountType, [new("depth", "Depth", -1, 1, 0)], [new("in", "In", PortDirection.Input, PortKind.Control), ControlOut]),
        new("content.item", [], [new("out", "Out", PortDirection.Output, PortKind.Content)]),
        new("control.value", [new("value", "Value", 0, 1, 0)], [ControlOut]),
    }.ToDictionary(d => d.TypeId);

    /// <summary>The descriptor of a built-in component type; null for any other.</summary>
    public static ModuleDescriptor? Find(ModuleInstance component) => Types.GetValueOrDefault(component.ModuleTypeId);

    /// <summary>As <see cref="Find(ModuleInstance)"/>, else, for a <c>user.&lt;id&gt;</c> type, that definition's ports.</summary>
    public static ModuleDescriptor? Find(ModuleInstance component, IEnumerable<ModuleDefinition>? definitions)
    {
        if (Find(component) is { } known) return known;
        var definition = UserDefinition(component, definitions);
        return definition == null ? null : new ModuleDescriptor(component.ModuleTypeId, [], definition.CustomPorts);
    }

    /// <summary>The label a control of the component shows: its name, else its definition's, else its type.</summary>
    public static string ControlLabel(ModuleInstance component, List<ModuleInstance> components, List<Wire> wires, IEnumerable<ModuleDefinition>? definitions)
    {
        if (!string.IsNullOrWhiteSpace(component.Name)) return component.Name;
        return UserDefinition(component, definitions)?.Name is { Length: > 0 } name ? name : component.ModuleTypeId;
    }

    private static ModuleDefinition? UserDefinition(ModuleInstance component, IEnumerable<ModuleDefinition>? definitions) =>
        PresetPackMath.Classify(component.ModuleTypeId, out var id) == PresetPackTargetKind.Device ? definitions?.FirstOrDefault(d => d.Id == id) : null;
}
