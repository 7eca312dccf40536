// Stand-in for the store sync driver, which downloads the account's products from selbevex central and
// installs them: without the store and without an account key nothing is downloaded or installed.
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>The store sync driver: with no store and no account key, a sync does no job.</summary>
public class ModuleSync
{
    /// <summary>One product a sync installed or updated.</summary>
    public sealed class ModuleJob(string name, string? error)
    {
        /// <summary>Product name.</summary>
        public string Name { get; } = name;

        /// <summary>Why it failed; null when it installed.</summary>
        public string? Error { get; } = error;
    }

    /// <summary>Runs a sync: refuses without an account key, and otherwise finds the store unreachable.</summary>
    public Task<IReadOnlyList<ModuleJob>> RunAsync()
    {
        Console.WriteLine(ModuleKeyStore.Current.Get() is null
            ? "[modules] sync skipped: sign in to selbevex central first"
            : "[modules] sync skipped: the selbevex central store cannot be reached from this build");
        return Task.FromResult<IReadOnlyList<ModuleJob>>(Array.Empty<ModuleJob>());
    }
}
