/*
 * Exercises the module panel through the game object that opens, updates and closes it, feeding
 * mouse and keyboard states one frame at a time. Frame runs input, then the root tree, then the
 * open panel, so a press reaches an element before the panel reacts to it. Tests save a layout
 * with ModuleUiLibrary before opening the panel, then run two frames before reading element
 * positions. Sound checks render a note through ChainSound and compare buffers. Undo checks send
 * Ctrl+Z through the same input path the user's keys take.
 */
using System.IO.Compression;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.Managers;
using GustUI.Resources;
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

/// <summary>The module panel: its knobs, mod sources, LFO curve, images, content packs, attached sample, keys, windows and layout.</summary>
[Collection("graphics")]
public class ModulePanelTests(GraphicsFixture fixture) : DemoSongWindow(fixture)
{
    /// <summary>
    /// One 16 ms frame; the default states hold no button and no key, which also releases anything
    /// held in the frame before.
    /// </summary>
    private void Frame(MouseState mouse = default, KeyboardState keys = default)
    {
        input.Update(root, mouse, keys);
        root.Update();
        // The null check makes a frame with no panel open update only input and the root tree.
        game.OpenModulePanel?.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16)));
    }

    /// <summary>
    /// Builds a fresh instrument from the device as it is now, at 44100 Hz with the song's
    /// definitions, starts one note and renders 4096 frames. Two renders with unchanged parameters
    /// can be compared, so a difference shows that a parameter changed.
    /// </summary>
    private float[] RenderNote()
    {
        var instrument = ChainSound.Instrument(device, song.ModuleDefinitions, new GraphServices(), 44100)!;
        instrument.NoteOn(1, 48, 1);
        var (left, right) = (new float[4096], new float[4096]);
        instrument.Render(left, right);
        return left;
    }

    [Fact]
    public void ADeviceWithoutALayoutShowsTheEmptyStateAndAKnobDragIsOneUndoableEditThatChangesTheSound()
    {
        // An unknown device id gives a view with no window and adds no modal to the root.
        Assert.Null(new ModuleUiView(root, game, synth.Id, Guid.NewGuid()).Window);
        Assert.DoesNotContain(root.Children, c => c is ModalWindowElement);
        game.OpenModuleUi(song.Channels[1].Id, song.Channels[1].Chain[0].Id);
        Frame();
        // The second channel's first device has no saved layout, so its panel shows the empty
        // state.
        Assert.Contains(Tree(root), e => e is TextElement t && TextOf(t) == "No custom UI yet");

        // A layout saved under the device's target type id puts one knob on the panel, bound to
        // the Filter component's cutoff.
        ModuleUiLibrary.Save(new ModuleUiLayout
        {
            Name = "Demo", TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Elements = { new UiElementSpec { Kind = UiElementKind.Knob, ComponentSlot = "Filter", ParamId = "cutoff", X = 8, Y = 8, Width = 64, Height = 80 } },
        });
        game.OpenModuleUi(synth.Id, device.Id);
        Frame();
        // The second frame runs once the panel has built its elements, so the knob's position can
        // be read.
        Frame();
        // A point 10 px inside the knob's top-left corner.
        var at = Tree(root).OfType<KnobElement>().Single().GetActualXnaPosition(null, false) + new Vector2(10, 10);
        var filter = device.Components.Find(c => c.Name == "Filter")!;
        float before = filter.Params["cutoff"];
        var sound = RenderNote();
        // Drags down in 10 px steps to 40 px with the button held, then releases it on the last
        // point; dragging down lowers the cutoff.
        for (int dy = 0; dy <= 40; dy += 10) Frame(Mouse(at + new Vector2(0, dy), true));
        Frame(Mouse(at + new Vector2(0, 40), false));
        Assert.True(filter.Params["cutoff"] < before);
        Assert.NotEqual(sound, RenderNote());

        // Ctrl+Z undoes the whole drag at once.
        Frame(default, new KeyboardState(Keys.LeftControl, Keys.Z));
        Assert.Equal(before, filter.Params["cutoff"]);
        // After one undo no step is left, so the whole drag was recorded as a single edit.
        Assert.Null(SongRepository.GetOrCreateHistory(song)!.NextUndo);
        game.CloseModuleUi();
    }

    [Fact]
    public void AModSourceAttachesWithItsDepthAndDetaches()
    {
        // The lists are copies, so the attach and find calls below change the copies and leave the
        // device as it is.
        var components = new List<ModuleInstance>(device.Components);
        var wires = new List<Wire>(device.Wires);
        // The device has exactly one mod source, labelled Envelope below.
        var source = Assert.Single(ModMatrixMath.Sources(components));
        var filter = components.Find(c => c.Name == "Filter")!;
        var amount = ModMatrixMath.Attach(components, wires, source, filter, song.ModuleDefinitions, 0.35f)!;
        // Attaching to the amount component the previous attach created returns null.
        Assert.Null(ModMatrixMath.Attach(components, wires, source, amount, song.ModuleDefinitions, 0.5f));
        var slot = ModMatrixMath.Find(components, wires, source.Key, filter.Id)!;
        Assert.Equal((0.35f, "Envelope", filter), (slot.Depth, slot.SourceLabel, slot.Destination));

        // Nested: a lane inside the device is modulated from the outer level, then detached.
        var lane = new ChainDevice { Components = { new ModuleInstance { Name = "Gain", ModuleTypeId = "fx.gain" } } };
        var outer = new ChainDevice { Components = components, Wires = wires, SubDevices = { lane } };
        // Each level is a snapshot; ApplyTo writes the outer snapshot back to the device before
        // the slots are read.
        var levels = new List<DeviceGraphLevel> { DeviceGraphLevel.Snapshot(outer), DeviceGraphLevel.Snapshot(lane) };
        Assert.NotNull(ModMatrixMath.AttachNested(levels, source, lane.Components[0], null, 0.2f));
        levels[0].ApplyTo(outer);
        var nested = Assert.Single(ModMatrixMath.NestedSlots(new List<ChainDevice> { outer, lane }));
        Assert.Equal((lane, 0.2f), (nested.Owner, nested.Depth));
        // The slot is detached by its amount component's id, and after applying the change no
        // nested slot remains.
        ModMatrixMath.DetachNested(levels, nested.Amount.Id);
        levels[0].ApplyTo(outer);
        Assert.Empty(ModMatrixMath.NestedSlots(new List<ChainDevice> { outer, lane }));
    }

    [Fact]
    public void AStoreModuleWithoutItsInstalledPackageIsRefusedAndSaysWhy()
    {
        // The product code names no installed package, so the device is locked.
        device.Ref = new ModuleRef { ProductCode = "flc-not-installed", Name = "Bought Synth", ModuleId = Guid.NewGuid(), Version = 1 };
        Assert.False(ModuleLocks.MayUse(device));
        Assert.False(ModuleLocks.MayEditPanel(synth.Id, device.Id));
        // A device on another channel, with no such reference, stays usable.
        Assert.True(ModuleLocks.MayUse(song.Channels[1].Chain[0]));
        // After these checks exactly one modal is open, titled after the module's name.
        Assert.Equal("About Bought Synth", Assert.Single(root.Children.OfType<ModalWindowElement>()).Title);
    }

    [Fact]
    public void AMidiNoteOnSoundsOnTheArmedChannelThroughTheLiveAudition()
    {
        int? before = null;
        // Sends raw MIDI bytes under a test input name, hands every queued message to
        // LiveAudition, then pumps output and audition for 400 ms.
        void Play(params byte[] message)
        {
            MidiInput.ReceiveBytes("test-audition", message);
            while (MidiInput.TryTake(out var m)) LiveAudition.Midi(m);
            // Keeps the output length from before the first message, so the loudness check looks
            // only at audio written afterwards.
            before ??= WaveOut.Written().Length;
            for (var end = Environment.TickCount64 + 400; Environment.TickCount64 < end; WaveOut.Pump(20)) LiveAudition.Pump();
        }
        LiveAudition.ArmedChannelId = synth.Id;
        // A note-on (status 0x90) for note 60 at velocity 100.
        Play(0x90, 60, 100);
        // Some sample written after the note starts must peak above 3000.
        Assert.True(WaveOut.Loudest(WaveOut.Written(), before!.Value) > 3000);
        // A note-off (status 0x80) releases the note.
        Play(0x80, 60, 0);
    }

    [Fact]
    public void ThePreferencesSwitchTurnsPlayInTimeOverAtOnce()
    {
        bool before = PlayInTime.Enabled;
        // The menu item's action opens the preferences dialog; its button label depends on the
        // current setting.
        PreferencesModal.MenuItem(root, game).Action(null!);
        Press(before ? "Turn off" : "Turn on");
        Assert.Equal(!before, PlayInTime.Enabled);
        Assert.Equal(!before, UserPreferences.PlayInTime);
        // Puts the setting back for other tests.
        PlayInTime.Enabled = before;
    }

    [Fact]
    public void AClickOnAnLfoCardDrawsItsCurveAsOneUndoableEdit()
    {
        // Adds an LFO source to the device; its shape starts empty, as the undo below shows.
        var lfo = (ModuleInstance)ModMatrixMath.AddSource(device, "synth.lfo")!;
        // A layout with only the mod-source rail, so the LFO card's curve element is on the panel.
        ModuleUiLibrary.Save(new ModuleUiLayout
        {
            Name = "Rail", TargetTypeId = PresetMath.ResolveTargetTypeId(device), UserEdited = true, Width = 1100,
            Elements = { new UiElementSpec { Kind = UiElementKind.ModSources, X = 0, Y = 0, Width = 1100, Height = 110 } },
        });
        game.OpenModuleUi(synth.Id, device.Id);
        Frame();
        Frame();
        var at = Tree(root).OfType<LfoCurveElement>().Single().Bounds.Center.ToVector2();
        Frame(Mouse(at, true));
        Frame(Mouse(at, false));
        // One click at the curve's centre gives a shape of three entries.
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
        // Writes a real 4×4 PNG through the graphics device, so the panel can load it as a
        // texture.
        using (var file = File.Create(png)) new Microsoft.Xna.Framework.Graphics.Texture2D(StaticResources.GraphicsDevice, 4, 4).SaveAsPng(file, 4, 4);
        game.OpenModuleUiEditor(synth.Id, device.Id);
        // The text file is queued and tried first; only the PNG adds an element, as the Single
        // check below shows.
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
        // Some element's background fill is an image whose texture loader returns a texture.
        Assert.Contains(Tree(root), e => e.ElementTrait<GustUI.Traits.BackgroundFillTrait>().Value() is TVFillImage { Texture: { } t } && t() != null);
        game.CloseModuleUi();
    }

    [Fact]
    public void AContentPackUnpacksThroughTheInstallerAndThePickerSaysNoneIsInstalled()
    {
        var zip = new MemoryStream();
        // The archive leaves the stream open, so ToArray still works after the archive is
        // disposed.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var entry = archive.CreateEntry("drums/kick.wav").Open()) entry.Write(new byte[] { 1, 2, 3 });
        // The installer takes a file name, the bytes and a pack code, and reports one item in wav
        // format.
        var installed = InstalledModules.ContentPackInstaller!("PACK1.zip", zip.ToArray(), "PACK1");
        Assert.Equal((1, "wav"), (installed.ItemCount, installed.Formats));
        // Unpacking alone does not list the pack as installed.
        Assert.Empty(InstalledContentPacks.All);
        game.OpenContentPicker(new ContentSelection { Title = "Pack" });
        Assert.Contains(Tree(root), e => e is TextElement t && TextOf(t).StartsWith("No content pack is installed"));
        game.CloseContentPicker();
        // Deletes the unpacked folder so other tests start without it.
        Directory.Delete(AppDataRoot.Folder("content-packs", "PACK1"), true);
    }

    [Fact]
    public void TheSeededSamplePlayerPlaysItsAttachedSampleOnANote()
    {
        // The catalogue entry whose built definition carries the sample player's id.
        var definition = InstrumentCatalog.All.Single(e => e.BuildDefinition().Id == BifrostModule.DefinitionId).BuildDefinition();
        var player = new ChainDevice { Kind = ChainDeviceKind.Instrument, SourceDefinitionId = definition.Id };
        ModuleMaterializer.Materialize(player, definition);
        // With no sample attached yet, no instrument is built.
        Assert.Null(ChainSound.Instrument(player, null, new GraphServices(), 44100));
        // 4410 samples of a sine with 0.1 rad steps and amplitude 8000.
        var tone = Enumerable.Range(0, 4410).Select(i => (short)(8000 * Math.Sin(i * 0.1))).ToArray();
        // The same tone goes to both sides at 44100 Hz.
        ModuleUiMath.ResolveComponent(player, BifrostModule.SamplePlayerSlot)!.LuaFile = BifrostModule.SampleFile("tone.wav", tone, tone, 44100, out _, out _);
        player.Components.Find(c => c.Name == "Sample Level")!.Params["value"] = 0.8f;
        var instrument = ChainSound.Instrument(player, null, new GraphServices(), 44100)!;
        instrument.NoteOn(1, 60, 1);
        var (left, right) = (new float[1024], new float[1024]);
        instrument.Render(left, right);
        // The sample at index 5 is sin(0.5)·8000 ≈ 3835.5, cast to 3835; ÷32768 ≈ 0.11704, then
        // ×0.8 gives ≈ 0.09363, checked to four places.
        Assert.Equal(0.8f * (short)(8000 * Math.Sin(0.5)) / 32768f, left[5], 4);
    }

    [Fact]
    public void EscapeClosesThePanelWithItsPresetBrowserAndUiEditor()
    {
        game.OpenModuleUi(synth.Id, device.Id);
        // The preset browser opens above the panel, then the editor opens, giving three modals.
        PresetBrowserModal.Open(root, song, synth, device, SongRepository.GetOrCreateHistory(song), game.OpenModulePanel);
        game.OpenModuleUiEditor(synth.Id, device.Id);
        Assert.Equal(3, root.Children.OfType<ModalWindowElement>().Count());
        // One Escape press closes all three at once.
        Frame(default, new KeyboardState(Keys.Escape));
        Assert.Empty(root.Children.OfType<ModalWindowElement>());
    }
}
