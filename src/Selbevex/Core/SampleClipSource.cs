namespace Selbevex.Core;

/// <summary>The part of a wave-bank entry a sample clip plays: a frame region, maybe reversed, with an optional
///  intro (the part before the loop point) in front of it.</summary>
public class SampleClipSource
{
    /// <summary>The bank entry.</summary>
    public Guid EntryId { get; set; }

    /// <summary>First frame of the region.</summary>
    public long Start { get; set; }

    /// <summary>Frames in the region; null for the rest of the entry.</summary>
    public long? Length { get; set; }

    /// <summary>Whether the region plays backwards.</summary>
    public bool Reverse { get; set; }

    /// <summary>First frame of the intro, which runs up to <see cref="Start"/>; null when there is none.</summary>
    public long? IntroStart { get; set; }
}
