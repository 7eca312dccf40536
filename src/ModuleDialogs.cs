/*
 * Builds the editor's preset and module dialogs. DevicePresets turns a stored preset into one
 * composite undo step, lists a lane's presets in a popup menu, and asks for a name before saving
 * the device's current values. PresetBrowserModal, TableDesignerModal and ModuleAboutModal each
 * keep one static OwnedDialog that every Open or Show reuses, so only one of each is on screen at
 * a time. Preset lists are looked up by the type id that PresetMath.ResolveTargetTypeId gives for
 * the device. Applying and committing go through the caller's EditHistory or commit delegate, so
 * the dialogs never change the song directly.
 */
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using RalriTor.Data;
using Selbevex.Core;
using Selbevex.Core.Editing;
using Selbevex.Services.Providers.SelbevexCentral;

namespace RalriTor;

/// <summary>A device's presets: the menu, the save dialog and applying one as a single undoable edit.</summary>
public static class DevicePresets
{
    /// <summary>
    /// One save dialog per owner view, created on first use and kept until CloseSaveDialogFor
    /// removes it; calls without an owner all share the entry keyed by typeof(DevicePresets), which
    /// CloseSaveDialogFor never removes.
    /// </summary>
    private static readonly Dictionary<object, OwnedDialog> saveDialogs = new();

    /// <summary>Sets the device's params to the preset's values (and a linked device's preset) as one edit.</summary>
    public static void ApplyPreset(Channel channel, ChainDevice device, Preset preset, EditHistory history, Action onApplied)
    {
        // One SetModuleParamEdit per stored value whose slot still resolves to a component; slots
        // that no longer resolve are skipped. The undo value is the param's current value, or null
        // when the component lacks the param, so undo removes it again.
        var edits = new List<IEdit>();
        foreach (var (slot, values) in preset.Values)
            if (ModuleUiMath.ResolveComponent(device, slot) is { } component)
                foreach (var (param, value) in values)
                    edits.Add(new SetModuleParamEdit(channel.Id, component.Id, param, component.Params.TryGetValue(param, out var before) ? before : null, value, device.Id));
        // A linked device also records which preset it is on, so undoing the composite restores
        // its previous RefPreset too.
        if (device.Ref != null) edits.Add(new SetRefPresetEdit(channel.Id, device.Id, preset));
        // With nothing to set, or no history to record into, nothing is applied and onApplied is
        // not called.
        if (edits.Count == 0 || history == null) return;
        // Coalescing is broken both before and after, so the composite neither absorbs a preceding
        // knob drag nor is absorbed by the next edit; one Ctrl+Z undoes exactly the preset.
        history.BreakCoalescing();
        history.Do(new CompositeEdit("apply preset \"" + preset.Name + "\"", edits));
        history.BreakCoalescing();
        StatusBar.ShowTransient("Applied preset \"" + preset.Name + "\" (Ctrl+Z undoes)");
        onApplied?.Invoke();
    }

    /// <summary>A popup of the lane's presets and "Save current as..." at <paramref name="at"/>.</summary>
    public static void OpenMenu(WindowElement window, Song song, Channel channel, ChainDevice lane, EditHistory history, Vector2 at, Action onChanged)
    {
        // Each item's action captures its own preset p, so clicking it applies that preset to this
        // lane.
        var items = PresetLibrary.PresetsFor(PresetMath.ResolveTargetTypeId(lane))
            .Select(p => new MenuItemModel { Text = p.Name, Action = _ => ApplyPreset(channel, lane, p, history, onChanged) }).ToList();
        // The save entry is always appended after the presets, so even a type with no presets
        // gives a menu of one item.
        items.Add(new MenuItemModel { Text = "Save current as...", Action = _ => OpenSaveDialog(window, song, lane, onChanged, null) });
        var menu = new FruitPopupMenu(items, 220, null) { Depth = 500000 };
        menu.Set<PositionTrait>(new TVVector(at), "OpenMenu");
        window.AddChild(menu, "device-presets");
    }

