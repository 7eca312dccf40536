namespace Selbevex.Services;

/// <summary>A place waves come from (dropped files, recordings, sample services).</summary>
public interface IWaveSource
{
    /// <summary>How it searches.</summary>
    WaveSearchType SearchType { get; }

    /// <summary>Whether it can be browsed without a query.</summary>
    bool SupportsBrowse { get; }

    /// <summary>Browses its waves.</summary>
    Task<WaveResults> BrowseAsync(WaveQuery query, CancellationToken cancellationToken = default);

    /// <summary>Searches its waves.</summary>
    Task<WaveResults> SearchAsync(WaveQuery query, CancellationToken cancellationToken = default);

    /// <summary>The audition audio of an item, or null.</summary>
    Task<WaveAudio> GetPreviewAsync(WaveItem item, CancellationToken cancellationToken = default);

    /// <summary>The full audio of an item, or null.</summary>
    Task<WaveAudio> GetAudioAsync(WaveItem item, CancellationToken cancellationToken = default);
}

/// <summary>A service that turns a drag handle into a local file.</summary>
public interface IDragSource
{
    /// <summary>The local path of the dragged item, or null when it cannot be had.</summary>
    Task<string> ResolveDragAsync(string id, CancellationToken cancellationToken);
}

/// <summary>A service that imports songs from files.</summary>
public interface ISongImporter
{
    /// <summary>The extensions it takes (".ext", any case).</summary>
    IEnumerable<string> ImportExtensions { get; }
}

/// <summary>How a source searches.</summary>
public enum WaveSearchType
{
    /// <summary>By audio (the item itself is the query).</summary>
    AudioDriven,
}

/// <summary>One-shot or loop.</summary>
public enum WaveShape
{
    /// <summary>Plays once.</summary>
    OneShot,
}

/// <summary>A licence tier.</summary>
public enum LicenceTier
{
    /// <summary>Not known.</summary>
    Unknown,
    /// <summary>The user holds the rights.</summary>
    UserProvided,
}

/// <summary>Licence metadata of a wave.</summary>
public class WaveLicence
{
    /// <summary>A wave whose licence is not known.</summary>
    public static WaveLicence Unknown { get; } = new() { Tier = LicenceTier.Unknown, Name = "Unknown licence", Details = "" };

    /// <summary>Tier.</summary>
    public LicenceTier Tier { get; set; }

    /// <summary>Short name.</summary>
    public string Name { get; set; } = "";

    /// <summary>What it allows.</summary>
    public string Details { get; set; } = "";
}

/// <summary>One wave offered by a source.</summary>
public class WaveItem
{
    /// <summary>Source-unique id.</summary>
    public string Id { get; set; } = "";

    /// <summary>Display name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Who made it.</summary>
    public string Author { get; set; } = "";

    /// <summary>One-shot or loop.</summary>
    public WaveShape Shape { get; set; }

    /// <summary>Tempo, when known.</summary>
    public float? Bpm { get; set; }

    /// <summary>Musical key ("F#m"), when known.</summary>
    public string? Key { get; set; }

    /// <summary>Licence.</summary>
    public WaveLicence Licence { get; set; } = WaveLicence.Unknown;

    /// <summary>The source's own handle of the item.</summary>
    public object? Handle { get; set; }
}

/// <summary>A browse or search query.</summary>
public class WaveQuery;

/// <summary>Browse or search results; empty when new.</summary>
public class WaveResults;

/// <summary>Decoded audio of a wave item.</summary>
public class WaveAudio
{
    /// <summary>Left samples.</summary>
    public short[] Left { get; set; } = [];

    /// <summary>Right samples.</summary>
    public short[] Right { get; set; } = [];

    /// <summary>Sample rate.</summary>
    public int SampleRate { get; set; }

    /// <summary>ACID tempo tags of the file, or null.</summary>
    public AcidInfo? Acid { get; set; }
}

/// <summary>ACID loop tags of a WAV: beats and tempo.</summary>
public sealed record AcidInfo(int Beats, float Bpm);
