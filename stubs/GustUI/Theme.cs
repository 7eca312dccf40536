// Stand-in for the GustUI library, which can't be had here: the dark theme's colours and fonts.
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace GustUI.Theme;

/// <summary>Fixed dark-theme colours, for static initialisers that run before a theme exists.</summary>
public static class DarkPalette
{
    /// <summary>Main text.</summary>
    public static Color BodyText { get; } = new Color(226, 228, 234);
    /// <summary>Panel surface.</summary>
    public static Color SurfacePanel { get; } = new Color(36, 38, 46);
}

/// <summary>Normal, hovered and pressed colours of a button.</summary>
public class ButtonStates
{
    internal ButtonStates(Color normal, Color hover, Color pressed) { Normal = normal; Hover = hover; Pressed = pressed; }
    internal Color Normal { get; }
    internal Color Hover { get; }
    internal Color Pressed { get; }
}

/// <summary>The live theme: colours, fonts and button states.</summary>
public class ThemeColors
{
    /// <summary>Main text.</summary>
    public Color BodyText { get; } = DarkPalette.BodyText;
    /// <summary>Dimmer text.</summary>
    public Color SecondaryText { get; } = new Color(150, 154, 166);
    /// <summary>Borders and dividers.</summary>
    public Color SurfaceBorder { get; } = new Color(62, 65, 78);
    /// <summary>Positive modulation.</summary>
    public Color AccentModPositive { get; } = new Color(90, 200, 160);
    /// <summary>Negative modulation.</summary>
    public Color AccentModNegative { get; } = new Color(230, 110, 100);
    /// <summary>Selection.</summary>
    public Color AccentSelection { get; } = new Color(80, 150, 240);
    /// <summary>Playhead.</summary>
    public Color AccentPlayhead { get; } = new Color(250, 200, 70);
    /// <summary>Window background.</summary>
    public Color SurfaceBackdrop { get; } = new Color(22, 23, 28);
    /// <summary>Panel surface.</summary>
    public Color SurfacePanel { get; } = DarkPalette.SurfacePanel;
    /// <summary>Title and header bars.</summary>
    public Color SurfaceHeader { get; } = new Color(48, 50, 61);
    internal TVFont UiFont { get; } = new TVFont { Family = "sans", Size = 15 };
    /// <summary>The secondary UI font.</summary>
    public TVFont UiFontSecondary { get; } = new TVFont { Family = "sans", Size = 13 };
    /// <summary>The small UI font.</summary>
    public TVFont UiFontSmall { get; } = new TVFont { Family = "sans", Size = 11 };
    /// <summary>The font of <see cref="UIFont"/> symbols.</summary>
    public TVFont SymbolFont { get; } = new TVFont { Family = "symbols", Size = 16 };
    /// <summary>Plain buttons.</summary>
    public ButtonStates NeutralButtonStates { get; } = new(new Color(56, 59, 72), new Color(70, 74, 90), new Color(44, 46, 56));
    /// <summary>Confirming buttons.</summary>
    public ButtonStates PositiveButtonStates { get; } = new(new Color(46, 110, 200), new Color(60, 130, 225), new Color(36, 90, 170));
}
