using MeltySynth;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>A channel's sound source: one voice per note, mixed into the buffers it is given.</summary>
internal interface IInstrument
{
    /// <summary>Starts note <paramref name="id"/> at a MIDI pitch (fractional allowed), velocity 0..1.</summary>
    void NoteOn(int id, float pitch, float velocity);

    /// <summary>Releases note <paramref name="id"/>.</summary>
    void NoteOff(int id);

    /// <summary>Moves sounding note <paramref name="id"/> to a new (bent) pitch.</summary>
    void Bend(int id, float pitch);

    /// <summary>Adds the next frames of every sounding voice.</summary>
    void Render(Span<float> left, Span<float> right);

    /// <summary>True once no voice sounds.</summary>
    bool Silent { get; }
}

/// <summary>One effect of a channel chain, processing its audio in place.</summary>
internal interface IEffect
{
    /// <summary>Processes the next frames in place.</summary>
    void Process(Span<float> left, Span<float> right);
}

/// <summary>
/// Interprets a channel chain's components as sound. A device's graph is its own components and wires, or,
/// when it holds none, those of the song's definition it was built from (<see cref="ChainDevice.SourceDefinitionId"/>).
/// <para>The instrument is the chain's first <see cref="ChainDeviceKind.Instrument"/> device; what it plays is
/// decided by the first of these component ids it holds:</para>
/// <list type="bullet">
/// <item><c>synth.soundfont</c>: MeltySynth plays the note; params <c>preset</c> (GM program 0..127),
/// <c>bank</c> (0..127 melodic; 128 or more plays the drum kit on MIDI channel 10), <c>gain</c> (linear, default 1).
/// The font is the component's <see cref="ModuleInstance.SoundFontId"/> entry (song or definition list: embedded
/// data, or a built-in key), else the built-in General MIDI font.</item>
/// <item><c>sampler.bank</c>: params <c>gain</c> (default 1) and <c>slot</c>. With no <c>slot</c> (or one below 0)
/// the note's pitch, rounded, names the wave-bank slot, which plays once to its end at its own pitch (the note's
/// length does not cut it). With <c>slot</c> ≥ 0 that slot plays pitched from root note 60 (a semitone per note),
/// held until the note ends and then faded out over 10 ms.</item>
/// <item><c>script.lua</c> with an attached sample (<see cref="ModuleInstance.LuaFile"/>, 16-bit stereo PCM): that sample
/// plays as a <c>sampler.bank</c> slot does (pitched from root note 60), at the value of the graph's "Sample Level"
/// control (default 1). The script itself is not run.</item>
/// <item>otherwise the <c>synth.*</c> graph, run per voice in wire order: <c>synth.osc</c> (params <c>wave</c>
/// 0 sine/1 saw/2 square/3 triangle, <c>detune</c> semitones, <c>level</c> default 1; inputs ignored),
/// <c>synth.filter</c> (2-pole low-pass of the audio summed into it; <c>cutoff</c> Hz default 2000,
/// <c>resonance</c> 0..1), <c>synth.env</c> (ADSR 0..1; <c>attack</c>, <c>decay</c>, <c>release</c> seconds,
/// <c>sustain</c> 0..1), <c>synth.lfo</c> (-1..1 per voice from its note's start; <c>rate</c> Hz, <c>wave</c> as the
/// osc's, or the curve drawn in <see cref="LfoShape"/>), <c>synth.gain</c> (audio summed on port "in" times param
/// <c>gain</c> (default 1) times the product of what is wired to port "gain"). A <see cref="ModMatrixMath"/> routing
/// moves the osc's <c>level</c>, the filter's <c>cutoff</c> or the gain's <c>gain</c> by depth × source of the knob's
/// travel (for an exponential param, of its ratio). The voice's output is the sum of the oscs, filters and gains
/// nothing is wired from; a voice ends when its envelopes have released (with no envelope, 10 ms after its note ends).</item>
/// </list>
/// <para>Every <see cref="ChainDeviceKind.Effect"/> device then processes the channel in chain order, its components
/// in list order, blended with the dry signal by <see cref="ChainDevice.Mix"/>: <c>fx.gain</c> (<c>gain</c> linear),
/// <c>fx.filter</c> (low-pass, <c>cutoff</c> Hz, <c>resonance</c> 0..1), <c>fx.delay</c> (<c>time</c> seconds default
/// 0.25, <c>feedback</c> 0..1, <c>mix</c> 0..1 default 0.5). A component id not listed here is silent inside an
/// instrument and passed through in an effect; each is logged once. Synth and sampler polyphony is the device's
/// MaxVoices (16 when 0): a note past it steals the oldest voice. A note's bend curve moves its pitch every 256 frames
/// (a SoundFont channel bends as a whole, ±2 semitones; a slot played at its own pitch does not bend).</para>
/// </summary>
internal static class ChainSound
{
    static readonly HashSet<string> logged = new();

