using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using RalriTor.Data;

namespace RalriTor;

/// <summary>The toolbar buttons and menu strip of a panel's window.</summary>
public class PanelChrome
{
    private const int ButtonSize = 26;
    private readonly Element strip = new() { Depth = 50 };
    private readonly List<FilledRectangleElement> buttons = new();
    private ModalWindowElement host;
    private List<MenuItemModel> menu;

    /// <summary>Puts the menu on <paramref name="host"/> and the toolbar at its top right.</summary>
    public PanelChrome(ModalWindowElement host, List<MenuItemModel> menu, string name)
    {
        this.menu = menu;
        Rehosted(host);
    }

    /// <summary>A toolbar button.</summary>
    public FilledRectangleElement Button(string icon, string name, string tooltip, Action onClick)
    {
        var button = IconButton.Build(strip, buttons.Count * (ButtonSize + 4), 0, ButtonSize, ButtonSize - 4, icon,
            () => StaticResources.Theme.BodyText, new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, name, tooltip, onClick);
        buttons.Add(button);
        return button;
    }

    /// <summary>A toolbar button that shows an on/off state (see <see cref="SetLit"/>).</summary>
    public FilledRectangleElement Toggle(string icon, string name, string tooltip, Action onClick) => Button(icon, name, tooltip, onClick);

    /// <summary>Lights a toggle or puts it out.</summary>
    public static void SetLit(FilledRectangleElement button, bool lit)
    {
        if (button == null) return;
        button.Set<BackgroundFillTrait>(lit ? new TVFillSolidColor(StaticResources.Theme.AccentModPositive * 0.6f)
            : new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, "SetLit");
    }

    /// <summary>Moves the toolbar and menu to the window now hosting the panel.</summary>
    public void Rehosted(ModalWindowElement host)
    {
        this.host = host;
        host.AddChild(strip, "panel-tools");
        host.SetMenu(menu);
    }

    /// <summary>Places the toolbar at the right of the menu strip.</summary>
    public void Layout(float width) =>
        strip.Set<PositionTrait>(new TVVector(width - buttons.Count * (ButtonSize + 4) - 4, 32), "Layout");

    /// <summary>Replaces the menu.</summary>
    public void SetMenu(List<MenuItemModel> menu)
    {
        this.menu = menu;
        host?.SetMenu(menu);
    }
}

/// <summary>An icon button.</summary>
public static class IconButton
{
    /// <summary>Adds a button showing <paramref name="symbol"/> to <paramref name="parent"/>.</summary>
    public static FilledRectangleElement Build(Element parent, int x, int y, int w, int h, string symbol, Func<Color> colour,
        TVSmartFill fill, string name, string tooltip, Action click)
    {
        var button = new FilledRectangleElement(x, y, w, h, fill, 0) { SwallowsPointer = true };
        var glyph = new TextElement();
        glyph.Set<TextTrait>(new TVText(symbol), "Build");
        glyph.Set<ForegroundColorTrait>(new TVColor(colour), "Build");
        glyph.Set<SizeTrait>(new TVVector(w, h), "Build");
        glyph.Set<PositionTrait>(new TVVector(0, Math.Max(0, (h - 18) / 2)), "Build");
        glyph.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center }, "Build");
        button.AddChild(glyph, "glyph");
        button.Set<OnMouseRelease>(new TVEvent<ClickEventArgs>(_ => click()), "Build");
        TooltipElement.Attach(button, tooltip);
        parent.AddChild(button, name);
        return button;
    }
}

/// <summary>A footer button of an <see cref="OwnedDialog"/>.</summary>
public record FooterButtonSpec(string Label, bool Primary, Action OnClick);

/// <summary>A small modal dialog a view owns and closes.</summary>
public class OwnedDialog
{
    private ModalWindowElement window;

    /// <summary>Shows the dialog (replacing one this owner showed before).</summary>
    public void Show(WindowElement host, string name, string title, Element body, object extra, FooterButtonSpec[] footer)
    {
        Close();
        var buttons = footer.Select(f => ModuleUpdatesModal.Button(f.Label, f.Primary, f.OnClick)).ToList();
        body.Set<PositionTrait>(new TVVector(12, 0), "Show");
        var content = new Element();
        content.AddChild(body, "body");
        Vector2 size = body.GetSize().AsXna;
        // Wide enough for the body and for the footer's row of buttons.
        float width = Math.Max(Math.Max(320, size.X + 24), ButtonRowWidth(buttons));
        window = new ModalWindowElement(title, content, buttons, size: new TVVector(width, size.Y + 96)) { IsModalQuestion = true };
        host.AddChild(window, name);
    }

