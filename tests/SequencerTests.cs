/*
 * Drives the sequencer view inside the demo song window through real input and frame updates. It
 * checks how clip blocks bind their colours, mini-rolls, waveforms and loop decorations, and how
 * scrolled-out blocks return to a reusable pool. It also covers click selection and Space for play
 * and stop. The view is held both as SequencerView and as ISequencerBlockHost so the tests can
 * read the pool and palette fields. Frames pumps pattern PCM and advances the view 0.05 s per
 * step.
 */
using GustUI.Traits;
using Microsoft.Xna.Framework.Input;
using RalriTor.Audio;
using RalriTor.Data;
using Selbevex.Audio;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests;

[Collection("graphics")]
public class SequencerTests : DemoSongWindow
{
    private readonly SequencerView view;
    private readonly ISequencerBlockHost host;

    /// <summary>
    /// host and view are the same object.
    /// </summary>
    public SequencerTests(GraphicsFixture fixture) : base(fixture) => host = view = new SequencerView(root, input, new SequencerModel());

    /// <summary>
    /// Only the first blockPoolAttached entries of the pool are live. Single fails if no attached
    /// block, or more than one, is bound to the clip.
    /// </summary>
    private SequencerView.BlockView ViewOf(LoopClip clip) =>
        host.blockPool.Take(host.blockPoolAttached).Single(v => v.BoundBlock?.Clip == clip);

    private void Frames(int count, Func<bool>? until = null)
    {
        var end = Environment.TickCount64 + 30000;
        // Runs at least count frames, then keeps going while the until condition is false,
        // sleeping 20 ms each time so background work can finish.
        for (var i = 0; i < count || until != null && !until(); i++)
        {
            Assert.True(Environment.TickCount64 < end, "timed out");
            SongRepository.PumpNeededPatternPcm();
            view.Update(0.05);
            if (until != null) Thread.Sleep(20);
        }
    }

    [Fact]
    public void PatternSampleAndLoopClipsBindTheirKindColourNotesAndWaveAndAnEditRebinds()
    {
        var drums = song.Channels[1];
        // A two-bar loop clip at bar 9 that plays slice 1, with one trigger effect in quarter 1.
        var loop = new LoopClip { LoopId = Guid.NewGuid(), Bar = 9, LengthBars = 2, Slice = 1 };
        loop.QuarterTriggerFx[1] = new List<TriggerFx> { new() { EffectId = 40 } };
        drums.Clips.Add(loop);
        // Peaks are set straight into the cache under the loop's slice-1 id, so the loop block
        // gets a wave without rendering.
        SongRepository.PeaksCache.SetPeaks(new WaveformSourceId(loop.LoopId!.Value, 1), new[] { -0.5f, 0.5f, -1f, 1f });
        var bass = synth.Clips[0];
        var kick = drums.Clips[0];
        // Waits for the kick's waveform, which arrives from background PCM.
        Frames(1, () => ViewOf(kick).Wave.Data != null);

        var pattern = ViewOf(bass);
        Assert.Same(host.fillNormal[0], pattern.Rect.ElementTrait<BackgroundFillTrait>().Value());
        // The mini-roll lists the bass pattern's four pitches in order.
        Assert.Equal(new[] { 36f, 36f, 43f, 41f }, pattern.MiniRoll.Notes.Select(n => n.Pitch));
        // The mini-roll is two pixels shorter than its row.
        Assert.Equal(host.RowHeightOf(0) - 2, pattern.MiniRoll.ElementTrait<SizeTrait>().Value().Y);
        Assert.Null(pattern.Wave.Data);

        var sample = ViewOf(kick);
        Assert.Same(host.fillNormal[1], sample.Rect.ElementTrait<BackgroundFillTrait>().Value());
        Assert.Empty(sample.MiniRoll.Notes);
        Assert.Equal(host.waveTint[1], sample.Wave.Tint);

        var looped = ViewOf(loop);
        Assert.NotNull(looped.Wave.Data);
        // The two-bar loop draws its wave as two tiles with one seam between them.
        Assert.Equal(2, looped.Wave.TileCount);
        Assert.Equal(1, looped.LoopOutlineFill.SeamCount);
        // The effect in quarter 1 shows the label STP, and its quarter marker is a child of the
        // block.
        Assert.Equal("STP", looped.FxLabels[1][0].ElementTrait<TextTrait>().Value().Text);
        Assert.Same(looped.Rect, looped.FxQuarters[1][0].Parent);

        var bassPattern = song.Patterns.Find(p => p.Id == bass.PatternId)!;
        SongRepository.GetOrCreateHistory(song).Do(new AddNoteEdit(bassPattern.Id, new Note { Pitch = 75, StartBeats = 3.5, LengthBeats = 0.5 }));
        // A single frame after the edit is enough for the block to rebind to five notes and a
        // MaxPitch of 76.
        Frames(1);
        Assert.Equal(5, ViewOf(bass).MiniRoll.Notes.Count);
        Assert.Equal(76f, ViewOf(bass).MiniRoll.MaxPitch);
    }

