namespace Ixronex.Models;

// Saved as numbers by the capture queue: append new members only.

/// <summary>Which edge of an agent run asked for a capture.</summary>
public enum CapturePhase
{
    Started,
    Completed
}

/// <summary>Where a capture intent stands.</summary>
public enum CaptureIntentState
{
    Deferred,
    Running,
    Captured,
    Uploaded,
    Expired
}

/// <summary>Where the AI title of a capture stands; None = not started.</summary>
public enum TerminalTitleState
{
    None,
    Running,
    Retry,
    Generated,
    Failed
}
