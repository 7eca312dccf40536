// Stand-in for the GustUI library, which can't be had here: a filled, optionally bordered rectangle.
using GustUI.Managers;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>A rectangle painted with a fill and an optional border: the basic panel and button block.</summary>
public class FilledRectangleElement : Element
{
    private readonly int borderWidth;
    private readonly Func<Color> borderColor;

    /// <summary>At x,y with a size, a fill, and a border of <paramref name="borderWidth"/> pixels (the theme's border colour when none is given).</summary>
    public FilledRectangleElement(int x, int y, int width, int height, TVFill fill, int borderWidth, Color? borderColor = null)
        : this(x, y, width, height, fill, borderWidth, borderColor is { } c ? () => c : null) { }

    /// <summary>As above, with a border colour read every frame.</summary>
    public FilledRectangleElement(int x, int y, int width, int height, TVFill fill, int borderWidth, Func<Color> borderColor)
    {
        ElementTrait<PositionTrait>().Set(new TVVector(x, y));
        ElementTrait<SizeTrait>().Set(new TVVector(width, height));
        ElementTrait<BackgroundFillTrait>().Set(fill);
        this.borderWidth = borderWidth;
        this.borderColor = borderColor ?? (() => GustUI.Resources.StaticResources.Theme.SurfaceBorder);
    }

    internal override void DrawContent(DrawManager draw, Rectangle rect, float opacity)
    {
        if (borderWidth > 0) draw.DrawRectangle(rect, borderColor() * opacity, borderWidth);
    }
}
