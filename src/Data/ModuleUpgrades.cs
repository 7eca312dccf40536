using Selbevex.Core;
using Selbevex.Core.Editing;

namespace RalriTor.Data;

/// <summary>Moves song devices to other installed versions of their store module.</summary>
public static class ModuleUpgrades
{
    /// <summary>
    /// A plan to move <paramref name="device"/> to <paramref name="targetVersion"/>, keeping its pin policy;
    /// null with the reason when the product is not installed or its package cannot be opened.
    /// </summary>
    public static ModuleUpgradePlan? PlanFor(InstalledModules installed, Song song, ChainDevice device, int targetVersion, out string? why)
    {
        why = null;
        if (device.Ref is not { } held || installed.Find(held.ProductCode) is not { } entry)
        {
            why = $"{device.Ref?.Name ?? device.Name} is not installed.";
            return null;
        }
        try
        {
            var definition = installed.Open(entry.Flc).Definition(targetVersion);
            if (definition is not null)
                return ModuleUpgrade.Plan(device, definition, entry.ToRef(targetVersion, held.PinPolicy));
            why = $"The installed package for {entry.Name} has no version {targetVersion}.";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[modules] no upgrade plan for {entry.Flc} v{targetVersion}: {ex.Message}");
            why = ex.Message;
        }
        return null;
    }

    /// <summary>Moves one device as one undo step; false with the reason when refused.</summary>
    public static bool Apply(InstalledModules installed, Song song, EditHistory history, ChainDevice device, ModuleUpgradePlan plan, out string? failure) =>
        ApplyMany(installed, song, history, new() { (device, plan) }, $"update {plan.Reference.Name} to v{plan.Reference.Version}", out _, out failure) == 1;

    /// <summary>
    /// Moves every device in <paramref name="moves"/> under one undo step named <paramref name="undoLabel"/>.
    /// A device no longer in the song or a product no longer installed counts as failed; returns how many moved.
    /// </summary>
    public static int ApplyMany(InstalledModules installed, Song song, EditHistory history,
        List<(ChainDevice Device, ModuleUpgradePlan Plan)> moves, string undoLabel, out int failed, out string? reason)
    {
        failed = 0;
        reason = null;
        var edits = new List<IEdit>();
        foreach (var (device, plan) in moves)
        {
            if (ModuleUpgrade.OwningChannel(song, device.Id) is not { } channel)
                reason = $"{device.Name} is no longer in the song.";
            else if (installed.Find(plan.Reference.ProductCode) is null)
                reason = $"{plan.Reference.Name} is no longer installed.";
            else
            {
                edits.Add(plan.EditFor(channel.Id));
                continue;
            }
            failed++;
        }
        if (edits.Count == 0) return 0;
        string? refused = null;
        Action<string> onRefused = r => refused = r;
        history.Refused += onRefused;
        bool done = history.TryDo(new CompositeEdit(undoLabel, edits));
        history.Refused -= onRefused;
        history.BreakCoalescing();
        if (done) return edits.Count;
        failed += edits.Count;
        reason = refused ?? reason;
        return 0;
    }
}
