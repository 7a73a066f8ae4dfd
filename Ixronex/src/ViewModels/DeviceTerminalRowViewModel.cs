/*
 * Wraps one DesktopTerminalInfo snapshot as a read-only sidebar row. The constructor copies its
 * fields once. Every display value (glyph, brushes, labels, tooltips, elapsed time) is then
 * computed on each read from those copies. Only ElapsedDisplay depends on the clock, so
 * PropertyChanged is raised for it alone, and only when a caller invokes NotifyElapsedChanged. Any
 * other change needs a new row. StateGlyph and StateBrush use the same precedence: script kind
 * first, then a background shell, then the Claude state.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using Ixronex.Services;

namespace Ixronex.ViewModels;

/// <summary>사이드바 터미널 리스트의 한 행.</summary>
public class DeviceTerminalRowViewModel : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	public ClaudeTabState ClaudeState { get; }
	public string DisplayTitle { get; }
	public string Repo { get; }
	public string DesktopName { get; }
	public bool DesktopActive { get; }
	public bool IxronexOwned { get; }
	public string TabId { get; }
	public int PsPid { get; }
	public int ClaudePid { get; }
	/// <summary>이 터미널에서 실행 중인 셸 프로세스 수.</summary>
	public int RunningShells { get; }

	/// <summary>상태 마지막 전이 시각(UTC). 모르면 null.</summary>
	public System.DateTime? StateAt { get; }

	/// <summary>탭 종류. terminal / script / claude / codex (TerminalTabViewModel.Kind와 동일).</summary>
	public string Kind { get; }

	/// <summary>이 터미널의 목표 role 라벨. 누락 시 'plan'.</summary>
	public string DesiredRole { get; }

	// script 종류는 ▣, background shell이 있으면 ≫로 표시한다.
	public string StateGlyph =>
		Kind == "script" ? "▣"
		: HasBackgroundShell ? "≫"
		: ClaudeState switch
		{
			ClaudeTabState.Working or ClaudeTabState.Compacting => "⚙",
			ClaudeTabState.Done => "✓",
			ClaudeTabState.Asking => "?",
			_ => "–",
		};

	/// <summary>
	/// Each read allocates a new brush. The branch order matches StateGlyph, so the color always
	/// agrees with the glyph shown.
	/// </summary>
	public Brush StateBrush =>
		Kind == "script"
			? new SolidColorBrush(Color.FromRgb(0xA3, 0x71, 0xF7))
			: HasBackgroundShell
				? new SolidColorBrush(Color.FromRgb(0xFF, 0xF2, 0x00))
				: ClaudeState switch
					{
						ClaudeTabState.Working or ClaudeTabState.Compacting => new SolidColorBrush(Color.FromRgb(0xFF, 0xA5, 0x00)),
						ClaudeTabState.Done => new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0)),
						ClaudeTabState.Asking => new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00)),
						_ => new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
					};

	private bool IsCodexKind => TerminalTabViewModel.IsCodexKindValue(Kind);
	private bool IsClaudeKind => TerminalTabViewModel.IsClaudeKindValue(Kind);

	/// <summary>background shell이 있고, Claude가 Working/Compacting 상태가 아님.</summary>
	private bool HasBackgroundShell =>
		RunningShells > 0 && ClaudeState is not (ClaudeTabState.Working or ClaudeTabState.Compacting);
	/// <summary>탭 종류 아이콘 — codex=OpenAI, claude=Claude(starburst). script/terminal은 null(팔레트 글리프 폴백).</summary>
	public Geometry? AgentIcon =>
		IsCodexKind ? TerminalTabViewModel.CodexIconGeometry
		: IsClaudeKind ? TerminalTabViewModel.ClaudeIconGeometry
		: null;

	/// <summary>탭 종류 명칭(ToolTip).</summary>
	public string AgentName =>
		IsCodexKind ? "Codex"
		: IsClaudeKind ? "Claude"
		: Kind == "script" ? "Script"
		: "Terminal";

	public bool HasAgentIcon => AgentIcon != null;
	/// <summary>
	/// Names longer than 12 characters are cut to their first 12 with no ellipsis, so a
	/// 15-character name shows only 12.
	/// </summary>
	public string DesktopLabel => DesktopName.Length > 12 ? DesktopName[..12] : DesktopName;

	public Brush DesktopBrush => DesktopActive
		? new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88))
		: new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));

	/// <summary>
	/// Trailing separators are trimmed first, so "C:\src\repo\" gives "repo" instead of the empty
	/// name GetFileName returns for a path ending in a separator.
	/// </summary>
	public string RepoDisplay => string.IsNullOrEmpty(Repo) ? "" : Path.GetFileName(Repo.TrimEnd('\\', '/'));

	public Brush IxronexOwnedBrush => IxronexOwned
		? new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0))
		: new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));

	public string IxronexOwnedTooltip => IxronexOwned ? $"Ixronex 추적중 · tab:{TabId}" : "미추적 (marker 없음)";

	/// <summary>표시할 경과 시간("방금" / "5분 전" / "1시간 전" / "10분 05초"). 빈 문자열이면 표시 안 함.
	/// Working/Compacting은 분+초까지, Done/Asking은 방금/분/시간 단위.</summary>
	public string ElapsedDisplay
	{
		get
		{
			if (StateAt == null) return "";
			// UtcNow is used because StateAt is kept in UTC, and mixing in local time would shift
			// the span.
			var span = System.DateTime.UtcNow - StateAt.Value;
			if (span.TotalSeconds < 0 || span.TotalDays > 7) return ""; // 시계 오류·오래된 값은 숨김
			// Working or Compacting at 125 seconds gives "2분 05초", and at 40 seconds gives "40초".
			// Done or Asking gives "방금" under 60 seconds, "2분 전" at 125 seconds, and "3시간 전" at
			// three hours. Every other state shows nothing.
			return ClaudeState switch
			{
				ClaudeTabState.Working or ClaudeTabState.Compacting =>
					(int)span.TotalMinutes == 0 ? $"{span.Seconds}초" : $"{(int)span.TotalMinutes}분 {span.Seconds:D2}초",
				ClaudeTabState.Done or ClaudeTabState.Asking =>
					span.TotalSeconds < 60 ? "방금" : span.TotalMinutes < 60 ? $"{(int)span.TotalMinutes}분 전" : $"{(int)span.TotalHours}시간 전",
				_ => "",
			};
		}
	}

	/// <summary>
	/// Nothing in this class calls this. A caller must invoke it periodically, or the elapsed text
	/// stays frozen at its last read.
	/// </summary>
	public void NotifyElapsedChanged()
		=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ElapsedDisplay)));

	public DeviceTerminalRowViewModel(DesktopTerminalInfo info)
	{
		ClaudeState = info.ClaudeState;
		// Script rows show ScriptName when it is non-empty. Every other case falls back to
		// BaseTitle.
		DisplayTitle = info.Kind == "script" && !string.IsNullOrEmpty(info.ScriptName)
			? info.ScriptName : info.BaseTitle;
		Repo = info.Repo;
		DesktopName = info.DesktopName;
		DesktopActive = info.DesktopActive;
		IxronexOwned = info.IxronexOwned;
		TabId = info.TabId;
		PsPid = info.PsPid;
		ClaudePid = info.ClaudePid;
		RunningShells = info.RunningShells;
		StateAt = info.StateAt;
		Kind = info.Kind;
		// A null or empty role becomes "plan", so the property is never empty.
		DesiredRole = string.IsNullOrEmpty(info.DesiredRole) ? "plan" : info.DesiredRole;
	}
}
