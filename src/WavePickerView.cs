/*
 * Keeps a modal list of the song's wave-bank entries in step with the song's edit history and with
 * audio arriving from drops, the file dialog and the loop browser. Setup runs in one order: a
 * constructor, then Init builds the window, the rows and the shortcuts, and Layout sizes them. The
 * host calls Update once per frame. It relayouts on resize, moves the playhead, rebinds waveforms
 * whose peaks changed, and takes at most one new file into a background decode. Every bank or note
 * change goes through EditHistory, whose Changed event rebuilds the rows through SyncRows. Close
 * must run to take the shortcuts and the history subscription back off.
 */
using System.Buffers.Binary;
using System.Globalization;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Legacy.Audio;
using Selbevex.Services.Providers.SelbevexCentral;
using RalriTor.Audio;
using RalriTor.Data;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using static GustUI.Managers.InputManager;
using GustUI.Models;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Symbol = GustUI.UIFont.Symbol;

namespace RalriTor;

/// <summary>
/// The wave picker: a modal list of the song's wave-bank slots. Opened from a pattern, a click makes
/// the slot the pattern's sample; opened with a <see cref="WaveSlotSelection"/>, that selection decides
/// what a click, Clear and Close do. Audio files that are dropped or loaded are decoded in the
/// background and added as new slots, or replace the slot armed with [R]; the loop browser adds pack
/// loops by reference. Every edit goes through the song's undo history.
/// </summary>
public class WavePickerView : IViewMenuContext
{
    /// <summary>
    /// Outer padding around the toolbar and list. Layout also uses it as the scrollbar's width.
    /// </summary>
    private const int Margin = 10;
    private const int ToolbarHeight = 30;
    /// <summary>
    /// Vertical pitch of one slot row. Rows are drawn two pixels shorter to leave a gap, and all
    /// scroll and playhead maths step by this value.
    /// </summary>
    private const int RowHeight = 56;
    /// <summary>
    /// Width of the left part of a row that holds the preview button, slot number, name and source.
    /// The waveform and the playhead both start at this x.
    /// </summary>
    private const int InfoWidth = 216;
    private const int PreviewButtonWidth = 24;
    /// <summary>
    /// Space kept to the right of the waveform for the R toggle, which sits at canvasWidth - 32.
    /// </summary>
    private const int RowRightInset = 40;

    private const string PatternHintText =
        "Click a wave to use it for this pattern · ▶ previews without selecting · drop or load an audio file to add one · [R] arms replace";

    /// <summary>What reading, choosing, clearing and closing mean for this picker.</summary>
    private WaveSlotSelection selection;

    private readonly WindowElement window;
    private readonly RalriTorGame game;
    private readonly EditHistory history;
    private readonly Song song;
    /// <summary>
    /// The pattern, channel and clip stay null when the picker is built from a WaveSlotSelection.
    /// The clip is also null when the pattern is not placed on the channel.
    /// </summary>
    private readonly Pattern pattern;
    private readonly Channel channel;
    private readonly LoopClip clip;

    private ModalViewHost host;
    private FilledRectangleElement body;
    private FilledRectangleElement listViewport;
    private VerticalScrollbarElement scrollbar;
    private FilledRectangleElement playhead;
    /// <summary>
    /// Pixel offset of the list's top. Reposition subtracts it from each row's y. It is set by the
    /// scrollbar, the wheel and the one-time scroll to the selection.
    /// </summary>
    private float scroll;

    private FilledRectangleElement toolbar;
    private TextElement toolbarHint;
    private FilledRectangleElement loopsButton;
    private FilledRectangleElement importSelectedButton;
    private FilledRectangleElement loadFileButton;

    private const string AudioAccept = ".wav,.mp3,.ogg,.oga,.flac,.aif,.aiff,.aifc";

    private WaveBrowser loopBrowser;
    private FilledRectangleElement browserHost;
    private FruitPopupMenu rowMenu;
    /// <summary>
    /// A row index, not an entry id. It is cleared when a file or pack loop consumes it.
    /// </summary>
    private int? replaceArmedRow;
    /// <summary>
    /// Set by Close or by a constructor that could not find its data. Update and Close then return
    /// at once.
    /// </summary>
    private bool closed;

    private const float BrowserWidth = 540f;
    private const int RowMenuWidth = 240;

    /// <summary>
    /// The header takes no space, so the toolbar sits at the top of the body. It is still added
    /// into every y sum.
    /// </summary>
    private int HeaderHeight => 0;

    private string ToolbarHintText => selection?.Hint ?? PatternHintText;

    private static Color RowText => StaticResources.Theme.BodyText;
    private static Color RowTextDim => StaticResources.Theme.SecondaryText;
    private static Color Accent => StaticResources.Theme.AccentSelection;

    /// <summary>
    /// Each access builds a new fill. Its lambda reads the theme when drawn, so theme changes show
    /// without rebuilding rows.
    /// </summary>
    private static TVFillSolidColor RowEven => new TVFillSolidColor(() => StaticResources.Theme.SurfacePanel);
    private static TVFillSolidColor RowOdd => new TVFillSolidColor(() => StaticResources.Theme.SurfaceBackdrop);
    /// <summary>
    /// The selected row is the panel colour moved 22 % of the way toward the accent colour.
    /// </summary>
    private static TVFillSolidColor RowSelected =>
        new TVFillSolidColor(() => Color.Lerp(StaticResources.Theme.SurfacePanel, Accent, 0.22f));

    /// <summary>
    /// The top-level row elements in slot order, so index i is slot i, or the single empty-bank
    /// placeholder. Reposition places them by this index.
    /// </summary>
    private readonly List<Element> rowElements = new();
    /// <summary>
    /// The waveform element of each row, keyed by entry id. UpdateWaveforms rebinds them when peaks
    /// change.
    /// </summary>
    private readonly Dictionary<Guid, WaveformElement> rowWaves = new();
    private readonly PreviewFeedback feedback = new PreviewFeedback();
    /// <summary>
    /// The peaks generation last bound to each row's waveform. It lets UpdateWaveforms skip rows
    /// that have not changed.
    /// </summary>
    private readonly Dictionary<Guid, int> waveGenerations = new();
    /// <summary>
    /// The peaks cache version last seen. -1 forces the next UpdateWaveforms to run.
    /// </summary>
    private int lastPeaksVersion = -1;
    /// <summary>
    /// One-shot flag: the first Layout with a real viewport scrolls the selected slot into the
    /// middle.
    /// </summary>
    private bool pendingScrollToSelection = true;
    private readonly List<KeyboardHook> hooks = new();
    private Vector2 lastBodySize = Vector2.Zero;
    /// <summary>
    /// Files dropped on the body, queued by the drop callback and taken one per frame in
    /// PollDroppedFiles.
    /// </summary>
    private readonly Queue<(string Name, byte[] Bytes)> droppedFiles = new();
    /// <summary>
    /// Background decodes in the order the files were offered. FinishDecodes applies them strictly
    /// from the front.
    /// </summary>
    private readonly List<PendingDecode> decoding = new();

    /// <summary>
    /// Looks up the pattern, its channel and the channel's clip for that pattern in the current
    /// song.
    /// </summary>
    public WavePickerView(WindowElement window, RalriTorGame game, Guid patternId, Guid channelId) {
        this.window = window;
        this.game = game;
        song = SongRepository.Song;
        history = SongRepository.GetOrCreateHistory(song);
        pattern = song?.Patterns.Find(p => p.Id == patternId);
        channel = song?.Channels.Find(c => c.Id == channelId);
        clip = channel?.Clips.Find(c => c.PatternId == patternId);
        // Without a pattern or channel the picker closes itself through the game and never runs
        // Init, so host stays null and Update does nothing.
        if (pattern == null || channel == null) {
            game.CloseWavePicker();
            closed = true;
            return;
        }
        // Read reports the first note's slot, or null for an empty pattern. Write and Clear edit
        // the pattern's notes, and TracksPlayhead turns on the playhead over the chosen row.
        selection = new WaveSlotSelection {
            Title = PatternTitle(),
            Hint = PatternHintText,
            Read = () => pattern.Notes.Count > 0 ? NoteRow(pattern.Notes[0]) : null,
            Write = SelectPatternSlot,
            Clear = ClearPatternSelection,
            Close = () => this.game.CloseWavePicker(),
            TracksPlayhead = true,
        };
        Init("wavepicker-modal");
    }

