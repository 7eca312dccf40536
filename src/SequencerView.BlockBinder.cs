/*
 * Keeps a pool of block views in step with the sequencer's arrangement blocks. CreateBlockView
 * builds each pool slot once: a body rectangle holding all its detail children, plus a tail-ghost
 * waveform placed beside it under the body panel. BindBlock repaints a slot for one block, row and
 * pixel span, either by only sliding it sideways or by a full bind that calls the other Bind
 * methods in a fixed order. DeactivateBlock parks an unused slot off-screen. UpdateClipDimming
 * runs each frame and eases each clip's opacity toward full or dimmed through the shared dimShown
 * table, which BindBlock also reads so a newly bound slot starts at the current opacity.
 */
using Selbevex.Audio;
using Selbevex.Core;
using RalriTor.Data;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RalriTor;

/// <summary>
/// Binds arrangement blocks onto the pooled block views: body fill and border, waveform or
/// mini piano roll, loop seams, edit mark, tail ghost and trigger-FX indicators.
/// </summary>
internal sealed class SequencerBlockBinder
{
    /// <summary>
    /// Height in pixels of the colored bar inside the edit mark; the backdrop band around it is
    /// this plus one pixel above and one below, 6 in all.
    /// </summary>
    internal const float EditMarkHeight = 4f;
    /// <summary>
    /// Upper limit on the tail ghost's width, both for the sibling ghost element and for the ghost
    /// strip drawn inside the body waveform.
    /// </summary>
    private const float TailGhostMaxWidthPx = 40f;
    /// <summary>
    /// Number of trigger-FX layers shown per quarter; CreateBlockView allocates exactly this many
    /// indicators per quarter, and BindTriggerFxIndicators clips longer FX lists to it.
    /// </summary>
    private const int MaxFxStackPerQuarter = 3;
    /// <summary>
    /// Alpha applied to each FX color for the indicator fill; borders use the full-strength color.
    /// </summary>
    private const float FxIndicatorAlpha = 0.15f;

    /// <summary>
    /// Supplies every piece of shared state this binder reads: the model, the pool, the panels, the
    /// fills, the fonts and the layout helpers.
    /// </summary>
    private readonly ISequencerBlockHost host;
    public SequencerBlockBinder(ISequencerBlockHost host) => this.host = host;

    /// <summary>The clip a block denotes: source for a ghost, own clip otherwise.</summary>
    public static LoopClip ClipOfBlock(SequencerBlockVm block) =>
        block.IsGhost ? block.GhostSourceClip : block.Clip;

    // ---- Clip dimming (audition-follows-selection) ---------------------------
    //
    // A block whose clip instance (ClipInstanceIdentity.KeyOf) is selected keeps full
    // opacity, every other block dims. The rule reads "is my clip among the selected
    // clips", never only the per-tile flag.
    private readonly HashSet<ClipInstanceKey> dimSelectedKeys = new();
    // Per-clip smoothed opacity keyed by clip Id, stamped with the animated frame the clip
    // was last visited so keys no longer on the page can be evicted.
    private readonly Dictionary<Guid, (float Opacity, int Frame)> dimShown = new();
    /// <summary>
    /// Order-free fingerprint of the current selection, built in UpdateClipDimming; any change to
    /// it restarts the animation and runs an eviction pass.
    /// </summary>
    private int dimSignature;
    /// <summary>
    /// Counts calls to UpdateClipDimming and starts at 0; a dimShown entry stamped with the current
    /// value has already been stepped this frame.
    /// </summary>
    private int dimFrame;
    /// <summary>
    /// Cleared once every attached clip has reached its target, so a settled frame returns early
    /// and writes nothing.
    /// </summary>
    private bool dimAnimating;

    /// <summary>
    /// Keyed by the bend list instance itself, so a cached entry lasts only as long as the note's
    /// bend list stays alive.
    /// </summary>
    private readonly ConditionalWeakTable<List<BendVertex>, MiniRollBend> miniRollBendCache = new();

    /// <summary>
    /// Returns full opacity when there is nothing to compare: no clip, the block is itself
    /// selected, or nothing at all is selected. Otherwise ClipInstanceIdentity decides from the
    /// block's clip key and the selected keys.
    /// </summary>
    private float DimTargetOf(SequencerBlockVm block)
    {
        var clip = ClipOfBlock(block);
        if (clip == null || block.Selected || dimSelectedKeys.Count == 0) return 1f;
        return ClipInstanceIdentity.OpacityFor(ClipInstanceIdentity.KeyOf(clip), dimSelectedKeys);
    }

    /// <summary>
    /// Smoothed clip opacity for <paramref name="block"/>, used as the initial value when a
    /// block is bound so a reused pool slot starts where the clip's animation already is.
    /// </summary>
    public float DimShownOf(SequencerBlockVm block)
    {
        var clip = ClipOfBlock(block);
        // Blocks without a clip have no entry in the table and always show at full opacity.
        if (clip == null) return 1f;
        if (dimShown.TryGetValue(clip.Id, out var shown)) return shown.Opacity;
        // Not yet shown: settle at its target now so a first attach never flickers at
        // selected opacity.
        var target = DimTargetOf(block);
        // Stamped with frame 0, which dimFrame is past after the first update, so the next
        // UpdateClipDimming still steps this entry.
        dimShown[clip.Id] = (target, 0);
        return target;
    }

    /// <summary>
    /// The body and its tail ghost are separate elements under the body panel, so both need the
    /// opacity to fade together.
    /// </summary>
    private static void ApplyBlockOpacity(SequencerView.BlockView view, float opacity)
    {
        view.Rect.Opacity = opacity;
        view.TailGhost.Opacity = opacity;
    }

