using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Selbevex.Core.Midi;

namespace RalriTor.Audio;

/// <summary>The ALSA sequencer behind MIDI input on Linux; the `snd_seq_*` calls live here because they need
///  libasound at run time and are reachable only from desktop code.
///  <para>The client opens two handles on the sequencer: an input handle read by the reader thread, and a
///  control handle used to list ports and make the subscriptions. Port start/exit announcements from the
///  system client trigger a re-list.</para></summary>
internal static class MidiInputAlsa {
  /// <summary>
  /// The versioned soname is named so the runtime library is found without the development package.
  /// </summary>
  const string Lib = "libasound.so.2";

  const int SndSeqOpenOutput = 1;
  const int SndSeqOpenInput  = 2;

  const uint PortCapWrite          = 0x02;
  const uint PortCapSubscribeWrite = 0x40;
  const uint PortTypeMidiGeneric   = 0x02;
  const uint PortTypeApplication   = 0x100000;

  const int SystemClient   = 0;
  const int SystemAnnounce = 1;

  const int EBUSY  = 16;
  const int ENOSPC = 28;

  /// <summary>
  /// Only the fixed-size part of snd_seq_event_t is copied out; the parsing in AlsaSeqEvents reads
  /// within these bytes.
  /// </summary>
  const int EventSize        = 28;
  const int MaxMidiBytes     = 6;
  const int ReadRetryMs      = 100;
  const int AnnounceSettleMs = 300;

  [DllImport(Lib)] static extern int snd_seq_open(out nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int streams, int mode);
  [DllImport(Lib)] static extern int snd_seq_close(nint handle);

