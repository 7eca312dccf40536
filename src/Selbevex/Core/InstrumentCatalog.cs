namespace Selbevex.Core;

/// <summary>
/// The factory instruments and effects, defined in code from the components the audio engine plays:
/// <c>synth.*</c> voices, the <c>sampler.bank</c> player, the Sample Player that holds its own copy of a sample
/// (<see cref="BifrostModule"/>) and the <c>fx.gain</c>, <c>fx.filter</c> and
/// <c>fx.delay</c> effects. Ids have the factory form
/// <c>tttttttt-tttt-4000-8000-0000000000rr</c>: the first two groups name the instrument across
/// releases, the last its revision.
/// </summary>
public static class InstrumentCatalog
{
    /// <summary>The 4-tap echo's definition id, "N" form.</summary>
    public const string FourTapEchoIdN = "f0c70000000640008000000000000001";

    /// <summary>One catalogue instrument or effect.</summary>
    public sealed class Entry
    {
        private readonly Guid id;
        private readonly (string Name, string Type, (string Param, float Value)[] Params)[] components;
        private readonly (int From, int To, string Port)[] wires;
        private readonly (string Name, (string Slot, string Param, float Value)[] Values)[] presets;
        private readonly PatternEditorKind? editor;

        internal Entry(Guid id, string name, string category, bool isEffect, PatternEditorKind? editor,
            (string, string, (string, float)[])[] components, (int, int, string)[] wires, (string, (string, string, float)[])[] presets)
        {
            this.id = id;
            Name = name;
            Category = category;
            IsEffect = isEffect;
            this.editor = editor;
            this.components = components;
            this.wires = wires;
            this.presets = presets;
            BuildUi = Panel;
            BuildPresets = Presets;
        }

        /// <summary>Name in the library.</summary>
        public string Name { get; }

        /// <summary>Canonical category.</summary>
        public string Category { get; }

        /// <summary>True for an effect (audio arrives on its In port).</summary>
        public bool IsEffect { get; }

        /// <summary>Builds its factory panel.</summary>
        public Func<ModuleUiLayout>? BuildUi { get; }

        /// <summary>Builds its factory presets.</summary>
        public Func<IEnumerable<Preset>>? BuildPresets { get; }

        internal string TargetTypeId => "user." + id.ToString("N");

        /// <summary>A new copy of its definition (same ids every time).</summary>
        public ModuleDefinition BuildDefinition()
        {
            var built = components.Select((c, i) => new ModuleInstance
            {
                Id = Derive(id, i), Name = c.Name, ModuleTypeId = c.Type, Params = c.Params.ToDictionary(p => p.Param, p => p.Value),
            }).ToList();
            var definition = new ModuleDefinition
            {
                Id = id, Name = Name, Category = Category, MaxVoices = IsEffect ? 1 : 8, PatternEditor = editor, Components = built,
                Description = "Factory " + (IsEffect ? "effect" : "instrument") + ".",
                Wires = wires.Select(w => new Wire { FromModuleId = built[w.From].Id, ToModuleId = built[w.To].Id, ToPortId = w.Port }).ToList(),
            };
            if (IsEffect) definition.CustomPorts.Add(new PortDescriptor("in", "In", PortDirection.Input, PortKind.Audio));
            return definition;
        }

        private IEnumerable<Preset> Presets() => presets.Select((p, i) => new Preset
        {
            Id = Derive(id, 0x40 + i), Name = p.Name, TargetTypeId = TargetTypeId,
            Values = p.Values.GroupBy(v => v.Slot).ToDictionary(g => g.Key, g => g.ToDictionary(v => v.Param, v => v.Value)),
        });

