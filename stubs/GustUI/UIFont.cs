// Stand-in for the GustUI library, which can't be had here: symbol glyphs, drawn from DejaVu Sans.
namespace GustUI;

/// <summary>Symbol glyphs for toolbars and menus, as strings drawn with the theme's SymbolFont.</summary>
public static class UIFont
{
    /// <summary>The glyph of a symbol.</summary>
    public static string Icon(Symbol symbol) => symbol switch
    {
        Symbol.Bookmark => "\u2605",
        Symbol.DrumMachine => "\u25A6",
        Symbol.Info => "\u2139",
        Symbol.Modulation => "\u223F",
        Symbol.SaveDisk => "\u2913",
        Symbol.Hamburger => "\u2630",
        Symbol.Close => "\u2715",
        Symbol.Delete => "\u232B",
        Symbol.MusicInfo => "\u266B",
        Symbol.Play => "\u25B6",
        Symbol.Keyboard => "\u2328",
        Symbol.Volume => "\u266A",
        Symbol.Refresh => "\u21BB",
        Symbol.Back => "\u2190",
        _ => "?",
    };

    /// <summary>Glyph ids.</summary>
    public enum Symbol
    {
        Bookmark,
        DrumMachine,
        Info,
        Modulation,
        SaveDisk,
        Hamburger,
        Close,
        Delete,
        MusicInfo,
        Play,
        Keyboard,
        Volume,
        Refresh,
        Back,
    }
}
