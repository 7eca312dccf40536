/*
 * Shows a device's authored panel layout inside a modeless window and keeps it in step with the
 * song's shared edit history. The constructor resolves the channel and device, sizes the window
 * from the layout, and subscribes to history and package events. Those handlers only set flags.
 * Update, called every frame, drains the flags: it closes the window, adopts a newly arrived
 * layout or store offer, flushes pending history refreshes, and rebuilds the ModuleUiSurface
 * whenever the stage size changes. A modulation rail shows the device's mod sources as cards; a
 * source can be dragged onto a control to add a routing, and a routing list holds depth sliders.
 * RoutingOverlay draws the hovered routings as curves on top.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using GustUI;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Theme;
using GustUI.TraitValues;
using GustUI.Traits;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Core.Editing;
using Selbevex.Services.Providers.SelbevexCentral;
using RalriTor.Audio;
using RalriTor.Data;

namespace RalriTor
{
    /// <summary>
    /// Opens a module's user interface — an authored layout spec for its
    /// effect — as a MODELESS window. Spec-driven: <see cref="ModuleUiSurface"/>
    /// instantiates elements straight from the layout.
    ///
    /// Modeless by decision: every device shares one ControlTarget song, so a
    /// panel and the Studio see the same values and edits live; any number may
    /// be open, and the device panel / presets / Studio stay usable.
    /// </summary>
    public partial class ModuleUiView : IViewMenuContext
    {
        /// <summary>Space above the stage inside the panel.</summary>
        private static int HeaderHeight => 0;

        /// <summary>
        /// Gap in pixels between the stage edge and the built layout. WindowSize also adds it on
        /// each side when it works out the window size from the layout's design size.
        /// </summary>
        private const int Margin = 10;
        /// <summary>
        /// Diameter of each knob on a source card. A card's width is this plus SourceKnobPitchX for
        /// each unwired port it shows.
        /// </summary>
        private const int SourceKnobSize = 28;
        private const int SourceKnobPitchX = 52;
        /// <summary>
        /// Height the floating mod rail takes above the layout. Toggling the rail grows or shrinks
        /// the window by this amount, and RebuildSurface pushes the layout down by it.
        /// </summary>
        private const int PaletteHeight = 112;
        private const int WindowBottomInset = 24;
        /// <summary>
        /// Fallback card height, used when the rail's scroll track has not yet been given a usable
        /// height.
        /// </summary>
        private const int CardHeight = 72;
        private const int SourceCardMinWidth = 84;
        /// <summary>
        /// Left strip of the rail that holds the rotated "Modulation" title; the card track starts
        /// after it.
        /// </summary>
        private const int HeadingWidth = 36;
        /// <summary>
        /// Size of the small button that slides the routing list in and out. Its width is also
        /// subtracted when sizing the card track.
        /// </summary>
        private const int RoutingChevronWidth = 18;
        private const int RoutingChevronHeight = 22;

        /// <summary>
        /// These colours are read through properties rather than stored, so each read picks up
        /// whatever theme is current.
        /// </summary>
        private static Color TextColor => StaticResources.Theme.BodyText;
        private static Color DimText => StaticResources.Theme.SecondaryText;
        private static Color ButtonBorder => StaticResources.Theme.SurfaceBorder;
        private static Color ModAccent => StaticResources.Theme.AccentModPositive;

        /// <summary>
        /// Root window that hosts the modal, popups, drag ghost and dialogs opened by this view.
        /// </summary>
        private readonly WindowElement window;
        private readonly RalriTorGame game;
        private readonly EditHistory history;
        private readonly Song song;
        private readonly Channel channel;
        private readonly ChainDevice device;

        /// <summary>
        /// Fonts are captured once, when the view is created.
        /// </summary>
        private readonly TVFont fontMain = StaticResources.Theme.UiFontSecondary;
        private readonly TVFont fontSmall = StaticResources.Theme.UiFontSmall;

        /// <summary>
        /// Shortcut registrations made by AddHook. Close removes each one from ShortcutRegistry.
        /// </summary>
        private readonly List<InputManager.KeyboardHook> hooks = new List<InputManager.KeyboardHook>();
        /// <summary>
        /// Keys held for note audition. They are passed to NoteAudition.Update each frame for
        /// instrument devices and cleared on close.
        /// </summary>
        private readonly HashSet<Keys> heldAuditionKeys = new HashSet<Keys>();
        /// <summary>
        /// The window currently hosting the panel. OnContentRehosted replaces it when the content
        /// is adopted elsewhere, while ownWindow keeps the one this view created.
        /// </summary>
        private ModalWindowElement modal;
        private const float MinPanel = 200f;
        private FilledRectangleElement panel;
        /// <summary>
        /// Set by the window's close callback. Update consumes it on the next frame and routes the
        /// close through the game when this view is the game's open panel.
        /// </summary>
        private bool closeRequested;
        /// <summary>
        /// Stage size at the last resize rebuild. Update rebuilds the surface whenever the measured
        /// size differs, which also triggers the very first build, because this starts at zero.
        /// </summary>
        private Vector2 lastStageSize = Vector2.Zero;
        /// <summary>
        /// Store listing found for a device that has no layout; it is only set when the module is
        /// not installed.
        /// </summary>
        private ModuleProductInfo storeOffer;
        private bool storeLookupStarted;
        /// <summary>
        /// Set by the async store lookup and by the package event handler, then cleared and acted
        /// on in Update.
        /// </summary>
        private volatile bool storeOfferArrived;
        private volatile bool packageSeedsChanged;
        private ModalWindowElement ownWindow;
        /// <summary>
        /// Together these decide how Close tears down the window. If the user closed our own
        /// window, Close closes the whole window. If the content was already closed elsewhere,
        /// Close does nothing to the window. Otherwise it removes just this panel's content from
        /// its host.
        /// </summary>
        private bool windowCloseRequested;
        private bool contentClosedOutside;
        private PanelChrome chrome;

        /// <summary>
        /// The panel content's own rounded rectangle is its window — the
        /// stage runs cornerless and edgeless inside it.
        /// </summary>
        private FilledRectangleElement stage;

        /// <summary>
        /// Surface built from the layout. It is closed and replaced on every RebuildSurface.
        /// </summary>
        private ModuleUiSurface surface;
        private FruitPopupMenu presetPopup;
        private ModuleUiLayout layout;
        private bool closed;
        /// <summary>
        /// Empty-state colours come from the fixed dark palette rather than the current theme.
        /// </summary>
        private static readonly Color EmptyStateText = DarkPalette.BodyText;
        private static readonly Color EmptyStateDimText = Color.Lerp(
            DarkPalette.SurfacePanel, DarkPalette.BodyText, 0.62f);

        /// <summary>The floating mod-source palette (distinct from the small "Library"
        /// popup menu actions that use <see cref="FruitPopupMenu"/>).</summary>
        private FilledRectangleElement palette;
        /// <summary>
        /// Mod sources of the device's components, recomputed on each RebuildSurface.
        /// </summary>
        private List<ModMatrixMath.Source> modSources = new List<ModMatrixMath.Source>();
        /// <summary>
        /// Source whose grip is held during a drag. The overlay also reads it, so that source's
        /// routings are drawn while dragging.
        /// </summary>
        private ModMatrixMath.Source draggingSource;
        /// <summary>
        /// Keyed by destination control component id, with the source key of the last source
        /// dropped on it. RowFor uses this to pick which routing the knob's depth ring edits when
        /// several sources modulate one control.
        /// </summary>
        private readonly Dictionary<Guid, string> activeRowBySource = new Dictionary<Guid, string>();
        private FilledRectangleElement dragGhost;
        private FilledRectangleElement modButton;
        /// <summary>
        /// The single save-shape dialog owned by this view. Close closes it.
        /// </summary>
        private readonly OwnedDialog shapeDialog = new OwnedDialog();
        // The smallest window. The real window is the layout's design size
        // plus its chrome, clamped to the screen.
        private static readonly Vector2 MinWindow = new Vector2(420f, 260f);
        private const int WindowScreenMargin = 48;
        /// <summary>
        /// False means Update should call FitWindowToLayout once. ReloadLayout and
        /// AdoptArrivedPanel reset it.
        /// </summary>
        private bool fitted;
        /// <summary>
        /// Null until the toolbar toggle is first used; ModRailOpen treats null as closed.
        /// </summary>
        private bool? modRailOpen;
        /// <summary>
        /// True when the layout places its own ModSources element. In that case the toolbar toggle
        /// only shows a message, and rail changes need a full surface rebuild.
        /// </summary>
        private bool railIsEmbedded;
        /// <summary>
        /// Floating rail drawn at the top of the stage. It is killed before each rebuild so only
        /// one exists.
        /// </summary>
        private FilledRectangleElement chromeRail;
        private HorizontalScrollElement track;
        /// <summary>
        /// Card height worked out by BuildRail from the track height; SourceCard and
        /// AddSourceButton read it.
        /// </summary>
        private int cardHeight = CardHeight;
        /// <summary>
        /// One control binder per nested lane id. The cache is cleared on each surface rebuild.
        /// </summary>
        private readonly Dictionary<Guid, Func<UiElementSpec, ModuleUiSurface.ControlBinding>> laneBinders =
            new Dictionary<Guid, Func<UiElementSpec, ModuleUiSurface.ControlBinding>>();
        private FruitPopupMenu openPopup;
        /// <summary>
        /// Non-null only inside WithRowCache, and keyed by device reference. It spares repeated
        /// routing scans while a build or depth sync asks for the same target many times.
        /// </summary>
        private Dictionary<ChainDevice, List<ModMatrixMath.Slot>> rowCache;
        /// <summary>
        /// Set by OnHistoryChanged and consumed by FlushHistoryRefresh.
        /// </summary>
        private bool historyRefreshPending;
        private bool graphRefreshPending;
        /// <summary>
        /// ModRailState signature taken at the last BuildRail. FlushHistoryRefresh compares it with
        /// a fresh one to tell whether routings changed.
        /// </summary>
        private int railSignature;
        private bool structureRefreshPending;
        /// <summary>
        /// Null means the routing list follows the rail width (shown at 640 or wider). A chevron
        /// click fixes it to an explicit choice.
        /// </summary>
        private bool? routingListOpen;
        /// <summary>
        /// True while a routing depth slider is dragged. FlushHistoryRefresh waits until it clears,
        /// so the rail holding that slider is not rebuilt mid-drag.
        /// </summary>
        private bool routingDepthDragging;
        private bool railRefreshPending;
        private RoutingOverlay routingOverlay;
        /// <summary>
        /// Stopwatch timestamp of the previous AnimateRoutingReveal call; zero means it has not run
        /// yet.
        /// </summary>
        private long routingRevealTicks;
        private Element routingPane;
        private FilledRectangleElement routingChevronButton;
        private ChevronElement routingChevron;
        /// <summary>
        /// Rail geometry remembered from BuildRail, so the reveal animation can place the routing
        /// pane and track without rebuilding.
        /// </summary>
        private int railWidth;
        private int railRoutingWidth;
        private bool railNarrow;
        private int railContentWidth;
        private bool railBuiltWithBar;
        /// <summary>
        /// Every routing of the device and its nested levels, refreshed in BuildRail. Source
        /// badges, the routing list and the overlay all read it.
        /// </summary>
        private List<ModMatrixMath.Slot> cachedRows = new List<ModMatrixMath.Slot>();
        /// <summary>
        /// Lookups filled while building the rail and surface, so the overlay can find screen
        /// rectangles for sources, routing rows and destination controls.
        /// </summary>
        private readonly Dictionary<string, Element> sourceCards = new Dictionary<string, Element>();
        private readonly Dictionary<Guid, Element> routeRows = new Dictionary<Guid, Element>();
        private readonly List<(Guid componentId, Element element)> routingTargets = new List<(Guid componentId, Element element)>();
        /// <summary>
        /// Amount ids whose slider has been moved. They stay in the routing list even at zero
        /// depth, so a row does not vanish while it is being dragged through centre.
        /// </summary>
        private readonly HashSet<Guid> editedRoutingRows = new HashSet<Guid>();
        /// <summary>
        /// How far the routing list has slid in: 0 is hidden and 1 is fully shown. The value -1
        /// means not yet set, and the first BuildRail snaps it to the current state.
        /// </summary>
        private float routingReveal = -1f;

        /// <summary>The channel this panel edits.</summary>
        public Guid ChannelId => channel?.Id ?? Guid.Empty;

        /// <summary>The device this panel was opened for (the Stack).</summary>
        public Guid DeviceId => device?.Id ?? Guid.Empty;

        public ModalWindowElement Window => modal;

        public ModuleUiLayout CurrentLayout => layout;

        public ModuleUiView(WindowElement window, RalriTorGame game,
            Guid channelId, Guid deviceId)
        {
            this.window = window;
            this.game = game;
            // The panel edits the repository's current song. Its history is shared with every
            // other view of that song.
            song = SongRepository.Song;
            history = SongRepository.GetOrCreateHistory(song);
            channel = song?.Channels.Find(c => c.Id == channelId);
            device = ChainMath.DeviceById(channel?.Chain, deviceId);
            // Without a matching channel and device the view closes itself at once. The stage then
            // stays null, so Update returns immediately from then on.
            if (channel == null || device == null)
            {
                game.CloseModuleUi();
                closed = true;
                return;
            }
            // ShownLayoutFor may return null or an empty layout; RebuildSurface then shows the
            // empty state.
            layout = ModuleUiLibrary.ShownLayoutFor(device);
            // A store install can finish after this window opened; watched, so
            // the panel arrives on its own instead of asking to be reopened.
            PackageSeeds.Changed += OnPackageSeedsChanged;

            // Every layout opens at its designed size (plus chrome), shrunk
            // to the screen if need be.
            Vector2 size = WindowSize(false);
            // The modal does not exist yet, so ChromeHeight uses its fallback of 58 here.
            Vector2 panelSize = new Vector2(size.X, size.Y - ChromeHeight);
            panel = new FilledRectangleElement(0, 0,
                (int)panelSize.X, (int)panelSize.Y,
                new TVFillSolidColor(new Color(11, 11, 15)), 0);

            // Title is the layout's name when it has one, otherwise the device's display name,
            // followed by the channel name. AdoptArrivedPanel rewrites it when a layout arrives
            // later.
            modal = new ModalWindowElement(
                (layout != null && !string.IsNullOrWhiteSpace(layout.Name)
                    ? layout.Name : DeviceTitle()) + " - " + ChannelTitle(),
                panel, null, null, new TVVector(size), false, true, true,
                MinWindow, true, true);
            modal.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(
                () => StaticResources.Theme.SurfaceBackdrop));
            // Both flags are set: closeRequested makes Update start the close, and
            // windowCloseRequested tells Close to close the whole window rather than only this
            // content.
            modal.OnCloseRequested = () => { closeRequested = true; windowCloseRequested = true; };
            ownWindow = modal;
            // Dock means "continue in the main window": follow the adoption so
            // applying values in the panel keeps working, and on undock shut
            // our inert window instead of closing the song's window.
            modal.OnContentRehosted = rehost =>
            {
                // A null rehost means the content left every window. Marking contentClosedOutside
                // stops Close from trying to close a window that is already gone.
                if (rehost == null)
                {
                    if (!closed)
                    {
                        contentClosedOutside = true;
                        if (game.OpenModulePanel == this)
                            game.CloseModuleUi();
                        else
                            Close();
                    }
                }
                else
                {
                    // Later size, title and close calls go to the adopting window, while ownWindow
                    // still points at the original.
                    modal = rehost;
                    chrome?.Rehosted(rehost);
                }
            };
            modal.Tabable = true;
            modal.BottomInset = WindowBottomInset;

            // The element name is fixed, so the root window addresses the modal by it.
            window.AddChild(modal, "module-ui-modal");

            // Structural edits, undo and redo all reach this view through OnHistoryChanged.
            if (history != null)
                history.Changed += OnHistoryChanged;

            // The toolbar needs the modal. The stage starts as a 100-pixel placeholder; Layout
            // sizes it on the first Update, and the size change there triggers the first
            // RebuildSurface.
            BuildToolbar();
            BuildStage();

            // Each shortcut goes through AddHook, so Close can remove it again. Ctrl+Y and
            // Ctrl+Shift+Z both redo.
            AddHook(new InputManager.KeyboardShortcut(Keys.F1), () => HelpModal.Show(StaticResources.RootWindow), "Show the controls for this screen, and the quick tips");
            AddHook(new InputManager.KeyboardShortcut(Keys.Escape), () => game.CloseModuleUi(), "Close the module panel");
            AddHook(new InputManager.KeyboardShortcut(Keys.Space), TogglePlay, "Start or stop playback");
            AddHook(new InputManager.KeyboardShortcut(Keys.J, InputManager.KeyboardModifiers.Control),
                JammingShortcuts.Toggle, "Turn keyboard jamming on or off: the letter keys play notes, or work as shortcuts");
            AddHook(new InputManager.KeyboardShortcut(Keys.Z, InputManager.KeyboardModifiers.Control),
                () => history?.Undo(), "Undo the last edit");
            AddHook(new InputManager.KeyboardShortcut(Keys.Y, InputManager.KeyboardModifiers.Control),
                () => history?.Redo(), "Redo the last undone edit");
            AddHook(new InputManager.KeyboardShortcut(Keys.Z,
                    InputManager.KeyboardModifiers.Control, InputManager.KeyboardModifiers.Shift),
                () => history?.Redo(), "Redo the last undone edit");
        }

        private void BuildToolbar()
        {
            // The chrome carries the File and Presets menus built by MenuSections. RefreshMenu
            // replaces them after presets change.
            chrome = new PanelChrome(modal, MenuSections(), "panel-tools");
            chrome.Button(UIFont.Icon(UIFont.Symbol.Bookmark), "presets", "Presets for this device", () =>
            {
                MouseState mouse = StaticResources.InputManager.CurrentMouseState;
                OpenPresetPopup(new Vector2(mouse.X, mouse.Y));
            });
            // The edit button is only offered when the device's gate allows editing its panel. The
            // File menu item is disabled under the same rule.
            if (ModuleGate.For(device).CanEditPanel)
                chrome.Button(UIFont.Icon(UIFont.Symbol.DrumMachine), "edit-ui", "Edit this UI (opens as a tab beside it)",
                    () => game.OpenModuleUiEditor(ChannelId, DeviceId));
            // The About button needs a module reference for its name and details.
            if (device?.Ref != null)
                chrome.Button(UIFont.Icon(UIFont.Symbol.Info), "about-module",
                    "About " + device.Ref.Name + " - who made it, and what you may do with it",
                    () => ModuleAboutModal.ShowFor(window, device, null));
            // Toggling the floating rail flips modRailOpen, grows or shrinks the window by
            // PaletteHeight, relights the button and rebuilds the surface, so the layout is inset
            // by the rail.
            modButton = chrome.Toggle(UIFont.Icon(UIFont.Symbol.Modulation), "mod-sources", "Mod sources — drag one onto any knob", () =>
            {
                if (railIsEmbedded)
                {
                    StatusBar.ShowTransient("This panel places its own mod sources");
                    return;
                }
                modRailOpen = !ModRailOpen;
                GrowForRail(ModRailOpen);
                SyncModButton();
                RebuildSurface();
            });
            // Lights the button to match the starting state, before any rebuild has run.
            SyncModButton();
        }

        /// <summary>
        /// The button shows lit whenever any rail is visible, whether placed by the layout or
        /// floating.
        /// </summary>
        private void SyncModButton() => PanelChrome.SetLit(modButton, railIsEmbedded || ModRailOpen);

        private Vector2 WindowSize(bool withRail)
        {
            // Example with no layout, a 58-pixel chrome and the rail open: the width is 900 + 20 =
            // 920 and the height is 520 + 20 + 112 + 58 = 710. On a 1280×720 screen the height cap
            // is 720 − 24 − 48 = 648, so the result is 920×648.
            Vector2 screen = window.GetSize().AsXna;
            int rail = withRail ? PaletteHeight : 0;
            float width = (layout?.Width ?? 900) + Margin * 2;
            float height = (layout?.Height ?? 520) + Margin * 2 + rail + HeaderHeight + ChromeHeight;
            // Math.Max keeps each upper bound at or above the minimum, because Math.Clamp throws
            // when its minimum exceeds its maximum, which could happen on a very small screen.
            return new Vector2(
                Math.Clamp(width, MinWindow.X, Math.Max(MinWindow.X, screen.X - WindowScreenMargin)),
                Math.Clamp(height, MinWindow.Y, Math.Max(MinWindow.Y, screen.Y - 24f - WindowScreenMargin)));
        }

        private void GrowForRail(bool open)
        {
            // A docked or tabbed window is sized by its host, so it is left alone.
            if (modal == null || modal.DockedSide != DockSide.None || modal.TabCount > 1) return;
            Vector2 screen = window.GetSize().AsXna;
            Vector2 current = modal.GetSize().AsXna;
            float maxHeight = Math.Max(MinWindow.Y, screen.Y - 24f - WindowScreenMargin);
            // Only the height changes, by ±PaletteHeight, clamped between the minimum window and
            // the screen cap; the width stays as the user left it.
            modal.Set<SizeTrait>(new TVVector(current.X,
                Math.Clamp(current.Y + (open ? PaletteHeight : -PaletteHeight), MinWindow.Y, maxHeight)), "GrowForRail");
        }

        /// <summary>
        /// The modal's own content offset once it exists; 58 before then.
        /// </summary>
        private int ChromeHeight => modal?.ContentTop ?? 58;

        private void FitWindowToLayout()
        {
            // Set first, so an early return still counts as fitted and Update does not retry every
            // frame.
            fitted = true;
            if (modal == null || layout == null || modal.DockedSide != DockSide.None || modal.TabCount > 1) return;
            Vector2 wanted = WindowSize(ModRailOpen);
            Vector2 current = modal.GetSize().AsXna;
            // Skips when the window is already within a pixel of the wanted size, so a resize by
            // the user is not fought each time this runs.
            if (Math.Abs(wanted.X - current.X) < 1f && Math.Abs(wanted.Y - current.Y) < 1f) return;
            Vector2 position = modal.ElementTrait<PositionTrait>().Value().AsXna;
            modal.Set<SizeTrait>(new TVVector(wanted), "FitWindowToLayout");
            // Shifts the window by half the size change so it grows about its centre. Example:
            // going from 800 to 920 wide moves it 60 pixels left.
            modal.Set<PositionTrait>(new TVVector(
                position.X + (current.X - wanted.X) / 2f,
                position.Y + (current.Y - wanted.Y) / 2f), "FitWindowToLayout");
        }

        private bool ModRailOpen => modRailOpen ?? false;

        private void BuildStage()
        {
            // Placeholder size; Layout gives it the panel's size each frame. Children are clipped
            // to the stage.
            stage = new FilledRectangleElement(0, HeaderHeight, 100, 100,
                new TVFillSolidColor(new Color(11, 11, 15)), 0);
            stage.ClipChildren = true;
            panel.AddChild(stage, "stage");
        }

        private void OfferDevice(int band)
        {
            var items = new List<MenuItemModel>();
            // One menu item per stock effect. The chosen effect's blueprint builds a fresh
            // definition, which is inserted into the given band.
            foreach (var (effect, blueprint, _) in StockEffects.All)
            {
                items.Add(new MenuItemModel { Text = effect, Action = _ => AddToBand(band, effect, blueprint) });
            }
            ShowPopup(new FruitPopupMenu(items, 190, null), "module-ui-add-menu");
        }

        private void AddToBand(int band, string effect, Func<ModuleDefinition> blueprint)
        {
            // Insertion goes through Restructure, so it becomes one undoable edit. A null insert
            // result fails the operation and shows a toast.
            if (!Restructure("add " + effect, draft => KorbenModule.InsertIntoBand(draft, band, blueprint()) != null))
                Toasts.Show("Could not add " + effect, ToastKind.Problem);
        }

        private void OfferPresets(ChainDevice lane)
        {
            MouseState mouse = StaticResources.InputManager.CurrentMouseState;
            // After a preset is applied to the lane, the surface rereads values and the menu is
            // rebuilt to reflect presets.
            DevicePresets.OpenMenu(window, song, channel, lane, history, new Vector2(mouse.X, mouse.Y), () =>
            {
                surface?.SyncValues();
                RefreshMenu();
            });
        }

        private void RemoveLane(ChainDevice lane)
        {
            // A null lane does nothing. A removal that fails shows a toast.
            if (lane != null && !Restructure("remove " + lane.Name, draft => KorbenModule.RemoveFromBand(draft, lane.Id)))
                Toasts.Show("Could not remove " + lane.Name, ToastKind.Problem);
        }

        private bool Restructure(string description, Func<ChainDevice, bool> operation)
        {
            // Fails without running the operation when the device, channel or history is missing.
            // Otherwise DeviceRestructure.Apply hands the operation a draft device and reports its
            // result.
            return device != null && channel != null && history != null
                && DeviceRestructure.Apply(channel, device, history, description, operation, null);
        }

        public bool ReloadLayout()
        {
            // Returns false once closed or without a device. Otherwise it rereads the layout,
            // marks the window for refitting and rebuilds the surface.
            if (closed || device == null) return false;
            layout = ModuleUiLibrary.ShownLayoutFor(device);
            fitted = false;
            RebuildSurface();
            return true;
        }

        public void Reveal() => ModalWindowElement.Reveal(panel);

        private void RebuildSurface()
        {
            // The surface's collapsed groups are copied before it closes, and RestoreGroups puts
            // them back on the new surface, so a rebuild keeps them folded.
            HashSet<string> hidden = surface == null ? null : new HashSet<string>(surface.Hidden, StringComparer.Ordinal);
            // Everything tied to the old surface is torn down first, because the maps and the
            // overlay point at elements about to be discarded.
            routingOverlay?.Kill();
            routingOverlay = null;
            sourceCards.Clear();
            routeRows.Clear();
            surface?.Close();
            surface = null;
            stage.Children.Remove("empty-state");
            Vector2 size = stage.GetSize().AsXna;
            // The stage has no real size before the first Layout. Update rebuilds as soon as it
            // does.
            if (size.X < 4f || size.Y < 4f) return;
            if (layout == null || layout.Elements.Count == 0)
            {
                BuildEmptyState(size);
                return;
            }
            // Sources are read fresh, so a source added or removed since the last build appears on
            // the new cards.
            modSources = device != null ? ModMatrixMath.Sources(device.Components) : new List<ModMatrixMath.Source>();
            railIsEmbedded = layout.Elements.Exists(e => e.Kind == UiElementKind.ModSources);
            // The floating rail only shows when toggled open and the layout has no rail of its
            // own. Its height becomes the top inset of the layout.
            bool showRail = ModRailOpen && !railIsEmbedded;
            int inset = showRail ? PaletteHeight : 0;
            SyncModButton();
            laneBinders.Clear();
            chromeRail?.Kill();
            chromeRail = null;
            palette = null;
            track = null;

            // Records a batch of component parameter changes as one undoable edit and ends the
            // coalescing run, so the next edit becomes a separate undo step.
            void CommitParams(ModuleInstance component, IReadOnlyDictionary<string, float> before,
                IReadOnlyDictionary<string, float> after, string what)
            {
                history?.Do(new SetComponentParamsEdit(channel.Id, device.Id, component.Id, before, after, what));
                history?.BreakCoalescing();
            }

            // The surface receives callbacks for everything it cannot do alone: bindings, sample
            // and content pickers, parameter writes, and lane actions. AddDevice and RemoveDevice
            // are only given when the device has lanes in its module chain.
            surface = new ModuleUiSurface(stage, layout, true)
            {
                Binder = ModuleUiBinding.Binder(song, channel, device, history),
                DeviceProvider = () => device,
                Definitions = () => ModuleLibrary.AllDefinitions(song),
                ItemBinder = (lane, itemSpec) => LaneBinder(lane)(itemSpec),
                WaveBankProvider = () => SongRepository.Renderer?.GraphServices.WaveBank,
                SampleSlotName = SlotName,
                SampleSlotSpan = SlotSpan,
                OnPickSample = PickSample,
                AttachedSampleName = AttachedSampleName,
                OnPickPack = PickPack,
                PackItemName = PackItemLabel,
                WriteParam = ModuleUiBinding.DirectWriter(channel.Id, device, history),
                WriteParams = ModuleUiBinding.DirectBatchWriter(channel.Id, device, history),
                CommitParam = () => history?.BreakCoalescing(),
                AddDevice = ModuleChain.In(device).Count > 0 ? new Action<int>(OfferDevice) : null,
                RemoveDevice = ModuleChain.In(device).Count > 0 ? new Action<ChainDevice>(RemoveLane) : null,
                OpenDevicePresets = OfferPresets,
                OpenDeviceEditor = lane => game?.OpenModuleEditor(channel.Id, lane.Id),
                OpenDeviceUi = lane => game?.OpenModuleUi(channel.Id, lane.Id),
            };
            // A layout's own ModSources element is filled by the same BuildRail used for the
            // floating rail, placed in whatever host and rectangle the surface gives it.
            surface.BuildModSources = (host, x, y, w, h) => BuildRail(host, x, y, w, h);
            surface.OpenLfoShapes = OpenLfoShapeMenu;
            surface.OpenTableDesigner = (oscillator, accent) =>
                TableDesignerModal.Open(window, oscillator, accent, CommitParams);
            surface.CommitComponentParams = CommitParams;
            // Depth rings on controls are only wired when some rail is visible.
            if (showRail || railIsEmbedded)
            {
                surface.ModDepthProvider = DepthFor;
                surface.OnModDepthChanged = (spec, owner, depth) => WriteDepth(spec, owner, depth, false);
                surface.OnModDepthCommitted = (spec, owner, depth) => WriteDepth(spec, owner, depth, true);
            }
            // Must run before Build, so hidden groups are respected as the elements are made.
            surface.RestoreGroups(hidden);
            ModuleUiSurface built = surface;
            // Built inside WithRowCache, so every depth lookup made during the build shares one
            // routing scan per target device.
            WithRowCache(() => built.Build(new Vector2(Margin, Margin + inset),
                new Vector2(size.X - Margin * 2, size.Y - Margin * 2 - inset)));
            // The floating rail is built after the surface, and BuildRail refreshes cachedRows for
            // its badges and routing list.
            BuildPalette(showRail, size);
            // Controls are read only after Build, so the overlay knows the final elements. The
            // overlay is added last at depth 100.
            CacheRoutingTargets();
            routingOverlay = new RoutingOverlay(this) { Depth = 100 };
            stage.AddChild(routingOverlay, "mod-routing-overlay");
        }

        private void BuildPalette(bool show, Vector2 stageSize)
        {
            chromeRail?.Kill();
            chromeRail = null;
            // Nothing floats when the rail is hidden or the layout places its own rail.
            if (!show || railIsEmbedded || stage == null) return;
            // Spans the stage width less margins (at least 80) and is PaletteHeight − Margin = 102
            // high.
            BuildRail(stage, Margin, Margin, Math.Max(80, (int)stageSize.X - Margin * 2), PaletteHeight - Margin);
            chromeRail = palette;
        }

        private void BuildRail(Element host, int x, int y, int w, int h)
        {
            sourceCards.Clear();
            routeRows.Clear();
            // Routings and their signature are refreshed here, and FlushHistoryRefresh compares
            // against this signature.
            cachedRows = AllRows();
            railSignature = ModRailState.Signature(device, cachedRows);
            // Component editors live inside the source cards, so the old ones are cleared before
            // the cards are rebuilt.
            surface?.ClearComponentEditors();
            palette = new FilledRectangleElement(x, y, w, h,
                new TVFillRoundedColor(new Color(20, 22, 28), 0, new Color(58, 62, 76), 1), 0);
            host.AddChild(palette, "mod-palette");
            // The title is rotated to read upward along the left strip and is only shown when the
            // rail is at least 130 high, so the 102-high floating rail never shows it.
            TextElement title = MakeText("Modulation", fontSmall, () => ModAccent, 120f);
            title.WordWrap = false;
            title.Rotation = -MathHelper.PiOver2;
            title.ElementTrait<PositionTrait>().Set(new TVVector(14f, h - Margin));
            title.Visible = h >= 130;
            palette.AddChild(title, "title");
            palette.ClipChildren = true;
            bool narrow = w < 640;
            // A narrow rail (under 640) gives the routing list almost all the width: w − 36 − 8 −
            // 18, at least 40, for example 438 at w = 500. A wide rail gives it half, capped at
            // 320.
            int routingWidth = narrow ? Math.Max(40, w - HeadingWidth - 8 - RoutingChevronWidth) : Math.Min(320, w / 2);
            // Snaps the reveal to the current state instead of animating, when no explicit choice
            // has been made or on the first build.
            if (!routingListOpen.HasValue || routingReveal < 0f)
                routingReveal = RoutingListShown(w) ? 1f : 0f;
            railWidth = w;
            railRoutingWidth = routingWidth;
            railNarrow = narrow;
            track = new HorizontalScrollElement();
            track.Set<PositionTrait>(new TVVector(HeadingWidth, 4f), "BuildRail");
            // The track is first sized for the settled reveal state, so the scrollbar check below
            // uses the final width.
            track.Set<SizeTrait>(new TVVector(Math.Max(40, RoutingTrackWidth(RoutingListShown(w) ? 1f : 0f)), Math.Max(30, h - 8)), "BuildRail");
            track.ElementTrait<BackgroundFillTrait>().Set(new TVFillSolidColor(Color.Transparent));
            palette.AddChild(track, "mod-track");
            // The x given here is the fully revealed position; ApplyRoutingReveal moves the pane
            // for partial reveals.
            routingPane = BuildRoutingList(palette, w - routingWidth - 4, 4, routingWidth, h - 8);
            BuildRoutingChevron(palette);
            // Total card width: 4 + each card's width + 8 + the add button. Example: cards 84 and
            // 132 wide give 4 + 92 + 140 + 84 = 320.
            int contentWidth = 4;
            foreach (ModMatrixMath.Source source in modSources)
                contentWidth += SourceCardWidth(source) + 8;
            contentWidth += SourceCardMinWidth;
            railContentWidth = contentWidth;
            Vector2 trackSize = track.GetSize().AsXna;
            int trackHeight = trackSize.Y > 8f ? (int)trackSize.Y : CardHeight;
            // When the cards overflow the track a horizontal scrollbar appears, so 12 pixels are
            // kept back from the card height. Cards are never shorter than 40.
            railBuiltWithBar = contentWidth > trackSize.X;
            cardHeight = Math.Max(40, trackHeight - 8 - (railBuiltWithBar ? 12 : 0));
            // Cards are laid left to right, each starting 8 pixels after the previous card's right
            // edge.
            int cardX = 4;
            foreach (ModMatrixMath.Source source in modSources)
                cardX = SourceCard(source, cardX) + 8;
            AddSourceButton(cardX);
            // Places the routing pane, chevron and track for the current reveal value.
            ApplyRoutingReveal(routingReveal);
        }

        private int SourceCardWidth(ModMatrixMath.Source source)
        {
            // Must match the width SourceCard gives, or the content width and scrollbar check will
            // disagree with the cards. Example: 3 ports give max(84, 28 + 156) = 184.
            if (EditorKindOf(source).HasValue) return 280;
            return Math.Max(SourceCardMinWidth, SourceKnobSize + SourcePorts(source).Count * SourceKnobPitchX);
        }

        private int SourceCard(ModMatrixMath.Source source, int x)
        {
            // The count is taken at build time from cachedRows. The colour lambdas below see that
            // captured value, so a new count appears only after the rail is rebuilt.
            int assigned = AssignedRowCount(source.Key);
            UiElementKind? editorKind = EditorKindOf(source);
            // A card with an embedded editor shows that editor instead of port knobs.
            List<(PortDescriptor port, string slot)> ports = editorKind.HasValue
                ? new List<(PortDescriptor port, string slot)>() : SourcePorts(source);
            int width = editorKind.HasValue ? 280 : Math.Max(SourceCardMinWidth, SourceKnobSize + ports.Count * SourceKnobPitchX);
            int height = cardHeight;
            var card = new FilledRectangleElement(x, 2, width, height,
                new TVFillRoundedColor(
                    () => assigned > 0 ? new Color(30, 52, 44) : new Color(34, 36, 46), 6,
                    () => assigned > 0 ? ModAccent : new Color(80, 84, 102), 1), 0);
            track.AddChild(card, "chip-" + source.Key);
            sourceCards[source.Key] = card;
            TextElement caption = MakeText(source.Label, fontSmall, () => assigned > 0 ? ModAccent : TextColor, height);
            caption.WordWrap = false;
            caption.Rotation = -MathHelper.PiOver2;
            caption.ElementTrait<PositionTrait>().Set(new TVVector(5f, height - 8));
            card.AddChild(caption, "caption");
            if (assigned > 0)
            {
                TextElement badge = MakeText(assigned.ToString(CultureInfo.CurrentCulture), fontSmall, () => ModAccent, 20f);
                badge.ElementTrait<PositionTrait>().Set(new TVVector(4f, 3f));
                card.AddChild(badge, "badge");
            }
            // The transparent 20-pixel strip on the card's left is the drag handle. Pressing it
            // starts a drag with a ghost label, holding moves the ghost, and releasing drops the
            // source at the pointer.
            var grip = new FilledRectangleElement(0, 0, 20, height, new TVFillSolidColor(Color.Transparent), 0);
            card.AddChild(grip, "grip");
            grip.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(args =>
            {
                draggingSource = source;
                grip.CapturePointer();
                ShowDragGhost(source.Label, args.MouseState.X, args.MouseState.Y);
            }));
            grip.ElementTrait<OnMouseButtonHeldDown>().Set(new TVEvent<ClickEventArgs>(args =>
                MoveDragGhost(args.MouseState.X, args.MouseState.Y)));
            grip.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(args =>
            {
                DropSource(args.MouseState.X, args.MouseState.Y);
                HideDragGhost();
                draggingSource = null;
            }));
            TooltipElement.Attach(grip, "Drag \"" + source.Label + "\" onto a knob to modulate it");
            // The editor fills the card to the right of the grip, inset by 3 pixels top and
            // bottom.
            if (editorKind.HasValue && source.ComponentId is Guid editorId)
            {
                ModuleInstance component = device.Components.Find(c => c.Id == editorId);
                if (component != null)
                    surface?.BuildComponentEditor(card, device, component, editorKind.Value,
                        20, 3, width - 20 - 4, height - 6, "#7fe3ea");
            }
            // Centres the knob plus its 16-pixel label vertically, never above 4. Example: a card
            // 64 high gives (64 − 28 − 16) / 2 = 10.
            int knobY = Math.Max(4, (height - SourceKnobSize - 16) / 2);
            for (int i = 0; i < ports.Count; i++)
                SourceKnob(card, ports[i].slot, ports[i].port, 24 + i * SourceKnobPitchX, knobY);
            // Returns the card's right edge; the caller adds the 8-pixel gap.
            return x + width;
        }

        private List<(PortDescriptor port, string slot)> SourcePorts(ModMatrixMath.Source source)
        {
            var ports = new List<(PortDescriptor port, string slot)>();
            // Returns nothing for sources without a component, components without a descriptor, or
            // components without a preset slot, since the binding is addressed by slot.
            if (device == null || !(source.ComponentId is Guid componentId)) return ports;
            ModuleInstance component = device.Components.Find(c => c.Id == componentId);
            ModuleDescriptor descriptor = component == null ? null : ModuleRegistry.Find(component);
            if (component == null || descriptor == null) return ports;
            if (!PresetMath.ComponentSlots(device.Components).TryGetValue(component.Id, out string slot)) return ports;
            // Only basic ports not already wired in the device graph get a knob; a wired port is
            // driven by its wire.
            foreach (PortDescriptor port in descriptor.BasicPorts())
                if (!StackMath.PortIsWired(component.Id, port.Id, device.Wires))
                    ports.Add((port, slot));
            return ports;
        }

        private void SourceKnob(FilledRectangleElement card, string slot, PortDescriptor port, int x, int y)
        {
            if (device == null || channel == null) return;
            // A throwaway knob spec lets the normal surface binder find the parameter, so the knob
            // reads and writes exactly as a layout knob would.
            var spec = new UiElementSpec { Kind = UiElementKind.Knob, ComponentSlot = slot, ParamId = port.Id };
            ModuleUiSurface.ControlBinding binding = surface?.Binder?.Invoke(spec);
            if (binding == null) return;
            float min = binding.Desc.Min;
            // The knob works in 0–1. Example: a range of −1 to 1 with value 0.5 shows (0.5 + 1) /
            // 2 = 0.75. A zero or negative span is treated as 1 to avoid dividing by zero.
            float span = binding.Desc.Max - min;
            if (span <= 0f) span = 1f;
            var knob = new KnobElement
            {
                RingColor = ModAccent,
                FaceColor = new Color(24, 26, 34),
                Value = Math.Clamp((binding.Read() - min) / span, 0f, 1f),
            };
            knob.Set<PositionTrait>(new TVVector(x, y), "SourceKnob");
            knob.Set<SizeTrait>(new TVVector(SourceKnobSize, SourceKnobSize), "SourceKnob");
            card.AddChild(knob, "src-knob-" + slot + "-" + port.Id);
            TextElement label = MakeText(ShortLabel(port), fontSmall, new Color(126, 132, 150), SourceKnobPitchX);
            label.WordWrap = false;
            label.Set<PositionTrait>(new TVVector(x - 4, y + SourceKnobSize), "SourceKnob");
            label.Set<HorizontalAlignmentTrait>(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center }, "SourceKnob");
            card.AddChild(label, "src-cap-" + slot + "-" + port.Id);
            knob.OnValueChanged = v => binding.Write(min + v * span);
            // After the drag ends the value is committed and the rail rebuilt, so badges and the
            // tooltip show the new value.
            knob.OnDragCompleted = _ =>
            {
                binding.Commit?.Invoke();
                RebuildSurface();
            };
            knob.OnDoubleClick = _ => TypedValueEntry.Open(knob, binding.Component, binding.Desc, binding.Scale, binding.Read, value =>
            {
                binding.Write(value);
                binding.Commit?.Invoke();
                RebuildSurface();
            });
            // Tooltip text is fixed at build time, and the rebuild after each edit refreshes it.
            TooltipElement.Attach(knob, (port.Name ?? port.Id) + " — " + binding.Format(binding.Read()) + " (double-click to type)");
        }

        private static string ShortLabel(PortDescriptor port)
        {
            // Drops any text from the first '(' (when not at the start), then cuts anything over 8
            // characters to 7 plus an ellipsis. Examples: "Rate (Hz)" becomes "Rate", and
            // "Frequency" becomes "Frequen…".
            string label = port.Name ?? port.Id ?? "";
            int paren = label.IndexOf('(');
            if (paren > 0) label = label.Substring(0, paren).TrimEnd();
            return label.Length > 8 ? label.Substring(0, 7).TrimEnd() + "…" : label;
        }

        private UiElementKind? EditorKindOf(ModMatrixMath.Source source)
        {
            if (device == null || !(source.ComponentId is Guid id)) return null;
            ModuleInstance component = device.Components.Find(c => c.Id == id);
            // The descriptor is looked up with the song's own definitions, so user-defined modules
            // can supply an editor kind.
            UiElementKind? kind = component == null
                ? null
                : ModuleRegistry.Find(component, song?.ModuleDefinitions)?.EditorKind;
            // Only kinds the surface knows how to build count; any other kind falls back to a card
            // with knobs.
            if (kind is UiElementKind editorKind && ModuleUiSurface.CanBuildComponentEditor(editorKind))
                return editorKind;
            return null;
        }

        private void AddSourceButton(int x)
        {
            int height = cardHeight;
            // The add button has the minimum card width and sits after the last card.
            var add = new FilledRectangleElement(x, 2, SourceCardMinWidth, height,
                new TVFillRoundedColor(Color.Transparent, 6, new Color(70, 76, 92), 1), 0);
            track.AddChild(add, "add-source");
            TextElement caption = MakeText("+ Add", fontSmall, new Color(140, 148, 168), SourceCardMinWidth);
            caption.ElementTrait<PositionTrait>().Set(new TVVector(0f, (height - 14) / 2));
            caption.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
            add.AddChild(caption, "caption");
            add.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => add.CapturePointer()));
            add.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => OfferModSource()));
            TooltipElement.Attach(add, "Add a modulation source to this device");
        }

        private void ClosePopups()
        {
            // Only one popup from this view is open at a time; ShowPopup closes the previous one.
            openPopup?.Kill();
            openPopup = null;
        }

        private void ShowPopup(FruitPopupMenu popup, string name)
        {
            ClosePopups();
            MouseState mouse = StaticResources.InputManager.CurrentMouseState;
            // Opens at the pointer, at a depth high enough to sit above the panel contents.
            popup.Set<PositionTrait>(new TVVector(mouse.X, mouse.Y), "ShowPopup");
            popup.Depth = 500000;
            window.AddChild(popup, name);
            openPopup = popup;
        }

        private void OpenLfoShapeMenu(ModuleInstance lfo)
        {
            var items = new List<MenuItemModel>();
            // Each library shape loads its points into the LFO as one undoable edit.
            foreach (LfoShapeLibrary.Entry entry in LfoShapeLibrary.All())
            {
                string name = entry.Name;
                items.Add(new MenuItemModel
                {
                    Text = name,
                    Action = _ => ApplyShape(lfo, LfoShapeLibrary.Points(name), "load shape \"" + name + "\""),
                });
            }
            // The save item gets a dash separator only when library shapes are listed above it.
            items.Add(new MenuItemModel
            {
                Text = items.Count == 0 ? "Save this shape..." : "—  Save this shape...",
                Action = _ => OpenShapeSaveDialog(lfo),
            });
            // Clearing is offered only when the LFO holds a drawn shape of at least two points.
            if (LfoShape.Read(lfo).Count >= 2)
                items.Add(new MenuItemModel
                {
                    Text = "Clear (use built-in waveform)",
                    Action = _ => ApplyShape(lfo, new List<LfoShape.Point>(), "clear LFO shape"),
                });
            ShowPopup(new FruitPopupMenu(items, 210, null), "lfo-shape-menu");
        }

        private void ApplyShape(ModuleInstance lfo, List<LfoShape.Point> points, string what)
        {
            if (device == null || channel == null) return;
            // Parameters are copied before LfoShape.Write changes them in place, so the edit
            // records both the old and new values.
            var before = new Dictionary<string, float>(lfo.Params);
            // Fewer than two points writes null, which clears the drawn shape.
            LfoShape.Write(lfo, points.Count >= 2 ? points : null);
            history?.Do(new SetComponentParamsEdit(channel.Id, device.Id, lfo.Id, before,
                new Dictionary<string, float>(lfo.Params), what));
            history?.BreakCoalescing();
            RebuildSurface();
        }

        private void OpenShapeSaveDialog(ModuleInstance lfo)
        {
            // Points are captured when the dialog opens, so later edits to the curve are not
            // saved.
            List<LfoShape.Point> points = LfoShape.Read(lfo);
            if (points.Count < 2)
            {
                Toasts.Show("Draw a shape first — click the curve to start", ToastKind.Info);
                return;
            }
            var body = new FilledRectangleElement(0, 0, 360, 52, new TVFillSolidColor(Color.Transparent), 0);
            body.AddChild(OwnedDialog.Label("Name", 0f, 0f, 360f), "label");
            TextFieldElement field = OwnedDialog.Field(
                string.IsNullOrWhiteSpace(lfo.Name) ? "My shape" : lfo.Name + " shape", 0f, 22f, 360f);
            body.AddChild(field, "name");

            void Save(string typed)
            {
                // Text from OnSubmit is trimmed; when it is blank the field's current text is used
                // instead. A name that is still blank does nothing and keeps the dialog open.
                string name = string.IsNullOrWhiteSpace(typed) ? field.Text : typed.Trim();
                if (string.IsNullOrWhiteSpace(name)) return;
                LfoShapeLibrary.Save(name, points);
                StatusBar.ShowTransient("Saved shape \"" + name + "\"");
                shapeDialog.Close();
            }

            field.OnSubmit = Save;
            shapeDialog.Show(window, "lfo-shape-save", "Save shape as", body, null, new[]
            {
                OwnedDialog.FooterButton("Save", true, () => Save(field.Text)),
                OwnedDialog.FooterButton("Cancel", false, shapeDialog.Close),
            });
            OwnedDialog.Focus(field);
        }

        private void OfferModSource()
        {
            var items = new List<MenuItemModel>();
            // Lists only the sources AddableSources offers for this device. Adding one is a
            // Restructure, so it becomes one undoable step.
            foreach (var (label, type) in ModMatrixMath.AddableSources(device))
            {
                items.Add(new MenuItemModel
                {
                    Text = label,
                    Action = _ =>
                    {
                        if (!Restructure("add " + label, draft => ModMatrixMath.AddSource(draft, type) != null))
                            Toasts.Show("Could not add " + label, ToastKind.Problem);
                    },
                });
            }
            ShowPopup(new FruitPopupMenu(items, 190, null), "mod-source-menu");
        }

        private void ShowDragGhost(string label, float x, float y)
        {
            HideDragGhost();
            // The ghost sits 12 pixels right of and 10 above the pointer, at a high depth, so it
            // floats over everything while dragging.
            dragGhost = new FilledRectangleElement((int)x + 12, (int)y - 10, 150, 26,
                new TVFillRoundedColor(() => new Color(24, 60, 48), 0, () => ModAccent, 1), 0);
            dragGhost.Depth = 60900;
            TextElement caption = MakeText(label, fontSmall, () => ModAccent, 150f);
            caption.ElementTrait<PositionTrait>().Set(new TVVector(8f, 4f));
            dragGhost.AddChild(caption, "caption");
            window.AddChild(dragGhost, "mod-drag-ghost");
        }

        private void MoveDragGhost(float x, float y)
        {
            dragGhost?.ElementTrait<PositionTrait>().Set(new TVVector(x + 12f, y - 10f));
        }

        private void HideDragGhost()
        {
            dragGhost?.Kill();
            dragGhost = null;
        }

        private void DropSource(float x, float y)
        {
            // A drop with no source held, or after the surface or device is gone, is ignored.
            if (draggingSource == null || surface == null || device == null || channel == null) return;
            ModuleUiSurface.BoundControl hit = null;
            // The first bound control whose screen rectangle contains the drop point wins.
            foreach (ModuleUiSurface.BoundControl bound in surface.BoundControls())
            {
                if (bound.ScreenBounds.Contains((int)x, (int)y))
                {
                    hit = bound;
                    break;
                }
            }
            // A control with no owner belongs to this device itself, and no path is needed for it.
            ChainDevice owner = hit?.Owner ?? device;
            ModuleInstance control = hit != null ? ModuleUiMath.ResolveComponent(owner, hit.Spec.ComponentSlot) : null;
            if (control == null)
            {
                StatusBar.ShowTransient("Drop a mod source ON a knob to assign it");
                return;
            }
            // Nested controls need the chain of devices down to their owner. If that chain cannot
            // be found the drop is refused.
            List<ChainDevice> path = owner == device ? null : ChainMath.PathTo(device, owner.Id);
            if (owner != device && path == null)
            {
                StatusBar.ShowTransient("Can't find " + ControlName(control) + " inside this device");
                return;
            }
            // Dropping a source onto a control it already drives adds nothing. It makes that
            // routing the one the ring edits and revives it to a depth of 0.35 if it had been set
            // to zero.
            ModMatrixMath.Slot existing = FindRow(owner, path, draggingSource.Key, control.Id);
            if (existing != null)
            {
                activeRowBySource[control.Id] = draggingSource.Key;
                if (Math.Abs(existing.Depth) < 0.0001f)
                {
                    history?.Do(new SetModuleParamEdit(channel.Id, existing.Amount.Id, "depth",
                        existing.Depth, 0.35f, existing.Owner?.Id ?? device.Id));
                    history?.BreakCoalescing();
                }
                StatusBar.ShowTransient(draggingSource.Label + " -> " + ControlName(control) + " (drag the ring to set depth)");
                // Only depths and the rail are refreshed, because no new element appears on the
                // surface.
                WithRowCache(surface.SyncModDepths);
                RebuildPaletteOnly();
                return;
            }
            IEdit edit;
            if (path == null)
            {
                // Attach works on copies of the component and wire lists, so the device itself
                // changes only when the edit is applied through history.
                var components = new List<ModuleInstance>(device.Components);
                var wires = new List<Wire>(device.Wires);
                int firstNewWire = wires.Count;
                ModuleInstance amount = ModMatrixMath.Attach(components, wires, draggingSource, control,
                    song?.ModuleDefinitions, 0.35f);
                if (amount == null)
                {
                    StatusBar.ShowTransient("\"" + ControlName(control) + "\" drives nothing, so it cannot be modulated");
                    return;
                }
                // New wires are the ones appended past the old count. Example: 5 wires before and
                // 7 after gives GetRange(5, 2).
                List<Wire> newWires = wires.GetRange(firstNewWire, wires.Count - firstNewWire);
                edit = new AddComponentEdit(channel.Id, amount, newWires, device.Id);
            }
            else
            {
                // Each level on the path is snapshotted twice: "before" stays untouched and
                // "after" receives the nested attachment. The edit swaps one set for the other.
                var before = new List<DeviceGraphLevel>();
                var after = new List<DeviceGraphLevel>();
                foreach (ChainDevice level in path)
                {
                    before.Add(DeviceGraphLevel.Snapshot(level));
                    after.Add(DeviceGraphLevel.Snapshot(level));
                }
                if (ModMatrixMath.AttachNested(after, draggingSource, control, song?.ModuleDefinitions, 0.35f) == null)
                {
                    StatusBar.ShowTransient("\"" + ControlName(control) + "\" drives nothing, so it cannot be modulated");
                    return;
                }
                edit = new ReplaceNestedGraphEdit(channel.Id, before, after, "modulate " + ControlName(control));
            }
            // The new routing becomes the active one for this control before the edit runs, so the
            // refreshed ring shows it.
            activeRowBySource[control.Id] = draggingSource.Key;
            history?.Do(edit);
            history?.BreakCoalescing();
            StatusBar.ShowTransient("Modulating " + ControlName(control) + " with " + draggingSource.Label);
            WithRowCache(surface.SyncModDepths);
            RebuildPaletteOnly();
        }

        private float? DepthFor(UiElementSpec spec, ChainDevice owner)
        {
            ModMatrixMath.Slot row = RowFor(spec, owner);
            // Routings at or below 0.0001 in magnitude count as none, so the control shows no
            // depth ring.
            if (row == null || !(Math.Abs(row.Depth) > 0.0001f)) return null;
            return row.Depth;
        }

        private ModMatrixMath.Slot RowFor(UiElementSpec spec, ChainDevice owner)
        {
            if (device == null) return null;
            ChainDevice target = owner ?? device;
            ModuleInstance control = ModuleUiMath.ResolveComponent(target, spec.ComponentSlot);
            if (control == null) return null;
            List<ModMatrixMath.Slot> rows = RowsFor(target, control.Id);
            if (rows.Count == 0) return null;
            // Prefers the routing from the source last dropped on this control, if it still
            // exists.
            if (activeRowBySource.TryGetValue(control.Id, out string sourceKey))
            {
                foreach (ModMatrixMath.Slot row in rows)
                    if (row.SourceKey == sourceKey) return row;
            }
            // Otherwise it takes the routing with the largest magnitude. Example: depths 0.2 and
            // −0.5 pick −0.5.
            ModMatrixMath.Slot strongest = null;
            foreach (ModMatrixMath.Slot row in rows)
                if (strongest == null || Math.Abs(row.Depth) > Math.Abs(strongest.Depth))
                    strongest = row;
            return strongest;
        }

        private void WriteDepth(UiElementSpec spec, ChainDevice owner, float depth, bool commit)
        {
            ModMatrixMath.Slot row = RowFor(spec, owner);
            if (row == null || channel == null || device == null) return;
            // Called repeatedly while the ring is dragged with commit false, so the edits
            // coalesce. The final call passes commit true, which ends the undo step, reports the
            // depth and refreshes the rail.
            history?.Do(new SetModuleParamEdit(channel.Id, row.Amount.Id, "depth", row.Depth, depth,
                row.Owner?.Id ?? device.Id));
            if (commit)
            {
                history?.BreakCoalescing();
                // The format gives a signed two-decimal depth, such as "+0.35" or "-0.50".
                StatusBar.ShowTransient(row.SourceLabel + " -> " + ControlName(row.Destination) + "  depth "
                    + depth.ToString("+0.00;-0.00;0.00", CultureInfo.CurrentCulture));
                RebuildPaletteOnly();
            }
        }

        private int AssignedRowCount(string sourceKey)
        {
            if (device == null) return 0;
            int count = 0;
            // Counts only this source's routings with a non-zero depth in the cached rows.
            foreach (ModMatrixMath.Slot row in cachedRows)
                if (row.SourceKey == sourceKey && Math.Abs(row.Depth) > 0.0001f)
                    count++;
            return count;
        }

        private List<ModMatrixMath.Slot> AllRows()
        {
            var rows = new List<ModMatrixMath.Slot>();
            if (device == null) return rows;
            // Rows of the device itself come first, followed by those of each nested path.
            rows.AddRange(ModMatrixMath.Slots(device.Components, device.Wires));
            foreach (List<ChainDevice> path in ChainMath.DescendantPaths(device))
                rows.AddRange(ModMatrixMath.NestedSlots(path));
            return rows;
        }

        private List<ModMatrixMath.Slot> RowsFor(ChainDevice target, Guid controlId)
        {
            var rows = new List<ModMatrixMath.Slot>();
            foreach (ModMatrixMath.Slot row in TargetRows(target))
                if (row.Destination != null && row.Destination.Id == controlId)
                    rows.Add(row);
            return rows;
        }

        private List<ModMatrixMath.Slot> TargetRows(ChainDevice target)
        {
            // Outside WithRowCache the cache is null, so every call reads fresh rows.
            if (rowCache != null && rowCache.TryGetValue(target, out List<ModMatrixMath.Slot> cached))
                return cached;
            List<ModMatrixMath.Slot> rows = ReadTargetRows(target);
            rowCache?.Add(target, rows);
            return rows;
        }

        private void WithRowCache(Action action)
        {
            // Nested calls reuse the outer cache. Only the outermost call creates it, and it
            // clears it in finally, even on an exception, so no stale routings survive the action.
            if (rowCache != null)
            {
                action();
                return;
            }
            // Devices are compared by reference, not by any equality they may define.
            rowCache = new Dictionary<ChainDevice, List<ModMatrixMath.Slot>>(ReferenceEqualityComparer.Instance);
            try
            {
                action();
            }
            finally
            {
                rowCache = null;
            }
        }

        private List<ModMatrixMath.Slot> ReadTargetRows(ChainDevice target)
        {
            if (device == null) return new List<ModMatrixMath.Slot>();
            // Nested targets combine the rows found along the path with the target's own routings,
            // tagged with the target as owner so edits reach the right level.
            if (target == device) return ModMatrixMath.Slots(device.Components, device.Wires);
            var rows = new List<ModMatrixMath.Slot>();
            List<ChainDevice> path = ChainMath.PathTo(device, target.Id);
            if (path != null)
                rows.AddRange(ModMatrixMath.NestedSlots(path));
            foreach (ModMatrixMath.Slot row in ModMatrixMath.Slots(target.Components, target.Wires))
                rows.Add(new ModMatrixMath.Slot
                {
                    Amount = row.Amount,
                    SourceKey = row.SourceKey,
                    SourceLabel = row.SourceLabel,
                    Destination = row.Destination,
                    Owner = target,
                });
            return rows;
        }

        private ModMatrixMath.Slot FindRow(ChainDevice owner, List<ChainDevice> path, string sourceKey, Guid controlId)
        {
            if (device == null) return null;
            // Top-level controls are searched in the device's own graph. Nested ones are searched
            // through the path's nested slots by source key and destination id.
            if (path == null)
                return ModMatrixMath.Find(device.Components, device.Wires, sourceKey, controlId);
            foreach (ModMatrixMath.Slot row in ModMatrixMath.NestedSlots(path))
                if (row.SourceKey == sourceKey && row.Destination != null && row.Destination.Id == controlId)
                    return row;
            return null;
        }

        private void RebuildPaletteOnly()
        {
            if (stage == null) return;
            // A rail embedded in the layout lives inside the surface, so it needs a full surface
            // rebuild.
            if (railIsEmbedded)
            {
                RebuildSurface();
                return;
            }
            BuildPalette(ModRailOpen, stage.GetSize().AsXna);
        }

        private static string ControlName(ModuleInstance control) =>
            control != null && !string.IsNullOrWhiteSpace(control.Name) ? control.Name : "control";

        private bool ShowsEmptyState => layout == null || layout.Elements.Count == 0;

        private void OnPackageSeedsChanged(string owner)
        {
            // Only a flag is set; Update calls AdoptArrivedPanel on its next frame.
            packageSeedsChanged = true;
        }

        private void AdoptArrivedPanel()
        {
            // A panel that already has a layout is never replaced this way.
            if (closed || device == null || !ShowsEmptyState) return;
            ModuleUiLayout arrived = ModuleUiLibrary.ShownLayoutFor(device);
            if (arrived == null || arrived.Elements.Count == 0) return;
            layout = arrived;
            // Switches the window title to the new layout's name, when it has one, and refits the
            // window to its design size.
            if (modal != null && !string.IsNullOrWhiteSpace(layout.Name))
                modal.Title = layout.Name + " - " + ChannelTitle();
            fitted = false;
            RebuildSurface();
        }

        private async void LookUpStoreOffer()
        {
            if (storeLookupStarted || device == null) return;
            // Set before any other check, so a device without a module id never retries the
            // lookup.
            storeLookupStarted = true;
            // The module id comes from the module reference, or otherwise from the source
            // definition id.
            Guid moduleId = device.Ref != null ? device.Ref.ModuleId : device.SourceDefinitionId ?? Guid.Empty;
            if (moduleId == Guid.Empty) return;
            try
            {
                IReadOnlyList<ModuleProductInfo> catalogue =
                    await ModuleStoreClient.CatalogueAsync(false, default).ConfigureAwait(true);
                ModuleProductInfo offer = ModuleProductInfo.ForModule(catalogue, moduleId);
                // No offer is kept when the module has no listing, the view has closed meanwhile,
                // or the module is already installed.
                if (offer == null || closed || InstalledModules.Current.IsInstalled(offer.Flc)) return;
                storeOffer = offer;
                storeOfferArrived = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[module-ui] store lookup for an empty panel failed: " + ex.Message);
            }
        }

        private void BuildEmptyState(Vector2 size)
        {
            // Starts the lookup on the first empty build; later calls return at once. This build
            // uses whatever offer has already arrived.
            LookUpStoreOffer();
            ModuleProductInfo offer = storeOffer;
            // A 520×180 card centred on the stage.
            var card = new FilledRectangleElement((int)(size.X / 2f) - 260, (int)(size.Y / 2f) - 90, 520, 180,
                new TVFillRoundedColor(new Color(26, 26, 34), 0, new Color(72, 72, 92), 1), 0);
            stage.AddChild(card, "empty-state");
            string name = offer != null && !string.IsNullOrWhiteSpace(offer.Name) ? offer.Name : DeviceTitle();
            TextElement title = MakeText(offer != null ? name + "'s panel is not installed" : "No custom UI yet",
                fontMain, EmptyStateText, 520f);
            title.ElementTrait<PositionTrait>().Set(new TVVector(0f, 26f));
            title.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
            card.AddChild(title, "title");
            var body = new TextElement { WordWrap = true };
            body.ElementTrait<TextTrait>().Set(new TVText(offer != null
                ? "This channel plays " + name + " from the song itself, but its panel comes with " + name
                    + "'s store package" + (offer.Price <= 0m ? ", which is free" : "")
                    + ". Get it from the store to see the panel here, or build your own in the UI editor."
                : "\"" + DeviceTitle() + "\" has no author-designed panel. Build one in the UI editor: drag this device's exposed inputs onto a freeform canvas, position and skin them, then save. Every device of this type will show it."));
            body.ElementTrait<FontTrait>().Set(fontSmall);
            body.ElementTrait<ForegroundColorTrait>().Set(new TVColor(EmptyStateDimText));
            body.ElementTrait<PositionTrait>().Set(new TVVector(28f, 62f));
            body.ElementTrait<SizeTrait>().Set(new TVVector(464f, 60f));
            card.AddChild(body, "body");
            // With a store offer the card shows two buttons, store and editor; without one it
            // shows only the editor button, centred at x = 180.
            if (offer != null)
            {
                AddEmptyStateButton(card, "store", offer.Price <= 0m ? "Get " + name + " (free)" : "View in store", 92, true,
                    () => ModuleAboutModal.ShowFor(window, offer));
                AddEmptyStateButton(card, "open", "Open UI editor", 268, false,
                    () => game.OpenModuleUiEditor(ChannelId, DeviceId));
                return;
            }
            AddEmptyStateButton(card, "open", "Open UI editor", 180, true,
                () => game.OpenModuleUiEditor(ChannelId, DeviceId));
        }

        private void AddEmptyStateButton(Element parent, string key, string label, int x, bool primary, Action onPress)
        {
            // Buttons are 160×30, placed at y = 132 inside the card. The primary one is drawn with
            // a blue border.
            var button = new FilledRectangleElement(x, 132, 160, 30,
                primary
                    ? new TVFillRoundedColor(new Color(48, 60, 90), 0, new Color(110, 168, 255), 1)
                    : new TVFillRoundedColor(new Color(34, 34, 44), 0, new Color(72, 72, 92), 1), 0);
            TextElement caption = MakeText(label, fontSmall, EmptyStateText, 160f);
            caption.ElementTrait<PositionTrait>().Set(new TVVector(0f, 5f));
            caption.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
            button.AddChild(caption, "label");
            button.ElementTrait<OnMousePress>().Set(new TVEvent<ClickEventArgs>(_ => button.CapturePointer()));
            button.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => onPress()));
            parent.AddChild(button, key);
        }

        private void OpenPresetPopup(Vector2 screenPos)
        {
            // Any previous preset popup is dismissed before the browser opens.
            ClosePresetPopup();
            PresetBrowserModal.Open(window, SongRepository.Song, channel, device, history, this);
        }

        private void ClosePresetPopup()
        {
            presetPopup?.Kill();
            presetPopup = null;
            PresetBrowserModal.Close();
        }

        public void Update(GameTime gameTime)
        {
            // The stage is null when the constructor closed early. Nothing runs after close.
            if (closed || stage == null) return;
            // Closing is done here rather than inside the window callback. When this view is the
            // game's open panel the game closes it, which also clears its record of the panel.
            if (closeRequested)
            {
                closeRequested = false;
                if (game.OpenModulePanel == this)
                    game.CloseModuleUi();
                else
                    Close();
                return;
            }
            if (storeOfferArrived)
            {
                storeOfferArrived = false;
                // The arrived offer only matters while the empty state is shown.
                if (ShowsEmptyState) RebuildSurface();
            }
            if (packageSeedsChanged)
            {
                packageSeedsChanged = false;
                AdoptArrivedPanel();
            }
            // Fitting waits for the first frame and reruns after a layout change.
            if (!fitted) FitWindowToLayout();
            AnimateRoutingReveal();
            if (railRefreshPending)
            {
                railRefreshPending = false;
                RebuildPaletteOnly();
            }
            // History refreshes run before Layout and the resize check, so a rebuild caused by
            // both happens once per frame at most.
            FlushHistoryRefresh();
            Layout();
            Vector2 stageSize = stage.GetSize().AsXna;
            // A changed stage size rebuilds the surface. The first time this fires is the initial
            // build, because lastStageSize starts at zero.
            if (stageSize != lastStageSize && stageSize.X > 4f && stageSize.Y > 4f)
            {
                lastStageSize = stageSize;
                RebuildSurface();
            }
            surface?.UpdateLive(ChannelId);
            // Note audition from held keys runs only for instrument devices.
            if (channel != null && song != null && device != null && device.Kind == ChainDeviceKind.Instrument)
                NoteAudition.Update(heldAuditionKeys, channel, song);
        }

        private void Layout()
        {
            if (modal != null)
            {
                Vector2 windowSize = modal.GetSize().AsXna;
                // The panel fills the window below its chrome, never smaller than 200 in either
                // direction.
                panel.ElementTrait<SizeTrait>().Set(new TVVector(
                    Math.Max(MinPanel, windowSize.X), Math.Max(MinPanel, windowSize.Y - modal.ContentTop)));
            }
            Vector2 panelSize = panel.GetSize().AsXna;
            chrome?.Layout(panelSize.X);
            // The stage takes the panel's size less the header, at least 10 on each side.
            stage.ElementTrait<SizeTrait>().Set(new TVVector(
                Math.Max(10f, panelSize.X), Math.Max(10f, panelSize.Y - HeaderHeight)));
        }

        private void OnHistoryChanged(EditHistoryChangeKind kind, IEdit edit)
        {
            // An edit that does more than set values may have removed devices. The game closes
            // their windows, and this view may be among them, so the method stops if it is now
            // closed.
            if (!SetsValuesOnly(edit))
            {
                game.CloseWindowsOfRemovedDevices();
                if (closed) return;
            }
            // Work is only flagged here; FlushHistoryRefresh acts on it during Update.
            historyRefreshPending = true;
            if (ChangesGraph(edit)) graphRefreshPending = true;
            if (!SetsValuesOnly(edit)) structureRefreshPending = true;
        }

        private static bool SetsValuesOnly(IEdit edit)
        {
            // Composite edits count only when every part sets values; an empty composite counts as
            // values-only, since All is true for an empty list.
            if (edit is SetModuleParamEdit || edit is SetComponentParamsEdit) return true;
            return edit is CompositeEdit composite && composite.Edits.All(SetsValuesOnly);
        }

        private bool ChangesGraph(IEdit edit)
        {
            // True when this device's graph was replaced, directly or inside any part of a
            // composite.
            if (edit is ReplaceDeviceGraphEdit replace && replace.DeviceId == device?.Id) return true;
            return edit is CompositeEdit composite && composite.Edits.Any(ChangesGraph);
        }

        private void FlushHistoryRefresh()
        {
            // Waits while a routing slider is dragged. The flag stays set, so the refresh runs
            // after the drag.
            if (!historyRefreshPending || routingDepthDragging) return;
            historyRefreshPending = false;
            // A structural edit counts as a rail change. A values-only edit counts too when the
            // routing signature moved, for example a depth set to or from zero.
            bool railChanged = structureRefreshPending || ModRailState.Signature(device, AllRows()) != railSignature;
            // A graph change, or a rail change when the rail is part of the surface, needs a full
            // rebuild. Otherwise values and depths are synced in place and only a floating rail is
            // rebuilt.
            bool rebuild = graphRefreshPending || (railIsEmbedded && railChanged);
            graphRefreshPending = false;
            structureRefreshPending = false;
            if (rebuild)
            {
                RebuildSurface();
                return;
            }
            surface?.SyncValues();
            if (surface != null) WithRowCache(surface.SyncModDepths);
            if (railChanged) RebuildPaletteOnly();
        }

        private void TogglePlay()
        {
            // The game may handle playback itself. Otherwise this stops if playing, or plays from
            // the bar of the channel's first clip that has a pattern, or from bar 0 when there is
            // none.
            if (game?.ToggleSongPlayback() ?? false) return;
            if (SongAudioBridge.IsPlaying)
            {
                SongAudioBridge.RequestStop();
                return;
            }
            int bar = 0;
            foreach (LoopClip clip in channel.Clips)
            {
                if (clip.PatternId.HasValue)
                {
                    bar = clip.Bar;
                    break;
                }
            }
            SongAudioBridge.RequestPlay(bar, false);
        }

        public void RefreshValues()
        {
            // Skipped while a history refresh is pending, because that refresh syncs values
            // anyway.
            if (!historyRefreshPending) surface?.SyncValues();
        }

        private string SlotName(int slot)
        {
            List<WaveBankEntry> entries = song?.WaveBank?.Entries;
            // Out-of-range or missing slots read "(empty)", and nameless entries read "(unnamed)".
            if (entries == null || slot < 0 || slot >= entries.Count) return "(empty)";
            return !string.IsNullOrWhiteSpace(entries[slot].Name) ? entries[slot].Name : "(unnamed)";
        }

        private (float, float)? SlotSpan(UiElementSpec spec)
        {
            ModuleInstance component = ModuleUiMath.ResolveComponent(device, spec.ComponentSlot);
            if (component == null) return null;
            // The parameter range that maps to wave-bank slots, worked out from the component's
            // place in the device graph.
            return SampleSlotMath.SlotSpan(component, device.Components, device.Wires);
        }

        private string PackItemLabel(UiElementSpec spec)
        {
            if (song == null || device == null) return null;
            // Returns null when the control's component is missing or has no content item. It
            // returns "(not in this song)" when the item is not among the song's content entries.
            if (!(ModuleUiMath.ResolveComponent(device, spec.ComponentSlot)?.ContentItemId is Guid itemId)) return null;
            foreach (ContentRef entry in song.Content)
                if (entry.ItemId == itemId) return entry.Name;
            return "(not in this song)";
        }

        private void PickPack(UiElementSpec spec)
        {
            if (song == null || device == null || channel == null) return;
            ModuleInstance component = ModuleUiMath.ResolveComponent(device, spec.ComponentSlot);
            // Only "content.item" components pick content packs.
            if (component == null || !string.Equals(component.ModuleTypeId, "content.item", StringComparison.Ordinal)) return;
            var formats = new List<string>();
            // Collects the formats accepted by every content input this component is wired into.
            // Each format is normalised and listed once, so two ports accepting the same format
            // add it only once, and empty results are skipped.
            foreach (Wire wire in device.Wires)
            {
                if (wire.FromModuleId != component.Id) continue;
                ModuleInstance target = device.Components.Find(c => c.Id == wire.ToModuleId);
                ModuleDescriptor descriptor = target == null ? null : ModuleRegistry.Find(target, song.ModuleDefinitions);
                if (descriptor == null) continue;
                foreach (PortDescriptor port in descriptor.Ports)
                {
                    if (port.Direction != PortDirection.Input || port.Kind != PortKind.Content
                        || !string.Equals(port.Id, wire.ToPortId, StringComparison.Ordinal)) continue;
                    foreach (string format in port.Formats)
                    {
                        string normalised = ContentFormats.Normalise(format);
                        if (normalised.Length > 0 && !formats.Contains(normalised))
                            formats.Add(normalised);
                    }
                }
            }
            Guid moduleId = component.Id;
            string title = ModuleRegistry.ControlLabel(component, device.Components, device.Wires, song.ModuleDefinitions);
            game.OpenContentPicker(new ContentSelection
            {
                Title = title,
                Formats = formats,
                Owner = modal,
                Read = () => component.ContentPackId is Guid packId && component.ContentItemId is Guid itemId
                    ? ((Guid, Guid)?)(packId, itemId)
                    : null,
                Write = (pack, item) =>
                {
                    // The song's content reference is added before the component points at the
                    // item. The two edits end as one coalescing break.
                    history?.Do(new AddContentRefEdit(InstalledContentPacks.RefFor(pack, item)));
                    history?.Do(new SetComponentContentEdit(channel.Id, device.Id, moduleId, pack.Manifest.Id, item.Id));
                    history?.BreakCoalescing();
                    RefreshValues();
                },
                Clear = () =>
                {
                    history?.Do(new SetComponentContentEdit(channel.Id, device.Id, moduleId, null, null));
                    history?.BreakCoalescing();
                    RefreshValues();
                },
                Close = () => game.CloseContentPicker(),
            });
        }

        private void PickSample(UiElementSpec spec)
        {
            if (song == null || device == null || channel == null) return;
            // Controls without a parameter that resolve to an attached sample (even an empty one)
            // copy a sample into the sound instead of choosing a bank slot.
            if (string.IsNullOrEmpty(spec.ParamId) && AttachedSampleName(spec) != null)
            {
                PickAttachedSample(spec);
                return;
            }
            (float, float)? span = SlotSpan(spec);
            if (!span.HasValue) return;
            float slotMin = span.Value.Item1;
            float slotMax = span.Value.Item2;
            // A fresh binder reads and writes the slot parameter. Read and Write convert between
            // parameter value and slot index through the span.
            ModuleUiSurface.ControlBinding binding = ModuleUiBinding.Binder(song, channel, device, history)(spec);
            if (binding == null) return;
            ModuleInstance component = ModuleUiMath.ResolveComponent(device, spec.ComponentSlot);
            string label = component != null
                ? ModuleRegistry.ControlLabel(component, device.Components, device.Wires, song.ModuleDefinitions)
                : "sample";
            game.OpenSamplePicker(new WaveSlotSelection
            {
                Owner = modal,
                Title = label + "  (" + song.WaveBank.Entries.Count.ToString() + " wave"
                    + (song.WaveBank.Entries.Count == 1 ? "" : "s") + ")",
                Hint = "Click a wave to use it for \"" + label + "\" · drop or load an audio file to add one · [R] arms replace",
                Read = () => SampleSlotMath.SlotForValue(binding.Read(), binding.Desc.Min, binding.Desc.Max, slotMin, slotMax),
                Write = slot =>
                {
                    binding.Write(SampleSlotMath.ValueForSlot(slot, binding.Desc.Min, binding.Desc.Max, slotMin, slotMax));
                    binding.Commit?.Invoke();
                },
                Close = () => game.CloseSamplePicker(),
            });
        }

        private string AttachedSampleName(UiElementSpec spec)
        {
            if (device == null) return null;
            ModuleInstance component = ModuleUiMath.ResolveComponent(device, spec.ComponentSlot);
            if (component != null)
            {
                // Null means the control is not an attached-sample control. An empty string means
                // it could hold one but has none. Otherwise the value is the attached file's name
                // without extension.
                if (component.ModuleTypeId != "script.lua") return null;
                return component.LuaFile != null ? Path.GetFileNameWithoutExtension(component.LuaFile.Name) : "";
            }
            // A missing component still counts as attachable when it is the sample-player slot of
            // this module, which AttachSample then creates.
            return GetsSamplePlayer(spec) ? "" : null;
        }

        private bool GetsSamplePlayer(UiElementSpec spec)
        {
            return device != null
                && PresetMath.ResolveTargetTypeId(device) == "user." + BifrostModule.DefinitionId.ToString("N")
                && spec.ComponentSlot == BifrostModule.SamplePlayerSlot;
        }

        private void PickAttachedSample(UiElementSpec spec)
        {
            if (song == null) return;
            game.OpenSamplePicker(new WaveSlotSelection
            {
                Owner = modal,
                Title = "Sample — copied into this sound",
                Hint = "Click a wave to copy it into this sound · drop or load an audio file to add one · [R] arms replace",
                RowTooltip = (entry, chosen) => chosen
                    ? "This sound plays a copy of \"" + entry + "\""
                    : "Copy \"" + entry + "\" into this sound. It keeps its own copy, so it plays in any song and in a saved preset.",
                Read = () =>
                {
                    string current = AttachedSampleName(spec) ?? "";
                    // The current sample is matched to a bank entry by file name without
                    // extension, compared ordinally. No match shows no selection.
                    int index = current.Length == 0 ? -1 : song.WaveBank.Entries.FindIndex(e =>
                        string.Equals(Path.GetFileNameWithoutExtension(e.Name), current, StringComparison.Ordinal));
                    return index >= 0 ? index : null;
                },
                Write = slot => AttachFromBank(spec, slot),
                Clear = () => AttachSample(spec, null, "clear sample"),
                Close = () => game.CloseSamplePicker(),
            });
        }

        private void AttachFromBank(UiElementSpec spec, int slot)
        {
            if (song == null || slot < 0 || slot >= song.WaveBank.Entries.Count) return;
            string name = song.WaveBank.Entries[slot].Name;
            IWaveBankSampleSource bank = SongRepository.Renderer?.GraphServices.WaveBank;
            // The sample must already be decoded in the renderer's wave bank. An empty or missing
            // sample is reported as still loading.
            if (bank == null || !bank.TryGetSample(slot, out short[] left, out short[] right, out int rate) || left.Length == 0)
            {
                Toasts.Show("\"" + name + "\" has not finished loading. Try again in a moment.", ToastKind.Problem);
                return;
            }
            LuaComponentFile file = BifrostModule.SampleFile(name, left, right, rate, out bool truncated, out double seconds);
            // A copy longer than the Sample Player holds is cut short, and the user is told how
            // many seconds were kept.
            if (AttachSample(spec, file, "load sample \"" + name + "\"") && truncated)
                Toasts.Show("\"" + name + "\" is longer than the Sample Player holds, so its first "
                    + seconds.ToString("0.#", CultureInfo.CurrentCulture) + " seconds were copied in.", ToastKind.Problem);
        }

        private bool AttachSample(UiElementSpec spec, LuaComponentFile file, string what)
        {
            if (device == null || channel == null || history == null) return false;
            Guid channelId = channel.Id;

            // Builds the edits for one device level: swap the component's Lua file. When attaching
            // a file it also raises a "Sample Level" control to 0.8 if its value is missing or not
            // positive, and gives a referenced device without a preset an empty preset of its
            // target type.
            List<IEdit> EditsFor(ChainDevice target)
            {
                var edits = new List<IEdit>();
                ModuleInstance component = ModuleUiMath.ResolveComponent(target, spec.ComponentSlot);
                if (component == null) return edits;
                edits.Add(new SetLuaSourceEdit(channelId, target.Id, component.Id, component.LuaSource,
                    component.LuaSource ?? "", component.LuaFile, file, what));
                if (file == null) return edits;
                ModuleInstance level = target.Components.Find(c =>
                    c.Name == "Sample Level" && StackMath.IsControlType(c.ModuleTypeId));
                float? current = level != null && level.Params.TryGetValue("value", out float value) ? value : null;
                if (level != null && current.GetValueOrDefault() <= 0f)
                    edits.Add(new SetModuleParamEdit(channelId, level.Id, "value", current, 0.8f, target.Id));
                if (target.Ref != null && target.RefPreset == null)
                    edits.Add(new SetRefPresetEdit(channelId, target.Id,
                        new Preset { TargetTypeId = PresetMath.ResolveTargetTypeId(target) }));
                return edits;
            }

            // When the slot's component does not exist, only the sample player may be created. The
            // restructure ensures it exists and then applies the same edits to the draft.
            if (ModuleUiMath.ResolveComponent(device, spec.ComponentSlot) == null)
            {
                if (file == null || !GetsSamplePlayer(spec)) return false;
                bool applied = DeviceRestructure.Apply(channel, device, history, what,
                    BifrostModule.EnsureSamplePlayer, target => new CompositeEdit(what, EditsFor(target)));
                history.BreakCoalescing();
                return applied;
            }
            // With the component present, all edits go into one composite, so a single undo
            // reverts the whole attach.
            history.Do(new CompositeEdit(what, EditsFor(device)));
            history.BreakCoalescing();
            return true;
        }

        /// <summary>The view menu joins its File and Presets sections with the
        /// shared Preferences item — a single separator above it, like the main
        /// window, never a doubled one.</summary>
        public List<MenuItemModel> MenuSections()
        {
            // Saved presets are listed first, with a disabled placeholder when none exist; save
            // and export follow.
            var presets = new List<MenuItemModel>();
            if (device != null)
                presets.AddRange(PresetMenuItems());
            if (presets.Count == 0)
                presets.Add(new MenuItemModel { Text = "(none saved yet)", Enabled = false });
            presets.Add(new MenuItemModel
            {
                Text = "Save current as...", Icon = UIFont.Icon(UIFont.Symbol.SaveDisk),
                Action = _ => DevicePresets.OpenSaveDialog(window, song, device, RefreshMenu, this),
            });
            presets.Add(ExportPresetPackItem());

            return new List<MenuItemModel>
            {
                new MenuItemModel
                {
                    Text = "File", Icon = UIFont.Icon(UIFont.Symbol.Hamburger),
                    SubItems = new List<MenuItemModel>
                    {
                        new MenuItemModel
                        {
                            Text = "Edit this UI...", Icon = UIFont.Icon(UIFont.Symbol.DrumMachine),
                            Action = _ => game.OpenModuleUiEditor(ChannelId, DeviceId),
                            Enabled = ModuleGate.For(device).CanEditPanel,
                        },
                        LibraryMenuItem(),
                        ExportMenuItem(),
                        new MenuItemModel { Text = "", Icon = null },
                        PreferencesModal.MenuItem(window, game),
                        new MenuItemModel
                        {
                            Text = "Close", Icon = UIFont.Icon(UIFont.Symbol.Close),
                            Action = _ => game.CloseModuleUi(),
                        },
                    },
                },
                new MenuItemModel
                {
                    Text = "Presets", Icon = UIFont.Icon(UIFont.Symbol.Bookmark),
                    SubItems = presets,
                },
            };
        }

        private void ApplyPresetFromMenu(Preset preset)
        {
            // After applying, RefreshValues rereads the surface unless a history refresh is
            // already pending.
            if (channel == null || device == null) return;
            DevicePresets.ApplyPreset(channel, device, preset, history, RefreshValues);
        }

        private void RefreshMenu() => chrome?.SetMenu(MenuSections());

        public void Close()
        {
            // Close may be reached from several paths; only the first call does anything.
            if (closed) return;
            closed = true;
            // Clicking a dropdown option left its label holding keyboard focus,
            // so typing in the Studio went to the dead panel instead of the
            // piano roll. Dismissing the panel gives focus back.
            StaticResources.InputManager.ClearFocus();
            // Shortcuts, event handlers, popups, dialogs, the rail and the surface are all
            // released before the window is touched.
            foreach (var hook in hooks) ShortcutRegistry.Remove(hook);
            hooks.Clear();
            if (history != null)
                history.Changed -= OnHistoryChanged;
            PackageSeeds.Changed -= OnPackageSeedsChanged;
            ClosePresetPopup();
            HideDragGhost();
            ClosePopups();
            shapeDialog.Close();
            DevicePresets.CloseSaveDialogFor(this);
            TableDesignerModal.Close();
            chromeRail?.Kill();
            chromeRail = null;
            palette = null;
            track = null;
            surface?.Close();
            surface = null;
            heldAuditionKeys.Clear();
            LiveAudition.AllOff();     // a held jamming note dies with its panel
            // Stops loop preview as well as held notes when the panel closes.
            LoopPreview.Stop();
            // Content already closed by its host needs no window action.
            if (contentClosedOutside) return;
            // When the user closed our own window it is closed whole. Otherwise only this panel's
            // content is removed from whatever window now hosts it.
            if (windowCloseRequested && ReferenceEquals(modal, ownWindow))
                modal?.Close();
            else if (panel != null) modal?.CloseContent(panel);
            else modal?.Close();
        }

        private Func<UiElementSpec, ModuleUiSurface.ControlBinding> LaneBinder(ChainDevice lane)
        {
            // Binders for nested lanes are created once per lane id and dropped at the next
            // surface rebuild.
            if (!laneBinders.TryGetValue(lane.Id, out Func<UiElementSpec, ModuleUiSurface.ControlBinding> binder))
            {
                binder = ModuleUiBinding.Binder(song, channel, lane, history);
                laneBinders[lane.Id] = binder;
            }
            return binder;
        }

        private void AddHook(InputManager.KeyboardShortcut shortcut, Action action, string description)
        {
            // Shortcuts are grouped under "Module panel" in the registry.
            hooks.Add(ShortcutRegistry.Add("Module panel", shortcut, action, description));
        }

        private string DeviceTitle() => ModuleRegistry.DeviceDisplayName(device, song?.ModuleDefinitions);

        private string ChannelTitle() =>
            !string.IsNullOrWhiteSpace(channel?.Name) ? channel.Name : "channel";

        private TextElement MakeText(string text, TVFont font, Func<Color> colour, float width)
        {
            var element = new TextElement { WordWrap = false };
            element.ElementTrait<TextTrait>().Set(new TVText(text));
            element.ElementTrait<FontTrait>().Set(font);
            element.ElementTrait<ForegroundColorTrait>().Set(new TVColor(colour));
            // Height is fixed at 20; only the width varies by caller.
            element.ElementTrait<SizeTrait>().Set(new TVVector(width, 20f));
            return element;
        }

        private TextElement MakeText(string text, TVFont font, Color colour, float width) =>
            MakeText(text, font, () => colour, width);

        private void CacheRoutingTargets()
        {
            routingTargets.Clear();
            if (surface == null || device == null) return;
            // Each bound control is paired with its component id so the overlay can find
            // destination rectangles for a routing.
            foreach (var bound in surface.BoundControls())
            {
                var component = ModuleUiMath.ResolveComponent(bound.Owner ?? device, bound.Spec.ComponentSlot);
                if (component != null && bound.Element != null)
                    routingTargets.Add((component.Id, bound.Element));
            }
        }

        private static string RoutingDepth(float value) =>
            (value * 100f).ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + "%";

        private static string RoutingDestination(ModMatrixMath.Slot row) =>
            (row.Owner != null && !string.IsNullOrWhiteSpace(row.Owner.Name)
                ? row.Owner.Name + " / " : "")
            + ControlName(row.Destination);

        private void RailButton(Element parent, int x, int y, string symbol, string name, string tooltip, Action click)
        {
            IconButton.Build(parent, x, y, 26, 22, symbol, () => TextColor,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, name, tooltip, click);
        }

        /// <summary>
        /// An explicit chevron choice wins; otherwise the list shows when the rail is at least 640
        /// wide.
        /// </summary>
        private bool RoutingListShown(int w) => routingListOpen ?? w >= 640;

        /// <summary>
        /// Left edge of the routing pane. Example: with a 1000-wide rail and a 320-wide pane,
        /// reveal 1 gives 676 and reveal 0 gives 996, just inside the right edge.
        /// </summary>
        private float RoutingPaneLeft(float reveal) => railWidth - 4 - railRoutingWidth * reveal;

        private int RoutingTrackWidth(float reveal) =>
            (int)(RoutingPaneLeft(reveal) - RoutingChevronWidth - 4f - HeadingWidth);

        private void BuildRoutingChevron(Element parent)
        {
            var button = new FilledRectangleElement(0, 4, RoutingChevronWidth, RoutingChevronHeight,
                new TVSmartFill { States = StaticResources.Theme.NeutralButtonStates }, 0);
            parent.AddChild(button, "mod-routings-toggle");
            var chevron = new ChevronElement { Thickness = 2f, Scale = 0.5f };
            chevron.Set<PositionTrait>(new TVVector(0f, 0f), "BuildRoutingChevron");
            chevron.Set<SizeTrait>(new TVVector(RoutingChevronWidth, RoutingChevronHeight), "BuildRoutingChevron");
            chevron.Set<ForegroundColorTrait>(new TVColor(() => TextColor), "BuildRoutingChevron");
            button.AddChild(chevron, "chevron");
            TooltipElement.Attach(button, () => RoutingListShown(railWidth) ? "Hide routings" : "Show routings");
            button.Set<OnMousePress>(new TVEvent<ClickEventArgs>(_ => button.CapturePointer()), "BuildRoutingChevron");
            button.Set<OnMouseRelease>(new TVEvent<ClickEventArgs>(_ =>
            {
                // Fixes the list to the opposite of its current state. AnimateRoutingReveal then
                // slides it over the following frames.
                routingListOpen = !RoutingListShown(railWidth);
                TooltipElement.Hide();
            }), "BuildRoutingChevron");
            routingChevronButton = button;
            routingChevron = chevron;
        }

        private void ApplyRoutingReveal(float reveal)
        {
            if (routingPane == null || routingChevronButton == null || routingChevron == null) return;
            // The pane and chevron move together as the reveal changes, and the chevron turns from
            // π to 2π.
            float left = RoutingPaneLeft(reveal);
            routingPane.Set<PositionTrait>(new TVVector(left, 4f), "ApplyRoutingReveal");
            routingPane.Visible = reveal > 0.001f;
            routingChevronButton.Set<PositionTrait>(new TVVector(left - RoutingChevronWidth, 4f), "ApplyRoutingReveal");
            routingChevron.Angle = MathHelper.Pi * (1f + reveal);
            if (track != null)
            {
                track.Set<SizeTrait>(new TVVector(Math.Max(40, RoutingTrackWidth(reveal)), track.GetSize().AsXna.Y), "ApplyRoutingReveal");
                // In a narrow rail the fully shown list covers the track, so the track is hidden
                // then.
                track.Visible = !railNarrow || !(reveal >= 0.999f);
            }
        }

        private void AnimateRoutingReveal()
        {
            long now = Stopwatch.GetTimestamp();
            // Elapsed time is capped at 0.25 s, so a long frame jumps the animation only that far.
            // The first call uses zero.
            float elapsed = routingRevealTicks == 0L
                ? 0f
                : (float)Math.Min(0.25, (double)(now - routingRevealTicks) / Stopwatch.Frequency);
            // The timestamp is updated every frame even when nothing animates, so the next
            // animation starts with a short elapsed time.
            routingRevealTicks = now;
            if (routingReveal < 0f || routingPane == null) return;
            float target = RoutingListShown(railWidth) ? 1f : 0f;
            if (routingReveal == target) return;
            float next = Ease.Toward(routingReveal, target, elapsed, 0.15f);
            // Snaps to the target within 0.002 so the animation ends exactly.
            if (Math.Abs(next - target) < 0.002f) next = target;
            routingReveal = next;
            ApplyRoutingReveal(next);
            // Once settled, the rail is rebuilt if the new track width changes whether the cards
            // need a scrollbar.
            if (next == target && railBuiltWithBar != (railContentWidth > Math.Max(40, RoutingTrackWidth(target))))
                railRefreshPending = true;
        }

        private Element BuildRoutingList(Element parent, int x, int y, int w, int h)
        {
            var pane = new FilledRectangleElement(x, y, w, h,
                new TVFillRoundedColor(() => StaticResources.Theme.SurfacePanel, 4, () => ButtonBorder, 1), 0);
            parent.AddChild(pane, "mod-routings");
            // Lists non-zero routings, plus any whose slider was moved, so a row dragged to zero
            // stays visible.
            List<ModMatrixMath.Slot> rows = cachedRows
                .Where(r => Math.Abs(r.Depth) > 0.0001f || editedRoutingRows.Contains(r.Amount.Id))
                .ToList();
            TextElement title = MakeText("Routings (" + rows.Count.ToString() + ")", fontSmall, () => TextColor, w - 16);
            title.Set<PositionTrait>(new TVVector(8f, 4f), "BuildRoutingList");
            pane.AddChild(title, "title");
            var scroll = new VerticalScrollElement();
            scroll.Set<PositionTrait>(new TVVector(4f, 24f), "BuildRoutingList");
            scroll.Set<SizeTrait>(new TVVector(w - 8, Math.Max(16, h - 28)), "BuildRoutingList");
            pane.AddChild(scroll, "routing-scroll");
            var list = new VerticalStackElement { Spacing = 4f };
            scroll.AddChild(list, "routing-rows");
            int rowWidth = w - 12 - 12;
            if (rows.Count == 0)
            {
                TextElement empty = MakeText("Drag a source onto a knob to add a routing.", fontSmall, () => DimText, rowWidth - 8);
                list.AddChild(empty, "empty");
            }
            foreach (ModMatrixMath.Slot row in rows)
            {
                var line = new FilledRectangleElement(0, 0, rowWidth, 44,
                    new TVFillSolidColor(() => StaticResources.Theme.SurfaceHeader), 0);
                list.AddChild(line, "routing-" + row.Amount.Id.ToString());
                routeRows[row.Amount.Id] = line;
                string route = row.SourceLabel + " → " + RoutingDestination(row);
                TextElement name = MakeText(TextElement.Ellipsise(route, rowWidth - 12, fontSmall), fontSmall,
                    () => TextColor, rowWidth - 12);
                name.WordWrap = false;
                name.Set<PositionTrait>(new TVVector(6f, 2f), "BuildRoutingList");
                line.AddChild(name, "route-name");
                TooltipElement.Attach(line, route + " — " + RoutingDepth(row.Depth) + " of the control's range");
                TextElement amount = MakeText(RoutingDepth(row.Depth), fontSmall,
                    () => row.Depth < 0f ? StaticResources.Theme.AccentModNegative : ModAccent, 72f);
                amount.WordWrap = false;
                amount.Set<PositionTrait>(new TVVector(6f, 23f), "BuildRoutingList");
                line.AddChild(amount, "amount");
                // The bipolar slider maps depth −1…1 onto 0…1. Example: a depth of −0.5 sits at
                // 0.25.
                var slider = new SliderElement
                {
                    Bipolar = true,
                    Value = Math.Clamp((row.Depth + 1f) / 2f, 0f, 1f),
                    FillColor = row.Depth < 0f ? StaticResources.Theme.AccentModNegative : ModAccent,
                    TrackColor = ButtonBorder,
                    ThumbDiameter = 10,
                    TrackThickness = 3,
                };
                slider.Set<PositionTrait>(new TVVector(80f, 21f), "BuildRoutingList");
                slider.Set<SizeTrait>(new TVVector(Math.Max(24, rowWidth - 116), 22f), "BuildRoutingList");
                line.AddChild(slider, "routing-depth");
                slider.OnValueChanged = value =>
                {
                    if (channel == null || device == null) return;
                    // The first change of a drag ends the previous coalescing run, so the whole
                    // drag becomes one undo step.
                    if (!routingDepthDragging) history?.BreakCoalescing();
                    routingDepthDragging = true;
                    editedRoutingRows.Add(row.Amount.Id);
                    // Converts back to depth: 0.25 gives −0.5. The label and colour are updated in
                    // place because the list is not rebuilt during the drag.
                    float depth = value * 2f - 1f;
                    history?.Do(new SetModuleParamEdit(channel.Id, row.Amount.Id, "depth", row.Depth, depth,
                        row.Owner?.Id ?? device.Id));
                    amount.Set<TextTrait>(new TVText(RoutingDepth(depth)), "BuildRoutingList");
                    slider.FillColor = depth < 0f ? StaticResources.Theme.AccentModNegative : ModAccent;
                    amount.Set<ForegroundColorTrait>(new TVColor(slider.FillColor), "BuildRoutingList");
                };
                // Ending the drag lets the pending history refresh run and closes the undo step.
                slider.OnDragCompleted = _ =>
                {
                    routingDepthDragging = false;
                    history?.BreakCoalescing();
                };
                TooltipElement.Attach(slider, "Depth: −100% to +100% of the control's range; centre is zero");
                RailButton(line, rowWidth - 30, 21, UIFont.Icon(UIFont.Symbol.Delete), "routing-delete",
                    "Remove this routing", () => RemoveRouting(row));
            }
            return pane;
        }

        private void RemoveRouting(ModMatrixMath.Slot row)
        {
            if (channel == null || device == null) return;
            IEdit edit;
            // Nested routings are removed by replacing snapshots of the levels on the path.
            // Top-level ones delete the amount component.
            if (row.Owner != null && row.Owner != device)
            {
                List<ChainDevice> path = ChainMath.PathTo(device, row.Owner.Id);
                if (path == null) return;
                List<DeviceGraphLevel> before = path.Select(level => DeviceGraphLevel.Snapshot(level)).ToList();
                List<DeviceGraphLevel> after = path.Select(level => DeviceGraphLevel.Snapshot(level)).ToList();
                ModMatrixMath.DetachNested(after, row.Amount.Id);
                edit = new ReplaceNestedGraphEdit(channel.Id, before, after, "remove modulation routing");
            }
            else
            {
                edit = new DeleteComponentEdit(channel.Id, row.Amount.Id, device.Id);
            }
            history?.Do(edit);
            history?.BreakCoalescing();
            // Forces a full surface rebuild, because removing an amount component changes the
            // graph.
            graphRefreshPending = true;
        }

        private static Rectangle VisibleRoutingBounds(Element element)
        {
            if (element == null) return Rectangle.Empty;
            Vector2 position = element.GetActualXnaPosition(null, false);
            Vector2 size = element.GetSize().AsXna;
            var bounds = new Rectangle((int)position.X, (int)position.Y, (int)size.X, (int)size.Y);
            // Walks up the parents: any hidden ancestor makes the bounds empty, and each clipping
            // or scrolling ancestor trims them to its own rectangle.
            for (Element current = element; current != null; current = current.Parent)
            {
                if (!current.Visible) return Rectangle.Empty;
                if (current.ClipChildren || current is HorizontalScrollElement || current is VerticalScrollElement)
                {
                    position = current.GetActualXnaPosition(null, false);
                    size = current.GetSize().AsXna;
                    bounds = Rectangle.Intersect(bounds,
                        new Rectangle((int)position.X, (int)position.Y, (int)size.X, (int)size.Y));
                }
            }
            return bounds;
        }

        // Drawn above the panel's controls, so the routings of the hovered
        // source, row or knob sit on top. Redrawn live each frame rather than
        // retained, so it tracks motion, scrolls and collapse.
        private sealed class RoutingOverlay : Element
        {
            /// <summary>
            /// The owning view, whose fields the overlay reads each frame.
            /// </summary>
            private readonly ModuleUiView view;

            public RoutingOverlay(ModuleUiView view)
            {
                this.view = view;
            }

            public override void Draw()
            {
                // Draws nothing until the rail, surface, stage and device all exist.
                if (view.palette == null || view.surface == null
                    || view.stage == null || view.device == null) return;
                InputManager input = StaticResources.InputManager;
                bool Hovered(Element candidate) =>
                    input.GetElementState(candidate) != InputManager.ElementState.Default;
                // Only draws while the pointer is over the stage and some part of the rail is
                // visible.
                if (!Hovered(view.stage)
                    || VisibleRoutingBounds(view.palette).IsEmpty) return;
                // Starts from the source being dragged; a hovered source card replaces it.
                string sourceKey = view.draggingSource?.Key;
                Guid? row = null;
                foreach (var card in view.sourceCards)
                    if (Hovered(card.Value)) { sourceKey = card.Key; break; }
                foreach (var item in view.routeRows)
                    if (Hovered(item.Value)) { row = item.Key; break; }
                Guid? destination = null;
                foreach (var target in view.routingTargets)
                    if (Hovered(target.element)) { destination = target.componentId; break; }
                // Priority is a hovered routing row, then a source, then a hovered destination
                // control; with none of them there is nothing to draw.
                if (sourceKey == null && destination == null && row == null) return;
                var draw = StaticResources.DrawManager;
                SdfFont font = StaticResources.FontManager.LoadSdfFont(view.fontSmall.Family);
                var clip = VisibleRoutingBounds(view.stage);
                // Everything is clipped to the visible stage, and the scissor is popped in finally
                // even if drawing throws.
                draw.PushScissor(clip);
                try
                {
                    int labelIndex = 0;
                    foreach (var candidate in view.cachedRows)
                    {
                        if (Math.Abs(candidate.Depth) <= 0.0001f || candidate.Destination == null) continue;
                        if (row.HasValue ? candidate.Amount.Id != row
                            : sourceKey != null ? candidate.SourceKey != sourceKey
                            : candidate.Destination.Id != destination) continue;
                        // A curve starts at the source card. When that card is scrolled out of
                        // view, it starts at the routing row instead, and with neither visible the
                        // routing is skipped.
                        var from = Rectangle.Empty;
                        if (view.sourceCards.TryGetValue(candidate.SourceKey, out Element sourceCard))
                            from = VisibleRoutingBounds(sourceCard);
                        if (from.IsEmpty && view.routeRows.TryGetValue(candidate.Amount.Id, out Element routeRow))
                            from = VisibleRoutingBounds(routeRow);
                        if (from.IsEmpty) continue;
                        foreach (var target in view.routingTargets)
                        {
                            if (target.componentId != candidate.Destination.Id) continue;
                            // Each visible control of the destination component gets its own
                            // curve, outline and label.
                            var to = Rectangle.Intersect(VisibleRoutingBounds(target.element), clip);
                            if (to.IsEmpty) continue;
                            Color color = candidate.Depth < 0f
                                ? StaticResources.Theme.AccentModNegative : ModAccent;
                            draw.DrawRectangle(from, color, 2);
                            // The curve leaves from the top or bottom of the source, whichever
                            // faces the target, and enters the facing edge of the target.
                            Vector2 start = new Vector2(from.Center.X,
                                to.Center.Y < from.Center.Y ? from.Top : from.Bottom);
                            Vector2 end = new Vector2(to.Center.X,
                                to.Center.Y < from.Center.Y ? to.Bottom : to.Top);
                            float middle = (start.Y + end.Y) / 2f;
                            draw.DrawCubicBezier(start, new Vector2(start.X, middle),
                                new Vector2(end.X, middle), end, color * 0.9f, 2);
                            draw.DrawRectangle(to, color, 2);
                            string text = candidate.SourceLabel + " "
                                + RoutingDepth(candidate.Depth);
                            Vector2 size = font.MeasureString(text, view.fontSmall.Size);
                            // Labels sit near the curve's midpoint, staggered over four rows to
                            // limit overlap, and clamped inside the clip area.
                            Vector2 at = new Vector2(
                                MathHelper.Clamp((start.X + end.X) / 2f,
                                    clip.Left + 4, Math.Max(clip.Left + 4, clip.Right - size.X - 12f)),
                                MathHelper.Clamp(middle + (labelIndex++ % 4) * (size.Y + 4f),
                                    clip.Top + 4, Math.Max(clip.Top + 4, clip.Bottom - size.Y - 8f)));
                            draw.DrawFilledRectangle(new Rectangle((int)at.X - 4, (int)at.Y - 2,
                                (int)size.X + 8, (int)size.Y + 4),
                                StaticResources.Theme.SurfaceBackdrop * 0.96f);
                            draw.DrawSdfString(font, text, at, view.fontSmall.Size, color);
                        }
                    }
                }
                finally { draw.PopScissor(); }
            }
        }
    }
}
