/*
 * Keeps the process-wide current song, its renderer and the background work around them in static
 * state. EnsureLoading starts LoadAsync once, which seeds presets and factory modules, builds a
 * song and commits it. Commit is the single place a song is installed: it bumps a generation
 * counter that background decode tasks check, and clears every per-song cache. Loops are then
 * decoded on a throttled pool in first-bar order, resolved through indexes that grow as packs
 * load. Pattern faces (body and tail renders of pattern clips) are deduplicated by content
 * checksum: one owner renders while others wait, and worker threads or one async pump claim jobs
 * under patternCacheGate. Edit history and save state follow the current song by reference.
 */
using System.Text;
using Selbevex.Audio;
using Selbevex.Audio.WavPack;
using Selbevex.Core;
using Selbevex.Legacy;
using Selbevex.Legacy.Compression;
using Selbevex.Legacy.Packs;
using Selbevex.Legacy.Audio;
using Selbevex.Legacy.WavPack;
using Selbevex.Services.Providers.SelbevexCentral;

namespace RalriTor.Data;

/// <summary>
/// Holds the active song and its renderer. It decodes every needed loop's PCM
/// in the background, worst-first, so a loop used only far into the song does
/// not block starting playback. It tracks which sound packs are loaded, keeps
/// the waveform peaks and the rendered pattern faces, and owns the edit
/// history and save state.
/// </summary>
public static class SongRepository
{
    /// <summary>
    /// Set by the first EnsureLoading call and never cleared, so every later call returns early and
    /// LoadAsync runs at most once per process.
    /// </summary>
    private static bool started;
    /// <summary>
    /// The client stored by EnsureLoading. SwitchToSong, CommitPrepared and EnsureLoopDecodedAsync
    /// do nothing while it is null, and both FetchContentAsync overloads throw, so no song can be
    /// committed before EnsureLoading ran.
    /// </summary>
    private static HttpClient? http;

    /// <summary>
    /// Moves to Loading when LoadAsync begins, to Ready on every Commit, and to Failed only when
    /// LoadAsync throws.
    /// </summary>
    public static LoadState State { get; private set; } = LoadState.NotStarted;
    public static string StatusText { get; private set; } = "not started";
    public static string? Error { get; private set; }
    /// <summary>
    /// Assigned in Commit, and once in LoadAsync just before ActivateSong commits the same song.
    /// </summary>
    public static Song? Song { get; private set; } = null;

    public static string? CurrentProjectPath { get; set; }
    public static string? CurrentServiceId { get; set; }
    public static string? CurrentServicePath { get; set; }

    /// <summary>
    /// Grows as EnsurePackAsync adds each pack's channel types; it is never cleared, including on a
    /// song switch.
    /// </summary>
    public static List<LegacyChannelType> ChannelTypes { get; } = new();
    /// <summary>
    /// One loop per archive-unique BetterId. IndexLoops keeps the first loop seen for an id, while
    /// RegisterExternalLoop overwrites it.
    /// </summary>
    public static Dictionary<Guid, LegacyLoop> LoopsByBetterId { get; } = new();
    /// <summary>
    /// Loops grouped by their legacy id, which several packs can share; ResolveLoopCandidate picks
    /// one member of a group.
    /// </summary>
    public static Dictionary<Guid, List<LegacyLoop>> LoopsById { get; } = new();

    public static NaiveSongRenderer? Renderer { get; private set; }

