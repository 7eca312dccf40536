using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using RalriTor.Audio;
using RalriTor.Data;
using Selbevex.Core;
using Selbevex.Core.Editing;

namespace RalriTor;

/// <summary>What the content picker offers and what choosing, clearing and closing mean.</summary>
public class ContentSelection
{
    /// <summary>Title of the picker.</summary>
    public string Title { get; set; } = "";
    /// <summary>Accepted formats; empty = any.</summary>
    public List<string> Formats { get; set; } = new();
    /// <summary>The window it opens for.</summary>
    public ModalWindowElement Owner { get; set; }
    /// <summary>The item chosen now, or null.</summary>
    public Func<(Guid pack, Guid item)?> Read { get; set; }
    /// <summary>Chooses an item.</summary>
    public Action<ContentPack, ContentPackItem> Write { get; set; }
    /// <summary>Clears the choice.</summary>
    public Action Clear { get; set; }
    /// <summary>Closes the picker.</summary>
    public Action Close { get; set; }
}

/// <summary>The module windows the game opens: a device's panel, its panel (UI) editor, its graph editor, the content picker.</summary>
public partial class RalriTorGame
{
    private ModalWindowElement? uiEditor, moduleEditor, contentPicker;
    private (Guid Channel, Guid Device) uiEditorFor, moduleEditorFor;

    /// <summary>The device panel open now; null when none.</summary>
    public ModuleUiView? OpenModulePanel { get; private set; }

    /// <summary>Opens (or brings forward) the panel of a device; a store module the licence refuses is not opened.</summary>
    public void OpenModuleUi(Guid channelId, Guid deviceId)
    {
        if (OpenModulePanel is { } open && open.ChannelId == channelId && open.DeviceId == deviceId)
        {
            open.Reveal();
            return;
        }
        CloseModuleUi();
        if (!ModuleLocks.MayUse(ModuleLocks.Device(channelId, deviceId))) return;
        var view = new ModuleUiView(root, this, channelId, deviceId);
        if (view.Window == null) return;
        OpenModulePanel = view;
        LiveAudition.ArmedChannelId = channelId;
        Console.WriteLine($"[module-ui] opened panel of device {deviceId}");
    }

    /// <summary>Closes the open panel.</summary>
    public void CloseModuleUi()
    {
        var panel = OpenModulePanel;
        OpenModulePanel = null;
        panel?.Close();
    }

    /// <summary>Closes the panel and editors whose device has left the song.</summary>
    public void CloseWindowsOfRemovedDevices()
    {
        bool Gone(Guid channel, Guid device) => SongRepository.Song is not { } song || ChainMath.Find(song, channel, device).Device == null;
        if (OpenModulePanel is { } panel && Gone(panel.ChannelId, panel.DeviceId)) CloseModuleUi();
        if (uiEditor != null && Gone(uiEditorFor.Channel, uiEditorFor.Device)) Close(ref uiEditor);
        if (moduleEditor != null && Gone(moduleEditorFor.Channel, moduleEditorFor.Device)) Close(ref moduleEditor);
    }

    /// <summary>
    /// The panel editor: the device's exposed inputs (each component's params), ticked when the shown layout places
    /// them; "Save layout" stores a knob for each ticked one as the layout of the device's type and the open panel shows it.
    /// </summary>
    public void OpenModuleUiEditor(Guid channelId, Guid deviceId)
    {
        if (!ModuleLocks.MayEditPanel(channelId, deviceId) || SongRepository.Song is not { } song
            || ChainMath.Find(song, channelId, deviceId).Device is not { } device) return;
        Close(ref uiEditor);
        var inputs = PresetMath.ComponentSlots(device.Components)
            .SelectMany(s => (ModuleRegistry.Find(device.Components.Find(c => c.Id == s.Key)!, song.ModuleDefinitions)?.Params ?? new())
                .Select(p => (Slot: s.Value, Param: p))).ToList();
        // What the shown layout leaves out starts unticked.
        var shown = ModuleUiLibrary.ShownLayoutFor(device);
        var left = new HashSet<int>(Enumerable.Range(0, inputs.Count).Where(i => shown != null
            && !shown.Elements.Exists(e => e.ComponentSlot == inputs[i].Slot && e.ParamId == inputs[i].Param.Id)));
        var list = new VerticalStackElement { Spacing = 2 };
        for (int i = 0; i < inputs.Count; i++)
        {
            int index = i;
            string text = inputs[i].Slot + " / " + inputs[i].Param.Name;
            BasicButtonElement row = null;
            row = ModuleUpdatesModal.Button((left.Contains(i) ? "[ ] " : "[x] ") + text, false, () =>
            {
                if (!left.Remove(index)) left.Add(index);
                row!.Children.First().Set<TextTrait>(new TVText((left.Contains(index) ? "[ ] " : "[x] ") + text), "OpenModuleUiEditor");
            });
            row.Set<SizeTrait>(new TVVector(380, 26), "OpenModuleUiEditor");
            list.AddChild(row, "input");
        }
        if (inputs.Count == 0) list.AddChild(ModuleUpdatesModal.Paragraph("This device exposes no inputs."), "none");
        uiEditorFor = (channelId, deviceId);
        uiEditor = ToolWindow("Edit UI - " + ModuleRegistry.DeviceDisplayName(device, song.ModuleDefinitions), list, 400, inputs.Count * 28,
            ("Save layout", () =>
            {
                var placed = inputs.Where((_, i) => !left.Contains(i)).ToList();
                string target = PresetMath.ResolveTargetTypeId(device);
                var layout = new ModuleUiLayout
                {
                    Id = ModuleUiLibrary.StoredLayoutFor(target)?.Id ?? Guid.NewGuid(), Name = ModuleRegistry.DeviceDisplayName(device, song.ModuleDefinitions),
                    TargetTypeId = target, UserEdited = true, Width = Math.Max(240, 16 + Math.Min(placed.Count, 6) * 76), Height = 24 + (placed.Count + 5) / 6 * 96,
                };
                for (int n = 0; n < placed.Count; n++)
                    layout.Elements.Add(new UiElementSpec
                    {
                        Kind = UiElementKind.Knob, ComponentSlot = placed[n].Slot, ParamId = placed[n].Param.Id, Label = (placed[n].Slot + " " + placed[n].Param.Id) is { Length: <= 14 } label ? label : placed[n].Param.Id,
                        X = 8 + n % 6 * 76, Y = 8 + n / 6 * 96, Width = 64, Height = 80,
                    });
                ModuleUiLibrary.Save(layout);
                if (OpenModulePanel is { } panel && panel.DeviceId == deviceId) panel.ReloadLayout();
                StatusBar.ShowTransient("Saved the panel of " + layout.Name);
            }), ("Close", () => Close(ref uiEditor)));
    }

