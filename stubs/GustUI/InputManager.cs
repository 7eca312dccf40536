// Stand-in for the GustUI library, which can't be had here: mouse and keyboard input routed to the element tree.
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GustUI.Managers;

/// <summary>
/// Takes the mouse and keyboard once a frame (<see cref="Update"/>) and hands them to the elements: presses, releases,
/// drags and wheel turns to the handlers of the element under the pointer and its ancestors (stopping at one that
/// swallows the pointer), key presses to the newest keyboard hook registered for them, and typed text to the focused field.
/// </summary>
public class InputManager
{
    private readonly List<KeyboardHook> hooks = new();
    private HashSet<Element> hovered = new();
    private List<Element> pressPath = new();
    private Element captured, focused;
    private KeyboardState previousKeys;
    private MouseState previousMouse;

    /// <summary>The mouse as of the last update.</summary>
    public MouseState CurrentMouseState { get; private set; }

    internal Element Hit { get; private set; }

    internal bool LeftPressed { get; private set; }

    /// <summary>Whether a text field has the keyboard focus, so the keys type into it.</summary>
    public bool TextFieldFocused => focused is TextFieldElement;

    /// <summary>Takes the field's focus away, so keys go to the hooks again.</summary>
    public void ClearFocus() => focused = null;

    /// <summary>Whether the element is pressed, under the pointer (itself or a child), or neither.</summary>
    public ElementState GetElementState(Element element)
    {
        if (element == null) return ElementState.Default;
        bool held = CurrentMouseState.LeftButton == ButtonState.Pressed;
        if (held && (captured == element || (captured == null && pressPath.Contains(element) && hovered.Contains(element))))
            return ElementState.Pressed;
        return hovered.Contains(element) ? ElementState.Hovered : ElementState.Default;
    }

    /// <summary>Registers an action for a key and modifiers; it fires once each time the key goes down, unless a newer hook takes the same shortcut.</summary>
    public KeyboardHook AddKeyboardHook(KeyboardShortcut shortcut, Action action)
    {
        var hook = new KeyboardHook(shortcut, action);
        hooks.Add(hook);
        return hook;
    }

    /// <summary>Unregisters a hook.</summary>
    public void RemoveKeyboardHook(KeyboardHook hook) => hooks.Remove(hook);

    /// <summary>A typed character (MonoGame's TextInput), for the focused text field.</summary>
    public void TextInput(char character) => (focused as TextFieldElement)?.Type(character);

    internal void Capture(Element element) => captured = element;

    internal void Focus(Element element) => focused = element;

    internal bool IsFocused(Element element) => focused == element;

    internal void Forget(Element element)
    {
        if (IsWithin(captured, element)) captured = null;
        if (IsWithin(focused, element)) focused = null;
    }

    private static bool IsWithin(Element e, Element ancestor)
    {
        for (; e != null; e = e.Parent) if (e == ancestor) return true;
        return false;
    }

