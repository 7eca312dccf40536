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

    /// <summary>Closes the open panel, and its panel editor, content picker and sample picker with it.</summary>
    public void CloseModuleUi()
    {
        var panel = OpenModulePanel;
        OpenModulePanel = null;
        panel?.Close();
        Close(ref uiEditor);
        Close(ref contentPicker);
        CloseSamplePicker();
    }

    /// <summary>Closes the panel and editors whose device has left the song; all of them, and the wave picker, when the
    /// song is being replaced.</summary>
    public void CloseWindowsOfRemovedDevices(bool songReplaced = false)
    {
        bool Gone(Guid channel, Guid device) => songReplaced || SongRepository.Song is not { } song || ChainMath.Find(song, channel, device).Device == null;
        if (OpenModulePanel is { } panel && Gone(panel.ChannelId, panel.DeviceId)) CloseModuleUi();
        if (uiEditor != null && Gone(uiEditorFor.Channel, uiEditorFor.Device)) Close(ref uiEditor);
        if (moduleEditor != null && Gone(moduleEditorFor.Channel, moduleEditorFor.Device)) Close(ref moduleEditor);
        if (songReplaced) CloseWavePicker();
    }

    /// <summary>
    /// The panel editor: the device's exposed inputs (each component's params), ticked when the shown layout places
    /// them, and the layout's images ("Add image..." imports one); "Save layout" stores a knob for each ticked one and
    /// the images below them as the layout of the device's type and the open panel shows it.
    /// </summary>
    public void OpenModuleUiEditor(Guid channelId, Guid deviceId)
    {
        if (!ModuleLocks.MayEditPanel(channelId, deviceId) || SongRepository.Song is not { } song
            || ChainMath.Find(song, channelId, deviceId).Device is not { } device) return;
        Close(ref uiEditor);
        var inputs = PresetMath.ComponentSlots(device.Components)
            .SelectMany(s => InputsOf(device.Components.Find(c => c.Id == s.Key)!, song).Select(p => (Slot: s.Value, Param: p))).ToList();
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
        var images = shown?.Elements.Where(e => e.Kind == UiElementKind.Image).ToList() ?? new();
        foreach (var image in images) list.AddChild(ModuleUpdatesModal.Paragraph("Image: " + image.Label), "image");
        uiEditorFor = (channelId, deviceId);
        uiEditor = ToolWindow("Edit UI - " + ModuleRegistry.DeviceDisplayName(device, song.ModuleDefinitions), list, 400, (inputs.Count + images.Count) * 28,
            ("Add image...", () =>
            {
                FilePicker.Open("image/*");
                if (FilePicker.TakePicked() is not { } picked) return;
                if (AddImage(picked.Name, picked.Bytes, images) is { } refusal)
                {
                    Toasts.Show(refusal, ToastKind.Problem);
                    return;
                }
                list.AddChild(ModuleUpdatesModal.Paragraph("Image: " + picked.Name), "image");
                list.Set<SizeTrait>(new TVVector(400, (inputs.Count + images.Count) * 28), "OpenModuleUiEditor");
            }),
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
                        Kind = UiElementKind.Knob, ComponentSlot = placed[n].Slot, ParamId = placed[n].Param.Id, Label = (placed[n].Slot + " " + placed[n].Param.Id).Trim() is { Length: <= 14 } label ? label : placed[n].Param.Id,
                        X = 8 + n % 6 * 76, Y = 8 + n / 6 * 96, Width = 64, Height = 80,
                    });
                // The images go below the knobs, one under another.
                int y = 8 + (placed.Count + 5) / 6 * 96;
                foreach (var image in images)
                {
                    (image.X, image.Y) = (8, y);
                    y += image.Height + 8;
                    layout.Elements.Add(image);
                    layout.Width = Math.Max(layout.Width, image.Width + 16);
                }
                layout.Height = Math.Max(layout.Height, y);
                ModuleUiLibrary.Save(layout);
                if (OpenModulePanel is { } panel && panel.DeviceId == deviceId) panel.ReloadLayout();
                StatusBar.ShowTransient("Saved the panel of " + layout.Name);
            }), ("Close", () => Close(ref uiEditor)));
    }

    /// <summary>A component's params; a content item or an attached sample, which has none, as one input of its own.</summary>
    private static List<ParamDesc> InputsOf(ModuleInstance component, Song song) =>
        ModuleRegistry.Find(component, song.ModuleDefinitions)?.Params is { Count: > 0 } parameters ? parameters
        : component.ModuleTypeId is "content.item" or "script.lua" ? [new ParamDesc("", component.ModuleTypeId == "script.lua" ? "Sample" : "Content item", 0, 0, 0)] : [];

    /// <summary>Imports an image file and adds an element showing it to <paramref name="images"/>; else says why not.</summary>
    private static string? AddImage(string name, byte[] bytes, List<UiElementSpec> images)
    {
        if (ImageAssetLibrary.Import(name, bytes) is not { } id)
            return "\"" + name + "\" was not added: " + (bytes.Length == 0 ? "the file is empty." : "an image may be at most " + ImageAssetLibrary.MaxBytes / 1000 + " kB.");
        if (ImageAssetLibrary.Texture(id) is not { } texture)
        {
            ImageAssetLibrary.Delete(id);
            return "\"" + name + "\" was not added: it is not an image (PNG, JPEG, GIF or BMP).";
        }
        float scale = Math.Min(1f, Math.Min(440f / texture.Width, 160f / texture.Height));
        images.Add(new UiElementSpec { Kind = UiElementKind.Image, ImageAssetId = id, Label = name, Width = (int)(texture.Width * scale), Height = (int)(texture.Height * scale) });
        Console.WriteLine($"[module-ui] image \"{name}\" added to the panel being edited");
        return null;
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
                list.AddChild(ModuleUpdatesModal.Button(pack.Manifest.Name + " / " + item.Name, selection.Read?.Invoke()?.item == item.Id,
                    () => { selection.Write?.Invoke(pack, item); selection.Close?.Invoke(); }), "item");
                rows++;
            }
        if (rows == 0) list.AddChild(OwnedDialog.Label(InstalledContentPacks.All.Count == 0
            ? "No content pack is installed. Packs install from the store, which needs a selbevex central account."
            : "No installed content pack holds " + (selection.Formats.Count == 0 ? "items." : string.Join(", ", selection.Formats) + " items."), 0, 0, 380), "none");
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
        var row = buttons.Select(b => ModuleUpdatesModal.Button(b.Label, false, b.Click)).ToList();
        var window = new ModalWindowElement(title, view, row, size: new TVVector(Math.Max(width + 20, OwnedDialog.ButtonRowWidth(row)), shown + 100));
        root.AddChild(window, "tool-window");
        return window;
    }

    private static void Close(ref ModalWindowElement? window)
    {
        window?.Close();
        window = null;
    }
}
