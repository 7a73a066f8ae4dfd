using System;

namespace Ixronex.Models;

/// <summary>
/// Named terminal title-capture intent. Carries the idempotency key
/// (TabId + RunId), the capture phase and the request timestamp, plus the
/// per-attempt retry state of the content and title captures.
/// </summary>
public sealed record TerminalCaptureIntent
{
    /// <summary>Idempotency key half 1: owning tab identifier.</summary>
    public required string TabId { get; init; } = "";

    /// <summary>Idempotency key half 2: per-PowerShell-process run counter.</summary>
    public required string RunId { get; init; } = "";

    /// <summary>
    /// Phase, RequestedAtUtc, BaseTitle and Kind are init-only; state and retry fields stay
    /// settable as the intent moves on.
    /// </summary>
    public CapturePhase Phase { get; init; }

    public DateTime RequestedAtUtc { get; init; }

    public DateTime LatestStateAtUtc { get; set; } // Timestamp of the latest state transition.
    public CaptureIntentState State { get; set; }

    /// <summary>
    /// Attempts for the content capture; TitleAttemptCount counts title attempts separately.
    /// </summary>
    public int AttemptCount { get; set; }

    /// <summary>
    /// Null when no retry is scheduled.
    /// </summary>
    public DateTime? NextAttemptAtUtc { get; set; }

    public string LastReason { get; set; } = "";

    public string BaseTitle { get; init; } = "";

    public string Kind { get; init; } = "";

    /// <summary>Captured viewport text.</summary>
    public string CapturedContent { get; set; } = "";

    /// <summary>Captured-at UTC timestamp for diagnostics.</summary>
    public DateTime? CapturedAtUtc { get; set; }

    /// <summary>
    /// Set once the captured content has been uploaded.
    /// </summary>
    public bool Uploaded { get; set; }

    /// <summary>
    /// Title capture keeps its own state and retry schedule, independent of the content capture.
    /// </summary>
    public TerminalTitleState TitleState { get; set; }
    public int TitleAttemptCount { get; set; }
    public DateTime? TitleNextAttemptAtUtc { get; set; }
    public string? TitleLastReason { get; set; }
}
