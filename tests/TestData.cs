using Microsoft.Xna.Framework;
using RalriTor.Data;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RalriTor.Tests;

/// <summary>One data root for the whole test run, so no test writes into the user's own folder.</summary>
public static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ralritor-tests-" + Environment.ProcessId);

    static TestData() => AppDataRoot.Use(Root);

    /// <summary>A fresh folder under the run's root.</summary>
    public static string NewFolder(string name)
    {
        var dir = AppDataRoot.Folder(name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>One game and device for the whole run: MonoGame makes its device on one thread only.</summary>
[CollectionDefinition("graphics")]
public sealed class GraphicsCollection : ICollectionFixture<GraphicsFixture> { }

public sealed class GraphicsFixture : IDisposable
{
    public Game Game { get; } = new Game();

    public GraphicsFixture()
    {
        _ = new GraphicsDeviceManager(Game) { PreferredBackBufferWidth = 320, PreferredBackBufferHeight = 200 };
        Game.RunOneFrame();
    }

    // Only the device goes: disposing a Game shuts MonoGame's sound system for the rest of the run.
    public void Dispose() => Game.GraphicsDevice.Dispose();
}
