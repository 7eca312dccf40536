using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Core.Editing;

namespace RalriTor;

/// <summary>
/// Builds a panel layout's elements into a host element: knobs bound to params, labels (a click folds the controls of
/// their component), images (and the layout's background), the mod-source rail, sample and content pickers, and the lanes of a band
/// container. Values follow the song live; a knob's right-click menu resets it or opens its LFO shapes or table designer.
/// </summary>
public class ModuleUiSurface
{
    /// <summary>One bound control: its param's range, read/write/commit and formatting.</summary>
    public class ControlBinding(ModuleInstance component, ParamDesc desc, Func<float> read, Action<float> write, Action commit)
    {
        /// <summary>The param's range.</summary>
        public ParamDesc Desc { get; } = desc;

        /// <summary>The component it sets.</summary>
        public ModuleInstance Component { get; } = component;

        /// <summary>How the range is swept.</summary>
        public ParamScale Scale => Desc.Scale;

        /// <summary>Ends a gesture (one undo step); null for none.</summary>
        public Action Commit { get; } = commit;

        /// <summary>The value now.</summary>
        public float Read() => read();

        /// <summary>Sets the value.</summary>
        public void Write(float value) => write(value);

        /// <summary>The value as shown.</summary>
        public string Format(float value) => value.ToString(Math.Abs(value) >= 100 ? "0" : "0.###", System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>The knob position 0..1 of a value.</summary>
        internal float ToUnit(float value) => Math.Clamp(Scale == ParamScale.Exponential && Desc.Min > 0
            ? MathF.Log(Math.Max(value, Desc.Min) / Desc.Min) / MathF.Log(Desc.Max / Desc.Min)
            : (value - Desc.Min) / Math.Max(1e-6f, Desc.Max - Desc.Min), 0f, 1f);

        /// <summary>The value of a knob position.</summary>
        internal float FromUnit(float t) => Scale == ParamScale.Exponential && Desc.Min > 0
            ? Desc.Min * MathF.Pow(Desc.Max / Desc.Min, t) : Desc.Min + t * (Desc.Max - Desc.Min);
    }

    /// <summary>A built control and its spec.</summary>
    public class BoundControl
    {
        /// <summary>The control's rectangle on screen.</summary>
        public Rectangle ScreenBounds => Element.Bounds;

        /// <summary>The lane the control belongs to; null for the panel's own device.</summary>
        public ChainDevice Owner { get; init; }

        /// <summary>Its spec.</summary>
        public UiElementSpec Spec { get; init; }

        /// <summary>The knob.</summary>
        public Element Element { get; init; }

        internal ControlBinding Binding;
        internal TextElement ValueText;
        internal SliderElement DepthStrip;
    }

    private readonly Element host;
    private readonly ModuleUiLayout layout;
    private readonly bool live;
    private readonly List<BoundControl> controls = new();
    private readonly List<Element> editors = new();
    private readonly List<(Element Button, Func<string> Label)> pickers = new();
    private HashSet<string> hidden = new(StringComparer.Ordinal);
    private Element root;

    /// <summary>A surface for <paramref name="layout"/>, built into <paramref name="host"/> by <see cref="Build"/>; a live one follows the song.</summary>
    public ModuleUiSurface(Element host, ModuleUiLayout layout, bool live)
    {
        this.host = host;
        this.layout = layout;
        this.live = live;
    }

