namespace Ixronex.Services;

/// <summary>One step of a Sync-Git run - the remote-apply that dominates a run.</summary>
public readonly record struct GitSyncStep(string Verb, string Remote);

/// <summary>
/// Live Sync-Git progress the script reports in-process as it runs (pushed by the record
/// writer, read by the tray). Derived entirely from script records.
/// </summary>
public sealed record GitSyncProgressSnapshot(
    GitSyncStep? Step,          // the remote-apply in flight; null once the script has probed
    bool InHook,                // a pre-push hook step is in flight
    DateTime StepStartedUtc,    // when the current Step began (UTC); meaningless while Step is null
    GitSyncRemotePhase Ixronex,     // phase of the ixronex remote (target-ixronex= record)
    GitSyncRemotePhase Origin); // phase of the origin remote (chosen/fallback record, then target-origin=)
