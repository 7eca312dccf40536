using System.Diagnostics;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// One worker, at most one active capture, and a latest-wins generation at the commit.
/// </summary>
public sealed class RecoveryCopyWriter
{
    private readonly object gate = new();
    private int generation;
    private Task<bool>? running;
    private volatile bool owned;

    public RecoveryCopyWriter(string directory)
    {
        Directory = directory ?? throw new ArgumentNullException(nameof(directory));
    }

    public string Directory { get; }
    public string SongFile => Path.Combine(Directory, "recovery.ezproj");
    public string MetaFile => Path.Combine(Directory, "recovery.json");

    /// <summary>True once a copy has been begun and not cleared. False after restart.</summary>
    public bool Owned => owned;

    /// <summary>True while a captured copy is still being written.</summary>
    public bool Busy { get { var active = running; return active is not null && !active.IsCompleted; } }

    /// <summary>
    /// Hands the capture to the worker immediately. Returns null when a write is still
    /// running.
    /// </summary>
    public Task<bool>? TryStart(SongCapture capture, string metaJson, Action? beforeCommit = null)
    {
        ArgumentNullException.ThrowIfNull(capture);
        // Returns null while a task is still running. This check is not under the lock, so callers
        // are expected to use one thread.
        if (Busy) return null;

        int startedUnder;
        // The generation captured here is compared again at commit; any Clear in between makes
        // this write discard itself.
        lock (gate) startedUnder = generation;
        owned = true;
        var task = Task.Run(() => Write(capture, metaJson ?? "", startedUnder, beforeCommit));
        running = task;
        return task;
    }

    private bool Write(SongCapture capture, string metaJson, int startedUnder, Action? beforeCommit)
    {
        var songTemp = SongFile + ".tmp";
        var metaTemp = MetaFile + ".tmp";
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            using (var stream = new FileStream(songTemp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            {
                capture.WriteTo(stream);
                // Flushed to disk before the rename, so a crash cannot publish a truncated bundle
                // under the final name.
                stream.Flush(true);
            }

            File.WriteAllText(metaTemp, metaJson);
            // Runs outside the lock, just before the generation check.
            beforeCommit?.Invoke();

            // Renaming two files is not atomic, so both names move under the same lock as Clear.
            // A clean copy removed between those two operations could otherwise reappear.
            lock (gate)
            {
                // A Clear happened after this write began: the temporary files are deleted and
                // nothing is published.
                if (generation != startedUnder)
                {
                    TryDelete(songTemp);
                    TryDelete(metaTemp);
                    return false;
                }
                File.Move(songTemp, SongFile, overwrite: true);
                // The song file is moved first, so a crash between the two moves leaves a new
                // bundle with old metadata, which Pending still reads.
                File.Move(metaTemp, MetaFile, overwrite: true);
            }
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[recovery] write failed: {ex.Message}");
            TryDelete(songTemp);
            TryDelete(metaTemp);
            return false;
        }
    }

    /// <summary>
    /// Bumps the generation before deleting, so an already-running worker cannot publish.
    /// A non-zero settle waits briefly for that stale worker.
    /// </summary>
    public void Clear(TimeSpan settle = default)
    {
        lock (gate)
        {
            // Incremented under the same lock the commit uses, so a rename is ordered either
            // wholly before this clear or rejected after it.
            generation++;
            owned = false;
            try { if (File.Exists(SongFile)) File.Delete(SongFile); }
            catch (Exception ex) { Console.WriteLine($"[recovery] could not remove the recovery copy: {ex.Message}"); }
            try { if (File.Exists(MetaFile)) File.Delete(MetaFile); }
            catch (Exception ex) { Console.WriteLine($"[recovery] could not remove the recovery metadata: {ex.Message}"); }
        }

        // The lock already ordered this clear ahead of any stale rename; waiting for the
        // worker only bounds cleanup, and must not happen while holding the lock.
        if (settle > TimeSpan.Zero)
        {
            try { running?.Wait(settle); }
            catch (Exception ex)
            {
                // A stale worker can no longer resurrect the cleared copy.
                Debug.WriteLine($"[recovery] stale background writer did not settle: {ex.Message}");
            }
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex)
        {
            // A leaked temporary file is not worth another exception.
            Debug.WriteLine($"[recovery] leaked file {path}: {ex.Message}");
        }
    }
}
