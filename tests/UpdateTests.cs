/*
 * Checks module update tracking against a written installed-module index. The ledger's
 * case-insensitive keys and empty fallback are tested, along with listing and announcing newer
 * versions. Breaking versions are offered on song open until asked about or skipped. Live apply
 * must refuse to move devices, and the link-to-published offer is covered. Installed writes the
 * index and per-module blobs, then reloads InstalledModules.Current. Pads builds the PADS entry
 * whose versions carry the given interface hashes, and SongWith nests one referencing device
 * inside a module instance's chain.
 */
using RalriTor.Data;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests;

public class UpdateTests
{
    /// <summary>
    /// Reads TestData.Root before any test touches stored settings.
    /// </summary>
    public UpdateTests() => _ = TestData.Root;

    /// <summary>Installs index rows as the installed index keeps them (no package, so nothing opens without the account key).</summary>
    private static void Installed(params InstalledModuleEntry[] entries)
    {
        // Parse(null) starts an empty index.
        var index = InstalledModuleIndex.Parse(null);
        foreach (var entry in entries) index.Upsert(entry);
        DesktopStore.Set(InstalledModules.IndexSettingKey, index.Serialize());
        foreach (var entry in entries) ServiceHost.CacheFor("selbevex-central").PutBlob(InstalledModules.BlobKey(entry.Flc), new byte[64], sensitive: true);
        InstalledModules.Current.Reload();
    }

    /// <summary>
    /// Versions are numbered from 1 in order, each with its given interface hash.
    /// </summary>
    private static InstalledModuleEntry Pads(params string[] hashes) => new()
    {
        Flc = "PADS", Name = "Pads", AuthorName = "Ann", Grant = ModuleGrant.Edition, ModuleId = new Guid("0f0f0000-0000-4000-8000-000000000001"),
        Versions = hashes.Select((h, i) => new SealedVersion { N = i + 1, InterfaceHash = h }).ToList(),
    };

    private static (Song Song, ChainDevice Device) SongWith(ModuleRef reference)
    {
        // The device sits two chains deep, so the update checks must look inside module instances.
        var device = new ChainDevice { Name = "Pads", Ref = reference };
        var song = new Song { Name = "Tune" };
        song.Channels.Add(new Channel { Chain = { new ChainDevice { Components = { new ModuleInstance { Chain = { device } } } } } });
        return (song, device);
    }

    [Fact]
    public void LedgerKeysIgnoreCaseAndACorruptOneIsEmpty()
    {
        var ledger = new ModuleUpdateLedger();
        Assert.True(ledger.EnsureBaseline("PADS", 2));
        // "pads" finds the baseline set under "PADS", so the call reports no new baseline.
        Assert.False(ledger.EnsureBaseline("pads", 5));
        ledger.Skip("PADS", 3);
        Assert.Equal(new[] { 3 }, ledger.SkippedFor("pads"));

        UserPreferences.ModuleUpdateLedger = "{not a ledger";
        // An unreadable stored ledger loads as empty.
        Assert.Equal("{}", ModuleUpdateCheck.LoadLedger().Format());
    }

    [Fact]
    public void ANewerVersionIsListedOnceAndAnnouncedUntilItsToastIsDismissed()
    {
        UserPreferences.ModuleUpdateLedger = "";
        Installed(Pads("a"));
        ModuleUpdateCheck.BaselineInstalled();
        // NEWP is installed but was never baselined, and it must not appear as an update.
        Installed(Pads("a", "b"), new InstalledModuleEntry { Flc = "NEWP", Name = "New", Versions = { new SealedVersion { N = 3 } } });

        var update = Assert.Single(ModuleUpdateCheck.Current());
        // v1 to v2 with a changed interface hash is listed as breaking and not yet announced.
        Assert.Equal(("PADS", "v1 → v2", true, false), (update.Flc, update.VersionLine, update.Breaking, update.Announced));
        ModuleUpdateCheck.Announce(ModuleUpdateCheck.Current());
        var toast = Assert.Single(Toasts.Kept, t => t.ActionLabel == "Review updates");
        Assert.Equal("Pads has a new version (v1 → v2) that changes its controls.", toast.Message);
        toast.Dismiss();

        // Dismissing the toast marks the update announced, so announcing again shows nothing.
        Assert.True(Assert.Single(ModuleUpdateCheck.Current()).Announced);
        ModuleUpdateCheck.Announce(ModuleUpdateCheck.Current());
        Assert.DoesNotContain(Toasts.Kept, t => t.ActionLabel == "Review updates");
    }

