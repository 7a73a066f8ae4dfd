namespace Ixronex.Services.DragSnap;

/// <summary>
/// Drives one drag gesture from Begin to a terminal Committed or Cancelled state; every method
/// returns the overlay actions to run and an empty list when the event does not apply to the
/// current state.
/// </summary>
public sealed class DragSnapStateMachine
{
    public DragSnapState State { get; private set; }
    public DragKind Kind { get; private set; }
    public Models.CellSpan? CurrentCell { get; private set; }
    public Models.CellSpan? AnchorCell { get; private set; }
    public Models.CellSpan? PendingTarget { get; private set; }

    /// <summary>Whether the modifier ever went down during this gesture (used to disambiguate an
    /// in-flight release path from the synthesized release on MouseUp cancellation).</summary>
    public bool ModifierWasPressed { get; private set; }

    public bool IsCommitInFlight => State == DragSnapState.CommitPending;
    public bool IsCommitted => State == DragSnapState.Committed;

    public IReadOnlyList<DragSnapAction> Begin()
    {
        // Clears kind, cells, anchor and the modifier flag so nothing from a previous gesture
        // leaks into this one.
        Reset();
        State = DragSnapState.Armed;
        return Array.Empty<DragSnapAction>();
    }

    public IReadOnlyList<DragSnapAction> Classify(DragKind kind)
    {
        // Only the first classification after Begin counts; later calls and an Unknown kind leave
        // the state Armed with no overlay.
        if (State != DragSnapState.Armed || kind == DragKind.Unknown)
            return Array.Empty<DragSnapAction>();

        Kind = kind;
        if (kind == DragKind.Move)
        {
            State = DragSnapState.Moving;
            return [new DragSnapAction.ShowGrid()];
        }

        // Every non-Move kind is tracked as a resize; there is no span selection along this path.
        State = DragSnapState.ResizeTracking;
        return [new DragSnapAction.ShowGrid()];
    }

    public IReadOnlyList<DragSnapAction> UpdateCursor(Models.CellSpan? cell)
    {
        CurrentCell = cell;
        // While moving, a null cell is sent so the overlay shows no single-cell highlight even
        // though the cursor cell is recorded.
        if (State == DragSnapState.Moving)
            return [new DragSnapAction.ShowCell(null)];

        // The span is redrawn only once both anchor and cursor cell are known; otherwise the last
        // highlight stays.
        if (State == DragSnapState.SpanSelecting && AnchorCell is not null && cell is not null)
            return [new DragSnapAction.ShowSpan(BuildTarget(AnchorCell.Value, cell.Value))];

        return Array.Empty<DragSnapAction>();
    }

    public IReadOnlyList<DragSnapAction> ModifierPressed(Models.CellSpan? cell)
    {
        if (State != DragSnapState.Moving)
            return Array.Empty<DragSnapAction>();

        ModifierWasPressed = true;
        CurrentCell = cell;
        // Anchor is the cell under the cursor; until the first move produces a delta, the
        // bounding box is exactly that single cell.
        AnchorCell = cell;
        State = DragSnapState.SpanSelecting;
        // With no cell under the cursor the state still becomes SpanSelecting, and ResolveTarget
        // later falls back to the release cell.
        return cell is null
            ? Array.Empty<DragSnapAction>()
            : [new DragSnapAction.ShowSpan(new Models.CellSpan(cell.Value.MonitorIdx, cell.Value.Col, cell.Value.Row, 1, 1))];
    }

    public IReadOnlyList<DragSnapAction> ModifierReleased(Models.CellSpan? cell)
    {
        CurrentCell = cell;
        if (State != DragSnapState.SpanSelecting)
            return Array.Empty<DragSnapAction>();

        // A release with no cell under the cursor drops the selection and returns to plain moving
        // instead of committing.
        var target = ResolveTarget(cell);
        if (target is null)
        {
            State = DragSnapState.Moving;
            AnchorCell = null;
            return [new DragSnapAction.ClearHighlight()];
        }

        PendingTarget = target;
        State = DragSnapState.CommitPending;
        return [new DragSnapAction.HideOverlay(), new DragSnapAction.RequestCommit(target.Value)];
    }

    public IReadOnlyList<DragSnapAction> ShiftChanged(bool isDown)
    {
        if (isDown)
        {
            // Shift is ignored once the gesture is over or not started; in any live state it
            // discards a pending target.
            if (State is DragSnapState.Idle or DragSnapState.Cancelled or DragSnapState.Committed)
                return Array.Empty<DragSnapAction>();
            State = DragSnapState.Suppressed;
            PendingTarget = null;
            return [new DragSnapAction.HideOverlay()];
        }

        if (State != DragSnapState.Suppressed)
            return Array.Empty<DragSnapAction>();

        // Shift release resumes the mode that was chosen by Classify; a gesture that was never
        // classified goes back to Armed and shows no grid.
        State = Kind switch
        {
            DragKind.Move => DragSnapState.Moving,
            DragKind.Unknown => DragSnapState.Armed,
            _ => DragSnapState.ResizeTracking,
        };
        return State == DragSnapState.Armed ? Array.Empty<DragSnapAction>() : [new DragSnapAction.ShowGrid()];
    }

