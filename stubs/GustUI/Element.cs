// Stand-in for the GustUI library, which can't be had here: the element tree (children by name, traits, hit testing, drawing).
using System.Collections;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>A UI node: named children, traits (position, size, fill, handlers, …), depth, visibility and opacity.</summary>
public class Element
{
    private readonly Dictionary<Type, object> traits = new();

    /// <summary>An empty element at 0,0 with no size.</summary>
    public Element() => Children = new ElementChildren(this);

    /// <summary>The children, in the order they were added.</summary>
    public ElementChildren Children { get; }
    /// <summary>The parent; null for a root or a removed element.</summary>
    public Element Parent { get; internal set; }
    /// <summary>Draw order among siblings: higher is drawn later, on top, and hit first.</summary>
    public float Depth { get; set; }
    /// <summary>Whether it and its children are drawn and hit.</summary>
    public bool Visible { get; set; } = true;
    /// <summary>Whether children are clipped to this element's bounds (and hit only inside them).</summary>
    public bool ClipChildren { get; set; }
    /// <summary>Opacity 0..1, multiplied down the tree.</summary>
    public float Opacity { get; set; } = 1f;
    /// <summary>Whether pointer events stop here instead of also reaching the ancestors' handlers.</summary>
    public bool SwallowsPointer { get; set; }

    /// <summary>The trait of type <typeparamref name="T"/>, made on first use.</summary>
    public T ElementTrait<T>() where T : new()
    {
        if (!traits.TryGetValue(typeof(T), out var trait)) traits[typeof(T)] = trait = new T();
        return (T)trait;
    }

    /// <summary>Adds a fresh trait of type <typeparamref name="T"/>, replacing one already there.</summary>
    public T AddTrait<T>() where T : new()
    {
        var trait = new T();
        traits[typeof(T)] = trait;
        return trait;
    }

    internal T Find<T>() where T : class => traits.TryGetValue(typeof(T), out var t) ? (T)t : null;

    /// <summary>Adds a child under a name (names need not be unique).</summary>
    public void AddChild(Element child, string name)
    {
        child.Parent?.Children.Remove(child);
        Children.Add(child, name);
    }

    /// <summary>Removes this element from its parent and lets go of the pointer and focus it holds.</summary>
    public void Kill()
    {
        Parent?.Children.Remove(this);
        StaticResources.InputManager?.Forget(this);
    }

    /// <summary>Keeps the pointer on this element until the button is released, wherever the pointer goes.</summary>
    public void CapturePointer() => StaticResources.InputManager?.Capture(this);

    internal Vector2 LocalPosition => Find<PositionTrait>()?.Value()?.AsXna ?? Vector2.Zero;

    internal virtual Vector2 ActualSize => Find<SizeTrait>()?.Value()?.AsXna ?? Vector2.Zero;

    internal virtual Vector2 ChildOffset => Vector2.Zero;

    /// <summary>The top-left in screen pixels, or relative to <paramref name="relativeTo"/>; rounded to whole pixels when <paramref name="round"/>.</summary>
    public Vector2 GetActualXnaPosition(Element relativeTo, bool round)
    {
        Vector2 at = LocalPosition;
        for (var up = Parent; up != null; up = up.Parent) at += up.LocalPosition + up.ChildOffset;
        if (relativeTo != null) at -= relativeTo.GetActualXnaPosition(null, false);
        return round ? new Vector2(MathF.Round(at.X), MathF.Round(at.Y)) : at;
    }

    internal Rectangle Bounds
    {
        get
        {
            Vector2 at = GetActualXnaPosition(null, true), size = ActualSize;
            return new Rectangle((int)at.X, (int)at.Y, (int)MathF.Round(size.X), (int)MathF.Round(size.Y));
        }
    }

    internal float EffectiveOpacity
    {
        get
        {
            float o = 1f;
            for (var e = this; e != null; e = e.Parent) o *= e.Opacity;
            return o;
        }
    }

    internal virtual bool Clips => ClipChildren;

    internal Element HitTest(Vector2 point)
    {
        if (!Visible) return null;
        var b = Bounds;
        bool inside = point.X >= b.X && point.Y >= b.Y && point.X < b.Right && point.Y < b.Bottom;
        if (Clips && !inside) return null;
        var order = Children.InDrawOrder();
        for (int i = order.Count - 1; i >= 0; i--)
            if (order[i].HitTest(point) is { } hit) return hit;
        return inside ? this : null;
    }

    /// <summary>Once a frame before drawing: updates the children (layouts, timers).</summary>
    public virtual void Update()
    {
        foreach (var child in Children.InDrawOrder())
            if (child.Visible) child.Update();
    }

    /// <summary>Draws the background fill, the element's own content, its border, then its children in depth order.</summary>
    public virtual void Draw()
    {
        var draw = StaticResources.DrawManager;
        Rectangle rect = Bounds;
        float opacity = EffectiveOpacity;
        Find<BackgroundFillTrait>()?.Value()?.Draw(draw, rect, this, opacity);
        DrawContent(draw, rect, opacity);
        int border = Find<BorderSizeTrait>()?.Value()?.Value ?? 0;
        if (border > 0 && Find<BorderFillTrait>()?.Value() is { } color) draw.DrawRectangle(rect, color.Color * opacity, border);
        if (FileDropRouter.Lit == this) draw.DrawRectangle(rect, StaticResources.Theme.AccentSelection, 2);
        if (Clips) draw.PushScissor(rect);
        try
        {
            foreach (var child in Children.InDrawOrder())
                if (child.Visible) child.Draw();
        }
        finally { if (Clips) draw.PopScissor(); }
    }

    internal virtual void DrawContent(DrawManager draw, Rectangle rect, float opacity) { }
}

/// <summary>The named children of an element.</summary>
public class ElementChildren : IEnumerable<Element>
{
    private readonly Element owner;
    private readonly List<(string Name, Element Element)> list = new();

    internal ElementChildren(Element owner) => this.owner = owner;

    internal void Add(Element child, string name)
    {
        list.Add((name, child));
        child.Parent = owner;
    }

    internal Element this[string name] => list.FirstOrDefault(c => c.Name == name).Element;

    /// <summary>Removes the first child of that name; false when there is none.</summary>
    public bool Remove(string name)
    {
        var child = this[name];
        return child != null && Remove(child);
    }

    /// <summary>Removes the child; false when it is not one.</summary>
    public bool Remove(Element child)
    {
        int at = list.FindIndex(c => c.Element == child);
        if (at < 0) return false;
        list.RemoveAt(at);
        child.Parent = null;
        return true;
    }

    internal List<Element> InDrawOrder() => list.Select(c => c.Element).OrderBy(e => e.Depth).ToList();

    /// <summary>The children in the order added.</summary>
    public IEnumerator<Element> GetEnumerator() => list.Select(c => c.Element).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
