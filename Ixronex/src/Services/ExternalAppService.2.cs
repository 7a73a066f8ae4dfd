/*
 * Starts external programs for repositories and saved scripts: Windows Terminal tabs that run
 * agent CLIs, a Git sync script or user scripts, plus VS Code, Explorer and URLs. Most terminal
 * launches build a PowerShell script and encode it as UTF-16 base64 for wt.exe. That script is
 * often prefixed by an IxronexTabService init for a freshly created tab. A named window built from
 * the repo name and the app instance id groups related tabs into one window per instance. Before
 * each WT launch the open WT window handles are snapshotted and passed with the slug and tab title
 * to TermPos. A locked per-key 800 ms debounce stops double clicks from launching twice, and most
 * process-start failures are caught and ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Ixronex.Helpers;
using Ixronex.Models;
using Microsoft.Win32;

namespace Ixronex.Services;

public class ExternalAppService
{
    /// <summary>
    /// Codex invocation used by OpenCodexInWT and the pipeline tab. The dispatch and sync methods
    /// spell out the same text with $p appended instead of using this constant, so edits here do
    /// not reach them.
    /// </summary>
    private const string CodexCommand =
        "codex -c \"tui.terminal_title=['spinner','thread']\"" +
        " --sandbox danger-full-access --ask-for-approval never";

    /// <summary>
    /// The PowerShell guard sets CELLDEV_MODEL only when it is unset or empty, so a value already
    /// in the environment wins; cdv runs afterwards either way. The dispatch and sync methods
    /// inline the same text with $p appended.
    /// </summary>
    internal const string CellDevCommand =
        "if (-not $env:CELLDEV_MODEL) { $env:CELLDEV_MODEL = 'haiku' }; cdv";

    /// <summary>터미널 창 위치 관리자.</summary>
    public TerminalPositionService? TermPos { get; set; }

    /// <summary>
    /// One instance per service. Its InstanceId feeds GetDesktopSlugSuffix and every tab init
    /// script, and CreateTab is called once for each tracked launch.
    /// </summary>
    public IxronexTabService TabService { get; } = new();

    // 같은 창의 이중 클릭/Enter 중복 입력을 막기 위한 짧은 디바운스.
    private readonly Dictionary<string, DateTime> _lastLaunchAtUtc =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Makes the lookup-and-store in IsRecentlyLaunched one step, so two near-simultaneous calls
    /// with the same key cannot both find no entry and both launch.
    /// </summary>
    private readonly object _launchGate = new();
    private static readonly TimeSpan LaunchDebounce = TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// Keys compare case-insensitively, so "claude:C:\Repo" and "claude:c:\repo" count as the same
    /// launch. A rejected call returns before storing, so repeated clicks do not extend the window.
    /// For example, a click accepted at 0 ms blocks one at 500 ms, and a click at 900 ms is
    /// accepted because 900 − 0 ≥ 800.
    /// </summary>
    private bool IsRecentlyLaunched(string key)
    {
        lock (_launchGate)
        {
            var now = DateTime.UtcNow;
            if (_lastLaunchAtUtc.TryGetValue(key, out var last) && now - last < LaunchDebounce)
                return true;
            _lastLaunchAtUtc[key] = now;
            return false;
        }
    }

    // ---- Claude ----

    public void OpenInWindowsTerminal(string path, string tabTitle)
    {
        // 디바운스: 같은 경로를 짧은 시간 안에 클릭해도 1번만 실행되게.
        if (IsRecentlyLaunched("wt:" + path)) return;
        try
        {
            // IsWtAvailable runs `where wt.exe` on every call. When it reports false, a plain
            // PowerShell window opens instead and TermPos is not told about it.
            if (IsWtAvailable())
            {
                // Handles of the WT windows that exist before the launch. RegisterLaunch gets this
                // set, so the window this launch adds is the one missing from it.
                var before = new HashSet<nint>(Win32Api.EnumWtWindows());
                var startInfo = new ProcessStartInfo
                {
                    FileName = "wt.exe",
                    Arguments = $"new-tab --title \"{EscapeArg(tabTitle)}\" --startingDirectory \"{EscapeArg(path)}\"",
                    UseShellExecute = true
                };
                // No --window argument is passed here, unlike LaunchInWT. The slug below therefore
                // only names the launch for TermPos and does not choose a window.
                Process.Start(startInfo);
                // 해당 탭 제목으로 우리 WT 창을 식별해 — 아까 있던 창으로 묶이지 않게
                var slug = "ixronex-wt-" + SanitizeSlug(tabTitle);
                TermPos?.RegisterLaunch(slug, tabTitle, before);
            }
            else
            {
                // The path sits in a single-quoted PowerShell literal inside a double-quoted
                // command-line argument. EscapePs doubles single quotes first, then EscapeArg
                // backslash-escapes double quotes. WorkingDirectory also sets the start folder.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoExit -Command \"Set-Location '{EscapeArg(EscapePs(path))}'\"",
                    WorkingDirectory = path,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The desktop action is recorded before the debounce check, so even a suppressed double click
    /// is recorded. The slug "ixronex-&lt;repo&gt;&lt;suffix&gt;" is the same one OpenCodexInWT,
    /// OpenCellDevInWT and OpenPipelineCodexInWT build, so these agent tabs of a repo share one
    /// window per app instance.
    /// </summary>
    public void OpenClaudeInWT(string repoPath, bool chrome = false)
    {
        UserActivityService.MarkDesktopAction(
            chrome ? "terminal_open_claude_chrome" : "terminal_open_claude");
        // 디바운스: 빠른 이중 클릭으로 명령이 2번 전송되는 중복 실행 방지.
        if (IsRecentlyLaunched((chrome ? "claude-chrome:" : "claude:") + repoPath)) return;
        var repoName = GetRepoName(repoPath);
        var slug = "ixronex-" + SanitizeSlug(repoName) + GetDesktopSlugSuffix();
        var id = TabService.CreateTab(repoName);
        // The "O" round-trip format keeps full precision, and because the value is UTC it ends in
        // "Z".
        var created = DateTime.UtcNow.ToString("O");
        var script = IxronexTabService.BuildScript(id, repoName, TabService.InstanceId, created, chrome);
        LaunchInWT(slug, repoPath, $"Claude · {repoName}", script);
    }

    /// <summary>
    /// Unlike OpenClaudeInWT, this is neither debounced nor recorded as a desktop action. The
    /// "ixronex-rc-" prefix keeps remote-control tabs in their own window. The tab id is returned
    /// so the caller can follow that tab.
    /// </summary>
    public string OpenClaudeRemoteControlInWT(string repoPath, string sessionName)
    {
        var repoName = GetRepoName(repoPath);
        var slug = "ixronex-rc-" + SanitizeSlug(repoName) + GetDesktopSlugSuffix();
        var id = TabService.CreateTab(repoName);
        var created = DateTime.UtcNow.ToString("O");
        var script = IxronexTabService.BuildRemoteControlScript(
            id, repoName, TabService.InstanceId, created, sessionName);
        LaunchInWT(slug, repoPath, $"Claude RC · {repoName}", script);
        return id;
    }

    // ---- Terminal presets ----
    // Codex·CellDev 실행도 Claude 터미널처럼 추적 탭으로 열고 터미널 위치를 관리한다.

    /// <summary>Codex를 추적 탭으로 연다(우클릭 메뉴 "터미널에서 열기").</summary>
    public void OpenCodexInWT(string repoPath)
    {
        // The debounce key is prefixed per tool, so opening Claude and then Codex for the same
        // repo within 800 ms still starts both.
        UserActivityService.MarkDesktopAction("terminal_open_codex");
        // 디바운스: 빠른 이중 클릭으로 같은 창에 2번 실행되는 것을 막는다.
        if (IsRecentlyLaunched("codex:" + repoPath)) return;
        var repoName = GetRepoName(repoPath);
        var slug = "ixronex-" + SanitizeSlug(repoName) + GetDesktopSlugSuffix();
        // BuildTrackedAgentCommand creates the tab entry here, before LaunchInWT checks that the
        // folder exists.
        LaunchInWT(slug, repoPath, $"Codex · {repoName}",
            BuildTrackedAgentCommand(repoName, CodexCommand));
    }

    /// <summary>캔버스 파이프라인용 Codex 탭 — 추적/위치관리가 적용된 탭을 열고 탭 ID를 돌려준다.</summary>
    public string OpenPipelineCodexInWT(string repoPath)
    {
        // Not debounced: each call creates a fresh tab id and returns it, so repeated pipeline
        // runs get separate tabs.
        var repoName = GetRepoName(repoPath);
        var slug = "ixronex-" + SanitizeSlug(repoName) + GetDesktopSlugSuffix();
        var id = TabService.CreateTab(repoName);
        var created = DateTime.UtcNow.ToString("O");
        // The pipeline script ends with cleanup and exit, so the tab closes once codex returns,
        // despite the -NoExit that LaunchInWT adds.
        var script = BuildPipelineCodexCommand(id, repoName, TabService.InstanceId, created);
        LaunchInWT(slug, repoPath, $"Codex · {repoName}", script);
        return id;
    }

    // 캔버스 파이프라인 전용. codex 종료 뒤 탭 상태 파일을 치우고 창을 닫아,
    // 끝난 터미널이 대기 창으로 남지 않게 한다.
    internal static string BuildPipelineCodexCommand(
        string tabId, string repoName, string instanceId, string createdAt) =>
        IxronexTabService.BuildScriptInit(tabId, repoName, instanceId, createdAt, "agent", "") +
        CodexCommand + "\r\n" +
        "Remove-Item \"$_dir\\$_tid.*\" -EA 0\r\n" +
        "exit\n";

    /// <summary>
    /// Same flow as OpenCodexInWT, with its own "celldev:" debounce key and the CellDev command.
    /// </summary>
    public void OpenCellDevInWT(string repoPath)
    {
        UserActivityService.MarkDesktopAction("terminal_open_celldev");
        if (IsRecentlyLaunched("celldev:" + repoPath)) return;
        var repoName = GetRepoName(repoPath);
        var slug = "ixronex-" + SanitizeSlug(repoName) + GetDesktopSlugSuffix();
        LaunchInWT(slug, repoPath, $"CellDev · {repoName}",
            BuildTrackedAgentCommand(repoName, CellDevCommand));
    }

    /// <summary>
    /// Dispatches hand the prompt over through a temp file that DispatchToAgentInWT loads into $p.
    /// The agent command strings only reference $p.
    /// </summary>
    public void DispatchToClaudeInWT(string repoPath, string prompt)
    {
        UserActivityService.MarkDesktopAction("terminal_dispatch_claude");
        // PowerShell passes a variable to a native program as one argument, so a prompt with
        // spaces or line breaks reaches the CLI as a single argument.
        DispatchToAgentInWT(repoPath, prompt, "Claude", "claude",
            "claude --dangerously-skip-permissions $p");
    }

    public void DispatchToCodexInWT(string repoPath, string prompt)
    {
        UserActivityService.MarkDesktopAction("terminal_dispatch_codex");
        // Same text as CodexCommand with $p appended.
        DispatchToAgentInWT(repoPath, prompt, "Codex", "codex", "codex -c \"tui.terminal_title=['spinner','thread']\" --sandbox danger-full-access --ask-for-approval never $p");
    }

    public void DispatchToCellDevInWT(string repoPath, string prompt)
    {
        UserActivityService.MarkDesktopAction("terminal_dispatch_celldev");
        DispatchToAgentInWT(repoPath, prompt, "CellDev", "celldev",
            "if (-not $env:CELLDEV_MODEL) { $env:CELLDEV_MODEL = 'haiku' }; cdv $p");
    }

    // ---- Repository Sync ----
    public void SyncViaClaudeInWT(string repoPath, string reason = "")
    {
        // Sync variants send the fixed BuildSyncPrompt text, plus the optional reason, through the
        // same temp-file route as dispatches. They record no desktop action and are not debounced.
        SyncViaAgentInWT(repoPath, reason, "Claude", "claude",
            "claude --dangerously-skip-permissions $p");
    }

    public void SyncViaCodexInWT(string repoPath, string reason = "")
    {
        SyncViaAgentInWT(repoPath, reason, "Codex", "codex", "codex -c \"tui.terminal_title=['spinner','thread']\" --sandbox danger-full-access --ask-for-approval never $p");
    }

    public void SyncViaCellDevInWT(string repoPath, string reason = "")
    {
        SyncViaAgentInWT(repoPath, reason, "CellDev", "celldev",
            "if (-not $env:CELLDEV_MODEL) { $env:CELLDEV_MODEL = 'haiku' }; cdv $p");
    }

    /// <summary>
    /// Runs BuildGitSyncScript with automatic false in a visible tab. No tab-service init is
    /// prepended, so the tab is not tracked. Only the "git-sync:" debounce key prevents double
    /// runs.
    /// </summary>
    public void SyncRepoByGitInWT(string repoPath)
    {
        if (IsRecentlyLaunched("git-sync:" + repoPath)) return;

        var repoName = GetRepoName(repoPath);
        // The slug has no repo name. Because alwaysNewWindow is set, it does not pick a window and
        // only labels the launch for TermPos.
        var slug = "ixronex-git-sync" + GetDesktopSlugSuffix();
        LaunchInWT(slug, repoPath, $"Git Sync · {repoName}",
            BuildGitSyncScript(automatic: false), alwaysNewWindow: true);
    }

    /// <summary>
    /// Each dispatch writes its prompt to a UTF-8 temp file with a GUID name, so concurrent
    /// dispatches do not share a file. The write is outside any try, so an IO failure reaches the
    /// caller.
    /// </summary>
    private void DispatchToAgentInWT(string repoPath, string prompt,
        string agentName, string tmpPrefix, string commandWithPrompt)
    {
        var repoName = GetRepoName(repoPath);
        // All dispatches share one "ixronex-dispatch" window per app instance instead of one
        // window per repo.
        var slug = "ixronex-dispatch" + GetDesktopSlugSuffix();
        var tabTitle = $"{agentName} · {repoName}";
        // Example name: "ixronex-claude-" followed by 32 hex digits (the GUID in "N" format) and
        // ".md".
        var tmpFile = Path.Combine(Path.GetTempPath(),
            $"ixronex-{tmpPrefix}-{Guid.NewGuid():N}.md");
        File.WriteAllText(tmpFile, prompt, Encoding.UTF8);
        // The temp file is read into $p before the agent command runs, and removed only after the
        // command returns. If the tab is closed early, the file stays behind.
        // Windows PowerShell passes $p on without escaping its double quotes, so they are escaped here.
        var psCommand = BuildTrackedAgentCommand(repoName,
            $"$p = (Get-Content '{EscapePs(tmpFile)}' -Raw) -replace '(\\\\*)\"', '$1$1\\\"'; {commandWithPrompt}; " +
            $"Remove-Item '{EscapePs(tmpFile)}' -ErrorAction SilentlyContinue");
        // Worked example of the -replace: say "hi" becomes say \"hi\", and a\" becomes a\\\". Each
        // run of backslashes before a quote is doubled and the quote gets one more backslash,
        // which native argument parsing turns back into the original text.
        LaunchInWT(slug, repoPath, tabTitle, psCommand);
    }

    /// <summary>
    /// Differs from DispatchToAgentInWT in its fixed "ixronex-sync" slug, a temp name with a
    /// "sync-" part, a "Sync ·" tab title and a forced new window.
    /// </summary>
    private void SyncViaAgentInWT(string repoPath, string reason,
        string agentName, string tmpPrefix, string commandWithPrompt)
    {
        var repoName = GetRepoName(repoPath);
        var slug = "ixronex-sync";
        // The prompt text is fixed apart from the optional reason prefix.
        var prompt = BuildSyncPrompt(reason);
        var tmpFile = Path.Combine(Path.GetTempPath(),
            $"ixronex-sync-{tmpPrefix}-{Guid.NewGuid():N}.md");
        File.WriteAllText(tmpFile, prompt, Encoding.UTF8);
        var psCommand = BuildTrackedAgentCommand(repoName,
            $"$p = (Get-Content '{EscapePs(tmpFile)}' -Raw) -replace '(\\\\*)\"', '$1$1\\\"'; {commandWithPrompt}; " +
            $"Remove-Item '{EscapePs(tmpFile)}' -ErrorAction SilentlyContinue");
        LaunchInWT(slug, repoPath, $"Sync · {agentName} · {repoName}",
            psCommand, alwaysNewWindow: true);
    }

    /// <summary>Codex/CellDev 명령을 Claude 터미널과 같은 방식으로 추적되는 탭에 싣는다.</summary>
    private string BuildTrackedAgentCommand(string repoName, string command)
    {
        // Every call creates a new tracked tab entry, even when LaunchInWT later skips the
        // launch because the path is missing.
        var id = TabService.CreateTab(repoName);
        var created = DateTime.UtcNow.ToString("O");
        // Tab kind "agent" with an empty label; RunScriptTerminal passes "script" and the script
        // name instead.
        var init = IxronexTabService.BuildScriptInit(
            id, repoName, TabService.InstanceId, created, "agent", "");
        // The init text and the command are joined as-is, with nothing inserted between them.
        return init + command;
    }

    /// <summary>
    /// A non-blank reason becomes a prefix: "push failed" gives a prompt starting with "상황: push
    /// failed. ". A null, empty or whitespace reason adds nothing. The rest is a fixed instruction
    /// list: inspect status and remotes, never commit build output, commit with a meaningful
    /// message, compare the remotes and stop on divergence, rebase, push, verify remote SHAs,
    /// report, then exit.
    /// </summary>
    private static string BuildSyncPrompt(string reason)
    {
        var reasonPart = string.IsNullOrWhiteSpace(reason) ? "" : $"상황: {reason}. ";
        return $"{reasonPart}이 레포를 지금 바로 동기화해줘 (githost.example + GitHub 양쪽). " +
            "규칙: " +
            "(1) git status, git log -3, git remote -v 를 먼저 확인해서 현재 상태와 등록된 remote를 파악해. " +
            "(2) node_modules, dist, __pycache__, .next, bin/Debug, bin/Release, obj/, .celldev/logs, .celldev/task-output 등 빌드산출물은 절대 커밋하지 마. gitignore에 누락된 패턴이 있으면 먼저 추가해. " +
            "(3) 변경 내용을 분석해서 의미 있는 커밋 메시지를 작성해 (단순 'sync' 대신). " +
            "(4) 커밋되지 않은 변경사항이 있으면 커밋해. " +
            "(5) ixronex(GitIxronex)를 기준 원격으로 먼저 사용해. oky가 없으면 origin을 기준으로 사용하고, 둘 다 없으면 중단해서 알려줘. oky와 origin이 모두 있으면 둘을 fetch한 뒤 ixronex/<현재브랜치>...origin/<현재브랜치>를 직접 비교하고, origin에만 있는 커밋이 하나라도 있으면 자동 병합하거나 덮어쓰지 말고 중단해. " +
            "(6) 로컬은 기준 원격의 <현재브랜치> 위로만 rebase해. oky가 있으면 같은 로컬 HEAD를 oky에 먼저 push한 뒤 origin에 push하고, oky가 없으면 origin만 처리해. " +
            "(7) push 후 git ls-remote로 oky를 먼저, origin을 다음으로 검증해 각 원격의 실제 브랜치 SHA가 로컬 HEAD와 같은지 확인해. 하나라도 다르면 성공으로 보고하지 마. " +
            "(8) 마지막에 Local, Origin, GitIxronex SHA와 working tree clean 여부를 명시하고, 모든 작업 완료 후 exit로 종료해.";
    }

    /// <summary>
    /// Emits a standalone PowerShell script; automatic only sets $automaticSync, which lets a
    /// branch tracking the GitIxronex remote skip origin when origin lacks that branch. The script
    /// refuses to run during rebase, merge, cherry-pick or revert, on detached HEAD, or with
    /// uncommitted changes. It picks remote 'ixronex', else 'gitoky', and fetches. With both
    /// remotes it reads rev-list --left-right --count: "3 0" proceeds, while "0 2" aborts because
    /// origin has two extra commits. It then rebases (aborting on conflict), pushes GitIxronex
    /// before origin, checks each ls-remote SHA equals HEAD, and exits 1 on any error.
    /// </summary>
    public static string BuildGitSyncScript(bool automatic = false) =>
        $"$automaticSync = ${(automatic ? "true" : "false")}\n" +
        "$ErrorActionPreference = 'Stop'\r\n" +
        "chcp.com 65001 | Out-Null\r\n" +
        "$OutputEncoding = [Console]::InputEncoding = [Console]::OutputEncoding = [System.Text.Encoding]::UTF8\r\n\r\n" +
        "function Invoke-Git {\r\n" +
        "    param([Parameter(ValueFromRemainingArguments = $true)][string[]] $GitArgs)\r\n" +
        "    Write-Host \"> git $($GitArgs -join ' ')\" -ForegroundColor Cyan\r\n" +
        "    & git @GitArgs\r\n" +
        "    if ($LASTEXITCODE -ne 0) {\r\n" +
        "        throw \"git $($GitArgs -join ' ') failed with exit code $LASTEXITCODE\"\r\n" +
        "    }\r\n" +
        "}\r\n\r\n" +
        "function Get-RemoteSha {\r\n" +
        "    param(\r\n" +
        "        [Parameter(Mandatory = $true)][string] $Remote,\r\n" +
        "        [Parameter(Mandatory = $true)][string] $Branch\r\n" +
        "    )\r\n\r\n" +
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
        "}\r\n\r\n" +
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
        "    Write-Host \"Current branch: $branch\" -ForegroundColor DarkGray\r\n\r\n" +
        "    $workingTree = @(& git status --porcelain)\r\n" +
        "    if ($LASTEXITCODE -ne 0) {\r\n" +
        "        throw \"git status --porcelain failed with exit code $LASTEXITCODE\"\r\n" +
        "    }\r\n" +
        "    if ($workingTree.Count -gt 0) {\r\n" +
        "        Write-Host \"\"\r\n" +
        "        $workingTree | ForEach-Object { Write-Host $_ }\r\n" +
        "        throw \"커밋되지 않은 변경사항이 있습니다. 변경을 검토하고 먼저 커밋해주세요.\"\r\n" +
        "    }\r\n\r\n" +
        "    $remotes = @(& git remote)\r\n" +
        "    if ($LASTEXITCODE -ne 0) {\r\n" +
        "        throw \"git remote failed with exit code $LASTEXITCODE\"\r\n" +
        "    }\r\n" +
        "    # 깃오키 원격 이름은 레포마다 'ixronex' 또는 'gitoky'다(신호등 판정 GitService와 같은 순서).\r\n" +
        "    # 'ixronex'만 보면 'gitoky' 레포는 GitHub만 동기화하고 깃오키를 통째로 건너뛴다.\r\n" +
        "    $ixronexRemote = if ($remotes -contains 'ixronex') { 'ixronex' } elseif ($remotes -contains 'gitoky') { 'gitoky' } else { $null }\r\n" +
        "    $hasIxronex = $null -ne $ixronexRemote\r\n" +
        "    $hasOrigin = $remotes -contains 'origin'\r\n" +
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
        "    Write-Host \"[sync] remotes ixronex=$([int]$hasIxronex) origin=$([int]$hasOrigin)\" -ForegroundColor DarkGray\r\n\r\n" +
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
        "            throw \"origin에 GitOky에 없는 커밋이 $originOnly개 있습니다. 자동 병합하지 않고 중단합니다.\"\r\n" +
        "        }\r\n" +
        "    }\r\n\r\n" +
        "    $baseRemote = if ($hasIxronex) { $ixronexRemote } else { 'origin' }\r\n" +
        "    Write-Host \"Base remote: $baseRemote\" -ForegroundColor DarkGray\r\n" +
        "    # 충돌로 멈춘 rebase를 그대로 두면 숨은 실행(레포 탭 ⇅)에선 레포가 사용자 모르게\r\n" +
        "    # rebase 중 상태로 남는다 — 되돌리고 중단한다.\r\n" +
        "    Write-Host \"> git rebase $baseRemote/$branch\" -ForegroundColor Cyan\r\n" +
        "    & git rebase \"$baseRemote/$branch\"\r\n" +
        "    if ($LASTEXITCODE -ne 0) {\r\n" +
        "        & git rebase --abort 2>$null\r\n" +
        "        throw \"rebase 충돌이 있어 되돌렸습니다. $baseRemote/$branch 와 직접 병합해주세요.\"\r\n" +
        "    }\r\n\r\n" +
        "    if ($hasOrigin) {\r\n" +
        "        & git merge-base --is-ancestor \"origin/$branch\" HEAD\r\n" +
        "        if ($LASTEXITCODE -ne 0) {\r\n" +
        "            throw \"origin 브랜치가 최종 로컬 HEAD의 조상이 아닙니다. push하지 않고 중단합니다.\"\r\n" +
        "        }\r\n" +
        "    }\r\n\r\n" +
        "    if ($hasIxronex) {\r\n" +
        "        Invoke-Git push $ixronexRemote \"HEAD:refs/heads/$branch\"\r\n" +
        "        # 표식의 'ixronex'는 원격 이름이 아니라 \"깃오키 칸\"이다 — 'gitoky' 원격이어도 그대로 둔다.\r\n" +
        "        Write-Host \"[sync] pushed ixronex\" -ForegroundColor DarkGray\r\n" +
        "    }\r\n" +
        "    if ($hasOrigin) {\r\n" +
        "        Invoke-Git push origin \"HEAD:refs/heads/$branch\"\r\n" +
        "        Write-Host \"[sync] pushed origin\" -ForegroundColor DarkGray\r\n" +
        "    }\r\n\r\n" +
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
        "    }\r\n\r\n" +
        "    $originSha = $null\r\n" +
        "    if ($hasOrigin) {\r\n" +
        "        $originSha = Get-RemoteSha origin $branch\r\n" +
        "        if ($originSha -ne $localSha) {\r\n" +
        "            throw \"origin SHA 검증 실패: local=$localSha, origin=$originSha\"\r\n" +
        "        }\r\n" +
        "    }\r\n\r\n" +
        "    $finalTree = @(& git status --porcelain)\r\n" +
        "    if ($LASTEXITCODE -ne 0) {\r\n" +
        "        throw \"최종 working tree 상태를 확인할 수 없습니다.\"\r\n" +
        "    }\r\n" +
        "    $treeState = if ($finalTree.Count -eq 0) { \"clean\" } else { \"dirty\" }\r\n" +
        "    $shortLocal = $localSha.Substring(0, [Math]::Min(8, $localSha.Length))\r\n\r\n" +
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

    private void LaunchInWT(string slug, string repoPath, string tabTitle,
        string psCommand, bool alwaysNewWindow = false)
    {
        // 폴더(저장소)가 없으면 터미널 창이 바로 닫힌다 — 실행 전에 막고 로그를 남긴다.
        if (string.IsNullOrWhiteSpace(repoPath) || !Directory.Exists(repoPath))
        {
            LogService.Log("ExternalApp", $"터미널 실행 스킵 — 로컬 경로 없음: {repoPath}");
            return;
        }
        // -EncodedCommand expects base64 of UTF-16 LE, which Encoding.Unicode produces. This keeps
        // multi-line scripts, quotes and non-ASCII text out of wt's and PowerShell's argument
        // parsing.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(psCommand));
        // A quoted name makes wt put the tab in the window with that name, opening one if none
        // exists; "new" always opens a separate window.
        var windowArg = alwaysNewWindow ? "new" : $"\"{slug}\"";
        // Everything after "--" is the tab's command line. -NoExit keeps the tab open after the
        // script, so a script that should close its tab must end with exit itself.
        var args =
            $"--window {windowArg} new-tab " +
            $"--title \"{EscapeArg(tabTitle)}\" " +
            $"--startingDirectory \"{EscapeArg(repoPath)}\" " +
            $"-- powershell.exe -NoProfile -NoExit -EncodedCommand {encoded}";

        // Taken before Process.Start, so the window this launch creates is absent from the set
        // handed to RegisterLaunch.
        var before = new HashSet<nint>(Win32Api.EnumWtWindows());
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "wt.exe",
                Arguments = args,
                UseShellExecute = true
            });
            // 이 실행이 만든 WT 창을 탭 제목으로 식별해 배치
            TermPos?.RegisterLaunch(slug, tabTitle, before);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Trailing separators are trimmed first, so "C:\src\app\" gives "app". An empty path yields an
    /// empty file name and falls back to "repo".
    /// </summary>
    private static string GetRepoName(string repoPath)
    {
        var name = Path.GetFileName(repoPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.IsNullOrEmpty(name) ? "repo" : name;
    }

    /// <summary>
    /// Every character that is not a word character or hyphen becomes a hyphen, then outer hyphens
    /// are trimmed: "My Repo.v2" gives "My-Repo-v2", and "(demo)" gives "demo".
    /// </summary>
    private static string SanitizeSlug(string name)
    {
        return Regex.Replace(name, @"[^\w\-]", "-").Trim('-');
    }

    private string GetDesktopSlugSuffix()
    {
        // 인스턴스 ID의 ':' 뒤 6자로 앱 인스턴스별 창을 구분한다.
        var id = TabService.InstanceId;
        if (string.IsNullOrEmpty(id)) return "";
        var sep = id.IndexOf(':');
        // Six characters must exist after the colon. "abc:123456" has length 10 and sep 3, and 3 +
        // 6 = 9 < 10 gives "-123456". "abc:12345" gives 9 ≥ 9 and returns "", so instances with
        // such ids share window names.
        if (sep < 0 || sep + 6 >= id.Length) return "";
        return "-" + id.Substring(sep + 1, 6);
    }

    public void OpenInVSCode(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "code",
                Arguments = $"\"{EscapeArg(path)}\"",
                UseShellExecute = true
            });
        }
        catch (Exception) { }
    }

    public void OpenProjectInVSCode(string projectName, IEnumerable<string> repoPaths)
    {
        var paths = repoPaths.ToList();
        // No paths opens nothing; a single path opens that folder directly without a workspace
        // file.
        if (paths.Count == 0) return;

        if (paths.Count == 1)
        {
            OpenInVSCode(paths[0]);
            return;
        }

        try
        {
            // The workspace JSON is built by hand, and only backslashes are escaped: C:\a\b is
            // written as "C:\\a\\b". Entries are joined with ",\n".
            var folders = string.Join(",\n", paths.Select(p =>
                $"    {{ \"path\": \"{p.Replace("\\", "\\\\")}\" }}"));
            var workspace = $"{{\n  \"folders\": [\n{folders}\n  ]\n}}";

            // The file name depends only on the project name, so reopening the same project
            // overwrites the same workspace file.
            var tempFile = Path.Combine(Path.GetTempPath(),
                $"ixronex-{SanitizeSlug(projectName)}.code-workspace");
            File.WriteAllText(tempFile, workspace, System.Text.Encoding.UTF8);

            Process.Start(new ProcessStartInfo
            {
                FileName = "code",
                Arguments = $"\"{EscapeArg(tempFile)}\"",
                UseShellExecute = true
            });
        }
        catch (Exception) { }
    }

    public void OpenInExplorer(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{EscapeArg(path)}\"",
                UseShellExecute = true
            });
        }
        catch (Exception) { }
    }

    public void OpenUrl(string url)
    {
        try
        {
            // With UseShellExecute the URL is handed to the shell, which opens it with the handler
            // registered for its scheme.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Raised from the background process's Exited handler with the script and its exit code. That
    /// handler runs on the thread that reports the exit, not on the thread that called RunScript.
    /// </summary>
    public event Action<IxronexScript, int>? BackgroundScriptCompleted;

    // ---- Quick Scripts ----

    public void RunScript(IxronexScript script, string? repoPath = null)
    {
        try
        {
            // Precedence is the explicit repoPath, then the script's own RepoPath, then the user
            // profile folder. SubPath, when set, is appended to whichever wins.
            var workDir = repoPath ?? script.RepoPath
                            ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(script.SubPath))
                workDir = Path.Combine(workDir, script.SubPath);
            // Counters are updated before the launch, so a launch that throws still counts as a
            // run, since the catch below ignores the exception.
            script.RunCount++;
            script.LastRunAt = DateTime.Now;

            if (script.ExecMode == ExecMode.Background)
            {
                RunScriptBackground(script, workDir);
            }
            else
            {
                RunScriptTerminal(script, workDir);
            }
        }
        catch (Exception) { }
    }

    /// <summary>스크립트 탭도 레포별로 묶여 깜박임/이동 추적 대상이 된다.</summary>
    private void RunScriptTerminal(IxronexScript script, string workDir)
    {
        var id = TabService.CreateTab(script.Name);
        var created = DateTime.UtcNow.ToString("O");
        // GetRepoName runs on workDir after SubPath is appended. For example, RepoPath C:\src\app
        // with SubPath web gives "web", which then also drives the window slug.
        var repoName = GetRepoName(workDir);
        var tabInit = IxronexTabService.BuildScriptInit(
            id, repoName, TabService.InstanceId, created, "script", script.Name);
        var tabTitle = script.Name;

        // Only OnExit.Keep keeps the tab open: it adds -NoExit and skips cleanup. Any other
        // setting appends a Remove-Item of the tab's files and omits -NoExit, so the tab ends with
        // the script.
        var keep = script.OnExit == OnExit.Keep;
        var psCommand = keep
            ? tabInit + BuildShellCommand(script, workDir)
            : tabInit + BuildShellCommand(script, workDir) +
                "\r\nRemove-Item \"$_dir\\$_tid.*\" -EA 0\r\n";

        // 명령을 단일 UTF-16 LE base64로 전달한다.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(psCommand));
        var execFlags = keep
            ? "-NoProfile -NoExit -EncodedCommand"
            : "-NoProfile -EncodedCommand";

        // Script tabs go into a per-repo "ixronex-sh-" window, separate from the agent windows of
        // the same repo.
        var repo = GetRepoName(workDir);
        // Example slug: "ixronex-sh-web-123456". Script tabs of one folder name share this window,
        // apart from the agent window of the same repo.
        var slug = "ixronex-sh-" + SanitizeSlug(repo) + GetDesktopSlugSuffix();
        var wtArgs =
            $"--window \"{slug}\" new-tab --title \"{EscapeArg(tabTitle)}\" " +
            $"--startingDirectory \"{EscapeArg(workDir)}\" " +
            $"-- powershell.exe {execFlags} {encoded}";

        // Without WT, the same encoded command runs in a bare PowerShell window that is never
        // registered with TermPos.
        if (IsWtAvailable())
        {
            // 스크립트 탭도 같은 창(같은 레포)으로 묶이고, 그 창을 식별해 배치
            var beforeHwnds = new HashSet<nint>(Win32Api.EnumWtWindows());
            Process.Start(new ProcessStartInfo
            {
                FileName = "wt.exe",
                Arguments = wtArgs,
                UseShellExecute = true
            });
            TermPos?.RegisterLaunch(slug, tabTitle, beforeHwnds);
        }
        else
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"{execFlags} {encoded}",
                WorkingDirectory = workDir,
                UseShellExecute = true
            });
        }
    }

    private void RunScriptBackground(IxronexScript script, string workDir)
    {
        // The background run gets no tab init, so it never appears as a tracked tab.
        var psCommand = BuildShellCommand(script, workDir);
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(psCommand));

        // CreateNoWindow only takes effect with UseShellExecute false. Output is not redirected,
        // so nothing captures it.
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand {encoded}",
            WorkingDirectory = workDir,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        var proc = Process.Start(startInfo);
        if (proc == null) return;

        // Without this, Exited is never raised and BackgroundScriptCompleted never fires.
        proc.EnableRaisingEvents = true;
        LogService.Log("BgScript", $"백그라운드 프로세스 시작: {script.Name} (PID={proc.Id})");

        proc.Exited += (_, _) =>
        {
            try
            {
                // ExitCode is read before Dispose because it cannot be read afterwards. Exceptions
                // from BackgroundScriptCompleted subscribers are caught and logged here.
                var code = proc.ExitCode;
                LogService.Log("BgScript", $"프로세스 종료: {script.Name}, exitCode={code}");
                proc.Dispose();
                BackgroundScriptCompleted?.Invoke(script, code);
            }
            catch (Exception ex) { LogService.Error("BgScript", ex); }
        };
    }

    private string BuildShellCommand(IxronexScript script, string workDir)
    {
        string inner;

        switch (script.Shell)
        {
            // The command text is inserted raw and runs as PowerShell code. EscapePs protects only
            // the echo line's single-quoted literal.
            case ShellType.PowerShell:
                // chcp.com 65001으로 명시적으로 UTF-8 코드페이지 전환 (한글 출력 지원)
                inner = $"& chcp.com 65001 | Out-Null; " +
                        $"$OutputEncoding = [Console]::InputEncoding = [Console]::OutputEncoding = [System.Text.Encoding]::UTF8; " +
                        $"Set-Location '{EscapePs(workDir)}'; " +
                        $"Write-Host '> {EscapePs(script.Command)}'; " +
                        $"{script.Command}";
                break;

            case ShellType.Cmd:
                // Example: Terminal mode with WaitOnError gives /K, so cmd stays open whether or
                // not the command failed. Background mode always gives /C.
                var cmdSwitch = script.ExecMode == ExecMode.Terminal &&
                    (script.OnExit == OnExit.Keep || script.OnExit == OnExit.WaitOnError) ? "/K" : "/C";
                // The whole cmd line sits inside a PowerShell single-quoted string, so EscapePs is
                // applied over it. workDir is also EscapeArg'd for cmd's double quotes. The &&
                // makes a failed cd skip the command.
                inner = $"Write-Host '> {EscapePs(script.Command)}'; " +
                        $"& cmd.exe {cmdSwitch} 'chcp 65001 >nul & cd /d \"{EscapePs(EscapeArg(workDir))}\" && {EscapePs(script.Command)}'";
                break;

            case ShellType.Bash:
            default:
                // Falls back to bash.exe found on PATH when no Git Bash install is found.
                var bashExe = FindGitBash() ?? "bash.exe";
                var unixPath = ToUnixPath(workDir);
                // For Keep, exec replaces the finished command's shell with an interactive bash,
                // so the tab stays usable.
                var exitKeep = script.OnExit == OnExit.Keep ? "; exec bash" : "";
                var bashCmd = NormalizeBashCommand(script.Command);
                // Paths are given as /c/... because Git Bash expects that form; see ToUnixPath.
                var bashInProcess = $"cd '{EscapePs(unixPath)}' && {bashCmd}{exitKeep}";
                inner = $"Write-Host '> {EscapePs(script.Command)}'; " +
                        $"& '{EscapePs(bashExe)}' --login -i -c '{EscapePs(bashInProcess)}'";
                break;
        }

        // The wait-on-error prompt is added only for PowerShell scripts in Terminal mode. Cmd
        // relies on /K instead, and Bash gets neither. If the last native exit code is nonzero or
        // the last command failed, the tab waits for a key before closing.
        if (script.OnExit == OnExit.WaitOnError && script.ExecMode == ExecMode.Terminal &&
            script.Shell == ShellType.PowerShell)
        {
            inner += "; if ($LASTEXITCODE -ne 0 -or -not $?) { " +
                     "Write-Host 'Press any key to close...' -ForegroundColor Red; " +
                     "$null = $Host.UI.RawUI.ReadKey('NoEcho,IncludeKeyDown') }";
        }

        return inner;
    }

    private static string? FindGitBash()
    {
        try
        {
            // Reads InstallPath from the GitForWindows key under HKLM. Errors such as missing
            // access fall through to the fixed paths below.
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\GitForWindows");
            var installPath = key?.GetValue("InstallPath") as string;
            if (installPath != null)
            {
                var bash = Path.Combine(installPath, "bin", "bash.exe");
                if (File.Exists(bash)) return bash;
            }
        }
        catch { }

        // Checked in order after the registry: 64-bit Program Files, then 32-bit, then a per-user
        // install under LocalApplicationData.
        string[] commonPaths =
        [
            @"C:\Program Files\Git\bin\bash.exe",
            @"C:\Program Files (x86)\Git\bin\bash.exe",
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Programs\Git\bin\bash.exe"),
        ];
        foreach (var p in commonPaths)
            if (File.Exists(p)) return p;

        return null;
    }

    private static string ToUnixPath(string winPath)
    {
        // A drive-letter path becomes /<lower-case drive><rest>, for example "C:\Repo\x" gives
        // "/c/Repo/x". Any other path only has its backslashes turned into slashes.
        if (winPath.Length >= 2 && winPath[1] == ':')
        {
            var drive = char.ToLower(winPath[0]);
            return $"/{drive}{winPath[2..].Replace('\\', '/')}";
        }
        return winPath.Replace('\\', '/');
    }

    /// <summary>
    /// .sh 파일을 직접 실행할 때 bash는 cwd에서 찾지 않으므로
    /// 명령어 첫 토큰이 ".sh"로 끝나고 경로 구분자가 없으면 "./파일"로 보정.
    /// </summary>
    private static string NormalizeBashCommand(string cmd)
    {
        // Only the first space-separated token is examined: "deploy.sh prod" becomes "./deploy.sh
        // prod", "./deploy.sh" is left alone, and "scripts/x.sh" becomes "./scripts/x.sh".
        var first = cmd.Split(' ', 2)[0];
        if (first.EndsWith(".sh", StringComparison.OrdinalIgnoreCase) &&
            !first.StartsWith("./") && !first.StartsWith("/") && !first.StartsWith("~/"))
            return "./" + cmd;
        return cmd;
    }

    /// <summary>PowerShell 문자열 리터럴 이스케이프: 작은따옴표는 ''로 표현</summary>
    private static string EscapePs(string value) => value.Replace("'", "''");

    // ---- Utilities ----

    private static bool IsWtAvailable()
    {
        try
        {
            // `where` exits with 0 when wt.exe is found on PATH.
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "where",
                Arguments = "wt.exe",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            });
            // If `where` has not exited within one second, reading ExitCode throws
            // InvalidOperationException, and the catch turns that into false.
            proc?.WaitForExit(1000);
            return proc?.ExitCode == 0;
        }
        catch { return false; }
    }

    private static void RunInTerminal(string exe, string args, string workDir, string tabTitle)
    {
        // exe and args are appended to the wt command line as given, without EscapeArg. The
        // fallback starts exe directly in workDir.
        if (IsWtAvailable())
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "wt.exe",
                Arguments = $"new-tab --title \"{EscapeArg(tabTitle)}\" --startingDirectory \"{EscapeArg(workDir)}\" {exe} {args}",
                UseShellExecute = true
            });
        }
        else
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                WorkingDirectory = workDir,
                UseShellExecute = true
            });
        }
    }

    private static string EscapeArg(string value)
    {
        // Only double quotes are escaped, with a backslash: a"b becomes a\"b. The result is meant
        // to be wrapped in double quotes by the caller.
        return value.Replace("\"", "\\\"");
    }
}
