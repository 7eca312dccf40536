using System;
using System.Collections.Generic;
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Data;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>
/// The question raised in a song when a device holds its own copy of a module that has since been published: whether to
/// link it to the newest compatible published version, so the song follows that module from then on.
/// </summary>
static class ModuleLinkToPublished
{
    // The question's window (one at a time).
    static ModalWindowElement live;

    /// <summary>
    /// A module copy that holds no link, together with the newest compatible published version for it. Offer returns null
    /// if there is none to offer.
    /// </summary>
    internal sealed record Offered(PublishedModule Published, InstalledModuleEntry Entry, int Version, ModuleRef Reference, ModuleDefinition Definition);

    /// <summary>
    /// Offers only for a device with no link yet, whose module is published under a product code
    /// and installed as an edition grant rather than a preset pack. The offered version must be at
    /// least 1 and present in the installed entry, and the reference pins any version, so later
    /// compatible versions reach the song.
    /// </summary>
    internal static Offered Offer(ChainDevice device, ModuleDefinition definition)
    {
        if (device is null || device.Ref is not null || definition is null) return null;
        PublishedModule published = PublishedModuleRegistry.Find(definition.Id);
        if (published is null || string.IsNullOrWhiteSpace(published.ProductCode)) return null;
        InstalledModuleEntry entry = InstalledModules.Current.Find(published.ProductCode);
        if (entry is null || entry.IsPresetPack || entry.Grant != ModuleGrant.Edition) return null;
        int version = entry.LatestCompatible;
        if (version < 1 || entry.FindVersion(version) is null) return null;
        return new Offered(published, entry, version, entry.ToRef(version, ModulePinPolicy.AnyVersion), definition);
    }

