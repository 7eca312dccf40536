/*
 * Checks the stores that keep modules, panels, presets and images in the desktop store, and the
 * bundle and preset pack formats that carry them. UserModule builds a small song whose pad module
 * nests a voice module through a lane; tests save, export or gate it. Restart drops the stores'
 * static caches, so the next read comes from the desktop store. Several tests corrupt a stored
 * value, restart, write again, then restore the value, to show that a write in that run leaves
 * alone an entry it could not read.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using RalriTor.Data;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests;

public class ModuleTests
{
    /// <summary>
    /// Reading TestData.Root runs its set-up before any store is used.
    /// </summary>
    public ModuleTests() => _ = TestData.Root;

    /// <summary>What a new run would hold: every static cache of these stores dropped, so the next read comes from the desktop store.</summary>
    private static void Restart(params Type[] stores)
    {
        foreach (var type in stores)
            foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                // Constants cannot be set.
                if (field.IsLiteral) continue;
                // Readonly fields cannot be reassigned, so a readonly dictionary cache is emptied
                // instead; readonly fields of other types are left as they are.
                if (field.IsInitOnly) (field.GetValue(null) as System.Collections.IDictionary)?.Clear();
                else field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
    }

    private static (Song Song, ModuleDefinition Pad, ModuleDefinition Voice) UserModule(string name)
    {
        // The voice has one oscillator.
        var voice = new ModuleDefinition { Name = name + " Voice", Components = { new ModuleInstance { Name = "Osc", ModuleTypeId = "synth.osc" } } };
        // The lane refers to the voice by definition id, which makes the voice a nested module of
        // the pad.
        var lane = new ModuleInstance { Name = "Lane", ModuleTypeId = "stack.lane", Chain = { new ChainDevice { Name = "Voice", SourceDefinitionId = voice.Id } } };
        // The pad allows 6 voices, and its Amp component has gain 0.5, which a panel knob and a
        // preset address below.
        var pad = new ModuleDefinition { Name = name, MaxVoices = 6, Components = { lane, new ModuleInstance { Name = "Amp", ModuleTypeId = "synth.gain", Params = { ["gain"] = 0.5f } } } };
        var song = new Song();
        // Both definitions are in the song, so the lane's reference resolves.
        song.ModuleDefinitions.AddRange(new[] { pad, voice });
        return (song, pad, voice);
    }

    [Fact]
    public void ExportedBundleImportsIntoMyModulesWithItsNestedModulePanelPresetAndImage()
    {
        var (song, pad, voice) = UserModule("Pad");
        // The target type id ties the panel and the presets to the pad.
        var target = ModuleBundleExport.TargetTypeIdFor(pad);
        var image = ImageAssetLibrary.Import("back.png", new byte[] { 1, 2, 3 })!.Value;
        ModuleUiLibrary.Save(new ModuleUiLayout { Name = "Pad panel", TargetTypeId = target, BackgroundImageAssetId = image,
            Elements = { new UiElementSpec { Kind = UiElementKind.Knob, ComponentSlot = "Amp", ParamId = "gain" } } });
        PresetLibrary.Save(new Preset { Name = "Quiet", TargetTypeId = target, Values = { ["Amp"] = new() { ["gain"] = 0.2f } } });
        // This preset is filed under Unsorted; the summary below counts one preset, so it is not
        // carried in the bundle.
        PresetLibrary.Save(new Preset { Name = "Unfiled", TargetTypeId = target, Folder = PresetFolders.Unsorted });

        // MaxVoicesFor yields 6 here, as the manifest check shows.
        var export = ModuleBundleExport.Write(pad, song, ModuleBundleExport.MaxVoicesFor(pad, song));
        Assert.Null(export.Error);
        Assert.Equal("Pad.ezmodsrc", export.FileName);

        // The panel and image are deleted so that only the import can bring them back.
        ModuleUiLibrary.Delete(target);
        ImageAssetLibrary.Delete(image);
        var import = ModuleBundleImport.Read(export.Bytes!);

        Assert.Null(import.Error);
        Assert.Equal("Imported \"Pad\" (1 nested module, a panel, 1 preset, 1 image) — Add > My modules", import.Summary);
        Assert.True(ModuleLibrary.InLibrary(pad.Id) && ModuleLibrary.InLibrary(voice.Id));
        Assert.Equal(6, import.Content!.Manifest.MaxVoices);
        var panel = ModuleUiLibrary.StoredLayoutFor(target)!;
        Assert.False(panel.UserEdited);
        Assert.Equal("gain", panel.Elements.Single().ParamId);
        Assert.Equal(new byte[] { 1, 2, 3 }, Convert.FromBase64String(ImageAssetLibrary.Find(image)!.Data));
        Assert.Equal(0.2f, PresetLibrary.PresetsFor(target).Single(p => p.Name == "Quiet").Values["Amp"]["gain"]);
    }

    [Fact]
    public void AModuleNestingAStoreModuleIsNotExportedUnlessItsAuthorOpenedIt()
    {
        var (song, pad, voice) = UserModule("Borrowed");
        voice.Origin = new ModuleOrigin { PublishedAs = new ModuleRef { ProductCode = "ABCD", Name = "Voice", AuthorName = "Someone" } };

        // The nested voice was published by another author and not opened, so the export gives no
        // bytes and an error.
        var refused = ModuleBundleExport.Write(pad, song, 1);
        Assert.Null(refused.Bytes);
        Assert.Contains("licence does not allow exporting", refused.Error!.Message);

        voice.Origin.OpenedByAuthor = true;
        Assert.Null(ModuleBundleExport.Write(pad, song, 1).Error);

        // Only opening the package under the author grant sets the flag: a file neither keeps nor gives it.
        var json = SongSerializer.SerializeDefinition(voice);
        Assert.DoesNotContain("OpenedByAuthor", json);
        song.ModuleDefinitions[1] = SongSerializer.DeserializeDefinition(json.Replace("\"Origin\":{", "\"Origin\":{\"OpenedByAuthor\":true,"));
        // The injected flag is read back without effect, so the export is still refused.
        Assert.Contains("licence does not allow exporting", ModuleBundleExport.Write(pad, song, 1).Error!.Message);
    }

    [Fact]
    public void LibrarySavesRemovesSeedsAndPrunesFactoryEntriesAcrossARestart()
    {
        Type[] stores = { typeof(ModuleLibrary) };
        var (song, mine, voice) = UserModule("Mine");
        var retired = new ModuleDefinition { Id = new Guid("f0c70000-0008-4000-8000-000000000001"), Name = "Old Organ" };
        var superseded = new ModuleDefinition { Id = new Guid("f0c70000-0001-4000-8000-000000000000"), Name = "Saw Lead (old)" };

        // The run before: the organ was still shipped and the lead had an older revision.
        ModuleLibrary.SeedFactoryDefinition(retired);
        ModuleLibrary.SeedFactoryDefinition(superseded);
        // Passing both ids as the current factory set keeps both entries in this earlier run.
        ModuleLibrary.RemoveRetiredFactoryEntries(new[] { retired.Id, superseded.Id });
        ModuleLibrary.SaveToLibrary(mine, song.ModuleDefinitions, song);
        Restart(stores);

        // This run seeds the catalogue as start-up does.
        var factoryIds = new Dictionary<string, List<Guid>>();
        foreach (var entry in InstrumentCatalog.All)
        {
            var definition = entry.BuildDefinition();
            InstrumentCatalog.AddFactoryId(factoryIds, definition);
            ModuleLibrary.SeedFactoryDefinition(definition);
        }
        ModuleLibrary.RemoveSupersededFactoryEntries(factoryIds);
        ModuleLibrary.RemoveRetiredFactoryEntries(factoryIds.Values.SelectMany(ids => ids).ToList());
        Assert.False(ModuleLibrary.InLibrary(retired.Id) || ModuleLibrary.InLibrary(superseded.Id));

        // Pruning leaves the user's own entries alone.
        Assert.True(ModuleLibrary.InLibrary(mine.Id) && ModuleLibrary.InLibrary(voice.Id));

        // Removal returns true the first time and false once the entry is gone.
        Assert.True(ModuleLibrary.RemoveFromLibrary(mine.Id));
        Assert.False(ModuleLibrary.RemoveFromLibrary(mine.Id));
        Restart(stores);
        Assert.False(ModuleLibrary.InLibrary(mine.Id));
        // A factory entry seeded this run is still there after a restart.
        Assert.True(ModuleLibrary.InLibrary(factoryIds["f0c70000-0006"][0]));
        Assert.False(ModuleLibrary.InLibrary(retired.Id));

        // A store module its author opened, playing a SoundFont of the song, is saved as their own, of its category.
        var font = new SoundFontEntry { Data = new byte[] { 1 } };
        song.SoundFonts.Add(font);
        voice.Components.Add(new ModuleInstance { Name = "Font", ModuleTypeId = "synth.sf2", SoundFontId = font.Id });
        (voice.Category, voice.Origin) = ("Keys", new ModuleOrigin { PublishedAs = new ModuleRef { ProductCode = "ABCD" }, OpenedByAuthor = true });
        ModuleLibrary.SaveToLibrary(voice, song.ModuleDefinitions, song);
        var kept = ModuleLibrary.LibraryDefinitions().Single(d => d.Id == voice.Id);
        // The saved copy keeps its category, drops its origin, and carries the song's SoundFont
        // that it uses.
        Assert.Equal(("Keys", null, font.Id), (kept.Category, kept.Origin, kept.SoundFonts.Single().Id));

        // An entry the library could not read is still listed after a save in that run, once it reads again.
        var key = "selbevex.moduleLibrary." + voice.Id;
        var body = DesktopStore.Get(key);
        DesktopStore.Set(key, "not json");
        Restart(stores);
        var other = UserModule("Other");
        ModuleLibrary.SaveToLibrary(other.Pad, other.Song.ModuleDefinitions, other.Song);
        DesktopStore.Set(key, body);
        Restart(stores);
        // Saving another module while the entry was unreadable did not drop it, so it lists again
        // once its body is back.
        Assert.True(ModuleLibrary.InLibrary(voice.Id));
    }

    [Fact]
    public void PanelShownIsTheSavedLayoutElseTheFactoryPanelAndSurvivesARestartAlsoForTheNextRunsDemoSynth()
    {
        var echo = new ChainDevice { SourceDefinitionId = new Guid(InstrumentCatalog.FourTapEchoIdN), Kind = ChainDeviceKind.Effect };
        // With the saved layout deleted, the factory layout is the one shown.
        ModuleUiLibrary.Delete(FourTapEchoIdentity.TargetTypeId);
        var factory = ModuleUiLibrary.ShownLayoutFor(echo)!;
        Assert.Equal("4-Tap Echo", factory.Name);
        Assert.Equal(13, factory.Elements.Count);

        factory.UserEdited = true;
        factory.Elements.RemoveAt(1);
        // An edited copy of the factory layout, one element short, is saved and then read back
        // after a restart.
        ModuleUiLibrary.Save(factory);
        Restart(typeof(ModuleUiLibrary));
        var shown = ModuleUiLibrary.ShownLayoutFor(echo)!;
        Assert.True(shown.UserEdited);
        Assert.Equal(12, shown.Elements.Count);
        // A device without a definition, holding a bare gain component, has no layout at all.
        Assert.Null(ModuleUiLibrary.ShownLayoutFor(new ChainDevice { Components = { new ModuleInstance { ModuleTypeId = "fx.gain" } } }));

        // A layout the library could not read is still there after a save in that run, once it reads again.
        var key = "selbevex.moduleUiLibrary." + shown.Id;
        var body = DesktopStore.Get(key);
        DesktopStore.Set(key, "not json");
        Restart(typeof(ModuleUiLibrary));
        // Built from a fresh demo song, as the next run would build it.
        var demo = PresetMath.ResolveTargetTypeId(SynthDemoSong.Build().Channels[0].Chain[0]);
        ModuleUiLibrary.Save(new ModuleUiLayout { Name = "Kept", TargetTypeId = demo, UserEdited = true });
        // The saved layout is shown for another fresh build, since layouts are matched by target
        // type id.
        Assert.Equal("Kept", ModuleUiLibrary.ShownLayoutFor(SynthDemoSong.Build().Channels[0].Chain[0])?.Name);
        ModuleUiLibrary.Delete(demo);
        DesktopStore.Set(key, body);
        Restart(typeof(ModuleUiLibrary));
        // Once its body is restored, the edited echo layout with 12 elements is back.
        Assert.Equal(12, ModuleUiLibrary.ShownLayoutFor(echo)!.Elements.Count);
    }

    [Fact]
    public void PresetPackOfAnUnpublishedDeviceTargetsItsDefinitionResolvesBackToItAndRefusesForeignPresets()
    {
        var (song, pad, voice) = UserModule("Keys");
        var device = new ChainDevice { Name = "Keys", SourceDefinitionId = pad.Id, MaxVoices = 4 };
        var target = PresetPackExport.TargetFor(device, song);
        // A device of an unpublished definition targets "user." plus the definition id in N
        // format, with version 0.
        Assert.Equal(("user." + pad.Id.ToString("N"), "Keys", 0, false), (target.TypeId, target.Name, target.Version, target.Published));
        // The hash covers the pad, its nested voice and the device's 4 voices.
        Assert.Equal(InterfaceHash.Compute(pad, new List<ModuleDefinition> { voice }, 4), target.InterfaceHash);
        var bare = PresetPackExport.TargetFor(new ChainDevice { Components = { new ModuleInstance { ModuleTypeId = "fx.gain" } } }, song);
        // A device with no definition falls back to the shape hash of its component type.
        Assert.Equal(PresetPackExport.ShapeHash("fx.gain", 1), bare.InterfaceHash);

        var preset = new Preset { Name = "Soft", TargetTypeId = target.TypeId, Values = { ["Amp"] = new() { ["gain"] = 0.3f } } };
        var written = PresetPackExport.Write(new[] { preset }, target, "Keys pack", "Two soft keys");
        Assert.Null(written.Error);
        // The file name comes from the pack name.
        Assert.Equal("Keys pack.ezmodsrc", written.FileName);
        using (var zip = new ZipArchive(new MemoryStream(written.Bytes)))
        using (var manifest = JsonDocument.Parse(zip.GetEntry("manifest.json")!.Open()))
            Assert.Equal(target.InterfaceHash, manifest.RootElement.GetProperty("TargetInterfaceHash").GetString());
        // Exported presets get new ids.
        Assert.NotEqual(preset.Id, written.Content.Presets[0].Id);
        var back = PresetPackLibrary.TargetFor(written.Content.Manifest.TargetTypeId, device, song, written.Content.Manifest.TargetName);
        // The manifest's target resolves back to the device, with the same name and hash.
        Assert.Equal(("Keys", true, target.InterfaceHash), (back.Name, back.Resolved, back.InterfaceHash));

        var foreign = new Preset { Name = "Other", TargetTypeId = "fx.gain" };
        // A preset for another type is refused, and so is a pack with no target.
        Assert.Contains("another module", PresetPackExport.Write(new[] { foreign }, target, "x", "").Error.Message);
        Assert.NotNull(PresetPackExport.Write(new[] { preset }, null, "x", "").Error);
    }

    [Fact]
    public void StoreModulesStayBehindSignInAndAWrittenIndexRowGrantsNothing()
    {
        var installed = InstalledModules.Current;
        // A device with no store reference can be embedded.
        Assert.True(ModuleGate.For(new ChainDevice()).CanEmbed);

        // A row written by hand grants nothing until the package itself opens: not its author grant, nor a version it
        // lists with permissions; a version the row lacks, or one without permissions, is refused whatever the song's
        // reference says.
        var index = InstalledModuleIndex.Parse(null);
        index.Upsert(new InstalledModuleEntry { Flc = "ABCD", Name = "Pads", Grant = ModuleGrant.MachinisticAuthor,
            Versions = { new SealedVersion { N = 1, Permissions = new ModulePermissions { OpenGraph = false } }, new SealedVersion { N = 2 } } });
        DesktopStore.Set(InstalledModules.IndexSettingKey, index.Serialize());
        // A blob is put in the service cache under the product's key, so a package is present but
        // does not open.
        ServiceHost.CacheFor("selbevex-central").PutBlob(InstalledModules.BlobKey("ABCD"), new byte[64], sensitive: true);
        installed.Reload();
        // Each device's song reference claims open permissions, which the gate does not follow.
        ModuleAccessDecision Gate(int version) => ModuleGate.For(new ChainDevice { Ref = new ModuleRef { ProductCode = "ABCD", Version = version, Permissions = ModulePermissions.Open } });
        // Version 1 is refused on all four counts, with the reason package-closed.
        Assert.Equal(new ModuleAccessDecision(false, false, false, false, "package-closed"), Gate(1));
        Assert.Equal((false, "no-permissions"), (Gate(2).CanUse, Gate(2).Reason));
        Assert.Equal((false, "version-not-installed"), (Gate(3).CanUse, Gate(3).Reason));

        // The package stays closed until the account signs in again.
        Assert.False(installed.TryMaterialize(new ChainDevice { Ref = new ModuleRef { ProductCode = "ABCD", Version = 1 } }, out var reason));
        Assert.StartsWith("Sign in to selbevex central first", reason);
        // Uninstalling returns true, is recorded as done on purpose, and empties the cached blob.
        Assert.True(installed.Uninstall("ABCD") && installed.WasRemovedOnPurpose("ABCD"));
        Assert.Empty(ServiceHost.CacheFor("selbevex-central").GetBlob(InstalledModules.BlobKey("ABCD"))!);
    }

    [Fact]
    public void ImageLibraryRefusesEmptyAndOversizedImports()
    {
        Assert.Null(ImageAssetLibrary.Import("empty.png", Array.Empty<byte>()));
        // An empty import and one over MaxBytes both give null.
        Assert.Null(ImageAssetLibrary.Import("huge.png", new byte[ImageAssetLibrary.MaxBytes + 1]));
        var id = ImageAssetLibrary.Import("dot.png", new byte[] { 9 })!.Value;
        Restart(typeof(ImageAssetLibrary));
        // The imported image survives a restart.
        Assert.Equal("dot.png", ImageAssetLibrary.Find(id)!.Name);
        ImageAssetLibrary.Delete(id);
        Assert.Null(ImageAssetLibrary.Find(id));

        // An index that can't be read is left as it is by the next import.
        const string key = "selbevex.imageAssets.index";
        // Appending "]" makes the stored index unreadable.
        var unreadable = DesktopStore.Get(key) + "]";
        DesktopStore.Set(key, unreadable);
        Restart(typeof(ImageAssetLibrary));
        ImageAssetLibrary.Import("dot.png", new byte[] { 9 });
        // The import leaves the unreadable index exactly as it was.
        Assert.Equal(unreadable, DesktopStore.Get(key));
        // Dropping the added character restores the index, and the restart makes later tests read
        // it again.
        DesktopStore.Set(key, unreadable[..^1]);
        Restart(typeof(ImageAssetLibrary));
    }
}
