using Selbevex.Core.Midi;
using Xunit;

namespace RalriTor.Tests;

public class MidiTests
{
    /// <summary>A 28-byte snd_seq_event_t: type, source, then the data bytes at 16.</summary>
    static byte[] Event(byte type, byte channel = 0, byte note = 0, byte velocity = 0, uint param = 0, int value = 0)
    {
        // Fills only the offsets used here: type at 0, source client 20 and port 1 at 12 and 13,
        // and channel, note and velocity at 16 to 18. Param goes at 20 and value at 24, both in
        // the machine's byte order via BitConverter.
        var ev = new byte[28];
        ev[0] = type;
        (ev[12], ev[13], ev[16], ev[17], ev[18]) = (20, 1, channel, note, velocity);
        BitConverter.GetBytes(param).CopyTo(ev, 20);
        BitConverter.GetBytes(value).CopyTo(ev, 24);
        return ev;
    }

    static byte[] Midi(byte[] ev)
    {
        // Six bytes fit the longest result here, two controller messages; the array is cut to the
        // count ToMidiBytes returns.
        var midi = new byte[6];
        return midi[..AlsaSeqEvents.ToMidiBytes(ev, midi)];
    }

    static List<MidiMessage> Take(string deviceId)
    {
        var taken = new List<MidiMessage>();
        while (MidiInput.TryTake(out var m)) if (m.DeviceId == deviceId) taken.Add(m);
        return taken;
    }

    [Fact]
    public void AlsaEventsBecomeRawMidiAndAnnouncementsAreKnown()
    {
        // Channel 2 goes into the low nibble of the status byte, and note-off keeps the default
        // velocity 0.
        Assert.Equal(new byte[] { 0x92, 60, 100 }, Midi(Event(6, 2, 60, 100)));
        Assert.Equal(new byte[] { 0x82, 60, 0 }, Midi(Event(7, 2, 60)));
        Assert.Equal(new byte[] { 0xB3, 7, 99 }, Midi(Event(10, 3, param: 7, value: 99)));
        // Pitch bend -8192 is the lowest value and comes out as LSB 0 and MSB 0.
        Assert.Equal(new byte[] { 0xE0, 0, 0 }, Midi(Event(13, value: -8192)));
        // A 14-bit controller below 32 is sent as its MSB and LSB controllers.
        Assert.Equal(new byte[] { 0xB0, 1, 0x40, 0xB0, 33, 0x05 }, Midi(Event(14, param: 1, value: 0x40 << 7 | 5)));
        Assert.Equal((20, 1), AlsaSeqEvents.Source(Event(6)));

        // For an announcement, the channel and note fields carry the announced client 24 and port
        // 2, and no MIDI bytes come out.
        var portStart = Event(63, 24, 2);
        Assert.True(AlsaSeqEvents.IsAnnouncement(AlsaSeqEvents.Type(portStart)));
        Assert.Equal((24, 2), AlsaSeqEvents.AnnouncedAddress(portStart));
        Assert.Empty(Midi(portStart));
        Assert.False(AlsaSeqEvents.IsAnnouncement(6));
    }

    [Fact]
    public void AlsaPortsAreNamedDistinctlyAndTheirIdsRoundTrip()
    {
        var taken = new Dictionary<string, int>();
        // A port name that already starts with its client's name is used as it is, and a repeat
        // gets (2). Otherwise the client name is put in front.
        Assert.Equal("Keys MIDI 1", AlsaSeqEvents.DeviceName("Keys", "Keys MIDI 1", taken));
        Assert.Equal("Keys MIDI 1 (2)", AlsaSeqEvents.DeviceName("Keys", "Keys MIDI 1", taken));
        Assert.Equal("Synth: out", AlsaSeqEvents.DeviceName("Synth", "out", taken));

        // The id carries client and port, which parse back as 24 and 2; an id without them, such
        // as control-api, fails.
        Assert.True(AlsaSeqEvents.TryParseDeviceId(AlsaSeqEvents.DeviceId(24, 2, "a:b"), out var client, out var port));
        Assert.Equal((24, 2), (client, port));
        Assert.False(AlsaSeqEvents.TryParseDeviceId("control-api", out _, out _));

        // Readable and subscribable, and neither the system client nor one of ours.
        Assert.True(AlsaSeqEvents.IsInputPort(24, 0x21, [128, 129]));
        Assert.False(AlsaSeqEvents.IsInputPort(0, 0x21, [128, 129]));
        Assert.False(AlsaSeqEvents.IsInputPort(128, 0x21, [128, 129]));
        // 0x01 lacks the 0x20 bit that 0x21 has, so this port is not accepted.
        Assert.False(AlsaSeqEvents.IsInputPort(24, 0x01, [128, 129]));
    }

