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
public class RalriTorGame : Game
{
    /// <summary>The running game; null before the first one is made.</summary>
    public static RalriTorGame Current { get; private set; }

    private readonly GraphicsDeviceManager graphics;
    private readonly InputManager input = new InputManager();
    private WindowElement root;
    // Shown over the root from the start; the song loading closes it once the song is loaded.
    private WelcomeView welcome;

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
        // Until the sequencer lands, the root shows only its backdrop and the program's name.
        var title = new TextElement();
        title.ElementTrait<PositionTrait>().Set(new TVVector(16, 12));
        title.ElementTrait<TextTrait>().Set(new TVText("RalriTor"));
        title.ElementTrait<FontTrait>().Set(new TVFont { Family = "sans bold", Size = 20 });
        root.AddChild(title, "title");
        StaticResources.Initialize(GraphicsDevice, root, input, new GustUI.Theme.ThemeColors());
        welcome = new WelcomeView();
        root.AddChild(welcome, "welcome");
        // Desktop has no page client: the roll comes from the cache and the service, the sheets
        // from Content.
        SupporterRoll.EnsureLoaded(null);
        _ = WelcomeBackgroundLoader.LoadAsync(Content, welcome.Sheets);
        Window.FileDrop += (_, e) => { foreach (var file in e.Files) input.QueueFileDrop(file); };
        Window.TextInput += (_, e) => input.TextInput(e.Character);
        // The start-up auto-open: every MIDI input the backend lists is opened.
        MidiInput.OpenAll();
        base.Initialize();
    }

    protected override void Update(GameTime gameTime)
    {
        var bounds = GraphicsDevice.Viewport.Bounds;
        root.ElementTrait<SizeTrait>().Set(new TVVector(bounds.Width, bounds.Height));
        // Input counts only while the window has focus, so a click elsewhere is not taken as ours.
        input.Update(root, IsActive ? Mouse.GetState() : input.CurrentMouseState, IsActive ? Keyboard.GetState() : default);
        root.Update();
        // MIDI arrives on the backend's reader thread and is taken here on the game's. Nothing plays
        // it through the live audition yet, so each message is logged.
        while (MidiInput.TryTake(out var m))
        {
            Console.WriteLine(m.Kind switch
            {
                MidiMessageKind.NoteOn => $"[midi] note on {m.Number} vel {m.Value} ch {m.Channel + 1}",
                MidiMessageKind.NoteOff => $"[midi] note off {m.Number} ch {m.Channel + 1}",
                MidiMessageKind.Controller => $"[midi] cc {m.Number} = {m.Value} ch {m.Channel + 1}",
                _ => $"[midi] pitch bend {m.Value} ch {m.Channel + 1}",
            });
        }
        base.Update(gameTime);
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
        base.OnExiting(sender, args);
    }
}
