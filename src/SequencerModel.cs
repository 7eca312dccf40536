using RalriTor.Data;
using Selbevex.Core;

namespace RalriTor;

/// <summary>The sequencer's model: the song it arranges, which is the repository's current song.</summary>
public sealed class SequencerModel
{
    private static readonly SequencerModel current = new();

    /// <summary>The studio's model.</summary>
    public static SequencerModel Current() => current;

    /// <summary>The song, or null before one is loaded.</summary>
    public Song? Song => SongRepository.Song;
}
