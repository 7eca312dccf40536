using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GustUI.Elements;
using GustUI.Managers;
using GustUI.Models;
using GustUI.Resources;
using GustUI.Theme;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using RalriTor.Data;
using Selbevex.Core;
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

    /// <summary>A file in tests/data.</summary>
    public static string DataFile(string name, [CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "data", name);

    /// <summary>Managed SetEnvironmentVariable does not reach getenv.</summary>
    [DllImport("libc")]
    public static extern int setenv(string name, string value, int overwrite);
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

/// <summary>The setup of the tests that drive the UI: the demo song, a root window with its input, and the game.</summary>
public abstract class DemoSongWindow
{
    /// <summary>Never run: a second running Game would take the shared device's window.</summary>
    protected static readonly RalriTorGame game = (RalriTorGame)RuntimeHelpers.GetUninitializedObject(typeof(RalriTorGame));
    protected readonly WindowElement root = new();
    protected readonly InputManager input = new();
    protected readonly Song song;
    protected readonly Channel synth;
    protected readonly ChainDevice device;

    protected DemoSongWindow(GraphicsFixture fixture)
    {
        _ = TestData.Root;
        root.ElementTrait<SizeTrait>().Set(new TVVector(1280, 760));
        StaticResources.Initialize(fixture.Game.GraphicsDevice, root, input, new ThemeColors());
        typeof(RalriTorGame).GetField("root", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(game, root);
        SongRepository.EnsureLoading(new HttpClient());
        SongRepository.SwitchToSong(SynthDemoSong.Build());
        song = SongRepository.Song!;
        synth = song.Channels[0];
        device = synth.Chain[0];
    }

    protected static IEnumerable<Element> Tree(Element e) => e.Children.SelectMany(Tree).Prepend(e);

    protected static string TextOf(Element e) => e.ElementTrait<TextTrait>().Value()?.Text ?? "";

    /// <summary>Clicks the newest button labelled <paramref name="label"/>.</summary>
    protected void Press(string label) => Tree(root).OfType<BasicButtonElement>().Last(b => TextOf(b.Children.First()) == label)
        .ElementTrait<OnMouseRelease>().Value().Invoke(new ClickEventArgs(default, new TVVector(0, 0)));

    protected static MouseState Mouse(Vector2 at, bool left) =>
        new((int)at.X, (int)at.Y, 0, left ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);

    /// <summary>Chooses the item along <paramref name="path"/>, e.g. Modules, Add to channel, Filter.</summary>
    protected static void Choose(List<MenuItemModel> menu, params string[] path)
    {
        MenuItemModel item = null!;
        foreach (var text in path) (item, menu) = (menu.Single(i => i.Text == text), menu.Single(i => i.Text == text).SubItems);
        Assert.True(item.Enabled);
        item.Action(item);
    }
}
