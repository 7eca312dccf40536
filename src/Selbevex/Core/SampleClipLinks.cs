namespace Selbevex.Core;

/// <summary>Repairs the links between clips, patterns and the song's lists before a song is rendered.</summary>
public static class SampleClipLinks
{
    /// <summary>
    /// Fills lists a file left out and drops clips whose pattern is gone, so the renderer never
    /// follows a dangling link. Notes that name a slot past the bank stay; they play nothing.
    /// </summary>
    public static void Normalize(Song song)
    {
        song.Channels ??= new();
        song.Patterns ??= new();
        song.WaveBank ??= new();
        song.WaveBank.Entries ??= new();
        song.ModuleDefinitions ??= new();
        song.PatternRenderCache ??= new();
        song.Content ??= new();
        song.SoundFonts ??= new();
        var patterns = new HashSet<Guid>(song.Patterns.Select(p => p.Id));
        foreach (var channel in song.Channels)
        {
            channel.Chain ??= new();
            channel.Clips ??= new();
            int dropped = channel.Clips.RemoveAll(c => c.PatternId is Guid id && !patterns.Contains(id));
            if (dropped > 0)
                Console.WriteLine($"[song] dropped {dropped} clip(s) of \"{channel.Name}\" whose pattern is gone");
        }
    }
}
