using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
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
        // The start-up auto-open: every MIDI input the backend lists is opened.
        MidiInput.OpenAll();
        base.Initialize();
    }

    protected override void Update(GameTime gameTime)
    {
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
        base.Draw(gameTime);
        FrameGate.Game.Tick();
    }

    protected override void OnExiting(object sender, ExitingEventArgs args)
    {
        Console.WriteLine("[game] exiting");
        base.OnExiting(sender, args);
    }
}
