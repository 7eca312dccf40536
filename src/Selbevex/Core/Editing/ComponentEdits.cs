/*
 * Defines the undoable edits to a device's component graph and to the song's content references.
 * Each edit names its target by channel, device and component id and finds it again through
 * EditTargets on every Apply and Revert, so an edit keeps working after the objects are rebuilt
 * and returns a refusal message when the target is gone. Apply returns null on success; Revert
 * does nothing when the target is missing. Edits that capture their before state do so during
 * Apply, so Revert is only meaningful after a successful Apply. Absorb lets a later edit of the
 * same target merge into the earlier one, so a drag becomes one undo step.
 */
namespace Selbevex.Core.Editing;

/// <summary>Sets one param of a component (a knob); a drag of the same param coalesces into one step.</summary>
public class SetModuleParamEdit(Guid channelId, Guid moduleId, string paramId, float? before, float after, Guid deviceId) : IEdit
{
    /// <summary>
    /// Mutable only so Absorb can move the end value of a drag forward.
    /// </summary>
    private float after = after;

    /// <inheritdoc/>
    public string Description => $"set {paramId}";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        var component = EditTargets.Component(song, channelId, deviceId, moduleId);
        if (component is null) return EditTargets.Gone(this, "component");
        // Sets or adds the param; the before value was supplied by the caller, not read here.
        component.Params[paramId] = after;
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        if (EditTargets.Component(song, channelId, deviceId, moduleId) is not { } component) return;
        // A null before means the param did not exist, so undo removes it rather than leaving a
        // value behind.
        if (before is float value) component.Params[paramId] = value;
        else component.Params.Remove(paramId);
    }

    /// <inheritdoc/>
    public bool Absorb(IEdit next)
    {
        // Only an edit of the same channel, device, component and param merges; the first edit's
        // before value is kept, so a drag 0.2 → 0.3 → 0.5 becomes one edit 0.2 → 0.5.
        if (next is not SetModuleParamEdit set || set.Target != Target) return false;
        after = set.after;
        return true;
    }

    private (Guid, Guid, Guid, string) Target => (channelId, deviceId, moduleId, paramId);
}

/// <summary>Replaces all params of a component; consecutive sets of the same component coalesce.</summary>
public class SetComponentParamsEdit(Guid channelId, Guid deviceId, Guid componentId,
    IReadOnlyDictionary<string, float> before, IReadOnlyDictionary<string, float> after, string description) : IEdit
{
    /// <summary>
    /// Both maps are copied at construction, so later changes to the caller's dictionaries do not
    /// change what Apply and Revert write.
    /// </summary>
    private readonly Dictionary<string, float> before = new(before);
    private Dictionary<string, float> after = new(after);

    /// <inheritdoc/>
    public string Description => description;

    /// <inheritdoc/>
    public string? Apply(Song song) => Set(song, after);

    /// <inheritdoc/>
    public void Revert(Song song) => Set(song, before);

    /// <inheritdoc/>
    public bool Absorb(IEdit next)
    {
        // Merges any later full-param set on the same component, whatever its description, keeping
        // this edit's before map and description.
        if (next is not SetComponentParamsEdit set || set.Target != Target) return false;
        after = set.after;
        return true;
    }

    private (Guid, Guid, Guid) Target => (channelId, deviceId, componentId);

    /// <summary>
    /// Replaces the whole param set, so keys absent from values are removed.
    /// </summary>
    private string? Set(Song song, Dictionary<string, float> values)
    {
        var component = EditTargets.Component(song, channelId, deviceId, componentId);
        if (component is null) return EditTargets.Gone(this, "component");
        // In place: views hold the dictionary itself.
        component.Params.Clear();
        foreach (var (key, value) in values) component.Params[key] = value;
        return null;
    }
}

/// <summary>Adds a component and its wires to a device graph.</summary>
public class AddComponentEdit(Guid channelId, ModuleInstance component, List<Wire> wires, Guid deviceId) : IEdit
{
    /// <inheritdoc/>
    public string Description => $"add {(component.Name.Length > 0 ? component.Name : "component")}";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        var device = EditTargets.Device(song, channelId, deviceId);
        if (device is null) return EditTargets.Gone(this, "device");
        // An id already in the graph is refused, so redoing after a failed undo cannot add the
        // component twice.
        if (device.Components.Exists(c => c.Id == component.Id)) return $"Could not {Description}: it is already there.";
        device.Components.Add(component);
        device.Wires.AddRange(wires);
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        if (EditTargets.Device(song, channelId, deviceId) is not { } device) return;
        device.Components.Remove(component);
        // Only the wires this edit added are removed; wires added since by other edits stay.
        device.Wires.RemoveAll(w => wires.Contains(w));
    }
}

