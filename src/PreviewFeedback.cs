using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using RalriTor.Audio;
using RalriTor.Data;

namespace RalriTor;

/// <summary>Shows which preview is sounding: its ▶ glyph turns to ■, and a line sweeps its waveform while a
/// one-shot plays (a loop fitted to the song shows ■ until stopped).</summary>
public sealed class PreviewFeedback
{
    private static (string Key, DateTime Start, double Seconds)? oneShot;
    private static PlayInTime.Report? announced;
    private readonly List<(string Key, TextElement Glyph)> glyphs = new();
    private readonly List<(string Key, WaveformElement Wave, FilledRectangleElement Sweep)> waves = new();

    // A stop silences a one-shot before its end.
    static PreviewFeedback()
    {
        var stop = LoopPreview.DesktopStop;
        LoopPreview.DesktopStop = () => { oneShot = null; stop?.Invoke(); };
    }

    /// <summary>Whether the preview keyed <paramref name="key"/> is being fitted or sounding.</summary>
    public static bool IsActive(string key) => PlayInTime.IsFitting(key) || PlayInTime.IsLooping(key) || OneShotProgress(key) != null;

    /// <summary>Called right after a preview starts: notes a one-shot's length and tells the status bar.</summary>
    public static void Announce(string name)
    {
        var last = PlayInTime.Last;
        oneShot = last != announced && last is { InTime: false, SourceFrames: > 0, SourceRate: > 0 }
            ? (last.Key, DateTime.UtcNow, last.SourceFrames / (double)last.SourceRate) : null;
        announced = last;
        StatusBar.ShowTransient("Previewing \"" + name + "\"");
    }

    private static double? OneShotProgress(string key) =>
        oneShot is { } s && s.Key == key && (DateTime.UtcNow - s.Start).TotalSeconds / s.Seconds is var f and < 1 ? f : null;

    /// <summary>Follows a ▶ glyph for <paramref name="key"/>.</summary>
    public void TrackPlayGlyph(string key, TextElement glyph, object extra) => glyphs.Add((key, glyph));

    /// <summary>Follows a waveform for <paramref name="key"/>, giving it a progress line.</summary>
    public void TrackWave(string key, WaveformElement wave, object extra, int slice)
    {
        var sweep = new FilledRectangleElement(0, 0, 2, 0, new TVFillSolidColor(() => StaticResources.Theme.AccentPlayhead), 0) { Depth = 1 };
        wave.AddChild(sweep, "preview-sweep");
        waves.Add((key, wave, sweep));
    }

    /// <summary>Once a frame: sets the glyphs and moves the sweeps.</summary>
    public void Update()
    {
        foreach (var (key, glyph) in glyphs)
            glyph.Set<TextTrait>(new TVText(IsActive(key) ? "\u25A0" : UIFont.Icon(UIFont.Symbol.Play)));
        foreach (var (key, wave, sweep) in waves)
        {
            var size = wave.GetSize();
            double? at = OneShotProgress(key);
            sweep.Visible = at != null;
            sweep.Set<PositionTrait>(new TVVector((float)(at ?? 0) * size.X, 0));
            sweep.Set<SizeTrait>(new TVVector(2, size.Y));
        }
    }

    /// <summary>Forgets the tracked glyphs and waveforms (their rows were rebuilt).</summary>
    public void Clear()
    {
        glyphs.Clear();
        waves.Clear();
    }
}
