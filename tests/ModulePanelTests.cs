using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using RalriTor.Audio;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Core.Midi;
using Xunit;

namespace RalriTor.Tests;

public class ModulePanelTests
{
    private static RalriTorGame? game;
    private readonly WindowElement root = new();
    private readonly InputManager input = new();
    private readonly Song song;
    private readonly Channel synth;
    private readonly ChainDevice device;

    public ModulePanelTests()
    {
        _ = TestData.Root;
        root.ElementTrait<SizeTrait>().Set(new TVVector(1280, 760));
        // Nothing is drawn here, so the UI gets its root and input without a graphics device.
        typeof(StaticResources).GetProperty(nameof(StaticResources.InputManager))!.SetValue(null, input);
        typeof(StaticResources).GetProperty(nameof(StaticResources.RootWindow))!.SetValue(null, root);
        SongRepository.EnsureLoading(new HttpClient());
        SongRepository.SwitchToSong(SynthDemoSong.Build());
        song = SongRepository.Song!;
        synth = song.Channels[0];
        device = synth.Chain[0];
        // The panel only calls back into the game; a second running Game would take the shared device's window.
        game ??= (RalriTorGame)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(RalriTorGame));
    }

    private static MouseState Mouse(int x, int y, bool left) =>
        new(x, y, 0, left ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);

    private void Frame(ModuleUiView view, MouseState mouse, KeyboardState keys = default)
    {
        input.Update(root, mouse, keys);
        root.Update();
        view.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16)));
    }

    private static IEnumerable<Element> Tree(Element e) => e.Children.SelectMany(Tree).Prepend(e);

    private float[] RenderNote()
    {
        var instrument = ChainSound.Instrument(device, song.ModuleDefinitions, new GraphServices(), 44100)!;
        instrument.NoteOn(1, 48, 1);
        var (left, right) = (new float[4096], new float[4096]);
        instrument.Render(left, right);
        return left;
    }

    [Fact]
    public void OpeningOnAMissingDeviceClosesWithoutAWindow()
    {
        var view = new ModuleUiView(root, game!, synth.Id, Guid.NewGuid());
        Assert.Null(view.Window);
        Assert.DoesNotContain(root.Children, c => c is ModalWindowElement);
    }

    [Fact]
    public void ADeviceWithoutALayoutShowsTheEmptyStateAndAKnobDragIsOneUndoableEditThatChangesTheSound()
    {
        var empty = new ModuleUiView(root, game!, song.Channels[1].Id, song.Channels[1].Chain[0].Id);
        Frame(empty, Mouse(0, 0, false));
        Assert.Contains(Tree(root), e => e is TextElement t && t.ElementTrait<TextTrait>().Value()?.Text == "No custom UI yet");
        empty.Close();

        ModuleUiLibrary.Save(new ModuleUiLayout
        {
            Name = "Demo", TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Elements = { new UiElementSpec { Kind = UiElementKind.Knob, ComponentSlot = "Filter", ParamId = "cutoff", X = 8, Y = 8, Width = 64, Height = 80 } },
        });
        var view = new ModuleUiView(root, game!, synth.Id, device.Id);
        Frame(view, Mouse(0, 0, false));
        Frame(view, Mouse(0, 0, false));
        var knob = Tree(root).OfType<KnobElement>().Single();
        var at = knob.GetActualXnaPosition(null, false) + new Vector2(10, 10);
        var filter = device.Components.Find(c => c.Name == "Filter")!;
        float before = filter.Params["cutoff"];
        var sound = RenderNote();
        Frame(view, Mouse((int)at.X, (int)at.Y, true));
        for (int dy = 10; dy <= 40; dy += 10) Frame(view, Mouse((int)at.X, (int)at.Y + dy, true));
        Frame(view, Mouse((int)at.X, (int)at.Y + 40, false));
        Assert.True(filter.Params["cutoff"] < before);
        Assert.NotEqual(sound, RenderNote());

        // Ctrl+Z through the panel's shortcut undoes the whole drag at once.
        Frame(view, Mouse(0, 0, false), new KeyboardState(Keys.LeftControl, Keys.Z));
        Assert.Equal(before, filter.Params["cutoff"]);
        Assert.Null(SongRepository.GetOrCreateHistory(song)!.NextUndo);
        view.Close();
    }

    [Fact]
    public void AModSourceAttachesWithItsDepthAndDetaches()
    {
        var components = new List<ModuleInstance>(device.Components);
        var wires = new List<Wire>(device.Wires);
        var source = Assert.Single(ModMatrixMath.Sources(components));
        var filter = components.Find(c => c.Name == "Filter")!;
        var amount = ModMatrixMath.Attach(components, wires, source, filter, song.ModuleDefinitions, 0.35f)!;
        Assert.Null(ModMatrixMath.Attach(components, wires, source, amount, song.ModuleDefinitions, 0.5f));
        var slot = ModMatrixMath.Find(components, wires, source.Key, filter.Id)!;
        Assert.Equal((0.35f, "Envelope", filter), (slot.Depth, slot.SourceLabel, slot.Destination));
        amount.Params["depth"] = -0.5f;
        Assert.Equal(-0.5f, Assert.Single(ModMatrixMath.Slots(components, wires)).Depth);

        // Nested: a lane inside the device is modulated from the outer level, then detached.
        var lane = new ChainDevice { Components = { new ModuleInstance { Name = "Gain", ModuleTypeId = "fx.gain" } } };
        var outer = new ChainDevice { Components = components, Wires = wires, SubDevices = { lane } };
        var levels = new List<DeviceGraphLevel> { DeviceGraphLevel.Snapshot(outer), DeviceGraphLevel.Snapshot(lane) };
        Assert.NotNull(ModMatrixMath.AttachNested(levels, source, lane.Components[0], null, 0.2f));
        levels[0].ApplyTo(outer);
        var nested = Assert.Single(ModMatrixMath.NestedSlots(new List<ChainDevice> { outer, lane }));
        Assert.Equal((lane, 0.2f), (nested.Owner, nested.Depth));
        ModMatrixMath.DetachNested(levels, nested.Amount.Id);
        levels[0].ApplyTo(outer);
        Assert.Empty(ModMatrixMath.NestedSlots(new List<ChainDevice> { outer, lane }));
    }

    [Fact]
    public void AStoreModuleWithoutItsInstalledPackageIsRefusedAndSaysWhy()
    {
        device.Ref = new ModuleRef { ProductCode = "flc-not-installed", Name = "Bought Synth", ModuleId = Guid.NewGuid(), Version = 1 };
        Assert.False(ModuleLocks.MayUse(device));
        Assert.False(ModuleLocks.MayEditPanel(synth.Id, device.Id));
        Assert.True(ModuleLocks.MayUse(song.Channels[1].Chain[0]));
        var about = Assert.Single(root.Children.OfType<ModalWindowElement>());
        Assert.Equal("About Bought Synth", about.Title);
    }

    [Fact]
    public void AMidiNoteOnSoundsOnTheArmedChannelThroughTheLiveAudition()
    {
        var (start, submit, pending) = (LivePreviewStream.DesktopStart, LivePreviewStream.DesktopSubmit, LivePreviewStream.DesktopPendingChunks);
        var chunks = new List<byte[]>();
        LivePreviewStream.DesktopStart = _ => true;
        LivePreviewStream.DesktopSubmit = chunks.Add;
        LivePreviewStream.DesktopPendingChunks = () => 0;
        try
        {
            LiveAudition.ArmedChannelId = synth.Id;
            MidiInput.ReceiveBytes("test-audition", new byte[] { 0x90, 60, 100 });
            while (MidiInput.TryTake(out var m)) LiveAudition.Midi(m);
            LiveAudition.Pump();
            Assert.Contains(chunks, c => c.Any(b => b != 0));
            MidiInput.ReceiveBytes("test-audition", new byte[] { 0x80, 60, 0 });
            while (MidiInput.TryTake(out var m)) LiveAudition.Midi(m);
            LiveAudition.Pump();
        }
        finally
        {
            (LivePreviewStream.DesktopStart, LivePreviewStream.DesktopSubmit, LivePreviewStream.DesktopPendingChunks) = (start, submit, pending);
        }
    }

    [Fact]
    public void ThePreferencesSwitchTurnsPlayInTimeOverAtOnce()
    {
        bool before = PlayInTime.Enabled;
        PreferencesModal.MenuItem(root, game!).Action(null!);
        var toggle = Tree(root).OfType<BasicButtonElement>().Single(b => b.Children.First().ElementTrait<TextTrait>().Value()?.Text is "Turn off" or "Turn on");
        toggle.ElementTrait<OnMouseRelease>().Value().Invoke(new ClickEventArgs(default, new TVVector(0, 0)));
        Assert.Equal(!before, PlayInTime.Enabled);
        Assert.Equal(!before, UserPreferences.PlayInTime);
        PlayInTime.Enabled = before;
    }
}