    /// <summary>The components and wires a device plays.</summary>
    public static (List<ModuleInstance> Components, List<Wire> Wires) GraphOf(ChainDevice device, List<ModuleDefinition>? definitions)
    {
        if (device.Components.Count > 0 || device.SourceDefinitionId is not Guid id) return (device.Components, device.Wires);
        var definition = definitions?.Find(d => d.Id == id);
        return definition == null ? (device.Components, device.Wires) : (definition.Components, definition.Wires);
    }

    /// <summary>Builds the instrument of <paramref name="device"/>; null when it makes no sound.</summary>
    public static IInstrument? Instrument(ChainDevice? device, List<ModuleDefinition>? definitions, GraphServices services, int rate)
    {
        if (device == null) return null;
        var (components, wires) = GraphOf(device, definitions);
        int voices = device.MaxVoices > 0 ? device.MaxVoices : 16;
        if (components.Find(c => c.ModuleTypeId == "synth.soundfont") is { } font)
        {
            var soundFont = services.SoundFonts?.Resolve(font.SoundFontId);
            return soundFont == null ? null : new SoundFontInstrument(soundFont, font, rate);
        }
        if (components.Find(c => c.ModuleTypeId == "sampler.bank") is { } sampler)
            return services.WaveBank == null ? null : new SamplerInstrument(services.WaveBank, sampler, rate, voices);
        if (components.Find(c => c.ModuleTypeId == "script.lua" && c.LuaFile?.Data is { Length: >= 8 }) is { } script)
            return new SamplerInstrument(new AttachedSample(script.LuaFile!), new ModuleInstance { Params =
            {
                ["slot"] = 0, ["gain"] = components.Find(c => c.Name == "Sample Level")?.Params.GetValueOrDefault("value", 1f) ?? 1f,
            } }, rate, voices);
        foreach (var c in components)
            if (SynthPlan.KindOf(c.ModuleTypeId) < 0 && c.ModuleTypeId != ModMatrixMath.AmountType) LogUnknown(c.ModuleTypeId, "instrument");
        var plan = SynthPlan.Compile(components, wires);
        return plan == null ? null : new SynthInstrument(plan, rate, voices);
    }

    /// <summary>Builds the effects of the channel's effect devices, in chain order.</summary>
    public static List<IEffect> Effects(Channel channel, List<ModuleDefinition>? definitions, int rate)
    {
        var effects = new List<IEffect>();
        foreach (var device in channel.Chain)
        {
            if (device.Kind != ChainDeviceKind.Effect) continue;
            var stages = new List<IEffect>();
            foreach (var c in GraphOf(device, definitions).Components)
            {
                switch (c.ModuleTypeId)
                {
                    case "fx.gain": stages.Add(new GainEffect(Param(c, "gain", 1))); break;
                    case "fx.filter": stages.Add(new FilterEffect(Param(c, "cutoff", 2000), Param(c, "resonance", 0), rate)); break;
                    case "fx.delay": stages.Add(new DelayEffect(Param(c, "time", 0.25f), Param(c, "feedback", 0), Param(c, "mix", 0.5f), rate)); break;
                    default: LogUnknown(c.ModuleTypeId, "effect"); break;
                }
            }
            if (stages.Count > 0) effects.Add(new DeviceEffect(stages, Math.Clamp(device.Mix, 0, 1)));
        }
        return effects;
    }

    /// <summary>A param's value, or <paramref name="fallback"/> when the component has none.</summary>
    public static float Param(ModuleInstance c, string id, float fallback) => c.Params.TryGetValue(id, out var v) ? v : fallback;

