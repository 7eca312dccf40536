using System;
using System.IO;
using System.Runtime.InteropServices;
using Selbevex.Core.Midi;

namespace RalriTor.Audio;

/// <summary>
///  Microphone capture through OpenAL's ALC capture API, loaded at run time.
///  <para>
///    A system without the library, or one whose library refuses every capture format tried, gets no
///    capture object from <see cref="TryOpen"/>, with the reason in its error.
///  </para>
/// </summary>
internal sealed class OpenAlCapture {
  /// <summary>
  /// ALC token values the capture calls are given.
  /// </summary>
  const int AlcCaptureDeviceSpecifier = 0x0310;
  const int AlcCaptureSamples         = 0x0312;
  const int AlFormatMono16            = 0x1101;
  const int AlFormatStereo16          = 0x1103;

  readonly nint device;

  readonly GetErrorFn getError;

  readonly DeviceFn captureStop;
  readonly CloseDeviceFn closeDevice;
  readonly GetIntegervFn getIntegerv;
  readonly CaptureSamplesFn captureSamples;

  /// <summary>Scratch buffer for stereo frames, downmixed into the caller's mono buffer.</summary>
  byte[] stereo = Array.Empty<byte>();

  OpenAlCapture(nint device, int sampleRate, int channels, string name, GetErrorFn getError,
                DeviceFn captureStop, CloseDeviceFn closeDevice, GetIntegervFn getIntegerv,
                CaptureSamplesFn captureSamples) {
    this.device     = device;
    this.SampleRate = sampleRate;
    this.Channels   = channels;
    this.Name       = name;
    this.getError   = getError;
    this.captureStop   = captureStop;
    this.closeDevice   = closeDevice;
    this.getIntegerv   = getIntegerv;
    this.captureSamples = captureSamples;
  }

  /// <summary>The rate the device actually captures at.</summary>
  internal int SampleRate { get; }

  internal int Channels { get; }

  internal string Name { get; }

  /// <summary>Opens the preferred device at the preferred rate, falling back through the candidates. The
  ///  returned object is already capturing.</summary>
  internal static OpenAlCapture TryOpen(int preferredRate, TimeSpan buffer, out string error) {
    var library = LoadOpenAl();
    if (library == nint.Zero) { error = "OpenAL library not found"; return null; }

    OpenDeviceFn openDevice;
    GetErrorFn   getError;
    DeviceFn     captureStart, captureStop;
    CloseDeviceFn closeDevice;
    GetIntegervFn getIntegerv;
    CaptureSamplesFn captureSamples;
    GetStringFn  getString;
    try {
      openDevice    = Export<OpenDeviceFn>(library, "alcCaptureOpenDevice");
      getError      = Export<GetErrorFn>(library, "alcGetError");
      captureStart  = Export<DeviceFn>(library, "alcCaptureStart");
      captureStop   = Export<DeviceFn>(library, "alcCaptureStop");
      closeDevice   = Export<CloseDeviceFn>(library, "alcCaptureCloseDevice");
      getIntegerv   = Export<GetIntegervFn>(library, "alcGetIntegerv");
      captureSamples = Export<CaptureSamplesFn>(library, "alcCaptureSamples");
      getString     = Export<GetStringFn>(library, "alcGetString");
    }
    catch (EntryPointNotFoundException e) {
      error = e.Message;
      return null;
    }

    foreach (var (rate, channels) in CaptureFormats.Candidates(preferredRate)) {
      // The device takes its ring's size in sample frames; at 48000 Hz and 0.1 s this is 4800
      // frames, and never under 256.
      var bufferFrames = Math.Max(256, (int)(rate * buffer.TotalSeconds));
      var format      = channels == 2 ? AlFormatStereo16 : AlFormatMono16;
      // A null device name opens the default capture device; checked makes a negative rate throw
      // rather than wrap.
      var device      = openDevice(nint.Zero, checked((uint)rate), format, bufferFrames);
      // alcGetError both reads and clears the pending error.
      if (device == nint.Zero) { getError(nint.Zero); continue; } // clear the error so the next attempt is clean

      captureStart(device);
      var code = getError(device);
      // A device that opens but will not start is closed before the next candidate is tried.
      if (code != 0) { closeDevice(device); continue; }

      var name = Marshal.PtrToStringUTF8(getString(device, AlcCaptureDeviceSpecifier)) ?? "default";
      error = "";
      return new OpenAlCapture(device, rate, channels, name, getError, captureStop, closeDevice,
                               getIntegerv, captureSamples);
    }

    error = "no capture format the device accepts";
    return null;
  }

  /// <summary>Copies every frame currently captured into <c>mono</c> (mono16 PCM, two bytes a frame),
  ///  downmixing if the device is not mono. Returns bytes written.</summary>
  internal int Read(byte[] mono) {
    getIntegerv(device, AlcCaptureSamples, 1, out var available);
    // Capped by what the caller's buffer can hold; frames left over stay in the device for the
    // next read.
    var frames = Math.Min(available, mono.Length / 2);
    if (frames <= 0) return 0;

    if (Channels == 1) {
      captureSamples(device, mono, frames);
      return frames * 2;
    }

    // A stereo frame is four bytes; 512 frames need 2048 bytes.
    if (stereo.Length < frames * 4) stereo = new byte[frames * 4];
    captureSamples(device, stereo, frames);
    return CaptureFormats.DownmixStereo16(stereo, frames, mono, 0);
  }

  /// <summary>Stops capture and releases the device.</summary>
  internal void Stop() {
    captureStop(device);
    closeDevice(device);
    // Clears any error left by stopping so a later open starts with no stale error.
    getError(nint.Zero);
  }

  static T Export<T>(nint library, string name) where T : Delegate {
    var address = NativeLibrary.GetExport(library, name);
    return Marshal.GetDelegateForFunctionPointer<T>(address);
  }

  /// <summary>
  ///  Loads an OpenAL library shipped beside the assembly (in <c>x64</c> or the base directory) before the
  ///  system one.
  /// </summary>
  static nint LoadOpenAl() {
    var name = OperatingSystem.IsWindows() ? "soft_oal.dll"
             : OperatingSystem.IsMacOS()   ? "libopenal.1.dylib"
             : "libopenal.so.1";

    var here = AppContext.BaseDirectory;
    // The bundled copies take precedence over whatever the system provides.
    foreach (var candidate in new[] { Path.Combine(here, "x64", name), Path.Combine(here, name) })
      if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out var bundled)) return bundled;

    return NativeLibrary.TryLoad(name, out var system) ? system : nint.Zero;
  }

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  delegate void CaptureSamplesFn(nint device, [Out] byte[] buffer, int frames);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  [return: MarshalAs(UnmanagedType.U1)]
  delegate bool CloseDeviceFn(nint device);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  delegate void DeviceFn(nint device);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  delegate int GetErrorFn(nint device);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  delegate void GetIntegervFn(nint device, int param, int size, out int value);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  delegate nint GetStringFn(nint device, int param);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  delegate nint OpenDeviceFn(nint deviceName, uint frequency, int format, int bufferFrames);
}