    /// <summary>Asks a name and saves the device's current values as a preset for its type.</summary>
    public static void OpenSaveDialog(WindowElement window, Song song, ChainDevice device, Action onSaved, IViewMenuContext owner)
    {
        // A null owner falls back to a shared key, so owner-less callers reuse one dialog.
        object key = (object)owner ?? typeof(DevicePresets);
        // The OwnedDialog is reused, but the body and name field are rebuilt on every call, so a
        // reopened dialog starts empty.
        if (!saveDialogs.TryGetValue(key, out var dialog)) saveDialogs[key] = dialog = new OwnedDialog();
        var field = OwnedDialog.Field(ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions) + " preset", 0, 22, 360);
        var body = new Element();
        body.Set<SizeTrait>(new TVVector(360, 52), "OpenSaveDialog");
        body.AddChild(OwnedDialog.Label("Name", 0, 0, 360), "label");
        body.AddChild(field, "name");
        // Enter in the field and the Save button both run this; the text is read when Save runs,
        // not when the dialog opens.
        void Save()
        {
            // An empty or whitespace-only name leaves the dialog open and saves nothing; otherwise
            // the trimmed name is stored, so "  Pad " is saved as "Pad".
            if (string.IsNullOrWhiteSpace(field.Text)) return;
            PresetLibrary.Save(new Preset { Name = field.Text.Trim(), TargetTypeId = PresetMath.ResolveTargetTypeId(device), Values = PresetMath.CaptureValues(device) });
            StatusBar.ShowTransient("Saved preset \"" + field.Text.Trim() + "\"");
            dialog.Close();
            onSaved?.Invoke();
        }
        field.OnSubmit = _ => Save();
        dialog.Show(window, "preset-save", "Save preset as", body, null, new[] { OwnedDialog.FooterButton("Save", true, Save), OwnedDialog.FooterButton("Cancel", false, dialog.Close) });
        OwnedDialog.Focus(field);
    }

    /// <summary>Closes the save dialog <paramref name="owner"/> opened.</summary>
    public static void CloseSaveDialogFor(IViewMenuContext owner)
    {
        // The entry is removed before closing, so a later OpenSaveDialog for the same owner
        // creates a new dialog.
        if (owner != null && saveDialogs.Remove(owner, out var dialog)) dialog.Close();
    }
}

/// <summary>The preset browser: the device's presets, each applied as one undoable edit.</summary>
public static class PresetBrowserModal
{
    /// <summary>
    /// Shared by every Open, so opening the browser for another device replaces the one already
    /// shown.
    /// </summary>
    private static readonly OwnedDialog dialog = new();

    /// <summary>Lists the presets for the device's type; <paramref name="owner"/> is the view whose closing closes its save dialog.</summary>
    public static void Open(WindowElement window, Song song, Channel channel, ChainDevice device, EditHistory history, object owner)
    {
        // Without a channel or a device there is nothing to apply to, and no dialog appears.
        if (channel == null || device == null) return;
        var list = new VerticalStackElement { Spacing = 4 };
        var presets = PresetLibrary.PresetsFor(PresetMath.ResolveTargetTypeId(device)).ToList();
        // Presets with an empty name get a placeholder label, and each button applies its preset
        // with no onApplied callback before closing the browser.
        foreach (var preset in presets)
            list.AddChild(ModuleUpdatesModal.Button(preset.Name.Length > 0 ? preset.Name : "(unnamed)", false, () =>
            {
                DevicePresets.ApplyPreset(channel, device, preset, history, null);
                dialog.Close();
            }), "preset");
        if (presets.Count == 0) list.AddChild(OwnedDialog.Label("No presets for this device yet. Save the current sound as one.", 0, 0, 380), "none");
        // Each row is 34 high and at least one row is kept, so the "no presets" label still fits:
        // three presets give 380 by 102, and none gives 380 by 34.
        list.Set<SizeTrait>(new TVVector(380, Math.Max(1, presets.Count) * 34), "Open");
        // "Save current as..." closes the browser before opening the save dialog; an owner that is
        // not an IViewMenuContext becomes null, so the shared owner-less dialog is used.
        dialog.Show(window, "preset-browser", "Presets - " + ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions), list, null, new[]
        {
            OwnedDialog.FooterButton("Save current as...", false, () => { dialog.Close(); DevicePresets.OpenSaveDialog(window, song, device, null, owner as IViewMenuContext); }),
            OwnedDialog.FooterButton("Close", true, dialog.Close),
        });
    }

    /// <summary>Closes the browser, if open.</summary>
    public static void Close() => dialog.Close();
}

/// <summary>The oscillator's table designer: picks the waveform its table plays, committed as one edit.</summary>
public static class TableDesignerModal
{
    private static readonly OwnedDialog dialog = new();
    private static readonly string[] Tables = { "Sine", "Saw", "Square", "Triangle" };

