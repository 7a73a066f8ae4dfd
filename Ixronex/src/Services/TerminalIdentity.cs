/*
 * Immutable records hold terminal data: the process ids and optional start times that tie a
 * terminal to its shell, tool and Windows Terminal host, and tab snapshots whose state flags come
 * from ClaudeState.
 */
namespace Ixronex.Services;

public record TerminalProcessIdentity(
    string TerminalId,
    int ShellPid,
    DateTime? ShellStartedAt,
    int ToolPid,
    DateTime? ToolStartedAt,
    int WindowsTerminalPid);

public record TerminalTab(
    string WindowSlug,
    string Title,
    string Project,
    ClaudeTabState ClaudeState,
    string Tail = "",
    DateTime? StartedAt = null,
    DateTime? FinishedAt = null,
    bool IsForeground = false,
    bool IsActiveTab = false)
{
    /// <summary>
    /// Each flag is a plain comparison against ClaudeState, recomputed on every read.
    /// </summary>
    public bool IsWorking => ClaudeState == ClaudeTabState.Working;
    public bool IsDone => ClaudeState == ClaudeTabState.Done;
    public bool IsAsking => ClaudeState == ClaudeTabState.Asking;
    public bool IsCompacting => ClaudeState == ClaudeTabState.Compacting;
}

// UI Automation으로 읽은 WT 창 -> 보이는 탭 하나.
public record VisibleTerminalTab(
    string   WtHwndHex,
    int      WtPid,
    string   WindowTitle,
    string   TabTitle);