    /// <summary>Makes the binding of a spec of the panel's device.</summary>
    public Func<UiElementSpec, ControlBinding> Binder { get; set; }
    /// <summary>The panel's device.</summary>
    public Func<ChainDevice> DeviceProvider { get; set; }
    /// <summary>The definitions types are looked up in.</summary>
    public Func<List<ModuleDefinition>> Definitions { get; set; }
    /// <summary>Makes the binding of a spec of a lane.</summary>
    public Func<ChainDevice, UiElementSpec, ControlBinding> ItemBinder { get; set; }
    /// <summary>The decoded wave bank.</summary>
    public Func<IWaveBankSampleSource> WaveBankProvider { get; set; }
    /// <summary>A wave-bank slot's name.</summary>
    public Func<int, string> SampleSlotName { get; set; }
    /// <summary>The slots a spec's knob spans; null when it picks none.</summary>
    public Func<UiElementSpec, (float, float)?> SampleSlotSpan { get; set; }
    /// <summary>Opens the wave picker for a spec.</summary>
    public Action<UiElementSpec> OnPickSample { get; set; }
    /// <summary>The sample copied into a spec's component: null = none can be, "" = empty.</summary>
    public Func<UiElementSpec, string> AttachedSampleName { get; set; }
    /// <summary>Opens the content picker for a spec.</summary>
    public Action<UiElementSpec> OnPickPack { get; set; }
    /// <summary>The content item a spec's component points at; null for none.</summary>
    public Func<UiElementSpec, string> PackItemName { get; set; }
    /// <summary>Sets "slot/param" of the panel's device.</summary>
    public Action<string, float> WriteParam { get; set; }
    /// <summary>Sets several "slot/param" values as one edit.</summary>
    public Action<IReadOnlyDictionary<string, float>> WriteParams { get; set; }
    /// <summary>Ends a direct write's undo step.</summary>
    public Action CommitParam { get; set; }
    /// <summary>Offers a device for a band; null hides the lanes' controls.</summary>
    public Action<int> AddDevice { get; set; }
    /// <summary>Removes a lane.</summary>
    public Action<ChainDevice> RemoveDevice { get; set; }
    /// <summary>Opens a lane's presets.</summary>
    public Action<ChainDevice> OpenDevicePresets { get; set; }
    /// <summary>Opens a lane's editor.</summary>
    public Action<ChainDevice> OpenDeviceEditor { get; set; }
    /// <summary>Opens a lane's panel.</summary>
    public Action<ChainDevice> OpenDeviceUi { get; set; }
    /// <summary>Builds the mod-source rail into a rectangle of a parent.</summary>
    public Action<Element, int, int, int, int> BuildModSources { get; set; }
    /// <summary>Opens the shape menu of an LFO.</summary>
    public Action<ModuleInstance> OpenLfoShapes { get; set; }
    /// <summary>Opens the table designer of an oscillator (with an accent colour).</summary>
    public Action<ModuleInstance, string> OpenTableDesigner { get; set; }
    /// <summary>Records a component's params, before and after, as one edit.</summary>
    public Action<ModuleInstance, IReadOnlyDictionary<string, float>, IReadOnlyDictionary<string, float>, string> CommitComponentParams { get; set; }
    /// <summary>A control's modulation depth; null when unmodulated (or no rail).</summary>
    public Func<UiElementSpec, ChainDevice, float?> ModDepthProvider { get; set; }
    /// <summary>Told each depth the user drags to.</summary>
    public Action<UiElementSpec, ChainDevice, float> OnModDepthChanged { get; set; }
    /// <summary>Told the depth at the end of a drag.</summary>
    public Action<UiElementSpec, ChainDevice, float> OnModDepthCommitted { get; set; }

    /// <summary>The folded groups (component slots).</summary>
    public IEnumerable<string> Hidden => hidden;

    /// <summary>Folds the groups a surface before it had folded.</summary>
    public void RestoreGroups(HashSet<string> hidden) => this.hidden = hidden ?? new HashSet<string>(StringComparer.Ordinal);

    /// <summary>A knob row, or an LFO's curve beside its knobs, can be built for a component on its own.</summary>
    public static bool CanBuildComponentEditor(UiElementKind kind) => kind is UiElementKind.Knob or UiElementKind.LfoCurve;

