using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using RalriTor.Data;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;

namespace RalriTor;

/// <summary>The loop browser: the loops of the installed sample packs, by channel type, one selectable row each.</summary>
public sealed class WaveBrowser
{
    private readonly TVFont rowFont, headerFont;
    private readonly VerticalStackElement list = new() { Spacing = 2 };
    private int shownTypes = -1;

    /// <summary>A browser drawing rows in <paramref name="rowFont"/> and pack headers in <paramref name="headerFont"/>.</summary>
    public WaveBrowser(WindowElement window, SequencerModel model, TVFont rowFont, TVFont headerFont)
    {
        (this.rowFont, this.headerFont) = (rowFont, headerFont);
        Root.AddChild(list, "loops");
    }

    /// <summary>The scrolling element to place.</summary>
    public Element Root { get; } = new VerticalScrollElement();

    /// <summary>The loop clicked last, or null.</summary>
    public WaveItem? SelectedItem { get; private set; }

    /// <summary>Rebuilds the rows from the installed packs.</summary>
    public void Refresh()
    {
        foreach (var row in list.Children.ToList()) row.Kill();
        shownTypes = SongRepository.ChannelTypes.Count;
        if (shownTypes == 0) list.AddChild(Row("No sample packs are installed.", headerFont, null), "empty");
        foreach (var type in SongRepository.ChannelTypes)
        {
            list.AddChild(Row(type.PrettyName + " — " + type.PackName, headerFont, null), "type");
            foreach (var loop in type.Packs.SelectMany(p => p.Loops))
                list.AddChild(Row(loop.Name, rowFont, new WaveItem
                {
                    Id = "loop:" + loop.BetterId, Name = loop.Name, Shape = WaveShape.OneShot,
                    Handle = new SelbevexCentralService.PackLoopHandle(new PackLoopPack(loop.LoopPackId), loop),
                }), "loop");
        }
    }

    /// <summary>Once a frame: rebuilds when packs were installed since.</summary>
    public void UpdateFrame()
    {
        if (SongRepository.ChannelTypes.Count != shownTypes) Refresh();
    }

    /// <summary>Places the browser.</summary>
    public void Layout(float x, float y, float w, float h)
    {
        Root.Set<PositionTrait>(new TVVector(x, y));
        Root.Set<SizeTrait>(new TVVector(w, h));
    }

    private Element Row(string text, TVFont font, WaveItem? item)
    {
        var row = new FilledRectangleElement(0, 0, 520, 22, new TVFillSolidColor(() =>
            item != null && item == SelectedItem ? StaticResources.Theme.AccentSelection : StaticResources.Theme.SurfacePanel), 0);
        var label = new TextElement();
        label.Set<TextTrait>(new TVText(text));
        label.Set<FontTrait>(font);
        label.Set<PositionTrait>(new TVVector(6, 3));
        row.AddChild(label, "label");
        if (item != null) row.Set<OnMouseRelease>(new TVEvent<ClickEventArgs>(_ => SelectedItem = item));
        return row;
    }
}
