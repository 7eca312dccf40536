using System;
using System.IO;
using System.Text;
using RalriTor.Data;
using Selbevex.Services;

namespace RalriTor;

/// <summary>
/// The desktop key/value store behind every <c>BrowserStore</c> shim: one small file per key in
/// the <c>store</c> folder under <see cref="AppDataRoot"/>, so a value outlives the run.
/// </summary>
public static class DesktopStore
{
    /// <summary>The value stored under <paramref name="key"/>, or null when there is none.</summary>
    public static string? Get(string key)
    {
        var file = FileFor(key);
        try
        {
            return File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : null;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[store] read of " + key + " failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>; null removes the key.</summary>
    public static void Set(string key, string? value)
    {
        var file = FileFor(key);
        try
        {
            if (value == null)
            {
                if (File.Exists(file)) File.Delete(file);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            AtomicFile.WriteAllBytes(file, Encoding.UTF8.GetBytes(value), project: false);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[store] write of " + key + " failed: " + ex.Message);
        }
    }

    // The key is escaped so any key ("credits.supporters", "a/b") names exactly one file.
    private static string FileFor(string key) =>
        AppDataRoot.Folder("store", Uri.EscapeDataString(key ?? throw new ArgumentNullException(nameof(key))));
}
