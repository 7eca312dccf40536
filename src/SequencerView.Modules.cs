using GustUI.Models;
using RalriTor.Data;
using Selbevex.Core;
using Selbevex.Core.Editing;

namespace RalriTor;

/// <summary>The sequencer's Modules section: add a module to a channel, import and install.</summary>
public sealed partial class SequencerView
{
    private List<object?> menuInputs = new();

    /// <summary>What the Modules column's sections are made from: the song, its palette, My Modules and the installed
    /// entries, each list after its length.</summary>
    private List<object?> MenuInputs()
    {
        var palette = sequencerModel.Song?.ModuleDefinitions ?? new List<ModuleDefinition>();
        var library = ModuleLibrary.LibraryDefinitions();
        return [sequencerModel.Song, palette.Count, .. palette, library.Count, .. library, .. InstalledModules.Current.Entries];
    }

    /// <summary>The Modules menu: Add to channel (the Modules column's sections), Import module... and Install
    /// package....</summary>
    private MenuItemModel ModulesSection()
    {
        menuInputs = MenuInputs();
        var sources = ModuleLibrary.SplitDefinitions(sequencerModel.Song);
        var sections = new List<MenuItemModel>();
        void Section(string name, IReadOnlyList<ModuleDefinition> rows)
        {
            if (rows.Count > 0) sections.Add(new() { Text = name, SubItems = rows.Select(d => new MenuItemModel { Text = d.Name, Action = _ => AddToChannel(d) }).ToList() });
        }
        Section("In song", sources.InSong);
        Section("Instruments", sources.Instruments);
        Section("Processors", sources.Processors);
        Section("Mine", sources.Mine);
        if (sources.Installed.Count > 0)
        {
            sections.Add(new()
            {
                Text = "Installed",
                SubItems = sources.Installed.Select(g => new MenuItemModel
                {
                    Text = g.AuthorName, SubItems = g.Entries.Select(e => new MenuItemModel { Text = e.Name, Action = _ => AddInstalled(e) }).ToList(),
                }).ToList(),
            });
        }
        return new()
        {
            Text = "Modules",
            SubItems = new List<MenuItemModel>
            {
                new() { Text = "Add to channel", Enabled = sections.Count > 0, SubItems = sections },
                new() { Text = "Import module...", Action = _ => ImportModule() },
                new() { Text = "Install package...", Action = _ => InstallPackage() },
            },
        };
    }

    /// <summary>Re-sets the menu bar once what the Modules column's sections are made from changed: My Modules, the
    /// song's palette (a song switch) or the installed modules.</summary>
    private void RefreshModulesMenu()
    {
        if (!MenuInputs().SequenceEqual(menuInputs)) Window.SetMenu(MenuSections());
    }

    /// <summary>The selected clip's channel; null, with a hint on the status line, when no clip is selected.</summary>
    private Channel? SelectedChannel()
    {
        var song = sequencerModel.Song;
        if (song != null && sequencerModel.Blocks.FirstOrDefault(b => b.Selected)?.Channel is { } row && row < song.Channels.Count) return song.Channels[row];
        StatusBar.ShowTransient("Select a clip first: the module goes on its channel");
        return null;
    }

    /// <summary>Puts a device of <paramref name="definition"/> on the selected clip's channel, with the definitions the
    /// song's palette lacks. A store module's definition goes in with its store reference, and only when the licence
    /// check allows its installed module, so the gate decides for it.</summary>
    private void AddToChannel(ModuleDefinition definition)
    {
        if (SelectedChannel() is not { } channel) return;
        if (definition.Origin?.PublishedAs is { } published && InstalledModules.Current.Find(published.ProductCode) is { } entry
            && !ModuleLocks.MayInstantiate(entry)) return;
        var song = sequencerModel.Song!;
        bool effect = definition.CustomPorts.Exists(p => p.Direction == PortDirection.Input && p.Kind == PortKind.Audio);
        var device = new ChainDevice
        {
            Name = definition.Name, Kind = effect ? ChainDeviceKind.Effect : ChainDeviceKind.Instrument,
            MaxVoices = definition.MaxVoices, SourceDefinitionId = definition.Id, Ref = definition.Origin?.PublishedAs,
        };
        ModuleMaterializer.Materialize(device, definition);
        // EnsureDefinitionInSong stages the missing definitions; they go in with the device as one step.
        var staged = new Song();
        ModuleLibrary.EnsureDefinitionInSong(song, definition, new EditHistory(staged, int.MaxValue));
        PutOnChannel(channel, device, staged.ModuleDefinitions);
    }

