// Stand-in for the GustUI library, which can't be had here: knob, slider and text field controls.
using GustUI.Managers;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace GustUI.Elements.InputElements;

/// <summary>A rotary knob, 0..1: dragged up or down (150 pixels for the whole range), turned by the wheel, double-clicked.</summary>
public class KnobElement : Element
{
    private float startValue, startY;
    private long lastPress = long.MinValue / 2;

    /// <summary>A knob; size it with a SizeTrait.</summary>
    public KnobElement()
    {
        ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(a =>
        {
            CapturePointer();
            startValue = Value;
            startY = a.GlobalMousePosition.Y;
            long now = Environment.TickCount64;
            if (now - lastPress < 400) OnDoubleClick?.Invoke(Value);
            lastPress = now;
        }));
        ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(a => Change(startValue + (startY - a.GlobalMousePosition.Y) / 150f)));
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => OnDragCompleted?.Invoke(Value)));
        ElementTrait<OnScrollWheelChanged>().Set(new TVEvent<ScrollEventArgs>(a =>
        {
            Change(Value + a.ScrollWheelDelta / 120f * 0.05f);
            OnDragCompleted?.Invoke(Value);
        }));
    }

    /// <summary>The ring's colour.</summary>
    public Color RingColor { get; set; } = Color.CornflowerBlue;
    /// <summary>The face's colour.</summary>
    public Color FaceColor { get; set; } = Color.DimGray;
    /// <summary>The value, 0..1.</summary>
    public float Value { get; set; }
    /// <summary>Told each value the user sets.</summary>
    public Action<float> OnValueChanged { get; set; }
    /// <summary>Told when a drag or wheel turn ends.</summary>
    public Action<float> OnDragCompleted { get; set; }
    /// <summary>Told on a double click.</summary>
    public Action<float> OnDoubleClick { get; set; }

    private void Change(float value)
    {
        value = Math.Clamp(value, 0f, 1f);
        if (value == Value) return;
        Value = value;
        OnValueChanged?.Invoke(value);
    }

    internal override void DrawContent(DrawManager draw, Rectangle rect, float opacity)
    {
        float radius = Math.Min(rect.Width, rect.Height) / 2f;
        Vector2 centre = rect.Center.ToVector2();
        var face = new Rectangle((int)(centre.X - radius * 0.7f), (int)(centre.Y - radius * 0.7f), (int)(radius * 1.4f), (int)(radius * 1.4f));
        draw.DrawRoundedRectangle(face, face.Width / 2, FaceColor * opacity);
        // The ring runs 270 degrees, from lower left (0) through the top to lower right (1).
        const float from = MathF.PI * 0.75f, sweep = MathF.PI * 1.5f;
        for (int i = 0; i < 32; i++)
        {
            float segmentFrom = from + sweep * i / 32f, segmentTo = from + sweep * (i + 1) / 32f;
            Color c = (i + 0.5f) / 32f <= Value ? RingColor : RingColor * 0.25f;
            draw.DrawLine(centre + radius * 0.9f * new Vector2(MathF.Cos(segmentFrom), MathF.Sin(segmentFrom)),
                centre + radius * 0.9f * new Vector2(MathF.Cos(segmentTo), MathF.Sin(segmentTo)), c * opacity, 3f);
        }
        float needleAngle = from + sweep * Value;
        draw.DrawLine(centre, centre + radius * 0.65f * new Vector2(MathF.Cos(needleAngle), MathF.Sin(needleAngle)), Color.White * opacity, 2f);
    }
}