    static void LogUnknown(string typeId, string role)
    {
        lock (logged)
            if (logged.Add(typeId)) Console.WriteLine($"[render] unknown {role} component \"{typeId}\": " + (role == "effect" ? "passed through" : "silent"));
    }

    /// <summary>Hz of a MIDI pitch.</summary>
    public static double Hz(double pitch) => 440 * Math.Pow(2, (pitch - 69) / 12);
}

/// <summary>RBJ low-pass biquad for one signal.</summary>
internal struct LowPass
{
    float b0, b1, b2, a1, a2, x1, x2, y1, y2;

    public LowPass(float cutoff, float resonance, int rate) => Tune(cutoff, resonance, rate);

    /// <summary>Sets the coefficients, keeping the signal's state.</summary>
    public void Tune(float cutoff, float resonance, int rate)
    {
        double w = 2 * Math.PI * Math.Clamp(cutoff, 20, rate * 0.45) / rate;
        double q = 0.707 + Math.Clamp(resonance, 0, 1) * 9.3;
        double alpha = Math.Sin(w) / (2 * q), cos = Math.Cos(w), a0 = 1 + alpha;
        b1 = (float)((1 - cos) / a0);
        b0 = b2 = b1 / 2;
        a1 = (float)(-2 * cos / a0);
        a2 = (float)((1 - alpha) / a0);
    }

    public float Next(float x)
    {
        float y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
        (x2, x1, y2, y1) = (x1, x, y1, y);
        return y;
    }
}

/// <summary>A synth.* graph in evaluation order: each node's kind, params and wired inputs.</summary>
internal sealed class SynthPlan
{
    public const int Osc = 0, Filter = 1, Env = 2, Gain = 3, Lfo = 4;
    static readonly string?[] MainParams = { "level", "cutoff", null, "gain", null };
    public int[] Kinds = [];
    public ModuleInstance[] Nodes = [];
    public int[][] AudioIn = [], GainIn = [];
    public int[] Outputs = [];
    /// <summary>Per node: its main param (osc level, filter cutoff, gain gain) and wave shape (osc, LFO).</summary>
    public float[] MainValue = [], Wave = [];
    /// <summary>Per node: the main param's range, and the sources (node index, depth) routed to it.</summary>
    public ParamDesc?[] Main = [];
    public (int Source, float Depth)[][] Mods = [];
    /// <summary>Per LFO node: its drawn curve, sorted by phase; empty for the built-in wave.</summary>
    public LfoShape.Point[][] Curves = [];

    public static int KindOf(string typeId) => typeId switch
    {
        "synth.osc" => Osc, "synth.filter" => Filter, "synth.env" => Env, "synth.gain" => Gain, "synth.lfo" => Lfo, _ => -1,
    };

    /// <summary>The main param of node <paramref name="i"/> moved by its routed sources' current values.</summary>
    public float Modulated(int i, float[] values)
    {
        float by = 0;
        foreach (var (source, depth) in Mods[i]) by += depth * values[source];
        if (by == 0 || Main[i] is not { } d) return MainValue[i];
        float moved = d.Scale == ParamScale.Exponential ? MainValue[i] * MathF.Pow(d.Max / d.Min, by) : MainValue[i] + by * (d.Max - d.Min);
        return Math.Clamp(moved, d.Min, d.Max);
    }

    /// <summary>The osc/LFO wave at phase <paramref name="p"/>: 0 sine, 1 saw, 2 square, 3 triangle.</summary>
    public static float Shape(float wave, double p) => wave switch
    {
        1 => (float)(2 * p - 1),
        2 => p < 0.5 ? 1f : -1f,
        3 => (float)(p < 0.5 ? 4 * p - 1 : 3 - 4 * p),
        _ => (float)Math.Sin(2 * Math.PI * p),
    };

    /// <summary>A drawn curve at phase <paramref name="p"/>, straight between its points.</summary>
    public static float Curve(LfoShape.Point[] points, double p)
    {
        int k = Array.FindIndex(points, q => q.X >= p);
        if (k <= 0) return k == 0 ? points[0].Y : points[^1].Y;
        var (a, b) = (points[k - 1], points[k]);
        return a.Y + (b.Y - a.Y) * (float)((p - a.X) / Math.Max(1e-6f, b.X - a.X));
    }

