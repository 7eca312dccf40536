// Stand-in for the GustUI library, which can't be had here: the values that traits hold.
using GustUI.Elements;
using GustUI.Managers;
using Microsoft.Xna.Framework;

namespace GustUI.TraitValues;

/// <summary>A 2-D vector (position or size).</summary>
public class TVVector
{
    /// <summary>From two floats.</summary>
    public TVVector(float x, float y) { X = x; Y = y; }
    /// <summary>From an XNA vector.</summary>
    public TVVector(Vector2 v) : this(v.X, v.Y) { }
    /// <summary>X.</summary>
    public float X { get; }
    /// <summary>Y.</summary>
    public float Y { get; }
    /// <summary>As an XNA vector.</summary>
    public Vector2 AsXna => new Vector2(X, Y);
}

/// <summary>A font: family name, pixel size and outline width.</summary>
public class TVFont
{
    /// <summary>Family name (see <see cref="FontManager"/>).</summary>
    public string Family { get; set; } = "sans";
    /// <summary>Size in pixels.</summary>
    public float Size { get; set; } = 14f;
    /// <summary>Dark outline width in pixels; 0 for none.</summary>
    public float Border { get; set; }
}

/// <summary>A colour, fixed or read live.</summary>
public class TVColor
{
    private readonly Func<Color> color;
    /// <summary>A fixed colour.</summary>
    public TVColor(Color color) => this.color = () => color;
    /// <summary>A colour read every frame.</summary>
    public TVColor(Func<Color> color) => this.color = color;
    internal Color Get() => color();
}

/// <summary>Base of the fills an element's background or a rectangle is painted with.</summary>
public abstract class TVFill
{
    internal abstract void Draw(DrawManager draw, Rectangle rect, Element owner, float opacity);
}

/// <summary>A flat colour.</summary>
public class TVFillSolidColor : TVFill
{
    private readonly Func<Color> color;
    /// <summary>A fixed colour.</summary>
    public TVFillSolidColor(Color color) => this.color = () => color;
    /// <summary>A colour read every frame.</summary>
    public TVFillSolidColor(Func<Color> color) => this.color = color;
    internal override void Draw(DrawManager draw, Rectangle rect, Element owner, float opacity)
        => draw.DrawFilledRectangle(rect, color() * opacity);
}

/// <summary>A rounded rectangle with a border.</summary>
public class TVFillRoundedColor : TVFill
{
    private readonly Func<Color> fill, border;
    private readonly int radius, borderWidth;
    /// <summary>Fixed colours.</summary>
    public TVFillRoundedColor(Color fill, int radius, Color border, int borderWidth)
        : this(() => fill, radius, () => border, borderWidth) { }
    /// <summary>Colours read every frame.</summary>
    public TVFillRoundedColor(Func<Color> fill, int radius, Func<Color> border, int borderWidth)
    {
        this.fill = fill; this.radius = radius; this.border = border; this.borderWidth = borderWidth;
    }
    internal override void Draw(DrawManager draw, Rectangle rect, Element owner, float opacity)
    {
        if (borderWidth > 0)
        {
            draw.DrawRoundedRectangle(rect, radius, border() * opacity);
            rect.Inflate(-borderWidth, -borderWidth);
        }
        draw.DrawRoundedRectangle(rect, Math.Max(0, radius - borderWidth), fill() * opacity);
    }
}

/// <summary>A fill that follows the pointer: the normal, hovered or pressed colour of its <see cref="States"/>.</summary>
public class TVSmartFill : TVFill
{
    /// <summary>The three colours.</summary>
    public GustUI.Theme.ButtonStates States { get; set; }
    internal override void Draw(DrawManager draw, Rectangle rect, Element owner, float opacity)
    {
        var state = GustUI.Resources.StaticResources.InputManager?.GetElementState(owner) ?? InputManager.ElementState.Default;
        var states = States ?? GustUI.Resources.StaticResources.Theme.NeutralButtonStates;
        Color color = state == InputManager.ElementState.Pressed ? states.Pressed
            : state == InputManager.ElementState.Hovered ? states.Hover : states.Normal;
        draw.DrawFilledRectangle(rect, color * opacity);
    }
}

