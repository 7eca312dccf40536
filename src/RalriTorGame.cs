using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RalriTor.Audio;
using Microsoft.Xna.Framework.Input;
using GustUI.Elements;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using RalriTor.Data;
using Selbevex.Core.Midi;

namespace RalriTor;

/// <summary>
/// The MonoGame app: owns the window, the views and the per-frame pumps.
/// </summary>
public partial class RalriTorGame : Game
{
    /// <summary>The running game; null before the first one is made.</summary>
    public static RalriTorGame Current { get; private set; }

    private readonly GraphicsDeviceManager graphics;
    private readonly InputManager input = new InputManager();
    private WindowElement root;
    private readonly HttpClient http = new();
    private double autosaveSeconds;

    /// <summary>Seconds between two recovery-copy checks.</summary>
    private const double AutosaveIntervalSeconds = 5;
    // Shown over the root from the start; the song loading closes it once the song is loaded.
    private WelcomeView welcome;
    private Task welcomeShown;

    public RalriTorGame()
    {
        Current = this;
        graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = 1280,
            PreferredBackBufferHeight = 760,
        };
        Window.Title = "RalriTor";
        Window.AllowUserResizing = true;
        IsMouseVisible = true;
        Content.RootDirectory = "Content";
    }

    protected override void Initialize()
    {
        Console.WriteLine("[game] window open");
        root = new WindowElement();
        StaticResources.Initialize(GraphicsDevice, root, input, new GustUI.Theme.ThemeColors());
        LiveSequencer = new SequencerView(root, input, SequencerModel.Current());
        LiveSequencer.AttachFileCommands();
        welcome = new WelcomeView();
        root.AddChild(welcome, "welcome");
        // Desktop has no page client: the roll comes from the cache and the service, the sheets
        // from Content.
        SupporterRoll.EnsureLoaded(null);
        _ = WelcomeBackgroundLoader.LoadAsync(Content, welcome.Sheets);
        InitializeWavePickers();
        Window.TextInput += (_, e) => input.TextInput(e.Character);
        // The start-up auto-open: every MIDI input the backend lists is opened.
        MidiInput.OpenAll();
        // The song loads once the welcome screen has reached the screen, so it shows while it loads.
        welcomeShown = FrameGate.Game.NextPresented();
        StartModuleUpdates();
        base.Initialize();
    }

    protected override void Update(GameTime gameTime)
    {
        var bounds = GraphicsDevice.Viewport.Bounds;
        root.ElementTrait<SizeTrait>().Set(new TVVector(bounds.Width, bounds.Height));
        // Input counts only while the window has focus, so a click elsewhere is not taken as ours.
        input.Update(root, IsActive ? Mouse.GetState() : input.CurrentMouseState, IsActive ? Keyboard.GetState() : default);
        if (SongRepository.State == SongRepository.LoadState.NotStarted && welcomeShown.IsCompleted)
        {
            // Builds the demo song and seeds the factory content on this thread; no request is made.
            SongRepository.EnsureLoading(http);
            Console.WriteLine($"[song] state {SongRepository.State}: {SongRepository.StatusText}");
            OfferRecoveryCopy();
        }
        if (welcome != null && SongRepository.State == SongRepository.LoadState.Ready)
        {
            welcome.Close();
            welcome = null;
        }
        LiveSequencer?.Update(gameTime.ElapsedGameTime.TotalSeconds);
        root.Update();
        UpdateWavePickers(gameTime);
        // MIDI arrives on the backend's reader thread and is taken here on the game's: notes play the armed channel.
        while (MidiInput.TryTake(out var m)) LiveAudition.Midi(m);
        UpdateModulePanels(gameTime);
        SongRepository.PumpDeferredPatternFaces(SongAudioBridge.IsPlaying);
        SongRepository.PumpNeededPatternPcm();
        PumpModuleUpdates();
        autosaveSeconds += gameTime.ElapsedGameTime.TotalSeconds;
        if (autosaveSeconds >= AutosaveIntervalSeconds)
        {
            autosaveSeconds = 0;
            AutosaveRecovery.WriteIfChanged();
        }
        base.Update(gameTime);
    }

    /// <summary>A recovery copy left by a crash is offered in a kept toast: Restore makes it the current song, Discard
    /// removes it.</summary>
    private static void OfferRecoveryCopy()
    {
        if (AutosaveRecovery.Pending() is not { } info) return;
        string when = DateTime.TryParse(info.SavedAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var at)
            ? at.ToLocalTime().ToString("MMM d HH:mm") : "unsaved";
        (AutosaveRecovery.Offer = Toasts.Action($"Recover \"{info.Name}\", {when}?", "Restore", () => RestoreRecoveryCopy(info), ToastKind.Warning)!)
            .Second = ("Discard", () => { AutosaveRecovery.Clear(); Console.WriteLine("[recovery] discarded the recovery copy"); });
    }

    /// <summary>Restores the recovery copy as the current song, unsaved, so the next autosave keeps it until it is saved;
    /// a save goes to the project file it came from.</summary>
    private static void RestoreRecoveryCopy(AutosaveRecovery.Info info)
    {
        if (AutosaveRecovery.ReadBytes() is not { } bytes) return;
        try
        {
            using var stream = new MemoryStream(bytes);
            SongRepository.SwitchToSong(Selbevex.Core.SongSerializer.Read(stream));
            SongRepository.MarkSongDirty();
            SongRepository.CurrentProjectPath = info.ProjectPath;
            Console.WriteLine($"[recovery] restored \"{info.Name}\" (saved {info.SavedAtUtc}, from \"{info.ProjectPath}\")");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[recovery] the recovery copy could not be read: {FailureSummary.Describe(ex)}");
            Toasts.Keep("Could not restore \"" + info.Name + "\": " + FailureSummary.UserMessage(ex), ToastKind.Problem);
        }
    }

    protected override void Draw(GameTime gameTime)
    {
        GraphicsDevice.Clear(new Color(24, 24, 28));
        StaticResources.DrawManager.Begin();
        root.Draw();
        StaticResources.DrawManager.End();
        base.Draw(gameTime);
        FrameGate.Game.Tick();
    }

    protected override void OnExiting(object sender, ExitingEventArgs args)
    {
        Console.WriteLine("[game] exiting");
        LoopPreviewDesktop.Shutdown();
        LivePreviewStreamDesktop.Shutdown();
        SongAudioBridge.RequestStop();
        ModuleLinkToPublished.Close();
        base.OnExiting(sender, args);
    }
}