    [Fact]
    public void SongOpenOffersABreakingVersionUntilAskedOrSkipped()
    {
        UserPreferences.ModuleUpdateLedger = "";
        // Hashes a, a, b give three versions; a device pinned strictly at v1 is offered v3.
        Installed(Pads("a", "a", "b"));
        var (song, device) = SongWith(Pads().ToRef(1, ModulePinPolicy.Strict));

        var waiting = Assert.Single(ModuleUpdateCheck.Waiting(song));
        Assert.Equal((1, 3), (waiting.Update.FromVersion, waiting.Update.ToVersion));
        Assert.Equal(device.Id, Assert.Single(waiting.Devices).DeviceId);
        // Recording the ask stores 3 on the device's reference, hiding it unless includeAsked is
        // set.
        ModuleUpdateCheck.RecordAsked(song, waiting.Devices);
        Assert.Equal(3, device.Ref!.UpdatePromptedVersion);
        Assert.Empty(ModuleUpdateCheck.Waiting(song));
        Assert.Single(ModuleUpdateCheck.Waiting(song, includeAsked: true));

        var ledger = ModuleUpdateCheck.LoadLedger();
        // Skipping v3 in the ledger hides it even from the includeAsked listing.
        ledger.Skip("PADS", 3);
        ModuleUpdateCheck.SaveLedger(ledger);
        Assert.Empty(ModuleUpdateCheck.Waiting(song, includeAsked: true));
    }

    [Fact]
    public void LiveApplyMovesNothingUninstalledNorAcrossABreakingVersion()
    {
        Installed();
        var (song, _) = SongWith(Pads().ToRef(1, ModulePinPolicy.AnyVersion));
        // With nothing installed, nothing is applied or failed and no reason is given.
        Assert.Equal(0, ModuleUpdateCheck.ApplyCompatible(song, null, out int failed, out string? reason));
        Assert.Equal((0, null), (failed, reason));

        // A breaking version never moves a device that follows safe updates.
        Installed(Pads("a", "b"));
        Assert.Equal(0, ModuleUpdateCheck.ApplyCompatible(SongWith(Pads().ToRef(1, ModulePinPolicy.FollowSafeUpdates)).Song, null, out failed, out _));
        Assert.Equal(0, failed);
    }

    [Fact]
    public void LinkToPublishedIsOfferedOnlyForAnUnlinkedCopyOfAnInstalledPublishedModule()
    {
        var definition = new ModuleDefinition { Id = Pads().ModuleId, Name = "Pads" };
        var copy = new ChainDevice { SourceDefinitionId = definition.Id };
        Installed(Pads("a"));
        // A definition that was never published gets no offer.
        Assert.Null(ModuleLinkToPublished.Offer(copy, new ModuleDefinition { Name = "Unpublished" }));

        PublishedModuleRegistry.Save(new PublishedModule { ModuleId = definition.Id, ProductCode = "PADS", CurrentVersion = 1 });
        // A device that already has a reference gets no offer.
        Assert.Null(ModuleLinkToPublished.Offer(new ChainDevice { Ref = Pads().ToRef(1, ModulePinPolicy.Strict) }, definition));
        var offer = ModuleLinkToPublished.Offer(copy, definition)!;
        // The offer links the copy at the published version 1 with the AnyVersion pin policy.
        Assert.Equal((1, ModulePinPolicy.AnyVersion), (offer.Version, offer.Reference.PinPolicy));
    }
}
