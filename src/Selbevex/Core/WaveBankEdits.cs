namespace Selbevex.Core;

/// <summary>Appends a wave-bank entry.</summary>
public class AddWaveBankEntryEdit(WaveBankEntry entry) : IEdit
{
    /// <inheritdoc/>
    public string Description => $"add \"{entry.Name}\" to the wave bank";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        if (EditTargets.Entry(song, entry.Id) is not null) return $"Could not {Description}: it is already there.";
        song.WaveBank.Entries.Add(entry);
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song) => song.WaveBank.Entries.Remove(entry);
}

/// <summary>Removes a wave-bank entry; later slots shift down, and undo puts it back in its slot.</summary>
public class RemoveWaveBankEntryEdit(Guid entryId) : IEdit
{
    private WaveBankEntry? removed;
    private int index;

    /// <inheritdoc/>
    public string Description => removed is null ? "remove wave-bank entry" : $"remove \"{removed.Name}\" from the wave bank";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        index = song.WaveBank.Entries.FindIndex(e => e.Id == entryId);
        if (index < 0) return EditTargets.Gone(this, "wave-bank entry");
        removed = song.WaveBank.Entries[index];
        song.WaveBank.Entries.RemoveAt(index);
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        if (removed is not null) song.WaveBank.Entries.Insert(Math.Min(index, song.WaveBank.Entries.Count), removed);
    }
}

/// <summary>
/// Swaps an entry's audio in place, keeping its id, name and normalise choice. The tempo of the
/// old audio is cleared with it; the caller amends the new audio's tempo.
/// </summary>
public class ReplaceWaveBankEntryAudioEdit : IEdit
{
    private readonly Audio after;
    private Audio before;

    private ReplaceWaveBankEntryAudioEdit(Guid entryId, Audio after)
    {
        EntryId = entryId;
        this.after = after;
    }

    /// <summary>Replaces the audio with embedded 16-bit stereo PCM.</summary>
    public static ReplaceWaveBankEntryAudioEdit Embedded(Guid entryId, byte[] pcm, int sampleRate) =>
        new(entryId, new Audio(pcm, null, sampleRate, null, null, null, null, null, null));

    /// <summary>Replaces the audio with a reference to a pack loop.</summary>
    public static ReplaceWaveBankEntryAudioEdit PackReferenced(Guid entryId, Guid? packId, Guid loopId) =>
        new(entryId, new Audio(null, null, 0, packId, loopId, null, null, null, null));

    /// <summary>The entry changed.</summary>
    public Guid EntryId { get; }

    /// <inheritdoc/>
    public string Description => "replace wave-bank audio";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        var entry = EditTargets.Entry(song, EntryId);
        if (entry is null) return EditTargets.Gone(this, "wave-bank entry");
        before = Audio.Of(entry);
        after.Into(entry);
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        if (EditTargets.Entry(song, EntryId) is { } entry) before.Into(entry);
    }

    private readonly record struct Audio(byte[]? Pcm, byte[]? PcmWv, int SampleRate, Guid? PackId, Guid? LoopId,
        string? SourceChannelType, double? DeclaredBars, double? SourceBpm, string? BpmSource)
    {
        public static Audio Of(WaveBankEntry e) =>
            new(e.Pcm, e.PcmWv, e.SampleRate, e.PackId, e.LoopId, e.SourceChannelType, e.DeclaredBars, e.SourceBpm, e.BpmSource);

        public void Into(WaveBankEntry e)
        {
            (e.Pcm, e.PcmWv, e.SampleRate, e.PackId, e.LoopId) = (Pcm, PcmWv, SampleRate, PackId, LoopId);
            (e.SourceChannelType, e.DeclaredBars, e.SourceBpm, e.BpmSource) = (SourceChannelType, DeclaredBars, SourceBpm, BpmSource);
        }
    }
}

/// <summary>Turns an entry's normalising on or off.</summary>
public class SetWaveBankEntryNormalizeEdit(Guid entryId, bool normalize) : IEdit
{
    private bool before;

    /// <summary>The entry changed.</summary>
    public Guid EntryId { get; } = entryId;

    /// <inheritdoc/>
    public string Description => normalize ? "normalise" : "stop normalising";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        var entry = EditTargets.Entry(song, EntryId);
        if (entry is null) return EditTargets.Gone(this, "wave-bank entry");
        before = entry.Normalize;
        entry.Normalize = normalize;
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        if (EditTargets.Entry(song, EntryId) is { } entry) entry.Normalize = before;
    }
}

/// <summary>
/// Sets an entry's tempo. A declared tempo (from the file or the user) sets the bars too; a
/// detected one (<c>declared</c> false) sets only the source BPM and where it came from.
/// </summary>
public class SetWaveBankEntryTempoEdit(Guid entryId, double? declaredBars, double? sourceBpm, string? bpmSource, bool declared) : IEdit
{
    private (double? Bars, double? Bpm, string? Source) before;

    /// <inheritdoc/>
    public string Description => "set sample tempo";

    /// <inheritdoc/>
    public string? Apply(Song song)
    {
        var entry = EditTargets.Entry(song, entryId);
        if (entry is null) return EditTargets.Gone(this, "wave-bank entry");
        before = (entry.DeclaredBars, entry.SourceBpm, entry.BpmSource);
        if (declared) entry.DeclaredBars = declaredBars;
        (entry.SourceBpm, entry.BpmSource) = (sourceBpm, bpmSource);
        return null;
    }

    /// <inheritdoc/>
    public void Revert(Song song)
    {
        if (EditTargets.Entry(song, entryId) is { } entry)
            (entry.DeclaredBars, entry.SourceBpm, entry.BpmSource) = before;
    }
}
