namespace Selbevex.Core;

/// <summary>The song's sample slots; a slot's index is what sample-editor notes play.</summary>
public class WaveBank
{
    /// <summary>The slots in order.</summary>
    public List<WaveBankEntry> Entries { get; set; } = new();
}

/// <summary>One wave-bank slot: embedded PCM or a pack-loop reference, with tempo metadata.</summary>
public class WaveBankEntry
{
    /// <summary>Stable identity, made at construction.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Name shown in the wave picker.</summary>
    public string Name { get; set; } = "";

    /// <summary>Embedded audio: 16-bit little-endian stereo, interleaved.</summary>
    public byte[]? Pcm { get; set; }

    /// <summary>Embedded audio as WavPack bytes.</summary>
    public byte[]? PcmWv { get; set; }

    /// <summary>Sample rate of the embedded audio.</summary>
    public int SampleRate { get; set; }

    /// <summary>Pack of a referenced loop.</summary>
    public Guid? PackId { get; set; }

    /// <summary>Referenced pack loop.</summary>
    public Guid? LoopId { get; set; }

    /// <summary>Channel type of the referenced loop, to pick among loops sharing a legacy id.</summary>
    public string? SourceChannelType { get; set; }

    /// <summary>Whether playback normalises the slot's level.</summary>
    public bool Normalize { get; set; }

    /// <summary>Length in bars as the source declared it.</summary>
    public double? DeclaredBars { get; set; }

    /// <summary>Tempo of the source audio.</summary>
    public double? SourceBpm { get; set; }

    /// <summary>Where <see cref="SourceBpm"/> came from (file tag, detection, user).</summary>
    public string? BpmSource { get; set; }
}

/// <summary>A pattern's render kept in the song: body peaks and tail PCM, each with the checksum it was made for.</summary>
public class PatternRenderCacheEntry
{
    /// <summary>The pattern rendered.</summary>
    public Guid PatternId { get; set; }

    /// <summary>Checksum of the body render.</summary>
    public long BodyChecksum { get; set; }

    /// <summary>Min/max peak pairs of the body.</summary>
    public float[] BodyPeaksMinMax { get; set; } = Array.Empty<float>();

    /// <summary>Checksum of the tail render.</summary>
    public long TailChecksum { get; set; }

    /// <summary>Sample rate of the tail PCM.</summary>
    public int TailSampleRate { get; set; }

    /// <summary>Tail PCM, left.</summary>
    public short[]? TailPcmLeft { get; set; }

    /// <summary>Tail PCM, right.</summary>
    public short[]? TailPcmRight { get; set; }
}
