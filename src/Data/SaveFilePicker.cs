using Selbevex.Services;

namespace RalriTor.Data;

/// <summary>
/// How a desktop save ended: cancel names nothing, a failure says WHY, a save
/// names the path.
/// </summary>
public readonly struct SaveOutcome
{
    private SaveOutcome(string path, string error)
    {
        Path = path;
        Error = error;
    }

    public string Path { get; }
    public string Error { get; }
    public bool Failed => Error != null;

    public static SaveOutcome Saved(string path) => new (path, null);
    public static SaveOutcome Cancelled() => new (null, null);
    /// <summary>
    /// A blank message is replaced so that Failed stays true and the user always sees a reason.
    /// </summary>
    public static SaveOutcome Failure(string error) =>
        new (null, string.IsNullOrWhiteSpace(error) ? "The file could not be written." : error);
}

/// <summary>
/// The desktop save-file dialog. A queued path, when one is set, is taken
/// instead of asking; otherwise the OS save dialog chooses.
/// </summary>
public static class SaveFilePicker
{
    private static string queuedPath;

    public static void Queue(string path) => queuedPath = path;

    private static string TakeQueued()
    {
        string path = queuedPath;
        // A queued path is used once; clearing it makes the next save ask again.
        queuedPath = null;
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    /// <summary>
    /// Writes <paramref name="content"/> to the user's chosen location.
    /// </summary>
    /// <returns>
    /// The saved path, a cancel when no path was chosen, or the failure's
    /// message when the write failed.
    /// </returns>
    public static SaveOutcome Save(string suggestedFileName, byte[] content, string kind = null)
    {
        try
        {
            string path = ChoosePath(suggestedFileName, kind);
            if (!string.IsNullOrEmpty(path))
            {
                // Project paths get the extra flag; the write goes through AtomicFile rather than
                // straight to the target path.
                AtomicFile.WriteAllBytes(path, content, AtomicFile.IsProjectPath(path));
                return SaveOutcome.Saved(path);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[filesave] save failed: " + FailureSummary.Describe(ex));
            return SaveOutcome.Failure(FailureSummary.UserMessage(ex));
        }
        // Reached only when no path was chosen; any exception, including one from the dialog,
        // becomes a failure instead.
        return SaveOutcome.Cancelled();
    }

    /// <summary>The path-choosing leg on its own: the queued path, else the native dialog.</summary>
    public static string ChoosePath(string suggestedFileName, string kind = null)
    {
        // A blank queued path counts as none, so the dialog is shown.
        string path = TakeQueued() ?? NativeDialogs.SaveFile(suggestedFileName);
        return string.IsNullOrEmpty(path) ? null : path;
    }
}
