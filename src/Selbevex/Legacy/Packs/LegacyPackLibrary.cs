namespace Selbevex.Legacy.Packs;

/// <summary>The legacy pack tables: channel types numbered by their place in the table.</summary>
public static class LegacyPackLibrary
{
    private static readonly string[] channelTypes =
    {
        "drums", "bass", "guitar", "keys", "synth", "strings", "brass", "vocals", "fx", "percussion",
    };

    /// <summary>The id of a channel type name (case-insensitive), or -1 for a name not in the table.</summary>
    public static int ChannelTypeIdFor(string typeName) =>
        Array.FindIndex(channelTypes, t => t.Equals(typeName?.Trim(), StringComparison.OrdinalIgnoreCase));
}
