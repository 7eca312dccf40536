/*
 * Drives the sequencer's Modules menu and the module panel's File and Presets menus by choosing
 * rows from the built menu sections. Each test then checks the song, the undo history, the status
 * bar or the files on disk. A SequencerView over a fresh SequencerModel supplies the Modules menu,
 * and Panel opens a ModuleUiView on one device of the synth channel's chain. Adding to a channel
 * needs a selected clip, so tests call SelectSynthClip first. File paths are queued on the pickers
 * before any row that opens a dialog, so the dialog takes that path.
 */
using System.IO.Compression;
using GustUI.Elements;
using RalriTor.Data;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests;

/// <summary>The sequencer's Modules menu and the module panel's File and Presets menus, chosen as a user does.</summary>
[Collection("graphics")]
public class ModuleMenuTests : DemoSongWindow
{
    /// <summary>
    /// Holds the selection the sequencer reads; it starts empty, so no clip is selected until
    /// SelectSynthClip runs.
    /// </summary>
    private readonly SequencerModel model = new();
    private readonly SequencerView sequencer;

    /// <summary>
    /// A new view is built for every test over the base window's root and input, so each test
    /// starts with no selection.
    /// </summary>
    public ModuleMenuTests(GraphicsFixture fixture) : base(fixture) => sequencer = new SequencerView(root, input, model);

    private void SelectSynthClip()
    {
        // Selects the synth channel's first clip, then runs one sequencer frame so the view picks
        // up the selection that the add-to-channel actions use to find the channel.
        model.Select(synth.Clips[0]);
        sequencer.Update(0.05);
    }

    /// <summary>
    /// Index 0 is the demo synth; index 1 is the device added after it by an earlier menu choice.
    /// </summary>
    private ModuleUiView Panel(int chainIndex) => new(root, game, synth.Id, synth.Chain[chainIndex].Id);

    /// <summary>The row texts under the Modules menu's <paramref name="path"/>.</summary>
    private string[] Rows(params string[] path)
    {
        var menu = sequencer.MenuSections();
        // Goes down one level per path text; Single throws when a level has no row, or more than
        // one row, with that text, so a missing entry fails here.
        foreach (var text in path) menu = menu.Single(i => i.Text == text).SubItems;
        return menu.Select(i => i.Text).ToArray();
    }

    [Fact]
    public void AddToChannelListsItsSectionsPutsEachDeviceAsOneUndoableStepAndLeavesTheSongAsItIsWhenAStoreModuleIsRefused()
    {
        var demo = synth.Chain[0];
        // The first three sections keep this fixed order; further sections such as Installed may
        // follow.
        Assert.Equal(new[] { "In song", "Instruments", "Processors" }, Rows("Modules", "Add to channel").Take(3));
        Assert.Contains("Demo Synth", Rows("Modules", "Add to channel", "In song"));
        Assert.Contains("Saw Lead", Rows("Modules", "Add to channel", "Instruments"));
        Choose(sequencer.MenuSections(), "Modules", "Add to channel", "Processors", "Filter");
        // With nothing selected, the choice only writes the status bar and the chain is left with
        // the demo device alone.
        Assert.Equal("Select a clip first: the module goes on its channel", StatusBar.Text);
        Assert.Equal(new[] { demo }, synth.Chain);

        SelectSynthClip();
        Choose(sequencer.MenuSections(), "Modules", "Add to channel", "Processors", "Filter");
        // An effect is appended after the instrument, so the demo device keeps index 0.
        Assert.Equal((demo, "Filter", ChainDeviceKind.Effect), (synth.Chain[0], synth.Chain[1].Name, synth.Chain[1].Kind));
        Assert.Contains("Filter", Rows("Modules", "Add to channel", "In song"));
        // Once the Filter is in the song, it is listed under In song and no longer under
        // Processors.
        Assert.DoesNotContain("Filter", Rows("Modules", "Add to channel", "Processors"));
        // Choosing an instrument takes the place of the chain's existing instrument, so the chain
        // becomes Square Bass then Filter.
        Choose(sequencer.MenuSections(), "Modules", "Add to channel", "Instruments", "Square Bass");
        Assert.Equal(new[] { "Square Bass", "Filter" }, synth.Chain.Select(d => d.Name));
        sequencer.Update(0.05);
        Assert.Contains(Tree(sequencer.Window), e => e is TextElement t && TextOf(t) == "Square Bass");
        var history = SongRepository.GetOrCreateHistory(song);
        // Each add was one undo step: the first undo brings Demo Synth back, and the second
        // removes the Filter and its definition from the song.
        history.Undo();
        Assert.Equal(new[] { "Demo Synth", "Filter" }, synth.Chain.Select(d => d.Name));
        history.Undo();
        Assert.Equal(new[] { demo }, synth.Chain);
        Assert.DoesNotContain(song.ModuleDefinitions, d => d.Name == "Filter");

        // A store module is refused without this account's module key: through its Installed row, and through a
        // definition that was published as it.
        var index = InstalledModuleIndex.Parse(null);
        // This index row lists an open version, yet the test expects both routes below to be
        // refused.
        index.Upsert(new InstalledModuleEntry { Flc = "WXYZ", Name = "Pads", AuthorName = "Ann", Versions = { new SealedVersion { N = 1, Permissions = ModulePermissions.Open } } });
        DesktopStore.Set(InstalledModules.IndexSettingKey, index.Serialize());
        InstalledModules.Current.Reload();
        // A song definition published as version 1 of that entry, pinned exactly, which gives the
        // second route.
        song.ModuleDefinitions.Add(new ModuleDefinition { Name = "Pads copy", Origin = new() { PublishedAs = index.Entries[0].ToRef(1, ModulePinPolicy.Exact) } });
        // Captured so that each refusal can be shown to leave the chain, the revision and the next
        // undo unchanged.
        var (revision, undo) = (history.Revision, history.NextUndo);
        foreach (var path in new[] { new[] { "Installed", "Ann", "Pads" }, new[] { "In song", "Pads copy" } })
        {
            Choose(sequencer.MenuSections(), new[] { "Modules", "Add to channel" }.Concat(path).ToArray());
            Assert.Contains(Tree(root), e => e is TextElement t && TextOf(t).StartsWith("Refused: its installed package does not open"));
            // Closes the refusal dialog before trying the next route.
            Press("Close");
            Assert.Equal((demo, revision, undo), (synth.Chain.Single(), history.Revision, history.NextUndo));
        }
        InstalledModules.Current.Uninstall("WXYZ");
        // With its only entry uninstalled, the Installed section is no longer listed.
        Assert.DoesNotContain("Installed", Rows("Modules", "Add to channel"));
    }

