using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>Detects an imported sample's tempo off the UI thread and stamps it on the entry once done.</summary>
public static class SampleTempoBackground
{
    private static readonly List<(EditHistory History, Guid EntryId, IEdit? Import, Task<SampleTempoResult> Detect)> pending = new();

    /// <summary>Starts detection for the entry the newest step of <paramref name="history"/> brought in.</summary>
    public static void StampAfter(EditHistory history, Guid entryId, Func<SampleTempoInput> input) =>
        pending.Add((history, entryId, history.NextUndo, SongRepository.DetectTempoAsync(input)));

    /// <summary>Once a frame on the UI thread: applies finished detections (to the import's own undo step while it
    /// is still the newest; an entry undone meanwhile is skipped).</summary>
    public static void Pump()
    {
        for (int i = 0; i < pending.Count; i++)
        {
            var (history, entryId, import, detect) = pending[i];
            if (!detect.IsCompleted) continue;
            pending.RemoveAt(i--);
            if (detect.Result is not { Bpm: > 0 } found || !history.Song.WaveBank.Entries.Exists(e => e.Id == entryId)) continue;
            var edit = new SetWaveBankEntryTempoEdit(entryId, found.Bars, found.Bpm, "detected", false);
            if (ReferenceEquals(history.NextUndo, import)) history.Amend(edit);
            else history.Do(edit);
            Console.WriteLine($"[tempo] detected {found.Bpm:0.#} bpm ({found.Bars:0.##} bars)");
        }
    }
}
