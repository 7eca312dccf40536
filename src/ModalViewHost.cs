using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

/// <summary>Hosts a view's body in a modal window over the sequencer (or over the window it opens for).</summary>
public sealed class ModalViewHost
{
    private readonly Action onClose;
    private bool closed;

    private ModalViewHost(HostWindow window, FilledRectangleElement body, Action onClose)
    {
        (Window, Body, this.onClose) = (window, body, onClose);
        // The close box asks the owner, who closes the view and through it this host.
        window.OnCloseRequested = () => { if (!closed) this.onClose?.Invoke(); };
    }

    /// <summary>The view's surface, kept the size of the window's content area.</summary>
    public FilledRectangleElement Body { get; }

    /// <summary>The window.</summary>
    public ModalWindowElement Window { get; }

    /// <summary>Opens a window named <paramref name="name"/> under <paramref name="window"/>, four fifths the size of
    /// <paramref name="owner"/> (else <paramref name="parent"/>, else the root); the close box runs <paramref name="onClose"/>.</summary>
    public static ModalViewHost Open(WindowElement window, ModalWindowElement parent, string name, string title, Action onClose, ModalWindowElement owner)
    {
        Vector2 room = ((Element)owner ?? (Element)parent ?? window).GetSize().AsXna;
        var size = new Vector2(MathF.Max(640, room.X * 0.8f), MathF.Max(360, room.Y * 0.8f));
        var body = new FilledRectangleElement(0, 0, (int)size.X, (int)size.Y, new TVFillSolidColor(() => StaticResources.Theme.SurfacePanel), 0);
        var host = new ModalViewHost(new HostWindow(title, body, size), body, onClose);
        window.AddChild(host.Window, name);
        ModalWindowElement.Reveal(host.Window);
        return host;
    }

    /// <summary>Closes the window without running the close callback.</summary>
    public void Close()
    {
        closed = true;
        Window.Close();
    }

    /// <summary>Sets the title.</summary>
    public void Retitle(string title) => Window.Title = title;

    /// <summary>A modal window that keeps its body filling the content area (below the title and menu bars).</summary>
    private sealed class HostWindow(string title, Element body, Vector2 size)
        : ModalWindowElement(title, body, size: new TVVector(size), modal: true)
    {
        public override void Update()
        {
            Vector2 own = this.GetSize().AsXna;
            body.ElementTrait<SizeTrait>().Set(new TVVector(own.X, MathF.Max(0, own.Y - ContentTop)));
            base.Update();
        }
    }
}