    /// <summary>Builds the elements at <paramref name="origin"/>, clipped to <paramref name="size"/>.</summary>
    public void Build(Vector2 origin, Vector2 size)
    {
        root = new FilledRectangleElement((int)origin.X, (int)origin.Y, (int)size.X, (int)size.Y,
            new TVFillImage { Texture = () => ImageAssetLibrary.Texture(layout.BackgroundImageAssetId) }, 0) { ClipChildren = true };
        host.AddChild(root, "surface");
        foreach (var spec in layout.Elements)
        {
            switch (spec.Kind)
            {
                case UiElementKind.Label:
                    var label = Text(spec.Label, spec.X, spec.Y, spec.Width, StaticResources.Theme.UiFontSecondary);
                    if (spec.ComponentSlot.Length > 0)
                        label.Set<OnMouseRelease>(new TVEvent<ClickEventArgs>(_ => Fold(spec.ComponentSlot)), "Build");
                    root.AddChild(label, "label");
                    break;
                case UiElementKind.Image:
                    Guid? image = spec.ImageAssetId;
                    root.AddChild(new FilledRectangleElement(spec.X, spec.Y, spec.Width, spec.Height, new TVFillImage { Texture = () => ImageAssetLibrary.Texture(image) }, 0), "image");
                    break;
                case UiElementKind.ModSources:
                    BuildModSources?.Invoke(root, spec.X, spec.Y, spec.Width, spec.Height);
                    break;
                default:
                    AddControl(root, spec, null, spec.X, spec.Y, spec.Width, spec.Height);
                    break;
            }
        }
        if (AddDevice != null && DeviceProvider?.Invoke() is { } device) BuildLanes(device);
        SyncValues();
        SyncModDepths();
        ApplyFolds();
    }

    private void AddControl(Element parent, UiElementSpec spec, ChainDevice owner, int x, int y, int w, int h)
    {
        ChainDevice device = owner ?? DeviceProvider?.Invoke();
        ModuleInstance component = ModuleUiMath.ResolveComponent(device, spec.ComponentSlot);
        string caption = spec.Label.Length > 0 ? spec.Label : spec.ParamId;
        if (owner == null && component?.ModuleTypeId == "content.item")
        {
            Func<string> label = () => caption + ": " + (PackItemName?.Invoke(spec) ?? "(choose)");
            pickers.Add((AddButton(parent, x, y, w, label(), () => OnPickPack?.Invoke(spec)), label));
            return;
        }
        if (owner == null && spec.ParamId.Length == 0 && AttachedSampleName?.Invoke(spec) != null)
        {
            Func<string> label = () => "Sample: " + (AttachedSampleName?.Invoke(spec) is { Length: > 0 } attached ? attached : "(none)");
            pickers.Add((AddButton(parent, x, y, w, label(), () => OnPickSample?.Invoke(spec)), label));
            return;
        }
        ControlBinding binding = owner == null ? Binder?.Invoke(spec) : ItemBinder?.Invoke(owner, spec);
        if (binding == null)
        {
            parent.AddChild(Text("(" + spec.ComponentSlot + " is missing)", x, y, w, StaticResources.Theme.UiFontSmall), "missing");
            return;
        }
        int size = Math.Max(16, Math.Min(w, h - 28));
        var knob = new KnobElement { RingColor = StaticResources.Theme.AccentSelection, FaceColor = new Color(30, 32, 40) };
        knob.Set<PositionTrait>(new TVVector(x + (w - size) / 2, y), "AddControl");
        knob.Set<SizeTrait>(new TVVector(size, size), "AddControl");
        parent.AddChild(knob, "knob-" + spec.ComponentSlot + "-" + spec.ParamId);
        var bound = new BoundControl { Owner = owner, Spec = spec, Element = knob, Binding = binding };
        parent.AddChild(Text(caption, x, y + size, w, StaticResources.Theme.UiFontSmall), "caption");
        bound.ValueText = Text("", x, y + size + 13, w, StaticResources.Theme.UiFontSmall);
        parent.AddChild(bound.ValueText, "value");
        bool picksSample = owner == null && spec.ParamId == "slot" && SampleSlotSpan?.Invoke(spec) != null;
        if (picksSample) bound.ValueText.Set<OnMouseRelease>(new TVEvent<ClickEventArgs>(_ => OnPickSample?.Invoke(spec)), "AddControl");
        knob.OnValueChanged = v =>
        {
            binding.Write(binding.FromUnit(v));
            ShowValue(bound);
        };
        knob.OnDragCompleted = _ => binding.Commit?.Invoke();
        knob.OnDoubleClick = _ => TypedValueEntry.Open(knob, binding.Component, binding.Desc, binding.Scale, binding.Read, value =>
        {
            binding.Write(value);
            binding.Commit?.Invoke();
            SyncValues();
        });
        knob.Set<OnRightClickTrait>(new TVEvent<ClickEventArgs>(_ => KnobMenu(bound, component)), "AddControl");
        TooltipElement.Attach(knob, () => binding.Desc.Name + ": " + binding.Format(binding.Read())
            + (picksSample ? " (click the name below to pick a wave)" : " (double-click to type, right-click for more)"));
        if (ModDepthProvider != null)
        {
            var strip = new SliderElement { Bipolar = true, FillColor = StaticResources.Theme.AccentModPositive, TrackColor = StaticResources.Theme.SurfaceBorder, ThumbDiameter = 8, TrackThickness = 3 };
            strip.Set<PositionTrait>(new TVVector(x + 4, y + h), "AddControl");
            strip.Set<SizeTrait>(new TVVector(w - 8, 10), "AddControl");
            strip.OnValueChanged = v => OnModDepthChanged?.Invoke(spec, owner, v * 2 - 1);
            strip.OnDragCompleted = v => OnModDepthCommitted?.Invoke(spec, owner, v * 2 - 1);
            TooltipElement.Attach(strip, "Modulation depth: drag left for negative, right for positive");
            parent.AddChild(strip, "mod-depth");
            bound.DepthStrip = strip;
        }
        controls.Add(bound);
    }

