using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace RalriTor.Data;

/// <summary>
/// Logs out-of-memory exceptions as they are first thrown, with the managed heap size and a
/// stack trace, and counts them.
/// </summary>
public static class MemoryDiagnostics
{
    private static bool installed;
    private static int outOfMemoryCount;
    [ThreadStatic] private static bool reporting;

    public static int OutOfMemoryCount => outOfMemoryCount;

    public static void Install()
    {
        // A second Install is a no-op, so the handler is never attached twice.
        if (installed) return;
        installed = true;
        AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
    }

    private static void OnFirstChance(object? sender, FirstChanceExceptionEventArgs e)
    {
        if (e.Exception is not OutOfMemoryException) return;
        // Counted before the reentrancy check, so an out-of-memory raised while reporting is still
        // counted. The increment is not atomic.
        outOfMemoryCount++;
        // Building the report can itself throw out-of-memory on the same thread; this flag stops
        // that from recursing.
        if (reporting) return;

        reporting = true;
        try
        {
            var trace = new StackTrace(fNeedFileInfo: true);
            // Converts bytes to MB: 1,048,576 bytes is 1 MB, so 524,288,000 bytes reads as 500 MB.
            var heapMb = GC.GetTotalMemory(forceFullCollection: false) / 1_048_576.0;
            Console.WriteLine(
                $"[memory] OUT OF MEMORY (#{outOfMemoryCount}). Managed heap was {heapMb:F0} MB of a 2 GB address space (the browser's, not the " +
                $"machine's RAM).{Environment.NewLine}{trace}");
        }
        catch
        {
            // The application may already be in a dangerously low-memory state. Never turn the
            // diagnostic itself into a second exception.
        }
        finally
        {
            reporting = false;
        }
    }
}