    /// <summary>
    /// A picker over the same surface for any other chooser: the given selection decides what a pick,
    /// Clear and Close do.
    /// </summary>
    public WavePickerView(WindowElement window, RalriTorGame game, WaveSlotSelection selection) {
        this.window = window;
        this.game = game;
        song = SongRepository.Song;
        history = SongRepository.GetOrCreateHistory(song);
        this.selection = selection;
        // Without a song or selection the picker is abandoned. The selection's own Close is called
        // when there is one, and the UI is never built.
        if (song == null || selection == null) {
            selection?.Close();
            closed = true;
            return;
        }
        Init("samplepicker-modal");
    }

    private void Init(string modalName) {
        // The host's close callback goes through selection.Close, so closing the window and
        // pressing Escape take the same path.
        host = ModalViewHost.Open(window, game?.LiveSequencer?.Window, modalName, "Wave picker - " + selection.Title, () => selection.Close(), selection.Owner);
        body = host.Body;

        // Audio dropped anywhere on the body is accepted, filtered by the extensions in
        // AudioAccept.
        body.AddTrait<FileDropTrait>().Set(PickerFileDrop());

        host.Window.SetMenu(MenuSections());
        // Close takes this handler off again. Without that, a closed picker would keep rebuilding
        // rows on every song edit.
        history.Changed += OnHistoryChanged;

        BuildUi();
        // At this point the rows use the viewport's placeholder width of 100. The Layout call at
        // the end rebuilds them at the real size.
        SyncRows();
        AddHook(new KeyboardShortcut(Keys.F1), () => HelpModal.Show(StaticResources.RootWindow), "Show the controls for this screen, and the quick tips");
        AddHook(new KeyboardShortcut(Keys.Escape), () => selection.Close(), "Close the wave picker");
        AddHook(new KeyboardShortcut(Keys.Space), TogglePlay, "Start or stop playback");
        // Delete is bound only when the selection can clear. The menu's Clear item follows the
        // same rule.
        if (selection.Clear != null) AddHook(new KeyboardShortcut(Keys.Delete), ClearSelection, "Clear the current selection");
        AddHook(new KeyboardShortcut(Keys.Z, KeyboardModifiers.Control), HandleUndoShortcut, "Undo the last edit");
        AddHook(new KeyboardShortcut(Keys.Y, KeyboardModifiers.Control), () => Redo(), "Redo the last undone edit");
        AddHook(new KeyboardShortcut(Keys.Z, KeyboardModifiers.Control, KeyboardModifiers.Shift), () => Redo(), "Redo the last undone edit");

        Layout();
    }

    private void AddHook(KeyboardShortcut shortcut, Action action, string description) {
        // The registry returns a handle for each shortcut. The handles are kept so Close can
        // remove exactly these shortcuts.
        hooks.Add(ShortcutRegistry.Add("Wave picker", shortcut, action, description));
    }

    public void Close() {
        // Close can be reached more than once, from Escape, the window and the game, and only the
        // first call acts.
        if (closed) return;
        closed = true;
        // Decodes still running cannot be applied after close. The list is emptied so their
        // results are dropped, and each file is named in a toast.
        foreach (var draft in decoding) Toasts.Show("\"" + draft.Name + "\" was still being read when the wave picker closed, so it was not added.", ToastKind.Info);
        decoding.Clear();
        foreach (KeyboardHook hook in hooks) ShortcutRegistry.Remove(hook);
        hooks.Clear();
        if (history != null) history.Changed -= OnHistoryChanged;
        LoopPreview.Stop();
        CloseRowMenu();
        CloseBrowser();
        host?.Close();
    }

    private string PatternTitle() {
        // For example, a 2-bar pattern named "Intro" in a 5-wave bank gives "Intro  (2 bars, 5
        // waves)". A blank name becomes "pattern".
        string name = string.IsNullOrWhiteSpace(pattern.Name) ? "pattern" : pattern.Name;
        return name + "  (" + pattern.LengthBars + " bar" + (pattern.LengthBars == 1 ? "" : "s") +
               ", " + song.WaveBank.Entries.Count + " wave" + (song.WaveBank.Entries.Count == 1 ? "" : "s") + ")";
    }

    private void BuildUi() {
        BuildToolbar();

        // Position and size here are placeholders. Layout sets the real ones from the body size.
        listViewport = new FilledRectangleElement(Margin, HeaderHeight + ToolbarHeight, 100, 100,
            new TVFillSolidColor(new Color(16, 16, 21)), 1, new Color(40, 40, 52));
        // Rows scrolled above or below the viewport are clipped instead of drawing over the
        // toolbar.
        listViewport.ClipChildren = true;
        listViewport.AddTrait<OnScrollWheelChanged>().Set(new(HandleScroll));
        body.AddChild(listViewport, "wavepicker-list");

        scrollbar = new VerticalScrollbarElement();
        scrollbar.ElementTrait<SizeTrait>().Set(new(10, 100));
        // A scrollbar drag only moves the existing rows, without rebuilding them.
        scrollbar.OnUserScroll = pos => { scroll = pos; Reposition(); };
        body.AddChild(scrollbar, "wavepicker-scroll");

        // The playhead starts at x = -10, outside the clipped viewport. UpdatePlayhead parks it
        // there to hide it.
        playhead = new FilledRectangleElement(-10, 0, 2, 48, new TVFillSolidColor(() => StaticResources.Theme.AccentPlayhead), 0, default(Color?));
        // The depth keeps the playhead drawn above the rows it crosses.
        playhead.Depth = 100;
        listViewport.AddChild(playhead, "playhead");
    }

