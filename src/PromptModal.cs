using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Traits;
using GustUI.TraitValues;

namespace RalriTor;

/// <summary>A message box with one OK button.</summary>
public static class PromptModal
{
    /// <summary>Shows <paramref name="message"/> under <paramref name="title"/> over <paramref name="parent"/>.</summary>
    public static void Tell(WindowElement parent, string title, string message)
    {
        Console.WriteLine($"[prompt] {title}: {message}");
        if (parent == null) return;
        var text = ModuleUpdatesModal.Paragraph(message);
        // Height 0 lets the wrapped text size itself.
        text.Set<SizeTrait>(new TVVector(580, 0));
        ModalWindowElement? window = null;
        var ok = ModuleUpdatesModal.Button("OK", true, () => window?.Close());
        window = new ModalWindowElement(title, text, [ok], size: new TVVector(620, text.GetSize().Y + 110)) { IsModalQuestion = true };
        parent.AddChild(window, "prompt");
        ModalWindowElement.Reveal(window);
    }
}
