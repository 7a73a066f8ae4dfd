namespace Ixronex.Services;

/// <summary>
/// Result of a Sync-Git run (attended and automatic).
/// <see cref="Outcome"/> distinguishes sync failure from environment / safety skips; callers
/// should branch exclusively on the enum.
/// </summary>
public sealed record GitSyncRunResult(GitSyncOutcome Outcome, string Reason, string Output, int ExitCode)
{
    /// <summary>True when the run was skipped rather than attempted.</summary>
    public bool IsSkipped => Outcome is GitSyncOutcome.SkippedDirty
        or GitSyncOutcome.SkippedNoPath
        or GitSyncOutcome.SkippedNoRemote
        or GitSyncOutcome.SkippedNoPwsh
        or GitSyncOutcome.SkippedNoScript
        or GitSyncOutcome.SkippedRepoBusy;

    /// <summary>Set for automatic runs; false for interactive runs.</summary>
    public bool IsAutomatic { get; init; }

    /// <summary>Failure classification.</summary>
    public GitSyncFailureKind Kind { get; init; }

    /// <summary>Name of the remote that failed (<c>"ixronex"</c> or <c>"origin"</c>), or <c>null</c>.</summary>
    public string? FailedRemote { get; init; }

    /// <summary>
    /// The script's own final <c>[ERR]</c>-tagged message from its output (e.g. what a pre-push
    /// hook said), or <c>null</c> if the script record carries none.
    /// </summary>
    public string? ScriptMessage { get; init; }

    /// <summary>Per-remote outcome for the whole-run summary popup.</summary>
    public GitSyncRemotePhase Ixronex { get; init; }
    /// <summary>
    /// Per-remote phases default to the enum's zero value when not set, as in Skipped results.
    /// </summary>
    public GitSyncRemotePhase Origin { get; init; }

    //for skipped rows
    public static GitSyncRunResult Skipped(GitSyncOutcome outcome, string reason)
        => new(outcome, reason, "", 0);
}