    public static string? ChannelTypePrettyName(string typeName)
    {
        // Matching ignores letter case and the first matching type wins; null when no loaded type
        // has that name.
        foreach (var type in ChannelTypes)
            if (type.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase))
                return type.PrettyName;
        return null;
    }

    /// <summary>Loops of the loaded packs, with the pack and path each is read
    /// from — so a loop clip can fetch its own sound.</summary>
    private static readonly Dictionary<Guid, (Guid ProductId, string Path)> loopSources
        = new Dictionary<Guid, (Guid ProductId, string Path)>();

    /// <summary>Decode and waveform-registration state of the active song,
    /// cleared whenever a new song is committed.</summary>
    private static readonly HashSet<Guid> decodesInFlight = new();
    /// <summary>
    /// Ids already handed to PeaksCache.Register for the current song, so each source is registered
    /// once per song; Commit clears it together with decodesInFlight.
    /// </summary>
    private static readonly HashSet<WaveformSourceId> registeredWaveSources = new();
    /// <summary>
    /// Guards decodesInFlight and registeredWaveSources, which decode tasks and UI calls reach from
    /// different threads.
    /// </summary>
    private static readonly object decodeStateGate = new();

    /// <summary>
    /// Guards loadedPacks and, in EnsurePackAsync, the additions to ChannelTypes, loopSources and
    /// the loop indexes.
    /// </summary>
    private static readonly object packGate = new();
    private static readonly HashSet<Guid> loadedPacks = new();

    /// <summary>
    /// Set from the renderer's needed-loop count on each Commit. LoopsDecoded is capped at it, and
    /// DecodeFinished is true at once when it is zero.
    /// </summary>
    public static int LoopsNeeded { get; private set; }
    public static int LoopsDecoded { get; private set; }
    public static bool DecodeFinished { get; private set; }

    /// <summary>
    /// Fire-and-forget: returns without waiting for the load, whose progress shows in State and
    /// StatusText.
    /// </summary>
    public static void EnsureLoading(HttpClient http)
    {
        if (started)
            return;
        started = true;
        SongRepository.http = http;
        // The task is discarded because LoadAsync catches every exception and records it in State,
        // Error and StatusText.
        _ = LoadAsync(http);
    }

    public static void SwitchToSong(Song song)
    {
        // Ignored until EnsureLoading has stored the client, and for a null song.
        if (song == null || http == null)
            return;
        // No window keeps editing the song this one replaces.
        RalriTorGame.Current?.CloseWindowsOfRemovedDevices(songReplaced: true);
        // Builds and installs on the calling thread, unlike the Prepare plus CommitPrepared pair
        // that lets building run elsewhere.
        ActivateSong(song);
    }

    /// <summary>Builds the renderer for a song without making it current, so
    /// the expensive part can run off the UI thread.</summary>
    public static PreparedSong Prepare(Song song, Action<int, int>? onSampleDecoded = null)
    {
        // Links are normalized before the renderer is built from the song.
        SampleClipLinks.Normalize(song);
        // Sound-font preloading is started only outside the browser, and only when the song names
        // one of the built-in fonts.
        if (!OperatingSystem.IsBrowser() && BuiltInSoundFonts.NamedBy(song))
            BuiltInSoundFonts.PreloadInBackground();
        // Output is fixed at 44100 Hz, the same rate the face workers render at and that persisted
        // tail entries record.
        var renderer = new NaiveSongRenderer(song, 44100, !OperatingSystem.IsBrowser());
        if (!OperatingSystem.IsBrowser())
            renderer.PredecodeSampleClipEntries(FaceWorkerCount(), onSampleDecoded);
        return new PreparedSong(song, renderer);
    }

    public static void CommitPrepared(PreparedSong prepared)
    {
        // A null prepared song, or a call made before EnsureLoading, is silently ignored.
        if (prepared?.Song == null || http == null)
            return;
        Commit(prepared);
    }

    private static void ActivateSong(Song song) => Commit(Prepare(song));

    /// <summary>The single assignment point: stamp the load generation,
    /// clear every cache of the old song, then install the new one.</summary>
    private static void Commit(PreparedSong prepared)
    {
        var song = prepared.Song;
        // The generation is bumped before anything else. DecodeLoopsAsync captures it and stops
        // writing once it no longer matches: the first commit runs with generation 1, a second
        // commit makes it 2, and every task of the first pump returns at its next check.
        int generation = ++loadGeneration;
        Song = song;
        saveState.Reset();
        PanelAdvancedView.Clear();
        ListenSessions.Current.RetainFor(song);
        // Cleared under decodeStateGate because decode tasks claim keys and register waveforms
        // from other threads. Stale ids left here would also block registering the new renderer's
        // sources for the same ids.
        lock (decodeStateGate)
        {
            decodesInFlight.Clear();
            registeredWaveSources.Clear();
        }
        PeaksCache.Clear();
        // Every pattern-face table is cleared under patternCacheGate, the lock face workers claim
        // and publish under, so no worker sees a half-cleared cache. Counters return to 0 and 0,
        // which makes PatternRendersFinished true again.
        lock (patternCacheGate)
        {
            patternBodyFaces.Clear();
            patternTailFaces.Clear();
            patternBodyChecksums.Clear();
            patternTailChecksums.Clear();
            patternIdByTail.Clear();
            patternBodyRenderQueue.Clear();
            patternTailRenderQueue.Clear();
            bodyJobsClaimed.Clear();
            tailJobsClaimed.Clear();
            channelRenderCost.Clear();
            channelRenderStarted.Clear();
            PatternRendersQueued = 0;
            PatternRendersDone = 0;
            patternBodyRenderByChecksum.Clear();
            patternBodyRenderOrder.Clear();
            patternBodyRenderBytes = 0;
            patternTailRenderByChecksum.Clear();
            patternBodyChecksumOwner.Clear();
            patternTailChecksumOwner.Clear();
            patternBodyChecksumWaiters.Clear();
            patternTailChecksumWaiters.Clear();
            patternIdByFace.Clear();
        }
        // Deferred faces of the old song are dropped; RunDueFaces also skips any pattern or
        // channel the current song no longer holds.
        faceDebounce.Clear();
        // The renderer is installed only after the caches are empty. The sample-clip pump reads
        // Renderer on each pass, so it switches to the new cache by itself.
        Renderer = prepared.Renderer;
        EnsureSampleClipPumpRunning();
        // The cacheless flag is read from GeneratorPcmState before that state is cleared two lines
        // below.
        Renderer.IsChannelCacheless = GeneratorPcmState.IsCacheless;
        Renderer.CompileGraphsInBackground = !OperatingSystem.IsBrowser();
        GeneratorPcmState.Clear();
        Audio.SongAudioBridge.AttachRenderer(Renderer, song);
        ExternalWaveImport.Rehydrate(song);
        // The count comes from the renderer built in Prepare, which holds the distinct loop keys
        // the song needs.
        LoopsNeeded = Renderer.NeededLoops.Count;
        LoopsDecoded = 0;
        State = LoadState.Ready;
        StatusText = $"song ready ({LoopsNeeded} loops to decode)";
        Console.WriteLine($"[song] \"{song.Name}\" by {song.Author}, {song.Bpm} BPM, " +
            $"{song.Channels.Count} channels, {song.Channels.Sum(c => c.Clips.Count)} clips, " +
            $"{LoopsNeeded} distinct loops");
        // With nothing to decode, decoding counts as finished and no decode pump is started.
        if (LoopsNeeded == 0)
        {
            DecodeFinished = true;
            return;
        }
        DecodeFinished = false;
        // http is non-null here: CommitPrepared and SwitchToSong check it, and LoadAsync only runs
        // after EnsureLoading stored it.
        StartPump(() => DecodeLoopsAsync(http!, generation));
    }

    /// <summary>Whether the loop behind a wave bank entry can be read from a
    /// loaded pack. Entries without a loop are always available.</summary>
    public static bool IsBankLoopAvailable(WaveBankEntry? entry)
    {
        // An entry with no loop id has nothing to fetch, so it counts as available.
        if (entry?.LoopId is not Guid id)
            return true;
        // The BetterId lookup alone is not enough: RegisterExternalLoop can index a loop that no
        // loaded pack serves, so a source must also be registered.
        if (LoopsByBetterId.TryGetValue(id, out var loopByIdentity)
            && loopSources.ContainsKey(loopByIdentity.BetterId))
            return true;
        // Fallback through the legacy id, choosing among the group with the entry's channel type
        // and pack as hints.
        var loop = LoopsById.TryGetValue(id, out var candidates) && candidates.Count > 0
            ? ResolveLoopCandidate(
                candidates,
                entry.SourceChannelType,
                entry.PackId)
            : null;
        return loop != null && loopSources.ContainsKey(loop.BetterId);
    }

    /// <summary>Bank identity wins over the historical numeric id. A numeric
    /// duplicate can overwrite the ownership index; the original clip still
    /// carries its archive-unique <c>BetterId</c>.</summary>
    public static LegacyLoop? ResolveLoop(
        LoopClip clip,
        string? channelType = null)
    {
        // A clip that carries a BetterId and finds it indexed resolves directly, with no candidate
        // choice.
        if (clip.BetterLoopId.HasValue
            && LoopsByBetterId.TryGetValue(clip.BetterLoopId.Value, out var loop))
            return loop;

        // Only a non-empty legacy group is passed on, which ResolveLoopCandidate relies on for its
        // candidates[0] fallback.
        if (clip.LoopId is Guid legacyId
            && LoopsById.TryGetValue(
                legacyId,
                out var candidates)
            && candidates.Count > 0)
            return ResolveLoopCandidate(
                candidates,
                channelType,
                clip.PackId);
        return null;
    }

    /// <summary>Among loops sharing one legacy id, prefers the one of the
    /// wanted channel type in the wanted pack, then any of that type, then
    /// the first.</summary>
    private static LegacyLoop ResolveLoopCandidate(
        List<LegacyLoop> candidates,
        string? channelType,
        Guid? packId)
    {
        if (!string.IsNullOrEmpty(channelType))
        {
            // Only the text after the last underscore is mapped to a channel type id, so "a_b"
            // looks up "b"; a name with no underscore is used whole.
            int wantedType = LegacyPackLibrary.ChannelTypeIdFor(channelType.Split('_').Last());
            // The pack is only used to narrow the choice when one is given; without it the first
            // loop of the type wins.
            if (packId is Guid pid)
            {
                var inPack = candidates.Find(c => c.ChannelTypeId == wantedType && c.LoopPackId == pid);
                if (inPack != null)
                    return inPack;
            }
            var ofType = candidates.Find(c => c.ChannelTypeId == wantedType);
            if (ofType != null)
                return ofType;
        }
        // Callers pass only non-empty lists, so this fallback always has an element.
        return candidates[0];
    }

    /// <summary>Fetches and decodes the disk-backed asset for one browsed
    /// sound. Decoder work dominates import latency and must not occupy the
    /// browser/UI thread; audio ownership remains serialized by the renderer's
    /// generation gate, so this cannot race song activation.</summary>
    public static async Task<bool> EnsureLoopDecodedAsync(LegacyLoop? loop)
    {
        if (loop == null || Renderer == null || http == null) return false;
        var key = loop.BetterId;
        // Already decoded for this renderer: nothing is fetched.
        if (Renderer.TryGetLoopPcm(key, out _, out _))
            return true;
        // Another caller holds the claim: poll every 50 ms until it is released, then report
        // whether PCM arrived, so a failed decode elsewhere yields false here.
        if (!TryClaimDecode(key))
        {
            while (IsDecodeInFlight(key))
                await Task.Delay(50);
            return Renderer.TryGetLoopPcm(key, out _, out _);
        }
        try
        {
            // A loop whose BetterId no loaded pack serves cannot be fetched; the finally block
            // still releases the claim.
            if (!loopSources.TryGetValue(loop.BetterId, out var src))
            {
                Console.WriteLine($"[song] browsed loop {loop.Name} ({key}) is in no loaded pack");
                return false;
            }
            var bytes = LoopBytes(src);
            if (bytes == null) return false;
            // Decoding awaits between batches, so a long WavPack file does not hold the calling
            // thread for its whole length.
            var (left, right) = await DecodeChunkedAsync(loop.Path, bytes);
            Renderer.SetLoopPcm(key, left, right);
            // Bumped once per loop handed to the renderer, so anything polling the counter sees
            // new PCM.
            LoopDecodeGeneration++;
            LoopPcmDecoded?.Invoke(key, left, right);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[song] browsed loop {loop.Name} failed to decode: {ex.Message}");
            return false;
        }
        finally
        {
            // Released in every outcome. A claim left behind would make every later request for
            // the same loop poll forever.
            ReleaseDecode(key);
        }
    }

    /// <summary>Raised once a loop's PCM has been decoded and handed to the
    /// renderer.</summary>
    public static event Action<Guid, short[], short[]>? LoopPcmDecoded;

    /// <summary>Several UI events may request one large loop before the
    /// first decode finishes; only the first claim decodes.</summary>
    private static bool TryClaimDecode(Guid key)
    {
        // HashSet.Add returns false when the key is present, so only the first of several
        // concurrent callers gets true and decodes.
        lock (decodeStateGate) return decodesInFlight.Add(key);
    }

    private static bool IsDecodeInFlight(Guid key)
    {
        lock (decodeStateGate) return decodesInFlight.Contains(key);
    }

    private static void ReleaseDecode(Guid key)
    {
        lock (decodeStateGate) decodesInFlight.Remove(key);
    }

    /// <summary>
    /// Shared by loop slices, bank entries, sample regions and pattern faces; PumpPeaksAsync
    /// computes its pending work in the background.
    /// </summary>
    public static WaveformPeaksCache PeaksCache { get; } = new(512);

    public static void EnsureWaveformSource(Guid loopKey, int slice)
    {
        if (Renderer == null)
            return;
        // Slices are clamped to 0..3, the same range DecodeLoopsAsync records for clips, so a
        // requested slice 7 registers slice 3.
        slice = Math.Clamp(slice, 0, 3);
        var id = new WaveformSourceId(loopKey, slice);
        lock (decodeStateGate)
        {
            // Add returns false for an id already registered this song, so each source is created
            // once until Commit clears the set.
            if (registeredWaveSources.Add(id))
                PeaksCache.Register(new LoopSliceWaveformSource(Renderer, loopKey, slice));
        }
    }

    public static void EnsureBankEntryWaveformSource(Guid entryId)
    {
        if (Renderer == null)
            return;
        // A bank entry always uses slice 0 of its own id, the same id InvalidateBankEntryWaveform
        // targets.
        var id = new WaveformSourceId(entryId, 0);
        lock (decodeStateGate)
        {
            if (registeredWaveSources.Add(id))
                PeaksCache.Register(new WaveBankEntryWaveformSource(Renderer, entryId));
        }
    }

    public static WaveformSourceId EnsureSampleClipWaveformSource(SampleClipSource source)
    {
        // A whole, forward sample reuses the bank entry's source, so clip and bank share one set
        // of peaks.
        if (SampleClipMath.IsWholeSample(source) && !source.Reverse)
        {
            EnsureBankEntryWaveformSource(source.EntryId);
            return new WaveformSourceId(source.EntryId, 0);
        }

        // Any other region gets its own id. Without a renderer the id is still returned, but
        // nothing is registered yet.
        var id = SampleRegionWaveformSource.IdFor(source);
        if (Renderer != null)
            lock (decodeStateGate)
            {
                if (registeredWaveSources.Add(id))
                    PeaksCache.Register(new SampleRegionWaveformSource(Renderer, source));
            }
        return id;
    }

    /// <summary>The intro region of an off-loop cue, as its own cached wave
    /// source — drawn dim ahead of the resolved take on the same lane, so the
    /// part before the loop point is visible instead of cropped. Null when the
    /// source has no intro to show.</summary>
    public static WaveformSourceId? EnsureSampleIntroWaveformSource(SampleClipSource source)
    {
        // No intro start, or a reversed source, means no intro face.
        if (source?.IntroStart is null || source.Reverse)
            return null;
        var id = SampleIntroWaveformSource.IdFor(source);
        if (Renderer != null)
            lock (decodeStateGate)
            {
                if (registeredWaveSources.Add(id))
                    PeaksCache.Register(new SampleIntroWaveformSource(Renderer, source));
            }
        return id;
    }

    public static void EnsurePackLoopWaveformSource(
        Guid patternId,
        Guid loopId)
    {
        if (Renderer == null)
            return;
        // Keyed by the pattern alone, not the loop, which is why a loop change needs
        // InvalidatePackLoopWaveform first.
        var id = PackLoopWaveformSource.IdFor(patternId);
        lock (decodeStateGate)
        {
            if (registeredWaveSources.Add(id))
                PeaksCache.Register(new PackLoopWaveformSource(
                    Renderer, patternId, loopId));
        }
    }

    /// <summary>Drops a cached pack-loop waveform so the next render re-reads
    /// the loop's current PCM. Call before changing a pattern's loop.</summary>
    public static void InvalidatePackLoopWaveform(Guid patternId)
    {
        PeaksCache.Invalidate(PackLoopWaveformSource.IdFor(patternId));
    }

    public static void InvalidateBankEntryWaveform(Guid entryId)
    {
        PeaksCache.Invalidate(new WaveformSourceId(entryId, 0));
    }

    public static event Action? PacksChanged;

    /// <summary>Re-saves the factory layout of every catalog instrument that
    /// builds one. Returns how many were written.</summary>
    public static int ReseedFactoryLayouts()
    {
        // Counts only layouts that were saved; an instrument whose build or save throws is logged
        // and skipped.
        int count = 0;
        foreach (var entry in InstrumentCatalog.All)
        {
            if (entry.BuildUi is null)
                continue;
            try
            {
                ModuleUiLibrary.Save(entry.BuildUi());
                count++;
            }
            catch (Exception ex) { Console.WriteLine($"[reseed] {entry.Name}: {ex.Message}"); }
        }
        return count;
    }

    private static async Task LoadAsync(HttpClient http)
    {
        try
        {
            State = LoadState.Loading;
            // Runs before anything else, so the gzip report is in the log even when a later step
            // fails.
            LogGzipHealth();

            // Shipped trigger-FX chains first — a DAW with no preset list
            // makes trigger FX unusable. The first run plants them; after
            // that the user's store is the truth, so a deleted shipped
            // preset stays deleted.
            int seeded = 0;
            // SeedIfAbsent reports true only for presets it actually planted, so the count is zero
            // on runs after the first.
            foreach (var preset in TfxPresetCatalog.All)
                if (PresetLibrary.SeedIfAbsent(preset))
                    seeded++;
            if (seeded > 0)
                Console.WriteLine($"[presets] seeded {seeded} shipped trigger FX");

            ModuleUiLibrary.RekeyFourTapEcho();
            PresetLibrary.RekeyFourTapEcho();
            PresetLibrary.MigrateImportFolders();

            // Factory layouts: each built workstation instrument contributes
            // its DEFINITION (so saved song layouts resolve) and its layout,
            // which replaces a stored one only when that is older and not
            // edited by the user.
            var factoryTypeIds = new Dictionary<string, List<Guid>>(
                StringComparer.Ordinal);
            foreach (var entry in InstrumentCatalog.All)
            {
                var definition = entry.BuildDefinition();
                InstrumentCatalog.AddFactoryId(factoryTypeIds, definition);
                // The workstation's canonical category is the single truth,
                // regardless of what an older save stamped.
                if (!string.IsNullOrWhiteSpace(entry.Category))
                    definition.Category = entry.Category;
                ModuleLibrary.NoteFactoryKind(definition.Id, entry.IsEffect);
                ModuleLibrary.SeedFactoryDefinition(definition);

                // Contributed presets are saved on every launch, unlike the shipped trigger-FX
                // presets seeded only when absent.
                if (entry.BuildPresets != null)
                    foreach (var contributed in entry.BuildPresets())
                        PresetLibrary.Save(contributed);

                if (entry.BuildUi is null)
                    continue;
                var built = entry.BuildUi();
                var current = ModuleUiLibrary.LayoutFor(built.TargetTypeId);
                // A built layout replaces the stored one when none exists, or when the stored one
                // is unedited and of a lower revision: stored 3 unedited and built 4 is replaced,
                // while stored 3 edited by the user is kept.
                if (current is null || (!current.UserEdited
                        && current.Revision < built.Revision))
                    ModuleUiLibrary.Save(built);
            }
            // Upgrades migrate: an older entry of a type whose id set changed
            // would stay visible beside its replacement — checked every launch.
            ModuleLibrary.RemoveSupersededFactoryEntries(factoryTypeIds);
            ModuleLibrary.RemoveRetiredFactoryEntries(
                factoryTypeIds.Values.SelectMany(ids => ids).ToList());

            if (StudioOptions.DemoSong == "synth")
            {
                StatusText = "building synth demo";
                Song = SynthDemoSong.Build();
            }
            else
            {
                StatusText = "building synth demo";
                Song = SynthDemoSong.Build();
            }

            // Indexes the channel types loaded so far before the song is committed and its loops
            // are resolved.
            IndexLoops();
            ActivateSong(Song);
            // The peaks pump is started only here and loops for the life of the process.
            StartPump(PumpPeaksAsync);
            // Commit has already started this pump; the interlocked guard makes the second call a
            // no-op.
            EnsureSampleClipPumpRunning();
        }
        catch (Exception ex)
        {
            // The sequencer keeps its demo data and the studio stays usable.
            State = LoadState.Failed;
            Error = ex.Message;
            StatusText = "load failed: " + ex.Message;
            Console.WriteLine("[song] load failed, sequencer will use demo data: " + ex);
        }
    }

    /// <summary>The edit history of the current song, or null when none has
    /// been created for it.</summary>
    public static EditHistory? CurrentHistory
    {
        // Returned only when it belongs to the current song by reference, so after a switch the
        // old history stays hidden until GetOrCreateHistory replaces it.
        get => history != null && ReferenceEquals(history.Song, Song) ? history : null;
    }

    /// <summary>The host owns this history controller. Clipboard, automation
    /// and popout editing all attach to it; the engine only supplies the
    /// render/exclusive-edit guard.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(song))]
    public static EditHistory? GetOrCreateHistory(Song? song)
    {
        if (song == null)
            return null;
        // A new history is made when there is none or it belongs to another song; the previous one
        // is dropped.
        if (history == null || !ReferenceEquals(history.Song, song))
        {
            history = new EditHistory(song, 200)
            {
                // One gate for every entry point: holding the render mutex
                // pauses any in-flight seek/replay/playback query.
                ApplyGuard = mutate =>
                {
                    // Renderer is read once, so a Commit during the edit does not change which
                    // renderer serializes this mutation.
                    var renderer = Renderer;
                    if (renderer is not null) renderer.RunExclusive(mutate);
                    else mutate();
                },
            };
            // Subscribed once per new history, together with the save-state attach and telemetry
            // below.
            history.Refused += message =>
            {
                // Refusals come from pointer handlers (drag in flight,
                // resize): a self-dismissing toast keeps the user oriented
                // WITHOUT modal friction that would break the gesture.
                // Throttled: a held drag re-derives the same refusal every
                // frame, and one toast per gesture is the right volume.
                long now = Environment.TickCount64;
                // lastEditRefusedToast starts at 0, so the first refusal always shows. Later ones
                // within 4000 ms are dropped: shown at 10000, dropped at 12000, shown again at
                // 14500.
                if (now - lastEditRefusedToast < EditRefusedToastIntervalMs
                    && lastEditRefusedToast != 0) return;
                lastEditRefusedToast = now;
                Toasts.Show(message, ToastKind.Problem);
            };
            // The save state tracks whichever history was created last.
            saveState.Attach(history);
            history.Changed += UsageTelemetry.OnHistoryChanged;
        }
        return history;
    }

    /// <summary>Applies the host's explicit save snapshot and clears the
    /// recovery autosave.</summary>
    public static void MarkSongSaved(SaveStamp stamp)
    {
        // The stamp is applied against the current song, then the recovery autosave is removed.
        saveState.MarkSaved(stamp, Song);
        AutosaveRecovery.Clear();
    }
    /// <summary>
    /// The history is passed only when it belongs to the given song; for any other song the stamp
    /// is taken without one.
    /// </summary>
    public static SaveStamp StampForSave(Song song) => saveState.Stamp(song, history != null && ReferenceEquals(history.Song, song) ? history : null);

    public static void MarkSongDirty() => saveState.MarkDirty();

    /// <summary>Whether the loaded song still matches what was last saved (or
    /// freshly opened).
    /// </summary>
    public static bool IsSongDirty => saveState.IsDirty(Song, CurrentHistory);
    /// <summary>
    /// An opaque value from the save state; callers can compare it between frames to notice a
    /// change.
    /// </summary>
    public static object DirtyMarker => saveState.Marker(Song, CurrentHistory);

    /// <summary>
    /// Incremented once for each loop whose PCM was handed to a renderer, by either decode path.
    /// </summary>
    public static int LoopDecodeGeneration { get; private set; }

    /// <summary>
    /// Runs the pump on the thread pool; the returned task is discarded.
    /// </summary>
    internal static void StartPump(Func<Task> pump) =>
        Task.Run(pump);

    public static void EnsureSampleClipPumpRunning()
    {
        // The flag goes from 0 to 1 once and is never reset, so exactly one sample-clip pump runs
        // for the process, across song switches.
        if (Interlocked.CompareExchange(
                ref sampleClipPumpRunning, 1, 0) == 0)
            StartPump(PumpSampleClipCacheAsync);
    }

    private static async Task PumpSampleClipCacheAsync()
    {
        while (true)
        {
            // Re-read on every pass, so after Commit the pump serves the new renderer's cache.
            var cache = Renderer?.SampleClipCache;
            bool worked = false;
            try
            {
                // worked is true only when the cache had work and the pump call reported progress.
                worked = cache != null && cache.HasWork && cache.Pump(8, true, default);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[sampleclips] cache render failed: " + ex.Message);
                // A failing pass clears the cache, dropping its pending work, and the loop then
                // idles 40 ms.
                cache?.Clear();
            }
            // Busy passes only yield, so a backlog drains quickly; an idle pass waits 40 ms before
            // checking again.
            if (worked)
                await YieldBetweenBatches();
            else
                await Task.Delay(40);
        }
    }

    public static Task<SampleTempoResult> DetectTempoAsync(Func<SampleTempoInput> start)
    {
        return Task.Run(async () =>
        {
            try
            {
                // The input is built inside Task.Run as well, so that work also leaves the
                // caller's thread.
                var input = start();
                var job = input.CreateJob();
                // Each Step runs a small batch and returns true once the job is complete, with a
                // yield between batches.
                while (!job.Step(8))
                    await YieldBetweenBatches();
                return job.Result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[tempo] detection failed: " + ex.Message);
                // Any failure, including one in start, yields SampleTempoResult.None instead of a
                // faulted task.
                return SampleTempoResult.None;
            }
        });
    }

    /// <summary>Gives other work a slice between batches: a short delay in
    /// the browser, a plain yield elsewhere.</summary>
    internal static async Task YieldBetweenBatches(int browserDelayMs = 1)
    {
        // The browser gets a real delay (1 ms by default, 16 ms between loop decodes), other
        // platforms a plain yield.
        if (OperatingSystem.IsBrowser())
            await Task.Delay(browserDelayMs);
        else
            await Task.Yield();
    }

    private static async Task PumpPeaksAsync()
    {
        while (true)
        {
            // A pass that computed something yields and goes again; an idle pass waits 100 ms.
            if (PeaksCache.ComputePending(65536) > 0)
                await YieldBetweenBatches();
            else
                await Task.Delay(100);
        }
    }

    /// <summary>
    /// Incremented only in Commit; DecodeLoopsAsync compares its captured value with this one.
    /// </summary>
    private static int loadGeneration;
    /// <summary>
    /// 0 until EnsureSampleClipPumpRunning starts the pump, then 1 for good.
    /// </summary>
    private static int sampleClipPumpRunning;
    /// <summary>The studio's edit history and song-wide structural actions.</summary>
    private static EditHistory? history;
    private static readonly SongSaveState saveState = new();

    /// <summary>Throttle for the <c>Refused</c> toast. A drag re-derives the
    /// same refusal every frame (continuous motion) — one toast per gesture
    /// is the right volume.</summary>
    private const long EditRefusedToastIntervalMs = 4000;
    /// <summary>
    /// 0 means no toast has been shown yet, which the throttle treats as always allowed.
    /// </summary>
    private static long lastEditRefusedToast;

    /// <summary>Verifies the gzip codecs once per launch on this platform:
    /// the native <see cref="System.IO.Compression.GZipStream"/> inflate must
    /// reproduce a known stream, and both managed codecs must too. Diag
    /// output only; behavior never branches on it.</summary>
    private static void LogGzipHealth()
    {
        // The text the probe bytes below must inflate to. The native check compares lengths only,
        // the managed checks compare content.
        const string probeJson = "{\"gzip\":\"probe\"}";
        // gzip("{\"gzip\":\"probe\"}") at mtime 0, no FNAME/FCOMMENT.
        byte[] probe =
        {
            0x1f, 0x8b, 0x08, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02, 0xff, 0xab,
            0x56, 0x4a, 0xaf, 0xca, 0x2c, 0x50, 0xb2, 0x52, 0x2a, 0x28, 0xca,
            0x4f, 0x4a, 0x55, 0xaa, 0x05, 0x00, 0xca, 0x7a, 0x16, 0xc7, 0x10,
            0x00, 0x00, 0x00,
        };
        string native;
        try
        {
            using var input = new MemoryStream(probe);
            using var gzip = new System.IO.Compression.GZipStream(
                input, System.IO.Compression.CompressionMode.Decompress);
            using var output = new MemoryStream();
            gzip.CopyTo(output);
            // Only the output length is compared here: 16 bytes for the probe text.
            native = output.Length == probeJson.Length ? "ok" : $"BROKEN ({output.Length}/{probeJson.Length} bytes out)";
        }
        catch (Exception ex) { native = "THROWS (" + ex.Message + ")"; }

        string managed;
        try
        {
            var output = ManagedGZip.Decompress(probe);
            // Compared as ASCII text against the expected JSON.
            managed = Encoding.ASCII.GetString(output) == probeJson ? "ok" : "BROKEN";
        }
        catch (Exception ex) { managed = "THROWS (" + ex.Message + ")"; }

        // Funzip takes a JS-style string; rebuild it the way it might arrive
        // (each byte as a char) to confirm the string path works end to end.
        var sb = new StringBuilder(probe.Length);
        // Each byte becomes one char with the same code, 0 to 255, with no text decoding.
        foreach (byte b in probe) sb.Append((char)b);
        string probeString = sb.ToString();
        string viaFunzip;
        try
        {
            viaFunzip = Funzip.UnZip(probeString) == probeJson ? "ok" : "BROKEN";
        }
        catch (Exception ex) { viaFunzip = "THROWS (" + ex.Message + ")"; }

        // What a parse-failed-but-gzip-magic-present branch sees: a
        // gzip-magic result string unzipped inside an exception filter.
        string catchWhenPath;
        try
        {
            // If the filter rejects the exception, it reaches the outer catch and this result
            // reads THROWS with the exception's message.
            catchWhenPath = "(unreached)";
            try
            {
                throw new FormatException("stand-in for the JSON parse failure");
            }
            catch (Exception) when (probeString.Length >= 2
                    && probeString[0] == 0x1f && probeString[1] == 0x8b)
            {
                catchWhenPath = Funzip.UnZip(probeString) == probeJson ? "ok" : "BROKEN";
            }
        }
        catch (Exception ex) { catchWhenPath = "THROWS (" + ex.Message + ")"; }

        Console.WriteLine(
            $"[song] gzip health: native GZipStream inflate={native}, " +
            $"managed inflate={managed}, Funzip string path={viaFunzip}, " +
            $"catch-when path={catchWhenPath}");
    }

    public static Task<byte[]> FetchContentAsync(string relativePath)
    {
        // Without a client this throws at the call, rather than returning a faulted task.
        if (http != null)
            return http.GetByteArrayAsync(relativePath);

        throw new InvalidOperationException("Local content is not available yet.");
    }

    /// <summary>Streams one content file with byte progress, reading the
    /// response body incrementally so large song/pack transfers surface
    /// their actual progress.</summary>
    public static async Task<byte[]> FetchContentAsync(
        string relativePath,
        Action<long, long>? onBytes,
        CancellationToken cancellationToken = default)
    {
        if (http == null)
            throw new InvalidOperationException("Local content is not available yet.");

        using var request = new HttpRequestMessage(HttpMethod.Get, relativePath);
        // Asks the WebAssembly handler to stream the body instead of
        // buffering it whole. ResponseHeadersRead returns at headers.
        request.Options.Set(new HttpRequestOptionsKey<bool>("WebAssemblyEnableStreamingResponse"), true);
        using var response = await http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // total is -1 whenever the size cannot be trusted: a declared content encoding, or no
        // Content-Length header.
        long total = response.Content.Headers.ContentEncoding.Count > 0
            // If a server declares an encoding, Content-Length names encoded
            // bytes while the stream yields the decoded payload. An unknown
            // size is better than a bar that runs past 100 percent.
            ? -1
            : response.Content.Headers.ContentLength.GetValueOrDefault(-1L);
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        // Pre-sized to the known length when it fits in an int, else 1 MiB that grows as needed: a
        // 3,000,000-byte response starts at that capacity.
        using var body = new MemoryStream(
            total > 0 && total < int.MaxValue ? (int)total : 1 << 20);
        // Read in 64 KB chunks, reporting progress after each.
        var chunk = new byte[64 * 1024];
        long done = 0;
        // Progress is reported once at 0, then after every chunk, with total passed unchanged, so
        // listeners see -1 when the size is unknown.
        onBytes?.Invoke(0, total);
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken)
            .ConfigureAwait(false)) > 0)
        {
            body.Write(chunk, 0, read);
            done += read;
            onBytes?.Invoke(done, total);
        }
        // ToArray returns a copy sized exactly to the bytes read.
        return body.ToArray();
    }

    private static byte[]? LoopBytes(ValueTuple<Guid, string> source)
    {
        // A missing licensing service and an unreadable file both yield null, and both are logged.
        var file = PackLicensing.Central?.GetLoopBytes(source.Item1, source.Item2);
        if (file == null)
            Console.WriteLine($"[packs] loop \"{source.Item2}\" is not readable in pack {source.Item1}");
        return file;
    }

    /// <summary>Loads one pack, serves its loop files on demand, and makes its
    /// channel types available everywhere — the catalog, unknown-type
    /// resolution, the clip right-click menu.</summary>
    public static async Task<bool> EnsurePackAsync(
        Guid productId,
        System.Threading.CancellationToken cancellationToken = default,
        IProgress<int>? progress = null)
    {
        // The empty id is rejected before any lookup.
        if (productId == Guid.Empty)
            return false;
        lock (packGate)
        {
            // The lock is held only for this check, never across the await below.
            if (loadedPacks.Contains(productId))
                return true;
        }

        var central = PackLicensing.Central;
        if (central == null)
            return false;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        IReadOnlyList<LegacyChannelType>? packs;
        // A throwing load and a null result are both logged and return false, leaving the pack
        // unmarked so a later call can try again.
        try { packs = await central.LoadPackAsync(productId, progress, cancellationToken); }
        catch (Exception ex)
        {
            Console.WriteLine($"[packs] pack {productId} failed to load: {ex.Message}");
            return false;
        }
        if (packs == null)
        {
            Console.WriteLine($"[packs] pack {productId} unavailable: {central.LastError}");
            return false;
        }

        lock (packGate)
        {
            // Checked again after the await: two callers can load the same pack concurrently and
            // only the first adds it.
            if (!loadedPacks.Add(productId))
                return true;                 // another caller won the race
            ChannelTypes.AddRange(packs);
            foreach (var loop in packs.SelectMany(t => t.Packs).SelectMany(p => p.Loops))
                if (!loopSources.ContainsKey(loop.BetterId))
                    loopSources[loop.BetterId] = (productId, loop.Path);
            // Indexed under the pack lock, so two packs finishing at once never index together.
            IndexLoops();
        }
        // The change event runs outside the pack lock.
        PacksChanged?.Invoke();
        Console.WriteLine($"[packs] loaded \"{packs.FirstOrDefault()?.PackName ?? productId.ToString()}\": " +
            $"{packs.Count} channel types, {packs.Sum(t => t.Packs.Sum(p => p.Loops.Count))} loops " +
            $"in {sw.ElapsedMilliseconds} ms");
        return true;
    }

    /// <summary>Loads every pack the user holds a licence for. Only runs
    /// while the central service is reachable; failures are logged inside
    /// EnsurePackAsync and never move an interactive studio.</summary>
    public static async System.Threading.Tasks.Task EnsureLicensedPacksAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        var central = PackLicensing.Central;
        // Does nothing unless the service is set and reachable.
        if (central == null || central.State != Selbevex.Services.ServiceConnectionState.Reachable)
            return;
        IReadOnlyList<Selbevex.Services.PackProduct> licensed;
        try { licensed = await central.GetLicensedPacksAsync(cancellationToken); }
        catch (Exception ex)
        {
            Console.WriteLine("[packs] could not read your licences: " + ex.Message);
            return;
        }
        // Packs load one after another; EnsurePackAsync returns early for any already loaded.
        foreach (var pack in licensed)
            await EnsurePackAsync(pack.Id, cancellationToken, null);
    }

    private static void IndexLoops()
    {
        foreach (var loop in ChannelTypes.SelectMany(t => t.Packs).SelectMany(p => p.Loops))
        {
            // The first loop indexed for a BetterId stays; later ones with the same id are
            // ignored.
            if (!LoopsByBetterId.ContainsKey(loop.BetterId))
                LoopsByBetterId[loop.BetterId] = loop;
            // A group is created on first sight of a legacy id, and each loop walked is appended
            // to it.
            if (!LoopsById.TryGetValue(loop.Id, out var group))
                LoopsById[loop.Id] = group = new List<LegacyLoop>();
            group.Add(loop);
        }
    }

    /// <summary>Registers one loop so a sound imported without its pack in a
    /// library still resolves and loads.</summary>
    public static void RegisterExternalLoop(LegacyLoop loop)
    {
        if (loop is null) return;
        // Overwrites any loop indexed under the same BetterId, unlike IndexLoops.
        LoopsByBetterId[loop.BetterId] = loop;
        if (!LoopsById.TryGetValue(loop.Id, out var group))
            LoopsById[loop.Id] = group = new List<LegacyLoop>();
        // The legacy group gains the loop only if it does not already contain it.
        if (!group.Contains(loop)) group.Add(loop);
    }

    /// <summary>Decodes every loop the song needs, earliest use first, a few
    /// at a time. A newer song load abandons the remaining work.</summary>
    private static async Task DecodeLoopsAsync(HttpClient http, int generation)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Snapshots of the song and renderer this pump was started for. If another Commit replaces
        // them, the generation checks below stop the work.
        var song = Song!;
        var renderer = Renderer!;
        var firstBar = new Dictionary<Guid, int>();
        var usedSlices = new Dictionary<Guid, HashSet<int>>();
        foreach (var channel in song.Channels)
        {
            foreach (var clip in channel.Clips)
            {
                // Only keys the renderer lists as needed are tracked; other clips contribute
                // nothing.
                var loopKey = NaiveSongRenderer.LoopKey(clip);
                if (loopKey.HasValue && renderer.NeededLoops.Contains(loopKey.Value))
                {
                    // Keeps the earliest bar a loop is used at: clips at bars 12 and 4 record 4.
                    if (!firstBar.TryGetValue(loopKey.Value, out var bar) || clip.Bar < bar)
                        firstBar[loopKey.Value] = clip.Bar;
                    if (!usedSlices.TryGetValue(loopKey.Value, out var slices))
                        usedSlices[loopKey.Value] = slices = new HashSet<int>();
                    // Records the slices clips use, clamped to 0..3, so their waveforms are
                    // registered once the loop decodes.
                    slices.Add(Math.Clamp(clip.Slice, 0, 3));
                }
            }
        }
        var keyChannelType = new Dictionary<Guid, string?>();
        var keyPackId = new Dictionary<Guid, Guid?>();
        foreach (var entry in song.WaveBank.Entries)
        {
            if (entry.LoopId is Guid loopId)
            {
                // TryAdd keeps the first wave bank entry per loop id as the channel-type and pack
                // hint for the legacy fallback.
                keyChannelType.TryAdd(loopId, entry.SourceChannelType);
                keyPackId.TryAdd(loopId, entry.PackId);
            }
        }
        foreach (var needed in renderer.NeededLoops)
        {
            if (!firstBar.ContainsKey(needed))
            {
                // A needed loop no clip places (for example one reached only through the wave
                // bank) gets bar 0, so it decodes first, with no slices to register.
                firstBar[needed] = 0;
                usedSlices[needed] = new HashSet<int>();
            }
        }
        // Ordered by first bar; OrderBy is stable, so equal bars keep the order they were recorded
        // in.
        var order = firstBar.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList();
        // At most one decode per processor at a time, and at least one.
        var throttle = new SemaphoreSlim(Math.Max(1, Environment.ProcessorCount));
        var decodes = new List<Task>(order.Count);
        // All tasks are created up front and each waits on the throttle before doing any work.
        foreach (var key in order)
            decodes.Add(DecodeOneAsync(key));
        await Task.WhenAll(decodes);
        // A newer song was committed: its own pump reports progress, so this one returns without
        // touching the shared status.
        if (generation != loadGeneration)
            return;
        DecodeFinished = true;
        StatusText = $"loops ready {LoopsDecoded}/{LoopsNeeded}";
        Console.WriteLine($"[song] loop decode finished: {LoopsDecoded}/{LoopsNeeded} available in {sw.ElapsedMilliseconds} ms");

        async Task DecodeOneAsync(Guid key)
        {
            await throttle.WaitAsync();
            try
            {
                // Checked after the throttle slot is taken, so queued decodes of a replaced song
                // exit without fetching.
                if (generation != loadGeneration)
                    return;
                try
                {
                    // Already decoded, for example by EnsureLoopDecodedAsync: only the count and
                    // the slice waveforms are updated.
                    if (renderer.TryGetLoopPcm(key, out _, out _))
                    {
                        LoopsDecoded = Math.Min(renderer.LoopsReady, LoopsNeeded);
                        RegisterUsedSlices(key, usedSlices);
                        return;
                    }
                    // The key is first tried as a BetterId with a served source; failing that, as
                    // a legacy id resolved with the wave bank hints.
                    if (!LoopsByBetterId.TryGetValue(key, out var loop)
                        || !loopSources.TryGetValue(loop.BetterId, out var source))
                    {
                        var candidate = LoopsById.TryGetValue(key, out var candidates) && candidates.Count > 0
                            ? ResolveLoopCandidate(candidates, keyChannelType.GetValueOrDefault(key), keyPackId.GetValueOrDefault(key))
                            : null;
                        if (candidate != null && loopSources.TryGetValue(candidate.BetterId, out source))
                        {
                            loop = candidate;
                        }
                        else
                        {
                            Console.WriteLine($"[song] loop {key} not in any served pack — stays silent");
                            return;
                        }
                    }
                    // Another decoder holds the key: wait until it releases, giving up if the song
                    // is replaced, then fall through to the count update.
                    if (!TryClaimDecode(key))
                    {
                        while (IsDecodeInFlight(key))
                        {
                            await Task.Delay(50);
                            if (generation != loadGeneration)
                                return;
                        }
                    }
                    else
                    {
                        try
                        {
                            // Checked again after claiming, since another decoder may have
                            // finished between the first check and the claim.
                            if (!renderer.TryGetLoopPcm(key, out _, out _))
                            {
                                var bytes = LoopBytes(source);
                                short[] left, right;
                                // Unreadable bytes still store empty PCM for the key, so the loop
                                // plays silent instead of staying undecoded.
                                if (bytes == null)
                                {
                                    left = Array.Empty<short>();
                                    right = Array.Empty<short>();
                                }
                                else
                                {
                                    (left, right) = await DecodeChunkedAsync(loop.Path, bytes);
                                }
                                renderer.SetLoopPcm(key, left, right);
                                LoopDecodeGeneration++;
                                LoopPcmDecoded?.Invoke(key, left, right);
                            }
                        }
                        finally
                        {
                            ReleaseDecode(key);
                        }
                    }
                    // No shared status is written once the song has been replaced.
                    if (generation != loadGeneration)
                        return;
                    // The renderer's ready count is used, capped at LoopsNeeded, rather than
                    // counting completions here.
                    LoopsDecoded = Math.Min(renderer.LoopsReady, LoopsNeeded);
                    StatusText = $"decoding loops {LoopsDecoded}/{LoopsNeeded}";
                    RegisterUsedSlices(key, usedSlices);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[song] loop {key} failed to decode: {ex.Message}");
                }
                // Waits 16 ms in the browser (a plain yield elsewhere) while still holding the
                // throttle slot, then releases it.
                await YieldBetweenBatches(16);
            }
            finally
            {
                throttle.Release();
            }
        }
    }

    private static void RegisterUsedSlices(Guid key, Dictionary<Guid, HashSet<int>> usedSlices)
    {
        // Registers a waveform source for every slice the song's clips use of this loop.
        if (usedSlices.TryGetValue(key, out var slices))
            foreach (var slice in slices)
                EnsureWaveformSource(key, slice);
    }

    /// <summary>Decodes one loop file. WavPack decodes in batches with a
    /// yield between them — smaller batches while playing.</summary>
    private static async Task<(short[] Left, short[] Right)> DecodeChunkedAsync(string path, byte[] data)
    {
        // Files other than .wv are decoded in one call by the registry, without yielding.
        if (!path.EndsWith(".wv", StringComparison.OrdinalIgnoreCase))
        {
            var (leftBytes, rightBytes) = LegacyDecoderRegistry.Decode(path, new MemoryStream(data));
            return (ToShorts(leftBytes), ToShorts(rightBytes));
        }
        using var decoder = new WavPackDecoder(data);
        int channels = decoder.Channels;
        int total = decoder.SampleCount;
        // Sized in bytes at 2 per sample per channel: 44100 stereo samples need 176400 bytes. The
        // long product keeps large files from overflowing int.
        var pcm = new byte[total * 2L * channels];
        int decoded = 0;
        bool exhausted = false;
        while (decoded < total && !exhausted)
        {
            // Re-read every batch: 4096 frames between yields while playing, 16384 otherwise, so
            // starting playback shrinks the next batch.
            int batch = (Audio.SongAudioBridge.IsPlaying ? 4 : 16) * 1024;
            int end = Math.Min(total, decoded + batch);
            while (decoded < end)
            {
                // At most 1024 frames per call; the byte offset is frames times 2 times channels.
                int got = decoder.GetSamples(pcm, decoded * 2 * channels, Math.Min(1024, end - decoded));
                // A decoder that stops early ends both loops; the bytes not filled stay zero.
                if (got <= 0)
                {
                    exhausted = true;
                    break;
                }
                decoded += got;
            }
            await YieldBetweenBatches(1);
        }
        var wav = WavePackDecoder.GetAudioData(pcm, channels);
        return (ToShorts(wav.LeftBytes), ToShorts(wav.RightBytes));
    }

    private static short[] ToShorts(byte[] pcm)
    {
        // An odd trailing byte is dropped, and the bytes are read in the machine's byte order.
        var samples = new short[pcm.Length / 2];
        System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(pcm).CopyTo(samples);
        return samples;
    }

    // ---- Pattern faces: rendered bodies and tails of pattern clips ----

    private static readonly object patternCacheGate = new();
    /// <summary>
    /// Body faces by face id, each registered once with PeaksCache.
    /// </summary>
    private static readonly Dictionary<Guid, PatternWaveformSource> patternBodyFaces = new();
    /// <summary>
    /// Face id to pattern id. A face whose id equals its pattern id is that pattern's home face,
    /// the only kind that publishes to the renderer and the persisted cache.
    /// </summary>
    private static readonly Dictionary<Guid, Guid> patternIdByFace = new();
    private static readonly Dictionary<Guid, PatternTailWaveformSource> patternTailFaces = new();
    /// <summary>
    /// The checksum each face was last brought up to date with; a differing new checksum marks the
    /// face stale.
    /// </summary>
    private static readonly Dictionary<Guid, long> patternBodyChecksums = new();
    /// <summary>
    /// The same for tails, keyed by tail key, which never includes an automation fingerprint.
    /// </summary>
    private static readonly Dictionary<Guid, long> patternTailChecksums = new();
    private static readonly Dictionary<Guid, Guid> patternIdByTail = new();
    /// <summary>
    /// The largest busy time, in ms, of any finished body render per channel, used to rank
    /// unstarted jobs so the costliest channels go first.
    /// </summary>
    private static readonly Dictionary<Guid, double> channelRenderCost = new();
    /// <summary>
    /// Channels with at least one claimed body; an unstarted job of such a channel without a
    /// recorded cost ranks below one from a channel never started.
    /// </summary>
    private static readonly HashSet<Guid> channelRenderStarted = new();
    private static readonly Dictionary<Guid, LazyRender<PatternRenderWorker>> patternBodyRenderQueue = new();
    private static readonly Dictionary<Guid, (long BodyChecksum, long TailChecksum, LazyRender<PatternTailRenderWorker> Job)> patternTailRenderQueue = new();
    /// <summary>
    /// Finished body renders by checksum, bounded by PatternBodyRenderBudgetBytes through
    /// RememberBodyRender.
    /// </summary>
    private static readonly Dictionary<long, (float[] Peaks, PcmBuffer Body)> patternBodyRenderByChecksum = new();
    /// <summary>
    /// Recency order of that cache, most recent first; its last element is evicted first.
    /// </summary>
    private static readonly List<long> patternBodyRenderOrder = new();
    /// <summary>
    /// Finished tail renders by checksum, with no size bound.
    /// </summary>
    private static readonly Dictionary<long, (short[] Left, short[] Right)> patternTailRenderByChecksum = new();
    /// <summary>
    /// The face currently rendering each body checksum; other faces with the same checksum wait
    /// instead of rendering it again.
    /// </summary>
    private static readonly Dictionary<long, Guid> patternBodyChecksumOwner = new();
    private static readonly Dictionary<long, Guid> patternTailChecksumOwner = new();
    /// <summary>
    /// Faces waiting on another face's render of a checksum; they receive its result on publish, or
    /// lose their recorded checksum if it is abandoned.
    /// </summary>
    private static readonly Dictionary<long, List<Guid>> patternBodyChecksumWaiters = new();
    private static readonly Dictionary<long, List<Guid>> patternTailChecksumWaiters = new();
    /// <summary>
    /// Replaced wholesale by SetRenderPriority; workers read the reference once per claim.
    /// </summary>
    private static volatile HashSet<Guid> renderPriority = new();
    private static readonly EditRenderDebounce<(Guid, Guid, Guid), DeferredFace> faceDebounce = new(400, 10000);
    /// <summary>
    /// A reused buffer that PumpDeferredPatternFaces and FlushDeferredPatternFaces fill and
    /// RunDueFaces empties.
    /// </summary>
    private static readonly List<DeferredFace> dueFaces = new();
    private static readonly List<(Guid ChannelId, Guid PatternId)> neededPatternPcm = new();
    private static readonly Dictionary<Guid, object> bodyJobsClaimed = new();
    private static readonly Dictionary<Guid, object> tailJobsClaimed = new();
    /// <summary>
    /// On unless the environment variable read here holds "off" in any letter case.
    /// </summary>
    private static readonly bool TailsRideAlong = !string.Equals(
        Environment.GetEnvironmentVariable("SELBEVEX_FACE_TAILS_RIDE"), "off", StringComparison.OrdinalIgnoreCase);

    private static long patternBodyRenderBytes;
    /// <summary>
    /// 32 MiB, 33,554,432 bytes.
    /// </summary>
    private const long PatternBodyRenderBudgetBytes = 32L * 1024 * 1024;
    /// <summary>
    /// Never reset, so the workers started for the first render serve every later song.
    /// </summary>
    private static bool patternPumpRunning;
    private static bool facePumpSawPlaying;
    public const string FaceWorkersEnvVar = "SELBEVEX_FACE_WORKERS";
    public const string FaceWorkersPlayingEnvVar = "SELBEVEX_FACE_WORKERS_PLAYING";
    private const int FaceWorkersPlayingDefault = 4;
    /// <summary>
    /// Start of the current burst of renders, set when a render is queued after all earlier ones
    /// finished.
    /// </summary>
    private static long renderBurstStart;
    private static double renderBurstBusyMs;

    public static bool AnyPatternRendering()
    {
        // Counts only queued bodies, not tails.
        lock (patternCacheGate) return patternBodyRenderQueue.Count > 0;
    }

    internal static bool AnyPatternRendering(List<LoopClip> clips)
    {
        lock (patternCacheGate)
        {
            if (patternBodyRenderQueue.Count == 0)
                return false;
            foreach (var clip in clips)
                if (clip.PatternId is Guid patternId && patternBodyRenderQueue.ContainsKey(patternId))
                    return true;
            return false;
        }
    }

    public static float? PatternRenderProgress(Guid patternId)
    {
        lock (patternCacheGate)
        {
            // Null when the face has no queued body; 0 while its worker has not been created.
            if (!patternBodyRenderQueue.TryGetValue(patternId, out var job))
                return null;
            var worker = job.Started;
            return worker == null ? 0f : worker.Progress;
        }
    }

    /// <summary>
    /// Four bytes per peak plus the PCM buffer's size: 1000 peaks and a 100,000-byte body count
    /// 104,000.
    /// </summary>
    private static long BodyRenderBytes(float[]? peaks, PcmBuffer? body) =>
        (peaks?.Length ?? 0) * 4L + (body?.Bytes ?? 0L);

    /// <summary>Keeps a finished body render by checksum, most recent first,
    /// evicting the oldest beyond the byte budget.</summary>
    private static void RememberBodyRender(long checksum, float[] peaks, PcmBuffer body)
    {
        // Replacing a checksum first subtracts its old size and drops its old position, keeping
        // the running total exact.
        if (patternBodyRenderByChecksum.TryGetValue(checksum, out var previous))
        {
            patternBodyRenderBytes -= BodyRenderBytes(previous.Peaks, previous.Body);
            patternBodyRenderOrder.Remove(checksum);
        }
        patternBodyRenderByChecksum[checksum] = (peaks, body);
        patternBodyRenderOrder.Insert(0, checksum);
        patternBodyRenderBytes += BodyRenderBytes(peaks, body);
        // Evicts from the oldest end until under budget, but never the newest entry, so a single
        // 40 MiB render stays cached on its own.
        while (patternBodyRenderBytes > PatternBodyRenderBudgetBytes && patternBodyRenderOrder.Count > 1)
        {
            long oldest = patternBodyRenderOrder[^1];
            patternBodyRenderOrder.RemoveAt(patternBodyRenderOrder.Count - 1);
            if (patternBodyRenderByChecksum.TryGetValue(oldest, out var evicted))
            {
                patternBodyRenderBytes -= BodyRenderBytes(evicted.Peaks, evicted.Body);
                patternBodyRenderByChecksum.Remove(oldest);
            }
        }
    }

    private static void TouchBodyRender(long checksum)
    {
        // Already most recent: nothing to move.
        if (patternBodyRenderOrder.Count > 0 && patternBodyRenderOrder[0] == checksum)
            return;
        // A checksum not in the list is ignored rather than added.
        if (patternBodyRenderOrder.Remove(checksum))
            patternBodyRenderOrder.Insert(0, checksum);
    }

    public static (long BodyBytes, int BodyCount, long TailBytes, int TailCount, int Queued) CacheMemoryReport()
    {
        // Read under the cache lock the face workers publish and evict under.
        lock (patternCacheGate)
        {
            long bodyBytes = 0;
            foreach (var render in patternBodyRenderByChecksum.Values)
            {
                bodyBytes += (render.Peaks?.Length ?? 0) * 4L;
                bodyBytes += render.Body?.Bytes ?? 0L;
            }
            long tailBytes = 0;
            foreach (var tail in patternTailRenderByChecksum.Values)
                tailBytes += ((long)(tail.Left?.Length ?? 0) + (tail.Right?.Length ?? 0)) * 2L;
            return (bodyBytes, patternBodyRenderByChecksum.Count, tailBytes, patternTailRenderByChecksum.Count,
                patternBodyRenderQueue.Count + patternTailRenderQueue.Count);
        }
    }

    public static void SetRenderPriority(HashSet<Guid>? patternIds)
    {
        // A null set clears the priority.
        renderPriority = patternIds ?? new HashSet<Guid>();
    }

    public static int PatternRendersQueued { get; private set; }
    public static int PatternRendersDone { get; private set; }
    /// <summary>
    /// True at 0 and 0, and true again once every queued render is done or dropped.
    /// </summary>
    public static bool PatternRendersFinished => PatternRendersDone >= PatternRendersQueued;

    /// <summary>A distinct face id for a pattern rendered under automation:
    /// the fingerprint is folded into the id's last eight bytes.</summary>
    private static Guid PatternFaceId(Guid patternId, long automationFingerprint)
    {
        // Without automation the face id is the pattern id.
        if (automationFingerprint == 0)
            return patternId;
        Span<byte> bytes = stackalloc byte[16];
        patternId.TryWriteBytes(bytes);
        // Byte 8+i is XORed with byte i of the fingerprint, least significant first, so a
        // fingerprint of 1 flips only the lowest bit of byte 8.
        for (int i = 0; i < 8; i++)
            bytes[8 + i] ^= (byte)(automationFingerprint >> i * 8);
        return new Guid(bytes);
    }

    public static int DeferredPatternFaceCount => faceDebounce.PendingCount;

    public static Guid SchedulePatternFace(Pattern pattern, Channel channel, LoopClip? clip = null)
    {
        // Records the edit time first, so the invalidation can be deferred while edits keep
        // coming.
        faceDebounce.MarkEdit(Environment.TickCount64);
        return InvalidatePatternFace(pattern, channel, clip);
    }

    public static void BeginPatternEditGesture(object owner) =>
        faceDebounce.BeginGesture(owner, Environment.TickCount64);

    public static void EndPatternEditGesture(object owner) =>
        faceDebounce.EndGesture(owner);

    /// <summary>Runs deferred face renders that are due — all of them the
    /// moment playback starts.</summary>
    public static void PumpDeferredPatternFaces(bool playing)
    {
        // True only on the call where playing turns on; every deferred face is taken at once then.
        bool playbackStarted = playing && !facePumpSawPlaying;
        facePumpSawPlaying = playing;
        dueFaces.Clear();
        if (playbackStarted)
            faceDebounce.TakeAll(dueFaces);
        else
            faceDebounce.TryTakeDue(Environment.TickCount64, dueFaces);
        RunDueFaces();
    }

    public static void FlushDeferredPatternFaces()
    {
        if (faceDebounce.PendingCount == 0)
            return;
        dueFaces.Clear();
        faceDebounce.TakeAll(dueFaces);
        RunDueFaces();
    }

    private static void RunDueFaces()
    {
        if (dueFaces.Count == 0)
            return;
        foreach (var due in dueFaces)
        {
            // Deferred faces whose pattern or channel has left the song are skipped.
            if (Song != null && Song.Patterns.Contains(due.Pattern) && Song.Channels.Contains(due.Channel))
                InvalidatePatternFace(due.Pattern, due.Channel, due.Clip, false, false);
        }
        dueFaces.Clear();
    }

    private static void ForgetStaleTail(Guid tailKey, long knownTail)
    {
        // A dropped queued job counts as done, keeping PatternRendersFinished reachable.
        if (patternTailRenderQueue.Remove(tailKey))
            PatternRendersDone++;
        // Its checksum is abandoned only if this tail key was the one rendering it.
        if (patternTailChecksumOwner.TryGetValue(knownTail, out var owner) && owner == tailKey)
            AbandonTailChecksum(knownTail);
        patternTailChecksums.Remove(tailKey);
        Renderer?.RemovePatternTailPcm(tailKey);
    }

    public static Guid InvalidatePatternFace(Pattern pattern, Channel channel, LoopClip? clip = null)
    {
        return InvalidatePatternFace(pattern, channel, clip, true, false);
    }

    public static Guid EnsureExplorerPatternFace(Pattern pattern, Channel channel)
    {
        // Non-module channels get no face render; the pattern id is returned unchanged.
        if (!channel.IsModuleChannel())
            return pattern.Id;
        return InvalidatePatternFace(pattern, channel, null, true, true);
    }

    /// <summary>Brings one pattern face up to date: reuses a cached or
    /// persisted render when the checksum matches, waits on a render of the
    /// same content elsewhere, or queues a new render. Returns the face id.</summary>
    private static Guid InvalidatePatternFace(Pattern pattern, Channel channel, LoopClip? clip, bool allowDefer, bool wantPcm = false)
    {
        if (pattern == null || channel == null || Renderer == null)
            return pattern?.Id ?? Guid.Empty;
        lock (patternCacheGate)
        {
            var generator = PatternCacheChecksum.GeneratorDevice(channel);
            // The body checksum covers the pattern, its generator device, the wave bank, the
            // time-stretch flag and the pitch engine's version.
            long bodyChecksum = PatternCacheChecksum.ComputeBodyChecksum(
                pattern, generator, Song?.WaveBank, Song?.TimeStretch ?? false,
                StretchAlgorithms.Resolve(Song?.PitchEngine, null).Version);
            // Kept before the automation mix, since tails are keyed and checked by the plain
            // checksum.
            long plainBodyChecksum = bodyChecksum;
            int startBar = 0;
            Guid faceId = pattern.Id;
            if (clip != null)
            {
                // Automation is read from the clip's start: bar 8 at 4 beats per bar starts at
                // beat 32.
                double startBeat = (double)clip.Bar * Renderer.BeatsPerBar;
                long fingerprint = GeneratorAutomationFingerprint.Compute(
                    channel, generator, startBeat, (int)Math.Ceiling(pattern.LengthBars));
                // With relevant automation the face renders from the clip's bar, and its checksum
                // and id carry the fingerprint, so differently automated placements get separate
                // faces.
                if (fingerprint != 0)
                {
                    startBar = clip.Bar;
                    var hash = DeterministicHash.Create();
                    hash.Add(bodyChecksum);
                    hash.Add(fingerprint);
                    bodyChecksum = hash.ToHash();
                    faceId = PatternFaceId(pattern.Id, fingerprint);
                }
            }
            // A placement on a channel other than the pattern's home gets a channel-specific face
            // id.
            bool isHome = PatternFaces.IsHome(Song?.Channels, pattern.Id, channel);
            if (!isHome)
                faceId = PatternFaces.ChannelFaceId(faceId, channel.Id);
            patternIdByFace[faceId] = pattern.Id;
            long tailChecksum = PatternCacheChecksum.ComputeTailChecksum(plainBodyChecksum);
            bool hadBody = patternBodyChecksums.TryGetValue(faceId, out var knownBody);
            // Tail keys ignore automation: the pattern id at home, otherwise a channel face id
            // built from the plain pattern id.
            Guid tailKey = isHome ? pattern.Id : PatternFaces.ChannelFaceId(pattern.Id, channel.Id);
            patternIdByTail[tailKey] = pattern.Id;
            bool hadTail = patternTailChecksums.TryGetValue(tailKey, out var knownTail);
            bool bodyStale = !hadBody || knownBody != bodyChecksum;
            PcmBuffer existingBody = default!;
            // When PCM is wanted, a current home face whose PCM the renderer lacks (its peaks may
            // come from the persisted cache) is rendered again if nobody owns the checksum, or
            // waits on the face that does.
            if (!bodyStale && wantPcm && faceId == pattern.Id
                && !Renderer.TryGetPatternBody(pattern.Id, bodyChecksum, ref existingBody))
            {
                if (!patternBodyChecksumOwner.TryGetValue(bodyChecksum, out var pcmOwner))
                    bodyStale = true;
                else if (pcmOwner != faceId)
                    AddWaiter(patternBodyChecksumWaiters, bodyChecksum, faceId);
            }
            bool tailStale = !hadTail || knownTail != tailChecksum;
            // A stale tail's queued job and renderer PCM are dropped now, whether or not the new
            // render is deferred.
            if (tailStale && hadTail)
                ForgetStaleTail(tailKey, knownTail);
            // Only faces rendered before can be deferred during an edit burst; a first-time face
            // is rendered at once.
            if ((bodyStale || tailStale) && hadBody && allowDefer
                && faceDebounce.IsHolding(Environment.TickCount64))
            {
                faceDebounce.Defer(
                    (pattern.Id, channel.Id, clip?.Id ?? Guid.Empty),
                    new DeferredFace(pattern, channel, clip));
                return faceId;
            }
            if (bodyStale)
            {
                // This face owned the old checksum's render: abandoning it clears its waiters'
                // recorded checksums, so they come back stale next time.
                if (hadBody && patternBodyChecksumOwner.TryGetValue(knownBody, out var previousOwner)
                    && previousOwner == faceId)
                    AbandonBodyChecksum(knownBody);
                // A sampler pattern waits for its bank PCM. The face is registered empty and no
                // checksum is recorded, so the next call tries again.
                if (!PatternAudioReady(pattern, channel))
                {
                    EnsureBodyFaceRegistered(faceId);
                    return faceId;
                }
                patternBodyChecksums[faceId] = bodyChecksum;
                // A cached render of the same content is applied at once and moved to the front of
                // the recency order.
                if (patternBodyRenderByChecksum.TryGetValue(bodyChecksum, out var cachedBody))
                {
                    TouchBodyRender(bodyChecksum);
                    ApplyCachedBodyRender(faceId, bodyChecksum, cachedBody.Peaks, cachedBody.Body);
                }
                else if (!TryHydrateBodyFromPersistedCache(pattern, faceId, bodyChecksum)
                    || (wantPcm && faceId == pattern.Id)
                    || NaiveSongRenderer.ClipEligibleForBodySubstrate(
                        channel, clip ?? PlacementOf(channel, pattern), pattern, Song?.TimeStretch ?? false))
                {
                    if (patternBodyChecksumOwner.TryGetValue(bodyChecksum, out var bodyOwner))
                    {
                        if (bodyOwner != faceId)
                        {
                            EnsureBodyFaceRegistered(faceId);
                            AddWaiter(patternBodyChecksumWaiters, bodyChecksum, faceId);
                        }
                    }
                    else
                    {
                        // The first face to need this checksum owns it and queues the render;
                        // later faces become waiters.
                        patternBodyChecksumOwner[bodyChecksum] = faceId;
                        QueuePatternBodyRender(pattern, channel, faceId, startBar);
                    }
                }
            }
            if (tailStale)
            {
                if (hadTail && patternTailChecksumOwner.TryGetValue(knownTail, out var previousTailOwner)
                    && previousTailOwner == tailKey)
                    AbandonTailChecksum(knownTail);
                patternTailChecksums[tailKey] = tailChecksum;
                if (patternTailRenderByChecksum.TryGetValue(tailChecksum, out var cachedTail))
                {
                    ApplyCachedTailRender(tailKey, plainBodyChecksum, tailChecksum, cachedTail.Left, cachedTail.Right);
                }
                else if (!isHome || !TryHydrateTailFromPersistedCache(pattern, tailChecksum))
                {
                    if (patternTailChecksumOwner.TryGetValue(tailChecksum, out var tailOwner))
                    {
                        if (tailOwner != tailKey)
                            AddWaiter(patternTailChecksumWaiters, tailChecksum, tailKey);
                    }
                    else
                    {
                        patternTailChecksumOwner[tailChecksum] = tailKey;
                        // Tails are always queued from bar 0.
                        QueuePatternTailRender(pattern, channel, tailKey, plainBodyChecksum, tailChecksum, 0);
                    }
                }
            }
            return faceId;
        }
    }

    private static void AddWaiter(Dictionary<long, List<Guid>> waitersByChecksum, long checksum, Guid waiterId)
    {
        if (!waitersByChecksum.TryGetValue(checksum, out var waiters))
        {
            waiters = new List<Guid>();
            waitersByChecksum[checksum] = waiters;
        }
        // A face is added to a waiter list at most once.
        if (!waiters.Contains(waiterId))
            waiters.Add(waiterId);
    }

    private static void DropFailedBodyJob(Guid faceId, LazyRender<PatternRenderWorker> job)
    {
        lock (patternCacheGate)
        {
            // Removed only if the queued job is still this one, since a newer job for the face may
            // have replaced it.
            if (patternBodyRenderQueue.TryGetValue(faceId, out var queued) && ReferenceEquals(queued, job))
            {
                patternBodyRenderQueue.Remove(faceId);
                PatternRendersDone++;
            }
            // Forgetting the checksum makes the next invalidation treat the face as stale and
            // queue it again.
            if (patternBodyChecksums.TryGetValue(faceId, out var checksum))
            {
                patternBodyChecksums.Remove(faceId);
                if (patternBodyChecksumOwner.TryGetValue(checksum, out var owner) && owner == faceId)
                    AbandonBodyChecksum(checksum);
            }
        }
    }

    private static void DropFailedTailJob(Guid patternId, LazyRender<PatternTailRenderWorker> job, long tailChecksum)
    {
        lock (patternCacheGate)
        {
            if (patternTailRenderQueue.TryGetValue(patternId, out var queued) && ReferenceEquals(queued.Job, job))
            {
                patternTailRenderQueue.Remove(patternId);
                PatternRendersDone++;
            }
            patternTailChecksums.Remove(patternId);
            if (patternTailChecksumOwner.TryGetValue(tailChecksum, out var owner) && owner == patternId)
                AbandonTailChecksum(tailChecksum);
        }
    }

    private static void AbandonBodyChecksum(long checksum)
    {
        // Ownership ends and every waiter loses its recorded checksum, so each waiter re-renders
        // or waits anew on its next invalidation.
        patternBodyChecksumOwner.Remove(checksum);
        if (patternBodyChecksumWaiters.TryGetValue(checksum, out var waiters))
        {
            patternBodyChecksumWaiters.Remove(checksum);
            foreach (var waiter in waiters)
                patternBodyChecksums.Remove(waiter);
        }
    }

    private static void AbandonTailChecksum(long checksum)
    {
        patternTailChecksumOwner.Remove(checksum);
        if (patternTailChecksumWaiters.TryGetValue(checksum, out var waiters))
        {
            patternTailChecksumWaiters.Remove(checksum);
            foreach (var waiter in waiters)
                patternTailChecksums.Remove(waiter);
        }
    }

    private static void ApplyCachedBodyRender(Guid faceId, long bodyChecksum, float[] peaks, PcmBuffer body)
    {
        var id = new WaveformSourceId(faceId, 0);
        // The face is created and registered on first use, then its peaks are set.
        if (!patternBodyFaces.TryGetValue(faceId, out var face))
        {
            face = new PatternWaveformSource(id);
            patternBodyFaces[faceId] = face;
            PeaksCache.Register(face);
        }
        PeaksCache.SetPeaks(face.Id, peaks);
        PublishBodyToPatternStores(faceId, bodyChecksum, peaks, body);
    }

    /// <summary>Only a pattern's home face feeds the renderer and the
    /// persisted render cache.</summary>
    private static void PublishBodyToPatternStores(Guid faceId, long bodyChecksum, float[] peaks, PcmBuffer body)
    {
        // A face not in the map is treated as its own home.
        var patternId = patternIdByFace.TryGetValue(faceId, out var owner) ? owner : faceId;
        if (patternId != faceId)
            return;
        // Only the home face reaches this: the renderer gets the PCM and the song's persisted
        // cache gets the peaks.
        Renderer?.SetPatternBody(patternId, bodyChecksum, body);
        UpsertBodyCacheEntry(patternId, bodyChecksum, peaks);
    }

    private static void ApplyCachedTailRender(Guid patternId, long bodyChecksum, long tailChecksum, short[] left, short[] right)
    {
        Renderer?.SetPatternTailPcm(patternId, left, right);
        PublishTailPeaks(patternId, left, right);
        UpsertTailCacheEntry(patternId, bodyChecksum, tailChecksum, left, right);
    }

    private static LoopClip? PlacementOf(Channel channel, Pattern pattern)
    {
        // The first clip on the channel that places the pattern, or null.
        foreach (var clip in channel.Clips)
            if (clip.PatternId == pattern.Id)
                return clip;
        return null;
    }

    private static bool TryHydrateBodyFromPersistedCache(Pattern pattern, Guid faceId, long bodyChecksum)
    {
        // Only home faces hydrate; placement and channel faces always need a live render.
        if (faceId != pattern.Id)
            return false;
        var entry = Song?.PatternRenderCache.Find(
            e => e.PatternId == pattern.Id && e.BodyChecksum == bodyChecksum);
        // Empty peaks mean the entry holds only a tail, written by UpsertTailCacheEntry.
        if (entry == null || entry.BodyPeaksMinMax.Length == 0)
            return false;
        var id = new WaveformSourceId(pattern.Id, 0);
        if (!patternBodyFaces.TryGetValue(pattern.Id, out var face))
        {
            face = new PatternWaveformSource(id);
            patternBodyFaces[pattern.Id] = face;
            PeaksCache.Register(face);
        }
        PeaksCache.SetPeaks(id, entry.BodyPeaksMinMax);
        return true;
    }

    private static bool TryHydrateTailFromPersistedCache(Pattern pattern, long tailChecksum)
    {
        var entry = Song?.PatternRenderCache.Find(
            e => e.PatternId == pattern.Id && e.TailChecksum == tailChecksum);
        if (entry == null)
            return false;
        // Callers reach this only with a renderer present.
        Renderer!.SetPatternTailPcm(pattern.Id, entry.TailPcmLeft, entry.TailPcmRight);
        PublishTailPeaks(pattern.Id, entry.TailPcmLeft, entry.TailPcmRight);
        return true;
    }

    /// <summary>A sample-editor pattern renders only once every bank entry
    /// its notes play has PCM.</summary>
    private static bool PatternAudioReady(Pattern pattern, Channel channel)
    {
        // Only sampler-edited patterns wait on bank PCM; every other channel counts as ready.
        if (Song == null || Renderer == null
            || ChainMath.ChannelPatternEditor(channel) != PatternEditorKind.Sampler)
            return true;
        var entries = Song.WaveBank.Entries;
        foreach (var note in pattern.Notes)
        {
            // A note's pitch is the wave bank index: pitch 3 plays entry 3. Notes outside the bank
            // are ignored.
            int index = (int)note.Pitch;
            if (index >= 0 && index < entries.Count)
            {
                if (!Renderer.TryGetBankEntryPcm(entries[index].Id, out var left, out _, out _)
                    || left.Length == 0)
                    return false;
            }
        }
        return true;
    }

    private static void EnsureBodyFaceRegistered(Guid faceId)
    {
        // Registering an empty face lets lanes draw a placeholder before peaks arrive.
        if (!patternBodyFaces.TryGetValue(faceId, out var face))
        {
            face = new PatternWaveformSource(new WaveformSourceId(faceId, 0));
            patternBodyFaces[faceId] = face;
            PeaksCache.Register(face);
        }
    }

    private static void QueuePatternBodyRender(Pattern pattern, Channel channel, Guid faceId, int startBar = 0)
    {
        EnsureBodyFaceRegistered(faceId);
        // The queued count rises only for a face with no queued job; replacing a queued job does
        // not count twice.
        if (!patternBodyRenderQueue.ContainsKey(faceId))
            NoteRenderQueued();
        var renderer = Renderer!;
        // Renderer settings are captured now, so a worker created later renders with the values
        // current at queue time.
        int bodyBarFrames = renderer.BarFrames;
        var bodyDefinitions = Song?.ModuleDefinitions;
        int bodyBeatsPerBar = renderer.BeatsPerBar;
        var bodyServices = new GraphServices
        {
            WaveBank = renderer.GraphServices.WaveBank,
            SoundFonts = renderer.GraphServices.SoundFonts,
            PitchEngineName = renderer.GraphServices.PitchEngineName,
            BypassPitchShift = true,
            TimeStretch = renderer.GraphServices.TimeStretch,
        };
        // Replaces any queued job for the face. The worker is built on first claim, and the
        // replaced job's result fails the reference check in PublishBodyRender.
        patternBodyRenderQueue[faceId] = new LazyRender<PatternRenderWorker>(() =>
            new PatternRenderWorker(pattern, channel, 44100, bodyBarFrames, bodyDefinitions, bodyServices,
                null, true, startBar,
                PeaksCache.ColumnsFor((long)Math.Max(1d, pattern.LengthBars) * bodyBarFrames),
                bodyBeatsPerBar))
        {
            ChannelId = channel.Id,
        };
        // Starts the workers on first use; later calls return at once.
        EnsurePatternPumpRunning();
        // Must run with patternCacheGate held (Monitor.PulseAll requires it). All callers
        // queue from inside that lock.
        WakePatternPump();
    }

    private static void QueuePatternTailRender(Pattern pattern, Channel channel, Guid tailKey, long bodyChecksum, long tailChecksum, int startBar = 0)
    {
        var renderer = Renderer!;
        int tailBarFrames = renderer.BarFrames;
        int tailBeatsPerBar = renderer.BeatsPerBar;
        var tailDefinitions = Song?.ModuleDefinitions;
        var tailServices = new GraphServices
        {
            WaveBank = renderer.GraphServices.WaveBank,
            SoundFonts = renderer.GraphServices.SoundFonts,
            PitchEngineName = renderer.GraphServices.PitchEngineName,
            BypassPitchShift = true,
            TimeStretch = renderer.GraphServices.TimeStretch,
        };
        var job = new LazyRender<PatternTailRenderWorker>(() =>
            new PatternTailRenderWorker(pattern, channel, 44100, tailBarFrames, tailDefinitions, tailServices,
                startBar, tailBeatsPerBar));
        if (!patternTailRenderQueue.ContainsKey(tailKey))
            NoteRenderQueued();
        // Replaces any queued tail for the key; the old job's result then fails the reference
        // check in PublishTailRender.
        patternTailRenderQueue[tailKey] = (bodyChecksum, tailChecksum, job);
        EnsurePatternPumpRunning();
        WakePatternPump();
    }

    /// <summary>Renders the faces the renderer asked for during playback.</summary>
    public static void PumpNeededPatternPcm()
    {
        var renderer = Renderer;
        // Nothing was requested, or no song is active.
        if (renderer == null || Song == null || renderer.NeededPatternPcmCount == 0)
            return;
        neededPatternPcm.Clear();
        // Drained into the reused list, then each request is matched to its channel and pattern by
        // id.
        renderer.DrainNeededPatternPcm(neededPatternPcm);
        foreach (var (channelId, patternId) in neededPatternPcm)
        {
            var channel = Song.Channels.Find(c => c.Id == channelId);
            var pattern = Song.Patterns.Find(p => p.Id == patternId);
            // A request for a channel or pattern the song no longer holds is dropped.
            if (channel != null && pattern != null)
                InvalidatePatternFace(pattern, channel, PlacementOf(channel, pattern));
        }
    }

    /// <summary>Brings every placed pattern face of every module channel up
    /// to date and forgets the faces no clip uses any more.</summary>
    public static void EnsureAllPatternFaces()
    {
        if (Song == null)
            return;
        var seen = new HashSet<(Guid, Guid)>();
        var live = new HashSet<Guid>();
        foreach (var channel in Song.Channels)
        {
            if (!channel.IsModuleChannel())
                continue;
            var generator = PatternCacheChecksum.GeneratorDevice(channel);
            // Automated channels need a face per clip, because the face depends on the placement's
            // bar.
            bool automated = GeneratorAutomationFingerprint.HasRelevantLanes(channel, generator);
            foreach (var clip in channel.Clips)
            {
                if (clip.PatternId is not Guid patternId)
                    continue;
                // Without automation one face per channel and pattern pair is enough; repeated
                // placements are skipped.
                if (automated || seen.Add((channel.Id, patternId)))
                {
                    var pattern = Song.Patterns.Find(p => p.Id == patternId);
                    if (pattern != null)
                        live.Add(InvalidatePatternFace(pattern, channel, clip));
                }
            }
        }
        // Faces left out of live are non-home faces no clip uses any more.
        DropUnreferencedFaces(live);
    }

    private static void DropUnreferencedFaces(HashSet<Guid> live)
    {
        lock (patternCacheGate)
        {
            List<Guid>? stale = null;
            foreach (var (faceId, patternId) in patternIdByFace)
            {
                // Home faces are never dropped here, only placement and channel faces.
                if (faceId != patternId && !live.Contains(faceId))
                    (stale ??= new List<Guid>()).Add(faceId);
            }
            if (stale == null)
                return;
            foreach (var faceId in stale)
            {
                patternIdByFace.Remove(faceId);
                patternBodyFaces.Remove(faceId);
                // A dropped queued render counts as done, as in ForgetStaleTail.
                if (patternBodyRenderQueue.Remove(faceId))
                    PatternRendersDone++;
                if (patternBodyChecksums.TryGetValue(faceId, out var checksum))
                {
                    patternBodyChecksums.Remove(faceId);
                    if (patternBodyChecksumOwner.TryGetValue(checksum, out var owner) && owner == faceId)
                        AbandonBodyChecksum(checksum);
                }
                // Forgetting the id also removes its peaks from the shared cache.
                PeaksCache.Forget(new WaveformSourceId(faceId, 0));
            }
        }
    }

    private static void PublishTailPeaks(Guid patternId, short[] left, short[] right)
    {
        var id = PatternTailWaveformSource.TailId(patternId);
        // The tail face is registered once per key, then its peaks are replaced on each publish.
        if (!patternTailFaces.TryGetValue(patternId, out var face))
        {
            face = new PatternTailWaveformSource(id);
            patternTailFaces[patternId] = face;
            PeaksCache.Register(face);
        }
        var mono = new float[left.Length];
        for (int i = 0; i < mono.Length; i++)
            mono[i] = (left[i] + right[i]) * (1f / 65536f);
        PeaksCache.SetPeaks(id, WaveformPeaksCache.ComputePeaks(mono, PeaksCache.ColumnsFor(mono.Length)));
    }

    private static void UpsertBodyCacheEntry(Guid patternId, long bodyChecksum, float[] peaks)
    {
        if (Song == null)
            return;
        // At most one persisted entry per pattern id; it is created on first publish.
        var entry = Song.PatternRenderCache.Find(e => e.PatternId == patternId);
        if (entry == null)
        {
            entry = new PatternRenderCacheEntry { PatternId = patternId };
            Song.PatternRenderCache.Add(entry);
        }
        entry.BodyChecksum = bodyChecksum;
        entry.BodyPeaksMinMax = peaks;
    }

    private static void UpsertTailCacheEntry(Guid patternId, long bodyChecksum, long tailChecksum, short[] left, short[] right)
    {
        // A tail key that maps to another pattern (a channel face) is not persisted; only home
        // tails are.
        if (Song == null || patternIdByTail.TryGetValue(patternId, out var owner) && owner != patternId)
            return;
        var entry = Song.PatternRenderCache.Find(e => e.PatternId == patternId);
        if (entry == null)
        {
            entry = new PatternRenderCacheEntry { PatternId = patternId };
            Song.PatternRenderCache.Add(entry);
        }
        entry.TailChecksum = tailChecksum;
        entry.TailSampleRate = 44100;
        entry.TailPcmLeft = left;
        entry.TailPcmRight = right;
        // A tail-only entry takes the body checksum the tail was rendered from.
        if (entry.BodyPeaksMinMax.Length == 0)
            entry.BodyChecksum = bodyChecksum;
    }

    /// <summary>How many face workers render patterns: one in the browser,
    /// otherwise the environment override or all but two cores.</summary>
    public static int FaceWorkerCount()
    {
        // One worker in the browser; otherwise a positive environment override capped at 64, or
        // the core count minus two within 1..32: 8 cores give 6, 2 cores give 1.
        if (OperatingSystem.IsBrowser())
            return 1;
        if (int.TryParse(Environment.GetEnvironmentVariable(FaceWorkersEnvVar), out var count) && count > 0)
            return Math.Min(count, 64);
        return Math.Clamp(Environment.ProcessorCount - 2, 1, 32);
    }

    public static int FaceWorkersWhilePlaying()
    {
        // The override is not capped here; the default is at most 4 and never more than
        // FaceWorkerCount.
        if (int.TryParse(Environment.GetEnvironmentVariable(FaceWorkersPlayingEnvVar), out var count) && count > 0)
            return count;
        return Math.Min(FaceWorkersPlayingDefault, FaceWorkerCount());
    }

    private static void EnsurePatternPumpRunning()
    {
        // Started once per process; a single worker runs as an async pump, several run as
        // dedicated threads.
        if (patternPumpRunning)
            return;
        patternPumpRunning = true;
        int workers = FaceWorkerCount();
        if (workers <= 1)
        {
            StartPump(PumpPatternRendersAsync);
            return;
        }
        for (int i = 0; i < workers; i++)
        {
            int index = i;
            // Background threads at below-normal priority, so they neither keep the process alive
            // nor compete with playback.
            new Thread(() => PumpPatternRendersThread(index))
            {
                IsBackground = true,
                Name = "pattern-face-" + i,
                Priority = ThreadPriority.BelowNormal,
            }.Start();
        }
        Console.WriteLine($"[pattern-render] {workers} face workers");
    }

    /// <summary>One face worker. Workers beyond the playing allowance sit
    /// out while the song plays.</summary>
    private static void PumpPatternRendersThread(int index)
    {
        // Set once, since this thread does nothing but render faces.
        AudioProbe.OfflineThread = true;
        var slot = new PumpSlot();
        while (true)
        {
            // Workers beyond the playing allowance wait while the song plays: with 6 workers and
            // an allowance of 4, workers 4 and 5 wait.
            if (index >= FaceWorkersWhilePlaying() && (Renderer?.Playing ?? false))
            {
                // Monitor.Wait releases the lock while waiting and wakes on WakePatternPump or
                // after 100 ms.
                lock (patternCacheGate)
                    Monitor.Wait(patternCacheGate, 100);
                continue;
            }
            bool worked;
            try
            {
                // Each pass spends about 50 ms before the worker looks for more urgent work.
                worked = PumpPatternRendersOnce(slot, 50);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[pattern-render] worker error: " + ex);
                worked = false;
            }
            if (!worked)
            {
                lock (patternCacheGate)
                    Monitor.Wait(patternCacheGate, 100);
            }
        }
    }

    private static void NoteRenderQueued()
    {
        // A render queued after everything finished starts a new timing burst.
        if (PatternRendersFinished)
        {
            renderBurstStart = System.Diagnostics.Stopwatch.GetTimestamp();
            renderBurstBusyMs = 0;
        }
        PatternRendersQueued++;
    }

    private static void NoteRenderDone(double busyMs)
    {
        PatternRendersDone++;
        renderBurstBusyMs += busyMs;
        // The summary is logged once per burst, when the last queued render is done.
        if (PatternRendersFinished)
        {
            double elapsedMs = (System.Diagnostics.Stopwatch.GetTimestamp() - renderBurstStart) * 1000d
                / System.Diagnostics.Stopwatch.Frequency;
            Console.WriteLine($"[pattern-render] {PatternRendersDone} renders in {elapsedMs / 1000d:F1} s " +
                $"({renderBurstBusyMs / 1000d:F1} s of rendering across {FaceWorkerCount()} workers)");
        }
    }

    /// <summary>
    /// Callers must hold patternCacheGate, since Monitor.PulseAll throws without it.
    /// </summary>
    private static void WakePatternPump() => Monitor.PulseAll(patternCacheGate);

    private static async Task PumpPatternRendersAsync()
    {
        var slot = new PumpSlot();
        while (true)
        {
            // The flag is set only for each pass and cleared after it, since the async pump runs
            // on shared pool threads.
            AudioProbe.OfflineThread = true;
            bool worked;
            try
            {
                worked = PumpPatternRendersOnce(slot, 8);
            }
            finally
            {
                AudioProbe.OfflineThread = false;
            }
            if (worked)
                await YieldBetweenBatches(1);
            else
                await Task.Delay(100);
        }
    }

    /// <summary>Claims the most urgent body render (and the tail that rides
    /// along with it) or else a tail, and advances it for one time slice.
    /// Returns false when there was nothing to do.</summary>
    private static bool PumpPatternRendersOnce(PumpSlot slot, double sliceMs)
    {
        // PumpPatternRendersOnce claims work under the lock, renders with the lock released, and
        // publishes under it again.
        double ticksPerMs = System.Diagnostics.Stopwatch.Frequency / 1000d;
        Guid bodyId = default;
        LazyRender<PatternRenderWorker>? bodyJob = null;
        Guid tailId = default;
        (long BodyChecksum, long TailChecksum, LazyRender<PatternTailRenderWorker> Job) tailEntry = default;
        bool haveTail = false;
        lock (patternCacheGate)
        {
            // One read of the volatile set, so a swap during the scan cannot mix two priority
            // sets.
            var priority = renderPriority;
            double best = double.MinValue;
            foreach (var (key, job) in patternBodyRenderQueue)
            {
                if (bodyJobsClaimed.ContainsKey(key))
                    continue;
                // Ranking: priority faces 4e18, this worker's last body 3e18, any already started
                // 2e18. An unstarted job scores its channel's cost in ms, else 1.5e18 for a
                // channel never started or 1e18. Costs 120 and 40 run in that order, after a fresh
                // channel.
                double score;
                if (priority.Contains(key))
                    score = 4e18;
                else if (key == slot.LastBody)
                    score = 3e18;
                else if (job.Started != null)
                    score = 2e18;
                else
                    score = channelRenderCost.TryGetValue(job.ChannelId, out var cost) ? cost
                        : channelRenderStarted.Contains(job.ChannelId) ? 1e18 : 1.5e18;
                if (score > best)
                {
                    best = score;
                    bodyId = key;
                    bodyJob = job;
                }
                // A priority face ends the scan at once.
                if (score >= 4e18)
                    break;
            }
            if (bodyJob != null)
            {
                // The claim keeps other workers off this job until the finally block releases it.
                bodyJobsClaimed[bodyId] = bodyJob;
                channelRenderStarted.Add(bodyJob.ChannelId);
                // A home body brings along its own unstarted, unclaimed tail, so both render in
                // this slice.
                if (TailsRideAlong
                    && patternIdByFace.TryGetValue(bodyId, out var owner) && owner == bodyId
                    && patternTailRenderQueue.TryGetValue(bodyId, out var riding)
                    && !tailJobsClaimed.ContainsKey(bodyId)
                    && riding.Job.Started == null)
                {
                    tailId = bodyId;
                    tailEntry = riding;
                    haveTail = true;
                    tailJobsClaimed[tailId] = riding.Job;
                }
            }
            else
            {
                foreach (var (key, entry) in patternTailRenderQueue)
                {
                    if (tailJobsClaimed.ContainsKey(key))
                        continue;
                    // A tail whose body is still unclaimed and unstarted is left to ride along
                    // with that body.
                    if (TailsRideAlong && patternBodyRenderQueue.ContainsKey(key)
                        && !bodyJobsClaimed.ContainsKey(key) && entry.Job.Started == null)
                        continue;
                    // This worker's last tail is preferred; otherwise the first unclaimed tail is
                    // taken.
                    bool sticky = key == slot.LastTail;
                    if (!haveTail || sticky)
                    {
                        tailId = key;
                        tailEntry = entry;
                        haveTail = true;
                    }
                    if (sticky)
                        break;
                }
                if (haveTail)
                    tailJobsClaimed[tailId] = tailEntry.Job;
            }
        }
        if (bodyJob == null && !haveTail)
            return false;
        // Remembered so this worker's next pass prefers the same job.
        slot.LastBody = bodyJob == null ? default : bodyId;
        slot.LastTail = haveTail ? tailId : default;
        long sliceStart = System.Diagnostics.Stopwatch.GetTimestamp();
        // One deadline covers body and tail together.
        bool SliceSpent() =>
            (System.Diagnostics.Stopwatch.GetTimestamp() - sliceStart) / ticksPerMs >= sliceMs;
        try
        {
            PatternRenderWorker? bodyWorker = null;
            bool bodyPublished = false;
            if (bodyJob != null)
            {
                try
                {
                    long renderStart = System.Diagnostics.Stopwatch.GetTimestamp();
                    bodyWorker = bodyJob.Worker;
                    // Advances at least once per pass, even when the slice is already spent.
                    do
                        bodyWorker.Advance(2048);
                    while (!bodyWorker.Done && !SliceSpent());
                    bodyJob.BusyMs += (System.Diagnostics.Stopwatch.GetTimestamp() - renderStart) / ticksPerMs;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[pattern-render] body face " + bodyId + " failed: " + ex);
                    bodyWorker = null;
                    DropFailedBodyJob(bodyId, bodyJob);
                }
                // Published only when finished; false means the job was replaced or removed
                // meanwhile.
                if (bodyWorker != null && bodyWorker.Done)
                    bodyPublished = PublishBodyRender(bodyId, bodyJob, bodyWorker);
            }
            if (haveTail)
            {
                bool ridesBody = bodyJob != null && tailId == bodyId;
                if (ridesBody && bodyPublished)
                {
                    // The finished body continues as the tail's worker when it can; Adopt keeps a
                    // worker the tail already has.
                    var continued = bodyWorker!.ContinueAsTail();
                    if (continued != null)
                        tailEntry.Job.Adopt(continued);
                }
                // A riding tail runs only after its body published; otherwise it waits for a later
                // pass.
                if (!ridesBody || bodyPublished)
                {
                    PatternTailRenderWorker? tailWorker;
                    try
                    {
                        long renderStart = System.Diagnostics.Stopwatch.GetTimestamp();
                        tailWorker = tailEntry.Job.Worker;
                        do
                            tailWorker.Advance(2048);
                        while (!tailWorker.Done && !SliceSpent());
                        tailEntry.Job.BusyMs += (System.Diagnostics.Stopwatch.GetTimestamp() - renderStart) / ticksPerMs;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[pattern-render] tail " + tailId + " failed: " + ex);
                        tailWorker = null;
                        DropFailedTailJob(tailId, tailEntry.Job, tailEntry.TailChecksum);
                    }
                    if (tailWorker != null && tailWorker.Done)
                        PublishTailRender(tailId, tailEntry, tailWorker);
                }
            }
        }
        finally
        {
            // Claims are released only if they still hold this pass's jobs.
            lock (patternCacheGate)
            {
                if (bodyJob != null && bodyJobsClaimed.TryGetValue(bodyId, out var bodyClaim)
                    && ReferenceEquals(bodyClaim, bodyJob))
                    bodyJobsClaimed.Remove(bodyId);
                if (haveTail && tailJobsClaimed.TryGetValue(tailId, out var tailClaim)
                    && ReferenceEquals(tailClaim, tailEntry.Job))
                    tailJobsClaimed.Remove(tailId);
            }
        }
        return true;
    }

    private static bool PublishBodyRender(Guid faceId, LazyRender<PatternRenderWorker> bodyJob, PatternRenderWorker worker)
    {
        // The compact buffer is built before taking the lock.
        var body = PcmBuffer.Create(worker.Left, worker.Right, PcmStore.Compact);
        lock (patternCacheGate)
        {
            // A result for a job that is no longer queued is discarded.
            if (!patternBodyRenderQueue.TryGetValue(faceId, out var queued) || !ReferenceEquals(queued, bodyJob))
                return false;
            patternBodyRenderQueue.Remove(faceId);
            NoteRenderDone(bodyJob.BusyMs);
            // A channel's cost only grows: the largest busy time any of its body renders has
            // taken.
            channelRenderCost[bodyJob.ChannelId] = Math.Max(bodyJob.BusyMs,
                channelRenderCost.TryGetValue(bodyJob.ChannelId, out var cost) ? cost : 0d);
            var peaks = worker.Peaks;
            if (patternBodyFaces.TryGetValue(faceId, out var face))
                PeaksCache.SetPeaks(face.Id, peaks);
            // A face with no recorded checksum publishes under 0.
            long checksum = patternBodyChecksums.TryGetValue(faceId, out var known) ? known : 0L;
            PublishBodyToPatternStores(faceId, checksum, peaks, body);
            RememberBodyRender(checksum, peaks, body);
            // Ownership ends and every waiter receives this render.
            patternBodyChecksumOwner.Remove(checksum);
            if (patternBodyChecksumWaiters.TryGetValue(checksum, out var waiters))
            {
                patternBodyChecksumWaiters.Remove(checksum);
                foreach (var waiter in waiters)
                    ApplyCachedBodyRender(waiter, checksum, peaks, body);
            }
            return true;
        }
    }

    private static void PublishTailRender(
        Guid patternId,
        (long BodyChecksum, long TailChecksum, LazyRender<PatternTailRenderWorker> Job) tailEntry,
        PatternTailRenderWorker worker)
    {
        lock (patternCacheGate)
        {
            long bodyChecksum = tailEntry.BodyChecksum;
            long tailChecksum = tailEntry.TailChecksum;
            // A result for a replaced or removed job is discarded.
            if (!patternTailRenderQueue.TryGetValue(patternId, out var queued) || !ReferenceEquals(queued.Job, tailEntry.Job))
                return;
            patternTailRenderQueue.Remove(patternId);
            NoteRenderDone(tailEntry.Job.BusyMs);
            var left = worker.TailLeft;
            var right = worker.TailRight;
            Renderer?.SetPatternTailPcm(patternId, left, right);
            PublishTailPeaks(patternId, left, right);
            UpsertTailCacheEntry(patternId, bodyChecksum, tailChecksum, left, right);
            // Tails are cached without eviction, for any later face with the same checksum.
            patternTailRenderByChecksum[tailChecksum] = (left, right);
            patternTailChecksumOwner.Remove(tailChecksum);
            if (patternTailChecksumWaiters.TryGetValue(tailChecksum, out var waiters))
            {
                patternTailChecksumWaiters.Remove(tailChecksum);
                foreach (var waiter in waiters)
                    ApplyCachedTailRender(waiter, bodyChecksum, tailChecksum, left, right);
            }
        }
    }

    /// <summary>A song with its renderer built but not yet made current.</summary>
    public sealed class PreparedSong
    {
        /// <summary>
        /// Built only by Prepare; Commit installs its renderer.
        /// </summary>
        internal PreparedSong(Song song, NaiveSongRenderer renderer)
        {
            Song = song;
            Renderer = renderer;
        }

        public Song Song { get; }
        internal NaiveSongRenderer Renderer { get; }
    }

    /// <summary>A queued render whose worker is created on first use.</summary>
    private sealed class LazyRender<TWorker> where TWorker : class
    {
        /// <summary>
        /// Creates the worker; it runs on the first access to Worker.
        /// </summary>
        private readonly Func<TWorker> create;
        private TWorker? worker;
        /// <summary>
        /// Busy time summed over every slice, fed to NoteRenderDone and to channelRenderCost.
        /// </summary>
        internal double BusyMs;
        internal Guid ChannelId;

        internal LazyRender(Func<TWorker> create)
        {
            this.create = create;
        }

        /// <summary>
        /// Reports the worker without creating it: null until the job first runs or adopts a
        /// worker.
        /// </summary>
        internal TWorker? Started => worker;

        /// <summary>
        /// The first access builds the worker and keeps it for later slices.
        /// </summary>
        internal TWorker Worker => worker ??= create();

        internal void Adopt(TWorker adopted)
        {
            // An adopted worker never replaces one the job already has.
            if (worker == null)
                worker = adopted;
        }
    }

    /// <summary>
    /// Key-less payload for faceDebounce: RunDueFaces re-checks that pattern and channel still
    /// belong to the song.
    /// </summary>
    private readonly record struct DeferredFace(Pattern Pattern, Channel Channel, LoopClip? Clip);

    /// <summary>
    /// Per-worker memory of the last body and tail it ran, used to keep a worker on the same job
    /// across passes.
    /// </summary>
    private sealed class PumpSlot
    {
        public Guid LastBody;
        public Guid LastTail;
    }

    public enum LoadState
    {
        NotStarted = 0,
        Loading = 1,
        Ready = 2,
        Failed = 3,
    }
}
