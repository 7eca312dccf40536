// Stand-in for the GustUI library, which can't be had here: pointer event arguments.
using GustUI.TraitValues;
using Microsoft.Xna.Framework.Input;

namespace GustUI.Elements;

/// <summary>A press, hold, release or right click.</summary>
public class ClickEventArgs
{
    internal ClickEventArgs(MouseState mouse, TVVector at) { MouseState = mouse; GlobalMousePosition = at; }
    /// <summary>The mouse at the event.</summary>
    public MouseState MouseState { get; }
    /// <summary>The pointer in screen pixels.</summary>
    public TVVector GlobalMousePosition { get; }
}

/// <summary>A wheel turn.</summary>
public class ScrollEventArgs
{
    internal ScrollEventArgs(int delta) => ScrollWheelDelta = delta;
    /// <summary>The wheel change, 120 per notch; positive away from the user.</summary>
    public int ScrollWheelDelta { get; }
}
