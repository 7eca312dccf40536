using System;
using Microsoft.Xna.Framework.Audio;

namespace RalriTor.Audio;

/// <summary>Wires <see cref="LivePreviewStream"/>'s stream lifecycle to one persistent XNA
///  <see cref="DynamicSoundEffectInstance"/>, kept open across starts and recreated only when the sample rate
///  changes; chunks are submitted as they arrive and the pending count is reported back.</summary>
internal static class LivePreviewStreamDesktop {
  static DynamicSoundEffectInstance sound;
  static int soundSampleRate;

  [System.Runtime.CompilerServices.ModuleInitializer]
  internal static void Install() {
    LivePreviewStream.DesktopStart         = Start;
    LivePreviewStream.DesktopSubmit        = Submit;
    LivePreviewStream.DesktopPendingChunks = static () => sound?.PendingBufferCount ?? 0;
    LivePreviewStream.DesktopStop          = Stop;
  }

  /// <summary>Opens the sound (or reopens it at a new rate) and starts it; false when that fails.</summary>
  static bool Start(int sampleRate) {
    try {
      if (sound == null || soundSampleRate != sampleRate) {
        // The rate is fixed per instance, so a rate change disposes the old one before opening
        // anew.
        sound?.Dispose();
        sound           = new DynamicSoundEffectInstance(sampleRate, AudioChannels.Stereo);
        soundSampleRate = sampleRate;
      }

      sound.Play();
      return true;
    }
    catch (Exception) { return false; }
  }

  /// <summary>
  /// Chunks sent before Start, or after Shutdown, are dropped.
  /// </summary>
  static void Submit(byte[] pcm) => sound?.SubmitBuffer(pcm);

  static void Stop() => sound?.Stop();

  /// <summary>Releases the sound.</summary>
  internal static void Shutdown() {
    var snd = sound;
    sound   = null;
    if (snd != null) {
      snd.Stop();
      snd.Dispose();
    }
  }
}