    private void KnobMenu(BoundControl bound, ModuleInstance component)
    {
        var spec = bound.Spec;
        var items = new List<MenuItemModel>();
        if (bound.Owner == null && WriteParam != null)
        {
            items.Add(new MenuItemModel { Text = "Reset to default", Action = _ => { WriteParam(spec.ComponentSlot + "/" + spec.ParamId, bound.Binding.Desc.Default); CommitParam?.Invoke(); SyncValues(); } });
            if (component != null && ModuleRegistry.Find(component, Definitions?.Invoke()) is { } descriptor && WriteParams != null)
                items.Add(new MenuItemModel
                {
                    Text = "Reset all of " + spec.ComponentSlot,
                    Action = _ =>
                    {
                        WriteParams(descriptor.Params.ToDictionary(p => spec.ComponentSlot + "/" + p.Id, p => p.Default));
                        CommitParam?.Invoke();
                        SyncValues();
                    },
                });
        }
        if (component?.ModuleTypeId == "synth.lfo" && OpenLfoShapes != null)
            items.Add(new MenuItemModel { Text = "LFO shapes...", Action = _ => OpenLfoShapes(component) });
        if (component?.ModuleTypeId == "synth.osc" && OpenTableDesigner != null)
            items.Add(new MenuItemModel { Text = "Table designer...", Action = _ => OpenTableDesigner(component, "#7fe3ea") });
        if (items.Count > 0) ShowMenu(items);
    }

    private void BuildLanes(ChainDevice device)
    {
        var bands = ModuleChain.In(device);
        int y = layout.Height + 8;
        for (int b = 0; b < bands.Count; b++)
        {
            int band = b, x = 8;
            root.AddChild(Text("Band " + (b + 1), x, y + 6, 60, StaticResources.Theme.UiFontSmall), "band");
            x += 64;
            foreach (var lane in bands[b].Chain)
            {
                AddButton(root, x, y, 110, lane.Name, () => ShowMenu(new List<MenuItemModel>
                {
                    new() { Text = "Presets...", Action = _ => OpenDevicePresets?.Invoke(lane) },
                    new() { Text = "Open panel", Action = _ => OpenDeviceUi?.Invoke(lane) },
                    new() { Text = "Open editor", Action = _ => OpenDeviceEditor?.Invoke(lane) },
                    new() { Text = "Remove", Action = _ => RemoveDevice?.Invoke(lane) },
                }));
                var first = lane.Components.FirstOrDefault();
                if (first != null && ModuleRegistry.Find(first) is { } descriptor)
                    foreach (var p in descriptor.Params.Take(2))
                    {
                        x += 114;
                        AddControl(root, new UiElementSpec { Kind = UiElementKind.Knob, ComponentSlot = PresetMath.ComponentSlots(lane.Components)[first.Id], ParamId = p.Id, Label = p.Name }, lane, x, y, 56, 70);
                        x -= 56;
                    }
                x += 114;
            }
            AddButton(root, x, y, 28, "+", () => AddDevice(band));
            y += 84;
        }
    }

