namespace Selbevex.Core;

/// <summary>The song document: channels, patterns, wave bank, module definitions and render cache.</summary>
public class Song
{
    /// <summary>Title shown to the user.</summary>
    public string Name { get; set; } = "";

    /// <summary>Who made the song.</summary>
    public string Author { get; set; } = "";

    /// <summary>Tempo in beats per minute.</summary>
    public double Bpm { get; set; } = 120;

    /// <summary>The channels, top to bottom.</summary>
    public List<Channel> Channels { get; set; } = new();

    /// <summary>Every pattern the clips may place.</summary>
    public List<Pattern> Patterns { get; set; } = new();

    /// <summary>The song's sample slots.</summary>
    public WaveBank WaveBank { get; set; } = new();

    /// <summary>Whether loops are stretched to the song tempo.</summary>
    public bool TimeStretch { get; set; }

    /// <summary>Name of the pitch/stretch engine; null for the default.</summary>
    public string? PitchEngine { get; set; }

    /// <summary>Persisted pattern renders, reused while their checksums match.</summary>
    public List<PatternRenderCacheEntry> PatternRenderCache { get; set; } = new();

    /// <summary>The song's palette of module definitions.</summary>
    public List<ModuleDefinition> ModuleDefinitions { get; set; } = new();

    /// <summary>Content-pack items the song refers to.</summary>
    public List<ContentRef> Content { get; set; } = new();

    /// <summary>SoundFonts the song carries or names.</summary>
    public List<SoundFontEntry> SoundFonts { get; set; } = new();
}

/// <summary>One song channel: its device chain and the clips placed on it.</summary>
public class Channel
{
    /// <summary>Stable identity.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Name shown in the sequencer.</summary>
    public string Name { get; set; } = "";

    /// <summary>Devices in signal order: the instrument first, then effects.</summary>
    public List<ChainDevice> Chain { get; set; } = new();

    /// <summary>Clips placed on the arrangement.</summary>
    public List<LoopClip> Clips { get; set; } = new();
}

/// <summary>Channel queries.</summary>
public static class ChannelExtensions
{
    /// <summary>True when the channel plays its patterns through a module instrument (rather than only pack loops).</summary>
    public static bool IsModuleChannel(this Channel channel) =>
        channel.Chain.Exists(d => d.Kind == ChainDeviceKind.Instrument);
}
