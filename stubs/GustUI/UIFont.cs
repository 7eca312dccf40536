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
        /// <summary>A star.</summary>
        Bookmark,
        /// <summary>A pad grid.</summary>
        DrumMachine,
        /// <summary>An info sign.</summary>
        Info,
        /// <summary>A wave.</summary>
        Modulation,
        /// <summary>Save.</summary>
        SaveDisk,
        /// <summary>A menu.</summary>
        Hamburger,
        /// <summary>A cross.</summary>
        Close,
        /// <summary>Delete.</summary>
        Delete,
        /// <summary>Notes.</summary>
        MusicInfo,
        /// <summary>Play.</summary>
        Play,
        /// <summary>A keyboard.</summary>
        Keyboard,
        /// <summary>Sound.</summary>
        Volume,
        /// <summary>Refresh.</summary>
        Refresh,
        /// <summary>Back.</summary>
        Back,
    }
}
