/*
 * Exercises the editing core on the demo song: save-state dirtiness, a recovery write cut short by
 * a clear, a project round-trip, undo and redo for each edit kind, and history coalescing,
 * refusal, guarding and capacity. It also covers unique component slot names and the render
 * debounce timing. Song states are compared through their JSON text, so any serialized difference
 * counts as a change.
 */
using System.Text.Json;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Core.Editing;
using Xunit;

namespace RalriTor.Tests;

public class CoreTests
{
    private static string Print(Song song) => JsonSerializer.Serialize(song);

    /// <summary>
    /// Returns the demo song's first channel, the first device in its chain and the pattern named
    /// Bassline; the ! assumes that pattern exists.
    /// </summary>
    private static (Song Song, Channel Synth, ChainDevice Device, Pattern Bass) Demo()
    {
        var song = SynthDemoSong.Build();
        var synth = song.Channels[0];
        return (song, synth, synth.Chain[0], song.Patterns.Find(p => p.Name == "Bassline")!);
    }

    [Fact]
    public void SaveStateIsDirtyAfterAnEditCleanAfterUndoAndDirtyAfterAnAmend()
    {
        var (song, synth, device, _) = Demo();
        var history = new EditHistory(song, 200);
        var state = new SongSaveState();
        state.Attach(history);
        var osc = device.Components[0];

        history.Do(new AddWaveBankEntryEdit(new WaveBankEntry { Name = "hat", Pcm = new byte[8], SampleRate = 44100 }));
        // The saved mark is taken after the wave-bank add, so that step is the clean point.
        state.MarkSaved(state.Stamp(song, history), song);
        Assert.False(state.IsDirty(song, history));

        history.Do(new SetModuleParamEdit(synth.Id, osc.Id, "level", 0.8f, 0.5f, device.Id));
        Assert.True(state.IsDirty(song, history));
        // The same parameter again coalesces with the previous step, as the history test shows, so
        // one Undo takes level back to the saved 0.8 and the song is clean again.
        history.Do(new SetModuleParamEdit(synth.Id, osc.Id, "level", 0.5f, 0.4f, device.Id));
        Assert.True(history.Undo());
        Assert.False(state.IsDirty(song, history));

        // A tempo found later is amended onto the saved add: same next-undo edit, new state.
        history.Amend(new SetWaveBankEntryTempoEdit(song.WaveBank.Entries[^1].Id, 2, 120, "file", true));
        Assert.True(state.IsDirty(song, history));
    }

