/*
 * Plain holders for the terminal sidebar: a project group collecting tab view models and window
 * group entries, a tab state record with its glyph, and a desktop indicator item carrying a switch
 * command. None of these raise change notifications, so edits to their lists do not reach a
 * binding by themselves.
 */
using System.Collections.Generic;

namespace Ixronex.ViewModels;

public class TerminalProjectGroupViewModel
{
	public string ProjectName { get; }
	public List<TerminalTabViewModel> Tabs { get; } = new();

	/// <summary>창 그룹 멤버 정보.</summary>
	public List<WindowGroupInfo> WindowGroups { get; } = new();

	/// <summary>
	/// A null or empty project name marks the catch-all group, which is displayed as "(프로젝트 없음)".
	/// </summary>
	public bool IsNoProject => string.IsNullOrEmpty(ProjectName);
	public string DisplayName => IsNoProject ? "(프로젝트 없음)" : ProjectName;

	public TerminalProjectGroupViewModel(string projectName)
	{
		ProjectName = projectName;
	}
}

public class WindowGroupInfo
{
	public string WtHwndHex { get; init; } = "";
	public List<string> TabStates { get; init; } = new();
	public bool IsFirst { get; init; } = true;
}

/// <summary>데스크톱 표시줄의 탭 상태 항목. shell이면 ≫, 그 밖은 ▣.</summary>
public record DesktopTabState(string State, string Name, bool UiUnknown = false, bool IxronexOwned = false)
{
	/// <summary>
	/// Any state other than exactly "shell", including an empty one, gets ▣.
	/// </summary>
	public string Glyph => State == "shell" ? "≫" : "▣";
}

public class DesktopIndicatorViewModel
{
	public string Name { get; init; } = "";
	public System.Guid DesktopId { get; init; }
	public bool IsCurrent { get; init; }
	public bool HasTerminals { get; init; }
	public List<DesktopTabState> TabStates { get; init; } = new();
	public string TooltipText { get; init; } = "";
	/// <summary>
	/// Defaults to a command that does nothing, so a binding never sees a null command.
	/// </summary>
	public Ixronex.Helpers.RelayCommand SwitchCommand { get; init; } = new(_ => { });
}
