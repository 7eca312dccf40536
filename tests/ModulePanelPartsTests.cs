using System.IO.Compression;
using GustUI.Elements;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Theme;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Core.Editing;
using Xunit;

namespace RalriTor.Tests;

/// <summary>The module panel's LFO curve, images, content packs, attached sample, keys, windows and layout.</summary>
[Collection("graphics")]
public class ModulePanelPartsTests
{
    private static RalriTorGame? game;
    private readonly WindowElement root = new();
    private readonly InputManager input = new();
    private readonly Song song;
    private readonly Channel synth;
    private readonly ChainDevice device;

    public ModulePanelPartsTests(GraphicsFixture fixture)
    {
        _ = TestData.Root;
        root.ElementTrait<SizeTrait>().Set(new TVVector(1280, 760));
        StaticResources.Initialize(fixture.Game.GraphicsDevice, root, input, new ThemeColors());
        SongRepository.EnsureLoading(new HttpClient());
        SongRepository.SwitchToSong(SynthDemoSong.Build());
        song = SongRepository.Song!;
        synth = song.Channels[0];
        device = synth.Chain[0];
        game ??= (RalriTorGame)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(RalriTorGame));
        typeof(RalriTorGame).GetField("root", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(game, root);
    }

    private static MouseState Mouse(Vector2 at, bool left) =>
        new((int)at.X, (int)at.Y, 0, left ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);