    /// <summary>Orders the known components so every node follows what feeds it; null when none makes sound.</summary>
    public static SynthPlan? Compile(List<ModuleInstance> components, List<Wire> wires)
    {
        var known = components.Where(c => KindOf(c.ModuleTypeId) >= 0).ToList();
        var slots = PresetMath.ComponentSlots(components);
        var routes = ModMatrixMath.Slots(components, wires)
            .Select(r => (From: components.First(c => slots[c.Id] == r.SourceKey).Id, To: r.Destination.Id, r.Depth)).ToList();
        // A routing orders its source before its destination, as a wire would.
        var edges = wires.Concat(routes.Select(r => new Wire { FromModuleId = r.From, ToModuleId = r.To })).ToList();
        var order = new List<ModuleInstance>();
        var placed = new HashSet<Guid>();
        // Kahn's order; nodes left in a cycle are appended as they stand.
        while (order.Count < known.Count)
        {
            var next = known.Find(c => !placed.Contains(c.Id) && edges.TrueForAll(w => w.ToModuleId != c.Id
                || placed.Contains(w.FromModuleId) || !known.Exists(k => k.Id == w.FromModuleId)))
                ?? known.First(c => !placed.Contains(c.Id));
            placed.Add(next.Id);
            order.Add(next);
        }
        if (order.Count == 0) return null;
        int IndexOf(Guid id) => order.FindIndex(c => c.Id == id);
        int[] Inputs(ModuleInstance c, bool gainPort) => wires
            .Where(w => w.ToModuleId == c.Id && (w.ToPortId == "gain") == gainPort).Select(w => IndexOf(w.FromModuleId))
            .Where(i => i >= 0).ToArray();
        var main = order.Select(c => MainParams[KindOf(c.ModuleTypeId)] is { } id ? ModuleRegistry.Find(c)!.Param(id) : null).ToArray();
        return new SynthPlan
        {
            Nodes = order.ToArray(),
            Kinds = order.Select(c => KindOf(c.ModuleTypeId)).ToArray(),
            AudioIn = order.Select(c => Inputs(c, false)).ToArray(),
            GainIn = order.Select(c => Inputs(c, true)).ToArray(),
            Main = main,
            MainValue = order.Select((c, i) => main[i] is { } d ? ChainSound.Param(c, d.Id, d.Default) : 1).ToArray(),
            Wave = order.Select(c => ChainSound.Param(c, "wave", 0)).ToArray(),
            Mods = order.Select(c => routes.Where(r => r.To == c.Id && IndexOf(r.From) >= 0).Select(r => (IndexOf(r.From), r.Depth)).ToArray()).ToArray(),
            Curves = order.Select(c => KindOf(c.ModuleTypeId) == Lfo ? LfoShape.Read(c).OrderBy(p => p.X).ToArray() : []).ToArray(),
            Outputs = Enumerable.Range(0, order.Count).Where(i => KindOf(order[i].ModuleTypeId) is Osc or Filter or Gain
                && !wires.Exists(w => w.FromModuleId == order[i].Id && IndexOf(w.ToModuleId) >= 0)).ToArray(),
        };
    }
}

/// <summary>Voices running a <see cref="SynthPlan"/>.</summary>
internal sealed class SynthInstrument(SynthPlan plan, int rate, int maxVoices) : IInstrument
{
    sealed class Voice
    {
        public int Id;
        public bool Released;
        public int ReleaseCount;
        public float Velocity;
        public double[] Phase = [], Step = [];
        public float[] Env = [], Value = [];
        public int[] Stage = [];
        public LowPass[] Filters = [];
    }

    readonly List<Voice> voices = new();
    readonly bool hasEnv = plan.Kinds.Contains(SynthPlan.Env);

    public bool Silent => voices.Count == 0;

