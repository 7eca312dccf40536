using System;
using System.IO;

namespace RalriTor.Data;

/// <summary>
/// Where this process keeps its data.
///
/// <para>
/// <see cref="Default"/> is the per-user application data folder's <c>ralritor</c>
/// subfolder. <see cref="Use"/> moves this instance's root elsewhere for the rest of the
/// process.
/// </para>
/// </summary>
public static class AppDataRoot
{
    /// <summary>
    /// Null until Use succeeds. After that it is always a full path.
    /// </summary>
    private static string? overridden;

    /// <summary>The root this process uses: the override if one was set, else the default.</summary>
    public static string Path => overridden ?? Default;

    /// <summary>The root used when no override is set.</summary>
    public static string Default => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ralritor");

    /// <summary>True once this process has been given its own root.</summary>
    public static bool IsOverridden => overridden != null;

    /// <param name="path">The folder this instance keeps its data in; created if missing.
    /// Blank input is ignored.</param>
    public static void Use(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Resolved to a full path immediately, so a later change of working directory does not
        // move the root.
        var full = System.IO.Path.GetFullPath(path);
        // Throws if the folder cannot be created, before the override is set, so the root stays as it was.
        Directory.CreateDirectory(full);
        overridden = full;
        Console.WriteLine("[data] this instance keeps its data in " + overridden);
    }

    /// <summary>A path beneath this process's root.</summary>
    public static string Folder(params string[] parts)
    {
        // The root goes first: Folder("recovery") gives "<root>/recovery". A later part that is
        // itself an absolute path replaces the root.
        var all = new string[parts.Length + 1];
        all[0] = Path;
        Array.Copy(parts, 0, all, 1, parts.Length);
        return System.IO.Path.Combine(all);
    }
}
