using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using RalriTor.Audio;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

/// <summary>What the block binder reads from the sequencer: layout, pools, theme fills and helpers.</summary>
internal interface ISequencerBlockHost
{
    SequencerModel model { get; }
    int blockPoolAttached { get; }
    List<SequencerView.BlockView> blockPool { get; }
    IEnumerable<SequencerView.RunLabel> runLabelPool { get; }
    Element bodyPanel { get; }
    int rowHeight { get; }
    TVFill[] fillNormal { get; }
    TVFill[] fillSelected { get; }
    float DepthBlock { get; }
    float DepthGhostTail { get; }
    TVInt borderNone { get; }
    TVInt borderSelected { get; }
    TVInt borderPending { get; }
    WaveformRenderMode waveRenderMode { get; }
    TVFill introVeilFill { get; }
    TVFont fontHidden { get; }
    TVFont fontSmall { get; }
    TVFill fadeHandleFill { get; }
    TVFill resizeHandleFill { get; }
    bool rebindPanOnly { get; }
    SequencerView.DragMode mode { get; }
    int bindGeneration { get; }
    float MinDetailBlockWidth { get; }
    float ClipEdgeHandleWidth { get; }
    bool GlobalMiniRoll { get; }
    TVFill fxOnlyBlockFill { get; }
    bool wavesEnabled { get; }
    Color[] blockColorSelected { get; }
    Color[] blockColorNormal { get; }
    Color[] waveTint { get; }
    TVBorderColorFill normalBorderFill { get; }
    TVBorderColorFill pendingBorderFill { get; }
    TVFill[] ghostBlockFill { get; }
    float GhostWaveAlpha { get; }
    Color[] blockOutlineColor { get; }
    Color[] ghostOutlineColor { get; }
    int MaxLoopSeams { get; }
    float MinLoopSeamTileWidth { get; }
    Dictionary<Guid, (float Min, float Max)> miniRollPitchRangeCache { get; }
    Guid? markedClipId { get; }
    TVFill pendingBadgeFill { get; }
    bool RowIsHidden(int row);
    int RowHeightOf(int row);
    float RowScreenTop(int row);
    void BindFades(SequencerView.BlockView view, SequencerBlockVm block, float width, int height, bool handlesFit);
    IntroLayout? IntroLayoutOf(SequencerBlockVm block, float lengthBars);
    void BindIntro(SequencerView.BlockView view, SequencerBlockVm block, IntroLayout? layout, float introPx, float width, int height, int row);
    void HideIntro(SequencerView.BlockView view);
    SequencerView.CachedWave GetWaveData(WaveformSourceId source, bool tail);
    float ContentStartFraction(SequencerBlockVm block);
    Channel ChannelAt(int row);
}

/// <summary>The intro of a sample clip drawn ahead of its body: whether it shows and its length (192 ticks a bar).</summary>
internal readonly record struct IntroLayout(bool ShowsIntro, long IntroSongTicks);

/// <summary>The arrangement, the program's main screen: a row per channel, time in bars, a block per clip.</summary>
public sealed partial class SequencerView : ISequencerBlockHost, IViewMenuContext
{
    private const int HeaderWidth = 150, RulerHeight = 22, RowHeight = 58;
    private const float BarWidth = 96f;
    private const double DoubleClickSeconds = 0.4;
    private static readonly Color[] Hues =
    {
        new(86, 156, 214), new(214, 140, 86), new(120, 190, 110), new(190, 110, 190), new(220, 200, 90), new(100, 200, 200),
    };

    private readonly SequencerModel sequencerModel;
    private readonly SequencerBlockBinder binder;
    private readonly Element content = new(), headers = new(), body = new(), ruler = new();
    private readonly FilledRectangleElement playhead, fromMarker;
    private readonly List<BlockView> pool = new();
    private readonly List<TextElement> barLabels = new();
    private readonly Dictionary<Guid, (float Min, float Max)> pitchRanges = new();
    private readonly Dictionary<WaveformSourceId, (int Generation, WaveformData Data)> waves = new();
    private readonly TVFont hiddenFont = new() { Size = 1 };
    private int attached, generation, peaksVersion = -1, headerCount = -1;
    private bool panOnly;
    private float scrollX, scrollY;
    private Vector2 laidOutSize;
    private (float X, float Y) laidOutScroll = (-1, -1);
    private Song? headerSong;
    private TVFill[] normalFills = Array.Empty<TVFill>(), selectedFills = Array.Empty<TVFill>(), ghostFills = Array.Empty<TVFill>();
    private Color[] normalColors = Array.Empty<Color>(), selectedColors = Array.Empty<Color>(), tints = Array.Empty<Color>(), outlines = Array.Empty<Color>(), ghostOutlines = Array.Empty<Color>();
    private (Guid Clip, double At) lastPress;