    private void BuildToolbar() {
        toolbar = new FilledRectangleElement(Margin, HeaderHeight, 100, ToolbarHeight,
            new TVFillSolidColor(new Color(18, 18, 23)), 1, new Color(40, 40, 52));
        body.AddChild(toolbar, "wavepicker-toolbar");

        toolbarHint = MakeText(ToolbarHintText, new(() => RowTextDim), 560);
        toolbarHint.ElementTrait<PositionTrait>().Set(new(8, 6));
        toolbar.AddChild(toolbarHint, "hint");

        loopsButton = new FilledRectangleElement(0, 4, 90, 22,
            new TVFillSolidColor(new Color(42, 42, 54)), 1, new Color(70, 70, 86));
        // All toolbar buttons are created at x = 0. Layout moves them relative to the toolbar's
        // right edge.
        loopsButton.ElementTrait<OnMouseRelease>().Set(new((_) => { ToggleLoopBrowser(); }));
        toolbar.AddChild(loopsButton, "loops-toggle");
        var loopsText = MakeText("Loops »", new(() => RowText), 90);
        loopsText.ElementTrait<HorizontalAlignmentTrait>().Set(new() { Alignment = HorizontalAlignment.Center });
        loopsText.ElementTrait<PositionTrait>().Set(new(0, 3));
        loopsButton.AddChild(loopsText, "label");
        TooltipElement.Attach(loopsButton, "Browse installed sample packs to import a legacy loop into the wave bank");

        importSelectedButton = new FilledRectangleElement(0, 4, 130, 22,
            new TVFillSolidColor(new Color(58, 84, 58)), 1, new Color(70, 70, 86));
        importSelectedButton.ElementTrait<OnMouseRelease>().Set(new((_) => { ImportSelectedLoop(); }));
        toolbar.AddChild(importSelectedButton, "import-selected");
        var importSelectedText = MakeText("Import selected", new(() => RowText), 130);
        importSelectedText.ElementTrait<HorizontalAlignmentTrait>().Set(new() { Alignment = HorizontalAlignment.Center });
        importSelectedText.ElementTrait<PositionTrait>().Set(new(0, 3));
        importSelectedButton.AddChild(importSelectedText, "label");
        TooltipElement.Attach(importSelectedButton, "Add the loop browser's selected loop as a new wave (or replace an [R]-armed slot)");

        loadFileButton = new FilledRectangleElement(0, 4, 100, 22,
            new TVFillSolidColor(new Color(42, 42, 54)), 1, new Color(70, 70, 86));
        // The dialog only opens here. The chosen file is collected later by PollDroppedFiles
        // through FilePicker.TakePicked.
        loadFileButton.ElementTrait<OnMouseRelease>().Set(new((_) => { FilePicker.Open(AudioAccept); }));
        toolbar.AddChild(loadFileButton, "load-file");
        var loadFileText = MakeText("Load file…", new(() => RowText), 100);
        loadFileText.ElementTrait<HorizontalAlignmentTrait>().Set(new() { Alignment = HorizontalAlignment.Center });
        loadFileText.ElementTrait<PositionTrait>().Set(new(0, 3));
        loadFileButton.AddChild(loadFileText, "label");
        TooltipElement.Attach(loadFileButton, "Add an audio file (WAV, MP3, Ogg, FLAC or AIFF) as a new wave (or replace an [R]-armed slot)");
    }

    private void Layout() {
        Vector2 size = this.body.GetSize().AsXna;
        // Neither dimension drops below 64, so a tiny window still gives the controls a usable
        // size.
        float width = MathF.Max(64, size.X - Margin * 2);
        float viewportHeight = MathF.Max(64, size.Y - HeaderHeight - ToolbarHeight - Margin);

        toolbar.ElementTrait<PositionTrait>().Set(new(Margin, HeaderHeight));
        toolbar.ElementTrait<SizeTrait>().Set(new(width, ToolbarHeight));

        // The browser strip shares the row with the toolbar's own buttons, so the toolbar's content
        // is narrower while the panel is open.
        float browserStrip = IsBrowserOpen ? BrowserStripWidth(size) + 6 : 0;
        // toolRight is the right edge of the free toolbar area. The three buttons and the hint's
        // visibility are all measured from it.
        float toolRight = width - browserStrip;

        var loopsPosition = loopsButton.ElementTrait<PositionTrait>();
        // With toolRight = 1000, Load file spans 668–768, Loops spans 774–864 and Import selected
        // spans 868–998. The hint then stays, since 668 is more than 600.
        loopsPosition.Set(new(toolRight - 226, loopsPosition.Value().Y));
        var loadFilePosition = loadFileButton.ElementTrait<PositionTrait>();
        loadFilePosition.Set(new(toolRight - 332, loadFilePosition.Value().Y));
        var importSelectedPosition = importSelectedButton.ElementTrait<PositionTrait>();
        importSelectedPosition.Set(new(toolRight - 132, importSelectedPosition.Value().Y));
        // The full hint is wider than the available toolbar space; drop it rather than
        // overlapping the buttons, until the window has room again.
        toolbarHint.ElementTrait<TextTrait>().Set(new(toolRight - 332 > 600 ? ToolbarHintText : ""));

        listViewport.ElementTrait<PositionTrait>().Set(new(Margin, HeaderHeight + ToolbarHeight));
        listViewport.ElementTrait<SizeTrait>().Set(new(MathF.Max(64, width - 12), viewportHeight));
        // Margin + width - Margin is just width. The scrollbar's left edge therefore lands right
        // of the viewport, which ends at Margin + width - 12.
        scrollbar.ElementTrait<PositionTrait>().Set(new(Margin + width - Margin, HeaderHeight + ToolbarHeight));
        scrollbar.ElementTrait<SizeTrait>().Set(new(Margin, viewportHeight));
        scrollbar.ViewportSize = viewportHeight;
        // An empty bank still counts as one row of content, so the scrollbar never gets a zero
        // content size.
        scrollbar.ContentSize = MathF.Max(1, song.WaveBank.Entries.Count) * RowHeight;
        // This runs once, on the first Layout. Later relayouts keep the user's scroll position.
        if (pendingScrollToSelection && viewportHeight > 0) {
            pendingScrollToSelection = false;
            int? current = SelectedSlot();
            if (current is int slot) {
                // Centres the slot in the viewport. For slot 5 in a 400-pixel viewport: 280 - 172
                // = 108. The result is clamped between 0 and the content height minus the
                // viewport.
                scroll = Math.Clamp(slot * RowHeight - (viewportHeight - RowHeight) / 2f, 0,
                    MathF.Max(0, song.WaveBank.Entries.Count * RowHeight - viewportHeight));
                scrollbar.ScrollPosition = scroll;
            }
        }

        LayoutBrowser(size);
        // Rows are rebuilt because their widths and waveform sizes depend on the viewport width
        // just set.
        SyncRows();
    }

    public void Update(GameTime gameTime) {
        if (closed) return;

        Vector2 bodySize = this.body.GetSize().AsXna;
        // Relayout happens only when the body size changes and is non-zero, so a minimised or
        // unsized window does not collapse the layout.
        if (bodySize != lastBodySize && bodySize.X > 0 && bodySize.Y > 0) {
            lastBodySize = bodySize;
            Layout();
        }

        // These steps run every frame. None of them blocks: decodes run on background tasks and
        // are only checked here.
        UpdatePlayhead();
        UpdateWaveforms();
        feedback.Update();
        PollDroppedFiles();
        loopBrowser?.UpdateFrame();
    }

    private void PollDroppedFiles() {
        // Without a history nothing is taken, so dropped files stay in the queue.
        if (history == null) return;

        // Finished decodes are applied before a new file is offered, so results land in the order
        // the files came in.
        FinishDecodes();

        // A drop's file first, then the open dialog's.
        (string Name, byte[] Bytes)? dropped = droppedFiles.Count > 0 ? droppedFiles.Dequeue() : FilePicker.TakePicked();
        // Only one file is taken per frame. The rest wait in the drop queue or the dialog.
        if (dropped is not { } file) return;

        // An armed (R) row consumes the next file offered to the bank.
        Guid? replaceTarget = null;
        // The armed row is turned into an entry id now and the arm is cleared. Later slot shifts
        // cannot then redirect the replace to another entry.
        if (replaceArmedRow is int armed && armed < song.WaveBank.Entries.Count) {
            replaceTarget = song.WaveBank.Entries[armed].Id;
            replaceArmedRow = null;
            SyncRows();
        }

        // Decode off the UI thread; the file may be large. A replace carries its target so the audio
        // lands on the right entry even if another decode finishes first.
        var drop = new PendingDecode(file.Name, file.Bytes, replaceTarget,
            Task.Run(() => DecodeAudio(file.Bytes)));
        // The task runs DecodeAudio on the thread pool. A decode error is carried by the task and
        // reported in FinishDecodes.
        decoding.Add(drop);
        // Files over 1,000,000 bytes get a toast, because their decode can take noticeably long.
        if (file.Bytes.Length > 1000000) Toasts.Show("Reading \"" + file.Name + "\"…", ToastKind.Info);
    }

    /// <summary>
    /// The drop callback only reads the bytes and queues them. Decoding and history edits wait for
    /// the next Update, and a drop whose bytes come back null is ignored.
    /// </summary>
    private TVFileDrop PickerFileDrop() => TVFileDrop.For(AudioAccept.Split(','), drop => {
        var bytes = FileDrops.ReadBytes(drop);
        if (bytes != null) droppedFiles.Enqueue((drop.Name, bytes));
    });