/// <summary>An image fill: its texture stretched over the rectangle; with none it paints nothing (a blank placeholder).</summary>
public class TVFillImage : TVFill
{
    /// <summary>The texture, read every frame; null paints nothing.</summary>
    public Func<Microsoft.Xna.Framework.Graphics.Texture2D> Texture { get; set; }
    internal override void Draw(DrawManager draw, Rectangle rect, Element owner, float opacity)
    {
        if (Texture?.Invoke() is { } texture) draw.DrawTexture(texture, rect, Color.White * opacity);
    }
}

/// <summary>An outline with vertical seam lines where a loop repeats.</summary>
public class TVFillLoopOutline : TVFill
{
    /// <summary>With the line colour.</summary>
    public TVFillLoopOutline(Color color) => Color = color;
    /// <summary>Line colour.</summary>
    public Color Color { get; set; }
    /// <summary>Seam x positions, relative to the left edge.</summary>
    public float[] Seams { get; set; }
    /// <summary>How many of <see cref="Seams"/> are in use.</summary>
    public int SeamCount { get; set; }
    internal override void Draw(DrawManager draw, Rectangle rect, Element owner, float opacity)
    {
        draw.DrawRectangle(rect, Color * opacity, 1);
        for (int i = 0; Seams != null && i < Math.Min(SeamCount, Seams.Length); i++)
            draw.DrawFilledRectangle(new Rectangle(rect.X + (int)Seams[i], rect.Y, 1, rect.Height), Color * opacity);
    }
}

/// <summary>A border colour.</summary>
public class TVBorderColorFill
{
    /// <summary>With the colour.</summary>
    public TVBorderColorFill(Color color) => Color = color;
    internal Color Color { get; }
}

/// <summary>A text.</summary>
public class TVText
{
    /// <summary>With the text.</summary>
    public TVText(string text) => Text = text;
    internal string Text { get; }
}

/// <summary>An integer (a border width).</summary>
public class TVInt
{
    /// <summary>With the value.</summary>
    public TVInt(int value) => Value = value;
    internal int Value { get; }
}

/// <summary>Text alignment.</summary>
public enum HorizontalAlignment
{
    Left,
    Center,
    Right,
}

/// <summary>An alignment.</summary>
public class TVHorizontalAlignment
{
    /// <summary>The alignment.</summary>
    public HorizontalAlignment Alignment { get; set; }
}

/// <summary>An event handler.</summary>
public class TVEvent<TArgs>
{
    private readonly Action<TArgs> handler;
    /// <summary>With the handler.</summary>
    public TVEvent(Action<TArgs> handler) => this.handler = handler;
    internal void Invoke(TArgs args) => handler?.Invoke(args);
}

/// <summary>What a file-drop target takes and what it does with a dropped file.</summary>
public class TVFileDrop
{
    private string[] accept;
    private Action<DroppedFileEventArgs> onDrop;

    /// <summary>A target taking files whose extension (".wav") is one of <paramref name="acceptExtensions"/>; null takes all.</summary>
    public static TVFileDrop For(string[] acceptExtensions, Action<DroppedFileEventArgs> onDrop)
        => new TVFileDrop { accept = acceptExtensions, onDrop = onDrop };

    /// <summary>The lower-case extension with its dot (".wav"), or "" when the name has none.</summary>
    public static string ExtensionOf(string name) => System.IO.Path.GetExtension(name ?? "").ToLowerInvariant();

    internal bool Accepts(string name)
        => accept == null || accept.Any(e => string.Equals(e, ExtensionOf(name), StringComparison.OrdinalIgnoreCase));

    internal void Deliver(DroppedFileEventArgs args) => onDrop(args);
}