    /// <summary>Closes it, if open.</summary>
    public void Close()
    {
        window?.Close();
        window = null;
    }

    /// <summary>The width a footer's row of buttons takes.</summary>
    public static float ButtonRowWidth(IEnumerable<Element> buttons) => buttons.Sum(b => b.GetSize().X + 10) + 14;

    /// <summary>A label.</summary>
    public static Element Label(string text, float x, float y, float w)
    {
        var label = ModuleUpdatesModal.Paragraph(text);
        label.Set<PositionTrait>(new TVVector(x, y), "Label");
        label.Set<SizeTrait>(new TVVector(w, 20), "Label");
        return label;
    }

    /// <summary>A one-line text field.</summary>
    public static TextFieldElement Field(string initial, float x, float y, float w)
    {
        var field = new TextFieldElement { Text = initial ?? "" };
        field.Set<PositionTrait>(new TVVector(x, y), "Field");
        field.Set<SizeTrait>(new TVVector(w, 26), "Field");
        return field;
    }

    /// <summary>A footer button.</summary>
    public static FooterButtonSpec FooterButton(string label, bool primary, Action onClick) => new(label, primary, onClick);

    /// <summary>Gives the field the keyboard.</summary>
    public static void Focus(TextFieldElement field) => StaticResources.InputManager?.Focus(field);
}

/// <summary>Keyboard jamming: when on, the letter keys play notes on the open instrument.</summary>
public static class JammingShortcuts
{
    /// <summary>Whether jamming is on.</summary>
    public static bool Enabled { get; private set; }

    /// <summary>Turns jamming on or off.</summary>
    public static void Toggle()
    {
        Enabled = !Enabled;
        if (!Enabled) RalriTor.Audio.LiveAudition.AllOff();
        StatusBar.ShowTransient(Enabled ? "Keyboard jamming on: A W S E D F T G Y H U J K play notes" : "Keyboard jamming off");
    }
}

/// <summary>Types a value in place over a control.</summary>
public static class TypedValueEntry
{
    /// <summary>Opens a field over <paramref name="anchor"/>; Enter writes the typed number, clamped to the range.</summary>
    public static void Open(Element anchor, Selbevex.Core.ModuleInstance component, Selbevex.Core.ParamDesc desc, Selbevex.Core.ParamScale scale,
        Func<float> read, Action<float> write)
    {
        Vector2 at = anchor.GetActualXnaPosition(null, false);
        var field = OwnedDialog.Field(read().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), at.X - 20, at.Y, 90);
        field.Depth = 400000;
        field.OnSubmit = text =>
        {
            field.Kill();
            if (float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value))
                write(Math.Clamp(value, desc?.Min ?? value, desc?.Max ?? value));
        };
        StaticResources.RootWindow.AddChild(field, "typed-value");
        OwnedDialog.Focus(field);
    }
}

/// <summary>Easing helpers.</summary>
public static class Ease
{
    /// <summary>Moves <paramref name="current"/> toward <paramref name="target"/> exponentially with the time constant.</summary>
    public static float Toward(float current, float target, float dtSeconds, float timeConstant) =>
        current + (target - current) * (1f - MathF.Exp(-dtSeconds / Math.Max(1e-4f, timeConstant)));
}

/// <summary>The preferences window.</summary>
public static class PreferencesModal
{
    private static readonly OwnedDialog dialog = new();

    /// <summary>The "Preferences..." menu item.</summary>
    public static MenuItemModel MenuItem(WindowElement window, RalriTorGame game) =>
        new() { Text = "Preferences...", Action = _ => Show(window) };

    private static void Show(WindowElement window)
    {
        var body = OwnedDialog.Label("Play in time: loop previews are fitted to the song's tempo. Now "
            + (PlayInTime.Enabled ? "on." : "off."), 0, 0, 420);
        dialog.Show(window, "preferences", "Preferences", body, null, new[]
        {
            OwnedDialog.FooterButton(PlayInTime.Enabled ? "Turn off" : "Turn on", true, () =>
            {
                PlayInTime.Enabled = !PlayInTime.Enabled;
                Show(window);
            }),
            OwnedDialog.FooterButton("Close", false, dialog.Close),
        });
    }
}
