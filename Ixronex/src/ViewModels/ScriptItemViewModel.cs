/*
 * Wraps one IxronexScript for display, exposing badges, tooltip text and running state, and builds
 * read-only items from a repository's script file entries. FromRepoScript turns loosely typed
 * strings into a working directory, shell, exec mode and exit behaviour, then checks whether a
 * relative executable exists. Most properties read straight through to the underlying script, so
 * after changing it callers must raise the change notices themselves through the Notify methods.
 */
using Ixronex.Models;

namespace Ixronex.ViewModels;

public class ScriptItemViewModel : BaseViewModel
{
    public IxronexScript Script { get; }
    /// <summary>레포에서 발견된 스크립트는 읽기 전용 (수정 불가).</summary>
    public bool IsReadOnly { get; init; }

    /// <summary>./ 또는 .\ 로 시작하는 실행 파일이 레포에 실제로 존재하지 않으면 true (repo 스크립트 전용).</summary>
    public bool IsFileMissing { get; init; }

    public string Name => Script.Name;
    public string Command => Script.Command;
    public string Description => Script.Description;
    public int RunCount => Script.RunCount;
    /// <summary>메모. 비어 있으면 null.</summary>
    public string? Memo => !string.IsNullOrWhiteSpace(Script.Memo) ? Script.Memo : null;
    public bool ShowMemo => Memo != null;

    /// <summary>레포 이름. 툴팁에 표시됨.</summary>
    public string? RepoLabel { get; init; }

    /// <summary>레포, Description, Command, 메모를 합친 툴팁 본문.</summary>
    public string ItemTooltip
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(RepoLabel)) parts.Add("레포: " + RepoLabel);
            if (!string.IsNullOrWhiteSpace(Description)) parts.Add(Description);
            if (!string.IsNullOrWhiteSpace(Command)) parts.Add("명령: " + Command);
            if (Memo != null) parts.Add("메모: " + Memo);
            return string.Join("\n\n", parts);
        }
    }

    /// <summary>이 항목이 정렬되는 scope (repo 스크립트는 레포 경로).</summary>
    public string? OrderScope { get; init; }

    /// <summary>
    /// A null LastExitCode means no result has been recorded yet and shows no badge, while any
    /// non-zero code shows a cross.
    /// </summary>
    public string ResultBadge => Script.LastExitCode switch
    {
        0 => "✔",
        not null => "✘",
        _ => ""
    };

    public string ResultBadgeColor => Script.LastExitCode == 0 ? "#4EC9B0" : "#F44747";

    public string ShellBadge => Script.Shell switch
    {
        ShellType.PowerShell => "PS",
        ShellType.Cmd => "CMD",
        ShellType.Bash => "SH",
        _ => "?"
    };

    public bool IsGlob { get; }

    private bool _isRunning;
    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            if (_isRunning != value)
            {
                _isRunning = value;
                OnPropertyChanged(nameof(IsRunning));
            }
        }
    }

    public ScriptItemViewModel(IxronexScript script, bool isGlob = false)
    {
        Script = script;
        IsGlob = isGlob;
    }

    public static ScriptItemViewModel FromRepoScript(IxronexFileScript fs, string repoPath, string repoName)
    {
        // A missing or "." Cwd means the repo root; otherwise Cwd is resolved against the repo,
        // e.g. repoPath C:\r with Cwd "tools" gives C:\r\tools.
        var cwd = string.IsNullOrEmpty(fs.Cwd) || fs.Cwd == "."
            ? repoPath
            : Path.GetFullPath(Path.Combine(repoPath, fs.Cwd));

        // shell 판별: 명시된 값 > cmd의 .ps1 > cmd 첫 토큰이 PowerShell/Cmd로 알려진 인터프리터인지 > Bash(POSIX)
        var shell = ResolveShell(fs);

        // Exec mode and exit behaviour ignore case and surrounding whitespace, and a null or
        // unrecognised value falls back to Terminal and Auto.
        var execMode = fs.ExecMode?.Trim().ToLowerInvariant() == "background" ? ExecMode.Background : ExecMode.Terminal;
        var onExit = fs.OnExit?.Trim().ToLowerInvariant() switch
        {
            "keep" => OnExit.Keep,
            "close" => OnExit.Close,
            _ => OnExit.Auto
        };

        var script = new IxronexScript
        {
            Id = fs.Id,
            Name = fs.Name,
            Description = fs.Description,
            Command = fs.Cmd,
            Shell = shell,
            ExecMode = execMode,
            OnExit = onExit,
            RepoPath = cwd,
            Memo = fs.Memo
        };

        // 첫 토큰이 ./ 또는 .\ 로 시작하는 실행 파일이 실제로 존재하지 않으면 IsFileMissing 표시.
        var isMissing = false;
        // The executable is taken as the text before the first space, e.g. "./build.sh --fast"
        // checks ./build.sh.
        var firstToken = fs.Cmd.Trim().Split(' ', 2)[0];
        if (firstToken.StartsWith("./") || firstToken.StartsWith(".\\"))
        {
            // The path is resolved against the repo root, not against the resolved Cwd.
            var full = Path.GetFullPath(Path.Combine(repoPath, firstToken));
            isMissing = !File.Exists(full);
        }

        // Repo items are read-only and use the repo path as their ordering scope.
        return new ScriptItemViewModel(script) { IsReadOnly = true, IsFileMissing = isMissing, RepoLabel = repoName, OrderScope = repoPath };
    }

    /// <summary>
    /// An explicit shell name wins, and any name it does not recognise becomes Bash. Otherwise,
    /// ".ps1" at the end of the command, before a space or before a closing quote selects
    /// PowerShell. Failing that, the first token is matched case-insensitively against known
    /// PowerShell and cmd executable names.
    /// </summary>
    private static ShellType ResolveShell(IxronexFileScript fs)
    {
        if (!string.IsNullOrWhiteSpace(fs.Shell))
        {
            return fs.Shell.Trim().ToLowerInvariant() switch
            {
                "ps" or "powershell" or "pwsh" => ShellType.PowerShell,
                "cmd" => ShellType.Cmd,
                _ => ShellType.Bash
            };
        }
        var cmd = fs.Cmd.Trim();
        if (cmd.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)
            || cmd.Contains(".ps1 ", StringComparison.OrdinalIgnoreCase)
            || cmd.Contains(".ps1\"", StringComparison.OrdinalIgnoreCase))
            return ShellType.PowerShell;
        var firstToken = cmd.Split(' ', 2)[0].ToLowerInvariant();
        return firstToken switch
        {
            "powershell" or "powershell.exe" or "pwsh" or "pwsh.exe" => ShellType.PowerShell,
            "cmd" or "cmd.exe" => ShellType.Cmd,
            _ => ShellType.Bash // 그 외 = POSIX
        };
    }

    /// <summary>
    /// Only RunCount is announced again, so call this after the script's run count has been
    /// updated.
    /// </summary>
    public void NotifyRan()
    {
        OnPropertyChanged(nameof(RunCount));
    }

    /// <summary>LastExitCode 갱신 뒤 호출해 결과 배지 바인딩이 새 값을 읽게 한다.</summary>
    public void NotifyResultChanged()
    {
        OnPropertyChanged(nameof(ResultBadge));
        OnPropertyChanged(nameof(ResultBadgeColor));
    }
}
