// Stand-in for the GustUI library, which can't be had here: hover tooltips.
using System.Runtime.CompilerServices;
using GustUI.Managers;
using GustUI.Resources;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>Tooltips: a text attached to an element shows beside the pointer after it rests on the element for a moment.</summary>
public static class TooltipElement
{
    private const int DelayMs = 600;
    private static readonly ConditionalWeakTable<Element, Func<string>> texts = new();
    private static Element over;
    private static long since;
    private static bool hidden;

    /// <summary>Attaches a fixed text.</summary>
    public static void Attach(Element element, string text) => Attach(element, () => text);

    /// <summary>Attaches a text read when it shows.</summary>
    public static void Attach(Element element, Func<string> text) => texts.AddOrUpdate(element, text);

    /// <summary>Hides the tooltip showing until the pointer moves to another element.</summary>
    public static void Hide() => hidden = true;

    internal static void Track(Element hit)
    {
        Element found = null;
        for (var e = hit; e != null && found == null; e = e.Parent)
            if (texts.TryGetValue(e, out _)) found = e;
        if (found == over) return;
        over = found;
        since = Environment.TickCount64;
        hidden = false;
    }

    internal static void DrawShown(DrawManager draw)
    {
        if (over == null || hidden || Environment.TickCount64 - since < DelayMs || !texts.TryGetValue(over, out var text)) return;
        string shown = text();
        if (string.IsNullOrEmpty(shown)) return;
        var font = StaticResources.Theme.UiFontSmall;
        var face = draw.Font(font);
        Vector2 size = face.MeasureString(shown, font.Size) + new Vector2(12, 8);
        var mouse = StaticResources.InputManager.CurrentMouseState;
        var view = StaticResources.GraphicsDevice.Viewport.Bounds;
        var at = new Vector2(Math.Min(mouse.X + 14, view.Right - size.X), Math.Min(mouse.Y + 20, view.Bottom - size.Y));
        var box = new Rectangle((int)at.X, (int)at.Y, (int)size.X, (int)size.Y);
        draw.DrawFilledRectangle(box, StaticResources.Theme.SurfaceHeader);
        draw.DrawRectangle(box, StaticResources.Theme.SurfaceBorder, 1);
        draw.DrawText(face, shown, at + new Vector2(6, 4), font.Size, StaticResources.Theme.BodyText, 0f, 0f);
    }
}
