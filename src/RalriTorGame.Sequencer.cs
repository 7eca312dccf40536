namespace RalriTor;

/// <summary>The game's sequencer: the main screen and the panels opened from it.</summary>
public partial class RalriTorGame
{
    /// <summary>The sequencer on screen; null before Initialize.</summary>
    public SequencerView? LiveSequencer { get; private set; }

    /// <summary>Plays or stops the song from the sequencer's start bar; true when handled.</summary>
    public bool ToggleSongPlayback() => LiveSequencer?.TogglePlayback() ?? false;
}
