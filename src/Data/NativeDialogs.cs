namespace RalriTor.Data;

/// <summary>
/// Native folder and file dialogs for the native host; this build uses the Linux dialogs.
/// </summary>
static class NativeDialogs
{
    /// <param name="accept">An accept filter — "*.png,*.jpg,JPG", ".ezproj", ".sf2" — or null
    /// for any file.</param>
    public static string? OpenFile(string? accept) =>
        LinuxNativeDialogs.OpenFile(accept);

    /// <param name="suggestedFileName">Default file name, typically <c>&lt;name&gt;.ezproj</c>.</param>
    public static string? SaveFile(string? suggestedFileName) =>
        LinuxNativeDialogs.SaveFile(suggestedFileName);

    /// <param name="startAt">An existing folder to open in, or null for the current folder.</param>
    public static string? PickFolder(string? startAt) =>
        LinuxNativeDialogs.PickFolder(startAt);
}
