using RalriTor.Data;
using Selbevex.Core;

namespace RalriTor;

/// <summary>The module-update checks the game drives: the start-up baseline and store sync, and the per-frame pump.</summary>
public partial class RalriTorGame
{
    private Task<IReadOnlyList<ModuleSync.ModuleJob>>? moduleSync;
    private Song? linkAsked;

    /// <summary>Shows the toasts, settles the installed products as the baseline, then starts a store sync and the pack loader.</summary>
    private void StartModuleUpdates()
    {
        root.AddChild(new ToastView { Depth = 10 }, "toasts");
        ModuleUpdateCheck.BaselineInstalled();
        moduleSync = new ModuleSync().RunAsync();
        _ = LoadLicensedPacksAsync();
    }

    /// <summary>Asks the central service for its state, then loads the packs the user holds a licence for while it is reachable.</summary>
    private static async Task LoadLicensedPacksAsync()
    {
        if (Selbevex.Services.Providers.SelbevexCentral.PackLicensing.Central is not { } central) return;
        await central.ConnectAsync();
        Console.WriteLine($"[packs] selbevex central is {central.State}: "
            + (central.State == Selbevex.Services.ServiceConnectionState.Reachable ? "loading the licensed packs" : "no licensed pack loads"));
        await SongRepository.EnsureLicensedPacksAsync();
    }

    /// <summary>Hands a finished sync to the update check, runs its deferred live apply, and asks about a newly current song.</summary>
    private void PumpModuleUpdates()
    {
        if (moduleSync is { IsCompleted: true } done)
        {
            moduleSync = null;
            ModuleUpdateCheck.AfterSync(root, done.IsCompletedSuccessfully ? done.Result : Array.Empty<ModuleSync.ModuleJob>());
        }
        ModuleUpdateCheck.Pump();
        if (SongRepository.State != SongRepository.LoadState.Ready || SongRepository.Song is not { } song) return;
        ModuleUpdateCheck.OfferFor(root, song);
        if (!ReferenceEquals(linkAsked, song)) AskLinkToPublished(linkAsked = song);
    }

    /// <summary>Asks about the first device of a newly current song that holds its own copy of a module since published.</summary>
    private void AskLinkToPublished(Song song)
    {
        foreach (Channel channel in song.Channels)
            foreach (ChainDevice device in channel.Chain)
            {
                ModuleDefinition? definition = song.ModuleDefinitions.Find(d => d.Id == device.SourceDefinitionId);
                if (definition is null || ModuleLinkToPublished.Offer(device, definition) is not { } offer) continue;
                ModuleLinkToPublished.Ask(root, channel, device.Id, offer, SongRepository.GetOrCreateHistory(song));
                return;
            }
    }
}