/// <summary>A horizontal slider, 0..1, pressed or dragged to a value; a bipolar one fills from the middle.</summary>
public class SliderElement : Element
{
    /// <summary>A slider; size it with a SizeTrait.</summary>
    public SliderElement()
    {
        ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(a => { CapturePointer(); Seek(a.GlobalMousePosition.X); }));
        ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(a => Seek(a.GlobalMousePosition.X)));
        ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => OnDragCompleted?.Invoke(Value)));
    }

    /// <summary>Fills from the middle (0.5) instead of the left.</summary>
    public bool Bipolar { get; set; }
    /// <summary>The value, 0..1.</summary>
    public float Value { get; set; }
    /// <summary>The filled part's colour.</summary>
    public Color FillColor { get; set; } = Color.CornflowerBlue;
    /// <summary>The track's colour.</summary>
    public Color TrackColor { get; set; } = Color.DimGray;
    /// <summary>The thumb's diameter.</summary>
    public int ThumbDiameter { get; set; } = 12;
    /// <summary>The track's thickness.</summary>
    public int TrackThickness { get; set; } = 4;
    /// <summary>Told each value the user sets.</summary>
    public Action<float> OnValueChanged { get; set; }
    /// <summary>Told when the user lets go.</summary>
    public Action<float> OnDragCompleted { get; set; }

    private float Usable => Math.Max(1f, ActualSize.X - ThumbDiameter);

    private void Seek(float x)
    {
        float value = Math.Clamp((x - GetActualXnaPosition(null, false).X - ThumbDiameter / 2f) / Usable, 0f, 1f);
        if (value == Value) return;
        Value = value;
        OnValueChanged?.Invoke(value);
    }

    internal override void DrawContent(DrawManager draw, Rectangle rect, float opacity)
    {
        int mid = rect.Center.Y, left = rect.X + ThumbDiameter / 2;
        int at = left + (int)(Usable * Value), from = Bipolar ? left + (int)(Usable / 2f) : left;
        draw.DrawFilledRectangle(new Rectangle(left, mid - TrackThickness / 2, (int)Usable, TrackThickness), TrackColor * opacity);
        draw.DrawFilledRectangle(new Rectangle(Math.Min(from, at), mid - TrackThickness / 2, Math.Abs(at - from), TrackThickness), FillColor * opacity);
        var thumb = new Rectangle(at - ThumbDiameter / 2, mid - ThumbDiameter / 2, ThumbDiameter, ThumbDiameter);
        draw.DrawRoundedRectangle(thumb, ThumbDiameter / 2, Color.White * opacity);
    }
}

/// <summary>A one-line text input: a press focuses it, typed text goes in, Enter submits.</summary>
public class TextFieldElement : Element
{
    /// <summary>A field; size it with a SizeTrait.</summary>
    public TextFieldElement()
    {
        ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(() => StaticResources.Theme.SurfaceBackdrop));
        ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => StaticResources.InputManager.Focus(this)));
    }

    /// <summary>The text.</summary>
    public string Text { get; set; } = "";
    /// <summary>Told the text when Enter is pressed.</summary>
    public Action<string> OnSubmit { get; set; }

    internal void Type(char c)
    {
        if (c == '\b') { if (Text.Length > 0) Text = Text[..^1]; }
        else if (c == '\r' || c == '\n')
        {
            StaticResources.InputManager.ClearFocus();
            OnSubmit?.Invoke(Text);
        }
        else if (!char.IsControl(c)) Text += c;
    }

    internal override void DrawContent(DrawManager draw, Rectangle rect, float opacity)
    {
        bool focused = StaticResources.InputManager?.IsFocused(this) == true;
        draw.DrawRectangle(rect, (focused ? StaticResources.Theme.AccentSelection : StaticResources.Theme.SurfaceBorder) * opacity, 1);
        var font = StaticResources.Theme.UiFontSecondary;
        var face = draw.Font(font);
        var at = new Vector2(rect.X + 6, rect.Center.Y - font.Size * 0.6f);
        draw.DrawText(face, Text, at, font.Size, StaticResources.Theme.BodyText * opacity, 0f, 0f);
        if (focused && Environment.TickCount64 / 500 % 2 == 0)
            draw.DrawFilledRectangle(new Rectangle((int)(at.X + face.MeasureString(Text, font.Size).X) + 1, (int)at.Y, 1, (int)(font.Size * 1.2f)), StaticResources.Theme.BodyText);
    }
}
