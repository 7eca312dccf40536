// Stand-in for the GustUI library, which can't be had here: a tiny piano-roll preview.
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>One note of a <see cref="MiniPianoRollElement"/>.</summary>
public class MiniRollNote
{
    /// <summary>MIDI pitch.</summary>
    public float Pitch { get; set; }
    /// <summary>Start, in beats.</summary>
    public double StartBeats { get; set; }
    /// <summary>Length, in beats.</summary>
    public double LengthBeats { get; set; }
    /// <summary>Velocity 0..1 (drawn as opacity).</summary>
    public float Velocity { get; set; } = 1f;
    /// <summary>Pitch offsets in semitones along the note; null for no bend.</summary>
    public float[] BendOffsets { get; set; }
}

/// <summary>A pattern's notes drawn small, tiled across the width like a looped clip, with an overlay layer on top.</summary>
public class MiniPianoRollElement : Element
{
    /// <summary>The notes, in the ForegroundColorTrait colour.</summary>
    public List<MiniRollNote> Notes { get; set; } = new();
    /// <summary>Notes drawn over them in <see cref="OverlayNoteColor"/>.</summary>
    public List<MiniRollNote> OverlayNotes { get; set; } = new();
    /// <summary>Lowest pitch shown.</summary>
    public float MinPitch { get; set; }
    /// <summary>Highest pitch shown.</summary>
    public float MaxPitch { get; set; } = 127f;
    /// <summary>Beats in one tile.</summary>
    public double BeatsVisible { get; set; } = 4;
    /// <summary>Tiles across the width; less than 1 counts as 1.</summary>
    public int TileCount { get; set; } = 1;
    /// <summary>How much of the last tile shows, 0..1; 0 counts as whole.</summary>
    public float LastTileFraction { get; set; }
    /// <summary>Colour of the overlay notes.</summary>
    public Color OverlayNoteColor { get; set; } = Color.White;

    internal override void DrawContent(DrawManager draw, Rectangle rect, float opacity)
    {
        if (BeatsVisible <= 0 || rect.Width <= 0) return;
        int tiles = Math.Max(1, TileCount);
        float tileWidth = rect.Width / (tiles - 1 + (LastTileFraction > 0f ? LastTileFraction : 1f));
        Color color = Find<ForegroundColorTrait>()?.Value()?.Get() ?? StaticResources.Theme.BodyText;
        var clip = draw.Clip;
        draw.PushScissor(Rectangle.Intersect(rect, clip));
        for (int t = 0; t < tiles; t++)
        {
            DrawNotes(draw, rect, Notes, rect.X + t * tileWidth, tileWidth, color * opacity);
            DrawNotes(draw, rect, OverlayNotes, rect.X + t * tileWidth, tileWidth, OverlayNoteColor * opacity);
        }
        draw.PopScissor();
    }

    private void DrawNotes(DrawManager draw, Rectangle rect, List<MiniRollNote> notes, float left, float tileWidth, Color color)
    {
        float range = Math.Max(1f, MaxPitch - MinPitch + 1f), rowHeight = Math.Max(1f, rect.Height / range);
        foreach (var note in notes ?? new List<MiniRollNote>())
        {
            float x = left + (float)(note.StartBeats / BeatsVisible) * tileWidth, w = Math.Max(1f, (float)(note.LengthBeats / BeatsVisible) * tileWidth);
            int parts = note.BendOffsets?.Length ?? 1;
            for (int i = 0; i < parts; i++)
            {
                float pitch = note.Pitch + (note.BendOffsets?[i] ?? 0f);
                float y = rect.Bottom - (pitch - MinPitch + 1f) * rowHeight;
                draw.DrawFilledRectangle(new Rectangle((int)(x + w * i / parts), (int)y, (int)Math.Ceiling(w / parts), (int)Math.Ceiling(rowHeight)),
                    color * Math.Clamp(0.35f + 0.65f * note.Velocity, 0f, 1f));
            }
        }
    }
}
