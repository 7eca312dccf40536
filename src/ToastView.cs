/*
 * Draws transient and kept toasts stacked upward from the bottom-right of the parent, plus the
 * status text at the bottom-left. It rebuilds all its child elements only when a signature of
 * parent size, status text, kept toasts and transient messages changes. Otherwise Update only
 * passes through to the base.
 */
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>The toasts in the window's bottom-right corner, newest lowest (kept ones with their action and a close box), and the status line bottom-left.</summary>
public class ToastView : Element
{
    private const int Width = 560, Row = 34;
    /// <summary>
    /// Holds the signature of what was last built. The signature always contains "x|", so it never
    /// equals this empty start and the first Update always builds.
    /// </summary>
    private string shown = "";

    /// <summary>Rebuilds the rows when the toasts, the status line or the window size change.</summary>
    public override void Update()
    {
        IReadOnlyList<Toast> kept = Toasts.Kept;
        IReadOnlyList<(string Message, ToastKind Kind)> brief = Toasts.Visible;
        TVVector size = Parent?.GetSize() ?? new TVVector(0, 0);
        // Kept toasts enter the signature by hash code and transient ones by their tuple text, so
        // a change in either list, the status or the size forces a rebuild.
        string now = $"{size.X}x{size.Y}|{StatusBar.Text}|" + string.Join("|", kept.Select(t => t.GetHashCode())) + "|" + string.Join("|", brief);
        if (now != shown)
        {
            shown = now;
            foreach (Element child in Children.ToList()) child.Kill();
            float y = size.Y - 10;
            // Transient messages come first and kept toasts after, then the whole sequence is
            // reversed. The last kept toast is therefore laid out first and lowest, and y rises by
            // each row's height plus 6.
            foreach ((string message, ToastKind kind, Toast? toast) in brief.Select(t => (t.Message, t.Kind, (Toast?)null))
                .Concat(kept.Select(t => (t.Message, t.Kind, (Toast?)t))).Reverse())
            {
                TextElement text = Label(message, 10);
                text.WordWrap = true;
                // The text width leaves room for buttons: 20 for a transient toast, 180 for action
                // and close, and 310 when a second button shows as well. With Width 560 and two
                // buttons, the text gets 250 from x 10, ending before the second button at 274.
                text.Set<SizeTrait>(new TVVector(Width - (toast is null ? 20 : toast.Second is null ? 180 : 310), 0));
                int height = Math.Max(Row, (int)text.GetSize().Y + 16);
                y -= height + 6;
                FilledRectangleElement row = new((int)(size.X - Width - 10), (int)y, Width, height,
                    new TVFillSolidColor(() => kind == ToastKind.Problem ? new Color(120, 44, 44) : StaticResources.Theme.SurfaceHeader), 0) { SwallowsPointer = true };
                row.AddChild(text, "text");
                if (toast is not null)
                {
                    // The second button runs its action and then dismisses the toast. The buttons
                    // sit at 274, 404 and 534 in the 560-wide row, each ending before the next.
                    if (toast.Second is { } second) row.AddChild(Button(second.Label, Width - 286, 124, () => { second.Run(); toast.Dismiss(); }), "second");
                    if (toast.ActionLabel is { } action) row.AddChild(Button(action, Width - 156, 124, toast.Act), "action");
                    row.AddChild(Button("×", Width - 26, 22, toast.Dismiss), "close");
                }
                AddChild(row, "toast");
            }
            if (StatusBar.Text is { } status)
            {
                TextElement line = Label(status, 0);
                line.Set<PositionTrait>(new TVVector(10, size.Y - 24));
                AddChild(line, "status");
            }
        }
        base.Update();
    }

    private static TextElement Label(string text, float x)
    {
        TextElement label = new();
        label.Set<PositionTrait>(new TVVector(x, 8));
        label.Set<TextTrait>(new TVText(text));
        label.Set<ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.BodyText));
        label.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);
        return label;
    }

    private static BasicButtonElement Button(string label, float x, float width, Action onClick) =>
        new(label, () => StaticResources.Theme.BodyText, new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates },
            new TVVector(x, 4), new TVVector(width, Row - 8), new TVEvent<ClickEventArgs>(_ => onClick()));
}