  [DllImport(Lib)] static extern int snd_seq_set_client_name(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
  [DllImport(Lib)] static extern int snd_seq_client_id(nint handle);

  [DllImport(Lib)] static extern int snd_seq_create_simple_port(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
                                                                uint caps, uint type);

  [DllImport(Lib)] static extern int snd_seq_event_input(nint handle, out nint ev);

  [DllImport(Lib)] static extern nint snd_strerror(int error);

  [DllImport(Lib)] static extern int  snd_seq_client_info_malloc(out nint info);
  [DllImport(Lib)] static extern void snd_seq_client_info_free(nint info);
  [DllImport(Lib)] static extern void snd_seq_client_info_set_client(nint info, int client);
  [DllImport(Lib)] static extern int  snd_seq_client_info_get_client(nint info);
  [DllImport(Lib)] static extern nint snd_seq_client_info_get_name(nint info);
  [DllImport(Lib)] static extern int  snd_seq_query_next_client(nint handle, nint info);

  [DllImport(Lib)] static extern int  snd_seq_port_info_malloc(out nint info);
  [DllImport(Lib)] static extern void snd_seq_port_info_free(nint info);
  [DllImport(Lib)] static extern void snd_seq_port_info_set_client(nint info, int client);
  [DllImport(Lib)] static extern void snd_seq_port_info_set_port(nint info, int port);
  [DllImport(Lib)] static extern int  snd_seq_port_info_get_port(nint info);
  [DllImport(Lib)] static extern nint snd_seq_port_info_get_name(nint info);
  [DllImport(Lib)] static extern uint snd_seq_port_info_get_capability(nint info);
  [DllImport(Lib)] static extern int  snd_seq_query_next_port(nint handle, nint info);

  [DllImport(Lib)] static extern int  snd_seq_port_subscribe_malloc(out nint sub);
  [DllImport(Lib)] static extern void snd_seq_port_subscribe_free(nint sub);
  [DllImport(Lib)] static extern void snd_seq_port_subscribe_set_sender(nint sub, ref SeqAddress address);
  [DllImport(Lib)] static extern void snd_seq_port_subscribe_set_dest(nint sub, ref SeqAddress address);
  [DllImport(Lib)] static extern int  snd_seq_subscribe_port(nint handle, nint sub);
  [DllImport(Lib)] static extern int  snd_seq_unsubscribe_port(nint handle, nint sub);

  /// <summary>snd_seq_addr_t: client and port, one byte each.</summary>
  struct SeqAddress { public byte Client, Port; }

  /// <summary>
  /// Guards the handles, the started flags and idsBySource across the UI, the reader thread and the
  /// re-list timer.
  /// </summary>
  static readonly object sync = new();

  /// <summary>Source address ⇌ the public id its subscription was opened under, so a reader's events can be
  ///  delivered by the id the backend owns.</summary>
  static readonly Dictionary<(int Client, int Port), string> idsBySource = new();

  static nint input, control;
  static int inputClient = -1, controlClient = -1;
  static int inputPort = -1;
  static bool started, failed;
  static Thread reader;
  static Timer relist;

  /// <summary>Hooks the backend in; nothing is enumerated until something asks, so an absent or refusing
  ///  sequencer surfaces as an empty device list rather than an error at start-up.</summary>
  [System.Runtime.CompilerServices.ModuleInitializer]
  internal static void Install() {
    if (!OperatingSystem.IsLinux()) return;
    MidiInput.BackendName    = "ALSA sequencer";
    MidiInput.DesktopEnumerate = Enumerate;
    MidiInput.DesktopOpen      = Open;
    MidiInput.DesktopClose     = Close;
  }

  static string Error(int code) {
    try { return Marshal.PtrToStringUTF8(snd_strerror(code)) ?? $"error {code}"; }
    catch (Exception) { return $"error {code}"; }
  }

  /// <summary>Opens both handles, names the clients, creates the input port, subscribes to the announcements
  ///  and starts the reader – once, on first use. A failed announcement subscription is logged and survived:
  ///  devices plugged in later are then not picked up automatically.</summary>
  static bool EnsureStarted() {
    lock (sync) {
      // After one failure the sequencer is never retried; every later call reports unavailable.
      if (started || failed) return started;
      try {
        var code = snd_seq_open(out input, "default", SndSeqOpenInput, 0);
        if (code < 0) return Fail($"cannot open the sequencer: {Error(code)}");
        // A second client for listing and subscribing, so these calls do not compete with the
        // blocking reads on the input handle.
        code = snd_seq_open(out control, "default", SndSeqOpenOutput | SndSeqOpenInput, 0);
        if (code < 0) return Fail($"cannot open the sequencer: {Error(code)}");

        snd_seq_set_client_name(input, "ralritor");
        snd_seq_set_client_name(control, "ralritor (control)");
        inputClient = snd_seq_client_id(input);
        controlClient = snd_seq_client_id(control);

        inputPort = snd_seq_create_simple_port(input, "ralritor MIDI in",
                                               PortCapWrite | PortCapSubscribeWrite,
                                               PortTypeMidiGeneric | PortTypeApplication);
        // Each of these returns a negative error code on failure; the smallest is the one passed
        // to the error text.
        if (inputClient < 0 || controlClient < 0 || inputPort < 0)
          return Fail($"cannot create an input port: {Error(Math.Min(inputClient, Math.Min(controlClient, inputPort)))}");

        // Subscribing the system announce port to this client's input port brings port start and
        // exit events to the reader.
        var subscribeError = Subscribe(SystemClient, SystemAnnounce);
        if (subscribeError != null)
          Console.WriteLine($"[midi] ALSA: no hot-plug announcements ({subscribeError})");

        reader = new Thread(ReadLoop) { IsBackground = true, Name = "selbevex MIDI input (ALSA)",
                                        Priority = ThreadPriority.AboveNormal };
        reader.Start();
        // Created disarmed; each announcement re-arms it, so a burst collapses into one re-list.
        relist = new Timer(_ => Relist(), null, Timeout.Infinite, Timeout.Infinite);
        started = true;
        Console.WriteLine($"[midi] ALSA sequencer client {inputClient}:{inputPort}");
        return true;
      }
      catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) {
        Console.WriteLine($"[midi] ALSA: {e.GetType().Name}: {e.Message}");
        return Fail("libasound.so.2 is not installed");
      }
      catch (Exception e) { return Fail($"{e.GetType().Name}: {e.Message}"); }
    }
  }

