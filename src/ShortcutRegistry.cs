using GustUI.Resources;
using static GustUI.Managers.InputManager;

namespace RalriTor;

/// <summary>The keyboard shortcuts the open screens have registered, with what they do (for F1 help).</summary>
public static class ShortcutRegistry
{
    private static readonly List<(KeyboardHook Hook, string Screen, string Keys, string Description)> entries = new();

    /// <summary>The registered shortcuts: screen, keys ("Ctrl+Z") and description, oldest first.</summary>
    public static IReadOnlyList<(string Screen, string Keys, string Description)> All =>
        entries.Select(e => (e.Screen, e.Keys, e.Description)).ToList();

    /// <summary>Runs <paramref name="action"/> on the shortcut; the handle removes it.</summary>
    public static KeyboardHook Add(string screen, KeyboardShortcut shortcut, Action action, string description)
    {
        var hook = StaticResources.InputManager.AddKeyboardHook(shortcut, action);
        entries.Add((hook, screen, shortcut.ToString(), description));
        return hook;
    }

    /// <summary>Removes a shortcut.</summary>
    public static void Remove(KeyboardHook hook)
    {
        StaticResources.InputManager?.RemoveKeyboardHook(hook);
        entries.RemoveAll(e => e.Hook == hook);
    }
}
