/*
 * Keeps the account's installed store packages: it verifies and stores sealed packages, records
 * their headers in an index held in the settings store, and opens them on demand into
 * session-cached modules whose contents are seeded into PackageSeeds. Install opens a package once
 * to check its grant and describe it, then stores the bytes under BlobKey and upserts the index.
 * Open, CreateDevice and TryMaterialize later read those bytes back and verify them again with the
 * account key. PrepareAsync primes every stored package once per session through the optional
 * preparer and drops index entries whose bytes are gone. An in-memory set of uninstalled codes,
 * persisted as comma-joined text, records removals and is cleared again by a reinstall.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Services;

namespace RalriTor.Data;

/// <summary>
/// The modules this browser has installed.
/// <para>
/// An installed package sits in the service cache exactly as it was downloaded: sealed, and opened only
/// with this account's module key. The index of what is installed holds headers — names, versions and
/// what each grants — so listing installed products never reads a sealed body. Opening a package yields
/// an <see cref="OpenedModule"/>, cached for the session per flc, whose definitions are seeded into
/// <see cref="PackageSeeds"/>.
/// </para>
/// <para>
/// Only account-bound packages install. Content packs install into the pack browser instead of opening
/// as modules. Uninstalling is remembered, so sync does not bring a removed product back.
/// </para>
/// </summary>
public sealed class InstalledModules
{
    /// <summary>The installed index: headers for every installed package, grouped by author on read.</summary>
    public const string IndexSettingKey = "selbevex.installedModules.index";

    /// <summary>
    /// The flcs this device uninstalled, so sync does not restore one the account still holds.
    /// </summary>
    public const string RemovedSettingKey = "selbevex.installedModules.removed";

    /// <summary>
    /// Called on every use through the cache property, so a cache swapped in after construction is
    /// the one read and written.
    /// </summary>
    private readonly Func<IServiceCache> cacheOf;
    private readonly Func<string, string> readSetting;
    private readonly Action<string, string> writeSetting;
    private readonly ISealingCrypto crypto;
    /// <summary>
    /// Returns null when no account is signed in; RequireKey turns that into an
    /// InvalidOperationException, and the preparation paths return 0 instead.
    /// </summary>
    private readonly Func<ModuleKey?> key;
    private readonly Func<DateTimeOffset> clock;

    /// <summary>
    /// Opens cached for the session, keyed by flc without regard to case, so "ab12" and "AB12"
    /// share one open just as they share one BlobKey.
    /// </summary>
    private readonly Dictionary<string, OpenedModule> opened =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null until the first read through Index; Reload sets it back to null so the next read parses
    /// the settings text again.
    /// </summary>
    private InstalledModuleIndex? index;
    /// <summary>
    /// The one shared preparation task; once set, PrepareAsync hands it to every caller until
    /// ClearSession resets it.
    /// </summary>
    private Task<int>? prepared;

    /// <summary>
    /// A replaceable cache: the cache is taken at the moment of the call rather than held from birth.
    /// </summary>
    private IServiceCache cache => cacheOf();

    public InstalledModules(IServiceCache cache, Func<string, string> readSetting,
        Action<string, string> writeSetting, ISealingCrypto crypto, Func<ModuleKey?> key,
        Func<DateTimeOffset>? clock = null)
        : this(() => cache ?? throw new ArgumentNullException(nameof(cache)), readSetting, writeSetting,
               crypto, key, clock)
    {
        // The chained constructor only stores a lambda over the cache, so this check is what
        // rejects a null cache when the object is built rather than at first use.
        ArgumentNullException.ThrowIfNull(cache);
    }

    public InstalledModules(Func<IServiceCache> cache, Func<string, string> readSetting,
        Action<string, string> writeSetting, ISealingCrypto crypto, Func<ModuleKey?> key,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(readSetting);
        ArgumentNullException.ThrowIfNull(writeSetting);
        ArgumentNullException.ThrowIfNull(crypto);
        ArgumentNullException.ThrowIfNull(key);

        this.cacheOf = cache;
        this.readSetting = readSetting;
        this.writeSetting = writeSetting;
        this.crypto = crypto;
        this.key = key;
        // Defaults to UTC now, which stamps each entry made by InstalledModuleEntry.FromHeader.
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The preparer that primes packages off the startup path; null where there is none.</summary>
    public IModulePackagePreparer? Preparer { get; set; }

    /// <summary>Raised whenever the installed set changes, so an open control can refresh.</summary>
    public event Action? Changed;

    // ---------- Content packs ----------
    //
    // A content pack's body is a zip of files handed to the pack browser. These delegates are the link
    // to that stack, registered by the app at startup.

    /// <summary>The pack an install produced: its shared id, how many items it carries and what of.</summary>
    public sealed record ContentPackInstall(Guid PackId, int ItemCount, string? Formats);

    /// <summary>
    /// Installs a content pack from its zip, returning what it made.
    /// </summary>
    public static Func<string, byte[], string, ContentPackInstall>? ContentPackInstaller { get; set; }

    /// <summary>Drops a pack installed from a purchase, when its module is uninstalled.</summary>
    public static Action<Guid>? ContentPackRemover { get; set; }

    /// <summary>The cache key a package is stored under.</summary>
    public static string BlobKey(string flc) => "module:" + (flc ?? "").ToUpperInvariant();

    /// <summary>
    /// Read through Index, so the first access parses the stored index text.
    /// </summary>
    public IReadOnlyList<InstalledModuleEntry> Entries => Index.Entries;

    /// <summary>The installed entry for an open code, or null when that product is not installed.</summary>
    public InstalledModuleEntry? Find(string flc) => Index.Find(flc);

    /// <summary>
    /// Goes through Find, so it matches the index's own lookup rule for codes.
    /// </summary>
    public bool IsInstalled(string flc) => Find(flc) is not null;

    /// <summary>The installed index grouped by author.</summary>
    public IReadOnlyList<InstalledModuleGroup> GroupedByAuthor() => Index.GroupedByAuthor();

    /// <summary>
    /// Parses lazily; when ReadIndexJson fails it passes null to InstalledModuleIndex.Parse instead
    /// of throwing.
    /// </summary>
    private InstalledModuleIndex Index => index ??= InstalledModuleIndex.Parse(ReadIndexJson());

    // ---------- Installing ----------

    /// <summary>
    /// Installs a sealed package the caller downloaded, returning the entry for it.
    /// <para>
    /// The package is opened with this account's key, which verifies it; only account-bound packages
    /// are accepted. A content pack goes to the pack browser; anything else is stored in the cache,
    /// overwriting any earlier package for the same code, and recorded in the index.
    /// </para>
    /// </summary>
    public InstalledModuleEntry Install(byte[] package)
    {
        // The length of this array is what the entry records as its package size, and the whole
        // array is what gets cached.
        ArgumentNullException.ThrowIfNull(package);

        // RequireKey refuses with no account key at all, so an install is never unverified.
        var accountKey = RequireKey();
        // The same key pair is used again in Open, so a package that verifies here but not later
        // fails there with a SealedPackageException.
        var opened = SealedPackage.Open(package, accountKey.Key, accountKey.SigningPublicKey, crypto);
        var header = opened.Header;

        // A listen package belongs to one session and is never installed.
        if (!header.Grant.IsAccountBound)
            throw new SealedPackageException("A listen package is bound to one session and cannot be installed. Get a licence to install the module.");

        // A content pack installs as its own kind of thing: its body is a zip of files, not sealed
        // definitions.
        if (header.Product.IsContentPack) return InstallContentPack(header, opened.Bundle, package.Length);

        // Only reached for module packages; a content pack's body is a zip and returns above
        // without being read as a bundle.
        var bundle = SealedBundle.Read(opened.Bundle);
        // The recorded size is the sealed package length, which PrepareAllAsync later sums for its
        // byte progress.
        var entry = InstalledModuleEntry.FromHeader(header, clock(), package.Length);

        // A preset pack reports its target and how many presets it carries.
        DescribePresetPack(entry, bundle);

        // What kind of module this is, for the browser's tabs — read from the version that opens here.
        DescribeCategory(entry, bundle);

        // The cache entry for this code is replaced, so the next Open reads these bytes.
        cache.PutBlob(BlobKey(entry.Flc), package, sensitive: true);
        // Upsert replaces an existing entry for the same code, so reinstalling does not list the
        // product twice.
        Index.Upsert(entry);
        // Written to settings at once; a failed write is only logged, and the in-memory index
        // still holds the entry.
        PersistIndex();

        // An install always means the account wants this product, whatever a remove before it meant.
        RememberRemoved(entry.Flc, removed: false);

        // An open made from the old copy is dropped, and its seeds with it.
        Forget(entry.Flc);

        Console.WriteLine($"[modules] installed {entry.Name} ({entry.Flc}) by {entry.AuthorName}: "
            + $"{bundle.Versions.Count} version(s), {package.Length} bytes sealed"
            + (entry.IsPresetPack
                ? $" — preset pack for {entry.TargetTypeId}, {entry.PresetCount} preset(s)"
                : ""));
        // Raised before the preset pack is opened, so listeners see the new entry even when that
        // open fails.
        Changed?.Invoke();

        // A preset pack is opened right away so its presets reach the targets it was packaged for.
        if (entry.IsPresetPack) TryOpen(entry.Flc);

        // Returned even when the preset-pack open fails, since TryOpen only logs the reason.
        return entry;
    }

    /// <summary>
    /// Installs a package, letting the preparer prime it first and flush afterwards when one is set.
    /// </summary>
    public async Task<InstalledModuleEntry> InstallAsync(byte[] package)
    {
        // The null check comes first, so a null package fails before the preparer or the key is
        // touched.
        ArgumentNullException.ThrowIfNull(package);

        // Read once into a local, so setting Preparer while this runs cannot pair a prime on one
        // preparer with a flush on another.
        var preparer = Preparer;
        if (preparer is not null)
            await preparer.PrimeAsync(package, RequireKey()).ConfigureAwait(true);

        // When this throws, FlushAsync is not reached and the exception passes to the caller.
        var entry = Install(package);

        if (preparer is not null) await preparer.FlushAsync().ConfigureAwait(true);

        return entry;
    }

    // ---------- Startup ----------

    /// <summary>
    /// Prepares every installed module package off the startup path, one at a time in index order, and
    /// removes index entries whose package bytes are no longer stored.
    /// <para>
    /// Shared: the first caller's work is every caller's work. <paramref name="progress"/> belongs to the
    /// caller that created the task.
    /// </para>
    /// </summary>
    public Task<int> PrepareAsync(Action<int, int, long, long>? progress = null)
        => Preparer is null ? Task.FromResult(0) : prepared ??= PrepareAllAsync(Preparer, progress);

    /// <summary>
    /// True when there are installed module packages to prepare and nothing has done so. Content packs
    /// are excluded: the preparer opens module packages only.
    /// </summary>
    public bool NeedsPreparing => Preparer is not null && prepared is null
        && key() is not null && Entries.Any(e => !e.IsContentPack);

    /// <summary>
    /// Every failure is caught inside, so the shared task never faults and callers awaiting it
    /// always get a count.
    /// </summary>
    private async Task<int> PrepareAllAsync(IModulePackagePreparer preparer,
        Action<int, int, long, long>? progress)
    {
        try
        {
            // Runs before the key check, so hydration happens even when nobody is signed in.
            await preparer.HydrateAsync().ConfigureAwait(true);

            // Without the account key there is nothing to prepare and nothing to remove.
            var account = key();
            if (account is null) return 0;

            // Copied to a list, so the count and byte total stay fixed while entries are removed
            // after the loop.
            var todo = Entries.Where(e => !e.IsContentPack).ToList();
            // Negative recorded sizes count as zero, so the total never shrinks; entries of 100
            // and -5 bytes give a total of 100.
            var totalBytes = todo.Sum(e => Math.Max(0L, e.PackageBytes));
            long doneBytes = 0;
            int ready = 0;
            var lost = new List<string>();

            // The first report is (0, count, 0, total), sent before any package is loaded.
            progress?.Invoke(0, todo.Count, 0L, totalBytes);

            for (int i = 0; i < todo.Count; i++)
            {
                var entry = todo[i];
                try
                {
                    // A package with no stored bytes is lost; its index entry is removed below.
                    var bytes = await preparer.LoadAsync(BlobKey(entry.Flc)).ConfigureAwait(true);
                    // An empty array counts as lost as well as null, because Uninstall leaves an
                    // empty blob behind.
                    if (bytes is null || bytes.Length == 0)
                    {
                        lost.Add(entry.Flc);
                    }
                    else
                    {
                        await preparer.PrimeAsync(bytes, account).ConfigureAwait(true);
                        ready++;
                    }
                }
                catch (Exception e)
                {
                    // A failure is logged and the loop goes on; the entry is neither counted ready
                    // nor removed from the index.
                    Console.WriteLine($"[modules] {entry.Name} ({entry.Flc}) could not be prepared: {e.Message}");
                }

                // Counted whether the package was primed, lost or failed, so the last report
                // always reaches (count, count, total, total).
                doneBytes += Math.Max(0L, entry.PackageBytes);
                progress?.Invoke(i + 1, todo.Count, doneBytes, totalBytes);
            }

            // Removal waits until the loop ends, and the index is persisted once, only when
            // something was lost.
            foreach (var flc in lost)
            {
                Console.WriteLine($"[modules] the package for {flc} is no longer stored here; sync will fetch it again");
                Index.Remove(flc);
            }

            if (lost.Count > 0) PersistIndex();

            // One line per launch saying the work happened, with the outcome.
            if (todo.Count > 0)
                Console.WriteLine($"[modules] {ready} of {todo.Count} installed module(s) ready to open");

            // Raised only when there was work, so lists refresh after lost entries are dropped and
            // packages are primed.
            if (todo.Count > 0) Changed?.Invoke();
            return ready;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[modules] installed modules could not be prepared: {e.Message}");
            // Returns 0 on a failure outside the per-entry handling, such as a throwing
            // HydrateAsync, and the task still completes normally.
            return 0;
        }
    }

    // ---------- Content packs ----------

    /// <summary>
    /// Installs a sealed package whose product is a content pack: the sealed body is the pack itself
    /// rather than a module's definitions, so it installs into the pack browser and never opens as a
    /// module.
    /// </summary>
    private InstalledModuleEntry InstallContentPack(SealedHeader header, byte[] body, long packageBytes)
    {
        // Checked before anything is written, so a missing installer leaves the index and the
        // removed list unchanged.
        if (ContentPackInstaller is null)
            throw new SealedPackageException("This build cannot install content packs.");

        // With no latest version in the header this passes 0, which makes ContentPackBody fall
        // back to the first version in the zip.
        var version = header.Latest?.N ?? 0;
        var zip = ContentPackBody(body, version);
        // Unlike a module, the sealed package is not put in the cache: only the index records this
        // product, and the installer keeps the files.
        var entry = InstalledModuleEntry.FromHeader(header, clock(), packageBytes);

        // The installer gets a file name made from the code, the unsealed zip, and the code
        // itself.
        var installed = ContentPackInstaller(entry.Flc + ".zip", zip, entry.Flc);

        // The pack's id stands in for the module id when the header carries none.
        if (entry.ModuleId == Guid.Empty) entry.ModuleId = installed.PackId;
        // For a content pack the preset-count and target-type fields carry the item count and
        // formats the installer reported.
        entry.PresetCount = installed.ItemCount;
        entry.TargetTypeId = installed.Formats;

        Index.Upsert(entry);
        PersistIndex();
        // As with a module, reinstalling clears any earlier removal of this code.
        RememberRemoved(entry.Flc, removed: false);

        Console.WriteLine($"[modules] installed content pack {entry.Name} ({entry.Flc}) by {entry.AuthorName}: "
            + $"v{version}, {installed.ItemCount} item(s), {packageBytes} bytes sealed");
        Changed?.Invoke();
        return entry;
    }

    /// <summary>
    /// One version's files as a self-contained zip: the entries under <c>versions/{n}/</c>, with that
    /// prefix stripped so the result reads as a pack laid out from its root. When the chosen version
    /// has no entries of its own — or no version is chosen — the first version the package holds is
    /// used; a package holding no version at all is refused.
    /// </summary>
    internal static byte[] ContentPackBody(byte[] body, int version)
    {
        // Read-only over the given array, so the body is never changed.
        using var source = new ZipArchive(new MemoryStream(body, writable: false), ZipArchiveMode.Read);

        // For version 3 the prefix is "versions/3/", and "versions/3/kit/a.wav" leads to
        // "kit/a.wav" in the result.
        string prefix = "versions/" + version + "/";
        // Backslashes are turned into slashes before matching, so "versions\3\a.wav" also counts
        // for version 3.
        bool forVersion = version > 0
            && source.Entries.Any(e => e.FullName.Replace('\\', '/').StartsWith(prefix, StringComparison.Ordinal));
        if (!forVersion)
        {
            // Takes the second path segment of the first name under "versions/" with more than two
            // segments; "versions/2/a.wav" splits into three parts and yields "2". The order is
            // the zip's entry order, not numeric order.
            var first = source.Entries
                .Select(e => e.FullName.Replace('\\', '/'))
                .Where(name => name.StartsWith("versions/", StringComparison.Ordinal))
                .Select(name => name.Split('/'))
                .Where(parts => parts.Length > 2)
                .Select(parts => parts[1])
                .FirstOrDefault();
            // A zip holding nothing under "versions/" deeper than the version folder is refused
            // here, before any output is built.
            if (first is null)
                throw new SealedPackageException("The package holds no pack version.");

            prefix = "versions/" + first + "/";
        }

        using var output = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed; disposing it
        // inside this block writes the zip's central directory before ToArray.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var item in source.Entries)
            {
                var name = item.FullName.Replace('\\', '/');
                // Directory entries, whose names end in '/', are skipped, as is everything outside
                // the chosen version.
                if (!name.StartsWith(prefix, StringComparison.Ordinal) || name.EndsWith('/')) continue;

                // The prefix is stripped, so the result reads as a pack laid out from its root.
                var copy = archive.CreateEntry(name[prefix.Length..], CompressionLevel.Fastest);
                using var from = item.Open();
                using var to = copy.Open();
                from.CopyTo(to);
            }
        }

        return output.ToArray();
    }

    /// <summary>
    /// Reads the installed entry's category off the version it will open with: the newest compatible
    /// version, or the bundle's last version when that one is absent.
    /// </summary>
    private static void DescribeCategory(InstalledModuleEntry entry, SealedBundle bundle)
    {
        // Falls back to the bundle's last listed version when LatestCompatible names none in the
        // bundle; with no versions at all the category is normalised from null.
        var version = bundle.FindVersion(entry.LatestCompatible)
            ?? (bundle.Versions.Count > 0 ? bundle.Versions[^1] : null);

        entry.Category = ModuleCategories.Normalise(version?.Manifest?.Category);
    }

    private static void DescribePresetPack(InstalledModuleEntry entry, SealedBundle bundle)
    {
        // Only preset packs are described here; other entries keep whatever FromHeader set.
        if (!entry.IsPresetPack) return;

        // The newest compatible version is what an open reads, so that is what the card says too.
        var version = bundle.FindVersion(entry.LatestCompatible)
            ?? (bundle.Versions.Count > 0 ? bundle.Versions[^1] : null);
        // A bundle with no versions leaves the entry's count and target as the header made them.
        if (version is null) return;

        entry.PresetCount = version.Presets.Count;

        // The sealed manifest names the target type; the first preset stands in for a pack that wrote none.
        var manifest = version.Manifest;
        // A manifest target wins and is trimmed; the first preset's target is used only when the
        // entry has none yet and there is a preset to read.
        if (!string.IsNullOrWhiteSpace(manifest?.TargetTypeId))
            entry.TargetTypeId = manifest.TargetTypeId.Trim();
        else if (entry.TargetTypeId.Length == 0 && version.Presets.Count > 0)
            entry.TargetTypeId = version.Presets[0].TargetTypeId ?? "";

        // The target's proper name, when the manifest publishes one.
        if (!string.IsNullOrWhiteSpace(manifest?.TargetName))
            entry.TargetName = manifest.TargetName.Trim();
    }

    // ---------- Opening ----------

    /// <summary>
    /// Opens every installed preset pack that is not already open and reports how many are open.
    /// </summary>
    public int OpenPresetPacks()
    {
        int live = 0;
        foreach (var entry in Index.PresetPacks())
        {
            // The || skips TryOpen for a pack already open, so a live pack is counted without
            // being opened again.
            if (IsOpen(entry.Flc) || TryOpen(entry.Flc)) live++;
        }

        return live;
    }

    /// <summary>
    /// Opens the package for <paramref name="flc"/>, answering false and logging the reason when it
    /// cannot be opened.
    /// </summary>
    public bool TryOpen(string flc)
    {
        try
        {
            Open(flc);
            return true;
        }
        catch (Exception e) when (e is SealedPackageException or InvalidOperationException)
        {
            // Only these two exception kinds become false; any other exception from Open reaches
            // the caller.
            Console.WriteLine($"[modules] {flc} could not be opened: {e.Message}");
            return false;
        }
    }

    /// <summary>The installed preset packs.</summary>
    public IReadOnlyList<InstalledModuleEntry> PresetPacks() => Index.PresetPacks();

    /// <summary>
    /// Installed preset packs tailored to <paramref name="targetTypeId"/>.
    /// </summary>
    public IReadOnlyList<InstalledModuleEntry> PresetPacksFor(string? targetTypeId)
        => Index.PresetPacksFor(targetTypeId);

    /// <summary>
    /// Returns false when nothing is installed under this code, and then changes nothing.
    /// </summary>
    public bool Uninstall(string flc)
    {
        var entry = Find(flc);
        if (entry is null) return false;

        // Dropped first, so no open or seeds of the removed package outlive the entry.
        Forget(entry.Flc);

        // A purchased content pack drops with its module.
        if (entry.IsContentPack) ContentPackRemover?.Invoke(entry.ModuleId);

        // An empty blob overwrites the stored bytes, which Open and PrepareAllAsync both treat as
        // missing.
        cache.PutBlob(BlobKey(entry.Flc), Array.Empty<byte>(), sensitive: true);

        Index.Remove(entry.Flc);
        PersistIndex();

        // Remembered, so sync does not restore a product the account still holds.
        RememberRemoved(entry.Flc, removed: true);

        Console.WriteLine($"[modules] uninstalled {entry.Name} ({entry.Flc})");
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Opens the installed package for a product, caching the result for the session so every reader
    /// sees one <see cref="OpenedModule"/> and therefore one set of imported definitions.
    /// </summary>
    /// <exception cref="InvalidOperationException">Nothing is installed for <paramref name="flc"/>, or it is a content pack.</exception>
    /// <exception cref="SealedPackageException">
    /// The stored bytes are gone, or the package no longer verifies under this account's key.
    /// </exception>
    public OpenedModule Open(string flc)
    {
        // A cached open is returned as it is, without reading the cache or verifying again; Forget
        // or ClearSession is what forces a fresh read.
        if (opened.TryGetValue(flc ?? "", out var already)) return already;

        var entry = Find(flc ?? "")
            ?? throw new InvalidOperationException($"No module with code {flc} is installed.");

        // A content pack has no modules to open: its files are in the pack browser.
        if (entry.IsContentPack)
        {
            throw new InvalidOperationException($"{entry.Name} is a content pack, not a module: its "
                + "files are in the pack browser, and a Pack item component is what loads one.");
        }

        var bytes = cache.GetBlob(BlobKey(entry.Flc));
        // Both a missing blob and the empty one Uninstall writes lead to this message.
        if (bytes is null || bytes.Length == 0)
        {
            throw new SealedPackageException(
                $"The package for {entry.Name} ({entry.Flc}) is missing from this machine. Sync will download it again.");
        }

        var accountKey = RequireKey();
        // Verified again on every uncached open, so a package that fails under the current account
        // key cannot open even though it is listed.
        var sealed1 = SealedPackage.Open(bytes, accountKey.Key, accountKey.SigningPublicKey, crypto);
        var sealedBundle = SealedBundle.Read(sealed1.Bundle);

        var grant = sealed1.Header.Grant.ToModuleGrant();
        // Every definition of this open is stamped with whether it opened under the author grant.
        bool opensOnAuthorGrant = grant == ModuleGrant.MachinisticAuthor;
        var definitionsByVersion = new Dictionary<int, IReadOnlyList<ModuleDefinition>>();

        foreach (var sealedVersion in sealedBundle.Versions)
        {
            // Versions in the bundle that the header does not list are skipped, so they get no
            // definitions and cannot be materialised.
            if (sealed1.Header.FindVersion(sealedVersion.N) is null) continue;

            // Each definition's origin points at its own version with an exact pin, so definitions
            // from version 2 and version 3 carry different refs.
            var publishedAs = sealed1.Header.ToRef(sealedVersion.N, ModulePinPolicy.Exact);
            foreach (var definition in sealedVersion.Definitions)
            {
                // An existing origin is kept and only these fields are overwritten.
                definition.Origin ??= new ModuleOrigin();
                definition.Origin.PublishedAs = publishedAs;
                definition.Origin.OpenedByAuthor = opensOnAuthorGrant;
            }

            // Before the definitions escape this method, so every reader of the open copy sees the
            // same voices.
            ModuleBundle.TakeManifestVoices(sealedVersion.Primary(entry.ModuleId), sealedVersion.Manifest);

            // A later version with the same number would replace an earlier one in this map.
            definitionsByVersion[sealedVersion.N] = sealedVersion.Definitions;
        }

        var module = new OpenedModule(entry, sealed1.Header, sealedBundle, definitionsByVersion);

        // Stored under the entry's own code, which is the key Forget and ClearSession use.
        opened[entry.Flc] = module;
        // Seeded after caching, so the open is already in the session map when seeding runs.
        Seed(module);

        return module;
    }

    /// <summary>True when an open for <paramref name="flc"/> is cached.</summary>
    public bool IsOpen(string flc) => opened.ContainsKey(flc ?? "");

    /// <summary>
    /// True when the open copy for <paramref name="flc"/> runs under the author grant.
    /// </summary>
    public bool IsOpenedByAuthor(string flc) =>
        opened.TryGetValue(flc ?? "", out var module) && module.Header.Grant.ToModuleGrant() == ModuleGrant.MachinisticAuthor;

    /// <summary>
    /// True when an installed module package with this id opens under the author grant.
    /// </summary>
    public bool IsAuthorOf(Guid moduleId)
    {
        foreach (var entry in Entries)
        {
            // Content packs are skipped because Open refuses them.
            if (entry.ModuleId != moduleId || entry.IsContentPack) continue;
            // Opening has side effects: a matching package is cached and seeded for the session
            // even when it turns out not to be an author open.
            if (!TryOpen(entry.Flc)) continue;
            if (IsOpenedByAuthor(entry.Flc)) return true;
        }

        return false;
    }

    /// <summary>
    /// Drops the open for <paramref name="flc"/>, so the next use reads the cache and re-verifies.
    /// </summary>
    public void Forget(string flc)
    {
        // Seeds are cleared only when an open was actually cached for this code.
        if (opened.Remove(flc ?? ""))
        {
            // The seeds of the dropped open go with it.
            PackageSeeds.Clear(flc!);
        }
    }

    /// <summary>
    /// Drops the opened copy of every installed module and its seeds. In memory only: the cached
    /// packages stay, and the next preparation runs again.
    /// </summary>
    public void ClearSession()
    {
        // The keys are needed to clear each package's seeds, so this runs before the dictionary is
        // emptied.
        foreach (var flc in new List<string>(opened.Keys))
            PackageSeeds.Clear(flc);

        opened.Clear();

        // A later hydration must see this account's packages, not the last one's.
        prepared = null;
    }

    /// <summary>
    /// Re-reads the index from the settings store on next use.
    /// </summary>
    public void Reload()
    {
        // Opens already made stay cached; only the index is parsed again on next use.
        index = null;
        Changed?.Invoke();
    }

    // ---------- Materialising ----------

    /// <summary>
    /// Builds the chain device an (installed module, version) pair names. Null picks the newest
    /// version this client can run.
    /// </summary>
    /// <exception cref="InvalidOperationException">Nothing is installed for <paramref name="flc"/>, or it is not a module.</exception>
    /// <exception cref="SealedPackageException">
    /// The package is missing or no longer verifies, or it holds no such version.
    /// </exception>
    public ChainDevice CreateDevice(string flc, int? version = null)
    {
        // Throws before any package is read when the code is not in the index.
        var entry = Find(flc ?? "")
            ?? throw new InvalidOperationException($"No module with code {flc} is installed.");

        if (entry.IsPresetPack)
        {
            // Preset packs are installed entries but carry no chain definition to build; the
            // message names the target, or its type id when no name is set.
            throw new InvalidOperationException($"{entry.Name} is a preset pack, not a module — its "
                + $"presets are in the preset browser for {(entry.TargetName.Length > 0 ? entry.TargetName : entry.TargetTypeId)}.");
        }

        // A content pack belongs in the pack browser, loaded through a Pack component.
        if (entry.IsContentPack)
        {
            throw new InvalidOperationException($"{entry.Name} is a content pack, not a module — "
                + "add a Pack item component to a module and choose from it.");
        }

        // No version given means the newest this client can run; below 1 means none is left.
        var target = version ?? entry.LatestCompatible;
        if (target < 1)
            throw new SealedPackageException($"Every version of {entry.Name} has been withdrawn by its author.");

        // Opens the package if it is not open yet, so this can also throw a SealedPackageException
        // from a missing or failing package.
        var definition = Open(entry.Flc).Definition(target)
            ?? throw new SealedPackageException($"The package for {entry.Name} has no version {target}.");

        // The new device carries an exact ref to the version built, and MaxVoices is at least 1,
        // so a definition reporting 0 gives 1.
        var device = new ChainDevice
        {
            Name = entry.Name,
            Kind = entry.Kind,

            // The author's id: live materialisation edits the open definition this id belongs to.
            SourceDefinitionId = entry.ModuleId,
            Ref = entry.ToRef(target, ModulePinPolicy.Exact),
            MaxVoices = Math.Max(1, definition.MaxVoices),
        };
        ModuleMaterializer.Materialize(device, definition);
        return device;
    }

    /// <summary>
    /// Opens and materialises the package behind a device's store reference. The reference is rewritten
    /// when the version that resolves differs from the stored one.
    /// </summary>
    /// <remarks>
    /// Not an exception path: a device with no store reference, a module that is not installed or a
    /// package that will not open leaves the device unloaded and answers false with a reason.
    /// </remarks>
    public bool TryMaterialize(ChainDevice device, out string? reason)
    {
        ArgumentNullException.ThrowIfNull(device);
        reason = null;

        // The device's own ref decides which product and version to load.
        var stored = device.Ref;
        if (stored is null)
        {
            reason = "The device does not reference a store module.";
            return false;
        }

        var entry = Find(stored.ProductCode);
        if (entry is null)
        {
            reason = $"{stored.Name} by {stored.AuthorName} is not installed.";
            return false;
        }

        // The stored version and pin policy are resolved against the installed entry; the resolved
        // number may differ from the stored one.
        if (entry.ResolveVersion(stored.Version, stored.PinPolicy) is not { } resolved)
        {
            reason = $"The installed package for {entry.Name} has no version {stored.Version}.";
            return false;
        }

        try
        {
            // Open failures become a false answer with the exception's message as the reason;
            // other exceptions pass through.
            return MaterializeFrom(entry, resolved, stored, device, out reason);
        }
        catch (Exception e) when (e is SealedPackageException or InvalidOperationException)
        {
            reason = e.Message;
            return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool MaterializeFrom(InstalledModuleEntry entry, int n, ModuleRef reference, ChainDevice device, out string? reason)
    {
        reason = null;

        var definition = Open(entry.Flc).Definition(n);
        if (definition is null)
        {
            reason = $"The package for {entry.Name} has no version {n}.";
            return false;
        }

        // The device is filled before its ref is checked, so a rewritten ref always describes what
        // was just loaded.
        ModuleMaterializer.Materialize(device, definition);

        // A different version or different permissions yield a new ref, persisted back on the device.
        if (n != reference.Version || reference.Permissions != entry.FindVersion(n)?.Permissions)
            device.Ref = entry.ToRef(n, reference.PinPolicy);

        return true;
    }

    // ---------- Seeding ----------

    /// <summary>
    /// Seeds every packaged version's definitions of an open package, plus the layout, presets and
    /// images of its newest compatible version (or its last version when that one is absent).
    /// </summary>
    private void Seed(OpenedModule module)
    {
        // The entry's code is the key every seed list and the change notice use.
        var flc = module.Entry.Flc;

        // A reload is a rebuild: the rows seeded from a previous open are cleared first.
        PackageSeeds.Clear(flc);

        // Definitions from every opened version are seeded, while layout, presets and images come
        // from one version only.
        foreach (var (_, definitions) in module.DefinitionsByVersion)
        {
            foreach (var definition in definitions)
                PackageSeeds.Definitions.Add(flc, definition);
        }

        var latestVersion = module.Entry.LatestCompatible;
        // The same fallback as DescribeCategory and DescribePresetPack, so the seeds match what
        // the index card shows.
        var latest = module.Bundle.FindVersion(latestVersion)
            ?? (module.Bundle.Versions.Count > 0 ? module.Bundle.Versions[^1] : null);

        if (latest is null) return;

        if (latest.Layout is not null) PackageSeeds.Layouts.Add(flc, latest.Layout);

        foreach (var preset in latest.Presets) PackageSeeds.Presets.Add(flc, preset);

        // Images are read from the bundle's own asset store.
        foreach (var image in latest.Images)
        {
            // An image whose bytes are not in the bundle's asset store is skipped, not seeded
            // empty.
            var bytes = module.Bundle.Asset(image.Sha256);
            if (bytes is not null) PackageSeeds.Images.Add(flc, new PackageImage { Id = image.Id, Name = image.Name, Bytes = bytes });
        }

        // Notified last, after the whole seed list, so a rebuild never lands between seeds of one package.
        PackageSeeds.NotifyChanged(flc);
    }

    // ---------- Plumbing ----------

    private ModuleKey RequireKey() => key()
        ?? throw new InvalidOperationException("Sign in to selbevex central first: no account key is stored, " +
                                               "so store modules cannot be verified or opened.");

    // ---------- Removal memory ----------

    private HashSet<string>? _removed;

    /// <summary>The flcs this device uninstalled and has not reinstalled since — see <see cref="RemovedSettingKey"/>.</summary>
    public IReadOnlyCollection<string> RemovedOnPurpose => Removed;

    /// <summary>
    /// Parsed once from settings on first use; a failed read leaves the set empty, and that empty
    /// set stays cached.
    /// </summary>
    private HashSet<string> Removed
    {
        get
        {
            if (_removed is not null) return _removed;
            _removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The stored form is comma-joined codes; "AB12, cd34,,x" reads as AB12, cd34 and
                // x, and the set ignores case.
                var raw = readSetting(RemovedSettingKey);
                if (!string.IsNullOrWhiteSpace(raw))
                    foreach (var flc in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        if (flc.Length > 0) _removed.Add(flc);
            }
            catch (Exception e) { Console.WriteLine("[modules] removed list read failed: " + e.Message); }
            return _removed;
        }
    }

    /// <summary>True when this device uninstalled <paramref name="flc"/> and has not reinstalled it since.</summary>
    public bool WasRemovedOnPurpose(string? flc) => !string.IsNullOrWhiteSpace(flc) && Removed.Contains(flc);

    private void RememberRemoved(string flc, bool removed)
    {
        // Add and Remove report whether the set changed, so settings are written only on a real
        // change.
        var changed = removed ? Removed.Add(flc) : Removed.Remove(flc);
        if (!changed) return;

        // The whole set is written back as one comma-joined line; a failed write is logged and the
        // in-memory set keeps the change.
        try { writeSetting(RemovedSettingKey, string.Join(",", Removed)); }
        catch (Exception e) { Console.WriteLine("[modules] removed list write failed: " + e.Message); }
    }

    /// <summary>
    /// The index text from the settings store, or null when the read fails.
    /// </summary>
    private string? ReadIndexJson()
    {
        // A read failure is logged and treated as no index, which the parser receives as null.
        try { return readSetting(IndexSettingKey); }
        catch (Exception e)
        {
            Console.WriteLine("[modules] installed index read failed: " + e.Message);
            return null;
        }
    }

    private void PersistIndex()
    {
        // The whole index is serialised and written each time; a failure is only logged.
        try { writeSetting(IndexSettingKey, Index.Serialize()); }
        catch (Exception e) { Console.WriteLine("[modules] installed index write failed: " + e.Message); }
    }

    /// <summary>
    /// The settings-store helpers, named once rather than restated as lambdas at every call site.
    /// </summary>
    private static class BrowserStore
    {
        /// <summary>
        /// Forwards to DesktopStore, whose shapes match the readSetting and writeSetting delegates.
        /// </summary>
        public static string? Get(string key) => DesktopStore.Get(key);
        public static void Set(string key, string value) => DesktopStore.Set(key, value);
    }

    // ---------- App composition ----------

    /// <summary>
    /// The browser's cache, replaceable: read at every use, so a cache set later is picked up.
    /// </summary>
    public static Func<IServiceCache>? BrowserCacheFactory { get; set; }

    /// <summary>
    /// The browser's package preparer; null where there is none.
    /// </summary>
    public static Func<IModulePackagePreparer?>? BrowserPreparerFactory { get; set; }

    /// <summary>
    /// Built on the first read of Current and reused afterwards.
    /// </summary>
    private static InstalledModules? current;

    /// <summary>The library the browser views and installs from, lazily built.</summary>
    public static InstalledModules Current => current ??= CreateForHost();

    private static InstalledModules CreateForHost()
    {
        var modules = new InstalledModules(
            // Read at the moment of the call: the factory's cache when one is set, the shared cache otherwise.
            () => BrowserCacheFactory?.Invoke() ?? ServiceHost.CacheFor("selbevex-central"),
            BrowserStore.Get,
            BrowserStore.Set,
            SealingCrypto.Platform,
            () => ModuleKeyStore.Current.Get());

        // The preparer is taken once, when the host instance is built; setting the factory later
        // does not change it.
        modules.Preparer = BrowserPreparerFactory?.Invoke();
        // An installer already registered is kept; only an empty slot gets the default.
        ContentPackInstaller ??= InstalledContentPacks.Install;

        // When the account key changes, the opened definitions and the listen sessions go with it.
        ModuleKeyStore.Current.Changed += modules.ClearSession;
        ModuleKeyStore.Current.Changed += ListenSessions.Current.Clear;

        return modules;
    }
}
