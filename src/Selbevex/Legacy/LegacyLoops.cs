namespace Selbevex.Legacy;

/// <summary>A loop-pack channel type (drums, bass, ...) with the packs that hold loops of it.</summary>
public sealed class LegacyChannelType
{
    /// <summary>Type name as the pack tables write it.</summary>
    public string Name { get; init; } = "";

    /// <summary>Name shown to the user.</summary>
    public string PrettyName { get; init; } = "";

    /// <summary>Name of the product the type was loaded from.</summary>
    public string PackName { get; init; } = "";

    /// <summary>Packs with loops of this type.</summary>
    public List<LegacyLoopPack> Packs { get; } = new();
}

/// <summary>One pack inside a channel type.</summary>
public sealed class LegacyLoopPack
{
    /// <summary>The pack's loops.</summary>
    public List<LegacyLoop> Loops { get; } = new();
}

/// <summary>One loop of a legacy pack.</summary>
public sealed class LegacyLoop
{
    /// <summary>Archive-unique id.</summary>
    public Guid BetterId { get; init; }

    /// <summary>Historical id; several packs may share one.</summary>
    public Guid Id { get; init; }

    /// <summary>Loop name.</summary>
    public string Name { get; init; } = "";

    /// <summary>File inside the pack (".wv" or another format).</summary>
    public string Path { get; init; } = "";

    /// <summary>Channel type, as <see cref="Packs.LegacyPackLibrary.ChannelTypeIdFor"/> numbers it.</summary>
    public int ChannelTypeId { get; init; }

    /// <summary>The pack the loop belongs to.</summary>
    public Guid LoopPackId { get; init; }
}
