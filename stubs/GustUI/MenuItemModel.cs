// Stand-in for the GustUI library, which can't be had here: a menu entry.
using GustUI.Managers;

namespace GustUI.Models;

/// <summary>One menu entry; an empty Text with no Icon is a separator.</summary>
public class MenuItemModel
{
    /// <summary>Label.</summary>
    public string Text { get; set; } = "";
    /// <summary>Run when chosen.</summary>
    public Action<MenuItemModel> Action { get; set; }
    /// <summary>Whether it can be chosen.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Symbol glyph shown before the label.</summary>
    public string Icon { get; set; }
    /// <summary>A submenu.</summary>
    public List<MenuItemModel> SubItems { get; set; }
    /// <summary>The shortcut shown beside the label.</summary>
    public InputManager.KeyboardShortcut Shortcut { get; set; }

    internal bool IsSeparator => string.IsNullOrEmpty(Text) && Icon == null;
}