    public void NoteOn(int id, float pitch, float velocity)
    {
        if (voices.Count >= maxVoices) voices.RemoveAt(0);
        int n = plan.Nodes.Length;
        var v = new Voice { Id = id, Velocity = velocity, Phase = new double[n], Step = new double[n], Env = new float[n], Value = new float[n], Stage = new int[n], Filters = new LowPass[n] };
        for (int i = 0; i < n; i++)
        {
            var c = plan.Nodes[i];
            if (plan.Kinds[i] == SynthPlan.Osc) v.Step[i] = ChainSound.Hz(pitch + ChainSound.Param(c, "detune", 0)) / rate;
            if (plan.Kinds[i] == SynthPlan.Lfo) v.Step[i] = ChainSound.Param(c, "rate", 2) / rate;
            if (plan.Kinds[i] == SynthPlan.Filter) v.Filters[i] = new LowPass(ChainSound.Param(c, "cutoff", 2000), ChainSound.Param(c, "resonance", 0), rate);
        }
        voices.Add(v);
    }

    public void NoteOff(int id)
    {
        foreach (var v in voices)
            if (v.Id == id) v.Released = true;
    }

    public void Bend(int id, float pitch)
    {
        foreach (var v in voices)
            if (v.Id == id)
                for (int i = 0; i < v.Step.Length; i++)
                    if (plan.Kinds[i] == SynthPlan.Osc) v.Step[i] = ChainSound.Hz(pitch + ChainSound.Param(plan.Nodes[i], "detune", 0)) / rate;
    }

    public void Render(Span<float> left, Span<float> right)
    {
        for (int vi = voices.Count - 1; vi >= 0; vi--)
        {
            var v = voices[vi];
            bool alive = true;
            for (int f = 0; f < left.Length && alive; f++)
            {
                float output = 0;
                bool envOpen = false;
                for (int i = 0; i < v.Value.Length; i++)
                {
                    var c = plan.Nodes[i];
                    float value;
                    switch (plan.Kinds[i])
                    {
                        case SynthPlan.Osc:
                        case SynthPlan.Lfo:
                            double p = v.Phase[i];
                            var curve = plan.Curves[i];
                            value = curve.Length > 0 ? SynthPlan.Curve(curve, p) : SynthPlan.Shape(plan.Wave[i], p);
                            if (plan.Kinds[i] == SynthPlan.Osc) value *= plan.Modulated(i, v.Value);
                            v.Phase[i] = (p + v.Step[i]) % 1;
                            break;
                        case SynthPlan.Filter:
                            if (plan.Mods[i].Length > 0 && f % 32 == 0)
                                v.Filters[i].Tune(plan.Modulated(i, v.Value), ChainSound.Param(c, "resonance", 0), rate);
                            value = v.Filters[i].Next(Sum(v, plan.AudioIn[i]));
                            break;
                        case SynthPlan.Env:
                            value = v.Env[i] = NextEnv(v, i, c);
                            envOpen |= v.Stage[i] < 4;
                            break;
                        default:
                            value = Sum(v, plan.AudioIn[i]) * plan.Modulated(i, v.Value);
                            foreach (var g in plan.GainIn[i]) value *= v.Value[g];
                            break;
                    }
                    v.Value[i] = value;
                }
                foreach (var o in plan.Outputs) output += v.Value[o];
                float fade = 1;
                if (v.Released && !hasEnv) fade = 1 - v.ReleaseCount++ / (rate * 0.01f);
                output *= v.Velocity * Math.Max(0, fade);
                left[f] += output;
                right[f] += output;
                alive = hasEnv ? envOpen : fade > 0;
            }
            if (!alive) voices.RemoveAt(vi);
        }
    }

    static float Sum(Voice v, int[] inputs)
    {
        float s = 0;
        foreach (var i in inputs) s += v.Value[i];
        return s;
    }

    /// <summary>Stages 0 attack, 1 decay, 2 sustain, 3 release, 4 done.</summary>
    float NextEnv(Voice v, int i, ModuleInstance c)
    {
        float e = v.Env[i], sustain = Math.Clamp(ChainSound.Param(c, "sustain", 1), 0, 1);
        float Per(string id) => 1f / Math.Max(1, ChainSound.Param(c, id, 0.01f) * rate);
        if (v.Released && v.Stage[i] < 3) v.Stage[i] = 3;
        switch (v.Stage[i])
        {
            case 0:
                e += Per("attack");
                if (e >= 1) (e, v.Stage[i]) = (1, 1);
                break;
            case 1:
                e -= (1 - sustain) * Per("decay");
                if (e <= sustain) (e, v.Stage[i]) = (sustain, 2);
                break;
            case 3:
                e -= Math.Max(sustain, 0.05f) * Per("release");
                if (e <= 0) (e, v.Stage[i]) = (0, 4);
                break;
        }
        return e;
    }
}

