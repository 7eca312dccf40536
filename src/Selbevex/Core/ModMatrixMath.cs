namespace Selbevex.Core;

/// <summary>
/// The modulation matrix of a device graph. A source (an <c>synth.env</c> or <c>synth.lfo</c> component) reaches a
/// control through an amount component (<c>mod.amount</c>, param <c>depth</c> -1..1): wires source → amount port "in"
/// and amount → control port "mod". A nested routing keeps the amount in the outer device, wired to a control of a
/// device inside it.
/// </summary>
public static class ModMatrixMath
{
    /// <summary>The amount component's type.</summary>
    public const string AmountType = "mod.amount";

    private static readonly string[] SourceTypes = { "synth.env", "synth.lfo" };

    /// <summary>A modulation source in a device.</summary>
    public class Source
    {
        /// <summary>Its component slot.</summary>
        public string Key { get; init; } = "";

        /// <summary>Name shown on its card.</summary>
        public string Label { get; init; } = "";

        /// <summary>Its component.</summary>
        public Guid? ComponentId { get; init; }
    }

    /// <summary>One routing: source → destination through an amount component.</summary>
    public class Slot
    {
        /// <summary>The amount component.</summary>
        public ModuleInstance Amount { get; set; }

        /// <summary>The source's slot.</summary>
        public string SourceKey { get; set; } = "";

        /// <summary>The source's name.</summary>
        public string SourceLabel { get; set; } = "";

        /// <summary>The modulated control.</summary>
        public ModuleInstance Destination { get; set; }

        /// <summary>The device holding the destination; null for the root device.</summary>
        public ChainDevice? Owner { get; set; }

        /// <summary>The amount's "depth" param.</summary>
        public float Depth => Amount != null && Amount.Params.TryGetValue("depth", out var d) ? d : 0f;
    }

    /// <summary>The device's modulation sources, in component order.</summary>
    public static List<Source> Sources(List<ModuleInstance> components)
    {
        var slots = PresetMath.ComponentSlots(components);
        return components.Where(c => SourceTypes.Contains(c.ModuleTypeId))
            .Select(c => new Source { Key = slots[c.Id], Label = Label(c), ComponentId = c.Id }).ToList();
    }

    /// <summary>The sources that can be added to a device.</summary>
    public static IEnumerable<(string label, string type)> AddableSources(ChainDevice device) => new[] { ("LFO", "synth.lfo") };

    /// <summary>Adds a source of <paramref name="type"/> with its default params; null for an unknown type.</summary>
    public static object? AddSource(ChainDevice draft, string type)
    {
        if (ModuleRegistry.Find(new ModuleInstance { ModuleTypeId = type }) is not { } descriptor) return null;
        var source = new ModuleInstance { Name = type == "synth.lfo" ? "LFO" : "Envelope", ModuleTypeId = type };
        foreach (var p in descriptor.Params) source.Params[p.Id] = p.Default;
        draft.Components.Add(source);
        return source;
    }

    /// <summary>Routes <paramref name="source"/> to <paramref name="control"/> at <paramref name="depth"/>, adding the
    /// amount and its wires to the lists; null when the control has no param to move.</summary>
    public static ModuleInstance? Attach(List<ModuleInstance> components, List<Wire> wires, Source source, ModuleInstance control,
        IEnumerable<ModuleDefinition>? definitions, float depth)
    {
        if (source.ComponentId is not Guid from || !Drives(control, definitions)) return null;
        var amount = new ModuleInstance { Name = source.Label + " > " + Label(control), ModuleTypeId = AmountType, Params = { ["depth"] = depth } };
        components.Add(amount);
        wires.Add(new Wire { FromModuleId = from, ToModuleId = amount.Id, ToPortId = "in" });
        wires.Add(new Wire { FromModuleId = amount.Id, ToModuleId = control.Id, ToPortId = "mod" });
        return amount;
    }

    /// <summary>Routes a source of the outermost level to a control of the innermost; null when it cannot.</summary>
    public static object? AttachNested(List<DeviceGraphLevel> levels, Source source, ModuleInstance control,
        IEnumerable<ModuleDefinition>? definitions, float depth)
    {
        if (levels.Count < 2 || !levels[^1].Components.Exists(c => c.Id == control.Id)) return null;
        return Attach(levels[0].Components, levels[0].Wires, source, control, definitions, depth);
    }

    /// <summary>Removes an amount and its wires from every level.</summary>
    public static void DetachNested(List<DeviceGraphLevel> levels, Guid amountId)
    {
        foreach (var level in levels)
        {
            level.Components.RemoveAll(c => c.Id == amountId);
            level.Wires.RemoveAll(w => w.FromModuleId == amountId || w.ToModuleId == amountId);
        }
    }

