// Stand-in for the GustUI library, which can't be had here: a text label.
using GustUI.Managers;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>A text from its TextTrait, in its FontTrait and ForegroundColorTrait, aligned within its width.</summary>
public class TextElement : Element
{
    /// <summary>Wraps at word boundaries to the element's width.</summary>
    public bool WordWrap { get; set; }
    /// <summary>Rotation in radians about the top-left.</summary>
    public float Rotation { get; set; }

    /// <summary>The text cut with "…" so that it fits <paramref name="maxWidth"/> pixels in the font.</summary>
    public static string Ellipsise(string text, int maxWidth, TVFont font)
    {
        if (string.IsNullOrEmpty(text) || Measure(font, text).X <= maxWidth) return text;
        for (int n = text.Length - 1; n > 0; n--)
        {
            string cut = text[..n].TrimEnd() + "…";
            if (Measure(font, cut).X <= maxWidth) return cut;
        }
        return "…";
    }

    private static Vector2 Measure(TVFont font, string text) => StaticResources.FontManager.MeasureSdfText(font, text);

    private string Text => Find<TextTrait>()?.Value()?.Text ?? "";
    private TVFont Font => Find<FontTrait>()?.Value() ?? StaticResources.Theme.UiFont;

    private List<string> Lines()
    {
        float width = Find<SizeTrait>()?.Value()?.X ?? 0f;
        var lines = new List<string>();
        foreach (string paragraph in Text.Split('\n'))
        {
            if (!WordWrap || width <= 0f) { lines.Add(paragraph); continue; }
            string line = "";
            foreach (string word in paragraph.Split(' '))
            {
                string tried = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && StaticResources.FontManager.MeasureSdfText(Font, tried).X > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else line = tried;
                // A word wider than the line breaks where it stops fitting.
                while (line.Length > 1 && Measure(Font, line).X > width)
                {
                    int fit = line.Length - 1;
                    while (fit > 1 && Measure(Font, line[..fit]).X > width) fit--;
                    lines.Add(line[..fit]);
                    line = line[fit..];
                }
            }
            lines.Add(line);
        }
        return lines;
    }

    internal override Vector2 ActualSize
    {
        get
        {
            // A wrapped text is as tall as its lines, at least its set height.
            var size = Find<SizeTrait>()?.Value();
            if (size != null && !WordWrap) return size.AsXna;
            var lines = Lines();
            float w = lines.Max(l => StaticResources.FontManager.MeasureSdfText(Font, l).X);
            float h = lines.Count * Font.Size * 1.25f;
            return new Vector2(size?.X ?? w, Math.Max(size?.Y ?? 0f, h));
        }
    }

    internal override void DrawContent(DrawManager draw, Rectangle rect, float opacity)
    {
        var font = Font;
        var face = draw.Font(font);
        Color color = (Find<ForegroundColorTrait>()?.Value()?.Get() ?? StaticResources.Theme.BodyText) * opacity;
        var align = Find<HorizontalAlignmentTrait>()?.Value()?.Alignment ?? HorizontalAlignment.Left;
        float y = rect.Y;
        foreach (string line in Lines())
        {
            float w = face.MeasureString(line, font.Size).X, x = rect.X;
            if (align == HorizontalAlignment.Center) x += (rect.Width - w) / 2f;
            else if (align == HorizontalAlignment.Right) x += rect.Width - w;
            draw.DrawText(face, line, new Vector2(x, y), font.Size, color, Rotation, font.Border);
            y += font.Size * 1.25f;
        }
    }
}
