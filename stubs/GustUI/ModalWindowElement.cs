// Stand-in for the GustUI library, which can't be had here: a floating window with title bar, close box and resize grip.
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;

namespace GustUI.Elements;

/// <summary>Where a window is docked.</summary>
public enum DockSide
{
    None,
}

/// <summary>
/// A window around one content element: a title bar to drag it by, a close box, an optional menu bar, a row of buttons
/// at the bottom and a resize grip. A modal one dims and blocks what lies beneath it.
/// </summary>
public class ModalWindowElement : Element
{
    private const int TitleHeight = 30, MenuHeight = 28, ButtonRow = 46, Grip = 14;
    private readonly bool modal, resizable, movable, keepOnScreen;
    private readonly Vector2 minSize;
    private readonly List<BasicButtonElement> buttons;
    private readonly Element titleBar, menuBar = new Element();
    private Element content;
    private Vector2 grabOffset;
    private bool placed;

    /// <summary>
    /// A window titled <paramref name="title"/> around <paramref name="content"/>, sized <paramref name="size"/> (else
    /// fitted to the content); <paramref name="modal"/> blocks the windows beneath; <paramref name="closable"/> shows a
    /// close box; <paramref name="resizable"/> a grip that keeps at least <paramref name="minSize"/>; <paramref name="movable"/>
    /// lets the title bar drag it; <paramref name="keepOnScreen"/> keeps it inside the root.
    /// </summary>
    public ModalWindowElement(string title, Element content, List<BasicButtonElement> buttons = null, object extra = null,
        TVVector size = null, bool modal = false, bool closable = true, bool resizable = true, Vector2 minSize = default,
        bool movable = true, bool keepOnScreen = true)
    {
        Title = title;
        this.content = content;
        this.buttons = buttons ?? new List<BasicButtonElement>();
        this.modal = modal;
        this.resizable = resizable;
        this.movable = movable;
        this.keepOnScreen = keepOnScreen;
        this.minSize = minSize;
        Vector2 fit = content?.ActualSize ?? Vector2.Zero;
        Resize(size?.AsXna ?? new Vector2(fit.X, fit.Y + TitleHeight + (this.buttons.Count > 0 ? ButtonRow : 0)));
        ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(() => StaticResources.Theme.SurfacePanel));