    /// <summary>The routings whose source and destination are both in this graph.</summary>
    public static List<Slot> Slots(List<ModuleInstance> components, List<Wire> wires) => Rows(components, wires, components, null).ToList();

    /// <summary>The routings from the path's outermost device to controls of its innermost.</summary>
    public static IEnumerable<Slot> NestedSlots(List<ChainDevice> path) =>
        path.Count < 2 ? Enumerable.Empty<Slot>() : Rows(path[0].Components, path[0].Wires, path[^1].Components, path[^1]);

    /// <summary>The routing from a source to a control, or null.</summary>
    public static Slot? Find(List<ModuleInstance> components, List<Wire> wires, string sourceKey, Guid controlId) =>
        Slots(components, wires).Find(s => s.SourceKey == sourceKey && s.Destination.Id == controlId);

    private static IEnumerable<Slot> Rows(List<ModuleInstance> components, List<Wire> wires, List<ModuleInstance> targets, ChainDevice? owner)
    {
        var slots = PresetMath.ComponentSlots(components);
        foreach (var amount in components.Where(c => c.ModuleTypeId == AmountType))
        {
            var source = components.Find(c => wires.Exists(w => w.FromModuleId == c.Id && w.ToModuleId == amount.Id));
            var target = targets.Find(c => wires.Exists(w => w.FromModuleId == amount.Id && w.ToModuleId == c.Id));
            if (source != null && target != null)
                yield return new Slot { Amount = amount, SourceKey = slots[source.Id], SourceLabel = Label(source), Destination = target, Owner = owner };
        }
    }

    private static bool Drives(ModuleInstance control, IEnumerable<ModuleDefinition>? definitions) =>
        ModuleRegistry.Find(control, definitions)?.Params.Count > 0 && control.ModuleTypeId != AmountType;

    private static string Label(ModuleInstance c) => string.IsNullOrWhiteSpace(c.Name) ? c.ModuleTypeId : c.Name;
}

/// <summary>Panel-layout helpers.</summary>
public static class ModuleUiMath
{
    /// <summary>The device's component in <paramref name="componentSlot"/>; null if none.</summary>
    public static ModuleInstance? ResolveComponent(ChainDevice? device, string componentSlot)
    {
        if (device == null) return null;
        foreach (var (id, slot) in PresetMath.ComponentSlots(device.Components))
            if (slot == componentSlot) return device.Components.Find(c => c.Id == id);
        return null;
    }
}

/// <summary>Graph wiring helpers.</summary>
public static class StackMath
{
    /// <summary>True when a wire arrives at the component's port.</summary>
    public static bool PortIsWired(Guid componentId, string portId, List<Wire> wires) =>
        wires.Exists(w => w.ToModuleId == componentId && w.ToPortId == portId);

    /// <summary>True for a plain control component (a value the graph reads).</summary>
    public static bool IsControlType(string moduleTypeId) => moduleTypeId.StartsWith("control.", StringComparison.Ordinal);
}

/// <summary>A knob's value ↔ a wave-bank slot.</summary>
public static class SampleSlotMath
{
    /// <summary>The slots a component's "slot" knob spans (-1 = the note names the slot); null when it picks none.</summary>
    public static (float, float)? SlotSpan(ModuleInstance component, List<ModuleInstance> components, List<Wire> wires) =>
        component.ModuleTypeId == "sampler.bank" ? (-1f, 127f) : null;

    /// <summary>The slot a knob value names; null for none (below slot 0).</summary>
    public static int? SlotForValue(float value, float min, float max, float slotMin, float slotMax)
    {
        int slot = (int)MathF.Round(slotMin + (value - min) / Math.Max(1e-6f, max - min) * (slotMax - slotMin));
        return slot < 0 ? null : slot;
    }

    /// <summary>The knob value that names <paramref name="slot"/>.</summary>
    public static float ValueForSlot(int slot, float min, float max, float slotMin, float slotMax) =>
        min + (slot - slotMin) / Math.Max(1e-6f, slotMax - slotMin) * (max - min);
}

/// <summary>A drawn LFO curve, kept in the LFO's params as <c>shape.n</c>, <c>shape.x{i}</c>, <c>shape.y{i}</c>.</summary>
public static class LfoShape
{
    /// <summary>One curve point: X phase 0..1, Y value -1..1.</summary>
    public record struct Point(float X, float Y);

    /// <summary>The curve; empty when the built-in waveform plays.</summary>
    public static List<Point> Read(ModuleInstance lfo)
    {
        int n = lfo.Params.TryGetValue("shape.n", out var count) ? (int)count : 0;
        return Enumerable.Range(0, n).Select(i => new Point(lfo.Params.GetValueOrDefault("shape.x" + i), lfo.Params.GetValueOrDefault("shape.y" + i))).ToList();
    }