  static bool Fail(string reason) {
    failed = true;
    Console.WriteLine($"[midi] ALSA MIDI input unavailable: {reason}");
    MidiInput.BackendName = $"ALSA sequencer (unavailable: {reason})";
    try {
      // Handles opened before the failure are closed here so they do not leak.
      if (input != nint.Zero)   snd_seq_close(input);
      if (control != nint.Zero) snd_seq_close(control);
    }
    catch (Exception) { /* the client is already lost */ }
    input = control = nint.Zero;
    return false;
  }

  /// <summary>Walks every client and port through the control handle and lists the ports that can send to
  ///  this client; names and ids are made by <see cref="AlsaSeqEvents"/>.</summary>
  static IReadOnlyList<MidiDeviceInfo> Enumerate() {
    if (!EnsureStarted()) return Array.Empty<MidiDeviceInfo>();
    var result = new List<MidiDeviceInfo>();
    lock (sync) {
      nint clientInfo = 0, portInfo = 0;
      try {
        if (snd_seq_client_info_malloc(out clientInfo) < 0 || snd_seq_port_info_malloc(out portInfo) < 0)
          return result;
        // This app's own two clients are excluded so its input port is never offered as a device.
        var ours  = new[] { inputClient, controlClient };
        // Tracks names already handed out so that AlsaSeqEvents can make duplicate names distinct.
        var taken = new Dictionary<string, int>(StringComparer.Ordinal);

        // A client of -1 makes the next query return the first client; -1 for the port does the
        // same for ports.
        snd_seq_client_info_set_client(clientInfo, -1);
        while (snd_seq_query_next_client(control, clientInfo) >= 0) {
          var client     = snd_seq_client_info_get_client(clientInfo);
          var clientName = Marshal.PtrToStringUTF8(snd_seq_client_info_get_name(clientInfo)) ?? "";
          snd_seq_port_info_set_client(portInfo, client);
          snd_seq_port_info_set_port(portInfo, -1);
          while (snd_seq_query_next_port(control, portInfo) >= 0) {
            var caps = snd_seq_port_info_get_capability(portInfo);
            if (!AlsaSeqEvents.IsInputPort(client, caps, ours)) continue;
            var port     = snd_seq_port_info_get_port(portInfo);
            var portName = Marshal.PtrToStringUTF8(snd_seq_port_info_get_name(portInfo)) ?? "";
            var name     = AlsaSeqEvents.DeviceName(clientName, portName, taken);
            result.Add(new MidiDeviceInfo(AlsaSeqEvents.DeviceId(client, port, name), name));
          }
        }
      }
      catch (Exception e) { Console.WriteLine($"[midi] ALSA: listing ports failed: {e.Message}"); }
      finally {
        if (clientInfo != nint.Zero) snd_seq_client_info_free(clientInfo);
        if (portInfo != nint.Zero)   snd_seq_port_info_free(portInfo);
      }
    }
    return result;
  }

  static string Open(MidiDeviceInfo device) {
    if (!AlsaSeqEvents.TryParseDeviceId(device.Id, out var client, out var port))
      return "not an ALSA sequencer port";
    if (!EnsureStarted()) return "the ALSA sequencer is unavailable";
    lock (sync) {
      var subscribeError = Subscribe(client, port);
      if (subscribeError != null) return subscribeError;
      // Recorded only after the subscription succeeds, so events are delivered only for open
      // devices.
      idsBySource[(client, port)] = device.Id;
      return null;
    }
  }

  static void Close(MidiDeviceInfo device) {
    // When the backend never started there is nothing subscribed to undo.
    if (!AlsaSeqEvents.TryParseDeviceId(device.Id, out var client, out var port) || !started) return;
    lock (sync) {
      idsBySource.Remove((client, port));
      Unsubscribe(client, port);
    }
  }

