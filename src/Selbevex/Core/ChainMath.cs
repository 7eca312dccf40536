namespace Selbevex.Core;

/// <summary>Walks of the device tree: a device's children are its sub-devices and the chains of its components.</summary>
public static class ChainMath
{
    /// <summary>The device with <paramref name="id"/> anywhere in <paramref name="chain"/>, nested ones included; null if none.</summary>
    public static ChainDevice? DeviceById(List<ChainDevice>? chain, Guid id)
    {
        if (chain is null) return null;
        foreach (var device in chain)
            if (PathTo(device, id) is { } path) return path[^1];
        return null;
    }

    /// <summary>The devices from <paramref name="root"/> down to the one with <paramref name="id"/>, both included; null if not found.</summary>
    public static List<ChainDevice>? PathTo(ChainDevice root, Guid id)
    {
        if (root.Id == id) return new List<ChainDevice> { root };
        foreach (var child in Children(root))
        {
            if (PathTo(child, id) is { } below)
            {
                below.Insert(0, root);
                return below;
            }
        }
        return null;
    }

    /// <summary>The path from <paramref name="root"/> to each of its descendants, depth first (the root alone is not listed).</summary>
    public static IEnumerable<List<ChainDevice>> DescendantPaths(ChainDevice root)
    {
        foreach (var child in Children(root))
        {
            yield return new List<ChainDevice> { root, child };
            foreach (var below in DescendantPaths(child))
            {
                below.Insert(0, root);
                yield return below;
            }
        }
    }

    /// <summary>The pattern editor of the channel's instrument; the piano roll when it names none.</summary>
    public static PatternEditorKind ChannelPatternEditor(Channel channel) =>
        channel.Chain.Find(d => d.Kind == ChainDeviceKind.Instrument)?.PatternEditor ?? PatternEditorKind.PianoRoll;

    /// <summary>The channel whose chain holds the device <paramref name="deviceId"/>, nested or not.</summary>
    internal static (Channel? Channel, ChainDevice? Device) Find(Song song, Guid channelId, Guid deviceId)
    {
        var channel = song.Channels.Find(c => c.Id == channelId);
        return (channel, DeviceById(channel?.Chain, deviceId));
    }

    private static IEnumerable<ChainDevice> Children(ChainDevice device)
    {
        foreach (var sub in device.SubDevices) yield return sub;
        foreach (var component in device.Components)
            foreach (var nested in component.Chain) yield return nested;
    }
}
