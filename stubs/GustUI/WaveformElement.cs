// Stand-in for the GustUI library, which can't be had here: a waveform drawn from min/max peaks.
using GustUI.Managers;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>How a waveform is drawn.</summary>
public enum WaveformRenderMode
{
    Peaks,
}

/// <summary>Peaks to draw: min/max pairs, with the opacity and gain to draw them at.</summary>
public class WaveformData
{
    private float[] minMax;
    private float opacity, gain;

    /// <summary>From interleaved min,max pairs in -1..1; <paramref name="solidBackground"/> marks data drawn over a solid block.</summary>
    public static WaveformData FromMinMax(float[] minMax, bool solidBackground, float opacity, float gain)
        => new WaveformData { minMax = minMax ?? Array.Empty<float>(), SolidBackground = solidBackground, opacity = opacity, gain = gain };

    /// <summary>Whether it is drawn over a solid block (so the caller picks a tint that stands out).</summary>
    public bool SolidBackground { get; private set; }

    internal int Pairs => minMax.Length / 2;

    internal void Draw(DrawManager draw, Rectangle rect, int x0, int x1, float from, float to, Color color)
    {
        if (Pairs == 0 || x1 <= x0) return;
        float mid = rect.Center.Y, half = rect.Height / 2f * gain;
        for (int x = x0; x < x1; x++)
        {
            float columnFrom = from + (to - from) * (x - x0) / (x1 - x0), columnTo = from + (to - from) * (x + 1 - x0) / (x1 - x0);
            int i0 = Math.Clamp((int)(columnFrom * Pairs), 0, Pairs - 1), i1 = Math.Clamp((int)Math.Ceiling(columnTo * Pairs), i0 + 1, Pairs);
            float lo = 0f, hi = 0f;
            for (int i = i0; i < i1; i++) { lo = Math.Min(lo, minMax[2 * i]); hi = Math.Max(hi, minMax[2 * i + 1]); }
            int top = (int)(mid - Math.Clamp(hi, -1f, 1f) * half), bottom = (int)(mid - Math.Clamp(lo, -1f, 1f) * half);
            draw.DrawFilledRectangle(new Rectangle(rect.X + x, top, 1, Math.Max(1, bottom - top)), color * opacity);
        }
    }
}

/// <summary>A waveform tiled across its width (a looped clip), with a faint ghost of the tail at each repeat.</summary>
public class WaveformElement : Element
{
    /// <summary>Draw style.</summary>
    public WaveformRenderMode RenderMode { get; set; }
    /// <summary>The peaks of one tile.</summary>
    public WaveformData Data { get; set; }
    /// <summary>The tail that rings into the start of each repeat.</summary>
    public WaveformData GhostData { get; set; }
    /// <summary>How many tiles (repeats) span the width; less than 1 counts as 1.</summary>
    public int TileCount { get; set; } = 1;
    /// <summary>Where in the data the first tile starts, 0..1.</summary>
    public float FirstTileStartFraction { get; set; }
    /// <summary>How much of the last tile shows, 0..1; 0 counts as whole.</summary>
    public float LastTileFraction { get; set; }
    /// <summary>Colour.</summary>
    public Color Tint { get; set; } = Color.White;
    /// <summary>Width of the ghost at each repeat.</summary>
    public int GhostWidthPx { get; set; }
    /// <summary>Draws the zero line.</summary>
    public bool ShowCenterLine { get; set; }
    /// <summary>The zero line's colour.</summary>
    public Color CenterLineColor { get; set; } = Color.Gray;

    internal override void DrawContent(DrawManager draw, Rectangle rect, float opacity)
    {
        if (ShowCenterLine) draw.DrawFilledRectangle(new Rectangle(rect.X, rect.Center.Y, rect.Width, 1), CenterLineColor * opacity);
        if (Data == null || rect.Width <= 0) return;
        int tiles = Math.Max(1, TileCount);
        float last = LastTileFraction > 0f ? LastTileFraction : 1f;
        float span = tiles - 1 + last - FirstTileStartFraction, perTile = rect.Width / Math.Max(0.0001f, span);
        for (int t = 0; t < tiles; t++)
        {
            float from = t == 0 ? FirstTileStartFraction : 0f, to = t == tiles - 1 ? last : 1f;
            float start = (t - FirstTileStartFraction + from) * perTile, end = (t - FirstTileStartFraction + to) * perTile;
            Data.Draw(draw, rect, (int)start, (int)end, from, to, Tint * opacity);
            if (t > 0 && GhostData != null && GhostWidthPx > 0)
                GhostData.Draw(draw, rect, (int)start, (int)Math.Min(end, start + GhostWidthPx), 0f, GhostWidthPx / perTile, Tint * 0.35f * opacity);
        }
    }
}