/// <summary>Plays wave-bank slots (see <see cref="ChainSound"/> for the note-to-slot rule).</summary>
internal sealed class SamplerInstrument(IWaveBankSampleSource bank, ModuleInstance component, int rate, int maxVoices) : IInstrument
{
    sealed record Voice(int Id, short[] Left, short[] Right, double Step, float Gain)
    {
        public double Step { get; set; } = Step;
        public double Position;
        public bool Released;
        public float Fade = 1;
    }

    readonly List<Voice> voices = new();
    readonly int fixedSlot = (int)ChainSound.Param(component, "slot", -1);
    readonly float gain = ChainSound.Param(component, "gain", 1);

    public bool Silent => voices.Count == 0;

    public void NoteOn(int id, float pitch, float velocity)
    {
        int slot = fixedSlot >= 0 ? fixedSlot : (int)MathF.Round(pitch);
        if (!bank.TryGetSample(slot, out var left, out var right, out var sampleRate) || left.Length == 0) return;
        double step = (double)sampleRate / rate * (fixedSlot >= 0 ? Math.Pow(2, (pitch - 60) / 12) : 1);
        if (voices.Count >= maxVoices) voices.RemoveAt(0);
        voices.Add(new Voice(id, left, right, step, gain * velocity / 32768f));
    }

    public void NoteOff(int id)
    {
        if (fixedSlot < 0) return;
        foreach (var v in voices)
            if (v.Id == id) v.Released = true;
    }

    public void Bend(int id, float pitch)
    {
        if (fixedSlot < 0 || !bank.TryGetSample(fixedSlot, out _, out _, out var sampleRate)) return;
        foreach (var v in voices)
            if (v.Id == id) v.Step = (double)sampleRate / rate * Math.Pow(2, (pitch - 60) / 12);
    }

    public void Render(Span<float> left, Span<float> right)
    {
        float fadeStep = 1f / (rate * 0.01f);
        for (int vi = voices.Count - 1; vi >= 0; vi--)
        {
            var v = voices[vi];
            int frames = Math.Min(v.Left.Length, v.Right.Length);
            int f = 0;
            for (; f < left.Length && v.Position < frames - 1 && v.Fade > 0; f++)
            {
                int i = (int)v.Position;
                float t = (float)(v.Position - i), g = v.Gain * v.Fade;
                left[f] += (v.Left[i] + (v.Left[i + 1] - v.Left[i]) * t) * g;
                right[f] += (v.Right[i] + (v.Right[i + 1] - v.Right[i]) * t) * g;
                v.Position += v.Step;
                if (v.Released) v.Fade -= fadeStep;
            }
            if (f < left.Length) voices.RemoveAt(vi);
        }
    }
}

/// <summary>A script component's attached sample as a bank whose every slot is that sample.</summary>
internal sealed class AttachedSample : IWaveBankSampleSource
{
    readonly short[] left, right;
    readonly int rate;

    public AttachedSample(LuaComponentFile file)
    {
        (left, right) = Pcm.Split(file.Data!, file.Data!.Length / 4);
        rate = file.SampleRate;
    }

    public bool TryGetSample(int slot, out short[] left, out short[] right, out int rate)
    {
        (left, right, rate) = (this.left, this.right, this.rate);
        return true;
    }
}

/// <summary>A SoundFont preset played by MeltySynth on one MIDI channel.</summary>
internal sealed class SoundFontInstrument : IInstrument
{
    readonly Synthesizer synth;
    readonly int channel;
    readonly float gain;
    readonly Dictionary<int, int> keys = new();
    float[] scratchL = new float[256], scratchR = new float[256];

