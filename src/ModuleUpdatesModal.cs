/*
 * Shows the store-update dialogs. Show lists every pending update with how many of the open song's
 * devices could move to a newer version, and offers to move compatible devices or to walk through
 * breaking updates. Breaking updates go to ModuleUpgradeModal.Ask, which asks about one product at
 * a time and opens the question for the next index only after the current one is answered, so the
 * prompts form a chain ending past the last entry. Each dialog declares its window variable as
 * null before building buttons whose closures close it, then assigns it. Paragraph and Button are
 * the shared builders for text and buttons in these and the other module dialogs.
 */
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using RalriTor.Data;
using Selbevex.Core;

namespace RalriTor;

/// <summary>The store-update listing, and the song-open prompt for breaking versions.</summary>
internal static class ModuleUpdatesModal
{
    /// <summary>Lists every pending store update, with what it means for the open song.</summary>
    internal static void Show(WindowElement host)
    {
        Song? song = SongRepository.Song;
        List<ModuleUpdate> updates = ModuleUpdateCheck.Current();
        VerticalStackElement content = new() { Spacing = 8 };
        if (updates.Count == 0)
            content.AddChild(Paragraph("Every installed store product is up to date."), "none");
        // Sorted by group, then by name ignoring case under the current culture, so the listing
        // order does not follow the order ModuleUpdateCheck returns.
        foreach (ModuleUpdate update in updates.OrderBy(u => u.Group).ThenBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Counts only devices using this product that have an offered version, which chooses
            // between the two closing sentences.
            int movable = ModuleUpdateCheck.DevicesUsing(song, update.Flc).Count(d => d.Offered is not null);
            content.AddChild(Paragraph($"{update.Name} by {update.AuthorName}: {update.VersionLine}"
                + (update.Breaking ? ", which changes its controls. " : ". ")
                + (movable > 0 ? $"{movable} device(s) in this song can move to a newer version." : "Nothing in this song waits for it.")), update.Flc);
        }

        // Declared before the buttons so their closures can close the window; it is assigned once
        // the buttons exist, before any click can happen.
        ModalWindowElement? window = null;
        List<BasicButtonElement> buttons = new()
        {
            Button("Move compatible devices", true, () =>
            {
                // The totals and the first failure's reason go to the status bar; the window
                // closes either way.
                int moved = ModuleUpdateCheck.ApplyCompatible(song, null, out int failed, out string? reason);
                StatusBar.ShowTransient(failed > 0
                    ? $"Moved {moved} device(s); {failed} could not move: {reason}"
                    : $"Moved {moved} device(s) to newer compatible store versions (Ctrl+Z undoes)");
                window?.Close();
            }),
            Button("Breaking updates…", false, () =>
            {
                window?.Close();
                // The dialog closes first, and the breaking-update chain starts at index 0
                // including updates already asked about; with no open song nothing is asked.
                if (song is not null) ModuleUpgradeModal.Ask(host, song, ModuleUpdateCheck.Waiting(song, includeAsked: true), 0);
            }),
            Button("Close", false, () => window?.Close()),
        };
        // The height follows the content: content 200 high gives a 620 by 310 window.
        window = new ModalWindowElement("Store updates", content, buttons, size: new TVVector(620, content.GetSize().Y + 110)) { IsModalQuestion = true };
        host.AddChild(window, "moduleUpdates");
    }

    /// <summary>Asks, product by product, about the breaking versions waiting for an opened song; the offers are remembered in the song.</summary>
    internal static void ShowForSong(WindowElement host, Song song, List<ModuleUpdateCheck.SongModuleUpdate> waiting)
    {
        // The devices are recorded as asked before the first question appears, so the record is
        // kept even if the user never answers.
        ModuleUpdateCheck.RecordAsked(song, waiting.SelectMany(w => w.Devices));
        ModuleUpgradeModal.Ask(host, song, waiting, 0);
    }

    internal static TextElement Paragraph(string text)
    {
        TextElement element = new() { WordWrap = true };
        // Width is fixed at 580 and the text wraps; the 20 is only a starting height.
        element.Set<SizeTrait>(new TVVector(580, 20));
        element.Set<TextTrait>(new TVText(text));
        // The colour is a delegate, so the theme's body-text colour is read when the text is drawn
        // rather than fixed at creation.
        element.Set<ForegroundColorTrait>(new TVColor(() => StaticResources.Theme.BodyText));
        element.Set<FontTrait>(StaticResources.Theme.UiFontSecondary);
        return element;
    }

