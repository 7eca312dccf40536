using GustUI.Elements;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Theme;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace RalriTor.Tests;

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

[Collection("graphics")]
public class GustUITests
{
    private readonly GraphicsDevice device;
    private readonly WindowElement root = new();
    private readonly InputManager input = new();

    public GustUITests(GraphicsFixture fixture)
    {
        device = fixture.Game.GraphicsDevice;
        root.ElementTrait<SizeTrait>().Set(new TVVector(320, 200));
        StaticResources.Initialize(device, root, input, new ThemeColors());
    }

    private static FilledRectangleElement Box(int x, int y, int w, int h, Color color)
        => new(x, y, w, h, new TVFillSolidColor(color), 0);

    private static MouseState Mouse(int x, int y, bool left = false, bool right = false)
        => new(x, y, 0, left ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released,
            right ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released, ButtonState.Released);

    /// <summary>A press and release at one point, as two frames through the game's input path.</summary>
    private void Click(int x, int y)
    {
        input.Update(root, Mouse(x, y, left: true), default);
        root.Update();
        input.Update(root, Mouse(x, y), default);
        root.Update();
    }

    private static void OnClick(Element e, Action action)
        => e.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => action()));

    [Fact]
    public void TheHigherDepthIsDrawnOnTopAndHitFirstAndAClippedChildIsNotHitOutside()
    {
        var high = Box(10, 10, 100, 100, Color.Red);
        high.Depth = 5;
        var low = Box(50, 50, 100, 100, Color.Blue);
        root.AddChild(high, "high");
        root.AddChild(low, "low");
        // A child of low pokes out of it, at 140..180.
        var poke = Box(90, 10, 40, 20, Color.Green);
        low.AddChild(poke, "poke");

        using var target = new RenderTarget2D(device, 320, 200);
        device.SetRenderTarget(target);
        StaticResources.DrawManager.Begin();
        root.Draw();
        StaticResources.DrawManager.End();
        device.SetRenderTarget(null);
        var pixels = new Color[320 * 200];
        target.GetData(pixels);
        Assert.Equal(Color.Red, pixels[70 * 320 + 70]);      // the overlap: the higher depth, though added first
        Assert.Equal(Color.Blue, pixels[120 * 320 + 120]);
        Assert.Equal(Color.Green, pixels[65 * 320 + 160]);   // unclipped, the child shows outside its parent

        InputManager.ElementState StateAt(int x, int y, Element e)
        {
            input.Update(root, Mouse(x, y), default);
            return input.GetElementState(e);
        }
        var hovered = InputManager.ElementState.Hovered;
        Assert.Equal(hovered, StateAt(70, 70, high));
        Assert.NotEqual(hovered, input.GetElementState(low));
        Assert.Equal(hovered, StateAt(160, 65, poke));
        Assert.Equal(hovered, input.GetElementState(low));   // through its child
        low.ClipChildren = true;
        Assert.NotEqual(hovered, StateAt(160, 65, poke));
        Assert.NotEqual(hovered, input.GetElementState(low));
        high.Visible = false;
        Assert.Equal(hovered, StateAt(70, 70, low));
    }

    [Fact]
    public void AClickReachesTheTopmostElementAndItsParentsUntilOneSwallowsIt()
    {
        var row = Box(0, 0, 200, 40, Color.Gray);
        var under = Box(10, 5, 60, 30, Color.Blue);
        var button = Box(20, 5, 60, 30, Color.Red);
        row.AddChild(under, "under");
        row.AddChild(button, "button");
        root.AddChild(row, "row");
        var got = new List<string>();
        OnClick(row, () => got.Add("row"));
        OnClick(under, () => got.Add("under"));
        OnClick(button, () => got.Add("button"));

        Click(30, 20);
        Assert.Equal(new[] { "button", "row" }, got);

        got.Clear();
        button.SwallowsPointer = true;
        Click(30, 20);
        Assert.Equal(new[] { "button" }, got);

        // Pressed on the button, released on the sibling: no click for either.
        got.Clear();
        input.Update(root, Mouse(30, 20, left: true), default);
        input.Update(root, Mouse(15, 20), default);
        Assert.Empty(got);
    }

    [Fact]
    public void AShortcutFiresOncePerPressAndOnlyWithItsExactModifiers()
    {
        int undo = 0, redo = 0;
        input.AddKeyboardHook(new InputManager.KeyboardShortcut(Keys.Z, InputManager.KeyboardModifiers.Control), () => undo++);
        var hook = input.AddKeyboardHook(new InputManager.KeyboardShortcut(Keys.Z,
            InputManager.KeyboardModifiers.Control, InputManager.KeyboardModifiers.Shift), () => redo++);
        void Frame(params Keys[] keys) => input.Update(root, Mouse(0, 0), new KeyboardState(keys));

        Frame(Keys.LeftControl);
        for (int i = 0; i < 5; i++) Frame(Keys.LeftControl, Keys.Z);   // held for five frames
        Assert.Equal(1, undo);
        Frame(Keys.LeftControl);
        Frame(Keys.LeftControl, Keys.Z);
        Assert.Equal(2, undo);
        Frame();
        Frame(Keys.Z);
        Frame(Keys.RightControl, Keys.LeftShift, Keys.Z);
        Assert.Equal((2, 0), (undo, redo));   // Z alone, and Z re-pressed only after the modifiers went down, did not fire
        Frame(Keys.RightControl, Keys.LeftShift);
        Frame(Keys.RightControl, Keys.LeftShift, Keys.Z);
        Assert.Equal((2, 1), (undo, redo));
        input.RemoveKeyboardHook(hook);
        Frame(Keys.RightControl, Keys.LeftShift);
        Frame(Keys.RightControl, Keys.LeftShift, Keys.Z);
        Assert.Equal(1, redo);
    }

    [Fact]
    public void AModalWindowsCloseBoxAsksItsOwnerAndItBlocksWhatIsBeneath()
    {
        int beneath = 0, asked = 0;
        var back = Box(0, 0, 320, 200, Color.Black);
        OnClick(back, () => beneath++);
        root.AddChild(back, "back");
        var window = new ModalWindowElement("Question", Box(0, 0, 200, 80, Color.Gray), size: new TVVector(200, 120))
        {
            IsModalQuestion = true,
            OnCloseRequested = () => asked++,
        };
        root.AddChild(window, "question");
        root.Update();   // centres it: 60,40 .. 260,160
        Vector2 at = window.GetActualXnaPosition(null, false);
        Assert.Equal(new Vector2(60, 40), at);

        Click(5, 5);
        Assert.Equal(0, beneath);
        Click(60 + 200 - 16, 40 + 15);
        Assert.Equal(1, asked);
        Assert.Same(root, window.Parent);   // the owner decides

        window.OnCloseRequested = null;
        Click(60 + 200 - 16, 40 + 15);
        Assert.Null(window.Parent);
        Click(5, 5);
        Assert.Equal(1, beneath);
    }

    [Fact]
    public void ADroppedFileReachesTheTargetUnderThePointerOnlyWhenItTakesThatKind()
    {
        var file = Path.Combine(TestData.NewFolder("drop"), "Kick.WAV");
        File.WriteAllBytes(file, new byte[] { 1, 2 });
        var got = new List<string>();
        var left = Box(0, 0, 100, 100, Color.Red);
        var right = Box(100, 0, 100, 100, Color.Blue);
        left.ElementTrait<FileDropTrait>().Set(TVFileDrop.For(new[] { ".wav" }, d => got.Add("left " + d.Name + " " + d.Bytes.Length)));
        right.ElementTrait<FileDropTrait>().Set(TVFileDrop.For(new[] { ".wav" }, d => got.Add("right " + d.Name)));
        var label = Box(10, 10, 50, 20, Color.White);
        left.AddChild(label, "label");
        root.AddChild(left, "left");
        root.AddChild(right, "right");

        ModalWindowElement walk = null;
        // Over the label inside the left target.
        FileDropRouter.Drop(root, new DroppedFileEventArgs("Kick.WAV", file, null, new Vector2(20, 20)), ref walk);
        Assert.Equal(new[] { "left Kick.WAV 2" }, got);

        got.Clear();
        FileDropRouter.Drop(root, new DroppedFileEventArgs("Kick.png", file, null, new Vector2(20, 20)), ref walk);
        Assert.Empty(got);
    }
}
