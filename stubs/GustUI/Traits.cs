// Stand-in for the GustUI library, which can't be had here: element traits (named values an element carries).
using GustUI.Elements;
using GustUI.TraitValues;

namespace GustUI.Traits;

internal interface IUntypedTrait
{
    void SetObject(object value, string source);
}

/// <summary>Base of the element traits: holds one value, read with <see cref="Value"/>.</summary>
public abstract class Trait<TValue> : IUntypedTrait
{
    private TValue value;

    /// <summary>Sets the value.</summary>
    public void Set(TValue value) => this.value = value;

    /// <summary>The value; default until set.</summary>
    public TValue Value() => value;

    void IUntypedTrait.SetObject(object value, string source)
    {
        if (value != null && value is not TValue)
            throw new ArgumentException($"{GetType().Name} takes {typeof(TValue).Name}, not {value.GetType().Name} (set by {source ?? "?"})");
        Set((TValue)value);
    }
}

/// <summary>Background fill.</summary>
public class BackgroundFillTrait : Trait<TVFill> { }
/// <summary>Border colour.</summary>
public class BorderFillTrait : Trait<TVBorderColorFill> { }
/// <summary>Border width.</summary>
public class BorderSizeTrait : Trait<TVInt> { }
/// <summary>Position relative to the parent.</summary>
public class PositionTrait : Trait<TVVector> { }
/// <summary>Size.</summary>
public class SizeTrait : Trait<TVVector> { }
/// <summary>Text.</summary>
public class TextTrait : Trait<TVText> { }
/// <summary>Font.</summary>
public class FontTrait : Trait<TVFont> { }
/// <summary>Text colour.</summary>
public class ForegroundColorTrait : Trait<TVColor> { }
/// <summary>Text alignment.</summary>
public class HorizontalAlignmentTrait : Trait<TVHorizontalAlignment> { }
/// <summary>Left button pressed on the element.</summary>
public class OnMousePress : Trait<TVEvent<ClickEventArgs>> { }
/// <summary>Every frame while the left button is held after a press on the element.</summary>
public class OnMouseButtonHeldDown : Trait<TVEvent<ClickEventArgs>> { }
/// <summary>Left button released on the element it was pressed on (a click).</summary>
public class OnMouseRelease : Trait<TVEvent<ClickEventArgs>> { }
/// <summary>Right button released on the element.</summary>
public class OnRightClickTrait : Trait<TVEvent<ClickEventArgs>> { }
/// <summary>Scroll wheel turned over the element.</summary>
public class OnScrollWheelChanged : Trait<TVEvent<ScrollEventArgs>> { }
/// <summary>Makes the element a file-drop target.</summary>
public class FileDropTrait : Trait<TVFileDrop> { }
