using System.Diagnostics;
using Microsoft.Xna.Framework.Audio;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Audio;

/// <summary>Maps a run of the output stream to the song frames it carries.</summary>
public readonly struct PlayheadSpan
{
    /// <summary>First stream frame of the run.</summary>
    public long StreamFrame { get; init; }

    /// <summary>Frames in the run.</summary>
    public int Frames { get; init; }

    /// <summary>Song frame at <see cref="StreamFrame"/>.</summary>
    public long SongFrame { get; init; }

    /// <summary>Frames in a bar of the song.</summary>
    public double BarFrames { get; init; }
}

/// <summary>
/// Plays the current song through MonoGame: a DynamicSoundEffectInstance fed by the song's renderer in chunks,
/// three kept queued from BufferNeeded (raised by the game loop's FrameworkDispatcher). Each chunk's stream and song
/// frames are kept as a <see cref="PlayheadSpan"/>, so the position heard at a given moment can be told.
/// </summary>
public static class SongAudioBridge
{
    const int ChunkFrames = 2048;
    const int Queued = 3;
    const int SpanHistory = 64;

    static readonly object gate = new();
    static readonly List<PlayheadSpan> spans = new();
    static NaiveSongRenderer? renderer;
    static DynamicSoundEffectInstance? sound;
    static int soundRate;
    static byte[] chunk = new byte[ChunkFrames * 4];
    static long streamFrames;
    static double startSeconds;
    static long loopFrom, endFrame;
    static bool loop, draining;
    static double stoppedBars;

    /// <summary>The rate the song plays at.</summary>
    public static int EngineRate => renderer?.SampleRate ?? 44100;

    /// <summary>True from <see cref="RequestPlay"/> until <see cref="RequestStop"/> or the song has played out.</summary>
    public static bool IsPlaying { get; private set; }

    /// <summary>The song position heard now, in bars; where playback stopped (or was asked to start) when not playing.</summary>
    public static double PositionBars
    {
        get
        {
            if (!IsPlaying) return stoppedBars;
            var into = new PlayheadSpan[1];
            var heard = HeardStreamFrameAt(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
            if (heard is not { } frame || CopyHeardSpans((long)frame, 1, into) == 0) return stoppedBars;
            return (into[0].SongFrame + (frame - into[0].StreamFrame)) / into[0].BarFrames;
        }
    }

    /// <summary>Makes <paramref name="renderer"/> the song's player, stopping what played before.</summary>
    public static void AttachRenderer(NaiveSongRenderer renderer, Song song)
    {
        RequestStop();
        lock (gate)
        {
            SongAudioBridge.renderer = renderer;
            stoppedBars = 0;
        }
        Console.WriteLine($"[playback] attached \"{song.Name}\" at {renderer.SampleRate} Hz");
    }

    /// <summary>Plays the song from <paramref name="bar"/>; with <paramref name="loop"/> it goes back to that bar after
    ///  the last clip, else it stops once the last clip and its tail have played.</summary>
    public static void RequestPlay(int bar, bool loop)
    {
        lock (gate)
        {
            var r = renderer;
            if (r == null)
            {
                Console.WriteLine("[playback] no song to play");
                return;
            }
            StopSound();
            try
            {
                if (sound == null || soundRate != r.SampleRate)
                {
                    sound?.Dispose();
                    sound = new DynamicSoundEffectInstance(r.SampleRate, AudioChannels.Stereo);
                    sound.BufferNeeded += (_, _) => Refill();
                    soundRate = r.SampleRate;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[playback] no audio output: " + ex.Message);
                return;
            }
            SongAudioBridge.loop = loop;
            loopFrom = Math.Max(0, bar) * (long)r.BarFrames;
            endFrame = r.EndFrames;
            r.Start(loopFrom);
            spans.Clear();
            streamFrames = 0;
            draining = false;
            IsPlaying = true;
            stoppedBars = Math.Max(0, bar);
            for (int i = 0; i < Queued; i++) Submit(r);
            startSeconds = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            sound.Play();
            Console.WriteLine($"[playback] playing from bar {bar}");
        }
    }

    /// <summary>Stops playback at once.</summary>
    public static void RequestStop()
    {
        lock (gate)
        {
            if (!IsPlaying) return;
            stoppedBars = PositionBars;
            StopSound();
            Console.WriteLine($"[playback] stopped at bar {stoppedBars:F2}");
        }
    }

    /// <summary>The stream frame heard at a stopwatch time (in seconds); null when not playing.</summary>
    public static double? HeardStreamFrameAt(double stopwatchSeconds)
    {
        lock (gate)
            return IsPlaying ? Math.Clamp((stopwatchSeconds - startSeconds) * EngineRate, 0, streamFrames) : null;
    }

    /// <summary>Copies up to <paramref name="max"/> spans into <paramref name="into"/>, starting with the one holding
    ///  <paramref name="streamFrame"/>; returns how many were copied.</summary>
    public static int CopyHeardSpans(long streamFrame, int max, PlayheadSpan[] into)
    {
        lock (gate)
        {
            // At the end of the queued stream (where HeardStreamFrameAt clamps) the last span still holds the position.
            int first = streamFrame >= streamFrames ? spans.Count - 1 : spans.FindIndex(s => streamFrame >= s.StreamFrame && streamFrame < s.StreamFrame + s.Frames);
            if (first < 0) return 0;
            int count = Math.Min(Math.Min(max, into.Length), spans.Count - first);
            spans.CopyTo(first, into, 0, count);
            return count;
        }
    }

    static void Refill()
    {
        lock (gate)
        {
            var s = sound;
            if (!IsPlaying || s == null || renderer is not { } r) return;
            if (draining)
            {
                // The last chunk has been heard: the song has played out.
                if (s.PendingBufferCount == 0)
                {
                    stoppedBars = endFrame / (double)r.BarFrames;
                    StopSound();
                    Console.WriteLine("[playback] reached the end");
                }
                return;
            }
            while (s.PendingBufferCount < Queued && !draining) Submit(r);
        }
    }

    /// <summary>Renders and queues one chunk, noting its span; past the end it loops back or starts draining.</summary>
    static void Submit(NaiveSongRenderer r)
    {
        long tailEnd = endFrame + (long)r.SampleRate * PatternTailRenderWorker.MaxSeconds / 4;
        if (loop && endFrame > loopFrom && r.PositionFrames >= endFrame) r.Start(loopFrom);
        spans.Add(new PlayheadSpan { StreamFrame = streamFrames, Frames = ChunkFrames, SongFrame = r.PositionFrames, BarFrames = r.BarFrames });
        if (spans.Count > SpanHistory) spans.RemoveAt(0);
        r.Render(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(chunk.AsSpan()), ChunkFrames);
        sound!.SubmitBuffer(chunk);
        streamFrames += ChunkFrames;
        if (!loop && r.PositionFrames >= tailEnd) draining = true;
    }

    static void StopSound()
    {
        IsPlaying = false;
        draining = false;
        sound?.Stop();
        renderer?.Stop();
    }
}
