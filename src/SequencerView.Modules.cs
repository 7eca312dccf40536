using GustUI.Models;
using RalriTor.Data;
using Selbevex.Core;
using Selbevex.Core.Editing;

namespace RalriTor;

/// <summary>The sequencer's Modules section: add a module to a channel, import and install.</summary>
public sealed partial class SequencerView
{
    private List<ModuleDefinition> menuLibrary = new();

    /// <summary>The Modules menu: Add to channel (the module library), Import module... and Install package....</summary>
    private MenuItemModel ModulesSection()
    {
        menuLibrary = ModuleLibrary.LibraryDefinitions().ToList();
        return new()
        {
            Text = "Modules",
            SubItems = new List<MenuItemModel>
            {
                new()
                {
                    Text = "Add to channel", Enabled = menuLibrary.Count > 0,
                    SubItems = menuLibrary.Select(d => new MenuItemModel { Text = d.Name, Action = _ => AddToChannel(d) }).ToList(),
                },
                new() { Text = "Import module...", Action = _ => ImportModule() },
                new() { Text = "Install package...", Action = _ => InstallPackage() },
            },
        };
    }

    /// <summary>Re-sets the menu bar once My Modules differs from what Add to channel lists.</summary>
    private void RefreshModulesMenu()
    {
        if (!ModuleLibrary.LibraryDefinitions().SequenceEqual(menuLibrary)) Window.SetMenu(MenuSections());
    }

    /// <summary>Puts a device of <paramref name="definition"/> on the selected clip's channel as one undoable step,
    /// with the definitions the song's palette lacks: an instrument takes the instrument's place, an effect goes after
    /// it. A store module's definition goes in with its store reference, so the licence gate decides for it. Then its
    /// panel opens.</summary>
    private void AddToChannel(ModuleDefinition definition)
    {
        var song = sequencerModel.Song;
        if (song == null || sequencerModel.Blocks.FirstOrDefault(b => b.Selected)?.Channel is not { } row || row >= song.Channels.Count)
        {
            StatusBar.ShowTransient("Select a clip first: the module goes on its channel");
            return;
        }
        var channel = song.Channels[row];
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
        var edits = staged.ModuleDefinitions.Select(d => (IEdit)new AddModuleDefinitionEdit(d)).Append(new PutDeviceEdit(channel.Id, device)).ToList();
        var history = SongRepository.GetOrCreateHistory(song);
        history.BreakCoalescing();
        history.Do(new CompositeEdit($"add \"{definition.Name}\" to \"{channel.Name}\"", edits));
        history.BreakCoalescing();
        Console.WriteLine($"[modules] added \"{definition.Name}\" to \"{channel.Name}\" as {device.Kind}");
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