/// <summary>Removes a component and every wire touching it; undo puts both back in place.</summary>
public class DeleteComponentEdit(Guid channelId, Guid componentId, Guid deviceId) : IEdit
{
    private ModuleInstance? removed;
    private int index;
    private readonly List<(int Index, Wire Wire)> removedWires = new();

    /// <inheritdoc/>
    public string Description => removed is null || removed.Name.Length == 0 ? "delete component" : $"delete {removed.Name}";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        var device = EditTargets.Device(song, channelId, deviceId);
        // A missing device and a missing component both give -1 and the same refusal.
        index = device?.Components.FindIndex(c => c.Id == componentId) ?? -1;
        if (device is null || index < 0) return EditTargets.Gone(this, "component");
        removed = device.Components[index];
        device.Components.RemoveAt(index);
        // Cleared so a re-apply after undo records the wire positions afresh.
        removedWires.Clear();
        // Wire positions are recorded in ascending order before any wire is removed.
        for (int i = 0; i < device.Wires.Count; i++)
            if (device.Wires[i].FromModuleId == componentId || device.Wires[i].ToModuleId == componentId)
                removedWires.Add((i, device.Wires[i]));
        device.Wires.RemoveAll(w => w.FromModuleId == componentId || w.ToModuleId == componentId);
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        if (EditTargets.Device(song, channelId, deviceId) is not { } device || removed is null) return;
        device.Components.Insert(Math.Min(index, device.Components.Count), removed);
        // Reinserting in ascending original order puts each wire back at its old position:
        // removing wires 1 and 3 from [a,b,c,d,e] leaves [a,c,e], inserting b at 1 gives
        // [a,b,c,e], then d at 3 gives [a,b,c,d,e]; Math.Min clamps if the list has shrunk since.
        foreach (var (i, wire) in removedWires) device.Wires.Insert(Math.Min(i, device.Wires.Count), wire);
    }
}

/// <summary>Points a "content.item" component at a pack item; (null, null) clears it.</summary>
public class SetComponentContentEdit(Guid channelId, Guid deviceId, Guid componentId, Guid? packId, Guid? itemId) : IEdit
{
    private (Guid? Pack, Guid? Item) before;

    /// <inheritdoc/>
    public string Description => itemId is null ? "clear content" : "choose content";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        var component = EditTargets.Component(song, channelId, deviceId, componentId);
        if (component is null) return EditTargets.Gone(this, "component");
        // The previous pack and item are captured at apply time, so undo restores whatever the
        // component pointed at then.
        before = (component.ContentPackId, component.ContentItemId);
        (component.ContentPackId, component.ContentItemId) = (packId, itemId);
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        if (EditTargets.Component(song, channelId, deviceId, componentId) is { } component)
            (component.ContentPackId, component.ContentItemId) = before;
    }
}

/// <summary>Changes a script component's source and attached file.</summary>
public class SetLuaSourceEdit(Guid channelId, Guid deviceId, Guid componentId, string? beforeSource, string? afterSource,
    LuaComponentFile? beforeFile, LuaComponentFile? afterFile, string description) : IEdit
{
    /// <inheritdoc/>
    public string Description => description;

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        // Before and after values come from the caller, and this edit does not coalesce.
        var component = EditTargets.Component(song, channelId, deviceId, componentId);
        if (component is null) return EditTargets.Gone(this, "component");
        (component.LuaSource, component.LuaFile) = (afterSource, afterFile);
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        if (EditTargets.Component(song, channelId, deviceId, componentId) is { } component)
            (component.LuaSource, component.LuaFile) = (beforeSource, beforeFile);
    }
}

/// <summary>Sets the preset a linked device is on.</summary>
public class SetRefPresetEdit(Guid channelId, Guid deviceId, Preset? preset) : IEdit
{
    private Preset? before;

    /// <inheritdoc/>
    public string Description => "set preset";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        var device = EditTargets.Device(song, channelId, deviceId);
        if (device is null) return EditTargets.Gone(this, "device");
        // Captured at apply time, so undo returns the device to the preset it had then, which may
        // be null.
        before = device.RefPreset;
        device.RefPreset = preset;
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        if (EditTargets.Device(song, channelId, deviceId) is { } device) device.RefPreset = before;
    }
}

/// <summary>Adds a content-pack reference to the song; a reference already there is left as it is.</summary>
public class AddContentRefEdit(ContentRef reference) : IEdit
{
    private bool added;

    /// <inheritdoc/>
    public string Description => $"use \"{reference.Name}\"";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        // Records whether this apply actually added the reference, matched by item id, so undo
        // never removes a reference that was there already.
        added = !song.Content.Exists(c => c.ItemId == reference.ItemId);
        if (added) song.Content.Add(reference);
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        if (added) song.Content.Remove(reference);
    }
}
