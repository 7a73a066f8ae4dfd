/*
 * The drag-snap state machine returns lists of these commands from each event method, for its
 * caller to carry out in order.
 */
namespace Ixronex.Services.DragSnap;

public abstract record DragSnapAction
{
    public sealed record ShowGrid : DragSnapAction;
    public sealed record ShowCell(Models.CellSpan? Cell) : DragSnapAction;
    public sealed record ShowSpan(Models.CellSpan Span) : DragSnapAction;
    public sealed record ClearHighlight : DragSnapAction;
    public sealed record HideOverlay : DragSnapAction;
    /// <summary>
    /// Follows HideOverlay; the machine then waits in CommitPending until CommitCompleted reports
    /// the outcome.
    /// </summary>
    public sealed record RequestCommit(Models.CellSpan Target) : DragSnapAction;
    public sealed record Finish : DragSnapAction;
}
