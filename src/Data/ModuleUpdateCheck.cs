namespace RalriTor.Data;
using GustUI.Elements;
using System.Collections.Generic;
using System.Linq;
using RalriTor.Audio;
using Selbevex.Core;
using static Selbevex.Core.ModuleUpdates;

/// <summary>
/// Turns what store sync knows about into what the host is prepared to act on, and says nothing more.
/// <para>
/// Store sync reports facts (a product gained versions, an install failed); deciding what is worth saying
/// about them, and whether it may be acted on while something is playing, is a host policy kept here.
/// The pure parts (ledger, prompt versions, the single coalesced message) are in Core; this file only
/// moves the result and says why.
/// </para>
/// </summary>
internal static class ModuleUpdateCheck
{
    /// <summary>The coalesced "Review updates" toast that is currently on screen, if any.</summary>
    static Toast? toast;

    /// <summary>
    /// A sync's verdict arrived while something may have been sounding or recording; applying it now
    /// would retarget the chain out from under the running playback, so it waits here until playback
    /// or the take ends.
    /// </summary>
    static bool livePending;

    /// <summary>
    /// The window that received the synced gallery, kept so the update listing still has a surface to
    /// open over.
    /// </summary>
    static WindowElement? window;

    /// <summary>
    /// The song last asked about on open, compared by reference: requesting the same song again is a
    /// no-op, switching away and back asks again, and nothing re-asks on a timer.
    /// </summary>
    static Song? asked;
    #region The ledger

    /// <summary>The version-update ledger; an unreadable preference degrades to an empty one, loudly.</summary>
    internal static ModuleUpdateLedger LoadLedger()
    {
        try
        {
            // A parse failure on a corrupt preference lands in the catch and becomes an empty
            // ledger, so an update check never stops on it.
            return ModuleUpdateLedger.Parse(UserPreferences.ModuleUpdateLedger);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[modules] update ledger unreadable: {ex.Message}");
            return new ModuleUpdateLedger();
        }
    }

    /// <summary>Writes the ledger back; a failed write is logged and otherwise ignored.</summary>
    internal static void SaveLedger(ModuleUpdateLedger ledger)
    {
        try { UserPreferences.ModuleUpdateLedger = ledger.Format(); }
        catch (Exception ex) { Console.WriteLine($"[modules] update ledger not saved: {ex.Message}"); }
    }

    /// <summary>
    /// The installed catalogue, adapted to update products. The product group comes from the entry's
    /// kind (preset pack, content pack) and whether its grant is an artist grant.
    /// </summary>
    internal static List<ModuleUpdateProduct> Products(InstalledModules installed)
    {
        List<ModuleUpdateProduct> products = new List<ModuleUpdateProduct>();

        foreach (InstalledModuleEntry entry in installed.Entries)
        {
            // Only an artist grant counts the issuer as a group; every other grant is treated as
            // individual.
            bool issuerIsGroup = entry.Grant == ModuleGrant.Artist;

            products.Add(new ModuleUpdateProduct(
                entry.Flc,
                entry.Name,
                entry.AuthorName,
                ModuleUpdateProduct.GroupOf(entry.IsPresetPack, entry.IsContentPack, issuerIsGroup),
                !entry.IsPresetPack && !entry.IsContentPack,
                entry.Versions));
        }

        return products;
    }

