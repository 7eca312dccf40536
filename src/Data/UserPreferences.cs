using System.Globalization;

namespace RalriTor.Data;

/// <summary>The user's preferences, each kept in the settings store under <c>prefs.&lt;name&gt;</c>.</summary>
public static class UserPreferences
{
    /// <summary>Whether loop previews are fitted to the song's tempo (on by default).</summary>
    public static bool PlayInTime
    {
        get => DesktopStore.Get("prefs.play_in_time") != "false";
        set => DesktopStore.Set("prefs.play_in_time", value ? "true" : "false");
    }

    /// <summary>The length multiplier of a fitted preview (1 by default).</summary>
    public static double PlayInTimeLength
    {
        get => double.TryParse(DesktopStore.Get("prefs.play_in_time_length"), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 1;
        set => DesktopStore.Set("prefs.play_in_time_length", value.ToString("R", CultureInfo.InvariantCulture));
    }

    /// <summary>The module-update ledger (see <see cref="Selbevex.Core.ModuleUpdateLedger"/>); empty when none.</summary>
    public static string ModuleUpdateLedger
    {
        get => DesktopStore.Get("prefs.module_update_ledger") ?? "";
        set => DesktopStore.Set("prefs.module_update_ledger", value);
    }
}