    /// <summary>
    /// Asks whether this device should now be linked to its published module, modally over <paramref name="window"/>.
    /// Declining leaves the song untouched; accepting is one undoable edit. <paramref name="deviceId"/> is the device's id
    /// in the channel <paramref name="channel"/>'s live chain.
    /// </summary>
    internal static void Ask(WindowElement window, Channel channel, Guid deviceId, Offered offer, EditHistory history)
    {
        // Any missing argument means no question is shown; nothing is raised or logged.
        if (window is null || offer is null || channel is null || history is null) return;

        VerticalStackElement content = new() { Spacing = 8 };
        content.Set<SizeTrait>(new TVVector(520, 0));
        // The entry's name and Flc and the offered version are shown so the user sees exactly what
        // the device will be linked to.
        content.AddChild(Paragraph($"This device holds its own copy of \"{offer.Definition.Name}\", made before you published it. Linking it to {offer.Entry.Name} ({offer.Entry.Flc}) v{offer.Version} means this song follows the module from now on: every compatible version you publish reaches it without you opening the song."), "what");
        content.AddChild(Paragraph("The song's copy of the graph is replaced by the published one, so anything you changed in this device since you published it is lost. Your knob positions are kept, and the automation lanes move with the components they point at. Ctrl+Z undoes all of it."), "cost");
        // Stays empty until Apply fails; the failure text then appears here and the question stays
        // open so the user can retry or decline.
        TextElement status = new() { WordWrap = true };
        status.Set<SizeTrait>(new TVVector(520, 20));
        status.Set<ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.SecondaryText));
        status.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);
        content.AddChild(status, "status");

        List<BasicButtonElement> buttons = new()
        {
            new BasicButtonElement($"Link to v{offer.Version}", () => StaticResources.Theme.BodyText,
                new TVSmartFill { States = StaticResources.Theme.PositiveButtonStates }, new TVVector(0, 0), new TVVector(150, 30),
                new TVEvent<ClickEventArgs>(_ => { string failure = Apply(channel, deviceId, offer, history); if (failure is not null) status.Set<TextTrait>(new TVText(failure)); else Close(); })),
            new BasicButtonElement("Keep this copy", () => StaticResources.Theme.BodyText,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, new TVVector(0, 0), new TVVector(150, 30),
                new TVEvent<ClickEventArgs>(_ => Close()))
        };

        // Only one question is kept in the static field, so any earlier one is closed before the
        // new one replaces it.
        Close();
        // The close X declines: the same as "Keep this copy".
        live = new ModalWindowElement("Link to the published version", content, buttons, size: new TVVector(560, content.GetSize().Y + 120)) { IsModalQuestion = true, OnCloseRequested = Close };
        window.AddChild(live, "moduleLinkToPublished");
    }

    /// <summary>Closes the question, if it is showing.</summary>
    internal static void Close()
    {
        // Safe to call when nothing is showing; clearing the field lets the next Ask start fresh.
        live?.Close();
        live = null;
    }

    /// <summary>Makes the link, as one undoable edit. Returns null, or — if the device is no longer in the channel or its
    /// package is unreadable — why nothing changed.</summary>
    internal static string Apply(Channel channel, Guid deviceId, Offered offer, EditHistory history)
    {
        // The device is looked up again by id because the chain may have changed while the
        // question was open.
        ChainDevice live = ChainMath.DeviceById(channel.Chain, deviceId);
        if (live is null) return "That device is no longer in this channel.";
        ModuleDefinition update;
        Dictionary<Guid, string> oldSlots;
        Dictionary<string, Dictionary<string, float>> knobValues; // the old device's knob values
        ChainDevice rebuilt; // the published graph, as the edit will set it
        Dictionary<string, Guid> newSlots; // by slot name
        Dictionary<Guid, Guid> remap; // old component id → the published graph's id of the same slot
        int dropped; // components of the old copy with no slot in the published graph
        // Nothing is edited before this point, so a throw or a missing version returns the reason
        // with the song unchanged.
        try { update = InstalledModules.Current.Open(offer.Entry.Flc).Definition(offer.Version); }
        catch (Exception ex) { Console.WriteLine("[modules] link refused: " + ex); return "Could not open the installed package: " + ex.Message; }
        if (update is null) return $"The installed package has no version {offer.Version}.";
        // Slot names of the old components are taken before rebuilding, because they are what
        // matches old components to new ones.
        oldSlots = PresetMath.ComponentSlots(live.Components);
        // Knob values are captured from the old device and carried into the rebuilt one, so
        // positions survive the link.
        knobValues = PresetMath.CaptureValues(live);
        // Build the published graph on a copy that carries the device's id and its knob values.
        rebuilt = new() { Id = live.Id, Name = live.Name, Kind = live.Kind, Mix = live.Mix, MaxVoices = live.MaxVoices, RefState = knobValues };
        // Materializing into a detached copy means a failure here also leaves the live device
        // untouched.
        try { ModuleMaterializer.Materialize(rebuilt, update); }
        catch (Exception ex) { Console.WriteLine("[modules] link could not materialize: " + ex); return "Could not rebuild the graph from the package: " + ex.Message; }
        Dictionary<Guid, string> newSlotsByComponent = PresetMath.ComponentSlots(rebuilt.Components);
        // Inverts the published graph's component→slot map. If two components share a slot name,
        // the last one wins.
        newSlots = new Dictionary<string, Guid>(StringComparer.Ordinal);
        foreach (KeyValuePair<Guid, string> pair in newSlotsByComponent) newSlots[pair.Value] = pair.Key;
        remap = new Dictionary<Guid, Guid>();
        dropped = 0;
        foreach (KeyValuePair<Guid, string> pair in oldSlots)
        {
            // A slot whose component keeps the same id needs no remap entry. A slot missing from
            // the published graph is counted as dropped; for example, old slots A, B and C against
            // new slots A and C give dropped = 1.
            if (newSlots.TryGetValue(pair.Value, out Guid newId) && newId != pair.Key) remap[pair.Key] = newId;
            else if (!newSlots.ContainsKey(pair.Value)) dropped++;
        }
        // The whole replacement, including graph, kind, knob values and id remap for automation
        // lanes, goes in as one edit, so a single undo restores the old copy.
        history.Do(new LinkDeviceToPublishedEdit(channel.Id, live.Id, offer.Reference, rebuilt.Components, rebuilt.Wires, rebuilt.SubDevices, rebuilt.CustomPorts, rebuilt.Kind, rebuilt.PatternEditor, knobValues, remap));
        // Stops a following edit from merging into this one, keeping the link its own undo step.
        history.BreakCoalescing();
        string message = dropped != 0
            ? $"Linked to {offer.Entry.Name} v{offer.Version} — {dropped} component(s) of the old copy have no place in the published version (Ctrl+Z undoes)"
            : $"Linked to {offer.Entry.Name} v{offer.Version} — this song now follows it (Ctrl+Z undoes)";
        // Success is reported through the status bar, and the null return tells the caller to
        // close the question.
        StatusBar.ShowTransient(message);
        return null;
    }

    static TextElement Paragraph(string text)
    {
        TextElement element = new() { WordWrap = true };
        element.Set<SizeTrait>(new TVVector(520, 20));
        element.Set<TextTrait>(new TVText(text));
        element.Set<ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.BodyText));
        element.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);
        return element;
    }
}
