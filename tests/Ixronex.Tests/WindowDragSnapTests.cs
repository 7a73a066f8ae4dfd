/*
 * Exercises drag-snapping at two levels. A DragSnapStateMachine is driven by hand through begin,
 * classify, modifier, shift, move-end and commit events, and each call's returned action list is
 * compared exactly, in order, with the expected actions. Static DragSnapService helpers are also
 * checked as they turn raw modifier samples and window rectangles into modifier states and drag
 * kinds. Most state-machine tests start from Moving, so later events see a grid already shown.
 */
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Services.DragSnap;
using Ixronex.Tests.TestSupport;
using Xunit;
using A = Ixronex.Services.DragSnap.DragSnapAction;

namespace Ixronex.Tests;

public class WindowDragSnapTests
{
    /// <summary>
    /// Builds one cell; the monitor defaults to 0, so most tests stay on a single monitor.
    /// </summary>
    private static CellSpan Cell(int col, int row, int mon = 0) => new(mon, col, row);

    /// <summary>
    /// Asserts its own setup steps, so a failure here points at arming or classification rather
    /// than at the test that called it.
    /// </summary>
    private static DragSnapStateMachine Moving()
    {
        var sm = new DragSnapStateMachine();
        sm.Begin();
        Assert.Equal(DragSnapState.Armed, sm.State);
        Assert.Equal(new A[] { new A.ShowGrid() }, sm.Classify(DragKind.Move));
        return sm;
    }

    [Fact]
    public void Move_with_the_modifier_held_commits_the_box_from_anchor_to_cursor()
    {
        var sm = Moving();

        // Pressing the modifier anchors a one-cell box at (2,1); moving to (0,0) stretches it back
        // to column 0 and row 0, three columns by two rows, covering anchor and cursor.
        Assert.Equal(new A[] { new A.ShowSpan(new(0, 2, 1, 1, 1)) }, sm.ModifierPressed(Cell(2, 1)));
        Assert.Equal(DragSnapState.SpanSelecting, sm.State);
        Assert.Equal(new A[] { new A.ShowSpan(new(0, 0, 0, 3, 2)) }, sm.UpdateCursor(Cell(0, 0)));
        // A cursor on another monitor cannot span with the anchor: only its own cell.
        Assert.Equal(new A[] { new A.ShowSpan(new(1, 0, 0, 1, 1)) }, sm.UpdateCursor(Cell(0, 0, mon: 1)));

        // Releasing at (1,0) with anchor (2,1) commits columns 1 to 2 and rows 0 to 1, and
        // HideOverlay must come before RequestCommit.
        Assert.Equal(new A[] { new A.HideOverlay(), new A.RequestCommit(new(0, 1, 0, 2, 2)) }, sm.ModifierReleased(Cell(1, 0)));
        Assert.True(sm.IsCommitInFlight);
        // The move-end that follows the commit's own SetWindowPos is ignored.
        Assert.Empty(sm.MoveSizeEnded(Cell(1, 0)));
        // Only a successful completion finishes the drag and marks it committed.
        Assert.Equal(new A[] { new A.Finish() }, sm.CommitCompleted(true));
        Assert.True(sm.IsCommitted);
    }

    [Fact]
    public void Right_button_or_ctrl_is_the_modifier_and_a_tap_between_polls_is_not_lost()
    {
        // The last two arguments are the two modifier samples, and either one alone counts as held
        // or tapped.
        const short down = unchecked((short)0x8000), tapped = 1;

        Assert.True(DragSnapService.ResolveModifierSample(false, down, 0).IsDown);
        Assert.True(DragSnapService.ResolveModifierSample(false, 0, down).IsDown);
        Assert.False(DragSnapService.ResolveModifierSample(false, 0, 0).IsDown);

        Assert.True(DragSnapService.ResolveModifierSample(false, tapped, 0).WasTappedBetweenPolls);
        Assert.True(DragSnapService.ResolveModifierSample(false, 0, tapped).WasTappedBetweenPolls);
        // A press from before the drag, or the release of a held modifier, is no tap.
        Assert.False(DragSnapService.ResolveModifierSample(false, tapped, 0, isFirstSampleOfDrag: true).WasTappedBetweenPolls);
        Assert.False(DragSnapService.ResolveModifierSample(true, tapped, 0).WasTappedBetweenPolls);
    }

