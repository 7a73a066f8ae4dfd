using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>One observed terminal and the per-repo identity captured from it.</summary>
public sealed record TerminalSlotCloseTarget(
    TerminalSlot Slot,
    string RepoPath,
    string WorkingDirectory,
    string AgentName,
    string SessionId,
    string TranscriptPath,
    bool CustomName,
    int ShellPid,
    DateTime ShellStart,
    int ToolPid,
    DateTime ToolStart)
{
    /// <summary>
    /// Upper-cased so repos differing only by case share one group.
    /// </summary>
    public string RepoGroup => TerminalSlotProjection.PathKey(RepoPath).ToUpperInvariant();

    public string Handoff
    {
        get
        {
            string safeName = SessionCloseout.SafeFileName(AgentName);
            // The name is cut to 64 characters, and the slot ID suffix keeps paths distinct when
            // agents share that prefix.
            return $"docs/handoff/sessions/{safeName[..Math.Min(safeName.Length, 64)]}-{Slot.Id}.md";
        }
    }

    /// <summary>
    /// Any change to a process ID, start time, session, directory, name or repo alters this key, so
    /// a reused PID with a new start time no longer matches.
    /// </summary>
    public string Fingerprint => $"{Slot.Id}|{ShellPid}|{ShellStart.Ticks}|{ToolPid}|{ToolStart.Ticks}"
        + $"|{SessionId}|{WorkingDirectory}|{AgentName}|{RepoPath}";
}

/// <summary>One target as the confirmation dialog shows it: the observed slot, the target
/// and the reason.</summary>
public sealed record TerminalSlotClosePreview(
    TerminalSlot Slot,
    TerminalSlotCloseTarget Target,
    string Reason);

/// <summary>Whether the target can take the close prompt.</summary>
public sealed record TerminalSlotCloseReadiness(bool Ready, bool Documented, string Detail, bool Fatal = false);

/// <summary>One confirmed close pass.</summary>
public sealed record TerminalSlotCloseRequest(
    IReadOnlyList<TerminalSlotCloseTarget> Targets,
    IReadOnlySet<string> Managers,
    bool ViaManager,
    string EachTemplate,
    string ManagerTemplate);