    /// <summary>Builds a knob row for one component into <paramref name="parent"/>; for <see cref="UiElementKind.LfoCurve"/>, its curve first.</summary>
    public void BuildComponentEditor(Element parent, ChainDevice device, ModuleInstance component, UiElementKind kind, int x, int y, int w, int h, string accentHex)
    {
        if (!CanBuildComponentEditor(kind) || ModuleRegistry.Find(component, Definitions?.Invoke()) is not { } descriptor) return;
        var editor = new Element();
        editor.Set<PositionTrait>(new TVVector(x, y), "BuildComponentEditor");
        parent.AddChild(editor, "component-editor");
        editors.Add(editor);
        string slot = PresetMath.ComponentSlots(device.Components)[component.Id];
        int left = 0;
        if (kind == UiElementKind.LfoCurve)
        {
            left = w - descriptor.Params.Count * 48;
            var curve = new LfoCurveElement(component, accentHex);
            curve.Set<PositionTrait>(new TVVector(0, 4), "BuildComponentEditor");
            curve.Set<SizeTrait>(new TVVector(left - 4, h - 8), "BuildComponentEditor");
            curve.Set<OnMouseRelease>(new TVEvent<ClickEventArgs>(click => DrawPoint(curve, component, click.MouseState)), "BuildComponentEditor");
            curve.Set<OnRightClickTrait>(new TVEvent<ClickEventArgs>(_ => OpenLfoShapes?.Invoke(component)), "BuildComponentEditor");
            TooltipElement.Attach(curve, "Click to add a point or move the nearest one; right-click for saved shapes");
            editor.AddChild(curve, "lfo-curve");
        }
        int pitch = Math.Max(40, (w - left) / Math.Max(1, descriptor.Params.Count));
        for (int i = 0; i < descriptor.Params.Count; i++)
            AddControl(editor, new UiElementSpec { Kind = UiElementKind.Knob, ComponentSlot = slot, ParamId = descriptor.Params[i].Id, Label = descriptor.Params[i].Name },
                device == DeviceProvider?.Invoke() ? null : device, left + i * pitch, 0, pitch, h);
        SyncModDepths();
    }

    /// <summary>A click on an LFO's curve: moves the point nearest in phase (within 4 %), else adds one (an empty curve
    /// starts from its wave's ends), written as one edit.</summary>
    private void DrawPoint(Element curve, ModuleInstance lfo, MouseState mouse)
    {
        Rectangle box = curve.Bounds;
        var point = new LfoShape.Point(Math.Clamp((mouse.X - box.X) / (float)Math.Max(1, box.Width), 0f, 1f),
            Math.Clamp(1f - 2f * (mouse.Y - box.Y) / Math.Max(1, box.Height), -1f, 1f));
        var points = LfoShape.Read(lfo);
        float wave = lfo.Params.GetValueOrDefault("wave");
        if (points.Count == 0) points.AddRange([new(0f, SynthPlan.Shape(wave, 0)), new(1f, SynthPlan.Shape(wave, 0.999))]);
        int near = points.FindIndex(p => Math.Abs(p.X - point.X) < 0.04f);
        if (near >= 0) points[near] = point;
        else points.Add(point);
        var before = new Dictionary<string, float>(lfo.Params);
        LfoShape.Write(lfo, points.OrderBy(p => p.X).ToList());
        CommitComponentParams?.Invoke(lfo, before, new Dictionary<string, float>(lfo.Params), "draw " + lfo.Name + " shape");
    }

    /// <summary>Removes the component editors.</summary>
    public void ClearComponentEditors()
    {
        foreach (var editor in editors) editor.Kill();
        controls.RemoveAll(c => editors.Exists(e => IsWithin(c.Element, e)));
        editors.Clear();
    }

    /// <summary>The knobs built.</summary>
    public IEnumerable<BoundControl> BoundControls() => controls;

    /// <summary>Moves every knob not being dragged to its param's value, and names what each picker button holds.</summary>
    public void SyncValues()
    {
        foreach (var (button, label) in pickers) button.Children.First().Set<TextTrait>(new TVText(label()), "SyncValues");
        foreach (var bound in controls)
        {
            if (bound.Element is KnobElement knob && StaticResources.InputManager?.GetElementState(knob) != InputManager.ElementState.Pressed)
                knob.Value = bound.Binding.ToUnit(bound.Binding.Read());
            ShowValue(bound);
        }
    }