    /// <summary>Puts the device of an installed store module on the selected clip's channel, once its licence check
    /// allows it; a package that doesn't open or holds no module goes on the status line.</summary>
    private void AddInstalled(InstalledModuleEntry entry)
    {
        if (SelectedChannel() is not { } channel || !ModuleLocks.MayInstantiate(entry)) return;
        ChainDevice device;
        try
        {
            device = InstalledModules.Current.CreateDevice(entry.Flc);
        }
        catch (Exception ex) when (ex is SealedPackageException or InvalidOperationException)
        {
            Console.WriteLine($"[modules] could not add \"{entry.Name}\": {FailureSummary.Describe(ex)}");
            StatusBar.ShowTransient(FailureSummary.UserMessage(ex));
            return;
        }
        PutOnChannel(channel, device, new List<ModuleDefinition>());
    }

    /// <summary>Puts <paramref name="device"/>, and the <paramref name="definitions"/> it needs, on
    /// <paramref name="channel"/> as one undoable step: an instrument takes the instrument's place, an effect goes
    /// after it. Then its panel opens.</summary>
    private void PutOnChannel(Channel channel, ChainDevice device, List<ModuleDefinition> definitions)
    {
        var edits = definitions.Select(d => (IEdit)new AddModuleDefinitionEdit(d)).Append(new PutDeviceEdit(channel.Id, device)).ToList();
        var history = SongRepository.GetOrCreateHistory(sequencerModel.Song!);
        history.BreakCoalescing();
        history.Do(new CompositeEdit($"add \"{device.Name}\" to \"{channel.Name}\"", edits));
        history.BreakCoalescing();
        Console.WriteLine($"[modules] added \"{device.Name}\" to \"{channel.Name}\" as {device.Kind}");
        RalriTorGame.Current?.OpenModuleUi(channel.Id, device.Id);
    }

    /// <summary>Imports a module bundle into My Modules; its summary or its refusal goes on the status line.</summary>
    private static void ImportModule()
    {
        FilePicker.Open(".ezmodsrc");
        if (FilePicker.TakePicked() is not { } file) return;
        var result = ModuleBundleImport.Read(file.Bytes);
        StatusBar.ShowTransient(result.Error is { } error ? $"Could not import \"{file.Name}\": {error.Message}" : result.Summary);
    }

    /// <summary>Installs a sealed module package; a refusal goes on the status line.</summary>
    private static void InstallPackage()
    {
        FilePicker.Open(".ezmod");
        if (FilePicker.TakePicked() is not { } file) return;
        try
        {
            var entry = InstalledModules.Current.Install(file.Bytes);
            StatusBar.ShowTransient($"Installed \"{entry.Name}\" by {entry.AuthorName}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[modules] could not install \"{file.Name}\": {FailureSummary.Describe(ex)}");
            StatusBar.ShowTransient($"Could not install \"{file.Name}\": {FailureSummary.UserMessage(ex)}");
        }
    }

    /// <summary>Puts a device on a channel: an instrument in the instrument's place (first when there is none), an
    /// effect at the end of the chain.</summary>
    private sealed class PutDeviceEdit(Guid channelId, ChainDevice device) : IEdit
    {
        private ChainDevice? replaced;

        public string Description => $"add \"{device.Name}\"";

        public string? Apply(Song song)
        {
            if (song.Channels.Find(c => c.Id == channelId) is not { } channel) return $"Could not {Description}: its channel is gone.";
            int at = device.Kind == ChainDeviceKind.Instrument ? channel.Chain.FindIndex(d => d.Kind == ChainDeviceKind.Instrument) : -1;
            replaced = at >= 0 ? channel.Chain[at] : null;
            if (replaced != null) channel.Chain[at] = device;
            else channel.Chain.Insert(device.Kind == ChainDeviceKind.Instrument ? 0 : channel.Chain.Count, device);
            return null;
        }

        public void Revert(Song song)
        {
            if (song.Channels.Find(c => c.Id == channelId) is not { } channel) return;
            if (replaced != null) channel.Chain[channel.Chain.IndexOf(device)] = replaced;
            else channel.Chain.Remove(device);
        }
    }
}