        private ModuleUiLayout Panel()
        {
            var layout = new ModuleUiLayout { Id = Derive(id, 0x7f), Name = Name, TargetTypeId = TargetTypeId, Revision = 1 };
            layout.Elements.Add(new UiElementSpec { Kind = UiElementKind.Label, Label = Name, X = 8, Y = 8, Width = 200, Height = 20 });
            int n = 0;
            foreach (var (slot, component) in components.Select(c => c.Name).Zip(components))
                // A component without params (the Sample Player's) gets its picker button.
                foreach (var (param, _) in component.Params.DefaultIfEmpty(("", 0f)))
                {
                    layout.Elements.Add(new UiElementSpec
                    {
                        Kind = UiElementKind.Knob, ComponentSlot = slot, ParamId = param, Label = param,
                        X = 8 + n % 6 * 76, Y = 36 + n / 6 * 92, Width = param.Length > 0 ? 64 : 140, Height = 80,
                    });
                    n++;
                }
            layout.Width = Math.Max(240, 16 + Math.Min(n, 6) * 76);
            layout.Height = 44 + (n + 5) / 6 * 92;
            return layout;
        }
    }

    /// <summary>Every factory entry.</summary>
    public static IEnumerable<Entry> All { get; } = new[]
    {
        Synth("f0c70000-0001-4000-8000-000000000001", "Saw Lead", 1, 3200, 0.01f, 0.6f,
            ("Bright", [("Filter", "cutoff", 6000f), ("Filter", "resonance", 0.2f)]), ("Soft", [("Filter", "cutoff", 1200f), ("Envelope", "attack", 0.08f)])),
        Synth("f0c70000-0002-4000-8000-000000000001", "Square Bass", 2, 900, 0.002f, 0.8f,
            ("Round", [("Oscillator", "wave", 3f), ("Filter", "cutoff", 600f)]), ("Growl", [("Filter", "resonance", 0.7f), ("Filter", "cutoff", 1500f)])),
        new Entry(new Guid("f0c70000-0003-4000-8000-000000000001"), "Sample Player", "Sampler", false, PatternEditorKind.Sampler,
            [("Sample Player", "sampler.bank", [("gain", 1f)])], [],
            [("Full", [("Sample Player", "gain", 1f)]), ("Quiet", [("Sample Player", "gain", 0.5f)])]),
        new Entry(BifrostModule.DefinitionId, "Sample Player (own copy)", "Sampler", false, null,
            [("Sample Level", "control.value", [("value", 0f)]), (BifrostModule.SamplePlayerSlot, "script.lua", [])], [], []),
        new Entry(new Guid("f0c70000-0004-4000-8000-000000000001"), "Gain", "Effect", true, null,
            [("Gain", "fx.gain", [("gain", 1f)])], [],
            [("Unity", [("Gain", "gain", 1f)]), ("Boost", [("Gain", "gain", 2f)])]),
        new Entry(new Guid("f0c70000-0005-4000-8000-000000000001"), "Filter", "Effect", true, null,
            [("Filter", "fx.filter", [("cutoff", 1200f), ("resonance", 0.2f)])], [],
            [("Muffled", [("Filter", "cutoff", 500f)]), ("Resonant", [("Filter", "cutoff", 2000f), ("Filter", "resonance", 0.8f)])]),
        new Entry(new Guid(FourTapEchoIdN), "4-Tap Echo", "Effect", true, null,
            Enumerable.Range(1, 4).Select(k => ("Tap " + k, "fx.delay", new[] { ("time", 0.125f * k), ("feedback", 0.15f), ("mix", 0.3f / k) })).ToArray(), [],
            [("Slapback", [("Tap 1", "time", 0.08f), ("Tap 2", "mix", 0f), ("Tap 3", "mix", 0f), ("Tap 4", "mix", 0f)]),
             ("Long tail", [("Tap 1", "feedback", 0.5f), ("Tap 4", "time", 1f)])]),
    };

    private static Entry Synth(string id, string name, float wave, float cutoff, float attack, float sustain,
        params (string, (string, string, float)[])[] presets) =>
        new(new Guid(id), name, "Synth", false, null,
            [
                ("Oscillator", "synth.osc", [("wave", wave), ("detune", 0f), ("level", 0.8f)]),
                ("Filter", "synth.filter", [("cutoff", cutoff), ("resonance", 0.3f)]),
                ("Envelope", "synth.env", [("attack", attack), ("decay", 0.2f), ("sustain", sustain), ("release", 0.25f)]),
                ("Amp", "synth.gain", [("gain", 0.7f)]),
            ],
            [(0, 1, "in"), (1, 3, "in"), (2, 3, "gain")], presets);

