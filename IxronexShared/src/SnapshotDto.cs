/*
 * Snapshot of workspace state, covering repos, commits, windows, branch and project, plus optional
 * device and session identity and per-tab state.
 */
namespace Ixronex.Shared;

public record SnapshotDto
{
    public List<string> ActiveRepos { get; init; } = new();
    public List<string> RecentCommits { get; init; } = new();
    public List<string> OpenWindows { get; init; } = new();
    public string CurrentBranch { get; init; } = "";
    public string ActiveProject { get; init; } = "";
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;

    // Multi-device + multi-tab awareness.
    public string? DeviceId { get; init; }
    /// <summary>
    /// These identity fields stay null when unset, unlike the string fields above, which default to
    /// empty.
    /// </summary>
    public string? DeviceName { get; init; }
    public string? AppVersion { get; init; }
    public string? WorkspaceName { get; init; }
    public string? SessionId { get; init; }
    public string? IxronexShortId { get; init; }
    public string? DesktopName { get; init; }
    /// <summary>
    /// Null means no tab data was sent, which is distinct from an empty list.
    /// </summary>
    public List<TabSnapshot>? Tabs { get; init; }
}

public record TabSnapshot
{
    public string Title { get; init; } = "";
    public string Project { get; init; } = "";
    public string State { get; init; } = "idle";
    public string? Tail { get; init; }
    /// <summary>
    /// Times are plain strings here, unlike CapturedAt.
    /// </summary>
    public string? StartedAt { get; init; }
    public string? FinishedAt { get; init; }
}
