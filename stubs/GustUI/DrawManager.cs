// Stand-in for the GustUI library, which can't be had here: immediate-mode drawing on one SpriteBatch.
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GustUI.Managers;

/// <summary>Draws rectangles, lines and text for the elements, between <see cref="Begin"/> and <see cref="End"/>.</summary>
public class DrawManager : IDisposable
{
    private static readonly RasterizerState Scissored = new() { ScissorTestEnable = true, CullMode = CullMode.None };
    private readonly GraphicsDevice device;
    private readonly FontManager fonts;
    private readonly SpriteBatch batch;
    private readonly Texture2D pixel;
    private readonly Stack<Rectangle> scissors = new();

    internal DrawManager(GraphicsDevice device, FontManager fonts)
    {
        this.device = device;
        this.fonts = fonts;
        batch = new SpriteBatch(device);
        pixel = new Texture2D(device, 1, 1);
        pixel.SetData(new[] { Color.White });
    }

    /// <summary>Starts a frame's drawing, unclipped.</summary>
    public void Begin()
    {
        scissors.Clear();
        scissors.Push(device.Viewport.Bounds);
        Start();
    }

    /// <summary>Ends a frame's drawing.</summary>
    public void End() => batch.End();

    private void Start()
    {
        device.ScissorRectangle = scissors.Peek();
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, Scissored);
    }

    /// <summary>Clips what follows to <paramref name="rect"/> (within the current clip) until <see cref="PopScissor"/>.</summary>
    public void PushScissor(Rectangle rect)
    {
        batch.End();
        scissors.Push(Rectangle.Intersect(rect, scissors.Peek()));
        Start();
    }

    /// <summary>Restores the clip before the last <see cref="PushScissor"/>.</summary>
    public void PopScissor()
    {
        batch.End();
        if (scissors.Count > 1) scissors.Pop();
        Start();
    }

    internal Rectangle Clip => scissors.Peek();

    /// <summary>A filled rectangle.</summary>
    public void DrawFilledRectangle(Rectangle rect, Color color) => batch.Draw(pixel, rect, color);

    /// <summary>A texture stretched over a rectangle, tinted by <paramref name="color"/>.</summary>
    public void DrawTexture(Texture2D texture, Rectangle rect, Color color) => batch.Draw(texture, rect, color);

    /// <summary>A rectangle outline <paramref name="thickness"/> pixels wide, inside the rectangle.</summary>
    public void DrawRectangle(Rectangle rect, Color color, int thickness)
    {
        DrawFilledRectangle(new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
        DrawFilledRectangle(new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
        DrawFilledRectangle(new Rectangle(rect.X, rect.Y + thickness, thickness, rect.Height - 2 * thickness), color);
        DrawFilledRectangle(new Rectangle(rect.Right - thickness, rect.Y + thickness, thickness, rect.Height - 2 * thickness), color);
    }

    internal void DrawRoundedRectangle(Rectangle rect, int radius, Color color)
    {
        radius = Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2);
        for (int i = 0; i < radius; i++)
        {
            float dy = radius - i - 0.5f;
            int inset = radius - (int)Math.Round(Math.Sqrt(radius * radius - dy * dy));
            DrawFilledRectangle(new Rectangle(rect.X + inset, rect.Y + i, rect.Width - 2 * inset, 1), color);
            DrawFilledRectangle(new Rectangle(rect.X + inset, rect.Bottom - 1 - i, rect.Width - 2 * inset, 1), color);
        }
        DrawFilledRectangle(new Rectangle(rect.X, rect.Y + radius, rect.Width, rect.Height - 2 * radius), color);
    }

    internal void DrawLine(Vector2 from, Vector2 to, Color color, float thickness)
    {
        Vector2 d = to - from;
        if (d.LengthSquared() < 0.0001f) return;
        batch.Draw(pixel, from, null, color, (float)Math.Atan2(d.Y, d.X), new Vector2(0f, 0.5f),
            new Vector2(d.Length(), thickness), SpriteEffects.None, 0f);
    }

    /// <summary>A cubic Bézier curve, drawn as 24 segments.</summary>
    public void DrawCubicBezier(Vector2 p0, Vector2 c0, Vector2 c1, Vector2 p1, Color color, int thickness)
    {
        Vector2 last = p0;
        for (int i = 1; i <= 24; i++)
        {
            float t = i / 24f, u = 1f - t;
            Vector2 next = u * u * u * p0 + 3 * u * u * t * c0 + 3 * u * t * t * c1 + t * t * t * p1;
            DrawLine(last, next, color, thickness);
            last = next;
        }
    }

    /// <summary>Text in a font at a pixel size.</summary>
    public void DrawSdfString(SdfFont font, string text, Vector2 at, float size, Color color)
        => DrawText(font, text, at, size, color, 0f, 0f);

    internal void DrawText(SdfFont font, string text, Vector2 at, float size, Color color, float rotation, float border)
    {
        if (string.IsNullOrEmpty(text)) return;
        var face = font.System.GetFont(Math.Max(1f, size));
        if (border > 0f)
            foreach (var off in new[] { new Vector2(-border, 0), new Vector2(border, 0), new Vector2(0, -border), new Vector2(0, border) })
                face.DrawText(batch, text, at + off, Color.Black * (color.A / 255f), rotation);
        face.DrawText(batch, text, at, color, rotation);
    }

    internal SdfFont Font(GustUI.TraitValues.TVFont font) => fonts.LoadSdfFont(font?.Family);

    /// <summary>Frees the batch and its texture.</summary>
    public void Dispose()
    {
        batch.Dispose();
        pixel.Dispose();
    }
}