    [Fact]
    public void ReceiveBytesKeepsRunningStatusAcrossCalls()
    {
        // Draining first keeps earlier messages on this id out of the result.
        Take("test-keys");
        // Status 0x90 and note 60 arrive without a velocity; the 0x64 (100) in the next call
        // completes the note on.
        MidiInput.ReceiveBytes("test-keys", new byte[] { 0x90, 0x3C });
        // Running status: 3E 00 is a second note on, at velocity 0, so a note off; a real-time clock
        // byte in between changes nothing.
        MidiInput.ReceiveBytes("test-keys", new byte[] { 0x64, 0x3E, 0xF8, 0x00 });
        // C0 05, a program change, adds nothing to the expected list. B1 40 7F is controller 64 at
        // 127 on channel 1, and E1 00 40 is pitch bend at centre MSB 0x40, read as 0.
        MidiInput.ReceiveBytes("test-keys", new byte[] { 0xC0, 0x05, 0xB1, 0x40, 0x7F, 0xE1, 0x00, 0x40 });
        // SysEx cancels running status: the data bytes after it are dropped.
        MidiInput.ReceiveBytes("test-keys", new byte[] { 0xF0, 0x7D, 0xF7, 0x3C, 0x64 });

        var got = Take("test-keys").Select(m => (m.Kind, m.Channel, m.Number, m.Value));
        Assert.Equal(new[]
        {
            (MidiMessageKind.NoteOn, 0, 60, 100),
            (MidiMessageKind.NoteOff, 0, 62, 0),
            (MidiMessageKind.Controller, 1, 64, 127),
            (MidiMessageKind.PitchBend, 1, 0, 0),
        }, got);
    }

    /// <summary>Needs the stand-in libasound.so.2 (stubs/alsa-seq) on LD_LIBRARY_PATH (tests/run.sh).</summary>
    [Fact, Trait("Category", "AlsaStandIn")]
    public void AlsaSequencerListsOpensReadsAndReopensAReplugged()
    {
        var events = Path.Combine(TestData.NewFolder("midi"), "events");
        File.WriteAllText(events, "");
        TestData.setenv("ALSA_STANDIN_EVENTS", events, 1);
        void Send(string line) => File.AppendAllText(events, line + "\n");
        void WaitFor(Func<bool> done)
        {
            // Polls up to 100 times at 50 ms, about five seconds, then asserts, so a timeout fails
            // the test.
            for (var t = 0; t < 100 && !done(); t++) Thread.Sleep(50);
            Assert.True(done());
        }

        MidiInput.OpenAll();
        Assert.Equal("ALSA sequencer", MidiInput.BackendName);
        var source = Assert.Single(MidiInput.Devices);
        Assert.Equal("stand-in MIDI source", source.Name);
        var got = new List<MidiMessage>();
        Send("90 3C 64");
        WaitFor(() => { got.AddRange(Take(source.Id)); return got.Count > 0; });
        Assert.Equal(new MidiMessage(source.Id, MidiMessageKind.NoteOn, 0, 60, 100), got[0]);

        Send("plug");
        WaitFor(() => MidiInput.Devices.Count == 2);
        // A device plugged in after the start is opened too.
        var second = MidiInput.Devices.Single(d => d.Id != source.Id);
        got.Clear();
        // Lines with the 2: prefix are expected to arrive from the second device.
        Send("2: 90 30 10");
        WaitFor(() => { got.AddRange(Take(second.Id)); return got.Count > 0; });
        // An open device that goes away and comes back is opened again.
        Send("unplug 1");
        WaitFor(() => MidiInput.Devices.Count == 1);
        Send("plug 1");
        WaitFor(() => MidiInput.Devices.Count == 2);
        got.Clear();
        Send("91 40 20");
        WaitFor(() => { got.AddRange(Take(source.Id)); return got.Count > 0; });
        // After the unplug and replug, the source keeps its id, and 91 40 20 arrives as a note on
        // for channel 1, note 64, velocity 32.
        Assert.Equal(new MidiMessage(source.Id, MidiMessageKind.NoteOn, 1, 64, 32), got[0]);
    }
}