    /// <summary>
    /// Per-frame clip-dimming step: recompute the selected-clip key set, and while the
    /// blocks' opacities are chasing their targets write them to the attached views; the
    /// settled frame is a no-op.
    /// </summary>
    public void UpdateClipDimming(double dt)
    {
        // Advances before any entry is stepped, so entries stamped during the previous frame count
        // as not yet stepped.
        dimFrame++;
        dimSelectedKeys.Clear();
        var signature = 0;
        var selectedBlocks = 0;
        foreach (var block in host.model.Blocks)
        {
            if (block.Selected) selectedBlocks++;
            // Only selected blocks add keys; a ghost block adds the key of its source clip.
            var clip = block.Selected ? ClipOfBlock(block) : null;
            // HashSet.Add returns false for a key it already holds, so several selected blocks
            // sharing one clip add its hash to the signature only once.
            if (clip != null && dimSelectedKeys.Add(ClipInstanceIdentity.KeyOf(clip)))
                signature += ClipInstanceIdentity.KeyOf(clip).GetHashCode() | 1;
        }
        // Mixes in the number of selected blocks, so selecting another block of an already
        // selected clip still changes the signature even though the key set stays the same.
        signature ^= selectedBlocks * 7919;
        // A changed selection restarts the animation and also trims the table. Eviction runs only
        // on these frames, so the table never holds more than the clips seen between two selection
        // changes.
        if (signature != dimSignature)
        {
            dimSignature = signature;
            dimAnimating = true;
            // Evict shown-opacity entries for clips that left the page (bounded state).
            var live = new HashSet<Guid>();
            // Only slots below blockPoolAttached are on the page; the second bound guards a pool
            // shorter than that count.
            for (var i = 0; i < host.blockPoolAttached && i < host.blockPool.Count; i++)
            {
                var block = host.blockPool[i].BoundBlock;
                var clip = block == null ? null : ClipOfBlock(block);
                if (clip != null) live.Add(clip.Id);
            }
            var stale = new List<Guid>();
            // Collected first and removed afterwards, because removing from a Dictionary while
            // enumerating its Keys throws.
            foreach (var id in dimShown.Keys) if (!live.Contains(id)) stale.Add(id);
            foreach (var id in stale) dimShown.Remove(id);
        }
        if (!dimAnimating) return;

        // 150 ms settle (time-constant blend: catches a step within 2%).
        var blend = 1f - MathF.Pow(0.02f, (float)(Math.Max(0, dt) / 0.15));
        var moving = false;
        for (var i = 0; i < host.blockPoolAttached && i < host.blockPool.Count; i++)
        {
            var view = host.blockPool[i];
            var block = view.BoundBlock;
            var clip = block == null ? null : ClipOfBlock(block);
            if (clip == null) continue;
            var target = DimTargetOf(block);
            // Also creates the entry, already at its target, for a clip that has never been shown.
            var shown = DimShownOf(block);
            // Several pool slots can show the same clip; the frame stamp makes sure the shared
            // value takes only one blend step per frame, no matter how many slots read it.
            if (dimShown[clip.Id].Frame != dimFrame)
            {
                // Snaps to the target once within 0.002, so the value reaches it exactly and the
                // moving flag can clear.
                shown = Math.Abs(target - shown) < 0.002f ? target : shown + (target - shown) * blend;
                dimShown[clip.Id] = (shown, dimFrame);
            }
            // Exact comparison is sound here because the snap above assigns the target itself.
            moving |= shown != target;
            ApplyBlockOpacity(view, shown);
        }
        // Run labels ride the opacity of the block they label.
        foreach (var runLabel in host.runLabelPool)
            if (runLabel.Block != null) runLabel.Clip.Opacity = DimShownOf(runLabel.Block);
        // Stays true while any attached clip is still off its target; the next selection change
        // sets it again.
        dimAnimating = moving;
    }

    // ---------- Element factories ----------

    /// <summary>Parent a pooled block body and its tail ghost under the body panel.</summary>
    public void AttachBlockView(SequencerView.BlockView view, int index)
    {
        // The child name carries the pool index; CreateBlockView uses the same naming.
        host.bodyPanel.AddChild(view.Rect, "block" + index);
        host.bodyPanel.AddChild(view.TailGhost, "tailghost" + index);
    }

    /// <summary>Remove the block body + tail ghost from the body panel.</summary>
    public void DetachBlockView(SequencerView.BlockView view)
    {
        // Removes only the two top-level elements; their children stay with them, so a later
        // AttachBlockView restores the whole slot.
        host.bodyPanel.Children.Remove(view.Rect);
        host.bodyPanel.Children.Remove(view.TailGhost);
    }

    /// <summary>
    /// Remove the detail children of a block body (narrow blocks): waveforms, mini roll,
    /// pending badge, trigger-FX indicators, loop outline, resize mode label, both resize
    /// edges and both crossfade handles+curves.
    /// </summary>
    private static void DetachBlockDetail(SequencerView.BlockView view)
    {
        // Removing a child that is already absent is harmless for List.Remove, so this can run on
        // a slot in either state.
        var children = view.Rect.Children;
        children.Remove(view.Wave);
        children.Remove(view.IntroWave);
        children.Remove(view.IntroVeil);
        children.Remove(view.MiniRoll);
        children.Remove(view.PendingBadge);
        // Guarded by the flag so the twelve indicator removals are not repeated.
        // ReattachBlockDetail does not bring the indicators back; BindTriggerFxIndicators does
        // that, and only for clips that have FX.
        if (!view.FxIndicatorsDetached)
        {
            DetachFxIndicators(view);
            view.FxIndicatorsDetached = true;
        }
        children.Remove(view.LoopOutline);
        children.Remove(view.ResizeModeLabel);
        children.Remove(view.LeftHandle);
        children.Remove(view.RightHandle);
        children.Remove(view.FadeInCurve);
        children.Remove(view.FadeOutCurve);
        children.Remove(view.FadeInHandle);
        children.Remove(view.FadeOutHandle);
    }

    private static void ReattachBlockDetail(SequencerView.BlockView view)
    {
        // Re-adds the detail children in a fixed order; a later child draws over an earlier one,
        // and the loop outline comes after the handles.
        view.Rect.AddChild(view.Wave, "wave");
        view.Rect.AddChild(view.IntroWave, "introwave");
        view.Rect.AddChild(view.IntroVeil, "introveil");
        view.Rect.AddChild(view.MiniRoll, "miniroll");
        view.Rect.AddChild(view.PendingBadge, "pending");
        view.Rect.AddChild(view.ResizeModeLabel, "resizemode");
        view.Rect.AddChild(view.FadeInCurve, "fadeInCurve");
        view.Rect.AddChild(view.FadeOutCurve, "fadeOutCurve");
        view.Rect.AddChild(view.LeftHandle, "resizeL");
        view.Rect.AddChild(view.RightHandle, "resizeR");
        view.Rect.AddChild(view.FadeInHandle, "fadeInHandle");
        view.Rect.AddChild(view.FadeOutHandle, "fadeOutHandle");
        view.Rect.AddChild(view.LoopOutline, "loopoutline");
        // The edit mark goes LAST so it keeps drawing over the reattached detail children.
        view.Rect.Children.Remove(view.EditMark);
        view.Rect.AddChild(view.EditMark, "editmark");
    }

    /// <summary>
    /// Four quarters by MaxFxStackPerQuarter layers, the same grid CreateBlockView built; removing
    /// an indicator takes its label child with it.
    /// </summary>
    private static void DetachFxIndicators(SequencerView.BlockView view)
    {
        for (var q = 0; q < 4; q++)
            for (var s = 0; s < MaxFxStackPerQuarter; s++)
                view.Rect.Children.Remove(view.FxQuarters[q][s]);
    }

    /// <summary>
    /// The indicator names match those given at creation, fx0_0 through fx3_2.
    /// </summary>
    private static void ReattachFxIndicators(SequencerView.BlockView view)
    {
        for (var q = 0; q < 4; q++)
        for (var s = 0; s < MaxFxStackPerQuarter; s++)
            view.Rect.AddChild(view.FxQuarters[q][s], "fx" + q + "_" + s);
        // The edit mark goes last again, as in ReattachBlockDetail, so it keeps drawing over them.
        view.Rect.Children.Remove(view.EditMark);
        view.Rect.AddChild(view.EditMark, "editmark");
    }

