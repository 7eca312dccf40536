using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// While a song has unsaved changes, keep a restorable copy of it in the data root's
/// <c>recovery</c> folder: one project bundle plus a small metadata record describing where
/// it came from (its .ezproj path or service location), so it can be restored after a crash
/// or force-close.
///
/// Written only when <see cref="SongRepository.DirtyMarker"/> has changed since the last
/// write, and removed once the song is clean again.
/// </summary>
public static class AutosaveRecovery
{
    private static RecoveryCopyWriter? writer;
    /// <summary>
    /// Created lazily, so Use must be called before the first recovery call, or the copy lands
    /// under the default root.
    /// </summary>
    private static RecoveryCopyWriter Writer => writer ??= new RecoveryCopyWriter(AppDataRoot.Folder("recovery"));
    private static object? lastMarker;
    private static Task<bool>? pending;
    private static object? pendingMarker;

    /// <summary>The kept toast offering a copy left by a crash: while it is up no copy is written, and removing the copy
    /// takes it down.</summary>
    public static Toast? Offer { get; set; }

    private static string SongFile => Writer.SongFile;
    private static string MetaFile => Writer.MetaFile;

    public sealed class Info
    {
        /// <summary>Song display name at save time.</summary>
        public string Name { get; set; } = "";
        /// <summary>Full .ezproj path this copy came from (empty for unsaved songs).</summary>
        public string ProjectPath { get; set; } = "";
        public string ServiceId { get; set; } = "";
        public string ServicePath { get; set; } = "";
        public string SavedAtUtc { get; set; } = "";
    }

    /// <summary>Writes a new copy when the song is dirty and has changed since the last write.</summary>
    public static void WriteIfChanged()
    {
        try
        {
            // A copy left by an earlier crash stays as it is while it is on offer.
            if (Offer != null && Toasts.Kept.Contains(Offer)) return;
            // Clears only a copy this process began.
            if (!SongRepository.IsSongDirty && Writer.Owned)
            {
                Clear();
                Console.WriteLine("[recovery] song is clean again; removed its recovery copy");
                return;
            }
            // A finished write that committed records the marker it saved.
            if (pending != null && pending.IsCompleted)
            {
                // A write that was cancelled or failed leaves lastMarker unchanged, so the same
                // state is tried again on the next call.
                if (pending.Result) lastMarker = pendingMarker;
                pending = null;
                pendingMarker = null;
            }
            // At most one write is in flight; changes made meanwhile are picked up by a later
            // call.
            if (pending != null) return;

            var song = SongRepository.Song;
            if (song is null || !SongRepository.IsSongDirty) return;

            var marker = SongRepository.DirtyMarker;
            // The marker captures the song, next-undo edit and revisions; an equal marker means
            // nothing new to save.
            if (Equals(marker, lastMarker)) return;

            var captureStart = Stopwatch.GetTimestamp();
            // Runs on the calling thread. The large arrays are deferred to the worker, per the log
            // below.
            var capture = SongSerializer.Capture(song);
            var capturedMs = Stopwatch.GetElapsedTime(captureStart).TotalMilliseconds;
            var meta = new Info
            {
                Name = string.IsNullOrWhiteSpace(song.Name) ? "Untitled" : song.Name,
                ProjectPath = SongRepository.CurrentProjectPath ?? "",
                ServiceId = SongRepository.CurrentServiceId ?? "",
                ServicePath = SongRepository.CurrentServicePath ?? "",
                SavedAtUtc = DateTime.UtcNow.ToString("o")
            };
            pending = Writer.TryStart(capture, JsonSerializer.Serialize(meta));
            // A null task means the writer was busy, so no marker is recorded and this state is
            // retried later.
            pendingMarker = pending != null ? marker : null;
            Console.WriteLine($"[recovery] captured in {capturedMs.ToString("0.0", CultureInfo.InvariantCulture)} ms on the game thread " +
                              $"({capture.SkeletonBytes / 1024} KB now, {capture.DeferredArrays} arrays left to the worker)");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[recovery] write failed: {ex.Message}");
        }
    }

    public static void Clear() => Clear(TimeSpan.Zero);

    /// <summary>
    /// Removes the copy and invalidates any write still running. A worker normally needs no wait:
    /// the generation is checked again immediately before the two-file commit.
    /// </summary>
    public static void Clear(TimeSpan settle)
    {
        // Drops the marker, so the next dirty state always writes a fresh copy.
        lastMarker = null;
        pending = null;
        pendingMarker = null;
        Writer.Clear(settle);
        Offer?.Dismiss();
    }

    /// <summary>Recovery copy still on disk (left by a crash/force-close), if any.</summary>
    public static Info? Pending()
    {
        try
        {
            if (!File.Exists(SongFile)) return null;
            if (File.Exists(MetaFile))
            {
                Info? meta = null;
                try { meta = JsonSerializer.Deserialize<Info>(File.ReadAllText(MetaFile)); }
                catch (JsonException ex) { Console.WriteLine($"[recovery] metadata unreadable: {ex.Message}"); }
                if (meta is not null) return meta;
            }
            // A bundle without readable metadata is still offered for restore, under a generic
            // name.
            return new Info { Name = "Recovered song" }; // file survived without its metadata
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[recovery] read failed: {ex.Message}");
            return null;
        }
    }

    public static byte[]? ReadBytes()
    {
        try { return File.Exists(SongFile) ? File.ReadAllBytes(SongFile) : null; }
        catch { return null; }
    }
}