    public IReadOnlyList<DragSnapAction> MoveSizeEnded(Models.CellSpan? cell)
    {
        CurrentCell = cell;
        if (State is DragSnapState.Idle or DragSnapState.Committed or DragSnapState.Cancelled)
            return Array.Empty<DragSnapAction>();

        // If we're in the middle of an async commit, MoveSizeEnd is just the tail of our own
        // SetWindowPos(SWP_ASYNCWINDOWPOS). Ignore it; CommitCompleted will finalize.
        if (State == DragSnapState.CommitPending)
            return Array.Empty<DragSnapAction>();

        // Spanning before MoveSizeEnd happens? Ordering isn't guaranteed: many drivers fire
        // MoveSizeEnd on the same message-pump tick as PreviewKeyDown, so the user's intent is
        // already "span" by the time the move-end message arrives. Honor it.
        if (State == DragSnapState.SpanSelecting && ModifierWasPressed)
        {
            var span = ResolveTarget(cell);
            if (span is not null)
            {
                PendingTarget = span;
                State = DragSnapState.CommitPending;
                return [new DragSnapAction.HideOverlay(), new DragSnapAction.RequestCommit(span.Value)];
            }
        }

        // User released the mouse without pressing the modifier (MoveSizeEnd path); finish via
        // normal grid snapping.
        State = DragSnapState.Cancelled;
        return [new DragSnapAction.HideOverlay(), new DragSnapAction.Finish()];
    }

    public IReadOnlyList<DragSnapAction> CommitCompleted(bool succeeded)
    {
        if (State != DragSnapState.CommitPending)
            return Array.Empty<DragSnapAction>();

        if (succeeded)
        {
            State = DragSnapState.Committed;
            return [new DragSnapAction.Finish()];
        }

        // SetWindowPos or rule persistence failed. Drop the pending target and return to a state
        // where a subsequent MoveSizeEnd can finish cleanly without retrying the bad commit.
        PendingTarget = null;
        AnchorCell = null;
        // Returning to Moving means the next MoveSizeEnded cancels with Finish, because
        // ModifierWasPressed alone no longer leads to a commit.
        State = DragSnapState.Moving;
        return Array.Empty<DragSnapAction>();
    }

    public IReadOnlyList<DragSnapAction> Cancel()
    {
        // Committed is not excluded, so cancelling after a commit still emits HideOverlay and
        // Finish.
        if (State is DragSnapState.Idle or DragSnapState.Cancelled)
            return Array.Empty<DragSnapAction>();
        State = DragSnapState.Cancelled;
        PendingTarget = null;
        return [new DragSnapAction.HideOverlay(), new DragSnapAction.Finish()];
    }

    private Models.CellSpan? ResolveTarget(Models.CellSpan? cell)
    {
        if (cell is null) return null;
        // No anchor yet means the modifier went down without ever observing a cell (e.g. cursor
        // outside the active monitor). Fall back to a single cell at the release position.
        if (AnchorCell is null) return new Models.CellSpan(cell.Value.MonitorIdx, cell.Value.Col, cell.Value.Row, 1, 1);
        return BuildTarget(AnchorCell.Value, cell.Value);
    }

    internal static Models.CellSpan BuildTarget(Models.CellSpan anchor, Models.CellSpan current)
    {
        // A cursor on another monitor cannot span with the anchor, so the result is just the
        // single current cell.
        if (anchor.MonitorIdx != current.MonitorIdx)
            return new Models.CellSpan(current.MonitorIdx, current.Col, current.Row, 1, 1);

        var col = Math.Min(anchor.Col, current.Col);
        var row = Math.Min(anchor.Row, current.Row);
        var right = Math.Max(anchor.Col, current.Col);
        var bottom = Math.Max(anchor.Row, current.Row);
        // Normalises the box whichever way the cursor moved: anchor (3,1) and cursor (1,2) give
        // column 1, row 1, width 3, height 2.
        return new Models.CellSpan(anchor.MonitorIdx, col, row, right - col + 1, bottom - row + 1);
    }

    private void Reset()
    {
        State = DragSnapState.Idle;
        Kind = DragKind.Unknown;
        CurrentCell = null;
        AnchorCell = null;
        PendingTarget = null;
        ModifierWasPressed = false;
    }
}
