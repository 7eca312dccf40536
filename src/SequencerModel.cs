using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

/// <summary>The sequencer's model: the song it arranges, which is the repository's current song, the selected
/// clips and one block per placed clip.</summary>
public sealed class SequencerModel
{
    private static readonly SequencerModel current = new();
    private readonly HashSet<Guid> selected = new();
    private List<SequencerBlockVm> blocks = new();
    private (Song? Song, long Revision, int Selection) builtFor;
    private int selection;

    /// <summary>The studio's model.</summary>
    public static SequencerModel Current() => current;

    /// <summary>The song, or null before one is loaded.</summary>
    public Song? Song => SongRepository.Song;

    /// <summary>The blocks as of the last <see cref="Refresh"/>.</summary>
    public IEnumerable<SequencerBlockVm> Blocks => blocks;

    /// <summary>Selects only <paramref name="clip"/>, or nothing for null.</summary>
    public void Select(LoopClip? clip)
    {
        selected.Clear();
        if (clip != null) selected.Add(clip.Id);
        selection++;
    }

    /// <summary>Rebuilds the blocks when the song, its edits or the selection changed; true when it did. A pattern
    /// clip's face is brought up to date here, so its waveform arrives through the repository's face pumps.</summary>
    public bool Refresh()
    {
        var song = Song;
        var key = (song, SongRepository.CurrentHistory?.Revision ?? 0, selection);
        if (key == builtFor) return false;
        builtFor = key;
        var built = new List<SequencerBlockVm>();
        for (var row = 0; song != null && row < song.Channels.Count; row++)
        {
            var channel = song.Channels[row];
            foreach (var clip in channel.Clips)
            {
                var pattern = clip.PatternId is { } pid ? song.Patterns.Find(p => p.Id == pid) : null;
                var loopKey = NaiveSongRenderer.LoopKey(clip);
                WaveformSourceId? wave = null, tail = null;
                if (pattern != null)
                {
                    wave = new WaveformSourceId(SongRepository.InvalidatePatternFace(pattern, channel, clip), 0);
                    tail = PatternTailWaveformSource.TailId(pattern.Id);
                }
                else if (loopKey is { } lk)
                {
                    SongRepository.EnsureWaveformSource(lk, clip.Slice);
                    wave = new WaveformSourceId(lk, Math.Clamp(clip.Slice, 0, 3));
                }
                built.Add(new SequencerBlockVm
                {
                    Clip = clip, Channel = row, OwnerRow = row, Bar = clip.Bar, LengthBars = clip.LengthBars,
                    Selected = selected.Contains(clip.Id), TileLengthBars = pattern?.LengthBars ?? 1,
                    LoopKey = loopKey, WaveSource = wave, TailWaveSource = tail,
                });
            }
        }
        blocks = built;
        return true;
    }
}
