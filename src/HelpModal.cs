using GustUI.Elements;

namespace RalriTor;

/// <summary>F1 help: the keyboard shortcuts of the screens that are open.</summary>
public static class HelpModal
{
    /// <summary>Shows the registered shortcuts, by screen, over <paramref name="root"/>.</summary>
    public static void Show(WindowElement root) =>
        PromptModal.Tell(root, "Controls", string.Join("\n", ShortcutRegistry.All.GroupBy(s => s.Screen)
            .Select(g => g.Key + ": " + string.Join(" · ", g.Select(s => s.Keys + " " + s.Description)))));
}
