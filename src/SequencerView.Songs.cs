using GustUI.Models;

namespace RalriTor;

/// <summary>The sequencer's File section: open, save and save as.</summary>
public sealed partial class SequencerView
{
    private MenuItemModel FileSection() => new() { Text = "File", SubItems = new List<MenuItemModel>() };
}
