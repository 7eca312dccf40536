/*
 * Looks up what an edit refers to by id inside a Song: pattern, wave-bank entry, device through
 * its channel's chain, and component through its device. Each lookup returns null when anything
 * along the way is missing, and Gone builds the refusal message an edit's Apply returns in that
 * case. DeviceState snapshots every field of a ChainDevice except its id so it can be written back
 * onto the same device.
 */
namespace Selbevex.Core;

/// <summary>Finds what an edit names by id, with the refusal text when it is gone.</summary>
internal static class EditTargets
{
    internal static Pattern? Pattern(Song song, Guid patternId) => song.Patterns.Find(p => p.Id == patternId);

    internal static WaveBankEntry? Entry(Song song, Guid entryId) => song.WaveBank.Entries.Find(e => e.Id == entryId);

    /// <summary>
    /// The channel is found first; the device is then searched in that channel's chain by
    /// ChainMath.DeviceById.
    /// </summary>
    internal static ChainDevice? Device(Song song, Guid channelId, Guid deviceId) =>
        ChainMath.DeviceById(song.Channels.Find(c => c.Id == channelId)?.Chain, deviceId);

    internal static ModuleInstance? Component(Song song, Guid channelId, Guid deviceId, Guid componentId) =>
        Device(song, channelId, deviceId)?.Components.Find(c => c.Id == componentId);

    /// <summary>
    /// For an edit described as "set cutoff" and what = "component" this gives "Could not set
    /// cutoff: the component is no longer in the song."
    /// </summary>
    internal static string Gone(IEdit edit, string what) => $"Could not {edit.Description}: the {what} is no longer in the song.";
}

/// <summary>Everything of a device but its id, so an edit can swap a whole device graph and back.</summary>
internal readonly record struct DeviceState(string Name, ChainDeviceKind Kind, float Mix, int MaxVoices,
    Dictionary<string, Dictionary<string, float>>? RefState, ModuleRef? Ref, Preset? RefPreset, Guid? SourceDefinitionId,
    List<ModuleInstance> Components, List<Wire> Wires, List<ChainDevice> SubDevices, List<PortDescriptor> CustomPorts,
    PatternEditorKind? PatternEditor)
{
    /// <summary>
    /// Stores the device's own list and dictionary references, not copies, so later changes to
    /// those lists still show through the snapshot.
    /// </summary>
    internal static DeviceState Of(ChainDevice d) => new(d.Name, d.Kind, d.Mix, d.MaxVoices, d.RefState, d.Ref, d.RefPreset,
        d.SourceDefinitionId, d.Components, d.Wires, d.SubDevices, d.CustomPorts, d.PatternEditor);

    /// <summary>
    /// Writes every field back; the device's id is never touched, so edits that still name it by id
    /// keep finding it.
    /// </summary>
    internal void Into(ChainDevice d)
    {
        (d.Name, d.Kind, d.Mix, d.MaxVoices, d.RefState, d.Ref, d.RefPreset) = (Name, Kind, Mix, MaxVoices, RefState, Ref, RefPreset);
        (d.SourceDefinitionId, d.Components, d.Wires, d.SubDevices, d.CustomPorts, d.PatternEditor) =
            (SourceDefinitionId, Components, Wires, SubDevices, CustomPorts, PatternEditor);
    }
}