    /// <summary>
    /// Collect finished background decodes and apply them, in the order they were offered: replace
    /// the armed slot's audio, or add a new wave-bank slot. Either way the file's tempo is stamped on.
    /// </summary>
    private void FinishDecodes() {
        // Only the front entry is checked. A later file that finishes first waits until every
        // earlier one is done, which keeps slot numbers in offer order.
        while (decoding.Count > 0 && decoding[0].Decode.IsCompleted) {
            PendingDecode draft = decoding[0];
            decoding.RemoveAt(0);
            // A failed or cancelled decode is logged, shown in a toast, and skipped, so the
            // remaining decodes still apply.
            if (draft.Decode.IsFaulted || draft.Decode.IsCanceled) {
                // GetBaseException unwraps the AggregateException that a faulted task holds, so
                // the message names the decoder's own error.
                var failure = draft.Decode.Exception?.GetBaseException();
                if (failure != null) Console.WriteLine("[wavepicker] import of \"" + draft.Name + "\" failed: " + FailureSummary.Describe(failure));
                Toasts.Keep("Could not import \"" + draft.Name + "\": " + (failure != null ? FailureSummary.UserMessage(failure) : "it was cancelled"),
                    ToastKind.Problem);
                continue;
            }

            var (pcm, rate, frames) = draft.Decode.Result;
            // A replace applies only if its target entry still exists. If it was removed
            // meanwhile, the audio falls through and is added as a new slot.
            if (draft.Replaces is Guid slot && song.WaveBank.Entries.Find(e => e.Id == slot) is { } armed) {
                history.Do(ReplaceWaveBankEntryAudioEdit.Embedded(armed.Id, pcm, rate));
                StampTempo(armed.Id, draft.Name, draft.Bytes, pcm, frames, rate);
                StatusBar.ShowTransient("Replaced \"" + armed.Name + "\" audio from \"" + draft.Name + "\"");
                continue;
            }

            // A new entry gets the file name and the embedded PCM.
            var entry = new WaveBankEntry {
                Name = draft.Name,
                Pcm = pcm,
                SampleRate = rate,
            };
            history.Do(new AddWaveBankEntryEdit(entry));
            StampTempo(entry.Id, draft.Name, draft.Bytes, pcm, frames, rate);
            // The slot reported is the last index after the add. A bank that held 3 entries
            // reports slot 3.
            StatusBar.ShowTransient("Added \"" + draft.Name + "\" to the wave bank (slot " + (song.WaveBank.Entries.Count - 1)
                + ", " + DurationText.OfFrames(frames, rate) + ")");
        }
    }

