/*
 * Plays a sample preview either as it is or stretched, with pitch kept, to a length fitted to the
 * current song's bars so that it loops in time with the transport. Play picks the path, and the
 * fitted path runs the stretch on the thread pool, caches the result and starts the loop at a
 * phase offset taken from the heard bar position. A generation counter shared by Play, Stop and
 * the async path drops results from superseded requests. Each in-time play leaves a Report in
 * Last, and the first audible loop top after it fills in a measured phase error.
 */
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Audio;

namespace RalriTor.Data;

public static class PlayInTime
{
    /// <summary>
    /// Null until first read; after that it mirrors the stored preference, so the preference is
    /// read at most once.
    /// </summary>
    private static bool? enabled;

    private static double? multiplier;

    public static bool Enabled
    {
        get => enabled ??= UserPreferences.PlayInTime;
        set
        {
            // Comparing against the getter loads the stored value first, so setting the same value
            // writes nothing and raises no event.
            if (Enabled == value) return;
            enabled = value;
            UserPreferences.PlayInTime = value;
            // Turning the feature off stops any running loop, fitted or not.
            if (!value && LoopPreview.IsLooping) Stop();
            Changed?.Invoke();
        }
    }

    public static double Multiplier
    {
        get => multiplier ??= UserPreferences.PlayInTimeLength;
        set
        {
            // The value is normalised before the comparison, so two inputs that normalise to the
            // same value count as unchanged.
            var next = PreviewTiming.NormaliseMultiplier(value);
            if (Multiplier == next) return;
            multiplier = next;
            UserPreferences.PlayInTimeLength = next;
            Changed?.Invoke();
        }
    }

    public static event Action? Changed;

    /// <summary>
    /// Diagnostic snapshot of the last preview request; the init-only values are fixed when it is
    /// built, while the two settable ones start as NaN and are filled in later by OnLoopAudible.
    /// </summary>
    public sealed class Report
    {
        public string Key { get; init; } = "";
        public bool InTime { get; init; }
        public string Why { get; init; } = "";
        public double SourceBars { get; init; }
        public double Multiplier { get; init; }
        public int SourceFrames { get; init; }
        public int SourceRate { get; init; }
        public int TargetFrames { get; init; }
        public double Ratio { get; init; }
        public double SourceBpm { get; init; }
        public double SongBpm { get; init; }
        public bool KeepPitch { get; init; }
        public bool TransportPlaying { get; init; }
        public double ClickBars { get; init; }
        public double SubmitBars { get; init; }
        public double SourceHz { get; init; }
        public double FittedHz { get; init; }
        public double AnchorBar { get; init; }
        public int StartOffsetFrames { get; init; }
        public int BarFrames { get; init; }
        public string Algorithm { get; init; } = "";
        public double StretchMs { get; init; }
        public double HeardBarsAtLoopTop { get; set; } = double.NaN;
        public double PhaseErrorMs { get; set; } = double.NaN;
    }

    public static Report? Last { get; private set; }

    static PlayInTime()
    {
        // Subscribed once, when the class is first used, and never removed.
        LoopPreview.LoopAudible += m => OnLoopAudible(m);
    }

    public static double BankEntryBars(WaveBankEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A positive declared length wins; otherwise an entry with a loop id but no PCM in either
        // form counts as 4 bars, and anything else as 0, which Play reports as tempo unknown.
        if (entry.DeclaredBars is { } d && d > 0) return d;
        return entry.LoopId != null && entry.Pcm == null && entry.PcmWv == null ? 4.0 : 0.0;
    }

    public const string PreviewAlgorithm = "signalsmith-lite";

    private static string? currentKey;

    /// <summary>
    /// Incremented by each Play and Stop; async work captures it as a ticket and does nothing
    /// further once the ticket no longer matches.
    /// </summary>
    private static int generation;

    public static bool IsFitting(string key) => key != null && fittingKey == key;

    /// <summary>
    /// Key whose stretch is in flight; it is cleared when that stretch finishes, unless a newer
    /// request has taken over.
    /// </summary>
    private static string? fittingKey;

    public static bool IsLooping(string key)
        => LoopPreview.IsLooping && currentKey == key;

