using GustUI.Models;

namespace RalriTor;

/// <summary>The sequencer's Modules section: add a module to a channel, import and install.</summary>
public sealed partial class SequencerView
{
    private MenuItemModel ModulesSection() => new() { Text = "Modules", SubItems = new List<MenuItemModel>() };
}
