using System.Diagnostics;

namespace RalriTor.Data;

/// <summary>
/// Linux file/folder dialogs for the native host.
///
/// Shells out to <c>kdialog</c> or <c>zenity</c> rather than linking GTK or Qt. Blocking:
/// each call waits for the dialog tool to exit.
/// </summary>
static class LinuxNativeDialogs
{
    // Probed once per process.
    private static readonly bool HasKdialog = Exists("kdialog");
    /// <summary>
    /// Checked once when the class is first used; installing a tool later needs a restart.
    /// </summary>
    private static readonly bool HasZenity = Exists("zenity");

    /// <summary><paramref name="accept"/> is a comma-joined extension list ("*.png,JPG") or a
    /// ".ezproj"-style suffix.</summary>
    public static string? OpenFile(string? accept)
    {
        // kdialog is preferred whenever both tools exist.
        if (HasKdialog)
            return Run("kdialog", "--getopenfilename", ".", KdialogFilter(accept));

        if (HasZenity)
        {
            // zenity takes a single "--file-filter=" argument, unlike kdialog's positional filter.
            return Run("zenity", "--file-selection", ZenityFilter(accept));
        }

        // With neither tool present, every dialog acts as though it was cancelled.
        return null;
    }

    /// <summary>
    /// zenity is asked to confirm an overwrite; no manual confirmation is performed here.
    /// </summary>
    public static string? SaveFile(string? suggestedFileName)
    {
        // A blank suggestion falls back to "project.ezproj". kdialog gets no overwrite flag,
        // unlike zenity.
        var name = string.IsNullOrWhiteSpace(suggestedFileName) ? "project.ezproj" : suggestedFileName;

        if (HasKdialog)
            return Run("kdialog", "--getsavefilename", name, "*.ezproj|selbevex project");

        if (HasZenity)
            return Run("zenity", "--file-selection", "--save", "--confirm-overwrite",
                $"--filename={name}", "--file-filter=selbevex project | *.ezproj");

        return null;
    }

    public static string? PickFolder(string? startAt)
    {
        // A missing or blank start folder falls back to the working directory.
        var dir = !string.IsNullOrWhiteSpace(startAt) && Directory.Exists(startAt) ? startAt : ".";

        if (HasKdialog)
            return Run("kdialog", "--getexistingdirectory", dir);

        // A trailing slash makes zenity open inside the folder.
        if (HasZenity)
            return Run("zenity", "--file-selection", "--directory", $"--filename={dir}/");

        return null;
    }

    // ----- filters ----------------------------------------------------------------------

    /// <summary>kdialog's filter string: space-separated globs, then a legend after a pipe.</summary>
    private static string KdialogFilter(string? accept)
    {
        // Any accept string containing "image" wins over the other checks, even if it also names
        // ".ezproj".
        if (accept != null && accept.Contains("image"))
            return "*.png *.jpg *.jpeg *.gif *.bmp|Images\n*|All files";

        if (accept != null && accept.Contains(".ezproj"))
        {
            // Each entry gets "*" prepended as is: ".ezproj" becomes "*.ezproj", but "*.png" would
            // become "**.png".
            var parts = accept.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", Array.ConvertAll(parts, e => "*" + e)) + "|selbevex project\n*|All files";
        }

        if (accept != null && accept.Contains(".sf2"))
            return "*.sf2|SoundFont\n*|All files";

        return "*|All files";
    }

    private static string ZenityFilter(string? accept)
    {
        if (accept != null && accept.Contains("image"))
            return "--file-filter=Images | *.png *.jpg *.jpeg *.gif *.bmp";

        if (accept != null && accept.Contains(".ezproj"))
        {
            var globs = string.Join(" ",
                Array.ConvertAll(accept.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries), e => "*" + e));
            return $"--file-filter=selbevex project | {globs}";
        }

        if (accept != null && accept.Contains(".sf2"))
            return "--file-filter=SoundFont | *.sf2";

        return "--file-filter=All files | *";
    }

    // ----- runner -----------------------------------------------------------------------

    /// <returns>The selected path, or null if the user cancelled or the tool failed.
    /// A dialog tool reports cancel as a non-zero exit with nothing on stdout, so the two
    /// cases are not distinguished.</returns>
    private static string? Run(string tool, params string[] args)
    {
        try
        {
            // ArgumentList, not a joined string: paths with spaces need no manual quoting.
            var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var arg in args) psi.ArgumentList.Add(arg);

            using var process = Process.Start(psi);
            if (process is null) return null;

            // Stdout is read to the end before waiting, and stderr is drained in the background, so
            // neither full pipe can stall the tool while this thread waits for it to exit.
            process.BeginErrorReadLine();
            var stdout = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) return null;

            stdout = stdout.Trim();
            // The output is trimmed to drop the trailing newline the tools print after the path.
            return string.IsNullOrEmpty(stdout) ? null : stdout;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[dialog] {tool} failed: {ex.Message}");
            return null;
        }
    }

    private static bool Exists(string tool)
    {
        try
        {
            // "which" exits non-zero when the tool is not on PATH. A missing "which" throws, which
            // also counts as absent.
            var psi = new ProcessStartInfo("which") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(tool);
            using var process = Process.Start(psi);
            if (process is null) return false;
            // The output is drained so the child cannot block on a full pipe.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch { return false; }
    }
}