    /// <summary>The window the sequencer fills; docked views open beside it.</summary>
    public ModalWindowElement Window { get; }

    /// <summary>The bar playback starts from (set by a click on the ruler).</summary>
    public int PlayFromBar { get; private set; }

    /// <summary>Builds the sequencer into <paramref name="root"/> and hooks Space to play and stop.</summary>
    public SequencerView(WindowElement root, InputManager input, SequencerModel model)
    {
        sequencerModel = model;
        binder = new SequencerBlockBinder(this);
        ruler.ElementTrait<PositionTrait>().Set(new TVVector(HeaderWidth, 0));
        ruler.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(() => StaticResources.Theme.SurfaceHeader));
        ruler.ClipChildren = true;
        ruler.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(a =>
            PlayFromBar = Math.Max(0, (int)((a.GlobalMousePosition.X - ruler.GetActualXnaPosition(null, false).X + scrollX) / BarWidth))));
        fromMarker = new FilledRectangleElement(0, 0, 3, RulerHeight, new TVFillSolidColor(() => StaticResources.Theme.AccentPlayhead), 0) { Depth = 1 };
        ruler.AddChild(fromMarker, "from");
        headers.ElementTrait<PositionTrait>().Set(new TVVector(0, RulerHeight));
        headers.ClipChildren = true;
        headers.ElementTrait<OnScrollWheelChanged>().Set(new TVEvent<ScrollEventArgs>(a => scrollY = Math.Max(0, scrollY - a.ScrollWheelDelta / 120f * RowHeight / 2)));
        body.ElementTrait<PositionTrait>().Set(new TVVector(HeaderWidth, RulerHeight));
        body.ClipChildren = true;
        body.ElementTrait<OnScrollWheelChanged>().Set(new TVEvent<ScrollEventArgs>(a => scrollX = Math.Max(0, scrollX - a.ScrollWheelDelta / 120f * BarWidth)));
        body.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(a => PressBody(a.GlobalMousePosition.AsXna - body.GetActualXnaPosition(null, false))));
        playhead = new FilledRectangleElement(0, 0, 2, 0, new TVFillSolidColor(() => StaticResources.Theme.AccentPlayhead), 0) { Depth = 10 };
        body.AddChild(playhead, "playhead");
        content.AddChild(ruler, "ruler");
        content.AddChild(headers, "headers");
        content.AddChild(body, "body");
        Window = new ModalWindowElement("Sequencer", content, closable: false, resizable: false, movable: false);
        Window.ElementTrait<PositionTrait>().Set(new TVVector(0, 0));
        root.AddChild(Window, "sequencer");
        Window.SetMenu(MenuSections());
        input.AddKeyboardHook(new InputManager.KeyboardShortcut(Keys.Space), () => TogglePlayback());
    }

    /// <summary>The sequencer's menu bar: File (songs) and Modules.</summary>
    public List<GustUI.Models.MenuItemModel> MenuSections() => [FileSection(), ModulesSection()];

    /// <summary>Plays the song from <see cref="PlayFromBar"/>, or stops it; false when there is no song.</summary>
    public bool TogglePlayback()
    {
        if (SongAudioBridge.IsPlaying) SongAudioBridge.RequestStop();
        else if (sequencerModel.Song == null) return false;
        else SongAudioBridge.RequestPlay(PlayFromBar, false);
        return true;
    }

    /// <summary>Once a frame: follows the window's size, the song, the selection, scrolling and arriving waveforms,
    /// rebinding the blocks when any changed, then steps the dimming, render progress and playhead, and re-sets the menu
    /// bar when My Modules changed.</summary>
    public void Update(double dt)
    {
        var size = Window.Parent?.GetSize().AsXna ?? laidOutSize;
        Window.ElementTrait<SizeTrait>().Set(new TVVector(size));
        content.ElementTrait<SizeTrait>().Set(new TVVector(size.X, size.Y - Window.ContentTop));
        var bodySize = new Vector2(Math.Max(0, size.X - HeaderWidth), Math.Max(0, size.Y - Window.ContentTop - RulerHeight));
        ruler.ElementTrait<SizeTrait>().Set(new TVVector(bodySize.X, RulerHeight));
        headers.ElementTrait<SizeTrait>().Set(new TVVector(HeaderWidth, bodySize.Y));
        body.ElementTrait<SizeTrait>().Set(new TVVector(bodySize));
        var song = sequencerModel.Song;
        scrollY = Math.Min(scrollY, Math.Max(0, (song?.Channels.Count ?? 0) * RowHeight - bodySize.Y));
        bool changed = sequencerModel.Refresh();
        if (changed)
        {
            pitchRanges.Clear();
            // A pattern's face gets a new id with each edit: the waveforms no block shows any more go.
            var shown = sequencerModel.Blocks.SelectMany(b => new[] { b.WaveSource, b.TailWaveSource }).OfType<WaveformSourceId>().ToHashSet();
            foreach (var gone in waves.Keys.Where(k => !shown.Contains(k)).ToList()) waves.Remove(gone);
        }
        if (changed || song != headerSong || song?.Channels.Count != headerCount) BuildRows(song);
        bool full = changed || size != laidOutSize || scrollY != laidOutScroll.Y || peaksVersion != SongRepository.PeaksCache.Version;
        if (full || scrollX != laidOutScroll.X) Relayout(!full);
        binder.UpdateClipDimming(dt);
        for (var i = 0; i < attached; i++)
        {
            var view = pool[i];
            var progress = view.RenderPatternId is { } id ? SongRepository.PatternRenderProgress(id) : null;
            view.RenderProgress.ElementTrait<PositionTrait>().Set(new TVVector(0, view.RenderProgressHeight - 3));
            view.RenderProgress.ElementTrait<SizeTrait>().Set(new TVVector(progress is { } p ? Math.Max(2, p * view.RenderProgressWidth) : 0, progress.HasValue ? 3 : 0));
        }
        var at = (float)((SongAudioBridge.IsPlaying ? SongAudioBridge.PositionBars : PlayFromBar) * BarWidth - scrollX);
        playhead.ElementTrait<PositionTrait>().Set(new TVVector(at, 0));
        playhead.ElementTrait<SizeTrait>().Set(new TVVector(SongAudioBridge.IsPlaying ? 2 : 0, bodySize.Y));
        fromMarker.ElementTrait<PositionTrait>().Set(new TVVector(PlayFromBar * BarWidth - scrollX, 0));
        RefreshModulesMenu();
    }

    /// <summary>Binds every block in view to a pool slot, parking and detaching the slots left over.</summary>
    private void Relayout(bool pan)
    {
        panOnly = pan;
        if (!pan) generation++;
        laidOutSize = Window.GetSize().AsXna;
        laidOutScroll = (scrollX, scrollY);
        peaksVersion = SongRepository.PeaksCache.Version;
        float bodyWidth = body.GetSize().X;
        var used = 0;
        foreach (var block in sequencerModel.Blocks)
        {
            float x = block.Bar * BarWidth - scrollX, width = Math.Max(2f, block.LengthBars * BarWidth - 2f);
            if (x + width < 0 || x > bodyWidth) continue;
            BlockView view;
            if (used < pool.Count)
            {
                view = pool[used];
                if (used >= attached) binder.AttachBlockView(view, used);
            }
            else view = binder.CreateBlockView();
            used++;
            binder.BindBlock(view, block, block.Channel, x, width, block.LengthBars);
        }
        for (var i = used; i < attached; i++)
        {
            binder.DeactivateBlock(pool[i]);
            binder.DetachBlockView(pool[i]);
        }
        attached = used;
        var row = 0;
        foreach (var header in headers.Children) header.ElementTrait<PositionTrait>().Set(new TVVector(0, RowScreenTop(row++)));
        while (barLabels.Count < bodyWidth / BarWidth + 2)
        {
            var label = new TextElement();
            label.ElementTrait<FontTrait>().Set(StaticResources.Theme.UiFontSmall);
            barLabels.Add(label);
            ruler.AddChild(label, "bar");
        }
        var first = (int)(scrollX / BarWidth);
        for (var i = 0; i < barLabels.Count; i++)
        {
            barLabels[i].ElementTrait<PositionTrait>().Set(new TVVector((first + i) * BarWidth - scrollX + 4, 3));
            barLabels[i].ElementTrait<TextTrait>().Set(new TVText((first + i + 1).ToString()));
        }
    }

    /// <summary>A header per channel (a click opens its instrument panel) and the row colours.</summary>
    private void BuildRows(Song? song)
    {
        headerSong = song;
        headerCount = song?.Channels.Count ?? 0;
        foreach (var old in headers.Children.ToList()) old.Kill();
        int rows = Math.Max(1, headerCount);
        Color Shade(int r, float f) => Color.Lerp(Color.Black, Hues[r % Hues.Length], f);
        normalColors = Enumerable.Range(0, rows).Select(r => Shade(r, 1f)).ToArray();
        selectedColors = Enumerable.Range(0, rows).Select(r => Color.Lerp(Hues[r % Hues.Length], Color.White, 0.5f)).ToArray();
        tints = selectedColors;
        outlines = Enumerable.Range(0, rows).Select(r => Shade(r, 0.8f)).ToArray();
        ghostOutlines = Enumerable.Range(0, rows).Select(r => Shade(r, 0.4f)).ToArray();
        normalFills = Enumerable.Range(0, rows).Select(r => (TVFill)new TVFillSolidColor(Shade(r, 0.42f))).ToArray();
        selectedFills = Enumerable.Range(0, rows).Select(r => (TVFill)new TVFillSolidColor(Shade(r, 0.62f))).ToArray();
        ghostFills = Enumerable.Range(0, rows).Select(r => (TVFill)new TVFillSolidColor(Shade(r, 0.2f))).ToArray();
        for (var row = 0; song != null && row < song.Channels.Count; row++)
        {
            var channel = song.Channels[row];
            var header = new FilledRectangleElement(0, 0, HeaderWidth, RowHeight - 1, new TVSmartFill(), 0);
            var name = new TextElement();
            name.ElementTrait<PositionTrait>().Set(new TVVector(10, 8));
            name.ElementTrait<TextTrait>().Set(new TVText(channel.Name));
            name.ElementTrait<ForegroundColorTrait>().Set(new TVColor(normalColors[row]));
            header.AddChild(name, "name");
            var instrument = channel.Chain.Find(d => d.Kind == ChainDeviceKind.Instrument) ?? channel.Chain.FirstOrDefault();
            var device = new TextElement();
            device.ElementTrait<PositionTrait>().Set(new TVVector(10, 30));
            device.ElementTrait<FontTrait>().Set(StaticResources.Theme.UiFontSmall);
            device.ElementTrait<TextTrait>().Set(new TVText(instrument?.Name ?? "no instrument"));
            header.AddChild(device, "device");
            header.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ =>
            {
                if (instrument != null) RalriTorGame.Current?.OpenModuleUi(channel.Id, instrument.Id);
            }));
            headers.AddChild(header, "row" + row);
        }
        Window.Title = song == null ? "Sequencer" : "Sequencer — " + song.Name;
    }

    /// <summary>A press in the body selects the clip under it (nothing on empty space); a second press on a pattern
    /// clip soon after opens its wave picker.</summary>
    private void PressBody(Vector2 at)
    {
        var song = sequencerModel.Song;
        int row = (int)((at.Y + scrollY) / RowHeight), bar = (int)Math.Floor((at.X + scrollX) / BarWidth);
        var clip = song != null && row < song.Channels.Count
            ? song.Channels[row].Clips.LastOrDefault(c => bar >= c.Bar && bar < c.Bar + Math.Max(1, c.LengthBars)) : null;
        sequencerModel.Select(clip);
        var now = System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;
        if (clip?.PatternId is { } patternId && lastPress.Clip == clip.Id && now - lastPress.At < DoubleClickSeconds)
            RalriTorGame.Current?.OpenWavePicker(patternId);
        lastPress = (clip?.Id ?? Guid.Empty, now);
    }

    // ---------- ISequencerBlockHost ----------

    SequencerModel ISequencerBlockHost.model => sequencerModel;
    int ISequencerBlockHost.blockPoolAttached => attached;
    List<BlockView> ISequencerBlockHost.blockPool => pool;
    IEnumerable<RunLabel> ISequencerBlockHost.runLabelPool => Array.Empty<RunLabel>();
    Element ISequencerBlockHost.bodyPanel => body;
    int ISequencerBlockHost.rowHeight => RowHeight;
    TVFill[] ISequencerBlockHost.fillNormal => normalFills;
    TVFill[] ISequencerBlockHost.fillSelected => selectedFills;
    float ISequencerBlockHost.DepthBlock => 1f;
    float ISequencerBlockHost.DepthGhostTail => 0.5f;
    TVInt ISequencerBlockHost.borderNone { get; } = new(0);
    TVInt ISequencerBlockHost.borderSelected { get; } = new(2);
    TVInt ISequencerBlockHost.borderPending { get; } = new(1);
    WaveformRenderMode ISequencerBlockHost.waveRenderMode => WaveformRenderMode.Peaks;
    TVFill ISequencerBlockHost.introVeilFill { get; } = new TVFillSolidColor(Color.Black * 0.35f);
    TVFont ISequencerBlockHost.fontHidden => hiddenFont;
    TVFont ISequencerBlockHost.fontSmall => StaticResources.Theme.UiFontSmall;
    TVFill ISequencerBlockHost.fadeHandleFill { get; } = new TVFillSolidColor(Color.White * 0.3f);
    TVFill ISequencerBlockHost.resizeHandleFill { get; } = new TVFillSolidColor(Color.White * 0.08f);
    bool ISequencerBlockHost.rebindPanOnly => panOnly;
    DragMode ISequencerBlockHost.mode => DragMode.None;
    int ISequencerBlockHost.bindGeneration => generation;
    float ISequencerBlockHost.MinDetailBlockWidth => 12f;
    float ISequencerBlockHost.ClipEdgeHandleWidth => 5f;
    bool ISequencerBlockHost.GlobalMiniRoll => true;
    TVFill ISequencerBlockHost.fxOnlyBlockFill { get; } = new TVFillSolidColor(new Color(60, 60, 70));
    bool ISequencerBlockHost.wavesEnabled => true;
    Color[] ISequencerBlockHost.blockColorSelected => selectedColors;
    Color[] ISequencerBlockHost.blockColorNormal => normalColors;
    Color[] ISequencerBlockHost.waveTint => tints;
    TVBorderColorFill ISequencerBlockHost.normalBorderFill { get; } = new(Color.White);
    TVBorderColorFill ISequencerBlockHost.pendingBorderFill { get; } = new(StaticResources.Theme.AccentModPositive);
    TVFill[] ISequencerBlockHost.ghostBlockFill => ghostFills;
    float ISequencerBlockHost.GhostWaveAlpha => 0.5f;
    Color[] ISequencerBlockHost.blockOutlineColor => outlines;
    Color[] ISequencerBlockHost.ghostOutlineColor => ghostOutlines;
    int ISequencerBlockHost.MaxLoopSeams => 32;
    float ISequencerBlockHost.MinLoopSeamTileWidth => 8f;
    Dictionary<Guid, (float Min, float Max)> ISequencerBlockHost.miniRollPitchRangeCache => pitchRanges;
    Guid? ISequencerBlockHost.markedClipId => null;
    TVFill ISequencerBlockHost.pendingBadgeFill { get; } = new TVFillSolidColor(() => StaticResources.Theme.AccentModPositive);

    /// <summary>Whether the row lies wholly outside the visible body.</summary>
    public bool RowIsHidden(int row) => RowScreenTop(row) + RowHeight <= 0 || RowScreenTop(row) >= body.GetSize().Y;

    /// <summary>Pixel height of a row.</summary>
    public int RowHeightOf(int row) => RowHeight;

    /// <summary>Top of a row in the body, after vertical scrolling.</summary>
    public float RowScreenTop(int row) => row * RowHeight - scrollY;

    void ISequencerBlockHost.BindFades(BlockView view, SequencerBlockVm block, float width, int height, bool handlesFit)
    {
        // Clips carry no fades in this song model: the curves and handles stay folded away.
        foreach (var fade in new Element[] { view.FadeInCurve, view.FadeOutCurve, view.FadeInHandle, view.FadeOutHandle })
            fade.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
    }

    // A clip plays a pattern or a pack loop, never a sample region with an intro, so no block has an intro to bind.
    IntroLayout? ISequencerBlockHost.IntroLayoutOf(SequencerBlockVm block, float lengthBars) => null;

    void ISequencerBlockHost.BindIntro(BlockView view, SequencerBlockVm block, IntroLayout? layout, float introPx, float width, int height, int row) =>
        ((ISequencerBlockHost)this).HideIntro(view);

    void ISequencerBlockHost.HideIntro(BlockView view)
    {
        view.IntroWave.Data = null;
        view.IntroWave.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
        view.IntroVeil.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
    }

    CachedWave ISequencerBlockHost.GetWaveData(WaveformSourceId source, bool tail)
    {
        if (!SongRepository.PeaksCache.TryGet(source, out var peaks)) return default;
        if (!waves.TryGetValue(source, out var wave) || wave.Generation != peaks.Generation)
            waves[source] = wave = (peaks.Generation, WaveformData.FromMinMax(peaks.MinMax, false, tail ? 0.6f : 1f, 0.9f));
        return new CachedWave { Data = wave.Data };
    }

    // Every tile starts at the top of its content.
    float ISequencerBlockHost.ContentStartFraction(SequencerBlockVm block) => 0f;

    Channel ISequencerBlockHost.ChannelAt(int row) => sequencerModel.Song is { } song && row >= 0 && row < song.Channels.Count ? song.Channels[row] : null;

    /// <summary>A pooled view of one block.</summary>
    public sealed class BlockView
    {
        /// <summary>The block body.</summary>
        public FilledRectangleElement Rect { get; set; }
        /// <summary>The waveform of the body.</summary>
        public WaveformElement Wave { get; set; }
        /// <summary>Image fill kept for the waveform.</summary>
        public TVFillImage WaveFill { get; set; }
        /// <summary>The waveform of the intro.</summary>
        public WaveformElement IntroWave { get; set; }
        /// <summary>The veil over the intro.</summary>
        public FilledRectangleElement IntroVeil { get; set; }
        /// <summary>The notes of a pattern block.</summary>
        public MiniPianoRollElement MiniRoll { get; set; }
        /// <summary>Marks a block whose waveform is still rendering.</summary>
        public FilledRectangleElement PendingBadge { get; set; }
        /// <summary>Trigger-FX indicators per bar quarter and layer.</summary>
        public FilledRectangleElement[][] FxQuarters { get; set; }
        /// <summary>Their labels.</summary>
        public TextElement[][] FxLabels { get; set; }
        /// <summary>The tempo-ratio label.</summary>
        public TextElement ResizeModeLabel { get; set; }
        /// <summary>Fade-in curve.</summary>
        public AutomationCurveElement FadeInCurve { get; set; }
        /// <summary>Fade-out curve.</summary>
        public AutomationCurveElement FadeOutCurve { get; set; }
        /// <summary>Fade-in handle.</summary>
        public FilledRectangleElement FadeInHandle { get; set; }
        /// <summary>Fade-out handle.</summary>
        public FilledRectangleElement FadeOutHandle { get; set; }
        /// <summary>Left resize edge.</summary>
        public FilledRectangleElement LeftHandle { get; set; }
        /// <summary>Right resize edge.</summary>
        public FilledRectangleElement RightHandle { get; set; }
        /// <summary>Render-progress bar, sized by the sequencer.</summary>
        public FilledRectangleElement RenderProgress { get; set; }
        /// <summary>The loop outline's fill.</summary>
        public TVFillLoopOutline LoopOutlineFill { get; set; }
        /// <summary>The loop outline.</summary>
        public FilledRectangleElement LoopOutline { get; set; }
        /// <summary>Cut-point edit band.</summary>
        public FilledRectangleElement EditMark { get; set; }
        /// <summary>Its bar.</summary>
        public FilledRectangleElement EditMarkBar { get; set; }
        /// <summary>The tail drawn past the right edge.</summary>
        public WaveformElement TailGhost { get; set; }
        /// <summary>Whether the FX indicators are out of the body.</summary>
        public bool FxIndicatorsDetached { get; set; }
        /// <summary>Whether the detail children are out of the body (a narrow block).</summary>
        public bool DetailDetached { get; set; }
        /// <summary>The block bound, null when parked.</summary>
        public SequencerBlockVm BoundBlock { get; set; }
        /// <summary>The bind pass of the last full bind.</summary>
        public int BindGeneration { get; set; }
        /// <summary>Row of the last full bind.</summary>
        public int BoundChannel { get; set; }
        /// <summary>Width of the last full bind.</summary>
        public float BoundWidth { get; set; }
        /// <summary>The pattern whose render progress shows.</summary>
        public Guid? RenderPatternId { get; set; }
        /// <summary>Width the progress bar spans.</summary>
        public float RenderProgressWidth { get; set; }
        /// <summary>Height of the block.</summary>
        public int RenderProgressHeight { get; set; }
    }

    /// <summary>A waveform cache lookup; Data is null when not there yet.</summary>
    public struct CachedWave
    {
        /// <summary>The peaks.</summary>
        public WaveformData Data { get; set; }
    }

    /// <summary>The mouse drag under way.</summary>
    public enum DragMode
    {
        None,
    }

    /// <summary>A label over a run of ghost blocks.</summary>
    public sealed class RunLabel
    {
        /// <summary>The block labelled.</summary>
        public SequencerBlockVm Block { get; init; }
        /// <summary>The clipped label element.</summary>
        public Element Clip { get; init; }
    }
}