    /// <summary>One frame of input for the tree under <paramref name="root"/>.</summary>
    public void Update(Element root, MouseState mouse, KeyboardState keys)
    {
        previousMouse = CurrentMouseState;
        CurrentMouseState = mouse;
        var point = new Vector2(mouse.X, mouse.Y);
        Hit = HitTest(root, point);
        hovered = new HashSet<Element>();
        for (var e = Hit; e != null; e = e.Parent) hovered.Add(e);
        var click = new ClickEventArgs(mouse, new TVVector(point));

        bool down = mouse.LeftButton == ButtonState.Pressed, wasDown = previousMouse.LeftButton == ButtonState.Pressed;
        LeftPressed = down && !wasDown;
        if (LeftPressed)
        {
            captured = null;
            if (focused != null && !hovered.Contains(focused)) focused = null;
            pressPath = Route(Hit);
            foreach (var e in pressPath) e.Find<OnMousePress>()?.Value()?.Invoke(click);
        }
        else if (down && wasDown)
        {
            foreach (var e in captured != null ? new List<Element> { captured } : pressPath)
                e.Find<OnMouseButtonHeldDown>()?.Value()?.Invoke(click);
        }
        else if (!down && wasDown)
        {
            var targets = captured != null ? new List<Element> { captured } : Route(Hit).Where(pressPath.Contains).ToList();
            captured = null;
            pressPath = new List<Element>();
            foreach (var e in targets) e.Find<OnMouseRelease>()?.Value()?.Invoke(click);
        }
        if (mouse.RightButton == ButtonState.Released && previousMouse.RightButton == ButtonState.Pressed)
            foreach (var e in Route(Hit)) e.Find<OnRightClickTrait>()?.Value()?.Invoke(click);
        int wheel = mouse.ScrollWheelValue - previousMouse.ScrollWheelValue;
        if (wheel != 0)
            for (var e = Hit; e != null; e = e.Parent)
                if (e.Find<OnScrollWheelChanged>()?.Value() is { } onWheel) { onWheel.Invoke(new ScrollEventArgs(wheel)); break; }

        Keys[] now = keys.GetPressedKeys();
        if (focused == null)
        {
            foreach (var key in now)
            {
                if (previousKeys.IsKeyDown(key)) continue;
                // Only the newest hook of a shortcut fires: a window opened over another takes its keys.
                hooks.LastOrDefault(hook => hook.Shortcut.Matches(key, keys))?.Action();
            }
        }
        else if (keys.IsKeyDown(Keys.Escape) && !previousKeys.IsKeyDown(Keys.Escape)) focused = null;
        previousKeys = keys;
    }

    internal static Element HitTest(Element root, Vector2 point)
    {
        var order = root.Children.InDrawOrder();
        for (int i = order.Count - 1; i >= 0; i--)
        {
            if (order[i].HitTest(point) is { } hit) return hit;
            if (order[i] is ModalWindowElement { Visible: true, Blocks: true }) return null;
        }
        return root.HitTest(point) == root ? root : null;
    }

    private static List<Element> Route(Element hit)
    {
        var route = new List<Element>();
        for (var e = hit; e != null; e = e.Parent)
        {
            route.Add(e);
            if (e.SwallowsPointer) break;
        }
        return route;
    }

    /// <summary>Pointer state of an element.</summary>
    public enum ElementState
    {
        Default,
        Hovered,
        Pressed,
    }

    /// <summary>Modifier keys.</summary>
    public enum KeyboardModifiers
    {
        Control,
        Shift,
        Alt,
    }

    /// <summary>A key with the modifiers that must be held (and no others).</summary>
    public class KeyboardShortcut
    {
        /// <summary>The key and its modifiers.</summary>
        public KeyboardShortcut(Keys key, params KeyboardModifiers[] modifiers)
        {
            Key = key;
            Modifiers = modifiers ?? Array.Empty<KeyboardModifiers>();
        }

        internal Keys Key { get; }
        internal KeyboardModifiers[] Modifiers { get; }

        internal bool Matches(Keys key, KeyboardState keys)
            => key == Key
            && (keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl)) == Modifiers.Contains(KeyboardModifiers.Control)
            && (keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift)) == Modifiers.Contains(KeyboardModifiers.Shift)
            && (keys.IsKeyDown(Keys.LeftAlt) || keys.IsKeyDown(Keys.RightAlt)) == Modifiers.Contains(KeyboardModifiers.Alt);

        /// <summary>As shown in a menu: "Ctrl+Shift+Z".</summary>
        public override string ToString()
            => string.Concat(Modifiers.Select(m => m == KeyboardModifiers.Control ? "Ctrl+" : m + "+")) + Key;
    }

    /// <summary>A registered shortcut, the handle to remove it by.</summary>
    public class KeyboardHook
    {
        internal KeyboardHook(KeyboardShortcut shortcut, Action action) { Shortcut = shortcut; Action = action; }
        internal KeyboardShortcut Shortcut { get; }
        internal Action Action { get; }
    }
}