    /// <summary>Opens the designer for <paramref name="oscillator"/> (one at a time).</summary>
    public static void Open(WindowElement window, ModuleInstance oscillator, string accent,
        Action<ModuleInstance, IReadOnlyDictionary<string, float>, IReadOnlyDictionary<string, float>, string> commit)
    {
        // A missing "wave" param reads as 0, and the float is truncated to an index into Tables,
        // so 1.0 marks "Saw" as current.
        int current = (int)oscillator.Params.GetValueOrDefault("wave");
        var list = new VerticalStackElement { Spacing = 4 };
        for (int i = 0; i < Tables.Length; i++)
        {
            // Copied per iteration because the loop variable is shared by all closures; without
            // the copy every button would commit Tables.Length.
            int table = i;
            list.AddChild(ModuleUpdatesModal.Button((i == current ? "> " : "") + Tables[i], i == current, () =>
            {
                var before = new Dictionary<string, float>(oscillator.Params);
                // The after map is the whole param set with only "wave" replaced, so clicking
                // "Square" on a Saw oscillator commits wave 1 → 2 and leaves detune and level as
                // they were.
                commit(oscillator, before, new Dictionary<string, float>(before) { ["wave"] = table }, "design " + oscillator.Name + " table");
                Close();
            }), Tables[i]);
        }
        // Four rows of 34 give a 200 by 136 list.
        list.Set<SizeTrait>(new TVVector(200, Tables.Length * 34), "Open");
        dialog.Show(window, "table-designer", "Table - " + oscillator.Name, list, null, new[] { OwnedDialog.FooterButton("Cancel", false, Close) });
    }

    /// <summary>Closes the designer.</summary>
    public static void Close() => dialog.Close();
}

/// <summary>"About" a module: who made it, what its licence lets the user do, and why something was refused.</summary>
public static class ModuleAboutModal
{
    private static readonly OwnedDialog dialog = new();

    /// <summary>About a device of the song; <paramref name="reasonKey"/> names a refusal (null for none).</summary>
    public static void ShowFor(WindowElement host, ChainDevice device, string reasonKey)
    {
        // A device without a Ref is the song's own module, so no author, version or licence is
        // shown for it.
        ModuleRef reference = device.Ref;
        ModuleAccessDecision decision = ModuleGate.For(device);
        Show(host, reference?.Name ?? device.Name, reference == null ? "This song's own module: you may do anything with it."
            : "By " + reference.AuthorName + ", version " + reference.Version + ". " + Rights(decision), reasonKey);
    }

    /// <summary>About an installed product.</summary>
    public static void ShowFor(WindowElement host, InstalledModuleEntry entry, string reasonKey) =>
        Show(host, entry.Name, "By " + entry.AuthorName + ". " + Rights(ModuleGate.For(entry)), reasonKey);

    /// <summary>About a store listing.</summary>
    public static void ShowFor(WindowElement host, ModuleProductInfo offer) =>
        Show(host, offer.Name, (offer.Price <= 0m ? "Free" : "Price " + offer.Price.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture))
            + " in the store, which cannot be reached from this build, so it cannot be got here.", null);

    /// <summary>
    /// Joins the four permission flags into one sentence; the last clause alone chooses "and" or
    /// "or". With only CanUse true: "You may use it, not open its graph, not edit its panel or
    /// embed it in your own modules."
    /// </summary>
    private static string Rights(ModuleAccessDecision d) =>
        (d.CanUse ? "You may use it" : "You may not use it")
        + (d.CanOpenGraph ? ", open its graph" : ", not open its graph")
        + (d.CanEditPanel ? ", edit its panel" : ", not edit its panel")
        + (d.CanEmbed ? " and embed it in your own modules." : " or embed it in your own modules.");

    private static void Show(WindowElement host, string name, string text, string reasonKey)
    {
        // Known keys map to a fixed sentence; null or empty gives no prefix, and any other key is
        // echoed as "Refused (key). ".
        string reason = reasonKey switch
        {
            null or "" => "",
            "not-installed" => "Refused: its store package is not installed here (that needs a selbevex central account). ",
            "withdrawn" => "Refused: its author withdrew every version. ",
            "not-a-module" => "Refused: this store product is a pack, not a module. ",
            "version-not-installed" => "Refused: the installed package does not list this version. ",
            "no-permissions" => "Refused: the installed package does not say what this version's licence permits. ",
            "package-closed" => "Refused: its installed package does not open here (that needs this account's module key). ",
            "graph-closed" => "Refused: its author keeps its graph closed. ",
            "panel-locked" => "Refused: its author locked its panel. ",
            "embed-not-allowed" => "Refused: its licence does not allow embedding it. ",
            _ => "Refused (" + reasonKey + "). ",
        };
        // The console line carries the reason without its trailing space, and nothing after the
        // name when there is no reason.
        Console.WriteLine("[module-about] " + name + (reason.Length > 0 ? ": " + reason.Trim() : ""));
        // The refusal, if any, comes before the description in the same paragraph.
        var body = ModuleUpdatesModal.Paragraph(reason + text);
        body.Set<SizeTrait>(new TVVector(460, 60), "Show");
        dialog.Show(host, "module-about", "About " + name, body, null, new[] { OwnedDialog.FooterButton("Close", true, dialog.Close) });
    }
}