  /// <summary>A subscription that already exists (EBUSY) counts as success, so any failure reported here is
  ///  a real refusal.</summary>
  static string Subscribe(int client, int port) {
    try {
      if (snd_seq_port_subscribe_malloc(out var sub) < 0) return "out of memory";
      try {
        // snd_seq_addr_t holds one byte each, so client and port numbers are truncated to their
        // low byte.
        SeqAddress source = new() { Client = (byte)client, Port = (byte)port },
                   dest   = new() { Client = (byte)inputClient, Port = (byte)inputPort };
        snd_seq_port_subscribe_set_sender(sub, ref source);
        snd_seq_port_subscribe_set_dest(sub, ref dest);
        var code = snd_seq_subscribe_port(control, sub);
        // EBUSY means this sender is already connected to our port, which is the state being asked
        // for.
        return code >= 0 || code == -EBUSY ? null : Error(code);
      }
      finally { snd_seq_port_subscribe_free(sub); }
    }
    catch (Exception e) { return $"{e.GetType().Name}: {e.Message}"; }
  }

  static void Unsubscribe(int client, int port) {
    try {
      if (snd_seq_port_subscribe_malloc(out var sub) < 0) return;
      try {
        SeqAddress source = new() { Client = (byte)client, Port = (byte)port },
                   dest   = new() { Client = (byte)inputClient, Port = (byte)inputPort };
        snd_seq_port_subscribe_set_sender(sub, ref source);
        snd_seq_port_subscribe_set_dest(sub, ref dest);
        snd_seq_unsubscribe_port(control, sub);
      }
      finally { snd_seq_port_subscribe_free(sub); }
    }
    catch (Exception) { /* best effort: the port may already be gone */ }
  }

  /// <summary>Reads events from the input handle and dispatches them; an overrun is logged, other errors are
  ///  retried after a short pause, and more than 50 in a row stop the reader.</summary>
  static void ReadLoop() {
    var ev = new byte[EventSize];
    var midi = new byte[MaxMidiBytes];
    var errors = 0;
    while (true) {
      int code;
      nint pointer;
      // Blocks until an event arrives; the reader is a background thread, so it does not hold up
      // process exit.
      try { code = snd_seq_event_input(input, out pointer); }
      catch (Exception e) {
        Console.WriteLine($"[midi] ALSA reader stopped: {e.Message}");
        return;
      }
      if (code < 0) {
        // An overrun is not counted towards the 50 errors; reading simply resumes.
        if (code == -ENOSPC) Console.WriteLine("[midi] ALSA input overrun: events were dropped");
        else if (++errors > 50) { Console.WriteLine($"[midi] ALSA reader stopped: {Error(code)}"); return; }
        else Thread.Sleep(ReadRetryMs);
        continue;
      }
      // Any successful read resets the count, so only 51 failures in a row stop the reader.
      errors = 0;
      if (pointer == nint.Zero) continue;
      // The event belongs to libasound and may be reused by the next input call, so it is copied
      // out first.
      Marshal.Copy(pointer, ev, 0, ev.Length);
      try { Dispatch(ev, midi); }
      catch (Exception e) { Console.WriteLine($"[midi] {e.GetType().Name}: {e.Message}"); }
    }
  }

  static void Dispatch(byte[] ev, byte[] midi) {
    if (AlsaSeqEvents.IsAnnouncement(AlsaSeqEvents.Type(ev))) {
      var client = AlsaSeqEvents.AnnouncedAddress(ev).Client;
      // Announcements caused by this client's own ports do not trigger a re-list.
      if (client == inputClient || client == controlClient) return;
      // Each new announcement pushes the single re-list 300 ms further out.
      relist?.Change(AnnounceSettleMs, Timeout.Infinite);
      return;
    }
    string id;
    // Only the lookup is locked; the bytes are delivered outside it.
    lock (sync) idsBySource.TryGetValue(AlsaSeqEvents.Source(ev), out id);
    if (id == null) return;
    var wrote = AlsaSeqEvents.ToMidiBytes(ev, midi);
    if (wrote > 0) MidiInput.ReceiveBytes(id, midi.AsSpan(0, wrote));
  }

  /// <summary>Announcements tend to arrive in bursts, so the re-list waits for them to settle before it runs.</summary>
  static void Relist() {
    try {
      // Runs on a timer thread, so errors are caught here rather than left to end the process.
      var devices = Enumerate();
      Console.WriteLine($"[midi] ALSA device list changed: {devices.Count} input(s)");
      MidiInput.Refresh(devices);
    }
    catch (Exception e) { Console.WriteLine($"[midi] ALSA re-list failed: {e.Message}"); }
  }
}
