/*
 * Declares a positional record that gathers one terminal tab's window and process ids, virtual
 * desktop, titles, Claude state, repo and observation details.
 */
using Interop.UIAutomationClient;

namespace Ixronex.Services;

/// <summary>
/// Parameters from StateAt onward are optional: process and UI states default to Unknown,
/// confidence to Unavailable, and DesiredRole to "plan".
/// </summary>
public record DesktopTerminalInfo(
	string WtHwndHex,
	int WtPid,
	bool DesktopActive,
	string DesktopName,
	string DesktopId,
	string TabId,
	string TabTitle,
	string BaseTitle,
	ClaudeTabState ClaudeState,
	string Repo,
	int PsPid,
	int ClaudePid,
	string InstanceId,
	bool IxronexOwned,
	DateTime? StateAt = null,
	DateTime? CreatedAt = null,
	string Kind = "",
	TerminalProcessState ProcessState = TerminalProcessState.Unknown,
	TerminalUiState UiState = TerminalUiState.Unknown,
	string MatchSource = "",
	TerminalObservationConfidence ObservationConfidence = TerminalObservationConfidence.Unavailable,
	string DesiredRole = "plan",
	string ScriptName = "",
	int RunningShells = 0);