    [Fact]
    public void Releasing_the_mouse_commits_only_a_span_the_modifier_started()
    {
        var plain = Moving();
        // With no span started, move-end cancels, and a later Cancel returns nothing because the
        // drag is already over.
        Assert.Equal(new A[] { new A.HideOverlay(), new A.Finish() }, plain.MoveSizeEnded(Cell(1, 1)));
        Assert.Equal(DragSnapState.Cancelled, plain.State);
        Assert.Empty(plain.Cancel());

        // Drivers may deliver the move-end before the modifier's release: the span still commits.
        var spanning = Moving();
        spanning.ModifierPressed(Cell(0, 0));
        Assert.Equal(new A[] { new A.HideOverlay(), new A.RequestCommit(new(0, 0, 0, 2, 1)) }, spanning.MoveSizeEnded(Cell(1, 0)));
    }

    [Fact]
    public void A_release_off_the_grid_or_a_failed_commit_returns_to_moving_and_then_cancels()
    {
        var sm = Moving();
        sm.ModifierPressed(Cell(0, 0));
        // A null cell means the cursor is off the grid: the highlight clears but the drag keeps
        // moving, so the modifier can start a new span.
        Assert.Equal(new A[] { new A.ClearHighlight() }, sm.ModifierReleased(null));
        Assert.Equal(DragSnapState.Moving, sm.State);

        sm.ModifierPressed(Cell(0, 0));
        sm.ModifierReleased(Cell(1, 1));
        // A failed commit emits nothing and drops the pending target, so the next move-end cancels
        // as a plain move.
        Assert.Empty(sm.CommitCompleted(false));
        Assert.Equal(DragSnapState.Moving, sm.State);
        Assert.Null(sm.PendingTarget);
        Assert.Equal(new A[] { new A.HideOverlay(), new A.Finish() }, sm.MoveSizeEnded(Cell(1, 1)));
    }

    [Fact]
    public void Shift_hides_the_grid_and_its_release_resumes_the_classified_mode()
    {
        var sm = Moving();
        sm.ModifierPressed(Cell(0, 0));
        Assert.Equal(new A[] { new A.HideOverlay() }, sm.ShiftChanged(true));
        Assert.Equal(DragSnapState.Suppressed, sm.State);
        Assert.Equal(new A[] { new A.ShowGrid() }, sm.ShiftChanged(false));
        Assert.Equal(DragSnapState.Moving, sm.State);

        var resize = new DragSnapStateMachine();
        resize.Begin();
        resize.Classify(DragKind.ResizeRight);
        // During a resize the modifier starts no span, yet releasing shift still restores
        // ResizeTracking.
        Assert.Empty(resize.ModifierPressed(Cell(0, 0)));
        resize.ShiftChanged(true);
        Assert.Equal(new A[] { new A.ShowGrid() }, resize.ShiftChanged(false));
        Assert.Equal(DragSnapState.ResizeTracking, resize.State);

        var unclassified = new DragSnapStateMachine();
        // Shift before Begin, or before Classify, yields no actions and leaves the machine Armed.
        Assert.Empty(unclassified.ShiftChanged(true));
        unclassified.Begin();
        unclassified.ShiftChanged(true);
        Assert.Empty(unclassified.ShiftChanged(false));
        Assert.Equal(DragSnapState.Armed, unclassified.State);
    }

    [Fact]
    public void The_drag_kind_follows_which_window_edges_moved()
    {
        var start = WindowLayout.Rect(100, 100, 400, 300);

        // A 2-pixel shift stays Unknown, while a shift of 50 by 20 with the same size counts as a
        // move.
        Assert.Equal(DragKind.Unknown, DragSnapService.DetectDragKind(start, WindowLayout.Rect(102, 98, 400, 300)));
        Assert.Equal(DragKind.Move, DragSnapService.DetectDragKind(start, WindowLayout.Rect(150, 120, 400, 300)));
        // The left edge goes from 100 to 70 while the width grows by 30, so the right edge stays
        // at 500 and only the left edge moved.
        Assert.Equal(DragKind.ResizeLeft, DragSnapService.DetectDragKind(start, WindowLayout.Rect(70, 100, 430, 300)));
        Assert.Equal(DragKind.ResizeBottomRight, DragSnapService.DetectDragKind(start, WindowLayout.Rect(100, 100, 450, 340)));

        // An edge drag upgrades only to a corner that contains that edge; ResizeTopRight lacks the
        // left edge, so ResizeLeft stays.
        Assert.Equal(DragKind.ResizeBottomLeft, DragSnapService.UpgradeToCorner(DragKind.ResizeLeft, DragKind.ResizeBottomLeft));
        Assert.Equal(DragKind.ResizeLeft, DragSnapService.UpgradeToCorner(DragKind.ResizeLeft, DragKind.ResizeTopRight));
    }
}