    /// <summary>Shows each knob's modulation depth strip, or hides it when unmodulated.</summary>
    public void SyncModDepths()
    {
        foreach (var bound in controls)
        {
            if (bound.DepthStrip == null) continue;
            float? depth = ModDepthProvider?.Invoke(bound.Spec, bound.Owner);
            bound.DepthStrip.Visible = depth.HasValue && !hidden.Contains(bound.Spec.ComponentSlot);
            bound.DepthStrip.FillColor = depth < 0 ? StaticResources.Theme.AccentModNegative : StaticResources.Theme.AccentModPositive;
            if (depth.HasValue && StaticResources.InputManager?.GetElementState(bound.DepthStrip) != InputManager.ElementState.Pressed)
                bound.DepthStrip.Value = Math.Clamp((depth.Value + 1f) / 2f, 0f, 1f);
        }
    }

    /// <summary>Once a frame: a live surface follows values set elsewhere (undo, presets, other views).</summary>
    public void UpdateLive(Guid channelId)
    {
        if (live && channelId != Guid.Empty) SyncValues();
    }

    /// <summary>Removes everything built.</summary>
    public void Close()
    {
        ClearComponentEditors();
        root?.Kill();
        root = null;
        controls.Clear();
        pickers.Clear();
    }

    private void ShowValue(BoundControl bound)
    {
        float value = bound.Binding.Read();
        string text = bound.Binding.Format(value);
        if (bound.Owner == null && bound.Spec.ParamId == "slot" && SampleSlotSpan?.Invoke(bound.Spec) is { } span)
        {
            int? slot = SampleSlotMath.SlotForValue(value, bound.Binding.Desc.Min, bound.Binding.Desc.Max, span.Item1, span.Item2);
            text = slot is int s ? SampleSlotName?.Invoke(s) + (WaveBankProvider?.Invoke()?.TryGetSample(s, out _, out _, out _) == false ? " (loading)" : "") : "(by note)";
        }
        bound.ValueText.Set<TextTrait>(new TVText(text), "ShowValue");
    }

    private void Fold(string slot)
    {
        if (!hidden.Remove(slot)) hidden.Add(slot);
        ApplyFolds();
        SyncModDepths();
    }

    private void ApplyFolds()
    {
        foreach (var bound in controls.Where(c => c.Owner == null))
        {
            bool shown = !hidden.Contains(bound.Spec.ComponentSlot);
            bound.Element.Visible = bound.ValueText.Visible = shown;
        }
    }

    private static void ShowMenu(List<MenuItemModel> items)
    {
        var mouse = StaticResources.InputManager.CurrentMouseState;
        var menu = new FruitPopupMenu(items, 200, null) { Depth = 500000 };
        menu.Set<PositionTrait>(new TVVector(mouse.X, mouse.Y), "ShowMenu");
        StaticResources.RootWindow.AddChild(menu, "surface-menu");
    }

    private static Element AddButton(Element parent, int x, int y, int w, string label, Action click)
    {
        var button = new BasicButtonElement(label, () => StaticResources.Theme.BodyText, new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            new TVVector(x, y), new TVVector(w, 26), new TVEvent<ClickEventArgs>(_ => click()));
        parent.AddChild(button, "button");
        return button;
    }

    private static TextElement Text(string text, int x, int y, int w, TVFont font)
    {
        var element = new TextElement();
        element.Set<TextTrait>(new TVText(text), "Text");
        element.Set<FontTrait>(font, "Text");
        element.Set<ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.BodyText), "Text");
        element.Set<PositionTrait>(new TVVector(x, y), "Text");
        element.Set<SizeTrait>(new TVVector(w, 14), "Text");
        element.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center }, "Text");
        return element;
    }

    private static bool IsWithin(Element e, Element ancestor)
    {
        for (; e != null; e = e.Parent) if (e == ancestor) return true;
        return false;
    }
}

