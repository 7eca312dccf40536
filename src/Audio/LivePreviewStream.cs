using System;

namespace RalriTor.Audio;

/// <summary>A streamed live audition: PCM chunks go to the backend that installed the Desktop* hooks as they
///  are made, and the pending count gives the producer its back-pressure.</summary>
public static class LivePreviewStream
{
    /// <summary>Opens the stream at a sample rate; false when the backend cannot.</summary>
    public static Func<int, bool>? DesktopStart { get; set; }

    /// <summary>Queues one chunk of interleaved 16-bit stereo PCM.</summary>
    public static Action<byte[]>? DesktopSubmit { get; set; }

    /// <summary>Chunks queued and not yet played.</summary>
    public static Func<int>? DesktopPendingChunks { get; set; }

    /// <summary>Halts the stream.</summary>
    public static Action? DesktopStop { get; set; }

    /// <summary>Starts streaming at <paramref name="sampleRate"/>; false with no backend or when it fails.</summary>
    public static bool Start(int sampleRate) => DesktopStart?.Invoke(sampleRate) ?? false;

    /// <summary>Queues a chunk of interleaved 16-bit stereo PCM.</summary>
    public static void Submit(byte[] pcm) => DesktopSubmit?.Invoke(pcm);

    /// <summary>Chunks still waiting to be heard.</summary>
    public static int PendingChunks => DesktopPendingChunks?.Invoke() ?? 0;

    /// <summary>Stops the stream.</summary>
    public static void Stop() => DesktopStop?.Invoke();
}
