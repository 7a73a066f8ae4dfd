namespace Ixronex.Services;

/// <summary>Outcome of reading a terminal's visible content.</summary>
public enum TerminalReadStatus
{
    Captured,
    NoMatch,
    SkippedAmbiguous,
    InterruptedByUser,
    DeferredBusy,
    DeferredLocked,
    DeferredCloaked,
    DeferredNotSelected
}

/// <summary>Who asked for a terminal read.</summary>
public enum TerminalReadOrigin
{
    DesktopAutomatic,
    DesktopManual,
    UserClick,
    AdminAction
}

/// <summary>How far a terminal read may disturb the user's desktop.</summary>
public enum DesktopInteractionPolicy
{
    NoDisruption,
    WhenIdleForTenMinutes,
    ExplicitUserRequest
}

public sealed record TerminalReadOptions(
    TerminalReadOrigin Origin,
    DesktopInteractionPolicy Policy,
    string Reason,
    string? RunId = null);

public sealed record TerminalReadResult(
    TerminalReadStatus Status,
    string Content,
    DateTime CapturedAtUtc,
    string Reason = "")
{
    public bool IsCaptured => Status == TerminalReadStatus.Captured;
}
