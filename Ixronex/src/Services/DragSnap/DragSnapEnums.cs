namespace Ixronex.Services.DragSnap;

/// <summary>Which edge or corner a window drag moves.</summary>
public enum DragKind
{
    Unknown,
    Move,
    ResizeLeft,
    ResizeRight,
    ResizeTop,
    ResizeBottom,
    ResizeTopLeft,
    ResizeTopRight,
    ResizeBottomLeft,
    ResizeBottomRight
}

/// <summary>State of one drag-snap gesture.</summary>
public enum DragSnapState
{
    Idle,
    Armed,
    Moving,
    ResizeTracking,
    SpanSelecting,
    CommitPending,
    Committed,
    Cancelled,
    Suppressed
}
