/*
 * Starts external programs for the desktop app: terminal tabs that run agent CLIs, git sync
 * scripts and user scripts, plus the code editor, the file explorer and URLs. Most terminal
 * launches follow one path. A method names the repo from its folder, asks TabService for a tab id
 * and prepends the tab's init script. It then hands the PowerShell text to LaunchInWT, which
 * Base64-encodes it and opens a Windows Terminal tab in a window chosen by a slug. Slugs end in a
 * suffix taken from TabService.InstanceId, and when TermPos is set each launch passes it a
 * snapshot of the terminal windows that existed before the start. Several open methods call
 * IsRecentlyLaunched first, which drops a repeat of the same action on the same path within 800
 * ms, while background scripts run hidden and report their exit code through
 * BackgroundScriptCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Ixronex.Helpers;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// Debounce state and tab ids belong to the instance, so calls made through different instances do
/// not debounce each other.
/// </summary>
public class ExternalAppService
{
    /// <summary>
    /// The command text runs as-is after the tab init script. The dispatch and sync methods repeat
    /// this text with " $p" appended, so a change here does not reach them.
    /// </summary>
    internal const string CodexCommand = "codex -c \"tui.terminal_title=['spinner','thread']\" --sandbox danger-full-access --ask-for-approval never";
    /// <summary>
    /// PowerShell snippet that sets CELLDEV_MODEL only when the variable is unset or empty, so a
    /// value already in the environment wins. It then runs cdv in the same session.
    /// </summary>
    internal const string CellDevCommand = "if (-not $env:CELLDEV_MODEL) { $env:CELLDEV_MODEL = 'haiku' }; cdv";

    /// <summary>
    /// Created with the service. Every tracked launch asks it for a tab id, and its InstanceId
    /// feeds both the tab scripts and the window-name suffix.
    /// </summary>
    public IxronexTabService TabService { get; } = new();
    /// <summary>
    /// Optional. When it is null, launches still start but no window snapshot is registered.
    /// </summary>
    public TerminalPositionService? TermPos { get; set; }

    /// <summary>
    /// Holds the last accepted launch time per action key. Keys compare case-insensitively, so the
    /// same path written in different case shares one entry.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastLaunchAtUtc = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards the dictionary so the check and the update in IsRecentlyLaunched run as one step even
    /// if called concurrently.
    /// </summary>
    private readonly object _launchGate = new();
    private static readonly TimeSpan LaunchDebounce = TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// Returns true when the key was accepted less than LaunchDebounce ago; otherwise it records
    /// now and returns false. A blocked call does not refresh the time. With clicks at 0, 500 and
    /// 900 ms, the first launches, the second is dropped and the third launches, because 900 - 0 is
    /// not under 800.
    /// </summary>
    private bool IsRecentlyLaunched(string key)
    {
        lock (_launchGate)
        {
            var now = DateTime.UtcNow;
            if (_lastLaunchAtUtc.TryGetValue(key, out var previous) && now - previous < LaunchDebounce)
            {
                return true;
            }

            _lastLaunchAtUtc[key] = now;
            return false;
        }
    }

    /// <summary>
    /// Opens a plain terminal tab at path. With Windows Terminal it adds a new-tab without a
    /// --window target; otherwise it starts a PowerShell window that changes to path and stays
    /// open. Any failure, including in the availability check, is swallowed.
    /// </summary>
    public void OpenInWindowsTerminal(string path, string tabTitle)
    {
        // The wt: prefix keeps this debounce apart from agent launches on the same path.
        if (IsRecentlyLaunched($"wt:{path}")) return;

        try
        {
            if (IsWtAvailable())
            {
                // The snapshot is taken before the start, so it cannot contain the window this
                // launch creates.
                var before = new HashSet<nint>(Win32Api.EnumWtWindows());
                Process.Start(new ProcessStartInfo
                {
                    FileName = "wt.exe",
                    Arguments = $"new-tab --title \"{EscapeArg(tabTitle)}\" --startingDirectory \"{EscapeArg(path)}\"",
                    UseShellExecute = true,
                });
                // Built only for registration, because the wt arguments above name no window.
                var slug = $"ixronex-wt-{SanitizeSlug(tabTitle)}";
                TermPos?.RegisterLaunch(slug, tabTitle, before);
            }
            else
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoExit -Command \"Set-Location '{EscapeArg(path)}'\"",
                    WorkingDirectory = path,
                    UseShellExecute = true,
                });
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Opens an agent tab in the repo's window. The chrome flag changes the activity name, the
    /// debounce key and the flag passed to BuildScript, so the two variants debounce separately.
    /// </summary>
    public void OpenClaudeInWT(string repoPath, bool chrome = false)
    {
        // Recorded before the debounce check, so a suppressed repeat still counts as an action.
        UserActivityService.MarkDesktopAction(chrome ? "terminal_open_claude_chrome" : "terminal_open_claude");
        if (IsRecentlyLaunched($"{(chrome ? "claude-chrome" : "claude")}:{repoPath}")) return;

        var repoName = GetRepoName(repoPath);
        // Uses the same slug as the other per-repo agent launches, so they all add tabs to one
        // named window for the repo.
        var slug = $"ixronex-{SanitizeSlug(repoName)}{GetDesktopSlugSuffix()}";
        // The tab id has to exist first because BuildScript embeds it in the script text.
        var tabId = TabService.CreateTab(repoName);
        // Round-trip format of a UTC time, so the text ends in Z and parses back to the same
        // instant.
        var createdAt = DateTime.UtcNow.ToString("O");
        var tabScript = IxronexTabService.BuildScript(tabId, repoName, TabService.InstanceId, createdAt, chrome);
        LaunchInWT(slug, repoPath, $"Claude · {repoName}", tabScript);
    }

    /// <summary>복원된 Claude 탭을 지정한 세션/스케줄 인자로 연다. 새 탭 ID를 반환.</summary>
    public string OpenClaudeForRestore(string repoPath, string startDirectory, string firstRunArgs, string? resumeSessionId)
    {
        UserActivityService.MarkDesktopAction("terminal_restore_claude");
        // There is no debounce here, so each call creates a new tab. The window name and title
        // come from repoPath, while the tab starts in startDirectory, which LaunchInWT checks for
        // existence.
        var repoName = GetRepoName(repoPath);
        var slug = $"ixronex-{SanitizeSlug(repoName)}{GetDesktopSlugSuffix()}";
        var tabId = TabService.CreateTab(repoName);
        var createdAt = DateTime.UtcNow.ToString("O");
        var tabScript = IxronexTabService.BuildScript(tabId, repoName, TabService.InstanceId, createdAt, false,
            firstRunArgs, resumeSessionId);
        LaunchInWT(slug, startDirectory, $"Claude · {repoName}", tabScript);
        return tabId;
    }

    /// <summary>레포를 세션 이름으로 원격 제어하는 Claude를 새 터미널 탭으로 연다.</summary>
    public string OpenClaudeRemoteControlInWT(string repoPath, string sessionName)
    {
        var repoName = GetRepoName(repoPath);
        // The ixronex-rc- prefix gathers remote-control tabs in a window separate from the repo's
        // other agent tabs. No debounce or activity mark applies.
        var slug = $"ixronex-rc-{SanitizeSlug(repoName)}{GetDesktopSlugSuffix()}";
        var tabId = TabService.CreateTab(repoName);
        var createdAt = DateTime.UtcNow.ToString("O");
        var tabScript = IxronexTabService.BuildRemoteControlScript(
            tabId, repoName, TabService.InstanceId, createdAt, sessionName);
        LaunchInWT(slug, repoPath, $"Claude RC · {repoName}", tabScript);
        return tabId;
    }

    public void OpenCodexInWT(string repoPath)
    {
        UserActivityService.MarkDesktopAction("terminal_open_codex");
        if (IsRecentlyLaunched($"codex:{repoPath}")) return;

        var repoName = GetRepoName(repoPath);
        var slug = $"ixronex-{SanitizeSlug(repoName)}{GetDesktopSlugSuffix()}";
        // BuildTrackedAgentCommand creates the tab itself and its id is not kept here, unlike
        // OpenPipelineCodexInWT, which returns it.
        var command = BuildTrackedAgentCommand(repoName, CodexCommand);
        LaunchInWT(slug, repoPath, $"Codex · {repoName}", command);
    }

    /// <summary>
    /// Works like OpenCodexInWT but without debounce or an activity mark. The returned tab id lets
    /// the caller follow the tab, whose script cleans up and exits when the agent ends.
    /// </summary>
    public string OpenPipelineCodexInWT(string repoPath)
    {
        var repoName = GetRepoName(repoPath);
        var slug = $"ixronex-{SanitizeSlug(repoName)}{GetDesktopSlugSuffix()}";
        var tabId = TabService.CreateTab(repoName);
        var createdAt = DateTime.UtcNow.ToString("O");
        var command = BuildPipelineCodexCommand(tabId, repoName, TabService.InstanceId, createdAt);
        LaunchInWT(slug, repoPath, $"Codex · {repoName}", command);
        return tabId;
    }

    internal static string BuildPipelineCodexCommand(string tabId, string repoName, string instanceId, string createdAt)
    {
        // Builds the init prefix, then the agent, then cleanup. After the agent returns, files in
        // $_dir named $_tid.* are deleted except the .launch one, so for $_tid = t1 a file
        // t1.state goes and t1.launch stays. The final exit closes the session even though
        // LaunchInWT passes -NoExit. $_dir and $_tid are not set here, so the init prefix must
        // come first.
        return IxronexTabService.BuildScriptInit(tabId, repoName, instanceId, createdAt, "agent")
            + CodexCommand + "\n"
            + "foreach($_ixronexCleanupFile in (Get-ChildItem -LiteralPath $_dir -Filter \"$_tid.*\" -File -EA 0)){\n"
            + "  if($_ixronexCleanupFile.Extension -ne '.launch'){Remove-Item -LiteralPath $_ixronexCleanupFile.FullName -EA 0}\n"
            + "}\n"
            + "exit\n";
    }

    /// <summary>
    /// Same flow as OpenCodexInWT, using CellDevCommand and its own debounce key.
    /// </summary>
    public void OpenCellDevInWT(string repoPath)
    {
        UserActivityService.MarkDesktopAction("terminal_open_celldev");
        if (IsRecentlyLaunched($"celldev:{repoPath}")) return;

        var repoName = GetRepoName(repoPath);
        var slug = $"ixronex-{SanitizeSlug(repoName)}{GetDesktopSlugSuffix()}";
        var command = BuildTrackedAgentCommand(repoName, CellDevCommand);
        LaunchInWT(slug, repoPath, $"CellDev · {repoName}", command);
    }

    /// <summary>
    /// The dispatch variants put $p in the command. DispatchToAgentInWT fills that PowerShell
    /// variable with the prompt text before the command runs.
    /// </summary>
    public void DispatchToClaudeInWT(string repoPath, string prompt)
    {
        UserActivityService.MarkDesktopAction("terminal_dispatch_claude");
        DispatchToAgentInWT(repoPath, prompt,
            agentName: "Claude",
            tmpPrefix: "claude",
            commandWithPrompt: "claude --dangerously-skip-permissions $p");
    }

    public void DispatchToCodexInWT(string repoPath, string prompt)
    {
        UserActivityService.MarkDesktopAction("terminal_dispatch_codex");
        DispatchToAgentInWT(repoPath, prompt,
            agentName: "Codex",
            tmpPrefix: "codex",
            commandWithPrompt: "codex -c \"tui.terminal_title=['spinner','thread']\" --sandbox danger-full-access --ask-for-approval never $p");
    }

    public void DispatchToCellDevInWT(string repoPath, string prompt)
    {
        UserActivityService.MarkDesktopAction("terminal_dispatch_celldev");
        DispatchToAgentInWT(repoPath, prompt,
            agentName: "CellDev",
            tmpPrefix: "celldev",
            commandWithPrompt: "if (-not $env:CELLDEV_MODEL) { $env:CELLDEV_MODEL = 'haiku' }; cdv $p");
    }

    /// <summary>
    /// The sync variants take an optional reason that becomes the prompt's opening sentence. None
    /// of them is debounced or marked as an activity.
    /// </summary>
    public void SyncViaClaudeInWT(string repoPath, string reason = "")
    {
        SyncViaAgentInWT(repoPath, reason,
            agentName: "Claude",
            tmpPrefix: "claude",
            commandWithPrompt: "claude --dangerously-skip-permissions $p");
    }

    public void SyncViaCodexInWT(string repoPath, string reason = "")
    {
        SyncViaAgentInWT(repoPath, reason,
            agentName: "Codex",
            tmpPrefix: "codex",
            commandWithPrompt: "codex -c \"tui.terminal_title=['spinner','thread']\" --sandbox danger-full-access --ask-for-approval never $p");
    }

    public void SyncViaCellDevInWT(string repoPath, string reason = "")
    {
        SyncViaAgentInWT(repoPath, reason,
            agentName: "CellDev",
            tmpPrefix: "celldev",
            commandWithPrompt: "if (-not $env:CELLDEV_MODEL) { $env:CELLDEV_MODEL = 'haiku' }; cdv $p");
    }

    /// <summary>
    /// Runs BuildGitSyncScript in manual mode, so origin is not skipped for a branch tracked on the
    /// ixronex remote. The script ends with exit 1 on an in-progress merge, rebase or similar
    /// state, a detached HEAD, uncommitted changes or commits found only on origin. Otherwise it
    /// rebases, pushes and checks each remote's SHA against HEAD.
    /// </summary>
    public void SyncRepoByGitInWT(string repoPath)
    {
        if (IsRecentlyLaunched($"git-sync:{repoPath}")) return;

        var repoName = GetRepoName(repoPath);
        // The tab always opens in a new window, so this slug only labels the launch for TermPos.
        var slug = $"ixronex-git-sync{GetDesktopSlugSuffix()}";
        LaunchInWT(slug, repoPath, $"Git Sync · {repoName}", BuildGitSyncScript(false), alwaysNewWindow: true);
    }

    /// <summary>
    /// Shared by the three dispatch methods. The slug carries no repo name, so every dispatch from
    /// one instance lands in the same window whatever the repo.
    /// </summary>
    private void DispatchToAgentInWT(string repoPath, string prompt, string agentName, string tmpPrefix, string commandWithPrompt)
    {
        var repoName = GetRepoName(repoPath);
        var slug = $"ixronex-dispatch{GetDesktopSlugSuffix()}";
        var tabTitle = $"{agentName} · {repoName}";

        // The prompt goes through a temp file rather than the command line, so its quotes,
        // newlines and length are never written into the PowerShell command. The GUID name keeps
        // concurrent dispatches from sharing a file.
        var tmpFile = Path.Combine(Path.GetTempPath(), $"ixronex-{tmpPrefix}-{Guid.NewGuid():N}.md");
        // Encoding.UTF8 writes a byte order mark. That lets Get-Content in Windows PowerShell read
        // non-ASCII prompt text as UTF-8 rather than the ANSI code page.
        File.WriteAllText(tmpFile, prompt, Encoding.UTF8);

        // Get-Content -Raw reads the file as one string, so the prompt keeps its line breaks. The
        // file is removed after the agent command returns. EscapePs doubles single quotes because
        // the path sits inside a single-quoted PowerShell string. Windows PowerShell hands $p to the
        // native agent without escaping its double quotes, so each becomes \" (backslashes before it
        // doubled) and the agent reads the prompt as one argument.
        var psCommand =
            $"$p = (Get-Content '{EscapePs(tmpFile)}' -Raw) -replace '(\\\\*)\"', '$1$1\\\"'; {commandWithPrompt}; " +
            $"Remove-Item '{EscapePs(tmpFile)}' -ErrorAction SilentlyContinue";
        // Traces the -replace above: a bare quote becomes backslash-quote, and one backslash
        // before a quote becomes three backslashes and a quote. The agent's argument parsing reads
        // 2n+1 backslashes before a quote as n backslashes and a literal quote, so the original
        // text comes back.
        var wrapped = BuildTrackedAgentCommand(repoName, psCommand);
        LaunchInWT(slug, repoPath, tabTitle, wrapped);
    }

    /// <summary>레포 폴더에서 CLI 에이전트(claude/codex)를 sync 프롬프트와 함께 띄움.</summary>
    private void SyncViaAgentInWT(string repoPath, string reason, string agentName, string tmpPrefix, string commandWithPrompt)
    {
        // Uses the same temp-file and quoting scheme as DispatchToAgentInWT, but the prompt comes
        // from BuildSyncPrompt and each sync opens a new window.
        var repoName = GetRepoName(repoPath);
        // A fixed slug with no instance suffix. Because alwaysNewWindow is set below, it only
        // identifies the launch to TermPos.
        var slug = "ixronex-sync";
        var prompt = BuildSyncPrompt(reason);

        // The sync- part keeps these temp files apart from dispatch files, and the GUID keeps
        // concurrent syncs from sharing one.
        var tmpFile = Path.Combine(Path.GetTempPath(), $"ixronex-sync-{tmpPrefix}-{Guid.NewGuid():N}.md");
        File.WriteAllText(tmpFile, prompt, Encoding.UTF8);

        var psCommand =
            $"$p = (Get-Content '{EscapePs(tmpFile)}' -Raw) -replace '(\\\\*)\"', '$1$1\\\"'; {commandWithPrompt}; " +
            $"Remove-Item '{EscapePs(tmpFile)}' -ErrorAction SilentlyContinue";
        var wrapped = BuildTrackedAgentCommand(repoName, psCommand);
        LaunchInWT(slug, repoPath, $"Sync · {agentName} · {repoName}", wrapped, alwaysNewWindow: true);
    }

    /// <summary>
    /// Creates a tab and returns its init script followed directly by the command. Nothing comes
    /// after the command, so with -NoExit the tab stays at a prompt when the agent ends.
    /// </summary>
    private string BuildTrackedAgentCommand(string repoName, string command)
    {
        var tabId = TabService.CreateTab(repoName);
        var createdAt = DateTime.UtcNow.ToString("O");
        return IxronexTabService.BuildScriptInit(tabId, repoName, TabService.InstanceId, createdAt, "agent") + command;
    }

    /// <summary>
    /// An empty or whitespace reason adds nothing. The fixed instructions that follow tell the
    /// agent to inspect status and remotes, keep build outputs out of commits, and commit with a
    /// descriptive message. They also tell it to stop on commits found only on origin, rebase,
    /// push, verify SHAs with git ls-remote, report and exit.
    /// </summary>
    private static string BuildSyncPrompt(string reason) =>
        (string.IsNullOrWhiteSpace(reason) ? "" : $"상황: {reason}. ") +
        "이 레포를 지금 바로 동기화해줘 (gitoky.com + GitHub 양쪽). " +
        "규칙: (1) git status, git log -3, git remote -v 를 먼저 확인해서 현재 상태와 등록된 remote를 파악해. " +
        "(2) node_modules, dist, __pycache__, .next, bin/Debug, bin/Release, obj/, .celldev/logs, .celldev/task-output 등 빌드산출물은 절대 커밋하지 마. gitignore에 누락된 패턴이 있으면 먼저 추가해. " +
        "(3) 변경 내용을 분석해서 의미 있는 커밋 메시지를 작성해 (단순 'sync' 대신). " +
        "(4) 커밋되지 않은 변경사항이 있으면 커밋해. " +
        "(5) ixronex(GitIxronex)를 기준 원격으로 먼저 사용해. oky가 없으면 origin을 기준으로 사용하고, 둘 다 없으면 중단해서 알려줘. oky와 origin이 모두 있으면 둘을 fetch한 뒤 ixronex/<현재브랜치>...origin/<현재브랜치>를 직접 비교하고, origin에만 있는 커밋이 하나라도 있으면 자동 병합하거나 덮어쓰지 말고 중단해. " +
        "(6) 로컬은 기준 원격의 <현재브랜치> 위로만 rebase해. oky가 있으면 같은 로컬 HEAD를 oky에 먼저 push한 뒤 origin에 push하고, oky가 없으면 origin만 처리해. " +
        "(7) push 후 git ls-remote로 oky를 먼저, origin을 다음으로 검증해 각 원격의 실제 브랜치 SHA가 로컬 HEAD와 같은지 확인해. 하나라도 다르면 성공으로 보고하지 마. " +
        "(8) 마지막에 Local, Origin, GitIxronex SHA와 working tree clean 여부를 명시하고, 모든 작업 완료 후 exit로 종료해.";

    /// <summary>
    /// Git 전용 동기화 스크립트. Claude/Codex 없이 git만으로 원격을 동기화하고,
    /// 실패 시 exit 1로 끝난다. automatic이면 GitIxronex 전용 브랜치의 origin 동기화를 생략한다.
    /// </summary>
    public static string BuildGitSyncScript(bool automatic = false) =>
        "$automaticSync = $" + (automatic ? "true" : "false") + "\n" +
        "$ErrorActionPreference = 'Stop'\r\n" +
        "chcp.com 65001 | Out-Null\r\n" +
        "$OutputEncoding = [Console]::InputEncoding = [Console]::OutputEncoding = [System.Text.Encoding]::UTF8\r\n" +
        "\r\n" +
        "function Invoke-Git {\r\n" +
        "    param([Parameter(ValueFromRemainingArguments = $true)][string[]] $GitArgs)\r\n" +
        "    Write-Host \"> git $($GitArgs -join ' ')\" -ForegroundColor Cyan\r\n" +
        "    & git @GitArgs\r\n" +
        "    if ($LASTEXITCODE -ne 0) {\r\n" +
        "        throw \"git $($GitArgs -join ' ') failed with exit code $LASTEXITCODE\"\r\n" +
        "    }\r\n" +
        "}\r\n" +
        "\r\n" +
        // 라이브 리모트 브랜치 팁 SHA (ls-remote --heads origin = "<sha>\trefs/heads/<branch>"). 로컬 추적 ref에 안 기댐.
        "function Get-RemoteSha {\r\n" +
        "    param(\r\n" +
        "        [Parameter(Mandatory = $true)][string] $Remote,\r\n" +
        "        [Parameter(Mandatory = $true)][string] $Branch\r\n" +
        "    )\r\n" +
        "\r\n" +
        "    Write-Host \"> git ls-remote --heads $Remote refs/heads/$Branch\" -ForegroundColor Cyan\r\n" +
        "    $lines = @(& git ls-remote --heads $Remote \"refs/heads/$Branch\")\r\n" +
        "    $exitCode = $LASTEXITCODE\r\n" +
        "    if ($exitCode -ne 0) {\r\n" +
        "        throw \"git ls-remote --heads $Remote refs/heads/$Branch failed with exit code $exitCode\"\r\n" +
        "    }\r\n" +
        "    $line = $lines | Select-Object -First 1\r\n" +
        "    if ([string]::IsNullOrWhiteSpace($line)) {\r\n" +
        "        throw \"$Remote/$Branch 브랜치의 SHA를 확인할 수 없습니다.\"\r\n" +
        "    }\r\n" +
        "    return ($line -split '\\s+')[0]\r\n" +
        "}\r\n" +
        "\r\n" +
        "try {\r\n" +
        "    foreach ($state in @('rebase-merge', 'rebase-apply', 'MERGE_HEAD', 'CHERRY_PICK_HEAD', 'REVERT_HEAD', 'sequencer')) {\r\n" +
        "        $statePath = [string](& git rev-parse --git-path $state)\r\n" +
        "        if ($LASTEXITCODE -ne 0) { throw \"Git 작업 상태를 확인할 수 없습니다.\" }\r\n" +
        "        if (Test-Path -LiteralPath $statePath) { throw \"진행 중인 Git 작업($state)이 있어 동기화하지 않습니다.\" }\r\n" +
        "    }\r\n" +
        "    $branch = [string](& git branch --show-current)\r\n" +
        "    if ($LASTEXITCODE -ne 0 -or [string]::IsNullOrWhiteSpace($branch)) {\r\n" +
        "        throw \"현재 브랜치를 확인할 수 없습니다. detached HEAD에서는 동기화할 수 없습니다.\"\r\n" +
        "    }\r\n" +
        "    $branch = $branch.Trim()\r\n" +
        "    Write-Host \"Current branch: $branch\" -ForegroundColor DarkGray\r\n" +
        "\r\n" +
        "    $workingTree = @(& git status --porcelain)\r\n" +
        "    if ($LASTEXITCODE -ne 0) {\r\n" +
        "        throw \"git status --porcelain failed with exit code $LASTEXITCODE\"\r\n" +
        "    }\r\n" +
        "    if ($workingTree.Count -gt 0) {\r\n" +
        "        Write-Host \"\"\r\n" +
        "        $workingTree | ForEach-Object { Write-Host $_ }\r\n" +
        "        throw \"커밋되지 않은 변경사항이 있습니다. 변경을 검토하고 먼저 커밋해주세요.\"\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    $remotes = @(& git remote)\r\n" +
        "    if ($LASTEXITCODE -ne 0) {\r\n" +
        "        throw \"git remote failed with exit code $LASTEXITCODE\"\r\n" +
        "    }\r\n" +
        "    # 깃오키 원격 이름은 레포마다 'ixronex' 또는 'gitoky'다(신호등 판정 GitService와 같은 순서).\r\n" +
        "    # 'ixronex'만 보면 'gitoky' 레포는 GitHub만 동기화하고 깃오키를 통째로 건너뛴다.\r\n" +
        "    $ixronexRemote = if ($remotes -contains 'ixronex') { 'ixronex' } elseif ($remotes -contains 'gitoky') { 'gitoky' } else { $null }\r\n" +
        "    $hasIxronex = $null -ne $ixronexRemote\r\n" +
        "    $hasOrigin = $remotes -contains 'origin'\r\n" +
        // GitIxronex 전용 브랜치(예: poc-2026-07-02)는 GitHub에 만들 이유가 없다 — 숨은 정리(자동)일 때만,
        // ixronex 추적 브랜치에 한해 origin의 존재를 실측한다. origin에도 있으면 일반 경로(기존 그물 유지).
        // 보이는 탭(수동 입력 경로)은 판단하지 않고 기존처럼 둘 다 시도(사용자가 직접 본다).
        "    if ($automaticSync -and $hasIxronex -and $hasOrigin) {\r\n" +
        "        $trackedRemote = [string](& git config --get \"branch.$branch.remote\")\r\n" +
        "        if ($trackedRemote -eq $ixronexRemote) {\r\n" +
        "            $originHeads = @(& git ls-remote --heads origin \"refs/heads/$branch\")\r\n" +
        "            if ($LASTEXITCODE -ne 0) { throw \"origin 브랜치 존재 여부를 확인하지 못했습니다.\" }\r\n" +
        "            if ($originHeads.Count -eq 0) {\r\n" +
        "                $hasOrigin = $false\r\n" +
        "                Write-Host \"GitIxronex 전용 브랜치 — origin 동기화 생략\" -ForegroundColor DarkGray\r\n" +
        "            }\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "    if (-not $hasIxronex -and -not $hasOrigin) {\r\n" +
        "        throw \"동기화할 원격 'ixronex' 또는 'origin'이 설정되어 있지 않습니다.\"\r\n" +
        "    }\r\n" +
        "    # 레포 탭 ⇅가 원격별 진행 칸을 그리는 표식(GitSyncScriptOutput.RemotesMarker/PushedMarker).\r\n" +
        "    Write-Host \"[sync] remotes ixronex=$([int]$hasIxronex) origin=$([int]$hasOrigin)\" -ForegroundColor DarkGray\r\n" +
        "\r\n" +
        "    if ($hasIxronex) {\r\n" +
        "        Write-Host \"GitIxronex remote: $ixronexRemote\" -ForegroundColor DarkGray\r\n" +
        "        Invoke-Git fetch $ixronexRemote \"+refs/heads/${branch}:refs/remotes/${ixronexRemote}/${branch}\"\r\n" +
        "    }\r\n" +
        "    if ($hasOrigin) {\r\n" +
        "        Invoke-Git fetch origin \"+refs/heads/${branch}:refs/remotes/origin/${branch}\"\r\n" +
        "    }\r\n" +
        "    if ($hasIxronex -and $hasOrigin) {\r\n" +
        "        Write-Host \"> git rev-list --left-right --count $ixronexRemote/$branch...origin/$branch\" -ForegroundColor Cyan\r\n" +
        "        $remoteCounts = [string](& git rev-list --left-right --count \"$ixronexRemote/$branch...origin/$branch\")\r\n" +
        "        if ($LASTEXITCODE -ne 0) {\r\n" +
        "            throw \"원격 간 커밋 차이를 확인하지 못했습니다.\"\r\n" +
        "        }\r\n" +
        "        $countParts = $remoteCounts -split '\\s+'\r\n" +
        "        if ($countParts.Count -ne 2) {\r\n" +
        "            throw \"원격 간 커밋 차이 결과를 해석하지 못했습니다: $remoteCounts\"\r\n" +
        "        }\r\n" +
        "        $ixronexOnly = [int]$countParts[0]\r\n" +
        "        $originOnly = [int]$countParts[1]\r\n" +
        "        Write-Host \"Remote difference: ixronex-only=$ixronexOnly, origin-only=$originOnly\" -ForegroundColor DarkGray\r\n" +
        "        if ($originOnly -gt 0) {\r\n" +
        "            throw \"origin에 GitOky에 없는 커밋이 $($originOnly)개 있습니다. 자동 병합하지 않고 중단합니다.\"\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    $baseRemote = if ($hasIxronex) { $ixronexRemote } else { 'origin' }\r\n" +
        "    Write-Host \"Base remote: $baseRemote\" -ForegroundColor DarkGray\r\n" +
        "    # 충돌로 멈춘 rebase를 그대로 두면 숨은 실행(레포 탭 ⇅)에선 레포가 사용자 모르게\r\n" +
        "    # rebase 중 상태로 남는다 — 되돌리고 중단한다.\r\n" +
        "    Write-Host \"> git rebase $baseRemote/$branch\" -ForegroundColor Cyan\r\n" +
        "    & git rebase \"$baseRemote/$branch\"\r\n" +
        "    if ($LASTEXITCODE -ne 0) {\r\n" +
        "        & git rebase --abort 2>$null\r\n" +
        "        throw \"rebase 충돌이 있어 되돌렸습니다. $baseRemote/$branch 와 직접 병합해주세요.\"\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    if ($hasOrigin) {\r\n" +
        "        & git merge-base --is-ancestor \"origin/$branch\" HEAD\r\n" +
        "        if ($LASTEXITCODE -ne 0) {\r\n" +
        "            throw \"origin 브랜치가 최종 로컬 HEAD의 조상이 아닙니다. push하지 않고 중단합니다.\"\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    if ($hasIxronex) {\r\n" +
        "        Invoke-Git push $ixronexRemote \"HEAD:refs/heads/$branch\"\r\n" +
        "        # 표식의 'ixronex'는 원격 이름이 아니라 \"깃오키 칸\"이다 — 'gitoky' 원격이어도 그대로 둔다.\r\n" +
        "        Write-Host \"[sync] pushed ixronex\" -ForegroundColor DarkGray\r\n" +
        "    }\r\n" +
        "    if ($hasOrigin) {\r\n" +
        "        Invoke-Git push origin \"HEAD:refs/heads/$branch\"\r\n" +
        "        Write-Host \"[sync] pushed origin\" -ForegroundColor DarkGray\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    $localSha = [string](& git rev-parse HEAD)\r\n" +
        "    if ($LASTEXITCODE -ne 0 -or [string]::IsNullOrWhiteSpace($localSha)) {\r\n" +
        "        throw \"로컬 HEAD SHA를 확인할 수 없습니다.\"\r\n" +
        "    }\r\n" +
        "    $ixronexSha = $null\r\n" +
        "    if ($hasIxronex) {\r\n" +
        "        $ixronexSha = Get-RemoteSha $ixronexRemote $branch\r\n" +
        "        if ($ixronexSha -ne $localSha) {\r\n" +
        "            throw \"GitIxronex SHA 검증 실패: local=$localSha, ixronex=$ixronexSha\"\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    $originSha = $null\r\n" +
        "    if ($hasOrigin) {\r\n" +
        "        $originSha = Get-RemoteSha origin $branch\r\n" +
        "        if ($originSha -ne $localSha) {\r\n" +
        "            throw \"origin SHA 검증 실패: local=$localSha, origin=$originSha\"\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    $finalTree = @(& git status --porcelain)\r\n" +
        "    if ($LASTEXITCODE -ne 0) {\r\n" +
        "        throw \"최종 working tree 상태를 확인할 수 없습니다.\"\r\n" +
        "    }\r\n" +
        "    $treeState = if ($finalTree.Count -eq 0) { \"clean\" } else { \"dirty\" }\r\n" +
        "    $shortLocal = $localSha.Substring(0, [Math]::Min(8, $localSha.Length))\r\n" +
        "\r\n" +
        "    Write-Host \"\"\r\n" +
        "    Write-Host \"Local:        $shortLocal\" -ForegroundColor White\r\n" +
        "    if ($hasIxronex) {\r\n" +
        "        $shortIxronex = $ixronexSha.Substring(0, [Math]::Min(8, $ixronexSha.Length))\r\n" +
        "        Write-Host \"GitIxronex:       $shortIxronex ✓\" -ForegroundColor Green\r\n" +
        "    } else {\r\n" +
        "        Write-Host \"GitIxronex:       not configured\" -ForegroundColor DarkGray\r\n" +
        "    }\r\n" +
        "    if ($hasOrigin) {\r\n" +
        "        $shortOrigin = $originSha.Substring(0, [Math]::Min(8, $originSha.Length))\r\n" +
        "        Write-Host \"Origin:       $shortOrigin ✓\" -ForegroundColor Green\r\n" +
        "    } else {\r\n" +
        "        Write-Host \"Origin:       not configured\" -ForegroundColor DarkGray\r\n" +
        "    }\r\n" +
        "    Write-Host \"Working tree: $treeState\" -ForegroundColor $(if ($treeState -eq \"clean\") { \"Green\" } else { \"Yellow\" })\r\n" +
        "    Invoke-Git status --short --branch\r\n" +
        "    Write-Host \"동기화 완료\" -ForegroundColor Green\r\n" +
        "} catch {\r\n" +
        "    Write-Host \"\"\r\n" +
        "    Write-Host \"동기화 실패: $($_.Exception.Message)\" -ForegroundColor Red\r\n" +
        "    exit 1\r\n" +
        "}";

    /// <summary>
    /// Common launcher for tracked tabs. It runs the script as powershell -NoProfile -NoExit
    /// -EncodedCommand in a new tab, either in the window named by slug or, with alwaysNewWindow,
    /// in a fresh window. Start failures are swallowed; only a missing directory is logged.
    /// </summary>
    private void LaunchInWT(string slug, string repoPath, string tabTitle, string psCommand, bool alwaysNewWindow = false)
    {
        // 사라진 경로로는 wt.exe 자체가 뜨지 않고 조용히 실패한다 — 미리 막고 로그에 남긴다.
        if (string.IsNullOrWhiteSpace(repoPath) || !System.IO.Directory.Exists(repoPath))
        {
            LogService.Log("ExternalApp", $"터미널 실행 스킵 — 로컬 경로 없음: {repoPath}");
            return;
        }

        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so
        // quotes and newlines in the script need no escaping. The script ls becomes bytes 6C 00 73
        // 00 and the argument bABzAA==.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(psCommand));
        // wt reuses a window with the quoted name if one exists and creates it otherwise, so
        // launches with one slug become tabs of one window. The value new always opens another
        // window.
        var windowTarget = alwaysNewWindow ? "new" : $"\"{slug}\"";
        // The bare -- ends wt's own options, so the PowerShell flags after it reach the tab's
        // command instead of being parsed by wt.
        var args =
            $"--window {windowTarget} new-tab " +
            $"--title \"{EscapeArg(tabTitle)}\" " +
            $"--startingDirectory \"{EscapeArg(repoPath)}\" " +
            $"-- powershell.exe -NoProfile -NoExit -EncodedCommand {encoded}";

        // Taken before the start so the new window is not in it. It reaches TermPos only if
        // Process.Start returns without throwing.
        var beforeHwnds = new HashSet<nint>(Win32Api.EnumWtWindows());

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "wt.exe",
                Arguments = args,
                UseShellExecute = true,
            });
            TermPos?.RegisterLaunch(slug, tabTitle, beforeHwnds);
        }
        catch (Exception) { }
    }

    private static string GetRepoName(string repoPath)
    {
        // Takes the folder name after trailing separators are trimmed, so C:\src\app\ gives app.
        // An empty result, as from an empty path, falls back to repo.
        var name = Path.GetFileName(repoPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return name is { Length: > 0 }
            ? name
            : "repo";
    }

    /// <summary>
    /// Every character that is not a word character or hyphen becomes a hyphen, and hyphens are
    /// trimmed from both ends. So my repo.v2 gives my-repo-v2 and (x) gives x. Unicode letters
    /// count as word characters and are kept.
    /// </summary>
    private static string SanitizeSlug(string name) =>
        Regex.Replace(name, @"[^\w\-]", "-").Trim('-');

    /// <summary>
    /// Returns a hyphen plus the six characters after the first colon of InstanceId. It returns
    /// empty text when there is no id, no colon, or fewer than six characters after the colon. For
    /// ab:123456789 the colon is at 2, and 2 + 6 = 8 is under the length 12, so the slice 3..9
    /// gives -123456.
    /// </summary>
    private string GetDesktopSlugSuffix()
    {
        var instanceId = TabService.InstanceId;
        if (string.IsNullOrEmpty(instanceId))
        {
            return "";
        }

        var colonIdx = instanceId.IndexOf(':');
        if (colonIdx < 0 || colonIdx + 6 >= instanceId.Length)
        {
            return "";
        }

        return "-" + instanceId[(colonIdx + 1)..(colonIdx + 7)];
    }

    public void OpenInVSCode(string path)
    {
        try
        {
            // Starts the code command through the shell with the folder path quoted. Failures,
            // such as the command not being found, are swallowed.
            Process.Start(new ProcessStartInfo
            {
                FileName = "code",
                Arguments = $"\"{EscapeArg(path)}\"",
                UseShellExecute = true,
            });
        }
        catch (Exception) { }
    }

    public void OpenProjectInVSCode(string projectName, IEnumerable<string> repoPaths)
    {
        // Materialised once, so the enumerable is read a single time for both counting and
        // building.
        var paths = repoPaths.ToList();
        // With zero paths nothing happens, and one path opens that folder without a workspace
        // file.
        if (paths.Count == 0) return;
        if (paths.Count == 1) { OpenInVSCode(paths[0]); return; }

        try
        {
            // Each path becomes a JSON folder entry with backslashes doubled, so C:\a is written
            // as C:\\a.
            var folders = string.Join(",\n", paths.Select(p =>
                $"    {{ \"path\": \"{p.Replace("\\", "\\\\")}\" }}"));
            var wsContent = $"{{\n  \"folders\": [\n{folders}\n  ]\n}}";
            // The file name depends only on the project name, so opening the same project again
            // overwrites the same temp file.
            var wsPath = Path.Combine(Path.GetTempPath(), $"ixronex-{SanitizeSlug(projectName)}.code-workspace");
            File.WriteAllText(wsPath, wsContent, Encoding.UTF8);
            Process.Start(new ProcessStartInfo
            {
                FileName = "code",
                Arguments = $"\"{EscapeArg(wsPath)}\"",
                UseShellExecute = true,
            });
        }
        catch (Exception) { }
    }

    public void OpenInExplorer(string path)
    {
        try
        {
            // explorer.exe opens the quoted path. Failures are swallowed.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{EscapeArg(path)}\"",
                UseShellExecute = true,
            });
        }
        catch (Exception) { }
    }

    public void OpenUrl(string url)
    {
        // With UseShellExecute, the URL is opened by the handler the system registers for its
        // scheme.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    /// <summary>
    /// Raised from the process's Exited handler with the script and its exit code. Exited is raised
    /// on a thread-pool thread here, so UI work in a subscriber has to be marshalled.
    /// </summary>
    public event Action<IxronexScript, int>? BackgroundScriptCompleted;

    public void RunScript(IxronexScript script, string? repoPath = null)
    {
        try
        {
            // Order of choice: the repoPath argument, then script.RepoPath, then the user profile
            // folder.
            var workDir = repoPath ?? script.RepoPath ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Path.Combine returns SubPath unchanged when it is rooted, so an absolute SubPath
            // replaces the folder instead of extending it.
            if (!string.IsNullOrEmpty(script.SubPath))
                workDir = Path.Combine(workDir, script.SubPath);

            // The counters are updated before the launch, so they also count runs whose start then
            // throws. The exception is swallowed and not reported to the caller.
            script.RunCount++;
            script.LastRunAt = DateTime.Now;

            if (script.ExecMode == ExecMode.Background)
            {
                RunScriptBackground(script, workDir);
                return;
            }

            RunScriptTerminal(script, workDir);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Wraps the shell command in a tracked tab script. With OnExit.Keep the session stays open;
    /// otherwise the $_tid.* files except .launch are removed afterwards and PowerShell ends, since
    /// -NoExit is left out.
    /// </summary>
    private void RunScriptTerminal(IxronexScript script, string workDir)
    {
        var tabId = TabService.CreateTab(script.Name);
        var createdAt = DateTime.UtcNow.ToString("O");
        // The working folder's name, used for the tab record and to group script tabs into one
        // window per folder name.
        var repoName = GetRepoName(workDir);

        var tabScript = IxronexTabService.BuildScriptInit(tabId, repoName, TabService.InstanceId, createdAt, "script", script.Name);
        var tabTitle = script.Name;
        var keepOpen = script.OnExit == OnExit.Keep;

        var extraScript = keepOpen
            ? tabScript + BuildShellCommand(script, workDir)
            : tabScript + BuildShellCommand(script, workDir) + "\n" +
              "foreach($_ixronexCleanupFile in (Get-ChildItem -LiteralPath $_dir -Filter \"$_tid.*\" -File -EA 0)){\n" +
              "  if($_ixronexCleanupFile.Extension -ne '.launch'){Remove-Item -LiteralPath $_ixronexCleanupFile.FullName -EA 0}\n" +
              "}\n";
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(extraScript));
        // Only Keep adds -NoExit. Without it the session ends when the encoded script finishes.
        var sessionArgs = keepOpen ? "-NoProfile -NoExit -EncodedCommand" : "-NoProfile -EncodedCommand";
        var windowSlug = $"ixronex-sh-{SanitizeSlug(repoName)}{GetDesktopSlugSuffix()}";
        var args =
            $"--window \"{windowSlug}\" new-tab --title \"{EscapeArg(tabTitle)}\" " +
            $"--startingDirectory \"{EscapeArg(workDir)}\" " +
            $"-- powershell.exe {sessionArgs} {encoded}";

        // Without Windows Terminal, the same encoded script runs in a plain PowerShell window and
        // nothing is registered with TermPos.
        if (IsWtAvailable())
        {
            var before = new HashSet<nint>(Win32Api.EnumWtWindows());
            Process.Start(new ProcessStartInfo
            {
                FileName = "wt.exe",
                Arguments = args,
                UseShellExecute = true,
            });
            TermPos?.RegisterLaunch(windowSlug, tabTitle, before);
        }
        else
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"{sessionArgs} {encoded}",
                WorkingDirectory = workDir,
                UseShellExecute = true,
            });
        }
    }

    /// <summary>
    /// Runs the command in a hidden PowerShell with no window and no shell execute, and logs the
    /// PID. On exit it logs, disposes the process and raises BackgroundScriptCompleted. Output is
    /// not redirected, so nothing the script prints is captured here.
    /// </summary>
    private void RunScriptBackground(IxronexScript script, string workDir)
    {
        var shellCommand = BuildShellCommand(script, workDir);
        var packaged = Convert.ToBase64String(Encoding.Unicode.GetBytes(shellCommand));

        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand {packaged}",
            WorkingDirectory = workDir,
            UseShellExecute = false,
            CreateNoWindow  = true,
        };
        var proc = Process.Start(psi);
        // Process.Start can return null without throwing; the run then ends with no event.
        if (proc is null) return;

        // Exited is raised only when this is set.
        proc.EnableRaisingEvents = true;
        LogService.Log("BgScript", $"백그라운드 프로세스 시작: {script.Name} (PID={proc.Id})");
        proc.Exited += (_, _) =>
        {
            try
            {
                // ExitCode is read before Dispose because a disposed Process no longer gives
                // access to it.
                var exitCode = proc.ExitCode;
                LogService.Log("BgScript", $"프로세스 종료: {script.Name}, exitCode={exitCode}");
                proc.Dispose();
                BackgroundScriptCompleted?.Invoke(script, exitCode);
            }
            catch (Exception ex)
            {
                // Errors from logging or from a subscriber stop here instead of escaping the
                // callback.
                LogService.Error("BgScript", ex);
            }
        };
    }

    /// <summary>
    /// Turns the script into one PowerShell command for the chosen shell. Each variant first echoes
    /// the command with single quotes doubled, so the echo stays a literal string. Bash also covers
    /// any unknown ShellType.
    /// </summary>
    private string BuildShellCommand(IxronexScript script, string workDir)
    {
        string cmd;
        switch (script.Shell)
        {
            case ShellType.PowerShell:
                // The command text runs directly after the console is switched to code page 65001
                // with UTF-8 encodings and moved to workDir.
                cmd = $"& chcp.com 65001 | Out-Null; $OutputEncoding = [Console]::InputEncoding = [Console]::OutputEncoding = [System.Text.Encoding]::UTF8; Set-Location '{EscapePs(workDir)}'; Write-Host '> {EscapePs(script.Command)}'; {script.Command}";
                break;
            case ShellType.Cmd:
                // cmd.exe gets /K to stay open for Keep and /C otherwise. The whole cmd line sits
                // in a single-quoted PowerShell string, so the path is escaped for double quotes
                // inside cmd and then for single quotes in PowerShell.
                cmd = $"Write-Host '> {EscapePs(script.Command)}'; " +
                      $"& cmd.exe {(script.OnExit == OnExit.Keep ? "/K" : "/C")} 'chcp 65001 >nul & cd /d \"{EscapePs(EscapeArg(workDir))}\" && {EscapePs(script.Command)}'";
                break;
            case ShellType.Bash:
            default:
                // Falls back to bash.exe resolved from PATH when no Git for Windows install is
                // found.
                var bash = FindGitBash() ?? "bash.exe";
                var unixWorkDir = ToUnixPath(workDir);
                // --login으로 .bash_profile 로드(Windows .bashrc는 대화형 비로그인 shell에서 auto-source 안됨)
                // -i --login을 합치면 GNU bash가 invalid option으로 처리하니 분리한다.
                var keepOpenBash = script.OnExit == OnExit.Keep ? "; exec bash" : "";
                var normalizedCmd = NormalizeBashCommand(script.Command);
                // With workDir C:\src\app and command build.sh this gives cd '/c/src/app' &&
                // ./build.sh. EscapePs then doubles those inner quotes so the outer single-quoted
                // PowerShell string passes them to bash intact.
                var bashInner = $"cd '{EscapePs(unixWorkDir)}' && {normalizedCmd}{keepOpenBash}";
                cmd = $"Write-Host '> {EscapePs(script.Command)}'; " +
                      $"& '{EscapePs(bash)}' --login -i -c '{EscapePs(bashInner)}'";
                break;
        }
        // Only terminal PowerShell scripts with OnExit.Auto pause on failure. A nonzero
        // $LASTEXITCODE or a false $? waits for a key before the tab closes, so the error stays
        // readable.
        if (script.OnExit == OnExit.Auto && script.ExecMode == ExecMode.Terminal && script.Shell == ShellType.PowerShell)
        {
            cmd += "; if ($LASTEXITCODE -ne 0 -or -not $?) { Write-Host 'Press any key to close...' -ForegroundColor Red; $null = $Host.UI.RawUI.ReadKey('NoEcho,IncludeKeyDown') }";
        }
        return cmd;
    }

    /// <summary>
    /// Reads the Git for Windows install path from the machine registry, then checks the usual
    /// install folders. It returns null when none holds bin\bash.exe; registry errors fall through
    /// to the folder checks.
    /// </summary>
    private static string? FindGitBash()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GitForWindows");
            if (key?.GetValue("InstallPath") is string installPath)
            {
                var p = Path.Combine(installPath, "bin", "bash.exe");
                if (File.Exists(p)) return p;
            }
        }
        catch { }

        foreach (var candidate in new[]
        {
            @"C:\Program Files\Git\bin\bash.exe",
            @"C:\Program Files (x86)\Git\bin\bash.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Git\bin\bash.exe"),
        })
        {
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Converts a drive path to the form bash uses, lowering only the drive letter: C:\Src\App
    /// becomes /c/Src/App. Paths without a drive letter only have their backslashes turned into
    /// slashes.
    /// </summary>
    private static string ToUnixPath(string winPath)
    {
        if (winPath.Length >= 2 && winPath[1] == ':')
        {
            return "/" + char.ToLower(winPath[0]) + winPath[2..].Replace('\\', '/');
        }
        return winPath.Replace('\\', '/');
    }

    /// <summary>
    /// Prefixes ./ when the first word ends in .sh and does not start with ./, / or ~/, so the
    /// script resolves from the working folder instead of PATH. So build.sh -v becomes ./build.sh
    /// -v and scripts/x.sh becomes ./scripts/x.sh. Any other first word, such as bash, leaves the
    /// command unchanged.
    /// </summary>
    private static string NormalizeBashCommand(string cmd)
    {
        var firstWord = cmd.Split(' ', 2)[0];
        if (firstWord.EndsWith(".sh", StringComparison.OrdinalIgnoreCase) &&
            !firstWord.StartsWith("./") && !firstWord.StartsWith("/") && !firstWord.StartsWith("~/"))
        {
            return "./" + cmd;
        }
        return cmd;
    }

    /// <summary>
    /// A single quote is the only character that needs escaping inside a single-quoted PowerShell
    /// string, so it's becomes it''s.
    /// </summary>
    private static string EscapePs(string value) =>
        value.Replace("'", "''");

    /// <summary>
    /// Runs where wt.exe and treats exit code 0 as found. If where has not exited within one
    /// second, reading ExitCode throws and the catch returns false, as it does when where cannot
    /// start.
    /// </summary>
    private static bool IsWtAvailable()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "where",
                Arguments = "wt.exe",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            using var proc = Process.Start(psi);
            proc?.WaitForExit(1000);
            return proc?.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Starts exe as a new Windows Terminal tab at workDir when wt is available, otherwise directly
    /// through the shell with workDir as its working folder. The args text is appended to the wt
    /// command line as given.
    /// </summary>
    private static void RunInTerminal(string exe, string args, string workDir, string tabTitle)
    {
        if (IsWtAvailable())
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "wt.exe",
                Arguments = $"new-tab --title \"{EscapeArg(tabTitle)}\" --startingDirectory \"{EscapeArg(workDir)}\" {exe} {args}",
                UseShellExecute = true,
            });
        }
        else
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                WorkingDirectory = workDir,
                UseShellExecute = true,
            });
        }
    }

    /// <summary>
    /// Backslash-escapes double quotes for text placed inside quoted process arguments. Trailing
    /// backslashes are doubled so a path such as "D:\" does not escape the closing quote.
    /// </summary>
    private static string EscapeArg(string value) =>
        value.Replace("\"", "\\\"") + new string('\\', value.Length - value.TrimEnd('\\').Length);
}
