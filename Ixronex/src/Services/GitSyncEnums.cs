namespace Ixronex.Services;

/// <summary>Follow-up a user can take on a repo's sync result.</summary>
public enum GitSyncAction
{
    Retry,
    RunInTerminal,
    ResolveWithAgent,
    ReauthGitIxronex,
    ShowOutput,
    Clear
}

/// <summary>Why a sync failed; None for a run that did not fail.</summary>
public enum GitSyncFailureKind
{
    None,
    Hook,
    Rejected,
    RemoteRejected,
    Auth,
    Network,
    Timeout,
    OriginAhead,
    Diverged,
    RebaseConflict,
    Verify,
    Other
}

/// <summary>Result of one sync run: done, failed, or skipped before it started.</summary>
public enum GitSyncOutcome
{
    Success,
    Failed,
    SkippedDirty,
    SkippedNoPath,
    SkippedNoRemote,
    SkippedNoPwsh,
    SkippedNoScript,
    SkippedRepoBusy
}

/// <summary>Progress of one remote within a sync run; skipped results keep None.</summary>
public enum GitSyncRemotePhase
{
    None,
    Pending,
    Active,
    Done,
    Failed,
    NotRun
}