    /// <summary>The graph editor: the device's components and wires; a component can be removed (undoable).</summary>
    public void OpenModuleEditor(Guid channelId, Guid deviceId)
    {
        if (!ModuleLocks.MayOpenGraph(channelId, deviceId) || SongRepository.Song is not { } song
            || ChainMath.Find(song, channelId, deviceId).Device is not { } device) return;
        Close(ref moduleEditor);
        var history = SongRepository.GetOrCreateHistory(song);
        var list = new VerticalStackElement { Spacing = 2 };
        foreach (var component in device.Components)
        {
            var into = device.Wires.Where(w => w.ToModuleId == component.Id)
                .Select(w => (device.Components.Find(c => c.Id == w.FromModuleId)?.Name ?? "?") + " > " + w.ToPortId);
            Guid id = component.Id;
            var row = ModuleUpdatesModal.Button("Remove " + component.Name + " (" + component.ModuleTypeId + ")", false, () =>
            {
                history?.Do(new DeleteComponentEdit(channelId, id, deviceId));
                OpenModuleEditor(channelId, deviceId);
            });
            row.Set<SizeTrait>(new TVVector(420, 26), "OpenModuleEditor");
            list.AddChild(row, "component");
            list.AddChild(ModuleUpdatesModal.Paragraph("   in: " + string.Join(", ", into.DefaultIfEmpty("nothing"))), "wires");
        }
        moduleEditorFor = (channelId, deviceId);
        moduleEditor = ToolWindow("Module - " + device.Name, list, 460, device.Components.Count * 56, ("Close", () => Close(ref moduleEditor)));
    }

    /// <summary>The content picker: the installed packs' items in the accepted formats.</summary>
    public void OpenContentPicker(ContentSelection selection)
    {
        CloseContentPicker();
        var list = new VerticalStackElement { Spacing = 2 };
        int rows = 0;
        foreach (var pack in InstalledContentPacks.All)
            foreach (var item in pack.Items.Where(i => selection.Formats.Count == 0 || selection.Formats.Contains(ContentFormats.Normalise(i.Format))))
            {
                var (p, it) = (pack, item);
                list.AddChild(ModuleUpdatesModal.Button(pack.Manifest.Name + " / " + item.Name, selection.Read?.Invoke()?.item == item.Id,
                    () => { selection.Write?.Invoke(p, it); selection.Close?.Invoke(); }), "item");
                rows++;
            }
        if (rows == 0) list.AddChild(ModuleUpdatesModal.Paragraph("No installed content pack holds " + (selection.Formats.Count == 0 ? "items." : string.Join(", ", selection.Formats) + " items.")), "none");
        contentPicker = ToolWindow(selection.Title, list, 380, Math.Max(1, rows) * 34,
            ("Clear", () => { selection.Clear?.Invoke(); selection.Close?.Invoke(); }), ("Close", () => selection.Close?.Invoke()));
    }

    /// <summary>Closes the content picker.</summary>
    public void CloseContentPicker() => Close(ref contentPicker);

    /// <summary>Once a frame: the open panel, then the live audition's stream.</summary>
    private void UpdateModulePanels(GameTime gameTime)
    {
        OpenModulePanel?.Update(gameTime);
        LiveAudition.Pump();
    }

    private ModalWindowElement ToolWindow(string title, Element content, int width, int height, params (string Label, Action Click)[] buttons)
    {
        content.Set<SizeTrait>(new TVVector(width, height), "ToolWindow");
        // A list taller than the window scrolls.
        float shown = Math.Min(height, root.GetSize().Y - 140);
        var view = new VerticalScrollElement();
        view.Set<SizeTrait>(new TVVector(width, shown), "ToolWindow");
        view.AddChild(content, "list");
        var window = new ModalWindowElement(title, view, buttons.Select(b => ModuleUpdatesModal.Button(b.Label, false, b.Click)).ToList(),
            size: new TVVector(width + 20, shown + 100));
        root.AddChild(window, "tool-window");
        return window;
    }

    private static void Close(ref ModalWindowElement? window)
    {
        window?.Close();
        window = null;
    }
}
