namespace Ixronex.Models;

/// <summary>Whether a tracked terminal is still seen by the scans.</summary>
public enum TerminalLifecycle
{
    Running,
    Completed
}

/// <summary>What the agent in a terminal is doing.</summary>
public enum ClaudeActivity
{
    Idle,
    Working,
    Done,
    Asking,
    Compacting
}

/// <summary>
/// One terminal tab as tracked across scans (built by AllTerminalStore); immutable, replaced with
/// each scan.
/// </summary>
public sealed record TerminalSession
{
    public string TabId { get; init; } = "";
    public string BaseTitle { get; init; } = "";
    public string DesktopId { get; init; } = "";
    public string DesktopName { get; init; } = "";
    public string WtHwndHex { get; init; } = "";
    public int WtPid { get; init; }
    public int PsPid { get; init; }
    public int ClaudePid { get; init; }
    public string Repo { get; init; } = "";
    public bool IxronexOwned { get; init; }
    public string Kind { get; init; } = "";
    public int RunningShells { get; init; }
    public TerminalLifecycle Lifecycle { get; init; }
    public ClaudeActivity Activity { get; init; }
    public DateTime FirstSeenUtc { get; init; }
    public DateTime LastSeenUtc { get; init; }
    public DateTime? StartedAtUtc { get; init; }
    public DateTime? FinishedAtUtc { get; init; }
    public DateTime? EndedAtUtc { get; init; }

    public bool IsRunning => Lifecycle == TerminalLifecycle.Running;

    /// <summary>The agent is working right now.</summary>
    public bool IsActive => IsRunning && Activity is ClaudeActivity.Working or ClaudeActivity.Compacting;

    /// <summary>A shell runs in the background while the agent is not working.</summary>
    public bool HasBackgroundShell => RunningShells > 0 && Activity is not (ClaudeActivity.Working or ClaudeActivity.Compacting);
}