    /// <summary>True if any quarter of the clip has at least one Trigger-FX slot (matches BindTriggerFxIndicators guard).</summary>
    private static bool HasAnyTriggerFx(LoopClip clip)
    {
        // A null clip has no indicators, so BindTriggerFxIndicators detaches them for a clip-less
        // block.
        if (clip == null) return false;
        for (var q = 0; q < clip.QuarterTriggerFx.Length; q++)
        {
            if (clip.QuarterTriggerFx[q] != null && clip.QuarterTriggerFx[q].Count > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Builds one pool slot with every child a bind may need, all zero-sized or hidden, so later
    /// binds only resize and recolor them and never create elements. Children added later draw over
    /// earlier ones, which is why the edit mark is added last.
    /// </summary>
    public SequencerView.BlockView CreateBlockView()
    {
        var view = new SequencerView.BlockView();

        // Width 10 is a placeholder and fillNormal[0] a default fill; the first full bind sets the
        // real size and fill.
        var rect = new FilledRectangleElement(0, 0, 10, host.rowHeight - 2, host.fillNormal[0], 0);
        rect.Depth = host.DepthBlock;
        rect.ElementTrait<BorderFillTrait>().Set(new TVBorderColorFill(Color.White));
        rect.ElementTrait<BorderSizeTrait>().Set(host.borderNone);
        // Named with the pool count before the view joins the pool, so the index in the name is
        // this slot's future index.
        host.bodyPanel.AddChild(rect, "block" + host.blockPool.Count);
        view.Rect = rect;

        var wave = new WaveformElement { RenderMode = host.waveRenderMode };
        wave.ElementTrait<PositionTrait>().Set(new TVVector(0, 0));
        wave.ElementTrait<SizeTrait>().Set(new TVVector(10, host.rowHeight - 2));
        rect.AddChild(wave, "wave");
        view.Wave = wave;
        // Created per slot and stored on the view; this binder does not set or read it.
        view.WaveFill = new TVFillImage();
        // Second waveform segment for the intro, sized per bind; 0×0 while there is none.
        var introWave = new WaveformElement { RenderMode = host.waveRenderMode };
        introWave.ElementTrait<PositionTrait>().Set(new TVVector(0, 0));
        introWave.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
        rect.AddChild(introWave, "introwave");
        view.IntroWave = introWave;
        // The intro veil — a flat solid-color quad, zero-sized until bound.
        view.IntroVeil = new FilledRectangleElement(0, 0, 0, 0, host.introVeilFill, 0);
        rect.AddChild(view.IntroVeil, "introveil");

        var miniRoll = new MiniPianoRollElement();
        miniRoll.ElementTrait<PositionTrait>().Set(new TVVector(0, 0));
        miniRoll.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
        rect.AddChild(miniRoll, "miniroll");
        view.MiniRoll = miniRoll;

        // Transparent placeholder fill; BindPendingBadge sets the badge fill when the badge is
        // shown.
        var pendingBadge = new FilledRectangleElement(0, 0, 0, 0, new TVFillSolidColor(Color.Transparent), 0);
        rect.AddChild(pendingBadge, "pending");
        view.PendingBadge = pendingBadge;

        // One quarter stack per Trigger-FX slot — 4 bar quarters × up to 3 layers = 12
        // indicators, bound in BindTriggerFxIndicators; unused ones stay 0×0.
        view.FxQuarters = new FilledRectangleElement[4][];
        // A parallel grid of labels, each a child of the indicator at the same quarter and layer,
        // so it moves and hides with that indicator.
        view.FxLabels = new TextElement[4][];

        for (var q = 0; q < 4; q++)
        {
            view.FxQuarters[q] = new FilledRectangleElement[MaxFxStackPerQuarter];
            view.FxLabels[q] = new TextElement[MaxFxStackPerQuarter];
            for (var s = 0; s < MaxFxStackPerQuarter; s++)
            {
                var indicator = new FilledRectangleElement(
                    0, 0, 0, 0,
                    new TVFillSolidColor(Color.Transparent),
                    0);
                rect.AddChild(indicator, "fx" + q + "_" + s);
                view.FxQuarters[q][s] = indicator;

                var label = new TextElement { WordWrap = false };
                // Starts in the hidden font; BindTriggerFxIndicators switches a label to the small
                // font only when its text fits.
                label.ElementTrait<FontTrait>().Set(host.fontHidden);
                label.ElementTrait<ForegroundColorTrait>().Set(new TVColor(Color.White));
                label.ElementTrait<SizeTrait>().Set(new TVVector(24, 12));
                label.ElementTrait<HorizontalAlignmentTrait>().Set(new TVHorizontalAlignment { Alignment = HorizontalAlignment.Center });
                indicator.AddChild(label, "fxlabel" + q + "_" + s);
                view.FxLabels[q][s] = label;
            }
        }

        var resizeModeLabel = new TextElement { WordWrap = false };
        resizeModeLabel.ElementTrait<FontTrait>().Set(host.fontHidden);
        resizeModeLabel.ElementTrait<ForegroundColorTrait>().Set(new TVColor(Color.White));
        // Sits at the body's top-left corner; shown only when BindResizeModeLabel finds a tempo
        // ratio different from 1.
        resizeModeLabel.ElementTrait<PositionTrait>().Set(new TVVector(3, 1));
        resizeModeLabel.ElementTrait<SizeTrait>().Set(new TVVector(14, 12));
        rect.AddChild(resizeModeLabel, "resizemode");
        view.ResizeModeLabel = resizeModeLabel;

        // Crossfade curves over the ends.
        view.FadeInCurve = new AutomationCurveElement { LineColor = Color.White * 0.7f, Thickness = 1 };
        view.FadeOutCurve = new AutomationCurveElement { LineColor = Color.White * 0.7f, Thickness = 1 };
        view.FadeInHandle = new FilledRectangleElement(0, 0, 0, 0, host.fadeHandleFill, 0);
        view.FadeOutHandle = new FilledRectangleElement(0, 0, 0, 0, host.fadeHandleFill, 0);
        rect.AddChild(view.FadeInCurve, "fadeInCurve");
        rect.AddChild(view.FadeOutCurve, "fadeOutCurve");

        var leftHandle = new FilledRectangleElement(0, 0, 0, 0, host.resizeHandleFill, 0);
        rect.AddChild(leftHandle, "resizeL");
        view.LeftHandle = leftHandle;

        var rightHandle = new FilledRectangleElement(0, 0, 0, 0, host.resizeHandleFill, 0);
        rect.AddChild(rightHandle, "resizeR");
        view.RightHandle = rightHandle;

        // Fade handles go in after the resize handles, so where they overlap they draw on top.
        rect.AddChild(view.FadeInHandle, "fadeInHandle");
        rect.AddChild(view.FadeOutHandle, "fadeOutHandle");

        // Render-progress mark in the AccentModPositive theme color; 0-size until bound.
        var renderProgress = new FilledRectangleElement(
            0, 0, 0, 0,
            new TVFillSolidColor(() => StaticResources.Theme.AccentModPositive),
            0);
        rect.AddChild(renderProgress, "renderprogress");
        // Not among the children that DetachBlockDetail removes, so it stays attached on narrow
        // blocks too.
        view.RenderProgress = renderProgress;

        // Outline around each tile plus the loop seams; no fill so the waveform stays legible.
        view.LoopOutlineFill = new TVFillLoopOutline(Color.Transparent);
        var loopOutline = new FilledRectangleElement(
            0, 0, 0, 0, // hidden until bound
            view.LoopOutlineFill,
            0);
        rect.AddChild(loopOutline, "loopoutline");
        view.LoopOutline = loopOutline;

        // Cut-point edit guide: a backdrop band inset above the bottom edge with a selection
        // colored bar inside it. Hidden (0-size) unless this block's clip is the marked clip.
        var editMark = new FilledRectangleElement(0, 0, 0, 0, new TVFillSolidColor(() => StaticResources.Theme.SurfaceBackdrop), 0);
        // Starts at y 1 inside the band; BindEditMark sets both elements' geometry.
        var editMarkBar = new FilledRectangleElement(0, 1, 0, 0, new TVFillSolidColor(() => StaticResources.Theme.AccentSelection), 0);
        editMark.AddChild(editMarkBar, "bar");
        // Added last so it draws over the other body children.
        rect.AddChild(editMark, "editmark");
        view.EditMark = editMark;
        view.EditMarkBar = editMarkBar;

        // The ghost tail: a waveform drawn past the block's right edge, a sibling of the
        // block body under the body panel.
        var tailGhost = new WaveformElement { RenderMode = host.waveRenderMode };
        tailGhost.Depth = host.DepthGhostTail;
        // Parked far off-screen at zero size until BindTailGhost finds tail wave data.
        tailGhost.ElementTrait<PositionTrait>().Set(new TVVector(-10000, 0));
        tailGhost.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
        // A sibling of the body rather than a child, so it can draw beyond the body's right edge.
        host.bodyPanel.AddChild(tailGhost, "tailghost" + host.blockPool.Count);
        view.TailGhost = tailGhost;

        // Joins the pool only after every child exists; the caller receives the same instance.
        host.blockPool.Add(view);
        return view;
    }

    // ---------- Binding ----------

    public void BindBlock(SequencerView.BlockView view, SequencerBlockVm block,
        int row, float x, float width, float lengthBars)
    {
        // Hidden row: park the block degenerate so nothing of it is drawn.
        if (host.RowIsHidden(row))
        {
            // Clears the generation stamp a full bind writes and zeroes both sizes. BoundBlock and
            // the other fields stay as they were.
            view.BindGeneration = -1;
            // With children clipped to a zero-sized body, none of its detail children show even
            // though they stay attached.
            view.Rect.ClipChildren = true;
            view.Rect.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
            view.TailGhost?.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
            return;
        }

        // Slide-only fast path: the same block keeps its element and only x changes.
        if (SequencerViewMath.CanSlideBoundBlock(host.rebindPanOnly,
                host.mode == SequencerView.DragMode.None, view.BindGeneration, host.bindGeneration,
                ReferenceEquals(view.BoundBlock, block), view.BoundChannel, row,
                view.BoundWidth, width))
        {
            ApplyBlockOpacity(view, DimShownOf(block)); // mid-dim while a selection change is in flight
            var rectPosition = view.Rect.ElementTrait<PositionTrait>();
            // Keeps the current y, because only x can change on this path.
            rectPosition.Set(new TVVector(x, rectPosition.Value().Y));
            // A ghost without data is parked off-screen and must stay there.
            if (view.TailGhost.Data != null)
            {
                var ghostPosition = view.TailGhost.ElementTrait<PositionTrait>();
                ghostPosition.Set(new TVVector(x + width, ghostPosition.Value().Y));
            }
            return;
        }
        // Full bind.
        view.BindGeneration = host.bindGeneration;
        view.BoundChannel = row;
        view.BoundWidth = width;
        view.Rect.ClipChildren = false;
        view.BoundBlock = block;
        ApplyBlockOpacity(view, DimShownOf(block)); // mid-dim while a selection change is in flight
        // Leaves a one-pixel gap above and below, matching the +1 offset on y.
        var height = host.RowHeightOf(row) - 2;
        view.Rect.ElementTrait<PositionTrait>().Set(new TVVector(x, host.RowScreenTop(row) + 1f));
        view.Rect.ElementTrait<SizeTrait>().Set(new TVVector(width, height));
        // Runs before the width test, so even a narrow block can show the mark, provided it is at
        // least 4 px wide.
        BindEditMark(view, block, width, height);

        // Below MinDetailBlockWidth a block is a colored rect, detail children absent.
        var detached = width < host.MinDetailBlockWidth;
        // Detaches or reattaches only when the state flips, so a rebind at a similar width costs
        // no child-list changes.
        if (detached != view.DetailDetached)
        {
            if (detached)
            {
                DetachBlockDetail(view);
            }
            else
            {
                ReattachBlockDetail(view);
            }
            view.DetailDetached = detached;
        }

        // A narrow block gets only its fill, and its tail ghost is parked. It returns before the
        // handles, fades, outline and FX are bound, so those children, already removed, keep
        // whatever they held before.
        if (detached)
        {
            view.Rect.ElementTrait<BorderSizeTrait>().Set(host.borderNone);
            view.Rect.ElementTrait<BackgroundFillTrait>().Set(block.Selected ? host.fillSelected[row] : host.fillNormal[row]);
            view.Rect.Depth = host.DepthBlock;
            view.TailGhost.Data = null;
            var ghostSize = view.TailGhost.ElementTrait<SizeTrait>();
            ghostSize.Set(new TVVector(0, ghostSize.Value().Y));
            var ghostPosition = view.TailGhost.ElementTrait<PositionTrait>();
            ghostPosition.Set(new TVVector(-10000, ghostPosition.Value().Y));
            return;
        }

        // Edge handles only when the block leaves a middle to grab.
        bool handlesFit = width >= host.ClipEdgeHandleWidth * 3f;
        float handleWidth = handlesFit ? host.ClipEdgeHandleWidth : 0f;
        float handleHeight = handlesFit ? height : 0f;
        view.LeftHandle.ElementTrait<PositionTrait>().Set(new TVVector(0, 0));
        view.LeftHandle.ElementTrait<SizeTrait>().Set(new TVVector(handleWidth, handleHeight));
        // The right handle sits flush with the right edge, at width minus the handle width.
        view.RightHandle.ElementTrait<PositionTrait>().Set(new TVVector(handlesFit ? width - host.ClipEdgeHandleWidth : 0, 0));
        view.RightHandle.ElementTrait<SizeTrait>().Set(new TVVector(handleWidth, handleHeight));

        host.BindFades(view, block, width, height, handlesFit);

        // Tile count and last-tile fraction are first worked out over the whole length; an intro
        // replaces them with values for the body alone.
        var tileCount = SequencerViewMath.TileCount(lengthBars, block.TileLengthBars);
        var lastTileFraction = SequencerViewMath.LastTileFraction(lengthBars, block.TileLengthBars);

        // Intro segment: its pixel width, and the tiles counted over the body after it.
        var introLayout = host.IntroLayoutOf(block, lengthBars);
        float introPx = 0f;
        if (introLayout is { } intro)
        {
            if (intro.ShowsIntro && lengthBars > 0f)
            {
                // Intro ticks are converted to bars at 192 per bar. For example, 192 ticks in a
                // 4-bar block 400 px wide give 1 bar and introPx 100, and the tiles are then
                // counted over the remaining 3 bars.
                var introBars = intro.IntroSongTicks / 192.0;
                introPx = Math.Clamp((float)(introBars / lengthBars * width), 0f, width);
                // Floored at a small positive value, so an intro covering the whole block still
                // passes a positive length to the tile math.
                var bodyBars = Math.Max(0.0001, lengthBars - introBars);
                tileCount = SequencerViewMath.TileCount(bodyBars, block.TileLengthBars);
                lastTileFraction = SequencerViewMath.LastTileFraction(bodyBars, block.TileLengthBars);
            }
        }

        var sourceClip = ClipOfBlock(block);
        // A clip with a pattern Id counts as a pattern clip; it can take the mini roll or the
        // pending state.
        var isPatternClip = sourceClip != null && sourceClip.PatternId.HasValue;
        // Row indexes the song's channels only when it is in range; otherwise no channel is found
        // and the mini roll stays off.
        var channelModel = isPatternClip && host.model.Song != null && row < host.model.Song.Channels.Count
            ? host.model.Song.Channels[row] : null;
        // The mini roll needs the global toggle and a channel whose pattern editor is not the
        // sampler kind.
        var miniRollActive = host.GlobalMiniRoll && channelModel != null
            && ChainMath.ChannelPatternEditor(channelModel) != PatternEditorKind.Sampler;
        // A clip with neither a pattern nor a loop key gets the distinct FX-only fill.
        var fxOnly = !isPatternClip && block.Clip != null && !block.LoopKey.HasValue;

        if (miniRollActive)
        {
            // The mini-roll branch turns off the waveform, intro and badge. It shows a border only
            // for a selected block and has no pending state.
            view.Rect.ElementTrait<BorderSizeTrait>().Set(block.Selected ? host.borderSelected : host.borderNone);
            view.Rect.ElementTrait<BorderFillTrait>().Set(host.normalBorderFill);
            view.Rect.ElementTrait<BackgroundFillTrait>().Set(block.Selected ? host.fillSelected[row] : host.fillNormal[row]);
            view.Rect.Depth = host.DepthBlock;
            view.Wave.Data = null;
            view.Wave.GhostData = null;
            BindMiniRoll(view, block, channelModel, width, tileCount, lastTileFraction, height);
            HidePendingBadge(view);
            host.HideIntro(view);
        }
        else
        {
            // Clears the notes but not OverlayNotes; with the size at zero, none of them are
            // drawn.
            view.MiniRoll.Notes.Clear();
            view.MiniRoll.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));

            var cachedWave = default(SequencerView.CachedWave);
            // Left as the default CachedWave with null Data when waves are off or the block has no
            // wave source.
            if (host.wavesEnabled && block.WaveSource.HasValue)
                cachedWave = host.GetWaveData(block.WaveSource.Value, false);

            // A pattern clip whose wave isn't cached yet but whose body the renderer holds
            // is pending.
            PcmBuffer patternBody = default;
            // TryGetPatternBody fills patternBody by ref; only its success result is used here.
            var pending = isPatternClip && cachedWave.Data == null && sourceClip?.PatternId is { } renderPatternId
                && SongRepository.Renderer != null
                && SongRepository.Renderer.TryGetPatternBody(renderPatternId, ref patternBody);

            view.Rect.ElementTrait<BackgroundFillTrait>().Set(fxOnly ? host.fxOnlyBlockFill
                : block.Selected ? host.fillSelected[row] : host.fillNormal[row]);
            view.Rect.Depth = host.DepthBlock;
            view.Wave.Data = cachedWave.Data;
            view.Wave.TileCount = tileCount;
            view.Wave.FirstTileStartFraction = host.ContentStartFraction(block);
            view.Wave.LastTileFraction = lastTileFraction; // partial right edge (loop length isn't a whole number of bars)
            view.Wave.RenderMode = host.waveRenderMode;
            // Tint and size are set only when data exists, so a slot without data keeps its
            // previous tint and size.
            if (cachedWave.Data != null)
            {
                // Wave data flagged SolidBackground is tinted with the block color, which follows
                // selection; other data takes the row's wave tint.
                view.Wave.Tint = cachedWave.Data.SolidBackground
                    ? (block.Selected ? host.blockColorSelected[row] : host.blockColorNormal[row])
                    : host.waveTint[row];
                view.Wave.ElementTrait<SizeTrait>().Set(new TVVector(width, height));
            }

            var tailWave = default(SequencerView.CachedWave);
            // Only a block with more than one tile loads tail data for the ghost strip inside the
            // body.
            if (host.wavesEnabled && tileCount > 1 && block.TailWaveSource.HasValue)
                tailWave = host.GetWaveData(block.TailWaveSource.Value, true);
            view.Wave.GhostData = tailWave.Data;
            // The strip is half a tile wide, capped at 40 px and never under 4 px, then truncated
            // to int. Example: 200 px over 4 tiles gives 25; 20 px over 4 tiles gives 2.5, raised
            // to 4.
            view.Wave.GhostWidthPx = (int)Math.Max(4f, Math.Min(TailGhostMaxWidthPx, width / tileCount * 0.5f));

            host.BindIntro(view, block, introLayout, introPx, width, height, row);

            if (block.Selected)
            {
                view.Rect.ElementTrait<BorderSizeTrait>().Set(host.borderSelected);
                view.Rect.ElementTrait<BorderFillTrait>().Set(host.normalBorderFill);
            }
            else
            {
                // Reserved-space pending border so the glow never reflows the block.
                view.Rect.ElementTrait<BorderSizeTrait>().Set(pending ? host.borderPending : host.borderNone);
                view.Rect.ElementTrait<BorderFillTrait>().Set(pending ? host.pendingBorderFill : host.normalBorderFill);
            }

            BindPendingBadge(view, pending, width);
        }

        // The render-progress mark's pattern and size are stored on the view; this binder does not
        // size the mark itself.
        view.RenderPatternId = block.Clip?.PatternId;
        view.RenderProgressWidth = width;
        view.RenderProgressHeight = height;

        // With the mini roll up, the outline ignores the intro.
        BindLoopOutline(view, block, width, tileCount, lastTileFraction, height, miniRollActive ? 0f : introPx);
        BindTailGhost(view, block, x, width, tileCount, miniRollActive);
        BindTriggerFxIndicators(view, block, width);

        // Ghost overrides run last, after the normal fills and borders, and replace them.
        if (block.IsGhost)
        {
            // A ghost that belongs to a run takes the row's ghost fill; any other ghost takes the
            // FX-only fill.
            view.Rect.ElementTrait<BackgroundFillTrait>().Set(block.IsGhostRun ? host.ghostBlockFill[row] : host.fxOnlyBlockFill);
            view.Rect.ElementTrait<BorderSizeTrait>().Set(host.borderNone);
            if (!block.IsGhostRun)
            {
                // Non-run ghosts get no loop outline.
                view.LoopOutline.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
            }
            // Multiplies whatever tint the wave and intro binds just set, so ghosts show the same
            // colors at reduced strength.
            view.Wave.Tint *= host.GhostWaveAlpha;
            view.IntroWave.Tint *= host.GhostWaveAlpha;
        }

        // Bound last; the isPatternClip argument is not used by the label.
        BindResizeModeLabel(view, block, isPatternClip, width);
    }

    public void BindLoopOutline(SequencerView.BlockView view, SequencerBlockVm block, float width,
        int tiles, float lastTileFraction, int height, float introPx = 0)
    {
        var outline = view.LoopOutline;
        var fill = view.LoopOutlineFill;
        // A hoisted block takes its outline color from its owner row rather than from the channel
        // it is drawn in.
        var ownerRow = block.IsHoisted ? block.OwnerRow : block.Channel;

        // Hidden when the color tables are missing, the owner row falls outside them, or the block
        // is under 3 px in either dimension.
        if (host.blockOutlineColor == null || host.ghostOutlineColor == null
            || ownerRow < 0 || ownerRow >= host.blockOutlineColor.Length
            || width < 3 || height < 3)
        {
            outline.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
            return;
        }

        fill.Color = block.IsGhost ? host.ghostOutlineColor[ownerRow] : host.blockOutlineColor[ownerRow];

        // Computed before the intro test but used only on the no-intro path below.
        var seamCount = block.LoopSeamCount(width, host.MaxLoopSeams, host.MinLoopSeamTileWidth);
        // Allocate the seam array once per pool slot when missing or undersized, then
        // mutate it in place per bind.
        if (fill.Seams == null || fill.Seams.Length < host.MaxLoopSeams)
            fill.Seams = new float[host.MaxLoopSeams];

        if (introPx > 0f) // with an intro, the seams span the body only, starting at the intro's end
        {
            float bodyWidth = width - introPx;
            float tileWidth = SequencerViewMath.TileWidthPx(tiles, lastTileFraction, bodyWidth);
            // With an intro, the first seam marks where the intro ends, and it appears only if
            // both the intro and the body are at least 3 px. More seams follow only when tiles are
            // wide enough, taken from one less than the limit so the total stays within
            // MaxLoopSeams.
            int seams = bodyWidth >= 3f && introPx >= 3f ? 1 : 0;
            if (seams > 0 && tileWidth >= host.MinLoopSeamTileWidth)
                seams += SequencerViewMath.LoopSeamCount(tiles, bodyWidth, host.MaxLoopSeams - 1, host.MinLoopSeamTileWidth);
            for (int i = 0; i < seams; i++)
                fill.Seams[i] = introPx + i * tileWidth;
            fill.SeamCount = seams;
            outline.ElementTrait<PositionTrait>().Set(new TVVector(0, 0));
            outline.ElementTrait<SizeTrait>().Set(new TVVector(width, height));
            return;
        }

        // zero-intro blocks keep the one-seam-per-TILE boundary layout
        float seamTileWidth = SequencerViewMath.TileWidthPx(tiles, lastTileFraction, width);
        for (int i = 0; i < seamCount; i++)
            fill.Seams[i] = (i + 1) * seamTileWidth;
        fill.SeamCount = seamCount;

        outline.ElementTrait<PositionTrait>().Set(new TVVector(0, 0));
        outline.ElementTrait<SizeTrait>().Set(new TVVector(width, height));
    }

    /// <summary>
    /// Metadata-resize label (2x/.5x) — independent of the intro chip (own slot, own edge).
    /// </summary>
    public void BindResizeModeLabel(SequencerView.BlockView view, SequencerBlockVm block,
        bool isPatternClip, float width)
    {
        // A block without a clip uses ratio 1 and so shows no label.
        var tempo = block.Clip is { } ? ClipPlacementMath.TempoRatio(block.Clip) : 1.0;
        // Shown only when the block is at least 16 px wide and the ratio differs from 1 by more
        // than 0.001. The 0.## format gives "2x" for 2 and "0.5x" for 0.5.
        var modeTag = block.Clip is { }
                         && width >= 16f
                         && Math.Abs(tempo - 1.0) > 0.001
            ? $"{tempo:0.##}x"
            : null;
        view.ResizeModeLabel.ElementTrait<FontTrait>().Set(modeTag != null ? host.fontSmall : host.fontHidden);
        // Hiding works by font alone, so the old text stays in the label, unseen.
        if (modeTag != null) view.ResizeModeLabel.ElementTrait<TextTrait>().Set(new TVText(modeTag));
    }

    private void BindMiniRoll(SequencerView.BlockView view, SequencerBlockVm block,
        Channel channel, float width, int tiles, float lastTileFraction, int height)
    {
        var miniRoll = view.MiniRoll;
        // Sized and cleared before the early return, so a block with no notes shows an empty roll
        // instead of stale notes.
        miniRoll.ElementTrait<SizeTrait>().Set(new TVVector(width, height));
        miniRoll.Notes.Clear();
        miniRoll.OverlayNotes.Clear();

        var sourceClip = block.IsGhost ? block.GhostSourceClip : block.Clip;
        // Looks the pattern up by Id in the song's pattern list; a missing pattern leaves only the
        // risen notes.
        var pattern = sourceClip?.PatternId is { } pid ? host.model.Song.Patterns.Find(p => p.Id == pid) : null;
        var risenNotes = RisenNotesFor(block); // descendant clips stacked on the same bars
        if ((pattern == null || pattern.Notes.Count == 0) && risenNotes.Count == 0) return;

        var (minPitch, maxPitch) = GetChannelPitchRange(channel);
        miniRoll.MinPitch = minPitch;
        miniRoll.MaxPitch = maxPitch;
        // Spans the pattern length in beats, at least one bar, so the notes map onto a single tile
        // and repeat across the tiles.
        miniRoll.BeatsVisible = Math.Max(1.0, pattern?.LengthBars ?? 1.0) * PatternBeats.PerBar;
        miniRoll.TileCount = tiles;
        miniRoll.LastTileFraction = lastTileFraction;
        miniRoll.OverlayNoteColor = StaticResources.Theme.AccentSelection;

        // Ghost bodies render their notes as overlay notes; the risen notes always do.
        if (pattern != null)
        {
            foreach (var n in pattern.Notes)
            {
                var rollNote = new MiniRollNote
                {
                    Pitch = n.Pitch, StartBeats = n.StartBeats, LengthBeats = n.LengthBeats,
                    Velocity = n.Velocity, BendOffsets = MiniRollBendOffsets(n),
                };
                // A ghost block's own notes go in the overlay list and take the overlay color; a
                // real block's go in the main list.
                if (block.IsGhost) miniRoll.OverlayNotes.Add(rollNote);
                else miniRoll.Notes.Add(rollNote);
            }
        }
        miniRoll.OverlayNotes.AddRange(risenNotes);
    }

    /// <summary>Notes of the descendant channels' clips that cover this block's bar.</summary>
    private List<MiniRollNote> RisenNotesFor(SequencerBlockVm block)
    {
        var notes = new List<MiniRollNote>();
        // Ghost blocks get no risen notes; an empty list is returned, never null.
        if (host.model.Song == null || block.IsGhost) return notes;
        var owner = host.ChannelAt(block.OwnerRow);
        if (owner == null) return notes;
        var descendants = ChannelTreeMath.DescendantsOf(host.model.Song.Channels, owner);
        if (descendants.Count == 0) return notes;
        foreach (var child in descendants)
        {
            foreach (var clip in child.Clips)
            {
                if (clip.PatternId is not { } pid) continue;
                // A child clip counts when this block's bar lies in its half-open span, with a
                // length below 1 treated as 1 bar. Example: a clip at bar 8 of length 2 covers
                // bars 8 and 9, not 10.
                if (block.Bar < clip.Bar || block.Bar >= clip.Bar + Math.Max(1, clip.LengthBars)) continue;
                var pattern = host.model.Song.Patterns.Find(p => p.Id == pid);
                if (pattern == null) continue;
                foreach (var n in pattern.Notes)
                    notes.Add(new MiniRollNote
                    {
                        Pitch = n.Pitch, StartBeats = n.StartBeats, LengthBeats = n.LengthBeats,
                        Velocity = n.Velocity, BendOffsets = MiniRollBendOffsets(n),
                    });
            }
        }
        return notes;
    }

    private float[] MiniRollBendOffsets(Note note)
    {
        var bend = note.Bend;
        // Null means the note has no bend; the roll draws such notes flat.
        if (bend == null || bend.Count <= 0) return null;
        // Cached per bend list; the sample is recomputed when the note's length no longer matches
        // the length it was sampled for.
        if (!miniRollBendCache.TryGetValue(bend, out var cached) || cached.LengthBeats != note.LengthBeats)
        {
            cached = new MiniRollBend(note.LengthBeats, BendCurve.Sample(bend, note.LengthBeats));
            miniRollBendCache.AddOrUpdate(bend, cached);
        }
        return cached.Offsets;
    }

    private (float Min, float Max) GetChannelPitchRange(Channel channel)
    {
        // Computed over all the song's patterns the first time a channel Id is asked for, then
        // read from the host's cache on later binds.
        if (!host.miniRollPitchRangeCache.TryGetValue(channel.Id, out var range))
        {
            range = ChannelPitchRangeMath.ComputePitchRange(channel, host.model.Song.Patterns);
            host.miniRollPitchRangeCache[channel.Id] = range;
        }
        return range;
    }

    private void BindPendingBadge(SequencerView.BlockView view, bool pending, float width)
    {
        // The 8×8 badge sits 2 px in from the top-right corner and appears only on blocks at least
        // 14 px wide.
        if (pending && width >= 14)
        {
            view.PendingBadge.ElementTrait<SizeTrait>().Set(new TVVector(8, 8));
            view.PendingBadge.ElementTrait<PositionTrait>().Set(new TVVector(width - 8 - 2, 2));
            view.PendingBadge.ElementTrait<BackgroundFillTrait>().Set(host.pendingBadgeFill);
        }
        else view.PendingBadge.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
    }

    private void HidePendingBadge(SequencerView.BlockView view)
    {
        view.PendingBadge.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
    }

    private static void HideEditMark(SequencerView.BlockView view)
    {
        view.EditMark.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
        view.EditMarkBar.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
    }

    public void BindEditMark(SequencerView.BlockView view, SequencerBlockVm block, float width, float height)
    {
        // Only a real (non-ghost) block whose clip is the marked clip wears the mark.
        var marked = host.markedClipId is { } markedId
            && !block.IsGhost
            && block.Clip != null
            && block.Clip.Id == markedId;
        if (!marked || width < 4f)
        {
            HideEditMark(view);
            return;
        }

        // Blocks 12 px and wider get a 3-px inset on both sides. Example: width 40 gives a 34-px
        // band, a 32-px bar inside it, and a top at height − 7, leaving 1 px below the band.
        var inset = width >= 12f ? 3f : 0f;
        view.EditMark.ElementTrait<PositionTrait>().Set(new TVVector(inset, height - EditMarkHeight - 3f));
        view.EditMark.ElementTrait<SizeTrait>().Set(new TVVector(width - inset * 2f, 6f));
        view.EditMarkBar.ElementTrait<PositionTrait>().Set(new TVVector(1f, 1f));
        view.EditMarkBar.ElementTrait<SizeTrait>().Set(new TVVector(Math.Max(0f, width - inset * 2f - 2f), EditMarkHeight));
    }

    private void BindTailGhost(SequencerView.BlockView view, SequencerBlockVm block, float x, float width,
        int tiles, bool miniRollActive)
    {
        var ghost = view.TailGhost;
        // No waves, an active mini roll or no tail source: the ghost is collapsed to zero width
        // but keeps its position.
        if (!host.wavesEnabled || miniRollActive || !block.TailWaveSource.HasValue)
        {
            ghost.Data = null;
            var size = ghost.ElementTrait<SizeTrait>();
            size.Set(new TVVector(0, size.Value().Y));
            return;
        }

        var cached = host.GetWaveData(block.TailWaveSource.Value, true);
        if (cached.Data == null)
        {
            ghost.Data = null;
            var size = ghost.ElementTrait<SizeTrait>();
            size.Set(new TVVector(0, size.Value().Y));
            return;
        }

        // Half a tile wide, capped at 40 px, with the tile count floored at 1 against division by
        // zero; unlike the strip inside the body, there is no 4-px minimum.
        var ghostWidth = Math.Min(TailGhostMaxWidthPx, width / Math.Max(1, tiles) * 0.5f);
        // Uses the block's own channel for y and height, whereas BindBlock positions the body by
        // the row it was given.
        ghost.ElementTrait<PositionTrait>().Set(new TVVector(x + width, host.RowScreenTop(block.Channel) + 1f));
        ghost.ElementTrait<SizeTrait>().Set(new TVVector(ghostWidth, host.RowHeightOf(block.Channel) - 2));
        ghost.Data = cached.Data;
        ghost.Tint = Color.White * 0.5f;
    }

    public void BindTriggerFxIndicators(SequencerView.BlockView view, SequencerBlockVm block, float width)
    {
        var clip = block.Clip;
        // Detaches once and then skips the work on later binds while the flag stays set.
        if (!HasAnyTriggerFx(clip))
        {
            if (!view.FxIndicatorsDetached)
            {
                DetachFxIndicators(view);
                view.FxIndicatorsDetached = true;
            }
            return;
        }
        if (view.FxIndicatorsDetached)
        {
            ReattachFxIndicators(view);
            view.FxIndicatorsDetached = false;
        }

        // Splits one bar into four: the width per bar, from the block's length floored at 1 bar,
        // divided by 4. Example: 160 px over 2 bars gives 20-px quarters, which lie side by side
        // from x 0.
        float quarterWidth = width / Math.Max(1, block.LengthBars) / 4f;
        float rowHeight = host.RowHeightOf(block.Channel) - 2;
        for (var q = 0; q < 4; q++)
        {
            var fxList = clip != null && q < clip.QuarterTriggerFx.Length ? clip.QuarterTriggerFx[q] : null;
            // Quarters narrower than 2 px show no layers; otherwise at most MaxFxStackPerQuarter
            // of the list are shown.
            var stack = fxList != null && quarterWidth >= 2f ? Math.Min(fxList.Count, MaxFxStackPerQuarter) : 0;
            // Shown layers split the row height evenly: 38 px with three layers gives about 12.7
            // px each.
            var layerHeight = stack > 0 ? rowHeight / stack : 0f;
            for (var s = 0; s < MaxFxStackPerQuarter; s++)
            {
                var indicator = view.FxQuarters[q][s];
                var label = view.FxLabels[q][s];
                // Every unused slot in the grid is collapsed each bind, so no indicator keeps an
                // older, taller stack.
                if (s >= stack)
                {
                    indicator.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
                    indicator.ElementTrait<BorderSizeTrait>().Set(host.borderNone);
                    label.ElementTrait<FontTrait>().Set(host.fontHidden);
                    continue;
                }

                var (fill, border, text) = FxGlyphFor(fxList[s].EffectId, fxList[s].Param);
                indicator.ElementTrait<PositionTrait>().Set(new TVVector(q * quarterWidth, s * layerHeight));
                indicator.ElementTrait<SizeTrait>().Set(new TVVector(quarterWidth, layerHeight));
                indicator.ElementTrait<BackgroundFillTrait>().Set(fill);
                indicator.ElementTrait<BorderSizeTrait>().Set(FxBorderSize);
                indicator.ElementTrait<BorderFillTrait>().Set(border);

                // The label shows only if the layer is at least 10 px tall and the text, measured
                // in the small font, fits the quarter width; otherwise the hidden font is set but
                // the text is still written.
                var labelFits = layerHeight >= 10f
                    && StaticResources.FontManager.MeasureSdfText(host.fontSmall, text).X <= quarterWidth;
                label.ElementTrait<FontTrait>().Set(labelFits ? host.fontSmall : host.fontHidden);
                label.ElementTrait<TextTrait>().Set(new TVText(text));
                var labelSize = label.ElementTrait<SizeTrait>();
                labelSize.Set(new TVVector(quarterWidth, labelSize.Value().Y));
                // Centers the 12-px label in the layer, pinned to the top when the layer is
                // shorter than 12 px.
                label.ElementTrait<PositionTrait>().Set(new TVVector(0, Math.Max(0f, layerHeight / 2f - 6f)));
            }
        }
    }

    private static (TVFillSolidColor Fill, TVBorderColorFill Border, string Text) FxGlyphFor(int effectId, int param)
    {
        // This Id picks its label from the param, and any param other than 0, 1 or 2 gets the last
        // label; all of them use the in-place colors.
        if (effectId == 80)
        {
            var text = param switch
            {
                0 => "CLP",
                1 => "FLNG",
                2 => "CHRS",
                _ => "INPL",
            };
            return (FxInPlaceFill, FxInPlaceBorder, text);
        }
        if (!FxGlyphs.TryGetValue(effectId, out var glyph))
            return (FxVolumeFill, FxVolumeBorder, "FX");
        return glyph;
    }

    public void DeactivateBlock(SequencerView.BlockView view)
    {
        // Clearing BoundBlock drops the slot out of dimming updates and makes the next bind a full
        // one.
        view.BoundBlock = null;
        view.Rect.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
        var rectPosition = view.Rect.ElementTrait<PositionTrait>();
        // Moved far off-screen as well as zeroed, keeping the current y.
        rectPosition.Set(new TVVector(-10000, rectPosition.Value().Y));
        view.Wave.Data = null;
        view.Wave.GhostData = null;
        view.Wave.TileCount = 1;
        view.Wave.LastTileFraction = 1f;
        host.HideIntro(view);
        view.TailGhost.Data = null;
        var ghostSize = view.TailGhost.ElementTrait<SizeTrait>();
        ghostSize.Set(new TVVector(0, ghostSize.Value().Y));
        var ghostPosition = view.TailGhost.ElementTrait<PositionTrait>();
        ghostPosition.Set(new TVVector(-10000, ghostPosition.Value().Y));
        view.MiniRoll.Notes.Clear();
        view.MiniRoll.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
        HidePendingBadge(view);
        HideEditMark(view);
        view.ResizeModeLabel.ElementTrait<FontTrait>().Set(host.fontHidden);
        view.LeftHandle.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
        view.RightHandle.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
        // Collapses all twelve indicators and hides their labels, whatever the detach flag says.
        foreach (var indicator in view.FxQuarters.SelectMany(q => q))
            indicator.ElementTrait<SizeTrait>().Set(new TVVector(0, 0));
        foreach (var label in view.FxLabels.SelectMany(q => q))
            label.ElementTrait<FontTrait>().Set(host.fontHidden);
    }

    // ---------- Trigger-FX glyphs ----------

    private static readonly TVInt FxBorderSize = new TVInt(1);
    /// <summary>
    /// Each group of effects shares one color, used at full strength for borders and scaled by
    /// FxIndicatorAlpha for fills.
    /// </summary>
    private static readonly Color FxPitchColor = new Color(229, 220, 25);
    private static readonly Color FxSliceColor = new Color(255, 0, 0);
    private static readonly Color FxTimeColor = new Color(86, 168, 255);
    private static readonly Color FxInPlaceColor = new Color(255, 0, 225);
    private static readonly Color FxVolumeColor = new Color(25, 229, 36);
    private static readonly TVFillSolidColor FxPitchFill = new TVFillSolidColor(FxPitchColor * FxIndicatorAlpha);
    private static readonly TVFillSolidColor FxSliceFill = new TVFillSolidColor(FxSliceColor * FxIndicatorAlpha);
    private static readonly TVFillSolidColor FxTimeFill = new TVFillSolidColor(FxTimeColor * FxIndicatorAlpha);
    private static readonly TVFillSolidColor FxInPlaceFill = new TVFillSolidColor(FxInPlaceColor * FxIndicatorAlpha);
    private static readonly TVFillSolidColor FxVolumeFill = new TVFillSolidColor(FxVolumeColor * FxIndicatorAlpha);
    private static readonly TVBorderColorFill FxPitchBorder = new TVBorderColorFill(FxPitchColor);
    private static readonly TVBorderColorFill FxSliceBorder = new TVBorderColorFill(FxSliceColor);
    private static readonly TVBorderColorFill FxTimeBorder = new TVBorderColorFill(FxTimeColor);
    private static readonly TVBorderColorFill FxInPlaceBorder = new TVBorderColorFill(FxInPlaceColor);
    private static readonly TVBorderColorFill FxVolumeBorder = new TVBorderColorFill(FxVolumeColor);

    /// <summary>
    /// Maps an effect Id to its fill, border and label; FxGlyphFor handles one Id separately and
    /// falls back for Ids missing here.
    /// </summary>
    private static readonly Dictionary<int, (TVFillSolidColor Fill, TVBorderColorFill Border, string Text)> FxGlyphs = new()
    {
        [0] = (FxPitchFill, FxPitchBorder, "TNDN"),
        [1] = (FxPitchFill, FxPitchBorder, "TNUP"),
        [3] = (FxPitchFill, FxPitchBorder, "NATV"),
        [10] = (FxSliceFill, FxSliceBorder, "RT X2"),
        [11] = (FxSliceFill, FxSliceBorder, "RT X4"),
        [19] = (FxSliceFill, FxSliceBorder, "RT X8"),
        [12] = (FxSliceFill, FxSliceBorder, "STR"),
        [13] = (FxSliceFill, FxSliceBorder, "SHF 1"),
        [14] = (FxSliceFill, FxSliceBorder, "SHF 2"),
        [15] = (FxSliceFill, FxSliceBorder, "SEG 1"),
        [16] = (FxSliceFill, FxSliceBorder, "SEG 2"),
        [17] = (FxSliceFill, FxSliceBorder, "SEG 3"),
        [18] = (FxSliceFill, FxSliceBorder, "SEG 4"),
        [20] = (FxSliceFill, FxSliceBorder, "SSL 1.5"),
        [21] = (FxSliceFill, FxSliceBorder, "SSL 2.5"),
        [22] = (FxSliceFill, FxSliceBorder, "SSL 3.5"),
        [23] = (FxSliceFill, FxSliceBorder, "SSL 4.5"),
        [40] = (FxTimeFill, FxTimeBorder, "STP"),
        [41] = (FxTimeFill, FxTimeBorder, "SLO"),
        [42] = (FxTimeFill, FxTimeBorder, "On"),
        [43] = (FxTimeFill, FxTimeBorder, "WIK"),
        [44] = (FxTimeFill, FxTimeBorder, "FW"),
        [45] = (FxTimeFill, FxTimeBorder, "DBL UP"),
        [46] = (FxTimeFill, FxTimeBorder, "DBL DN1"),
        [47] = (FxTimeFill, FxTimeBorder, "DBL DN2"),
        [48] = (FxTimeFill, FxTimeBorder, "REV"),
        [60] = (FxVolumeFill, FxVolumeBorder, "MUTE"),
        [61] = (FxVolumeFill, FxVolumeBorder, "TRNC"),
    };

    /// <summary>
    /// Bend offsets sampled for one note length; LengthBeats lets MiniRollBendOffsets see when a
    /// cached sample is out of date.
    /// </summary>
    private sealed record MiniRollBend(double LengthBeats, float[] Offsets);
}