    /// <summary>
    /// Read an audio file into interleaved 16-bit stereo PCM. WAV is read directly; anything else goes
    /// through the external decoder.
    /// </summary>
    internal static (byte[] Pcm, int Rate, int Frames) DecodeAudio(byte[] file) {
        // A file starting with "RIFF" and at least 12 bytes long goes to WavDecoder. Twelve bytes
        // covers the RIFF tag, the size field and the form type.
        if (file.Length >= 12 && file[0] == 'R' && file[1] == 'I' && file[2] == 'F' && file[3] == 'F') {
            return WavDecoder.Decode(file);
        }

        // A file the external decoder cannot read throws here. Because this runs inside the task,
        // it reaches FinishDecodes as a faulted decode with this message.
        DecodedAudio audio = ExternalAudioDecoder.Decode(file, null)
            ?? throw new InvalidDataException("not an audio file this can read (WAV, MP3, Ogg, FLAC or AIFF)");
        int frames = audio.FrameCount;
        // A file that decodes to zero frames is also refused, so no empty slot is added.
        if (frames == 0) throw new InvalidDataException("the file holds no audio");

        // Each stereo frame takes four bytes: left then right, each a little-endian 16-bit sample.
        // For example, 44,100 frames give 176,400 bytes.
        byte[] pcm = new byte[frames * 4];
        for (int i = 0; i < frames; i++) {
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4), audio.Left[i]);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4 + 2), audio.Right[i]);
        }
        return (pcm, audio.SampleRate, frames);
    }

    /// <summary>
    /// Give an entry the tempo its file declares, amended onto the edit that brought the audio in.
    /// A file that declares none has its tempo detected in the background instead.
    /// </summary>
    private void StampTempo(Guid entryId, string name, byte[] file, byte[] pcm, int frames, int rate) {
        // The tempo is first resolved into a throwaway entry, only to learn whether the file
        // declares one and what its fields are.
        var synthesised = new WaveBankEntry();
        if (SampleTempo.ApplyTo(synthesised, SampleTempo.Resolve(new SampleTempoQuery {
                Frames = frames, SampleRate = rate, FileName = name, File = file,
            }))) {
            // The declared tempo is amended onto the edit just done, so one undo removes both the
            // audio and its tempo.
            history.Amend(new SetWaveBankEntryTempoEdit(entryId, synthesised.DeclaredBars,
                synthesised.SourceBpm, synthesised.BpmSource, true));
            return;
        }

        // The song tempo is read now, so the detection input built later uses the tempo at import
        // time.
        double songBpm = song.Bpm;
        SampleTempoBackground.StampAfter(history, entryId, () => new SampleTempoInput(
            SampleTempo.MonoHead(pcm, frames, rate), rate, frames, songBpm));
    }

    /// <summary>
    /// The strip is a third of the body width, kept between 240 and 540. A 900-pixel body gives
    /// 300, 2,000 gives 540 and 600 gives 240.
    /// </summary>
    private static float BrowserStripWidth(Vector2 size) => MathF.Min(BrowserWidth, MathF.Max(240, size.X / 3f));

    /// <summary>
    /// The browser counts as open exactly while its host element exists. CloseBrowser nulls it.
    /// </summary>
    public bool IsBrowserOpen => browserHost != null;

    private void ToggleLoopBrowser() {
        if (IsBrowserOpen) {
            CloseBrowser();
            Layout();
            return;
        }

        // The 540 × 100 size is a placeholder. The Layout call below sizes the host with
        // LayoutBrowser, and shrinks the toolbar area to make room.
        browserHost = new FilledRectangleElement(0, 0, 540, 100,
            new TVFillSolidColor(() => StaticResources.Theme.SurfacePanel), 1, () => StaticResources.Theme.SurfaceBorder);
        body.AddChild(browserHost, "wave-browser-host");
        // The browser is fed the current sequencer model. Refresh runs after Layout, once the
        // browser has its real size.
        loopBrowser = new WaveBrowser(window, SequencerModel.Current(), StaticResources.Theme.UiFontSmall, StaticResources.Theme.UiFontSmall);
        browserHost.AddChild(loopBrowser.Root, "browser");
        Layout();
        loopBrowser.Refresh();
    }

    private void CloseBrowser() {
        // Both references are dropped and the host is killed, which takes the browser's root
        // element with it.
        loopBrowser = null;
        browserHost?.Kill();
        browserHost = null;
    }

    private void LayoutBrowser(Vector2 size) {
        if (browserHost == null) return;

        // The panel starts one margin below the toolbar. It is right-aligned 10 pixels from the
        // body edge and at least 80 pixels tall.
        float top = HeaderHeight + ToolbarHeight + Margin;
        float height = MathF.Max(80, size.Y - top - 10);
        float width = BrowserStripWidth(size);

        browserHost.ElementTrait<PositionTrait>().Set(new(size.X - width - 10, top));
        browserHost.ElementTrait<SizeTrait>().Set(new(width, height));
        loopBrowser?.Layout(0, 0, width, height);
    }

    /// <summary>
    /// <b>Import selected</b>: reference the loop browser's selected pack loop from the wave bank —
    /// as the new audio of the slot armed with <i>R</i>, or as a new slot.
    /// </summary>
    private void ImportSelectedLoop() {
        if (history == null) return;
        // The as-cast yields null for anything that is not a pack loop, and that case gets its own
        // status message below.
        var handle = loopBrowser?.SelectedItem?.Handle as SelbevexCentralService.PackLoopHandle;
        if (!IsBrowserOpen || handle == null) {
            StatusBar.ShowTransient(loopBrowser?.SelectedItem == null
                ? "Click Loops » and select a loop first"
                : "\"" + loopBrowser.SelectedItem.Name + "\" is not a pack loop — only pack loops can be referenced here");
            return;
        }

        // An arm pointing at an existing row takes the loop. The arm is cleared first, and the old
        // name is kept for the message because the edit may change the entry.
        if (replaceArmedRow is int armed && armed < song.WaveBank.Entries.Count) {
            var target = song.WaveBank.Entries[armed];
            string oldName = target.Name;
            replaceArmedRow = null;
            // The slot's audio is replaced by a pack and loop reference rather than by decoded
            // bytes. The pack id may be null when the handle has no pack.
            history.Do(ReplaceWaveBankEntryAudioEdit.PackReferenced(target.Id, handle.Pack?.BetterPackId, handle.Loop.BetterId));
            StatusBar.ShowTransient("Replaced \"" + oldName + "\" with \"" + handle.Loop.Name + "\"");
        } else {
            // The new entry holds only the references and no PCM, so SourceTag labels it "pack
            // loop".
            var entry = new WaveBankEntry {
                Name = handle.Loop.Name,
                PackId = handle.Pack?.BetterPackId,
                LoopId = handle.Loop.BetterId,
            };
            history.Do(new AddWaveBankEntryEdit(entry));
            StatusBar.ShowTransient("Added \"" + entry.Name + "\" to the wave bank (slot " + (song.WaveBank.Entries.Count - 1) + ")");
        }

        SyncRows();
    }

    /// <summary>
    /// Toggle the replace-arm for one slot — only one is armed at a time. A new file otherwise lands
    /// in the bank (the generic "add slot" path).
    /// </summary>
    private void ToggleReplaceArm(int row) {
        // Clicking the armed row again disarms it. Clicking another row moves the arm, so at most
        // one row is armed.
        replaceArmedRow = replaceArmedRow == row ? null : row;
        SyncRows();
        if (replaceArmedRow != null) {
            // A row index past the end of the bank shows as "(empty)" in the message.
            string label = row < song.WaveBank.Entries.Count ? song.WaveBank.Entries[row].Name : "(empty)";
            StatusBar.ShowTransient("Replace armed for slot " + row + " (\"" + label + "\") — drop or load an audio file, or Import selected");
        } else {
            StatusBar.ShowTransient("Replace disarmed");
        }
    }

    private void TogglePlay() {
        // When stopped, playback starts at the clip's bar. Without a clip, Space only stops
        // playback.
        if (SongAudioBridge.IsPlaying) SongAudioBridge.RequestStop();
        else if (clip != null) SongAudioBridge.RequestPlay(clip.Bar, false);
    }

    /// <summary>
    /// Audition a slot from its start. While the song is playing nothing is auditioned, unless
    /// <paramref name="force"/> (an explicit per-row preview click) asks for it.
    /// </summary>
    private void AuditionSlot(int slot, bool force = false) {
        if (SongAudioBridge.IsPlaying && !force) return;
        // Nothing is auditioned without a renderer or with a slot outside the bank.
        if (SongRepository.Renderer == null || slot < 0 || slot >= song.WaveBank.Entries.Count) return;

        var entry = song.WaveBank.Entries[slot];
        // The renderer must already hold this entry's PCM, and it must be non-empty. Otherwise the
        // click is silent.
        if (SongRepository.Renderer.TryGetBankEntryPcm(entry.Id, out short[] left, out short[] right, out int rate) && left.Length != 0) {
            // The key "bank:" + id matches the preview key used in SyncRows. This lets the
            // feedback object light up that row's play glyph and waveform.
            PlayInTime.Play("bank:" + entry.Id, left, right, 0, left.Length, rate, Guid.Empty, PlayInTime.BankEntryBars(entry));
            PreviewFeedback.Announce(DisplayName(entry));
        }
    }

    /// <summary>
    /// Position the "where the song is" playhead over the selected row's waveform while the pattern's
    /// clip is playing.
    /// </summary>
    private void UpdatePlayhead() {
        double beats = -1;
        // Pickers that do not track the playhead keep it parked off-screen.
        if (!selection.TracksPlayhead) {
            playhead.ElementTrait<PositionTrait>().Set(new(-10, 0));
            return;
        }

        // A position is known only while the song plays through this pattern's clip. A null result
        // from PatternBeatAt leaves beats at -1.
        if (clip != null && SongAudioBridge.IsPlaying) {
            var pos = PatternSignals.PatternBeatAt(pattern, clip, SongAudioBridge.PositionBars, PatternBeats.PerBar);
            if (pos != null) beats = pos.Value;
        }

        int? slot = SelectedSlot();
        // There is no position or no chosen row, so the playhead is parked again.
        if (beats < 0 || slot == null) {
            playhead.ElementTrait<PositionTrait>().Set(new(-10, 0));
            return;
        }

        // The waveform area is the viewport width minus InfoWidth and RowRightInset. An 800-pixel
        // viewport gives 544.
        float canvasWidth = MathF.Max(1, listViewport.GetSize().AsXna.X - InfoWidth - RowRightInset);
        float x = InfoWidth + (float) (beats / FullLengthBeats) * canvasWidth;
        // The y value is the selected row's top in the scrolled list, plus 4 to line up with the
        // waveform's top inset.
        float y = slot.Value * RowHeight - scroll + 4;
        playhead.ElementTrait<PositionTrait>().Set(new(x, y));
    }

    /// <summary>
    /// Always goes through the selection, so the playhead, the scroll target and row highlighting
    /// follow whatever the chooser defines.
    /// </summary>
    private int? SelectedSlot() => selection.Read();

    /// <summary>The pattern's length in beats, at least one bar.</summary>
    private double FullLengthBeats => Math.Max(1, pattern.LengthBars) * PatternBeats.PerBar;

    /// <summary>The slot a note stands for: its pitch, rounded down and never below zero.</summary>
    private static int NoteRow(Note note) => Math.Max(0, (int) MathF.Floor(note.Pitch));

    private void SelectSlot(int slot) {
        if (slot < 0 || slot >= song.WaveBank.Entries.Count) return;
        // Out-of-range slots are dropped before Write, so every selection's Write sees a valid
        // index.
        selection.Write(slot);
    }

    /// <summary>
    /// Make <paramref name="slot"/> the pattern's sample: its first note is set to that slot, spanning
    /// the full pattern, and any other notes are removed — or, when the pattern is already exactly
    /// that, the slot is only auditioned.
    /// </summary>
    private void SelectPatternSlot(int slot) {
        if (history == null) return;

        // The full pattern length. A 0-bar pattern still counts as one bar.
        double fullBeats = FullLengthBeats;

        // An empty pattern gets a single note: pitch equal to the slot, from beat 0, at full
        // length and full velocity.
        if (pattern.Notes.Count == 0) {
            history.Do(new AddNoteEdit(pattern.Id, new Note { Pitch = slot, StartBeats = 0, LengthBeats = fullBeats, Velocity = 1 }));
        } else {
            var first = pattern.Notes[0];
            // This note already plays this slot over the whole pattern and is the only note, so
            // nothing is edited. The 1e-9 tolerance absorbs floating-point drift in the length.
            if (NoteRow(first) == slot && first.StartBeats == 0 && Math.Abs(first.LengthBeats - fullBeats) < 1e-9 && pattern.Notes.Count == 1) {
                AuditionSlot(slot);
                return;
            }

            int extras = pattern.Notes.Count - 1;
            // The ids are copied before any edit, because deleting notes changes pattern.Notes
            // while it would be enumerated.
            var extraIds = pattern.Notes.Skip(1).Select(n => n.Id).ToList();
            // The first note keeps its id and is moved to the new slot, spanning 0 to fullBeats.
            // Old and new values are both given so the edit can be undone.
            history.Do(new ChangeNoteEdit(pattern.Id, first.Id, first.Pitch, first.StartBeats, first.LengthBeats,
                slot, 0, fullBeats));
            foreach (var extraId in extraIds) {
                history.Do(new DeleteNoteEdit(pattern.Id, extraId));
            }
            // Breaking coalescing closes this history entry, so the next edit does not merge into
            // the change and deletes.
            history.BreakCoalescing();
            // Only a collapse of several notes is reported. The first note's own change is silent.
            if (extras > 0) {
                StatusBar.ShowTransient("Collapsed " + extras + " extra block" + (extras == 1 ? "" : "s")
                    + " — this pattern now plays one sample in full");
            }
        }

        AuditionSlot(slot);
    }

    /// <summary>Clear the current choice, as the selection defines it.</summary>
    private void ClearSelection() => selection.Clear?.Invoke();

    private void ClearPatternSelection() {
        // An empty pattern, or one without a history, has nothing to clear and no message is
        // shown.
        if (history == null || pattern.Notes.Count == 0) return;
        // The ids are copied first, since each delete shrinks pattern.Notes.
        var removeIds = pattern.Notes.Select(n => n.Id).ToList();
        foreach (var id in removeIds) {
            history.Do(new DeleteNoteEdit(pattern.Id, id));
        }
        StatusBar.ShowTransient("Cleared — this pattern plays no sample");
    }

    /// <summary>Scroll the list by one and a half rows per wheel notch.</summary>
    private void HandleScroll(ScrollEventArgs args) {
        // One wheel notch of 120 moves the list by 84 pixels. A delta of -120 moves it down by 84.
        scrollbar.ScrollPosition += args.ScrollWheelDelta / 120f * (float) (RowHeight * 1.5);
        // The scroll value is read back from the scrollbar, so it picks up the scrollbar's clamping.
        scroll = scrollbar.ScrollPosition;
        Reposition();
    }

    public List<MenuItemModel> MenuSections() {
        return
        [
            new MenuItemModel {
                // The menu is titled "Pattern" for the pattern picker and "Sample" for selections
                // that do not track the playhead.
                Text = selection.TracksPlayhead ? "Pattern" : "Sample",
                Icon = UIFont.Icon(Symbol.MusicInfo),
                SubItems = BuildMenuItems(),
            },
        ];
    }

    #region Row menu (right-click on a slot row)

    /// <summary>Destroy the live per-row popup menu if open.</summary>
    private void CloseRowMenu() {
        // Kill removes the popup. Nulling the field lets a second call do nothing.
        rowMenu?.Kill();
        rowMenu = null;
    }

    /// <summary>
    /// Right-click menu for a wave slot: preview without selecting, convert, normalise, arm a replace,
    /// or remove the slot from the bank. Selecting a row stays on left-click.
    /// </summary>
    private void OpenRowMenu(int slot, ClickEventArgs args) {
        // A right-click on a slot that no longer exists opens nothing.
        if (song == null || slot < 0 || slot >= song.WaveBank.Entries.Count) return;

        // Only one row menu exists at a time, so any earlier one is closed first.
        CloseRowMenu();
        // The arm state is read now, so the menu's label matches the arm at the time it opened.
        bool armed = replaceArmedRow == slot;
        var items = new List<MenuItemModel>
        {
            new()
            {
                Text = "Preview", Icon = UIFont.Icon(Symbol.Play),
                Action = _ => AuditionSlot(slot, force: true),
            },
            new()
            {
                Text = "Convert to drum kit...", Icon = UIFont.Icon(Symbol.MusicInfo),
                Action = _ => ChopSlot(slot),
            },
            new()
            {
                Text = "Convert to instrument...", Icon = UIFont.Icon(Symbol.Keyboard),
                Action = _ => SequenceSlot(slot),
            },
            new() { Text = "", Icon = null }, // separator before destructive / arm actions
            new()
            {
                Text = song.WaveBank.Entries[slot].Normalize ? "Stop normalising" : "Normalise",
                Icon = UIFont.Icon(Symbol.Volume),
                Action = _ => ToggleNormalize(slot),
            },
            new()
            {
                Text = armed ? "Disarm replace" : "Replace audio (arm)",
                Icon = UIFont.Icon(Symbol.Refresh),
                Action = _ => ToggleReplaceArm(slot),
            },
            new()
            {
                Text = "Remove from bank", Icon = UIFont.Icon(Symbol.Delete),
                Action = _ => RemoveSlot(slot),
            },
        };

        // The menu's items capture this slot index. Each handler re-checks that the index is still
        // in the bank before acting.
        rowMenu = new FruitPopupMenu(items, RowMenuWidth, null);
        // The menu opens at the mouse position, or at 200, 200 when no click data came with the
        // event.
        rowMenu.ElementTrait<PositionTrait>().Set(args?.GlobalMousePosition ?? new TVVector(200, 200));
        // The menu is attached to the root window, not the clipped list, so it is not cut off by
        // the viewport.
        StaticResources.RootWindow.AddChild(rowMenu, "wave-row-menu");
    }

    /// <summary>
    /// Sends the slot to the instrument conversion. The picker closes first, and the game's
    /// returned text is shown as status.
    /// </summary>
    private void SequenceSlot(int slot) {
        CloseRowMenu();
        if (song == null || slot < 0 || slot >= song.WaveBank.Entries.Count) return;
        // The entry id is captured before the selection closes.
        var entryId = song.WaveBank.Entries[slot].Id;
        selection?.Close();
        StatusBar.ShowTransient(game.MelodyBankEntry(entryId));
    }

    /// <summary>
    /// Sends the slot to the drum-kit conversion, in the same order as SequenceSlot.
    /// </summary>
    private void ChopSlot(int slot) {
        CloseRowMenu();
        if (song == null || slot < 0 || slot >= song.WaveBank.Entries.Count) return;
        var entryId = song.WaveBank.Entries[slot].Id;
        selection?.Close();
        StatusBar.ShowTransient(game.ChopBankEntry(entryId));
    }

    /// <summary>
    /// Flips the slot's normalise flag as its own history entry.
    /// </summary>
    private void ToggleNormalize(int slot) {
        CloseRowMenu();
        if (history == null || slot < 0 || slot >= song.WaveBank.Entries.Count) return;
        var entry = song.WaveBank.Entries[slot];
        // The flag is inverted from its current value. Invoking this twice restores the original
        // state.
        history.Do(new SetWaveBankEntryNormalizeEdit(entry.Id, !entry.Normalize));
        history.BreakCoalescing();
        // entry.Normalize is read after the edit, so the message describes the new state.
        StatusBar.ShowTransient((entry.Normalize ? "Normalising \"" : "No longer normalising \"") + DisplayName(entry) + "\" (Ctrl+Z undoes)");
    }

    /// <summary>Remove a slot from the bank, as one undoable edit.</summary>
    private void RemoveSlot(int slot) {
        // Removes the slot as a single history entry and rebuilds the rows at once.
        CloseRowMenu();
        if (history == null || slot < 0 || slot >= song.WaveBank.Entries.Count) return;
        var entry = song.WaveBank.Entries[slot];
        history.Do(new RemoveWaveBankEntryEdit(entry.Id));
        // A remove that follows other edits still undoes on its own.
        history.BreakCoalescing(); // The bank-remove is its own history entry.
        SyncRows();
        // The entry object was read before the edit, so its name is still available for the
        // message.
        StatusBar.ShowTransient("Removed \"" + DisplayName(entry) + "\" — every slot above it moved down one (Ctrl+Z undoes)");
    }

    /// <summary>
    /// Builds the picker's window menu, with Clear first only when the selection has one.
    /// </summary>
    private List<MenuItemModel> BuildMenuItems() {
        var items = new List<MenuItemModel>();

        if (selection.Clear != null) {
            items.Add(new MenuItemModel {
                Text = "Clear sample (silence)", Icon = UIFont.Icon(Symbol.Delete),
                Shortcut = new(Keys.Delete), Action = _ => ClearSelection(),
            });
            // An item with empty text works as a separator, as in the row menu.
            items.Add(new MenuItemModel { Text = "", Icon = null });
        }

        items.Add(new MenuItemModel {
            Text = "Close wave picker", Icon = UIFont.Icon(Symbol.Back),
            Shortcut = new(Keys.Escape), Action = _ => selection.Close(),
        });
        return items;
    }

    /// <summary>
    /// Undo returns false when the history is empty, which is reported instead of failing silently.
    /// </summary>
    private void HandleUndoShortcut() {
        if (history != null && !history.Undo()) StatusBar.ShowTransient("Nothing to undo");
    }

    /// <summary>
    /// Redo is bound to both Ctrl+Y and Ctrl+Shift+Z.
    /// </summary>
    private void Redo() {
        if (history != null && !history.Redo()) StatusBar.ShowTransient("Nothing to redo");
    }

    /// <summary>
    /// Runs for every history change, including edits made outside this picker, so the rows always
    /// reflect the song.
    /// </summary>
    private void OnHistoryChanged(EditHistoryChangeKind kind, IEdit edit) {
        // A wave-bank edit replaces an entry's PCM in place (same slot id), so the cached waveform
        // for this row is now stale; invalidate it and SyncRows rebuilds rows.
        if (edit is ReplaceWaveBankEntryAudioEdit replaced) {
            // The cached waveform is dropped before SyncRows, so the rebuilt row asks for a fresh
            // waveform source.
            SongRepository.InvalidateBankEntryWaveform(replaced.EntryId);
        }
        if (edit is SetWaveBankEntryNormalizeEdit normalized) {
            // Inside the following loops, clip names the loop variable, not the field. Each
            // pattern placed on any channel is redrawn.
            SongRepository.InvalidateBankEntryWaveform(normalized.EntryId);
            // Normalising changes how every pattern that plays the slot looks, so every clip's
            // pattern face is redrawn.
            foreach (var editedChannel in song.Channels)
                foreach (var clip in editedChannel.Clips)
                    if (clip.PatternId is Guid clipPatternId && song.Patterns.Find(p => p.Id == clipPatternId) is { } clipPattern)
                        SongRepository.InvalidatePatternFace(clipPattern, editedChannel, clip);
        }
        // Rows are rebuilt from scratch, since any edit may have added, removed, reordered or
        // renamed entries.
        SyncRows();

        // The title is refreshed because it includes the wave count, which bank edits change.
        host?.Retitle("Wave picker - " + (pattern != null ? PatternTitle() : selection.Title));

        // The renderer is reindexed so previews and playback see the edited bank.
        SongRepository.Renderer?.Reindex();

        SongRepository.SchedulePatternFace(pattern, channel, null);

        // Only undo and redo get a status message. Plain edits report through their own callers.
        switch (kind) {
        case EditHistoryChangeKind.Undone:
            StatusBar.ShowTransient("Undid: " + edit.Description);
            break;
        case EditHistoryChangeKind.Redone:
            StatusBar.ShowTransient("Redid: " + edit.Description);
            break;
        }
    }

    /// <summary>
    /// (Re)build the wave bank rows: one row per wave-bank entry with its preview button, number,
    /// name, source, waveform and replace toggle. Call after the bank changes.
    /// </summary>
    private void SyncRows() {
        // Every old row is killed together with its children, and all per-row caches are reset
        // with it.
        foreach (Element box in rowElements) box.Kill();
        rowElements.Clear();
        rowWaves.Clear();
        feedback.Clear();
        waveGenerations.Clear();
        // The existing comment refers to this -1 reset.
        lastPeaksVersion = -1;        // let UpdateWaveforms() rebind from scratch
        // Rows are at least 64 pixels wide. The waveform gets the remainder after the info area
        // and the right inset, and at least 1 pixel.
        float canvasWidth = MathF.Max(64, listViewport.GetSize().AsXna.X);
        float waveWidth = MathF.Max(1, canvasWidth - InfoWidth - RowRightInset);

        var entries = song.WaveBank.Entries;
        // The content size is recomputed here as well as in Layout, because SyncRows runs after
        // bank edits without a relayout.
        scrollbar.ContentSize = MathF.Max(1, entries.Count) * RowHeight;
        // The selected slot is read once, so all rows agree on which one is highlighted.
        int? selectedSlot = SelectedSlot();

        for (int i = 0; i < entries.Count; i++) {
            var entry = entries[i];
            // isSelected is a fresh local on each pass, so the colour lambdas below keep this
            // row's value.
            bool isSelected = selectedSlot == i;
            var row = new FilledRectangleElement(0, (int) (i * RowHeight - scroll), (int) canvasWidth, RowHeight - 2,
                isSelected ? RowSelected : (i & 1) == 0 ? RowEven : RowOdd,
                isSelected ? 2 : 0, () => isSelected ? Accent : Color.Transparent);
            // The loop index is copied so each click handler keeps its own slot, not the final
            // value of i.
            int capturedSlot = i;
            // A left click on the row selects its slot. A right click opens the row menu.
            row.ElementTrait<OnMouseRelease>().Set(new((_) => { SelectSlot(capturedSlot); }));
            row.AddTrait<OnRightClickTrait>().Set(new((args) => { OpenRowMenu(capturedSlot, args); }));
            listViewport.AddChild(row, "wave-row-" + entry.Id);
            rowElements.Add(row);
            // A selection can supply its own row tooltip. When it does not, the standard wording
            // is used.
            string tooltip = selection?.RowTooltip?.Invoke(DisplayName(entry), isSelected);
            tooltip ??= selection != null
                ? (isSelected
                    ? "\"" + DisplayName(entry) + "\" is the one chosen"
                    : "Use \"" + DisplayName(entry) + "\"")
                : (isSelected
                    ? "This pattern plays \"" + DisplayName(entry) + "\" for its whole length"
                    : "Use \"" + DisplayName(entry) + "\" for this pattern (replaces the current selection)");
            TooltipElement.Attach(row, tooltip);

            // Preview
            int pvY = (RowHeight - 2) / 2 - PreviewButtonWidth / 2;
            var previewBtn = new FilledRectangleElement(6, pvY, PreviewButtonWidth, PreviewButtonWidth,
                new TVFillSolidColor(new Color(42, 42, 54)), 1, new Color(70, 70, 86));
            // The button swallows the pointer, so previewing does not also select the row beneath
            // it.
            previewBtn.SwallowsPointer = true;
            string previewKey = "bank:" + entry.Id;
            // A second click while this slot's preview is active stops it. Otherwise the slot is
            // auditioned even during song playback.
            previewBtn.ElementTrait<OnMouseRelease>().Set(new((_) => {
                if (PreviewFeedback.IsActive(previewKey)) PlayInTime.Stop();
                else AuditionSlot(capturedSlot, force: true);
            }));
            row.AddChild(previewBtn, "preview");
            var previewIcon = MakeText(UIFont.Icon(Symbol.Play), new(Color.White), 24);
            previewIcon.ElementTrait<FontTrait>().Set(new() { Family = StaticResources.Theme.SymbolFont.Family, Size = StaticResources.Theme.UiFontSmall.Size, Border = 0 });
            previewIcon.ElementTrait<HorizontalAlignmentTrait>().Set(new() { Alignment = HorizontalAlignment.Center });
            previewIcon.ElementTrait<PositionTrait>().Set(new(0, 3));
            previewBtn.AddChild(previewIcon, "label");
            // The play glyph is registered under the same key, so it reflects whether this slot is
            // currently previewing.
            feedback.TrackPlayGlyph(previewKey, previewIcon, null);
            TooltipElement.Attach(previewBtn, "Preview \"" + DisplayName(entry) + "\" (does not select it)");

            // Slot number
            var slotNumber = MakeText(i.ToString(CultureInfo.CurrentCulture),
                new(() => isSelected ? Accent : RowTextDim), 26);
            // The slot number uses the current culture's digits and turns accent-coloured on the
            // selected row.
            slotNumber.ElementTrait<PositionTrait>().Set(new(36, 8));
            row.AddChild(slotNumber, "slot");

            // Name + source
            var name = MakeText(DisplayName(entry), new(() => isSelected ? Color.White : RowText), InfoWidth - 72);
            name.ElementTrait<PositionTrait>().Set(new(64, 8));
            row.AddChild(name, "name");
            var source = MakeText(SourceTag(entry), new(() => RowTextDim), InfoWidth - 72);
            source.ElementTrait<PositionTrait>().Set(new(64, 28));
            row.AddChild(source, "source");

            // Waveform of the sample (body)
            SongRepository.EnsureBankEntryWaveformSource(entry.Id);
            // The waveform element starts without data. UpdateWaveforms binds its peaks once the
            // cache has them.
            var wave = new WaveformElement {
                RenderMode = default,
                Tint = isSelected ? Accent : new(120, 130, 150),
                ShowCenterLine = true, CenterLineColor = Color.White * 0.12f,
            };
            wave.ElementTrait<PositionTrait>().Set(new(InfoWidth, 4));
            wave.ElementTrait<SizeTrait>().Set(new(waveWidth, RowHeight - 10));
            row.AddChild(wave, "wave");
            // The waveform is registered so peaks updates can reach it, and so the preview
            // feedback can draw playback progress over it.
            rowWaves[entry.Id] = wave;
            feedback.TrackWave(previewKey, wave, null, -1);

            // Replace toggle (armed)
            bool armed = replaceArmedRow == i;
            // The R toggle sits 32 pixels from the row's right edge, inside the RowRightInset gap.
            var replace = new FilledRectangleElement((int) canvasWidth - 32, 16, 22, 22,
                armed
                    ? new TVFillSolidColor(new Color(196, 120, 40))
                    : new TVFillSolidColor(new Color(42, 42, 54)), 1,
                armed ? Color.White : new Color(70, 70, 86));
            // As with the preview button, clicking R does not select the row.
            replace.SwallowsPointer = true;
            replace.ElementTrait<OnMouseRelease>().Set(new((_) => { ToggleReplaceArm(capturedSlot); }));
            row.AddChild(replace, "replace-arm");
            var replaceLabel = MakeText("R", new(Color.White), 22);
            replaceLabel.ElementTrait<HorizontalAlignmentTrait>().Set(new() { Alignment = HorizontalAlignment.Center });
            replaceLabel.ElementTrait<PositionTrait>().Set(new(0, 1));
            replace.AddChild(replaceLabel, "label");
            TooltipElement.Attach(replace, armed
                ? "Replace armed — drop or load an audio file, or Import Selected, to overwrite this slot's audio"
                : "Arm replace: overwrite this slot's audio (keeps its id/name/references)");
        }

        // An empty bank shows a single placeholder row telling the user how to add audio.
        if (entries.Count == 0) {
            var empty = new FilledRectangleElement(0, 0, (int) canvasWidth, RowHeight, RowOdd, 0, default(Color?));
            var emptyLabel = MakeText("The wave bank is empty — drop an audio file here, Load file…, or open Loops » and Import selected",
                new(() => RowTextDim), canvasWidth - 20);
            emptyLabel.ElementTrait<PositionTrait>().Set(new(10, 18));
            empty.AddChild(emptyLabel, "label");
            listViewport.AddChild(empty, "empty");
            // The placeholder joins rowElements so Reposition scrolls it and the next SyncRows
            // removes it.
            rowElements.Add(empty);
        }

        // Applies the current scroll to the new rows.
        Reposition();
    }

    /// <summary>
    /// Moves every row to its index times RowHeight minus scroll, keeping its x. It never rebuilds
    /// rows.
    /// </summary>
    private void Reposition() {
        for (int i = 0; i < rowElements.Count; i++) {
            var position = rowElements[i].ElementTrait<PositionTrait>();
            position.Set(new(position.Value().X, i * RowHeight - scroll));
        }
    }

    private void UpdateWaveforms() {
        // The whole cache shares one version number. An unchanged version means no waveform needs
        // rebinding.
        int globalVersion = SongRepository.PeaksCache.Version;
        if (globalVersion == lastPeaksVersion) return;
        lastPeaksVersion = globalVersion;

        // Rebind only the rows whose waveform has a new generation since it was last drawn.
        foreach (var pair in rowWaves) {
            // Rows whose peaks are not in the cache yet are skipped. Their waveform stays empty
            // until a later version.
            if (!SongRepository.PeaksCache.TryGet(new WaveformSourceId(pair.Key, 0), out WaveformPeaks peaks)) continue;
            // A row is rebound when it was never bound or its peaks carry a new generation.
            // Unchanged rows keep their data.
            if (!waveGenerations.TryGetValue(pair.Key, out int generation) || peaks.Generation != generation) {
                pair.Value.Data = WaveformData.FromMinMax(peaks.MinMax, false, 0.4f, 1f);
                waveGenerations[pair.Key] = peaks.Generation;
            }
        }
    }

    #endregion

    #region Local helpers

    /// <summary>
    /// A blank or whitespace-only name shows as "(unnamed)".
    /// </summary>
    private static string DisplayName(WaveBankEntry entry) =>
        !string.IsNullOrWhiteSpace(entry.Name) ? entry.Name : "(unnamed)";

    private static string SourceTag(WaveBankEntry entry) {
        // Embedded PCM shows its duration and rate. For example, 176,400 bytes is 44,100 frames,
        // which is one second at 44,100 Hz.
        string tag = entry switch {
            { Pcm: not null } => "file · " + DurationText.OfFrames(entry.Pcm.Length / 4, entry.SampleRate) + " @ " + entry.SampleRate + "Hz",
            { PcmWv: not null } => "file (wv) · " + entry.PcmWv.Length / 1024 + " KB @ "
                + (SongRepository.Renderer?.TryGetBankEntryPcm(entry.Id, out _, out _, out int rate) == true ? rate : entry.SampleRate) + "Hz",
            _ => "pack loop",
        };
        // A normalised entry gets " · normalised" appended to its source tag.
        return tag + (entry.Normalize ? " · normalised" : "");
    }

    /// <summary>
    /// Builds a one-line, 20-pixel-high label in the small UI font, with a fixed width.
    /// </summary>
    private TextElement MakeText(string text, TVColor color, float width) {
        // Word wrap is off, so long names stay on one line within the given width.
        var label = new TextElement { WordWrap = false };
        label.ElementTrait<TextTrait>().Set(new(text));
        label.ElementTrait<FontTrait>().Set(StaticResources.Theme.UiFontSmall);
        label.ElementTrait<ForegroundColorTrait>().Set(color);
        label.ElementTrait<SizeTrait>().Set(new(width, 20));
        return label;
    }

    #endregion

    /// <summary>An audio file being decoded in the background, and the slot it replaces, if any.</summary>
    private sealed record PendingDecode(string Name, byte[] Bytes, Guid? Replaces, Task<(byte[] Pcm, int Rate, int Frames)> Decode);
}