    /// <summary>Records a factory definition's id under its instrument key (see the class remarks).</summary>
    public static void AddFactoryId(Dictionary<string, List<Guid>> ids, ModuleDefinition definition)
    {
        var key = FactoryKey(definition.Id) ?? definition.Id.ToString();
        if (!ids.TryGetValue(key, out var list)) ids[key] = list = new List<Guid>();
        if (!list.Contains(definition.Id)) list.Add(definition.Id);
    }

    /// <summary>True for an older revision of a factory instrument that this release spells with other ids.</summary>
    public static bool IsSupersededFactoryEntry(ModuleDefinition definition, IReadOnlyDictionary<string, List<Guid>> factoryIds) =>
        FactoryKey(definition.Id) is { } key && factoryIds.TryGetValue(key, out var ids) && !ids.Contains(definition.Id);

    /// <summary>The factory definition with this id, or null.</summary>
    internal static ModuleDefinition? FactoryDefinition(Guid id) =>
        All.Select(e => e.BuildDefinition()).FirstOrDefault(d => d.Id == id);

    private static string? FactoryKey(Guid id)
    {
        var text = id.ToString("D");
        return text[14..34] == "4000-8000-0000000000" ? text[..13] : null;
    }

    /// <summary>A stable id for the n-th part (component, preset, panel) of a definition.</summary>
    internal static Guid Derive(Guid id, int n)
    {
        var bytes = id.ToByteArray();
        bytes[14] = (byte)(0x80 | n);
        return new Guid(bytes);
    }
}

/// <summary>The shipped trigger-FX presets: one per clip-quarter effect, with its default amount.</summary>
public static class TfxPresetCatalog
{
    /// <summary>The type trigger-FX presets are kept under.</summary>
    public const string TargetTypeId = "trigger.fx";

    /// <summary>Every shipped preset (same ids every run).</summary>
    public static IEnumerable<Preset> All => new (string Name, int Effect, float Param)[] { ("Stutter", 1, 4f), ("Reverse", 2, 1f), ("Tape stop", 3, 0.5f) }
        .Select((p, i) => new Preset
        {
            Id = InstrumentCatalog.Derive(new Guid("f0c7ff00-0001-4000-8000-000000000001"), i), Name = p.Name, TargetTypeId = TargetTypeId,
            Values = { ["trigger"] = new() { ["effect"] = p.Effect, ["param"] = p.Param } },
        });
}

/// <summary>The modules this build authors in code (the factory catalogue): their panels and images.</summary>
public static class StoreModuleSources
{
    /// <summary>One code-authored module.</summary>
    public sealed class Source(string name, string targetTypeId, Func<ModuleUiLayout> buildUi)
    {
        /// <summary>Its name.</summary>
        public string Name { get; } = name;

        /// <summary>Its panel's target type.</summary>
        public string TargetTypeId { get; } = targetTypeId;

        /// <summary>Images its panel shows, by asset id.</summary>
        public Dictionary<Guid, (string Name, byte[] Bytes)> Images { get; } = new();

        /// <summary>Builds its panel.</summary>
        public ModuleUiLayout BuildUi() => buildUi();
    }

    /// <summary>Every code-authored module with a panel.</summary>
    public static IReadOnlyList<Source> All { get; } = InstrumentCatalog.All.Where(e => e.BuildUi is not null)
        .Select(e => new Source(e.Name, e.TargetTypeId, e.BuildUi!)).ToList();

    /// <summary>The code-authored panel for a target, or null.</summary>
    public static ModuleUiLayout? PanelFallback(string targetTypeId) =>
        All.FirstOrDefault(s => string.Equals(s.TargetTypeId, targetTypeId, StringComparison.Ordinal))?.BuildUi();

    /// <summary>A code-authored image by asset id; (null, null) when none has it.</summary>
    public static (string? Name, byte[]? Bytes) Image(Guid id)
    {
        foreach (var source in All)
            if (source.Images.TryGetValue(id, out var image)) return image;
        return (null, null);
    }
}