    private void Frame(MouseState mouse = default, KeyboardState keys = default)
    {
        input.Update(root, mouse, keys);
        root.Update();
        game!.OpenModulePanel?.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16)));
    }

    private static IEnumerable<Element> Tree(Element e) => e.Children.SelectMany(Tree).Prepend(e);

    private static string TextOf(Element e) => e.ElementTrait<TextTrait>().Value()?.Text ?? "";

    private void Press(string label) => Tree(root).OfType<BasicButtonElement>().Last(b => TextOf(b.Children.First()) == label)
        .ElementTrait<OnMouseRelease>().Value().Invoke(new ClickEventArgs(default, new TVVector(0, 0)));

    [Fact]
    public void AClickOnAnLfoCardDrawsItsCurveAsOneUndoableEdit()
    {
        var lfo = (ModuleInstance)ModMatrixMath.AddSource(device, "synth.lfo")!;
        ModuleUiLibrary.Save(new ModuleUiLayout
        {
            Name = "Rail", TargetTypeId = PresetMath.ResolveTargetTypeId(device), UserEdited = true, Width = 1100,
            Elements = { new UiElementSpec { Kind = UiElementKind.ModSources, X = 0, Y = 0, Width = 1100, Height = 110 } },
        });
        game!.OpenModuleUi(synth.Id, device.Id);
        Frame();
        Frame();
        var curve = Tree(root).OfType<LfoCurveElement>().Single();
        var at = curve.Bounds.Center.ToVector2();
        Frame(Mouse(at, true));
        Frame(Mouse(at, false));
        Assert.Equal(3, LfoShape.Read(lfo).Count);
        Frame(default, new KeyboardState(Keys.LeftControl, Keys.Z));
        Assert.Empty(LfoShape.Read(lfo));
        game.CloseModuleUi();
    }

    [Fact]
    public void TheUiEditorAddsAnImageThatThePanelDrawsAndRefusesATextFile()
    {
        string text = Path.Combine(TestData.Root, "notes.txt"), png = Path.Combine(TestData.Root, "dot.png");
        File.WriteAllText(text, "not an image");
        var bitmap = new Microsoft.Xna.Framework.Graphics.Texture2D(StaticResources.GraphicsDevice, 4, 4);
        using (var file = File.Create(png)) bitmap.SaveAsPng(file, 4, 4);
        game!.OpenModuleUiEditor(synth.Id, device.Id);
        FilePicker.Queue(text);
        Press("Add image...");
        FilePicker.Queue(png);
        Press("Add image...");
        Press("Save layout");
        var image = Assert.Single(ModuleUiLibrary.ShownLayoutFor(device)!.Elements, e => e.Kind == UiElementKind.Image);
        Assert.Equal("dot.png", image.Label);
        game.OpenModuleUi(synth.Id, device.Id);
        Frame();
        Frame();
        Assert.Contains(Tree(root), e => e.ElementTrait<BackgroundFillTrait>().Value() is TVFillImage { Texture: { } t } && t() != null);
        game.CloseModuleUi();
    }

    [Fact]
    public void AContentPackUnpacksThroughTheInstallerAndThePickerSaysNoneIsInstalled()
    {
        Assert.NotNull(InstalledModules.Current);
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var entry = archive.CreateEntry("drums/kick.wav").Open()) entry.Write(new byte[] { 1, 2, 3 });
        var installed = InstalledModules.ContentPackInstaller!("PACK1.zip", zip.ToArray(), "PACK1");
        Assert.Equal((1, "wav"), (installed.ItemCount, installed.Formats));
        Assert.Empty(InstalledContentPacks.All);
        game!.OpenContentPicker(new ContentSelection { Title = "Pack" });
        Assert.Contains(Tree(root), e => e is TextElement t && TextOf(t).StartsWith("No content pack is installed"));
        game.CloseContentPicker();
    }

    [Fact]
    public void TheSeededSamplePlayerPlaysItsAttachedSampleOnANote()
    {
        var definition = InstrumentCatalog.All.Single(e => e.BuildDefinition().Id == BifrostModule.DefinitionId).BuildDefinition();
        var player = new ChainDevice { Kind = ChainDeviceKind.Instrument, SourceDefinitionId = definition.Id };
        ModuleMaterializer.Materialize(player, definition);
        Assert.Null(ChainSound.Instrument(player, null, new GraphServices(), 44100));
        var tone = Enumerable.Range(0, 4410).Select(i => (short)(8000 * Math.Sin(i * 0.1))).ToArray();
        ModuleUiMath.ResolveComponent(player, BifrostModule.SamplePlayerSlot)!.LuaFile = BifrostModule.SampleFile("tone.wav", tone, tone, 44100, out _, out _);
        player.Components.Find(c => c.Name == "Sample Level")!.Params["value"] = 0.8f;
        var instrument = ChainSound.Instrument(player, null, new GraphServices(), 44100)!;
        instrument.NoteOn(1, 60, 1);
        var (left, right) = (new float[1024], new float[1024]);
        instrument.Render(left, right);
        Assert.Equal(0.8f * (short)(8000 * Math.Sin(0.5)) / 32768f, left[5], 4);
    }

    [Fact]
    public void OnlyTheNewestHookOfAShortcutFiresSoThePanelsUndoRunsOnce()
    {
        int older = 0;
        var hook = input.AddKeyboardHook(new InputManager.KeyboardShortcut(Keys.Z, InputManager.KeyboardModifiers.Control), () => older++);
        var filter = device.Components.Find(c => c.Name == "Filter")!;
        float before = filter.Params["cutoff"];
        var history = SongRepository.GetOrCreateHistory(song)!;
        history.Do(new SetModuleParamEdit(synth.Id, filter.Id, "cutoff", before, 500, device.Id));
        history.BreakCoalescing();
        history.Do(new SetModuleParamEdit(synth.Id, filter.Id, "cutoff", 500, 300, device.Id));
        game!.OpenModuleUi(synth.Id, device.Id);
        Frame(default, new KeyboardState(Keys.LeftControl, Keys.Z));
        Assert.Equal((0, 500f), (older, filter.Params["cutoff"]));
        input.RemoveKeyboardHook(hook);
        game.CloseModuleUi();
    }

    [Fact]
    public void EscapeClosesThePanelWithItsPresetBrowserAndUiEditor()
    {
        game!.OpenModuleUi(synth.Id, device.Id);
        PresetBrowserModal.Open(root, song, synth, device, SongRepository.GetOrCreateHistory(song), game.OpenModulePanel);
        game.OpenModuleUiEditor(synth.Id, device.Id);
        Assert.Equal(3, root.Children.OfType<ModalWindowElement>().Count());
        Frame(default, new KeyboardState(Keys.Escape));
        Assert.Empty(root.Children.OfType<ModalWindowElement>());
    }

    [Fact]
    public void DialogsFitTheirButtonsAndWrappedParagraphsStackBelowEachOther()
    {
        PresetBrowserModal.Open(root, song, synth, device, SongRepository.GetOrCreateHistory(song), null);
        Frame();
        var save = Tree(root).OfType<BasicButtonElement>().Single(b => TextOf(b.Children.First()) == "Save current as...");
        Assert.True(save.LocalPosition.X >= 0);
        PresetBrowserModal.Close();

        var offer = new ModuleLinkToPublished.Offered(null!, new InstalledModuleEntry { Name = "Pad", Flc = "FLC1" }, 2, null!, new ModuleDefinition { Name = "Pad" });
        ModuleLinkToPublished.Ask(root, synth, device.Id, offer, SongRepository.GetOrCreateHistory(song)!);
        Frame();
        var stack = Tree(root).OfType<VerticalStackElement>().Last(s => s.Children["status"] != null);
        var (what, cost, status) = (stack.Children["what"]!, stack.Children["cost"]!, stack.Children["status"]!);
        Assert.True(what.ActualSize.Y > 40);
        Assert.True(cost.LocalPosition.Y >= what.LocalPosition.Y + what.ActualSize.Y);
        Assert.True(status.LocalPosition.Y >= cost.LocalPosition.Y + cost.ActualSize.Y);
        ModuleLinkToPublished.Close();
    }
}
