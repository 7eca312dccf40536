// Stand-in for the GustUI library, which can't be had here: a labelled push button.
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>A push button: a hover-aware fill, a centred label, and a click handler run on release.</summary>
public class BasicButtonElement : Element
{
    /// <summary>A button with its label, label colour, fill, place, size and click handler.</summary>
    public BasicButtonElement(string label, Func<Color> textColor, TVSmartFill fill, TVVector position, TVVector size, TVEvent<ClickEventArgs> onClick)
    {
        ElementTrait<PositionTrait>().Set(position);
        ElementTrait<SizeTrait>().Set(size);
        ElementTrait<BackgroundFillTrait>().Set(fill);
        ElementTrait<OnMouseRelease>().Set(onClick);
        SwallowsPointer = true;
        var text = new TextElement();
        text.ElementTrait<TextTrait>().Set(new TVText(label));
        text.ElementTrait<ForegroundColorTrait>().Set(new TVColor(textColor));
        text.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
        text.ElementTrait<SizeTrait>().Set(new TVVector(size.X, 0));
        text.ElementTrait<PositionTrait>().Set(new TVVector(0, (size.Y - 18) / 2));
        AddChild(text, "label");
    }

    /// <summary>Keeps the label centred across the button when it was resized after it was made.</summary>
    public override void Update()
    {
        if (Children["label"] is { } label && label.ActualSize.X != ActualSize.X)
            label.ElementTrait<SizeTrait>().Set(new TVVector(ActualSize.X, 0));
        base.Update();
    }
}
