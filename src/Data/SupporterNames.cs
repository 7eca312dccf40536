namespace RalriTor.Data;

/// <summary>
/// Which names on the credits roll are names, rather than an account's email address.
///
/// Kept apart from <see cref="SupporterRoll"/> so the filter stays free of its dependencies.
/// A service that served an address as a name would otherwise put it on a public screen.
/// </summary>
public static class SupporterNames
{
    /// <summary>
    /// A name may render only when it is not blank and has no @.
    /// </summary>
    public static bool IsDisplayable(string? name)
        => !string.IsNullOrWhiteSpace(name) && name.IndexOf('@') < 0;

    /// <summary>Keeps the items whose name is displayable.</summary>
    public static List<T> Displayable<T>(IEnumerable<T>? items, Func<T, string?> name)
    {
        var kept = new List<T>();
        if (items == null) return kept;
        foreach (var item in items)
        {
            // Null items are skipped without calling the name selector, so the selector may assume
            // a non-null item.
            if (item is not null && IsDisplayable(name(item))) kept.Add(item);
        }
        return kept;
    }
}