/// <summary>An LFO's curve across its rectangle: its drawn points, else its built-in wave.</summary>
public class LfoCurveElement(ModuleInstance lfo, string accentHex) : Element
{
    private readonly Color accent = new(Convert.ToByte(accentHex[1..3], 16), Convert.ToByte(accentHex[3..5], 16), Convert.ToByte(accentHex[5..7], 16));

    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        Vector2 position = GetActualXnaPosition(null, true), size = this.GetSize().AsXna;
        var rect = new Rectangle((int)position.X, (int)position.Y, (int)size.X, (int)size.Y);
        draw.DrawFilledRectangle(rect, new Color(16, 18, 24));
        var points = LfoShape.Read(lfo).OrderBy(p => p.X).ToArray();
        float wave = lfo.Params.GetValueOrDefault("wave");
        Vector2 At(double p, float y) => new(rect.X + (float)p * rect.Width, rect.Center.Y - y * (rect.Height - 4) / 2f);
        Vector2 On(double p) => At(p, points.Length > 0 ? SynthPlan.Curve(points, p) : SynthPlan.Shape(wave, p));
        for (int i = 0; i < 64; i++) draw.DrawLine(On(i / 64.0), On((i + 1) / 64.0), accent, 1.5f);
        foreach (var p in points)
            draw.DrawFilledRectangle(new Rectangle((int)At(p.X, p.Y).X - 2, (int)At(p.X, p.Y).Y - 2, 5, 5), Color.White);
    }
}

/// <summary>Control bindings that write a device's params to the song through undoable (coalescing) edits.</summary>
public static class ModuleUiBinding
{
    /// <summary>Binds a spec to its component's param in <paramref name="device"/>; null when the component is missing.</summary>
    public static Func<UiElementSpec, ModuleUiSurface.ControlBinding> Binder(Song song, Channel channel, ChainDevice device, EditHistory history) => spec =>
    {
        var component = ModuleUiMath.ResolveComponent(device, spec.ComponentSlot);
        if (component == null || channel == null) return null;
        string param = spec.ParamId;
        var desc = ModuleRegistry.Find(component, song?.ModuleDefinitions)?.Param(param) ?? new ParamDesc(param, param, 0, 1, 0);
        return new ModuleUiSurface.ControlBinding(component, desc,
            () => ModuleUiMath.ResolveComponent(device, spec.ComponentSlot)?.Params.GetValueOrDefault(param, desc.Default) ?? desc.Default,
            value => Set(channel.Id, device, history, spec.ComponentSlot, param, value),
            () => history?.BreakCoalescing());
    };

    /// <summary>Sets "slot/param" of <paramref name="device"/>.</summary>
    public static Action<string, float> DirectWriter(Guid channelId, ChainDevice device, EditHistory history) => (key, value) =>
    {
        int at = key.LastIndexOf('/');
        if (at > 0) Set(channelId, device, history, key[..at], key[(at + 1)..], value);
    };

    /// <summary>Sets several "slot/param" values of <paramref name="device"/> as one edit.</summary>
    public static Action<IReadOnlyDictionary<string, float>> DirectBatchWriter(Guid channelId, ChainDevice device, EditHistory history) => values =>
    {
        var edits = new List<IEdit>();
        foreach (var (key, value) in values)
        {
            int at = key.LastIndexOf('/');
            if (at > 0 && ModuleUiMath.ResolveComponent(device, key[..at]) is { } c)
                edits.Add(new SetModuleParamEdit(channelId, c.Id, key[(at + 1)..], c.Params.TryGetValue(key[(at + 1)..], out var before) ? before : null, value, device.Id));
        }
        if (edits.Count > 0) history?.Do(new CompositeEdit("set " + edits.Count + " values", edits));
    };

    private static void Set(Guid channelId, ChainDevice device, EditHistory history, string slot, string param, float value)
    {
        if (history == null || ModuleUiMath.ResolveComponent(device, slot) is not { } c) return;
        history.Do(new SetModuleParamEdit(channelId, c.Id, param, c.Params.TryGetValue(param, out var before) ? before : null, value, device.Id));
    }
}

/// <summary>Change detection of the mod rail.</summary>
public static class ModRailState
{
    /// <summary>A hash of the device's sources and its live routings.</summary>
    public static int Signature(ChainDevice device, List<ModMatrixMath.Slot> rows)
    {
        var hash = new HashCode();
        hash.Add(device?.Components.Count ?? 0);
        foreach (var row in rows)
        {
            hash.Add(row.Amount.Id);
            hash.Add(row.SourceKey);
            hash.Add(row.Destination?.Id);
            hash.Add(Math.Abs(row.Depth) > 0.0001f);
        }
        return hash.ToHashCode();
    }
}