    /// <summary>
    /// Every button is 170 by 30; positive picks the theme's positive fill states, otherwise
    /// neutral.
    /// </summary>
    internal static BasicButtonElement Button(string label, bool positive, Action onClick) =>
        new(label, () => StaticResources.Theme.BodyText,
            new TVSmartFill { States = positive ? StaticResources.Theme.PositiveButtonStates : StaticResources.Theme.NeutralButtonStates },
            new TVVector(0, 0), new TVVector(170, 30), new TVEvent<ClickEventArgs>(_ => onClick()));
}

/// <summary>The question for one product's breaking version: upgrade its devices in the song, keep them, or skip the version.</summary>
internal static class ModuleUpgradeModal
{
    /// <summary>What the user chose for a device.</summary>
    internal enum Choice
    {
        /// <summary>Stay on the held version, pinned.</summary>
        Keep,
        /// <summary>Move to the offered version.</summary>
        Upgrade,
    }

    /// <summary>Asks about <paramref name="waiting"/>[<paramref name="index"/>], then the next one once answered.</summary>
    internal static void Ask(WindowElement host, Song song, List<ModuleUpdateCheck.SongModuleUpdate> waiting, int index)
    {
        // Past the last entry the chain ends with no window.
        if (index >= waiting.Count) return;
        ModuleUpdate update = waiting[index].Update;
        List<ModuleUpdatePrompted> devices = waiting[index].Devices;
        VerticalStackElement content = new() { Spacing = 8 };
        content.AddChild(ModuleUpdatesModal.Paragraph($"\"{song.Name}\" uses {update.Name} by {update.AuthorName} ({update.VersionLine}). "
            + $"The newer version changes its controls: {devices.Count} device(s) would be rebuilt from it, keeping the knob positions of controls it still has. Ctrl+Z undoes."), "what");
        // Starts empty; Answer writes a planning or apply failure here and leaves the window open
        // so the user can choose again.
        TextElement status = ModuleUpdatesModal.Paragraph("");
        content.AddChild(status, "status");

        ModalWindowElement? window = null;
        void Answer(Choice choice)
        {
            foreach (ModuleUpdatePrompted prompted in devices)
            {
                // Devices are found again by id at answer time; one that has left the song or lost
                // its Ref is skipped without a message.
                ChainDevice? device = SongModules.ReferencedDevices(song).FirstOrDefault(d => d.Id == prompted.DeviceId);
                if (device?.Ref is not { } held) continue;
                ModuleUpgradePlan? plan = null;
                // Only Upgrade builds a plan. If planning fails, the loop stops with the reason
                // shown, and devices handled earlier in this loop keep their change.
                if (choice == Choice.Upgrade
                    && (plan = ModuleUpgrades.PlanFor(InstalledModules.Current, song, device, prompted.OfferedVersion, out string? why)) is null)
                {
                    status.Set<TextTrait>(new TVText(why ?? "The upgrade could not be planned."));
                    return;
                }
                // Keep never reads the plan.
                if (ModuleUpdateCheck.ApplyUpgradeChoice(song, prompted.DeviceId, plan!, choice,
                    held.PinPolicy == ModulePinPolicy.FollowSafeUpdates) is { } failure)
                {
                    status.Set<TextTrait>(new TVText(failure));
                    return;
                }
            }
            // Every device was handled, so this question closes and the next product's question
            // opens.
            window?.Close();
            Ask(host, song, waiting, index + 1);
        }

        List<BasicButtonElement> buttons = new()
        {
            ModuleUpdatesModal.Button($"Upgrade to v{update.ToVersion}", true, () => Answer(Choice.Upgrade)),
            ModuleUpdatesModal.Button($"Keep v{update.FromVersion}", false, () => Answer(Choice.Keep)),
            ModuleUpdatesModal.Button($"Skip v{update.ToVersion}", false, () =>
            {
                // Skip changes no device; it records in the persisted ledger that this product's
                // offered version is skipped, then moves to the next product.
                ModuleUpdateLedger ledger = ModuleUpdateCheck.LoadLedger();
                ledger.Skip(update.Flc, update.ToVersion);
                ModuleUpdateCheck.SaveLedger(ledger);
                window?.Close();
                Ask(host, song, waiting, index + 1);
            }),
        };
        // Same sizing as the listing but 130 taller.
        window = new ModalWindowElement($"Update {update.Name}?", content, buttons, size: new TVVector(620, content.GetSize().Y + 130)) { IsModalQuestion = true };
        host.AddChild(window, "moduleUpgrade");
    }
}
