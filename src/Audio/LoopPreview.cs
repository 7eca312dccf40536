using System;

namespace RalriTor.Audio;

/// <summary>Plays loop and one-shot previews of wave PCM through the backend that installed the Desktop*
///  hooks; only one preview sounds at a time.</summary>
public static class LoopPreview
{
    static readonly object gate = new();

    /// <summary>Plays a range once: (left, right, fromFrame, frameCount, sampleRate).</summary>
    public static Action<short[], short[], int, int, int>? DesktopPlay { get; set; }

    /// <summary>Silences whatever preview is sounding.</summary>
    public static Action? DesktopStop { get; set; }

    /// <summary>Loops the whole buffer: (left, right, sampleRate, startFrame).</summary>
    public static Action<short[], short[], int, int>? DesktopPlayLooped { get; set; }

    /// <summary>Raised with the stopwatch time (in seconds) at which a started loop became audible.</summary>
    public static event Action<double>? LoopAudible;

    /// <summary>True from <see cref="PlayLooped"/> until the next <see cref="Play"/> or <see cref="Stop"/>.</summary>
    public static bool IsLooping { get; private set; }

    /// <summary>Plays <paramref name="count"/> frames from <paramref name="from"/> once, ending any loop.</summary>
    public static void Play(short[] left, short[] right, int from, int count, int sampleRate, Guid source, string key)
    {
        lock (gate)
        {
            IsLooping = false;
            var play = DesktopPlay;
            Run("play " + key + " (" + source + ")", play == null ? null : () => play(left, right, from, count, sampleRate));
        }
    }

    /// <summary>Loops the buffer as one lap, starting <paramref name="startFrame"/> into it.</summary>
    public static void PlayLooped(short[] left, short[] right, int sampleRate, int startFrame, Guid source, string key)
    {
        lock (gate)
        {
            var loop = DesktopPlayLooped;
            // Set before the call: the backend may report the loop audible at once.
            IsLooping = true;
            IsLooping = Run("loop " + key + " (" + source + ")", loop == null ? null : () => loop(left, right, sampleRate, startFrame));
        }
    }

    /// <summary>Stops the loop or one-shot that is playing.</summary>
    public static void Stop()
    {
        lock (gate)
        {
            IsLooping = false;
            DesktopStop?.Invoke();
        }
    }

    /// <summary>Called by the backend when a loop's first full lap starts sounding.</summary>
    internal static void NotifyLoopAudible(double stopwatchSeconds)
    {
        if (IsLooping) LoopAudible?.Invoke(stopwatchSeconds);
    }

    /// <summary>Runs a backend call; a missing backend or a failure (such as a rate the device refuses) is
    ///  logged, not thrown.</summary>
    static bool Run(string what, Action? call)
    {
        if (call == null)
        {
            Console.WriteLine("[preview] no audio backend: " + what + " is silent");
            return false;
        }
        try
        {
            call();
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[preview] " + what + " failed: " + ex.Message);
            return false;
        }
    }
}