    [Fact]
    public async Task RecoveryWriterDiscardsAWriteThatAClearInterrupts()
    {
        var dir = TestData.NewFolder("recovery");
        var writer = new RecoveryCopyWriter(dir);
        // The callback clears the writer during the write; TryStart then reports false and leaves
        // the folder empty.
        Assert.False(await writer.TryStart(SongSerializer.Capture(SynthDemoSong.Build()), "{}", () => writer.Clear())!);
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void ProjectFileReadsBackTheSameSong()
    {
        var song = SynthDemoSong.Build();
        // The render-cache entry adds peaks and two PCM tails to the kick PCM, making the four
        // deferred arrays counted below.
        song.PatternRenderCache.Add(new PatternRenderCacheEntry
        {
            PatternId = song.Patterns[0].Id, BodyPeaksMinMax = new[] { -0.5f, 0.5f }, TailSampleRate = 44100,
            TailPcmLeft = new short[] { 1, -2, 3 }, TailPcmRight = new short[] { 4, 5, -6 },
        });
        var capture = SongSerializer.Capture(song);
        Assert.Equal(4, capture.DeferredArrays); // kick PCM, peaks, two tails
        var stream = new MemoryStream();
        capture.WriteTo(stream);
        // The stream is rewound so Read starts at the beginning of what WriteTo wrote.
        stream.Position = 0;
        var read = SongSerializer.Read(stream);

        Assert.Equal(Print(song), Print(read));
        // The PCM and a tail are compared as arrays alongside the JSON comparison.
        Assert.Equal(song.WaveBank.Entries[0].Pcm, read.WaveBank.Entries[0].Pcm);
        Assert.Equal(new short[] { 4, 5, -6 }, read.PatternRenderCache[0].TailPcmRight);
    }

    [Fact]
    public void UndoOfEveryEditRestoresTheSongAndRedoRepeatsIt()
    {
        var (song, synth, device, bass) = Demo();
        // This is set before the baseline is printed, so the baseline includes the reference that
        // LinkDeviceToPublishedEdit copies with Version 2.
        device.Ref = new ModuleRef { Name = "Published", Version = 1, PinPolicy = ModulePinPolicy.Strict };
        var (osc, filter) = (device.Components[0], device.Components[1]);
        var entry = song.WaveBank.Entries[0];
        var notes = bass.Notes;
        var history = new EditHistory(song, 200);
        var edits = new List<IEdit>
        {
            new ChangeNoteEdit(bass.Id, notes[0].Id, notes[0].Pitch, 0, 0.5, 48, 0.25, 1),
            new DeleteNoteEdit(bass.Id, notes[1].Id),
            new AddWaveBankEntryEdit(new WaveBankEntry { Name = "snare", Pcm = new byte[] { 1, 2, 3, 4 } }),
            new RemoveWaveBankEntryEdit(entry.Id),
            ReplaceWaveBankEntryAudioEdit.Embedded(entry.Id, new byte[] { 9, 9, 9, 9 }, 22050),
            ReplaceWaveBankEntryAudioEdit.PackReferenced(entry.Id, Guid.NewGuid(), Guid.NewGuid()),
            new SetWaveBankEntryNormalizeEdit(entry.Id, true),
            new SetWaveBankEntryTempoEdit(entry.Id, 1, 128, "detected", false),
            new SetModuleParamEdit(synth.Id, osc.Id, "fresh", null, 0.3f, device.Id),
            new SetComponentParamsEdit(synth.Id, device.Id, filter.Id, filter.Params, new Dictionary<string, float> { ["cutoff"] = 100 }, "shape"),
            new AddComponentEdit(synth.Id, new ModuleInstance { ModuleTypeId = "synth.lfo" },
                new List<Wire> { new() { FromModuleId = osc.Id, ToModuleId = filter.Id, ToPortId = "fm" } }, device.Id),
            new DeleteComponentEdit(synth.Id, filter.Id, device.Id),
            new SetComponentContentEdit(synth.Id, device.Id, osc.Id, Guid.NewGuid(), Guid.NewGuid()),
            new SetLuaSourceEdit(synth.Id, device.Id, osc.Id, null, "return 1", null, new LuaComponentFile { Name = "a.wav" }, "script"),
            new SetRefPresetEdit(synth.Id, device.Id, new Preset { Name = "Warm" }),
            new AddContentRefEdit(new ContentRef { ItemId = Guid.NewGuid(), Name = "Strings" }),
            new SetModulePinPolicyEdit(synth.Id, device.Id, ModulePinPolicy.FollowSafeUpdates),
            new RecordModuleUpdatePromptEdit(new List<ModuleUpdatePrompted> { new(synth.Id, device.Id, 3) }),
            new LinkDeviceToPublishedEdit(synth.Id, device.Id, device.Ref with { Version = 2 }, new List<ModuleInstance>(), new List<Wire>(),
                new List<ChainDevice>(), new List<PortDescriptor>(), ChainDeviceKind.Instrument, PatternEditorKind.Sampler,
                new Dictionary<string, Dictionary<string, float>>(), new Dictionary<Guid, Guid>()),
            new ReplaceNestedGraphEdit(synth.Id, new List<DeviceGraphLevel> { DeviceGraphLevel.Snapshot(device) },
                new List<DeviceGraphLevel> { new() { DeviceId = device.Id } }, "clear graph"),
            new CompositeEdit("both", new List<IEdit> { new DeleteNoteEdit(bass.Id, notes[2].Id), new SetWaveBankEntryNormalizeEdit(entry.Id, true) }),
        };
        string original = Print(song);
        foreach (var edit in edits)
        {
            // Each edit is applied, coalescing is broken so the next edit never joins this step,
            // and a visible change is required. It is then undone to the baseline, redone to the
            // same state, and undone again so that every edit starts from the unchanged song.
            history.Do(edit);
            history.BreakCoalescing();
            string after = Print(song);
            Assert.NotEqual(original, after);
            Assert.True(history.Undo());
            Assert.Equal(original, Print(song));
            Assert.True(history.Redo());
            Assert.Equal(after, Print(song));
            Assert.True(history.Undo());
        }

        // The draft callback returns true only when exactly one component named Filter is removed.
        // Three components remain, and one Undo restores everything.
        Assert.True(DeviceRestructure.Apply(synth, device, history, "drop filter", draft => draft.Components.RemoveAll(c => c.Name == "Filter") == 1, null));
        Assert.Equal(3, device.Components.Count);
        Assert.True(history.Undo());
        Assert.Equal(original, Print(song));
        // A callback returning false makes Apply return false and leaves the song unchanged.
        Assert.False(DeviceRestructure.Apply(synth, device, history, "nothing", _ => false, null));
        Assert.Equal(original, Print(song));
    }

    [Fact]
    public void HistoryCoalescesRefusesAndGuardsItsChanges()
    {
        var (song, synth, device, bass) = Demo();
        var osc = device.Components[0];
        // Capacity 2 keeps two undo steps. ApplyGuard wraps each change, so its count shows which
        // operations mutate the song.
        var history = new EditHistory(song, 2);
        int guarded = 0;
        history.ApplyGuard = mutate => { guarded++; mutate(); };
        var kinds = new List<EditHistoryChangeKind>();
        history.Changed += (kind, _) => kinds.Add(kind);
        var refusals = new List<string>();
        history.Refused += refusals.Add;

        history.Do(new SetModuleParamEdit(synth.Id, osc.Id, "level", 0.8f, 0.6f, device.Id));
        var first = history.NextUndo;
        // An edit to the same parameter on the same module merges into the first step: it is
        // reported as Coalesced, and NextUndo stays the same object.
        history.Do(new SetModuleParamEdit(synth.Id, osc.Id, "level", 0.6f, 0.2f, device.Id));
        Assert.Same(first, history.NextUndo);
        Assert.Equal(new[] { EditHistoryChangeKind.Done, EditHistoryChangeKind.Coalesced }, kinds);
        // Another param starts a new step.
        history.Do(new SetModuleParamEdit(synth.Id, osc.Id, "wave", 1f, 2f, device.Id));
        Assert.NotSame(first, history.NextUndo);
        // The two undos revert the wave step and then the merged level step, so level returns to
        // 0.8, not 0.6.
        history.Undo();
        history.Undo();
        Assert.Equal(0.8f, osc.Params["level"]);

        long revision = history.Revision;
        // A fresh Guid names no note, so the delete is refused. It is reported once, the revision
        // is unchanged, and nothing is pushed; NextUndo is null because both earlier steps were
        // undone.
        history.Do(new DeleteNoteEdit(bass.Id, Guid.NewGuid()));
        Assert.Single(refusals);
        Assert.Equal(revision, history.Revision);
        Assert.Null(history.NextUndo);
        Assert.Equal(6, guarded); // three applies, two undos, one refused apply

        // Capacity 2: the oldest of three steps is forgotten.
        foreach (var pitch in new[] { 1f, 2f, 3f }) history.Do(new AddNoteEdit(bass.Id, new Note { Pitch = pitch }));
        Assert.True(history.Undo());
        Assert.True(history.Undo());
        Assert.False(history.Undo());
        Assert.Contains(bass.Notes, n => n.Pitch == 1f);

        // An amend undoes with the step it joined.
        var entry = new WaveBankEntry { Name = "x" };
        history.Do(new AddWaveBankEntryEdit(entry));
        // The amend sets DeclaredBars on the just-added entry, and the Undo below reverts both the
        // tempo and the add.
        history.Amend(new SetWaveBankEntryTempoEdit(entry.Id, 4, 90, "file", true));
        Assert.Equal(4, entry.DeclaredBars);
        history.Undo();
        Assert.DoesNotContain(entry, song.WaveBank.Entries);
        Assert.Null(entry.DeclaredBars);
    }

    [Fact]
    public void ComponentSlotsStayDistinctWhenANameLooksLikeARepeat()
    {
        var device = new ChainDevice { Components = { new() { Name = "Osc 2" }, new() { Name = "Osc" }, new() { Name = "Osc" } } };
        // The first Osc keeps its name. The next would become Osc 2, which another component
        // already uses, so it becomes Osc 3; the keys stay unique and in component order.
        Assert.Equal(new[] { "Osc 2", "Osc", "Osc 3" }, PresetMath.CaptureValues(device).Keys);
    }

    [Fact]
    public void RenderDebounceHoldsUntilQuietOrTheMaximumHold()
    {
        // With 400 and 10000 as quiet time and maximum hold, an edit at 0 makes deferred work due
        // at 400 but not at 399.
        var debounce = new EditRenderDebounce<int, string>(400, 10000);
        var due = new List<string>();
        debounce.MarkEdit(0);
        debounce.Defer(1, "a");
        // Deferring the same key twice keeps only the last value, so only b is taken.
        debounce.Defer(1, "b");
        Assert.False(debounce.TryTakeDue(399, due));
        Assert.True(debounce.TryTakeDue(400, due));
        Assert.Equal(new[] { "b" }, due);

        var owner = new object();
        // A gesture begun at 1000 holds deferred work at 5000 but no longer at 11000, which is
        // 10000 after it began.
        debounce.BeginGesture(owner, 1000);
        debounce.Defer(2, "c");
        Assert.True(debounce.IsHolding(5000));
        Assert.False(debounce.IsHolding(11000));
        debounce.EndGesture(owner);
        // Once the gesture ends, the deferred c is taken and nothing remains pending.
        Assert.True(debounce.TryTakeDue(11000, due));
        Assert.Equal(0, debounce.PendingCount);
    }
}
