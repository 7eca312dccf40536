using GustUI.Elements;

namespace RalriTor;

/// <summary>What picking, clearing and closing mean for one wave-picker chooser.</summary>
public sealed class WaveSlotSelection
{
    /// <summary>Shown after "Wave picker - ".</summary>
    public string Title { get; init; } = "";

    /// <summary>The toolbar hint.</summary>
    public string Hint { get; init; } = "";

    /// <summary>The chosen slot, or null.</summary>
    public Func<int?> Read { get; init; } = () => null;

    /// <summary>Chooses a slot.</summary>
    public Action<int> Write { get; init; } = _ => { };

    /// <summary>Clears the choice; null when it cannot be cleared.</summary>
    public Action? Clear { get; init; }

    /// <summary>Closes the picker.</summary>
    public Action Close { get; init; } = () => { };

    /// <summary>Whether the picker follows the song's playhead (a pattern's picker).</summary>
    public bool TracksPlayhead { get; init; }

    /// <summary>The window the picker opens for, or null.</summary>
    public ModalWindowElement? Owner { get; init; }

    /// <summary>A row's tooltip from (display name, chosen); null, or a null answer, for the default.</summary>
    public Func<string, bool, string?>? RowTooltip { get; init; }
}
