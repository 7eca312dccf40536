namespace Selbevex.Core;

/// <summary>
/// A device in a channel chain: a graph of components joined by wires, built from a module definition.
/// Devices nest through <see cref="SubDevices"/> and through the chains of their components.
/// </summary>
public class ChainDevice
{
    /// <summary>Stable identity.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Name shown in the chain.</summary>
    public string Name { get; set; } = "";

    /// <summary>Instrument or effect.</summary>
    public ChainDeviceKind Kind { get; set; }

    /// <summary>Dry/wet mix, 0..1.</summary>
    public float Mix { get; set; } = 1;

    /// <summary>Polyphony limit.</summary>
    public int MaxVoices { get; set; }

    /// <summary>Knob values by component slot, then param id, kept for a linked store module.</summary>
    public Dictionary<string, Dictionary<string, float>>? RefState { get; set; }

    /// <summary>Link to a store product version; null for the song's own copy.</summary>
    public ModuleRef? Ref { get; set; }

    /// <summary>The preset a linked device was set to.</summary>
    public Preset? RefPreset { get; set; }

    /// <summary>The definition this device was built from.</summary>
    public Guid? SourceDefinitionId { get; set; }

    /// <summary>The graph's components.</summary>
    public List<ModuleInstance> Components { get; set; } = new();

    /// <summary>Connections between component ports.</summary>
    public List<Wire> Wires { get; set; } = new();

    /// <summary>Nested devices.</summary>
    public List<ChainDevice> SubDevices { get; set; } = new();

    /// <summary>Ports the device exposes beyond its type's own.</summary>
    public List<PortDescriptor> CustomPorts { get; set; } = new();

    /// <summary>Editor for patterns on this instrument's channel; null for the default.</summary>
    public PatternEditorKind? PatternEditor { get; set; }
}

/// <summary>What a device does in a chain.</summary>
public enum ChainDeviceKind
{
    /// <summary>Makes sound from notes.</summary>
    Instrument,
    /// <summary>Processes the sound before it.</summary>
    Effect,
}

/// <summary>A component in a device graph: a module type with params, optional content/script and a nested chain.</summary>
public class ModuleInstance
{
    /// <summary>Stable identity within the song.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Name shown on the panel.</summary>
    public string Name { get; set; } = "";

    /// <summary>Parameter values by param id.</summary>
    public Dictionary<string, float> Params { get; set; } = new();

    /// <summary>Module type, e.g. "synth.osc", "content.item", "script.lua".</summary>
    public string ModuleTypeId { get; set; } = "";

    /// <summary>Content item a "content.item" component points at.</summary>
    public Guid? ContentItemId { get; set; }

    /// <summary>Pack of <see cref="ContentItemId"/>.</summary>
    public Guid? ContentPackId { get; set; }

    /// <summary>File attached to a script component.</summary>
    public LuaComponentFile? LuaFile { get; set; }

    /// <summary>Source of a script component.</summary>
    public string? LuaSource { get; set; }

    /// <summary>SoundFont a SoundFont player uses.</summary>
    public Guid? SoundFontId { get; set; }

    /// <summary>Devices nested in this component (lanes, bands); never null.</summary>
    public List<ChainDevice> Chain { get; set; } = new();
}

/// <summary>A connection from one component to an input port of another.</summary>
public class Wire
{
    /// <summary>Source component.</summary>
    public Guid FromModuleId { get; set; }

    /// <summary>Destination component.</summary>
    public Guid ToModuleId { get; set; }

    /// <summary>Destination port.</summary>
    public string ToPortId { get; set; } = "";
}

/// <summary>A file attached to a script component.</summary>
public class LuaComponentFile
{
    /// <summary>File name.</summary>
    public string Name { get; set; } = "";

    /// <summary>The file's bytes (a copied sample: 16-bit stereo PCM).</summary>
    public byte[]? Data { get; set; }

    /// <summary>Sample rate of copied PCM.</summary>
    public int SampleRate { get; set; }
}

/// <summary>A device's link to a version of a store product.</summary>
public record ModuleRef
{
    /// <summary>Product code.</summary>
    public string ProductCode { get; init; } = "";

    /// <summary>Product name.</summary>
    public string Name { get; init; } = "";

    /// <summary>Author's name.</summary>
    public string AuthorName { get; init; } = "";

    /// <summary>The published module's id.</summary>
    public Guid ModuleId { get; init; }

    /// <summary>The version the device holds.</summary>
    public int Version { get; init; }

    /// <summary>How the device follows newer versions.</summary>
    public ModulePinPolicy PinPolicy { get; init; }

    /// <summary>What the version's licence permits, as the installed index lists it; null when it does not say.</summary>
    public ModulePermissions? Permissions { get; init; }

    /// <summary>The version a song-open prompt last offered; 0 = none.</summary>
    public int UpdatePromptedVersion { get; init; }
}

/// <summary>How a device follows store versions.</summary>
public enum ModulePinPolicy
{
    /// <summary>Exactly the version held.</summary>
    Exact,
    /// <summary>Stays on its version until the user upgrades.</summary>
    Strict,
    /// <summary>Moves to non-breaking updates by itself.</summary>
    FollowSafeUpdates,
    /// <summary>Takes any newer version.</summary>
    AnyVersion,
}

/// <summary>What a module's licence permits; a new value permits everything.</summary>
public record ModulePermissions
{
    /// <summary>No restrictions.</summary>
    public static ModulePermissions Open { get; } = new();

    /// <summary>Whether a licensee may open the device graph.</summary>
    public bool OpenGraph { get; init; } = true;

    /// <summary>Whether a licensee may edit the panel.</summary>
    public bool EditPanel { get; init; } = true;

    /// <summary>Whether a licensee may embed the module in a module of their own.</summary>
    public bool Embed { get; init; } = true;
}

/// <summary>A saved device preset.</summary>
public class Preset
{
    /// <summary>Stable identity.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Name shown in menus.</summary>
    public string Name { get; set; } = "";

    /// <summary>The module type the preset is for.</summary>
    public string TargetTypeId { get; set; } = "";

    /// <summary>Folder in the preset menu; "" = top level, <see cref="PresetFolders.Unsorted"/> = not yet filed.</summary>
    public string Folder { get; set; } = "";

    /// <summary>Param values by component slot, then param id.</summary>
    public Dictionary<string, Dictionary<string, float>> Values { get; set; } = new();
}

/// <summary>A song's reference to a content-pack item.</summary>
public class ContentRef
{
    /// <summary>The item.</summary>
    public Guid ItemId { get; set; }

    /// <summary>Item name.</summary>
    public string Name { get; set; } = "";
}
