// Stand-in for the GustUI library, which can't be had here: scrolling containers, a vertical stack and a scrollbar.
using GustUI.Managers;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>A clipping container whose children scroll along one axis by the wheel; a thin bar shows where.</summary>
public abstract class ScrollElement : Element
{
    private readonly bool horizontal;
    private float offset;

    private protected ScrollElement(bool horizontal)
    {
        this.horizontal = horizontal;
        ElementTrait<OnScrollWheelChanged>().Set(new TVEvent<ScrollEventArgs>(a => offset -= a.ScrollWheelDelta / 120f * 40f));
    }

    private float Extent => Children.Where(c => c.Visible).Select(c => Axis(c.LocalPosition + c.ActualSize)).DefaultIfEmpty(0f).Max();
    private float Axis(Vector2 v) => horizontal ? v.X : v.Y;
    private float Room => Math.Max(0f, Extent - Axis(ActualSize));

    internal override Vector2 ChildOffset => horizontal ? new Vector2(-offset, 0) : new Vector2(0, -offset);
    internal override bool Clips => true;

    /// <summary>Keeps the offset within the content.</summary>
    public override void Update()
    {
        offset = Math.Clamp(offset, 0f, Room);
        base.Update();
    }

    /// <summary>Draws the content, then the bar over it.</summary>
    public override void Draw()
    {
        base.Draw();
        if (Room <= 0f) return;
        var draw = StaticResources.DrawManager;
        Rectangle rect = Bounds;
        float opacity = EffectiveOpacity;
        float length = Axis(ActualSize), thumb = Math.Max(16f, length * length / Extent), at = (length - thumb) * offset / Room;
        var bar = horizontal ? new Rectangle(rect.X + (int)at, rect.Bottom - 6, (int)thumb, 4)
            : new Rectangle(rect.Right - 6, rect.Y + (int)at, 4, (int)thumb);
        draw.DrawFilledRectangle(bar, StaticResources.Theme.SecondaryText * 0.6f * opacity);
    }
}

/// <summary>Children scroll sideways.</summary>
public class HorizontalScrollElement : ScrollElement
{
    /// <summary>Size it with a SizeTrait.</summary>
    public HorizontalScrollElement() : base(true) { }
}

/// <summary>Children scroll up and down.</summary>
public class VerticalScrollElement : ScrollElement
{
    /// <summary>Size it with a SizeTrait.</summary>
    public VerticalScrollElement() : base(false) { }
}

/// <summary>Places its visible children one under another; its size is theirs.</summary>
public class VerticalStackElement : Element
{
    /// <summary>Pixels between children.</summary>
    public float Spacing { get; set; }

    internal override Vector2 ActualSize
    {
        get
        {
            float y = 0f, width = 0f;
            foreach (var child in Children.Where(c => c.Visible))
            {
                // Asked several times a frame: a child already in place keeps its position value.
                if (child.LocalPosition != new Vector2(0, y)) child.ElementTrait<PositionTrait>().Set(new TVVector(0, y));
                Vector2 size = child.ActualSize;
                y += size.Y + Spacing;
                width = Math.Max(width, size.X);
            }
            return new Vector2(width, Math.Max(0f, y - Spacing));
        }
    }

    /// <summary>Lays the children out, then updates them.</summary>
    public override void Update()
    {
        _ = ActualSize;
        base.Update();
    }
}

/// <summary>A vertical scrollbar over a viewport of a longer content: a click or drag on it scrolls.</summary>
public class VerticalScrollbarElement : Element
{
    private float position;

    /// <summary>Size it with a SizeTrait.</summary>
    public VerticalScrollbarElement()
    {
        ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(a => { CapturePointer(); Seek(a.GlobalMousePosition.Y); }));
        ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(a => Seek(a.GlobalMousePosition.Y)));
    }

    /// <summary>Told the new position when the user scrolls with the bar.</summary>
    public Action<float> OnUserScroll { get; set; }
    /// <summary>Height of what shows.</summary>
    public float ViewportSize { get; set; }
    /// <summary>Height of the whole content.</summary>
    public float ContentSize { get; set; }
    /// <summary>The top of what shows, kept within 0..ContentSize-ViewportSize.</summary>
    public float ScrollPosition
    {
        get => position;
        set => position = Math.Clamp(value, 0f, Math.Max(0f, ContentSize - ViewportSize));
    }

    private float Thumb => ContentSize <= 0f ? ActualSize.Y : Math.Max(16f, ActualSize.Y * Math.Min(1f, ViewportSize / ContentSize));

    private void Seek(float y)
    {
        float track = ActualSize.Y - Thumb;
        if (track <= 0f) return;
        float fraction = (y - GetActualXnaPosition(null, false).Y - Thumb / 2f) / track;
        ScrollPosition = Math.Clamp(fraction, 0f, 1f) * (ContentSize - ViewportSize);
        OnUserScroll?.Invoke(ScrollPosition);
    }

    internal override void DrawContent(DrawManager draw, Rectangle rect, float opacity)
    {
        if (ContentSize <= ViewportSize) return;
        draw.DrawFilledRectangle(rect, StaticResources.Theme.SurfacePanel * opacity);
        float room = ContentSize - ViewportSize, at = (rect.Height - Thumb) * position / room;
        draw.DrawFilledRectangle(new Rectangle(rect.X + 2, rect.Y + (int)at, rect.Width - 4, (int)Thumb), StaticResources.Theme.SecondaryText * opacity);
    }
}
