// Stand-in for the GustUI library, which can't be had here: the root window.
using GustUI.Managers;
using GustUI.Resources;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>The root of the element tree: fills the game window with the theme's backdrop and hosts the views and modals.</summary>
public class WindowElement : Element
{
    internal override void DrawContent(DrawManager draw, Rectangle rect, float opacity)
    {
        if (Find<GustUI.Traits.BackgroundFillTrait>()?.Value() == null)
            draw.DrawFilledRectangle(rect, StaticResources.Theme.SurfaceBackdrop * opacity);
    }

    /// <summary>Draws the tree, then the tooltip above everything.</summary>
    public override void Draw()
    {
        base.Draw();
        TooltipElement.DrawShown(StaticResources.DrawManager);
    }

    /// <summary>Updates the tree and the tooltip's timer.</summary>
    public override void Update()
    {
        base.Update();
        TooltipElement.Track(StaticResources.InputManager?.Hit);
    }
}
