/*
 * Holds one terminal slot's record, immutable and copied through init setters, and decides its
 * next state from an observation pass. Observe checks orphan first, then a live observation, then
 * the states held while unobserved, and finally the process evidence.
 */
using System;

namespace Ixronex.Models;

public sealed record TerminalSlot
{
    public string Id { get; init; } = "";
    public string ProjectName { get; init; } = "";
    public string RepoKey { get; init; } = "";
    public string Name { get; init; } = "";
    public bool HasCustomName { get; init; }
    public TerminalSlotKind Kind { get; init; }
    public int Order { get; init; }
    public string WorkingDirectoryRelative { get; init; } = "";
    public string? WorktreeBranch { get; init; }
    public string DesktopId { get; init; } = "";
    public string WindowGroup { get; init; } = "";
    public string? ClaudeSessionId { get; init; }
    public string CodexSessionId { get; init; } = "";
    public string CellDevSessionId { get; init; } = "";
    public string? HandoffPath { get; init; }
    public string? HandoffSessionId { get; init; }

    public TerminalSlotState State { get; init; }
    public DateTime? LastObservedUtc { get; init; }
    public DateTime? StartRequestedUtc { get; init; }
    public string? LaunchAttemptId { get; init; }
    public TerminalSlotStartMode StartMode { get; init; }
    public string RequestedSessionId { get; init; } = "";
    public bool SessionVerificationPending { get; init; }
    public DateTime? InterruptedAtUtc { get; init; }
    public TerminalSlotInterruption Interruption { get; init; }

    public DateTime? CloseIntentUtc { get; init; }
    public string? CloseOperationId { get; init; }
    public string? LastCloseId { get; init; }
    public TerminalSlotClosePhase ClosePhase { get; init; }
    public bool CloseDocumented { get; init; }
    public DateTime? CloseCompletedUtc { get; init; }
    public string CloseDetail { get; init; } = "";
    public string CloseManagerId { get; init; } = "";

    public int ShellPid { get; init; }
    public DateTime? ShellStartedUtc { get; init; }
    public int ToolPid { get; init; }
    public DateTime? ToolStartedUtc { get; init; }

    public string? Error { get; init; }

    /// <summary>
    /// Joins project and repo key with the unit separator U+001F so pairs like ("a","bc") and
    /// ("ab","c") give different identities, provided neither part contains that character.
    /// </summary>
    public string RepoIdentity => ProjectName + "\u001F" + RepoKey;
}

public static class TerminalSlotTransitions
{
    public static TerminalSlotState Observe(
        TerminalSlot slot,
        bool observed,
        bool orphan,
        SlotProcessEvidence process,
        DateTime nowUtc)
    {
        if (orphan) return TerminalSlotState.Orphaned;
        // A slot seen during a close keeps Closing rather than jumping back to Running.
        if (observed) return slot.State == TerminalSlotState.Closing
            ? slot.State
            : TerminalSlotState.Running;

        // Opening, Closing and Stopped never change just because the slot is not observed.
        switch (slot.State)
        {
            case TerminalSlotState.Stopped:
            case TerminalSlotState.Opening:
            case TerminalSlotState.Closing:
                return slot.State;
            // A start gets a 30-second grace period; if StartRequestedUtc is null the lifted
            // subtraction is null, the comparison is false, and the slot falls through to the
            // evidence checks.
            case TerminalSlotState.Starting
                when nowUtc - slot.StartRequestedUtc
                     < TimeSpan.FromSeconds(30):
                return slot.State;
        }
        // Any evidence other than Dead means the process may still exist, so the slot is Missing
        // rather than ended.
        if (process != SlotProcessEvidence.Dead) return TerminalSlotState.Missing;
        // A dead process on a slot seen at least once is Interrupted; one never observed is
        // Failed.
        return slot.LastObservedUtc.HasValue
            ? TerminalSlotState.Interrupted
            : TerminalSlotState.Failed;
    }
}
