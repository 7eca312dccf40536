using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RalriTor.Audio;
using RalriTor.Data;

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
        base.Initialize();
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
        LoopPreviewDesktop.Shutdown();
        LivePreviewStreamDesktop.Shutdown();
        SongAudioBridge.RequestStop();
        base.OnExiting(sender, args);
    }
}