    /// <summary>
    /// Records the latest compatible version of every installed product as a baseline, so a product seen
    /// for the first time is settled rather than announced as an update.
    /// </summary>
    internal static void BaselineInstalled()
    {
        try
        {
            ModuleUpdateLedger ledger = LoadLedger();
            bool changed = false;

            foreach (InstalledModuleEntry entry in InstalledModules.Current.Entries)
                changed |= ledger.EnsureBaseline(entry.Flc, entry.LatestCompatible);

            // The preference is written only when some product was new, so a steady start writes
            // nothing.
            if (changed)
                SaveLedger(ledger);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[modules] update baseline failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The pending updates right now, with the ledger applied and written back.
    /// </summary>
    internal static List<ModuleUpdate> Current()
    {
        ModuleUpdateLedger ledger = LoadLedger();
        List<ModuleUpdate> found = ModuleUpdates.Find(Products(InstalledModules.Current), ledger);
        // Find may update the ledger, so it is written back even when nothing is found.
        SaveLedger(ledger);
        return found;
    }

    #endregion
    #region The announcement

    /// <summary>
    /// The post-sync notice: failures from the run, and whatever the new gallery reveals. Versions
    /// already told are filtered out, so a steady state stays silent.
    /// </summary>
    internal static void AfterSync(WindowElement host, IReadOnlyList<ModuleSync.ModuleJob> jobs)
    {
        // A null host keeps the earlier window, so the listing can still open.
        window = host ?? window;

        try
        {
            ReportFailures(jobs);

            // the live apply waits for Pump, which runs it once nothing is playing or recording
            livePending = true;
            Announce(Current());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[modules] update check failed: {ex.Message}");
        }
    }

    /// <summary>A failed install is always reported; successful ones stay quiet.</summary>
    static void ReportFailures(IReadOnlyList<ModuleSync.ModuleJob> jobs)
    {
        if (jobs is null)
            return;

        // Only failed jobs are collected; one failure names it, several are listed as "Name
        // (error)" joined by "; ".
        List<ModuleSync.ModuleJob> failed = jobs.Where(j => j.Error is not null).ToList();

        if (failed.Count == 0)
            return;

        Toasts.Keep(failed.Count == 1
            ? $"Could not update {failed[0].Name} from the store: {failed[0].Error}"
            : $"Could not update {failed.Count} things from the store: "
              + string.Join("; ", failed.Select(j => $"{j.Name} ({j.Error})")), ToastKind.Problem);
    }

    /// <summary>
    /// Puts the still-untold part of an update list on screen as one toast and logs it to the console.
    /// Everything untold is recorded as told when the toast is dismissed. A later announcement retires
    /// this toast first.
    /// </summary>
    internal static void Announce(IReadOnlyList<ModuleUpdate> updates)
    {
        // A null message means nothing is left to tell, so no toast is shown and no log line is
        // written.
        string? message = ModuleUpdates.ToastMessage(updates);

        if (message is null)
            return;

        // Captured at announce time, so dismissing marks only what this toast showed, not updates
        // found later.
        List<ModuleUpdate> fresh = updates.Where(u => !u.Announced).ToList();
        Console.WriteLine("[modules] updates: " + string.Join(", ", fresh.Select(u => $"{u.Flc} {u.VersionLine}{(u.Breaking ? " breaking" : "")}")));

        // A later announcement replaces rather than stacks
        toast?.Dismiss();

        // Toasts.Action may return null when no toast is raised; then nothing is recorded as told.
        Toast? raised = Toasts.Action(message, "Review updates", () => ShowList(), ToastKind.Warning);

        if (raised is null)
            return;

        toast = raised;

        raised.OnDismissed = () =>
        {
            // The ledger is read fresh rather than captured at announce, so changes made in the
            // meantime are not overwritten
            ModuleUpdateLedger live = LoadLedger();
            foreach (ModuleUpdate u in fresh)
                live.MarkTold(u.Flc, u.ToVersion);
            SaveLedger(live);

            // A replaced toast's dismissal still marks its versions, but it must not clear the
            // newer toast.
            if (ReferenceEquals(toast, raised))
                toast = null;
        };
    }

    /// <summary>
    /// Opens the update listing the toast promises. A given host replaces the remembered window;
    /// without any window nothing opens.
    /// </summary>
    internal static void ShowList(WindowElement? host = null)
    {
        window = host ?? window;

        if (window is null)
            return;

        ModuleUpdatesModal.Show(window);
    }

    /// <summary>
    /// Acts on a change that arrived during a sync once playback and recording are over: moves the open
    /// song's devices to newer compatible versions and reports what moved and what could not.
    /// </summary>
    internal static void Pump()
    {
        if (!livePending)
            return;

        // While still playing or recording, the flag stays set and the next Pump tries again.
        if (!MayApplyLive(SongAudioBridge.IsPlaying, TransportRecorder.IsRecording))
            return;

        // Cleared before the apply, so an apply that throws is not retried on every Pump.
        livePending = false;

        try
        {
            // A null product code means every product in the open song.
            int moved = ApplyCompatible(SongRepository.Song, null, out int failed, out string? reason);

            if (moved > 0)
                StatusBar.ShowTransient($"Moved {Count(moved, "device")} in this song to newer compatible store versions (Ctrl+Z undoes)");

            if (failed > 0)
                Toasts.Keep(
                    $"Could not move {Count(failed, "device")} to a newer store version: {reason ?? "the package could not be read"}.",
                    ToastKind.Problem);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[modules] live update failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Moves every device instance of <paramref name="flc"/> (one product, or the whole song when the
    /// argument is null) that has a live target version to that version, under one undo row. A plan
    /// that would drop anything is skipped. Returns the number of device instances moved;
    /// <paramref name="failed"/> counts those that could not be planned or applied, with the last reason.
    /// </summary>
    internal static int ApplyCompatible(Song? song, string? flc, out int failed, out string? reason)
    {
        failed = 0;
        reason = null;

        if (song is null)
            return 0;

        List<(ChainDevice Device, ModuleUpgradePlan Plan)> moves = new();

        // Copied to a list first because the song's devices are changed later in this call.
        foreach (ChainDevice device in SongModules.ReferencedDevices(song).ToList())
        {
            ModuleRef module = device.Ref;
            if (flc is not null && !string.Equals(module.ProductCode, flc, StringComparison.OrdinalIgnoreCase))
                continue;

            InstalledModuleEntry? entry = InstalledModules.Current.Find(module.ProductCode);
            if (entry is null)
                continue;

            int? target = ModuleUpdates.LiveTarget(entry.Versions, module);
            if (target is null)
                continue;

            ModuleUpgradePlan? plan = ModuleUpgrades.PlanFor(InstalledModules.Current, song, device, target.Value, out string? why);
            if (plan is null || plan.DropsAnything)
            {
                // A plan that would drop something is skipped quietly; only a plan that could not
                // be made counts as failed.
                failed += plan is null ? 1 : 0;
                // Keeps the most recent non-null reason, so one device without a reason does not
                // erase an earlier one.
                reason = why ?? reason;
                continue;
            }

            moves.Add((device, plan));
        }

        if (moves.Count == 0)
            return 0;

        EditHistory history = SongRepository.GetOrCreateHistory(song);
        // All moves go into a single undo row, so one Ctrl+Z reverts the whole batch.
        int moved = ModuleUpgrades.ApplyMany(InstalledModules.Current, song, history, moves,
            "update store modules to compatible versions", out int moveFailed, out string? moveReason);
        failed += moveFailed;
        reason = moveReason ?? reason;

        return moved;
    }

    /// <summary>Every device instance of a product in the song, with the version offered for it and whether that version is breaking.</summary>
    internal static List<(ChainDevice Device, int? Offered, bool Breaking)> DevicesUsing(Song? song, string flc)
    {
        List<(ChainDevice, int?, bool)> devices = new();
        if (song is null)
            return devices;

        InstalledModuleEntry? entry = InstalledModules.Current.Find(flc);

        foreach (ChainDevice device in SongModules.ReferencedDevices(song))
        {
            if (!string.Equals(device.Ref.ProductCode, flc, StringComparison.OrdinalIgnoreCase))
                continue;

            // A product that is no longer installed is still listed, with no offer and not
            // breaking.
            ModuleVersionOffer offer = entry is null
                ? ModuleVersionOffer.None
                : ModuleVersions.Offer(entry.Versions, device.Ref.Version, ModulePinPolicy.Strict);
            devices.Add((device, offer.Offered, offer.Breaking));
        }

        return devices;
    }
    #endregion
    #region Song-open update prompt

    /// <summary>
    /// Offers the breaking versions waiting for a song's devices when the song is opened, once per song.
    /// </summary>
    internal static void OfferFor(WindowElement? host, Song? song)
    {
        // Compared by reference, so reopening the same song object is silent, while a new load of
        // the file asks again.
        if (host is null || song is null || ReferenceEquals(asked, song))
            return;

        // Set before the check, so a song with nothing waiting, or a check that throws, is not
        // asked again.
        asked = song;
        window = host;

        try
        {
            List<SongModuleUpdate> waiting = Waiting(song);

            if (waiting.Count == 0)
                return;

            Console.WriteLine($"[modules] \"{song.Name}\" has breaking versions waiting: " + string.Join(", ", waiting.Select(w => $"{w.Update.Flc} {w.Update.VersionLine}")));
            ModuleUpdatesModal.ShowForSong(host, song, waiting);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[modules] song-open update check failed: {ex.Message}");
        }
    }

    #region Evaluating versions available

    /// <summary>A breaking version waiting for a product used in the song - what the open-time prompt offers.</summary>
    /// <param name="Update">The update for the product.</param>
    /// <param name="Devices">
    /// Every one of the product's devices in this song the update is offered for, with the offer
    /// recorded for it - the unit the update modal acts on, one decision for all of them.
    /// </param>
    internal sealed record SongModuleUpdate(
        ModuleUpdate Update,
        List<ModuleUpdatePrompted> Devices);

    /// <summary>
    /// The breaking versions waiting for the song's devices, one entry per product, sorted by product
    /// name. A device without an owning channel is skipped.
    /// </summary>
    internal static List<SongModuleUpdate> Waiting(Song song, bool includeAsked = false)
    {
        ModuleUpdateLedger ledger = LoadLedger();
        Dictionary<string, (InstalledModuleEntry Entry, int Built, int Offered, List<ModuleUpdatePrompted> Devices)> byProduct =
            new(StringComparer.OrdinalIgnoreCase);

        foreach (ChainDevice device in SongModules.ReferencedDevices(song))
        {
            ModuleRef module = device.Ref;
            InstalledModuleEntry? entry = InstalledModules.Current.Find(module.ProductCode);

            if (entry is null)
                continue;

            // with includeAsked, a version already asked about in this song is offered again
            int? promptVersion = ModuleUpdates.PromptVersion(entry.Versions,
                includeAsked ? module with { UpdatePromptedVersion = 0 } : module,
                ledger.SkippedFor(entry.Flc));

            Channel? channel = ModuleUpgrade.OwningChannel(song, device.Id);

            // Filters out a null offer and a device with no owning channel, since the prompt
            // record needs a channel id.
            if (promptVersion is not { } offered || channel is null)
                continue;

            if (!byProduct.TryGetValue(entry.Flc, out var row))
            {
                row = (entry, module.Version, offered, new List<ModuleUpdatePrompted>());
            }

            // Built follows the oldest device and Offered the highest offer, so devices at 2 and 4
            // with an offer of 6 list versions 3 to 6.
            row.Built = Math.Min(row.Built, module.Version);
            row.Offered = Math.Max(row.Offered, offered);
            row.Devices.Add(new ModuleUpdatePrompted(channel.Id, device.Id, offered));
            // The tuple is a copy, so the changed row has to be stored back into the dictionary.
            byProduct[entry.Flc] = row;
        }

        List<SongModuleUpdate> found = new();

        // Every version above the oldest device's and up to the highest offer is listed, newest first
        foreach (var row in byProduct.Values.OrderBy(r => r.Entry.Name, StringComparer.OrdinalIgnoreCase))
        {
            List<SealedVersion> candidates = row.Entry.Versions
                .Where(v => v.N > row.Built && v.N <= row.Offered)
                .Where(v => !v.Yanked)
                .OrderByDescending(v => v.N)
                .ToList();

            ModuleUpdate update = new(
                row.Entry.Flc,
                row.Entry.Name,
                row.Entry.AuthorName,
                ModuleUpdateProduct.GroupOf(false, false, row.Entry.Grant == ModuleGrant.Artist),
                true,
                row.Built,
                row.Offered,
                true,
                true,
                candidates);

            found.Add(new SongModuleUpdate(update, row.Devices));
        }

        return found;
    }

    /// <summary>
    /// Records the offered versions as asked for their devices, in the song's own history. Devices that
    /// no longer have an owning channel are left out.
    /// </summary>
    internal static void RecordAsked(Song? song, IEnumerable<ModuleUpdatePrompted> devices)
    {
        // Devices deleted after the prompt opened are left out instead of being written against a
        // missing channel.
        List<ModuleUpdatePrompted> remembered = devices
            .Where(d => song is not null && ModuleUpgrade.OwningChannel(song, d.DeviceId) is not null)
            .ToList();

        if (song is null || remembered.Count == 0)
            return;

        EditHistory history = SongRepository.GetOrCreateHistory(song);
        history.Do(new RecordModuleUpdatePromptEdit(remembered));
        // Breaks coalescing so this record is not merged into the next edit's undo row.
        history.BreakCoalescing();
    }

    /// <summary>
    /// Applies the prompt's choice for one device instance of a product: Keep pins it strictly to the
    /// version it holds; Upgrade moves it to the planned version and pins it strictly, unless
    /// <paramref name="follow"/> is set, in which case it follows safe updates. The pin policy is only
    /// written when it changes. Returns null on success, otherwise the reason shown.
    /// </summary>
    internal static string? ApplyUpgradeChoice(
        Song song,
        Guid deviceId,
        ModuleUpgradePlan plan,
        ModuleUpgradeModal.Choice choice,
        bool follow)
    {
        ChainDevice? device = SongModules.ReferencedDevices(song).FirstOrDefault(d => d.Id == deviceId);
        Channel? owner = ModuleUpgrade.OwningChannel(song, deviceId);
        ModuleRef? module = device?.Ref;

        // A device removed since the prompt was planned is skipped without error, so it returns
        // null like a success.
        if (module is null || owner is null)
            return null;

        EditHistory history = SongRepository.GetOrCreateHistory(song);
        ModulePinPolicy policy = choice == ModuleUpgradeModal.Choice.Keep
            ? ModulePinPolicy.Strict
            : (follow ? ModulePinPolicy.FollowSafeUpdates : ModulePinPolicy.Strict);

        // A failed upgrade returns before the pin changes, so no policy edit is recorded without
        // its move.
        if (choice == ModuleUpgradeModal.Choice.Upgrade
            && !ModuleUpgrades.Apply(InstalledModules.Current, song, history, device!, plan, out string? failure))
            return failure ?? "The upgrade could not be applied.";

        // The pin is written only on a change, so Keep on a device already strict adds no undo
        // row.
        if (policy != module.PinPolicy)
        {
            history.Do(new SetModulePinPolicyEdit(owner.Id, deviceId, policy));
            history.BreakCoalescing();
        }

        return null;
    }

    #endregion

    static string Count(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";
    #endregion
}