    [Fact]
    public void ScrolledOutBlocksAreParkedAndDetachedThenReusedAndClipOfBlockFindsTheClip()
    {
        Frames(1);
        var first = host.blockPool[0];
        int pooled = host.blockPool.Count;
        // A wheel delta of -120 × 30 scrolls far enough that no block remains in view.
        input.Update(root, new MouseState(600, 300, -120 * 30, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released), default);
        Frames(1);
        Assert.Equal(0, host.blockPoolAttached);
        Assert.Null(first.Rect.Parent);
        Assert.Null(first.BoundBlock);
        // A parked block is detached, unbound and moved to x = -10000.
        Assert.Equal(-10000, first.Rect.ElementTrait<PositionTrait>().Value().X);
        input.Update(root, Mouse(new(600, 300), false), default);
        Frames(1);
        Assert.Same(first, host.blockPool[0]);
        Assert.Same(host.bodyPanel, first.Rect.Parent);
        // After the following input, the same first block is reattached under bodyPanel and the
        // pool hasn't grown.
        Assert.Equal(pooled, host.blockPool.Count);

        var (own, source) = (new LoopClip(), new LoopClip());
        Assert.Same(own, SequencerBlockBinder.ClipOfBlock(new SequencerBlockVm { Clip = own }));
        // For a ghost block, ClipOfBlock returns the ghost's source clip rather than its own clip.
        Assert.Same(source, SequencerBlockBinder.ClipOfBlock(new SequencerBlockVm { Clip = own, IsGhost = true, GhostSourceClip = source }));
    }

    [Fact]
    public void AClickSelectsTheBlockAndDimsTheOthersAndSpacePlaysAndStops()
    {
        Frames(1);
        var (bass, kick) = (song.Channels[0].Clips[1], song.Channels[1].Clips[0]);
        // Aims 10 pixels inside the bass block's top-left corner.
        var at = ViewOf(bass).Rect.GetActualXnaPosition(null, false) + new Microsoft.Xna.Framework.Vector2(10, 10);
        var mouse = (bool down) => Mouse(at, down);
        // Press then release is one click.
        input.Update(root, mouse(true), default);
        input.Update(root, mouse(false), default);
        Frames(20);
        Assert.True(ViewOf(bass).BoundBlock.Selected);
        Assert.Equal(1f, ViewOf(bass).Rect.Opacity);
        // The selected block stays at full opacity; every other block dims to DimOpacity.
        Assert.Equal(ClipInstanceIdentity.DimOpacity, ViewOf(kick).Rect.Opacity);

        input.Update(root, mouse(false), new KeyboardState(Keys.Space));
        Assert.True(SongAudioBridge.IsPlaying);
        // Space is released between the two presses so the second one registers as a new press and
        // stops playback.
        input.Update(root, mouse(false), default);
        input.Update(root, mouse(false), new KeyboardState(Keys.Space));
        Assert.False(SongAudioBridge.IsPlaying);
    }
}