    public static void Play(string key, short[] left, short[] right,
        int from, int count, int sampleRate, Guid source, double sourceBars)
    {
       generation++;
        currentKey = key;
        fittingKey = null;

        var song = SequencerModel.Current().Song;
        var start = Math.Max(0, from);
        // Clamped to what both channels hold after start: 1000-frame channels with from 900 and
        // count 500 give 100 frames.
        var length = Math.Min(Math.Min(left.Length, right.Length) - start, count);

        // The first failing check supplies the reason; any reason plays the audio unstretched and
        // records a report that is not in time.
        string why = !Enabled ? "off"
            : song == null ? "no song"
            : sourceBars <= 0 ? "tempo unknown"
            : length <= 0 ? "no audio"
            : "";
        if (why.Length > 0)
        {
            Last = new Report { Key = key, InTime = false, Why = why,
                SourceBars = sourceBars, SourceFrames = Math.Max(0, length), SourceRate = sampleRate };
            LoopPreview.Play(left, right, from, count, sampleRate, source, key);
            return;
        }

        fittingKey = key;
        // The returned task is discarded; a failure of the stretch itself is caught inside
        // PlayFittedAsync.
        _ = PlayInTimeAsync(generation, key, song!, left, right,
            from, length, sampleRate, source, sourceBars);
}

    public static void Toggle(string key, short[] left, short[] right,
        int from, int count, int sampleRate, Guid source, double sourceBars)
    {
        // A key still being fitted counts as playing, so a second toggle stops it before it starts.
        if (IsLooping(key) || IsFitting(key)) { Stop(); return; }
        Play(key, left, right, from, count, sampleRate, source, sourceBars);
    }

    public static void Stop()
    {
        // Bumping the generation makes any fit in flight discard its result when it completes.
        generation++;
        currentKey = null;
        fittingKey = null;
        LoopPreview.Stop();
    }

    private static async Task PlayInTimeAsync(
        int ticket, string key, Song song, short[] left, short[] right,
        int from, int count, int sampleRate, Guid source, double sourceBars)
    {
        try
        {
            await PlayFittedAsync(ticket, key, song, left, right,
                from, count, sampleRate, source, sourceBars).ConfigureAwait(true);
        }
        finally
        {
            // Only the request that still owns the generation clears fittingKey, so a finished
            // stale fit cannot clear a newer request's marker.
            if (ticket == generation) fittingKey = null;
        }
    }
    
