namespace Selbevex.Core;

/// <summary>
/// A detached copy of one device's graph (components and wires), so a nested edit can hold the
/// graph before and after as values. Nested devices inside components are shared, not copied:
/// each level of a path is its own snapshot.
/// </summary>
public class DeviceGraphLevel
{
    /// <summary>The device the graph belongs to.</summary>
    public Guid DeviceId { get; set; }

    /// <summary>Copied components.</summary>
    public List<ModuleInstance> Components { get; set; } = new();

    /// <summary>Copied wires.</summary>
    public List<Wire> Wires { get; set; } = new();

    /// <summary>Copies <paramref name="device"/>'s graph.</summary>
    public static DeviceGraphLevel Snapshot(ChainDevice device) =>
        new() { DeviceId = device.Id, Components = device.Components.ConvertAll(CopyOf), Wires = device.Wires.ConvertAll(CopyOf) };

    /// <summary>Puts this graph into <paramref name="device"/> (as fresh copies, so the level stays reusable).</summary>
    internal void ApplyTo(ChainDevice device)
    {
        device.Components = Components.ConvertAll(CopyOf);
        device.Wires = Wires.ConvertAll(CopyOf);
    }

    private static Wire CopyOf(Wire w) => new() { FromModuleId = w.FromModuleId, ToModuleId = w.ToModuleId, ToPortId = w.ToPortId };

    private static ModuleInstance CopyOf(ModuleInstance c) => new()
    {
        Id = c.Id,
        Name = c.Name,
        Params = new Dictionary<string, float>(c.Params),
        ModuleTypeId = c.ModuleTypeId,
        ContentItemId = c.ContentItemId,
        ContentPackId = c.ContentPackId,
        LuaFile = c.LuaFile,
        LuaSource = c.LuaSource,
        SoundFontId = c.SoundFontId,
        Chain = new List<ChainDevice>(c.Chain),
    };
}
