// Stand-in for the GustUI library, which can't be had here: a popup (context) menu.
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>
/// A popup menu of <see cref="MenuItemModel"/> rows: a click runs the item and closes the menu, an item with SubItems
/// opens a submenu beside it, and a press anywhere outside closes it.
/// </summary>
public class FruitPopupMenu : Element
{
    private const int Row = 24, Separator = 9;
    private readonly int width;
    private bool armed;

    /// <summary>A menu <paramref name="width"/> pixels wide; the caller places it and adds it to a window.</summary>
    public FruitPopupMenu(List<MenuItemModel> items, int width, object extra)
    {
        this.width = width;
        ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(() => StaticResources.Theme.SurfaceHeader));
        ElementTrait<BorderSizeTrait>().Set(new TVInt(1));
        ElementTrait<BorderFillTrait>().Set(new TVBorderColorFill(StaticResources.Theme.SurfaceBorder));
        SwallowsPointer = true;
        int y = 4;
        foreach (var item in items)
        {
            int h = item.IsSeparator ? Separator : Row;
            if (item.IsSeparator)
                AddChild(new FilledRectangleElement(6, y + Separator / 2, width - 12, 1, new TVFillSolidColor(() => StaticResources.Theme.SurfaceBorder), 0), "separator");
            else
                AddChild(MakeRow(item, y), item.Text);
            y += h;
        }
        ElementTrait<SizeTrait>().Set(new TVVector(width, y + 4));
    }

    private Element MakeRow(MenuItemModel item, int y)
    {
        var row = new FilledRectangleElement(2, y, width - 4, Row,
            item.Enabled ? new TVSmartFill() : new TVFillSolidColor(Color.Transparent), 0);
        Func<Color> color = () => item.Enabled ? StaticResources.Theme.BodyText : StaticResources.Theme.SecondaryText;
        row.AddChild(Label(((item.Icon ?? "") + " " + item.Text).Trim(), 8, HorizontalAlignment.Left, color), "label");
        string right = item.SubItems is { Count: > 0 } ? "\u25B8" : item.Shortcut?.ToString();
        if (right != null) row.AddChild(Label(right, width - 14, HorizontalAlignment.Right, () => StaticResources.Theme.SecondaryText), "right");
        row.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
        {
            if (!item.Enabled) return;
            if (item.SubItems is { Count: > 0 })
            {
                var sub = new FruitPopupMenu(item.SubItems, width, null);
                sub.ElementTrait<PositionTrait>().Set(new TVVector(width - 4, y));
                Children.Remove("submenu");
                AddChild(sub, "submenu");
                return;
            }
            Outermost().Kill();
            item.Action?.Invoke(item);
        }));
        return row;
    }

    private static TextElement Label(string text, int x, HorizontalAlignment align, Func<Color> color)
    {
        var label = new TextElement();
        label.ElementTrait<TextTrait>().Set(new TVText(text));
        label.ElementTrait<ForegroundColorTrait>().Set(new TVColor(color));
        label.ElementTrait<PositionTrait>().Set(new TVVector(align == HorizontalAlignment.Right ? 0 : x, 4));
        if (align == HorizontalAlignment.Right)
        {
            label.ElementTrait<SizeTrait>().Set(new TVVector(x, 0));
            label.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = align });
        }
        return label;
    }

    private FruitPopupMenu Outermost()
    {
        var top = this;
        for (var e = Parent; e != null; e = e.Parent) if (e is FruitPopupMenu menu) top = menu;
        return top;
    }

    /// <summary>Rises above its siblings (the open windows) on the frame it opened; closes when the left button goes
    /// down outside it later.</summary>
    public override void Update()
    {
        if (!armed && Parent is { } parent && Outermost() == this) Depth = Math.Max(Depth, parent.Children.Max(c => c.Depth) + 1);
        var input = StaticResources.InputManager;
        if (armed && input != null && input.LeftPressed && Outermost() == this)
        {
            bool inside = false;
            for (var e = input.Hit; e != null; e = e.Parent) inside |= e == this;
            if (!inside) { Kill(); return; }
        }
        armed = true;
        base.Update();
    }
}