    private static async Task PlayFittedAsync(
        int ticket, string key, Song song, short[] left, short[] right,
        int from, int count, int sampleRate, Guid source, double sourceBars)
    {
        var rate = SongAudioBridge.EngineRate;
        var barFrames = SongTiming.BarFrames(song, rate);
        var multiplier = Multiplier;
        var target = PreviewTiming.TargetFrames(sourceBars, multiplier, barFrames);
        // Heard position when the request starts, kept for the report next to the one taken at
        // submit time.
        var clickBars = HeardBarsNow();

        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The cache matches on the left array's reference, range, target, pitch flag and
        // algorithm; the right array is not part of the key.
        var memo = FindFitted(left, from, count, target, true, PreviewAlgorithm);
        if (memo == null)
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the static state below
                // is touched from the caller's context and not from the thread pool.
                memo = await Task.Run(
                    () => PreviewStretch.Fit(left, right, from, count,
                        sampleRate, rate, target, true, PreviewAlgorithm)
                ).ConfigureAwait(true);
                Remember(left, from, count, target, true, PreviewAlgorithm, memo.Value.L, memo.Value.R);
            }
            catch (Exception error)
            {
                Console.WriteLine("[preview] play in time: the stretch failed, playing as it is: " + error.Message);
                // On failure the unstretched audio plays, but only if no newer Play or Stop has
                // come in meanwhile.
                if (ticket == generation)
                    LoopPreview.Play(left, right, from, count, sampleRate, source, key);
                return;
            }
        }
        // Includes the cache lookup, so a cache hit shows close to zero.
        var stretchMs = clock.Elapsed.TotalMilliseconds;

        // A newer Play or Stop arrived during the fit; the result stays cached but is not played.
        if (ticket != generation) return;
        var fitted = memo.Value;
        // An empty stretch plays nothing and leaves Last unchanged.
        if (fitted.L.Length == 0) return;

        var running = SongAudioBridge.IsPlaying;
        var submitBars = HeardBarsNow();
        // Offset into the fitted loop derived from the heard bar position at submit time, so the
        // loop starts in phase with the transport.
        var phase = PreviewTiming.PhaseOffsetFrames(submitBars, barFrames, fitted.L.Length, running);

        Last = new Report
        {
            Key = key,
            InTime = true,
            SourceBars = sourceBars,
            Multiplier = multiplier,
            SourceFrames = count,
            SourceRate = sampleRate,
            TargetFrames = target,
            Ratio = PreviewTiming.StretchRatio((int)Math.Round(count * (double)rate / sampleRate), target),
            SourceBpm = PreviewTiming.SourceBpm(count, sampleRate, sourceBars, SongTiming.QuarterNotesPerBar(song)),
            SongBpm = song.Bpm,
            KeepPitch = true,
            TransportPlaying = running,
            ClickBars = clickBars,
            SubmitBars = submitBars,
            Algorithm = PreviewAlgorithm,
            SourceHz = PreviewStretch.ZeroCrossingHz(left, sampleRate, from, count),
            FittedHz = PreviewStretch.ZeroCrossingHz(fitted.L, rate, 0, -1),
            AnchorBar = running ? PreviewTiming.PreviousBar(submitBars) : double.NaN,
            StartOffsetFrames = phase,
            BarFrames = barFrames,
            StretchMs = stretchMs,
        };

        LoopPreview.PlayLooped(fitted.L, fitted.R, rate, phase, source, key);
    }

    private static void OnLoopAudible(double stopwatchSeconds)
    {
        var last = Last;
        // Measured once per report: only for in-time reports not yet measured, with the transport
        // running and both an anchor bar and a bar length set.
        if (last == null || !last.InTime) return;
        if (!double.IsNaN(last.HeardBarsAtLoopTop)) return;
        if (!SongAudioBridge.IsPlaying) return;
        if (double.IsNaN(last.AnchorBar) || last.BarFrames <= 0) return;

        var heard = HeardBarsAt(stopwatchSeconds);
        // Loop length in bars: a 192000-frame target over 96000-frame bars is 2 bars.
        var targetBars = last.TargetFrames / (double)last.BarFrames;
        last.HeardBarsAtLoopTop = heard;
        // The error in bars is converted to milliseconds at the engine rate: 0.01 bars of 96000
        // frames at 48000 Hz is 20 ms.
        last.PhaseErrorMs = PreviewTiming.PhaseErrorBars(heard, last.AnchorBar, targetBars)
            * last.BarFrames * 1000.0 / SongAudioBridge.EngineRate;
    }

    public static double HeardBarsNow()
        => HeardBarsAt(System.Diagnostics.Stopwatch.GetTimestamp()
            / (double)System.Diagnostics.Stopwatch.Frequency);

    private static double HeardBarsAt(double stopwatchSeconds)
    {
        if (!SongAudioBridge.IsPlaying) return SongAudioBridge.PositionBars;

        var streamFrame = SongAudioBridge.HeardStreamFrameAt(stopwatchSeconds);
        if (streamFrame is { } stream && stream >= 0)
        {
            // Asks for one span around the heard stream frame, which maps stream frames to song
            // frames and from there to bars.
            if (SongAudioBridge.CopyHeardSpans((long)Math.Floor(stream), 1, SpanBuffer) > 0)
            {
                var span = SpanBuffer[0];
                // The upper bound accepts one frame past the span's end.
                if (span.BarFrames > 0
                    && stream >= span.StreamFrame
                    && stream < span.StreamFrame + span.Frames + 1)
                    return (span.SongFrame + (stream - span.StreamFrame)) / span.BarFrames;
            }
        }
        // Falls back to the plain position when no span covers the heard frame.
        return SongAudioBridge.PositionBars;
    }
    
    /// <summary>
    /// Memo of stretched results, oldest first.
    /// </summary>
    private static readonly List<(object Source, int From, int Count, int Target,
        bool KeepPitch, string Algorithm, short[] L, short[] R)> Fitted = new();

    private const int FittedCapacity = 8;

    private static (short[] L, short[] R)? FindFitted(
        object source, int from, int count, int target, bool keepPitch, string algorithm)
    {
        foreach (var memo in Fitted)
            if (memo.Source == source && memo.From == from && memo.Count == count
                && memo.Target == target && memo.KeepPitch == keepPitch
                && string.Equals(memo.Algorithm, algorithm, StringComparison.Ordinal))
                return (memo.L, memo.R);
        return null;
    }
    

    private static void Remember(object source, int from, int count, int target,
        bool keepPitch, string algorithm, short[] l, short[] r)
    {
        // At capacity the oldest entry is dropped first, so at most FittedCapacity results are
        // held; a hit does not move an entry, so eviction is first-in first-out.
        if (Fitted.Count >= FittedCapacity) Fitted.RemoveAt(0);
        Fitted.Add((source, from, count, target, keepPitch, algorithm, l, r));
    }

    /// <summary>
    /// Scratch buffer for CopyHeardSpans; only its first slot is read.
    /// </summary>
    private static readonly PlayheadSpan[] SpanBuffer = new PlayheadSpan[2];
}