    [Fact]
    public void TheSynthSavedToMyModulesAndExportedImportsUnderAddToChannelWhileATextFileIsRefused()
    {
        // The library is keyed by the id of the definition the demo synth was built from.
        var id = synth.Chain[0].SourceDefinitionId!.Value;
        var folder = TestData.NewFolder("modules");
        var (bundle, text) = (Path.Combine(folder, "synth.ezmodsrc"), Path.Combine(folder, "notes.txt"));
        File.WriteAllText(text, "not a module");
        var panel = Panel(0);
        Choose(panel.MenuSections(), "File", "Save to My Modules");
        Assert.True(ModuleLibrary.InLibrary(id));
        // Queued before Export so the save dialog writes the bundle to this path.
        SaveFilePicker.Queue(bundle);
        Choose(panel.MenuSections(), "File", "Export module...");
        Choose(panel.MenuSections(), "File", "Remove from My Modules");
        // The module is removed from the library before the import, so only the import can put it
        // back.
        panel.Close();
        Assert.False(ModuleLibrary.InLibrary(id));

        FilePicker.Queue(text);
        Choose(sequencer.MenuSections(), "Modules", "Import module...");
        // The text file is refused as a damaged bundle, and the status message names the file.
        Assert.StartsWith("Could not import \"notes.txt\": The bundle is damaged", StatusBar.Text);
        FilePicker.Queue(bundle);
        Choose(sequencer.MenuSections(), "Modules", "Import module...");
        Assert.StartsWith("Imported \"Demo Synth\"", StatusBar.Text);
        Assert.True(ModuleLibrary.InLibrary(id));
        // Removes the imported entry so the shared library does not carry it into other tests.
        ModuleLibrary.RemoveFromLibrary(id);
    }

    [Fact]
    public void InstallPackageIsRefusedWithoutAnAccountKey()
    {
        var package = Path.Combine(TestData.NewFolder("package"), "any.ezmod");
        // Three bytes that are not a package; the refusal names the missing account key and the
        // installed count stays the same.
        File.WriteAllBytes(package, new byte[] { 1, 2, 3 });
        var installed = InstalledModules.Current.Entries.Count();
        FilePicker.Queue(package);
        Choose(sequencer.MenuSections(), "Modules", "Install package...");
        Assert.Contains("no account key is stored", StatusBar.Text);
        Assert.Equal(installed, InstalledModules.Current.Entries.Count());
    }

    [Fact]
    public void ThePresetsMenuListsADevicesPresetsAndExportsThemAsAPackButRefusesADeviceWithNone()
    {
        SelectSynthClip();
        Choose(sequencer.MenuSections(), "Modules", "Add to channel", "Processors", "Filter");
        var filter = Panel(1);
        // The Presets menu is the panel's second section, and its first two rows are the filter's
        // presets.
        Assert.Equal(new[] { "Muffled", "Resonant" }, filter.MenuSections()[1].SubItems.Take(2).Select(i => i.Text));
        var pack = Path.Combine(TestData.NewFolder("pack"), "filter.ezmodsrc");
        SaveFilePicker.Queue(pack);
        // A pack's lent preset stays out of the export instead of refusing it.
        PackageSeeds.Presets.Add("LENT", new Preset { Name = "Lent", TargetTypeId = "user.f0c70000000540008000000000000001" });
        Choose(filter.MenuSections(), "Presets", "Export preset pack...");
        PackageSeeds.Clear("LENT");
        filter.Close();
        // The archive holds exactly two entries even with the lent preset seeded.
        using (var zip = ZipFile.OpenRead(pack)) Assert.Equal(2, zip.Entries.Count);

        // A path stands queued, so a wrongly allowed export writes it instead of opening a real dialog.
        var demo = Panel(0);
        SaveFilePicker.Queue(pack + "2");
        Choose(demo.MenuSections(), "Presets", "Export preset pack...");
        SaveFilePicker.Queue(null!);
        demo.Close();
        // The demo synth has no presets, so the export is refused with a status message and the
        // queued path is never written.
        Assert.Equal("Choose at least one preset for the pack.", StatusBar.Text);
        Assert.False(File.Exists(pack + "2"));
    }
}
