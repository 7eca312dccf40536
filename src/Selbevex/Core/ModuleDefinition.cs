namespace Selbevex.Core;

/// <summary>A module's blueprint: the component graph a device is built from.</summary>
public class ModuleDefinition
{
    /// <summary>Stable identity.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Name shown in the library.</summary>
    public string Name { get; set; } = "";

    /// <summary>Library category.</summary>
    public string Category { get; set; } = "";

    /// <summary>Polyphony limit.</summary>
    public int MaxVoices { get; set; }

    /// <summary>Where the definition came from; null for one made here.</summary>
    public ModuleOrigin? Origin { get; set; }

    /// <summary>SoundFonts the graph uses.</summary>
    public List<SoundFontEntry> SoundFonts { get; set; } = new();

    /// <summary>The graph's components.</summary>
    public List<ModuleInstance> Components { get; set; } = new();

    /// <summary>Pattern editor of an instrument built from this definition.</summary>
    public PatternEditorKind? PatternEditor { get; set; }

    /// <summary>Connections between component ports.</summary>
    public List<Wire> Wires { get; set; } = new();

    /// <summary>Ports the module exposes beyond its components'.</summary>
    public List<PortDescriptor> CustomPorts { get; set; } = new();

    /// <summary>Text shown with the module.</summary>
    public string Description { get; set; } = "";

    /// <summary>Image asset shown as channel art.</summary>
    public Guid? ChannelArtAssetId { get; set; }

    /// <summary>A copy sharing this definition's lists.</summary>
    public ModuleDefinition ShallowCopy() => (ModuleDefinition)MemberwiseClone();
}

/// <summary>Where a definition came from.</summary>
public class ModuleOrigin
{
    /// <summary>The store version it was published as.</summary>
    public ModuleRef? PublishedAs { get; set; }

    /// <summary>True when its author opened it for editing: set only when the package opens under the author grant,
    /// never read from or written to a file.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool OpenedByAuthor { get; set; }
}

/// <summary>A SoundFont: embedded bytes or the key of a built-in one.</summary>
public class SoundFontEntry
{
    /// <summary>Stable identity.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Embedded SoundFont bytes.</summary>
    public byte[]? Data { get; set; }

    /// <summary>Key of a built-in SoundFont.</summary>
    public string? BuiltInKey { get; set; }
}

/// <summary>One port of a module.</summary>
public class PortDescriptor(string id, string name, PortDirection direction, PortKind kind, List<string>? formats = null)
{
    /// <summary>Port id, as wires name it.</summary>
    public string Id { get; } = id;

    /// <summary>Name shown to the user.</summary>
    public string Name { get; } = name;

    /// <summary>In or out.</summary>
    public PortDirection Direction { get; } = direction;

    /// <summary>Signal kind.</summary>
    public PortKind Kind { get; } = kind;

    /// <summary>Content formats a content port accepts.</summary>
    public List<string> Formats { get; } = formats ?? new();
}

/// <summary>Port direction.</summary>
public enum PortDirection
{
    /// <summary>Receives.</summary>
    Input,
    /// <summary>Sends.</summary>
    Output,
}

/// <summary>Port signal kind.</summary>
public enum PortKind
{
    /// <summary>Audio.</summary>
    Audio,
    /// <summary>Control values.</summary>
    Control,
    /// <summary>A content item.</summary>
    Content,
}
