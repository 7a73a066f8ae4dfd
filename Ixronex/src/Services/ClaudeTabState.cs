namespace Ixronex.Services;

/// <summary>What a scan read of the agent in a terminal tab; sent by name over the pipe.</summary>
public enum ClaudeTabState
{
    None,
    Unknown,
    Working,
    Done,
    Asking,
    Compacting,
    Unanswered,
    PlanPending,
    AuthRequired,
    WaitingApproval,
    WaitingQuestion
}