    public SoundFontInstrument(SoundFont font, ModuleInstance component, int rate)
    {
        synth = new Synthesizer(font, new SynthesizerSettings(rate) { EnableReverbAndChorus = false });
        int bank = (int)ChainSound.Param(component, "bank", 0);
        channel = bank >= 128 ? 9 : 0;
        gain = ChainSound.Param(component, "gain", 1);
        if (channel == 0) synth.ProcessMidiMessage(0, 0xB0, 0, Math.Clamp(bank, 0, 127));
        synth.ProcessMidiMessage(channel, 0xC0, Math.Clamp((int)ChainSound.Param(component, "preset", 0), 0, 127), 0);
    }

    public bool Silent => synth.ActiveVoiceCount == 0;

    public void NoteOn(int id, float pitch, float velocity)
    {
        int key = Math.Clamp((int)MathF.Round(pitch), 0, 127);
        keys[id] = key;
        synth.NoteOn(channel, key, Math.Clamp((int)(velocity * 127), 1, 127));
    }

    public void NoteOff(int id)
    {
        if (keys.Remove(id, out var key)) synth.NoteOff(channel, key);
    }

    public void Bend(int id, float pitch)
    {
        if (!keys.TryGetValue(id, out var key)) return;
        int value = Math.Clamp((int)Math.Round(8192 + (pitch - key) / 2 * 8192), 0, 16383);
        synth.ProcessMidiMessage(channel, 0xE0, value & 0x7F, value >> 7);
    }

    public void Render(Span<float> left, Span<float> right)
    {
        if (scratchL.Length < left.Length) (scratchL, scratchR) = (new float[left.Length], new float[left.Length]);
        var l = scratchL.AsSpan(0, left.Length);
        var r = scratchR.AsSpan(0, left.Length);
        synth.Render(l, r);
        for (int i = 0; i < left.Length; i++)
        {
            left[i] += l[i] * gain;
            right[i] += r[i] * gain;
        }
    }
}

/// <summary>One effect device: its stages in order, blended with the dry signal.</summary>
internal sealed class DeviceEffect(List<IEffect> stages, float mix) : IEffect
{
    float[] dryL = [], dryR = [];

    public void Process(Span<float> left, Span<float> right)
    {
        if (dryL.Length < left.Length) (dryL, dryR) = (new float[left.Length], new float[left.Length]);
        left.CopyTo(dryL);
        right.CopyTo(dryR);
        foreach (var stage in stages) stage.Process(left, right);
        for (int i = 0; i < left.Length; i++)
        {
            left[i] = dryL[i] + (left[i] - dryL[i]) * mix;
            right[i] = dryR[i] + (right[i] - dryR[i]) * mix;
        }
    }
}

/// <summary>fx.gain: a linear gain.</summary>
internal sealed class GainEffect(float gain) : IEffect
{
    public void Process(Span<float> left, Span<float> right)
    {
        for (int i = 0; i < left.Length; i++) (left[i], right[i]) = (left[i] * gain, right[i] * gain);
    }
}

/// <summary>fx.filter: a low-pass per side.</summary>
internal sealed class FilterEffect(float cutoff, float resonance, int rate) : IEffect
{
    LowPass l = new(cutoff, resonance, rate), r = new(cutoff, resonance, rate);

    public void Process(Span<float> left, Span<float> right)
    {
        for (int i = 0; i < left.Length; i++) (left[i], right[i]) = (l.Next(left[i]), r.Next(right[i]));
    }
}

/// <summary>fx.delay: a feedback delay per side, mixed with the dry signal.</summary>
internal sealed class DelayEffect(float time, float feedback, float mix, int rate) : IEffect
{
    readonly float[] bufL = new float[Math.Max(1, (int)(Math.Clamp(time, 0.001f, 4f) * rate))], bufR = new float[Math.Max(1, (int)(Math.Clamp(time, 0.001f, 4f) * rate))];
    readonly float fb = Math.Clamp(feedback, 0, 0.98f), wet = Math.Clamp(mix, 0, 1);
    int at;

    public void Process(Span<float> left, Span<float> right)
    {
        for (int i = 0; i < left.Length; i++)
        {
            float dl = bufL[at], dr = bufR[at];
            bufL[at] = left[i] + dl * fb;
            bufR[at] = right[i] + dr * fb;
            at = (at + 1) % bufL.Length;
            left[i] += (dl - left[i]) * wet;
            right[i] += (dr - right[i]) * wet;
        }
    }
}