    /// <summary>Stores the curve; null clears it.</summary>
    public static void Write(ModuleInstance lfo, List<Point>? points)
    {
        foreach (var key in lfo.Params.Keys.Where(k => k.StartsWith("shape.", StringComparison.Ordinal)).ToList()) lfo.Params.Remove(key);
        if (points == null) return;
        lfo.Params["shape.n"] = points.Count;
        for (int i = 0; i < points.Count; i++) (lfo.Params["shape.x" + i], lfo.Params["shape.y" + i]) = (points[i].X, points[i].Y);
    }
}

/// <summary>The bands of a container device: its <c>korben.band</c> components, whose chains hold the lanes.</summary>
public static class ModuleChain
{
    /// <summary>The device's bands; empty for a plain device.</summary>
    public static List<ModuleInstance> In(ChainDevice device) => device.Components.FindAll(c => c.ModuleTypeId == KorbenModule.BandType);
}

/// <summary>The multi-band container: effect lanes per band.</summary>
public static class KorbenModule
{
    /// <summary>A band component's type.</summary>
    public const string BandType = "korben.band";

    /// <summary>Builds a lane from <paramref name="definition"/> at the end of band <paramref name="band"/>; null when there is no such band.</summary>
    public static object? InsertIntoBand(ChainDevice draft, int band, ModuleDefinition definition)
    {
        var bands = ModuleChain.In(draft);
        if (band < 0 || band >= bands.Count) return null;
        var lane = new ChainDevice { Name = definition.Name, Kind = ChainDeviceKind.Effect, SourceDefinitionId = definition.Id };
        ModuleMaterializer.Materialize(lane, definition);
        bands[band].Chain.Add(lane);
        return lane;
    }

    /// <summary>Removes a lane from whichever band holds it.</summary>
    public static bool RemoveFromBand(ChainDevice draft, Guid laneId) =>
        ModuleChain.In(draft).Any(b => b.Chain.RemoveAll(d => d.Id == laneId) > 0);
}

/// <summary>The effects a band can take.</summary>
public static class StockEffects
{
    /// <summary>Each effect's name and blueprint.</summary>
    public static IEnumerable<(string effect, Func<ModuleDefinition> blueprint, object? extra)> All =>
        new (string Name, string Type)[] { ("Gain", "fx.gain"), ("Filter", "fx.filter"), ("Delay", "fx.delay") }.Select(e => (e.Name, (Func<ModuleDefinition>)(() =>
        {
            var c = new ModuleInstance { Name = e.Name, ModuleTypeId = e.Type };
            foreach (var p in ModuleRegistry.Find(c)!.Params) c.Params[p.Id] = p.Default;
            return new ModuleDefinition { Name = e.Name, Category = "Effect", Components = { c } };
        }), (object?)null));
}

/// <summary>The Sample Player: a script component that holds a copy of its sample.</summary>
public static class BifrostModule
{
    /// <summary>The Sample Player definition's id.</summary>
    public static Guid DefinitionId { get; } = new("f0c70000-0009-4000-8000-000000000001");

    /// <summary>The slot of its player component.</summary>
    public static string SamplePlayerSlot => "Sample Player";

    private const int MaxSeconds = 20;

    /// <summary>A WAV copy of the sample, cut to <see cref="MaxSeconds"/>.</summary>
    public static LuaComponentFile SampleFile(string name, short[] left, short[] right, int rate, out bool truncated, out double seconds)
    {
        int frames = Math.Min(left.Length, rate * MaxSeconds);
        truncated = frames < left.Length;
        seconds = (double)frames / rate;
        var pcm = new byte[frames * 4];
        for (int i = 0; i < frames; i++)
        {
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4), left[i]);
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4 + 2), i < right.Length ? right[i] : left[i]);
        }
        return new LuaComponentFile { Name = Path.GetFileNameWithoutExtension(name) + ".pcm", Data = pcm, SampleRate = rate };
    }

    /// <summary>Adds the player component when the draft lacks it.</summary>
    public static bool EnsureSamplePlayer(ChainDevice draft)
    {
        if (ModuleUiMath.ResolveComponent(draft, SamplePlayerSlot) == null)
            draft.Components.Add(new ModuleInstance { Name = SamplePlayerSlot, ModuleTypeId = "script.lua", LuaSource = "" });
        return true;
    }
}

/// <summary>Content format names.</summary>
public static class ContentFormats
{
    private static readonly string[] Known = { "wav", "ogg", "mp3", "flac", "png", "jpg", "json", "sf2", "mid" };

    /// <summary>The lower-case name without a dot; "" for an unknown one.</summary>
    public static string Normalise(string format)
    {
        var f = (format ?? "").Trim().TrimStart('.').ToLowerInvariant();
        return Known.Contains(f) ? f : "";
    }
}
