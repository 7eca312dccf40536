using System;
using System.Diagnostics;
using Microsoft.Xna.Framework.Audio;

namespace RalriTor.Audio;

/// <summary>Wires <see cref="LoopPreview"/>'s playback to a DynamicSoundEffectInstance on desktop.
///  <para>The loop's PCM is converted once and submitted over and over; the BufferNeeded handler keeps three
///  submissions pending while the loop runs. When playback starts part-way into the lap, the rest of the lap
///  goes out first as a lead-in, and the loop is reported audible once that lead-in has drained.</para></summary>
internal static class LoopPreviewDesktop {
  /// <summary>
  /// Shared by loop previews and one-shot previews; only one of them plays at a time, each stops
  /// the other before submitting.
  /// </summary>
  static DynamicSoundEffectInstance sound;
  static int soundSampleRate;

  /// <summary>The PCM being looped, re-submitted whole each time the queue runs low.</summary>
  static byte[] loopLap;
  static bool looping;

  /// <summary>Set while the lead-in (from the start frame to the end of the lap) has not yet drained; it has
  ///  drained once <c>leadInCompletedAt</c> submissions have left the queue.</summary>
  static bool leadIn;
  static int leadInCompletedAt;

  /// <summary>Buffers handed to this sound since the loop was last started; together with PendingBufferCount
  ///  it tells how many have finished playing.</summary>
  static int submitted;

  /// <summary>Hooks up the handlers; called from a module initializer so referencing the class is all it takes.</summary>
  [System.Runtime.CompilerServices.ModuleInitializer]
  internal static void Install() {
    LoopPreview.DesktopPlay = Play;
    LoopPreview.DesktopStop = Stop;
    LoopPreview.DesktopPlayLooped = PlayLooped;
  }

  /// <summary>Stereo PCM at the given rate, created once and reused while that rate stands, recreated when it
  ///  changes.</summary>
  static void EnsureSound(int sampleRate) {
    // A DynamicSoundEffectInstance's rate is fixed at construction, so a new rate needs a new
    // instance; the handler is detached first so the disposed instance cannot refill.
    if (sound == null || soundSampleRate != sampleRate) {
      if (sound != null) {
        sound.BufferNeeded -= OnBufferNeeded;
        sound.Dispose();
      }

      sound = new DynamicSoundEffectInstance(sampleRate, AudioChannels.Stereo);
      sound.BufferNeeded += OnBufferNeeded;
      soundSampleRate      = sampleRate;
    }
  }

  /// <summary>Interleaves left/right frames from a stream into 16-bit PCM.</summary>
  static byte[] ToPcm(short[] left, short[] right, int fromFrame, int frames) {
    // Four bytes a frame, two channels of 16-bit little-endian; 1000 frames give 4000 bytes.
    var pcm = new byte[frames * 2 * 2];
    for (var i = 0; i < frames; i++) {
      var l = left [ fromFrame + i ];
      var r = right[ fromFrame + i ];
      var o = i * 4;
      // Low byte first: a sample of 0x1234 is written as 0x34 then 0x12.
      pcm[ o ]     = (byte)(l & 0xFF);
      pcm[ o + 1 ] = (byte)((l >> 8) & 0xFF);
      pcm[ o + 2 ] = (byte)(r & 0xFF);
      pcm[ o + 3 ] = (byte)((r >> 8) & 0xFF);
    }

    return pcm;
  }

  /// <summary>The whole buffer is one lap of the loop; <c>startFrame</c> is where, within that lap, playback
  ///  starts.</summary>
  static void PlayLooped(short[] left, short[] right, int sampleRate, int startFrame) {
    // Frames beyond the shorter channel are dropped so both channels index in range.
    var frames = Math.Min(left.Length, right.Length);
    if (frames < 1) return;

    EnsureSound(sampleRate);
    looping = false; // the BufferNeeded handler must not refill while the sound is being replaced
    sound.Stop();

    loopLap = ToPcm(left, right, 0, frames);
    submitted = 0;
    // Clamped so the lead-in always holds at least one frame; a start at or past the end begins at
    // the last frame.
    startFrame = Math.Clamp(startFrame, 0, frames - 1);
    leadIn = startFrame > 0;
    if (leadIn) {
      // The rest of the lap from the start frame, played once before the full laps follow.
      sound.SubmitBuffer(loopLap, startFrame * 2 * 2, (frames - startFrame) * 2 * 2);
      submitted++;
      // The lead-in is submission number 1, so it has drained once one submission has left the
      // queue.
      leadInCompletedAt = submitted;
    }

    // Two laps stand by when playback starts; BufferNeeded then keeps three pending.
    sound.SubmitBuffer(loopLap);
    sound.SubmitBuffer(loopLap);
    submitted += 2;
    looping    = true;
    sound.Play();
    // Without a lead-in the first full lap plays at once, so the loop is audible now.
    if (!leadIn) LoopPreview.NotifyLoopAudible((double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
  }

  static void OnBufferNeeded(object sender, EventArgs e) {
    var snd = sound; // read once: Shutdown may clear the field meanwhile
    if (!looping || snd == null || loopLap == null) return;

    var pending = snd.PendingBufferCount;
    // Finished submissions are those handed over minus those still pending; with 3 submitted and 2
    // pending, 1 has played.
    if (leadIn && submitted - pending >= leadInCompletedAt) {
      // The lead-in has drained: the loop proper is audible from here.
      leadIn = false;
      LoopPreview.NotifyLoopAudible((double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
    }

    // Topping up to three keeps a lap in reserve so a late callback does not leave a gap.
    while (pending < 3) {
      snd.SubmitBuffer(loopLap);
      submitted++;
      pending++;
    }
  }

  static void Play(short[] left, short[] right, int fromFrame, int frameCount, int sampleRate) {
    // A negative fromFrame is rejected by the next check before any index is used.
    var length = Math.Min(left.Length, right.Length) - fromFrame;
    var frames = Math.Min(frameCount, length);
    if (fromFrame < 0 || frames < 1) return;

    EnsureSound(sampleRate);

    looping = false; // the BufferNeeded handler must not refill with the loop it would revive
    // Cleared so a BufferNeeded raised after this one-shot drains finds no lap and stays silent.
    loopLap = null;
    sound.Stop();
    sound.SubmitBuffer(ToPcm(left, right, fromFrame, frames));
    sound.Play();
  }

  static void Stop() { looping = false; loopLap = null; sound?.Stop(); }

  /// <summary>Releases the preview sound.</summary>
  internal static void Shutdown() {
    var snd = sound;
    // The field is cleared before disposal so a handler running on another thread sees null and
    // returns.
    sound   = null;
    looping = false;
    loopLap = null;
    if (snd != null) {
      snd.BufferNeeded -= OnBufferNeeded;
      snd.Stop();
      snd.Dispose();
    }
  }
}
