using System;
using System.IO;

namespace Selbevex.Services;

/// <summary>
/// Crash-safe file writes: the bytes go to a temporary file beside the target, which is then
/// renamed over it, so a crash mid-write leaves either the old file or the new one, never half.
/// </summary>
public static class AtomicFile
{
    /// <summary>The project file's extension.</summary>
    public const string ProjectExtension = ".ezproj";

    /// <summary>
    /// Writes <paramref name="content"/> to <paramref name="path"/> through a temporary file.
    /// A project write also keeps the file it replaces as <c>&lt;path&gt;.bak</c>.
    /// Throws when the folder does not exist or cannot be written.
    /// </summary>
    public static void WriteAllBytes(string path, byte[] content, bool project)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(content);
        var full = Path.GetFullPath(path);
        var temp = full + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(content, 0, content.Length);
                // Flushed to the disk before the rename, so the rename never points at unwritten data.
                stream.Flush(flushToDisk: true);
            }
            if (project && File.Exists(full))
                File.Replace(temp, full, full + ".bak");
            else
                File.Move(temp, full, overwrite: true);
        }
        catch
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            throw;
        }
    }

    /// <summary>True for a <c>.ezproj</c> project path (any case).</summary>
    public static bool IsProjectPath(string path) =>
        !string.IsNullOrEmpty(path) && path.EndsWith(ProjectExtension, StringComparison.OrdinalIgnoreCase);
}