        titleBar = new FilledRectangleElement(0, 0, 0, TitleHeight, new TVFillSolidColor(() => StaticResources.Theme.SurfaceHeader), 0);
        var label = new TextElement();
        label.ElementTrait<PositionTrait>().Set(new TVVector(10, 7));
        label.ElementTrait<TextTrait>().Set(new TVText(title));
        titleBar.AddChild(label, "title");
        titleBar.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(a =>
        {
            grabOffset = a.GlobalMousePosition.AsXna - LocalPosition;
            titleBar.CapturePointer();
        }));
        titleBar.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(a =>
        {
            if (this.movable) Move(a.GlobalMousePosition.AsXna - grabOffset);
        }));
        AddChild(titleBar, "titlebar");
        if (closable)
        {
            var close = new FilledRectangleElement(0, 3, 24, 24, new TVSmartFill(), 0) { SwallowsPointer = true };
            var cross = new TextElement();
            cross.ElementTrait<PositionTrait>().Set(new TVVector(5, 2));
            cross.ElementTrait<TextTrait>().Set(new TVText(UIFont.Icon(UIFont.Symbol.Close)));
            close.AddChild(cross, "x");
            close.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                if (OnCloseRequested != null) OnCloseRequested();
                else Close();
            }));
            titleBar.AddChild(close, "close");
        }
        AddChild(menuBar, "menubar");
        menuBar.Visible = false;
        if (content != null) AddChild(content, "content");
        foreach (var button in this.buttons) AddChild(button, "button");
        if (resizable)
        {
            var grip = new FilledRectangleElement(0, 0, Grip, Grip, new TVSmartFill(), 0) { Depth = 1 };
            grip.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => grip.CapturePointer()));
            grip.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(a =>
            {
                Resize(Vector2.Max(a.GlobalMousePosition.AsXna - GetActualXnaPosition(null, false) + new Vector2(Grip / 2), this.minSize));
                if (this.content != null)
                    this.content.ElementTrait<SizeTrait>().Set(new TVVector(ActualSize.X, ActualSize.Y - ContentTop - BottomInset
                        - (this.buttons.Count > 0 ? ButtonRow : 0)));
            }));
            AddChild(grip, "grip");
        }
        Layout();
    }

    /// <summary>A question the user must answer: modal even when made modeless.</summary>
    public bool IsModalQuestion { get; set; }
    /// <summary>Run by the close box instead of closing; the owner closes the window itself.</summary>
    public Action OnCloseRequested { get; set; }
    /// <summary>Told the window now hosting the content, or null when the content left every window.</summary>
    public Action<ModalWindowElement> OnContentRehosted { get; set; }
    /// <summary>Whether the window may be joined to others as a tab.</summary>
    public bool Tabable { get; set; }
    /// <summary>Pixels kept free below the content.</summary>
    public int BottomInset { get; set; }
    /// <summary>The docked side (this stand-in has no docking, so windows float).</summary>
    public DockSide DockedSide => DockSide.None;
    /// <summary>How many contents the window hosts.</summary>
    public int TabCount => content != null ? 1 : 0;
    /// <summary>Where the content starts, below the title and menu bars.</summary>
    public int ContentTop => TitleHeight + (menuBar.Visible ? MenuHeight : 0);
    /// <summary>The title shown in the title bar.</summary>
    public string Title { get; set; }
    /// <summary>The title of the content showing.</summary>
    public string ActiveTitle => Title;

    internal bool Blocks => modal || IsModalQuestion;

    /// <summary>Brings the window holding <paramref name="content"/> to the front and shows it.</summary>
    public static void Reveal(Element content)
    {
        for (var e = content; e != null; e = e.Parent)
        {
            if (e is not ModalWindowElement window) continue;
            window.Visible = true;
            if (window.Parent != null) window.Depth = window.Parent.Children.Max(c => c.Depth) + 1;
            return;
        }
    }

    /// <summary>Closes the window, taking the content with it.</summary>
    public void Close()
    {
        if (Parent == null) return;
        Kill();
        Console.WriteLine("[gustui] closed window " + Title);
        if (content == null) return;
        content = null;
        OnContentRehosted?.Invoke(null);
    }

    /// <summary>Closes the content; the window closes with its last content.</summary>
    public void CloseContent(Element content)
    {
        if (content == this.content) Close();
    }

    /// <summary>Shows a menu bar: a top item runs its action or opens its submenu.</summary>
    public void SetMenu(List<MenuItemModel> menu)
    {
        foreach (var old in menuBar.Children.ToList()) old.Kill();
        menuBar.Visible = menu is { Count: > 0 };
        float x = 4;
        foreach (var item in menu ?? new List<MenuItemModel>())
        {
            var entry = new FilledRectangleElement((int)x, 2, 0, MenuHeight - 4, new TVSmartFill(), 0);
            var label = new TextElement();
            label.ElementTrait<PositionTrait>().Set(new TVVector(8, 4));
            label.ElementTrait<TextTrait>().Set(new TVText(((item.Icon ?? "") + " " + item.Text).Trim()));
            entry.AddChild(label, "label");
            float w = label.ActualSize.X + 16;
            entry.ElementTrait<SizeTrait>().Set(new TVVector(w, MenuHeight - 4));
            entry.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                if (!item.Enabled) return;
                if (item.SubItems is { Count: > 0 })
                {
                    var popup = new FruitPopupMenu(item.SubItems, 220, null) { Depth = 1 };
                    Vector2 at = entry.GetActualXnaPosition(null, false) + new Vector2(0, MenuHeight - 4);
                    popup.ElementTrait<PositionTrait>().Set(new TVVector(at));
                    (StaticResources.RootWindow ?? (Element)this).AddChild(popup, "menu");
                    popup.Depth = Depth + 1;
                }
                else item.Action?.Invoke(item);
            }));
            menuBar.AddChild(entry, item.Text);
            x += w + 2;
        }
        Layout();
    }

    private void Resize(Vector2 size) => ElementTrait<SizeTrait>().Set(new TVVector(size));

    private void Move(Vector2 to)
    {
        if (keepOnScreen && Parent != null)
        {
            Vector2 room = Parent.ActualSize - ActualSize;
            to = Vector2.Clamp(to, Vector2.Zero, Vector2.Max(room, Vector2.Zero));
        }
        ElementTrait<PositionTrait>().Set(new TVVector(to));
    }

    private void Layout()
    {
        Vector2 size = ActualSize;
        titleBar.ElementTrait<SizeTrait>().Set(new TVVector(size.X, TitleHeight));
        titleBar.Children["close"]?.ElementTrait<PositionTrait>().Set(new TVVector(size.X - 28, 3));
        titleBar.Children["title"].ElementTrait<TextTrait>().Set(new TVText(Title));
        menuBar.ElementTrait<PositionTrait>().Set(new TVVector(0, TitleHeight));
        menuBar.ElementTrait<SizeTrait>().Set(new TVVector(size.X, MenuHeight));
        content?.ElementTrait<PositionTrait>().Set(new TVVector(0, ContentTop));
        float x = size.X - 12;
        for (int i = buttons.Count - 1; i >= 0; i--)
        {
            x -= buttons[i].ActualSize.X;
            buttons[i].ElementTrait<PositionTrait>().Set(new TVVector(x, size.Y - ButtonRow + 8));
            x -= 10;
        }
        Children["grip"]?.ElementTrait<PositionTrait>().Set(new TVVector(size - new Vector2(Grip)));
    }

    /// <summary>Centres the window in its parent the first time, then keeps the bars and buttons laid out.</summary>
    public override void Update()
    {
        if (!placed && Parent != null && Find<PositionTrait>()?.Value() == null)
            Move((Parent.ActualSize - ActualSize) / 2f);
        placed = true;
        Layout();
        base.Update();
    }

    /// <summary>Dims everything beneath when modal, then draws the window and a border.</summary>
    public override void Draw()
    {
        var draw = StaticResources.DrawManager;
        if (Blocks) draw.DrawFilledRectangle(StaticResources.GraphicsDevice.Viewport.Bounds, Color.Black * 0.45f);
        base.Draw();
        draw.DrawRectangle(Bounds, StaticResources.Theme.SurfaceBorder * EffectiveOpacity, 1);
    }
}
