namespace Selbevex.Core;

/// <summary>Adds a definition to the song's palette.</summary>
public class AddModuleDefinitionEdit(ModuleDefinition definition) : IEdit
{
    /// <inheritdoc/>
    public string Description => $"add \"{definition.Name}\" to the song";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        if (song.ModuleDefinitions.Exists(d => d.Id == definition.Id)) return $"Could not {Description}: it is already there.";
        song.ModuleDefinitions.Add(definition);
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song) => song.ModuleDefinitions.Remove(definition);
}

/// <summary>A device whose song-open prompt offered <paramref name="OfferedVersion"/>.</summary>
public record ModuleUpdatePrompted(Guid ChannelId, Guid DeviceId, int OfferedVersion);

/// <summary>Records, per device, which version a song-open prompt offered, so it is not offered again.</summary>
public class RecordModuleUpdatePromptEdit(List<ModuleUpdatePrompted> devices) : IEdit
{
    private readonly List<(ChainDevice Device, ModuleRef Before)> changed = new();

    /// <inheritdoc/>
    public string Description => "remember the update prompt";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        changed.Clear();
        foreach (var prompted in devices)
        {
            if (EditTargets.Device(song, prompted.ChannelId, prompted.DeviceId) is not { Ref: { } reference } device) continue;
            changed.Add((device, reference));
            device.Ref = reference with { UpdatePromptedVersion = prompted.OfferedVersion };
        }
        return changed.Count > 0 ? null : EditTargets.Gone(this, "linked device");
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        foreach (var (device, before) in changed) device.Ref = before;
    }
}

/// <summary>Changes how a linked device follows store versions.</summary>
public class SetModulePinPolicyEdit(Guid channelId, Guid deviceId, ModulePinPolicy policy) : IEdit
{
    private ModuleRef? before;

    /// <inheritdoc/>
    public string Description => "change how the module follows updates";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        var device = EditTargets.Device(song, channelId, deviceId);
        if (device?.Ref is not { } reference) return EditTargets.Gone(this, "linked device");
        before = reference;
        device.Ref = reference with { PinPolicy = policy };
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        if (EditTargets.Device(song, channelId, deviceId) is { } device) device.Ref = before;
    }
}

/// <summary>
/// Replaces a device's graph with the published one and links it (one undo step): components,
/// wires, sub-devices, ports, kind and pattern editor come from the published version, the link
/// from <c>reference</c>, and the knob values are kept in <see cref="ChainDevice.RefState"/>.
/// </summary>
public class LinkDeviceToPublishedEdit(Guid channelId, Guid deviceId, ModuleRef reference, List<ModuleInstance> components,
    List<Wire> wires, List<ChainDevice> subDevices, List<PortDescriptor> customPorts, ChainDeviceKind kind,
    PatternEditorKind? patternEditor, Dictionary<string, Dictionary<string, float>> knobValues, Dictionary<Guid, Guid> remap) : IEdit
{
    private DeviceState before;

    /// <inheritdoc/>
    public string Description => $"link to {reference.Name}";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        var device = EditTargets.Device(song, channelId, deviceId);
        if (device is null) return EditTargets.Gone(this, "device");
        before = DeviceState.Of(device);
        (before with
        {
            Components = components, Wires = wires, SubDevices = subDevices, CustomPorts = customPorts,
            Kind = kind, PatternEditor = patternEditor, Ref = reference, RefState = knobValues,
        }).Into(device);
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        if (EditTargets.Device(song, channelId, deviceId) is { } device) before.Into(device);
    }
}
