// Stand-in for the GustUI library, which can't be had here: drawn shapes (a chevron, a fade curve).
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>An arrow head "&gt;" in the ForegroundColorTrait colour, turned by <see cref="Angle"/>.</summary>
public class ChevronElement : Element
{
    /// <summary>Line width.</summary>
    public float Thickness { get; set; } = 2f;
    /// <summary>Size as a fraction of the element's smaller side.</summary>
    public float Scale { get; set; } = 1f;
    /// <summary>Rotation in radians; 0 points right.</summary>
    public float Angle { get; set; }

    internal override void DrawContent(DrawManager draw, Rectangle rect, float opacity)
    {
        Vector2 c = rect.Center.ToVector2();
        float r = Math.Min(rect.Width, rect.Height) * Scale / 2f;
        Color color = (Find<ForegroundColorTrait>()?.Value()?.Get() ?? StaticResources.Theme.BodyText) * opacity;
        Vector2 Turn(float x, float y) => c + Vector2.Transform(new Vector2(x, y) * r, Matrix.CreateRotationZ(Angle));
        draw.DrawLine(Turn(-0.5f, -1f), Turn(0.5f, 0f), color, Thickness);
        draw.DrawLine(Turn(0.5f, 0f), Turn(-0.5f, 1f), color, Thickness);
    }
}

/// <summary>A fade curve across its rectangle, rising from the bottom left to the top right.</summary>
public class AutomationCurveElement : Element
{
    /// <summary>Line colour.</summary>
    public Color LineColor { get; set; } = Color.White;
    /// <summary>Line width.</summary>
    public float Thickness { get; set; } = 1f;

    internal override void DrawContent(DrawManager draw, Rectangle rect, float opacity)
    {
        if (rect.Width <= 0 || rect.Height <= 0) return;
        draw.DrawCubicBezier(new Vector2(rect.Left, rect.Bottom), new Vector2(rect.Left + rect.Width * 0.5f, rect.Top),
            new Vector2(rect.Right - rect.Width * 0.2f, rect.Top), new Vector2(rect.Right, rect.Top), LineColor * opacity, (int)Math.Max(1f, Thickness));
    }
}
