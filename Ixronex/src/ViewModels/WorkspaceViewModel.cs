/*
 * Runs a one-at-a-time "sync all repositories" pass over the repo list and exposes the panel state
 * that the view binds to. RunRepoSyncScriptsAsync builds one script, hands each repo to
 * RunOneRepoSyncAsync and counts successes, skips and failures. It then writes a header summary,
 * which a run-sequence counter and an issues flag keep from being cleared by a stale step. Badge
 * context-menu actions go through ExecuteRepoSyncActionAsync to a single-repo retry, a terminal or
 * agent hand-off, or the output panel. The panel collapse and visibility setters write into the
 * shared UiState object and persist it through SavePanelState.
 */
using System.Collections.Concurrent;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using LibGit2Sharp;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Services.Layout;
using Ixronex.Services.DragSnap;
using Ixronex.Views;
using Velopack;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel : BaseViewModel, IDisposable
{
    private readonly ConfigService _config;
    private readonly GitService _git;
    private readonly GitCoordinator _coordinator;
    private readonly RepoMonitorService _monitor;
    private readonly ExternalAppService _extApp;
    private readonly WindowArrangerService _arranger;
    private readonly IxronexFileService _ixronexFileSvc;
    private readonly VirtualDesktopService _vdService;
    private readonly LayoutStateService _layoutState;
    public GitIxronexService GitIxronex => _gitIxronex;
    private readonly GitIxronexService _gitIxronex;
    private readonly IxronexContextService _ctx;
    /// <summary>
    /// The null-forgiving initializer leaves this field null until it is assigned, so ProjectSync
    /// returns null if it is read before then.
    /// </summary>
    private ProjectSyncService _projectSync = null!;
    public ProjectSyncService ProjectSync => _projectSync;
    public ProjectsConfig CurrentProjectsConfig => _projectsConfig;
    private readonly DragSnapCoordinator _dragSnapCoordinator;
    private IDisposable? _dragSnapRegistration;
    public ProjectMemoViewModel ProjectMemo { get; }

    /// <summary>
    /// Has no logic of its own; it forwards to SaveProjectsSelf.
    /// </summary>
    public void SaveDevEndpoints() => SaveProjectsSelf();

    private readonly TerminalPositionService _termPos;
    private readonly TerminalMonitorService _terminalMonitor;
    private readonly TerminalSessionHistoryService _sessionHistory;
    private readonly AllTerminalStore _allTerminalStore;
    private readonly Ixronex.Services.TerminalScanner _terminalScanner;
    private readonly List<IDisposable> _subscriptions = new();
    private bool _disposed;
    private readonly WorkspaceState _state = new();
    private readonly Ixronex.Services.IxronexPipeServer _pipeServer;
    private System.Threading.Timer? _topologyTimer;
    private string? _instanceShortId;
    private string? _ownDesktopName;
    private nint _ownHwnd;
    private Guid _cachedOwnDesktopId;
    private Guid? _explicitDesktopOverride;

    /// <summary>
    /// These four start as null; UiState, NonFavDocCount and every panel property dereference
    /// _pathsConfig, so reading them before assignment throws NullReferenceException.
    /// </summary>
    private ProjectsConfig _projectsConfig = null!;
    private PathsConfig _pathsConfig = null!;
    private List<IxronexScript> _globalScripts = null!;
    private AppSettings _settings = null!;

    private RepoItemViewModel? _selectedExplorerRepo;
    public WorkspaceState State => _state;
    public DashboardViewModel Dashboard { get; }
    public StatsPanelViewModel StatsPanel { get; }
    public ObservableCollection<IxronexProject> Projects { get; }
    public ObservableCollection<RepoItemViewModel> RepoItems { get; }
    public ObservableCollection<ScriptItemViewModel> Scripts { get; }
    public ObservableCollection<ScriptGroupViewModel> ScriptGroups { get; }
    public ObservableCollection<FileTreeNodeViewModel> ExplorerRoots { get; }
    public RepoItemViewModel? SelectedExplorerRepo
    {
        get => _selectedExplorerRepo;
        set
        {
            // SetProperty returns false when the new value equals the old one, so selecting the
            // same repo again does not rebuild the explorer tree.
            if (SetProperty(ref _selectedExplorerRepo, value))
                RefreshExplorer();
        }
    }
    public bool IsExplorerEmpty => ExplorerRoots.Count == 0;

    public ObservableCollection<MdFileItem> DocItems { get; }
    public ObservableCollection<MdFileItem> DocItemsDisplay { get; }
    public ObservableCollection<MdFileItem> FavoriteDocItems { get; }
    public ObservableCollection<LinkItemViewModel> LinkItems { get; }

    private bool _isSyncRunning;
    public bool IsSyncRunning
    {
        get => _isSyncRunning;
        private set
        {
            // Invoke runs synchronously on the UI thread so command CanExecute states update at
            // once; when Application.Current is null the requery is skipped. This flag also blocks
            // the repo sync run and retry.
            if (SetProperty(ref _isSyncRunning, value))
                Application.Current?.Dispatcher.Invoke(CommandManager.InvalidateRequerySuggested);
        }
    }

    // ── 모든 레포 동기화 (스크립트) ──
    private readonly RepoGitSyncRunner _repoSyncRunner = new();
    private bool _isRepoSyncRunning;
    public bool IsRepoSyncRunning
    {
        get => _isRepoSyncRunning;
        private set
        {
            // The glyph and tooltip both derive from this flag, so they are raised only when the
            // value actually changes.
            if (SetProperty(ref _isRepoSyncRunning, value))
            {
                OnPropertyChanged(nameof(RepoSyncButtonGlyph));
                OnPropertyChanged(nameof(RepoSyncButtonToolTip));
                Application.Current?.Dispatcher.Invoke(CommandManager.InvalidateRequerySuggested);
            }
        }
    }

    /// <summary>실행 종료 후 전역 요약 — "동기화 완료 8개" / "완료 6 · 건너뜀 1 · 실패 1".</summary>
    private string? _repoSyncRunSummary;
    public string? RepoSyncRunSummary
    {
        get => _repoSyncRunSummary;
        // Null and empty both count as no summary for HasRepoSyncSummary, which is why code clears
        // the summary with "" instead of null.
        private set { if (SetProperty(ref _repoSyncRunSummary, value)) OnPropertyChanged(nameof(HasRepoSyncSummary)); }
    }
    public bool HasRepoSyncSummary => !string.IsNullOrEmpty(RepoSyncRunSummary);

    /// <summary>실행 세대 — 이전 실행의 지연 정리가 새 실행의 요약을 건드리지 않게 한다.</summary>
    private int _repoSyncRunSeq;
    /// <summary>요약에 건너뜀·실패가 남아 있는지 — 이때만 배지 결과 변화에 따라 요약을 다시 센다.</summary>
    private bool _repoSyncSummaryHasIssues;

    // 헤더 버튼 — 실행 중 스핀 glyph.
    public string RepoSyncButtonGlyph => IsRepoSyncRunning ? "⟳" : "⇅";

    /// <summary>
    /// The tooltip switches with IsRepoSyncRunning and is refreshed by that property's setter.
    /// </summary>
    public string RepoSyncButtonToolTip => IsRepoSyncRunning
        ? "동기화 중…"
        : "모든 레포 동기화 스크립트 순차 실행 (fetch→rebase→push, 커밋 안 함)";

    /// <summary>
    /// Number of non-favourite documents currently shown; ShowMoreDocs and ShowDocCollapse compare
    /// against it.
    /// </summary>
    private int _docVisibleCount;
    private string? _docSearchText;
    private string? _soloSection;
    private (bool Repo, bool Links, bool Scripts, bool Docs, bool Explorer)? _soloSnapshot;
    private bool _isNarrowMode;
    private string? _statusText;
    private string? _backgroundStatus;
    private string? _mdSaveStatus;
    private bool _isDarkTheme;
    private string? _desiredDesktopProject;
    private TerminalCompletionAlertCoordinator? _completionCoordinator;
    private static long s_lastSettleRefreshTicks;
    private volatile bool _docScanStale;
    private static HashSet<string>? s_serverRepoNames;
    private static DateTime s_serverRepoNamesAtUtc;
    private static bool s_serverRepoNamesFetching;
    private bool _suppressSelfProjectsReload;

    private int _lastSyncRepoCount;
    private int _lastSyncFailedCount;

    private bool _leaveSyncRunning;

    private AutoCommitService? _autoCommit;

    private bool _terminalMonitorSubscribed;

    private System.Collections.Generic.List<WindowPositionEntry>? _snapshotA;
    private System.DateTime _snapshotATime = System.DateTime.MinValue;
    private int _displayChangeSeq;
    private System.Collections.Generic.Dictionary<nint, DisplayChangeWindowPosition>? _displayChangeReceivedSnapshot;
    private System.Collections.Generic.Dictionary<nint, DisplayChangeWindowPosition>? _displayChangeRollingSnapshot;
    private System.DateTime _displayChangeRollingSnapshotUtc = System.DateTime.MinValue;

    private System.DateTime _suppressCaptureUntilUtc = System.DateTime.MinValue;

    private List<MonitorArea>? _lastStableMonitors;
    private List<MonitorArea>? _preChangeMonitors;

    private System.Windows.Threading.DispatcherTimer? _desktopWatchTimer;

    private bool _ownDesktopWasActive;
    private bool _pendingOwnDesktopRearrange;

    private int _captureTickCounter;
    private const int CaptureEveryTicks = 15;

    private static System.Collections.Generic.IReadOnlyList<Ixronex.Services.DesktopTerminalInfo>? s_lastHistoryScan;

    private volatile bool _repoTerminalsStale;
    private System.Collections.Generic.IReadOnlyList<Ixronex.Services.DesktopTerminalInfo>? _lastRepoScan;
    private System.Collections.Generic.IReadOnlyList<Ixronex.Services.TerminalTab>? _lastRepoTabs;

    private readonly List<FileSystemWatcher> _docWatchers = new();
    private CancellationTokenSource? _docDebounceCts;
    private CancellationTokenSource? _docSearchCts;

    #region 저장소 리스팅

    private async Task RunRepoSyncScriptsAsync()
    {
        // Returns silently when a full run, a single-repo retry or another sync is active, so repo
        // sync work never overlaps.
        if (IsRepoSyncRunning || IsSyncRunning) return;

        // Copies the list first, so a RepoItems change during the awaits below cannot alter or
        // break the iteration; the progress count is fixed at this size.
        var repos = RepoItems.ToList();
        if (repos.Count == 0) return;

        // 세대 토큰 — 뒤의 요약 정리가 이후 실행의 요약을 지우지 않게 한다.
        int seq = ++_repoSyncRunSeq;
        // Set before clearing badges; while it is true, OnRepoSyncResultChanged does not recount,
        // so the ClearSyncResult calls below cannot rewrite the summary.
        IsRepoSyncRunning = true;
        // Reset so that a recount cannot act on issues left by the previous run until this run
        // sets the flag again at its end.
        _repoSyncSummaryHasIssues = false;
        // 지난 실행의 표시를 지우고 시작한다.
        foreach (var r in repos) r.ClearSyncResult();

        // An empty key is used when no project is selected.
        string projectKey = SelectedProject?.Name ?? "";
        _ctx.Emit("sync.started", projectKey, $"레포 동기화 스크립트 시작 ({repos.Count}개 레포)");
        LogService.Log("RepoSync", $"시작: {repos.Count}개 레포 (project={projectKey})");
        Dashboard.OnSyncStarted(repos.Select(r => r.Name));

        // The script is built once and reused for every repo in this run.
        string script = ExternalAppService.BuildGitSyncScript(automatic: false);
        int ok = 0, skipped = 0, failed = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // The using declaration stops the one-second ticker when the method returns.
        using var ticker = StartRepoSyncTicker(repos);
        try
        {
            for (int i = 0; i < repos.Count; i++)
            {
                var r = repos[i];
                // 경과시간·단계는 각 배지가 그린다 — 헤더에는 진행 순번만 표시.
                RepoSyncRunSummary = $"{i + 1}/{repos.Count} {r.Name}";
                // Awaited inside the loop, so repos run strictly one after another in list order.
                var outcome = await RunOneRepoSyncAsync(r, script);
                // Success counts as ok, any skipped outcome as skipped, and every other outcome as
                // failed. An exception escaping the loop is logged and ends the loop, so the
                // counts cover only the repos processed so far.
                if (outcome.Outcome == GitSyncOutcome.Success) ok++;
                else if (outcome.IsSkipped) skipped++;
                else failed++;
            }
        }
        catch (Exception ex) { LogService.Error("RepoSync", ex); }
        finally { IsRepoSyncRunning = false; }

        // 전역 요약 — 통과한 레포의 결과는 걷어내고 건너뜀·실패만 남긴다.
        foreach (var r in repos)
            if (r.SyncResult?.Outcome == GitSyncOutcome.Success) r.ClearSyncResult();
        // For example, 8 repos with 6 ok, 1 skipped and 1 failed give "완료 6 · 건너뜀 1 · 실패 1" and
        // set the issues flag, so later badge changes recount the summary.
        bool allSucceeded = skipped == 0 && failed == 0;
        _repoSyncSummaryHasIssues = !allSucceeded;
        RepoSyncRunSummary = allSucceeded ? $"동기화 완료 {ok}개" : $"완료 {ok} · 건너뜀 {skipped} · 실패 {failed}";
        StatusText = allSucceeded
            ? $"동기화 완료: {ok}개 ({sw.Elapsed.TotalSeconds:0}초)"
            : $"동기화 — 완료 {ok}, 건너뜀 {skipped}, 실패 {failed}";
        LogService.Log("RepoSync", $"끝: ok={ok} skipped={skipped} failed={failed} ({sw.Elapsed.TotalSeconds:0.0}s)");

        // The event name depends only on failures, so a run with skips but no failures still emits
        // sync.complete while its message lists the skip count.
        _ctx.Emit(failed == 0 ? "sync.complete" : "sync.failed", projectKey,
            allSucceeded ? $"레포 동기화 완료 ({ok}개)" : $"레포 동기화 — 완료 {ok}, 건너뜀 {skipped}, 실패 {failed}",
            new() { ["repoCount"] = repos.Count.ToString(), ["failedCount"] = failed.ToString(), ["skippedCount"] = skipped.ToString() });
        // The dashboard is told only whether any repo failed; skips are not reported as failures.
        Dashboard.OnSyncComplete(failed > 0);

        // 모두 통과면 요약을 6초만 보여 준 뒤 지운다 — 그사이 새 실행이 시작됐으면 건드리지 않는다.
        if (allSucceeded)
        {
            // Clears only if no newer run has bumped the sequence and none is in progress. For
            // example, if a run starts 2 seconds into this delay, seq no longer matches and its
            // progress text is left alone.
            await Task.Delay(TimeSpan.FromSeconds(6));
            if (seq == _repoSyncRunSeq && !IsRepoSyncRunning)
                RepoSyncRunSummary = "";
        }
    }

    /// <summary>
    /// 한 레포에 동기화 스크립트를 실행하고 결과를 돌려준다. 진행·결과는 레포 항목에 반영한다.
    /// 로컬 경로가 없거나 설치 중이면 건너뛰고, 실행 예외는 Failed로 기록한다.
    /// </summary>
    private async Task<GitSyncRunResult> RunOneRepoSyncAsync(RepoItemViewModel vm, string script, bool automatic = false)
    {
        // Every path assigns result exactly once before the IsAutomatic copy, so the compiler sees
        // it definitely assigned.
        GitSyncRunResult result;
        // 최소 생존 조건: 로컬 경로가 없는 레포는 동기화 실행 자체가 불가능하다.
        if (string.IsNullOrWhiteSpace(vm.Path) || !Directory.Exists(vm.Path))
        {
            // An empty path or a missing directory skips the repo without calling BeginSync.
            result = GitSyncRunResult.Skipped(GitSyncOutcome.SkippedNoPath, "로컬 경로 없음 — 건너뜀");
        }
        else if (RepoInstallGuard.IsInstalling(vm.Path))
        {
            // The installing case reuses the SkippedNoPath outcome and is told apart only by its
            // message.
            result = GitSyncRunResult.Skipped(GitSyncOutcome.SkippedNoPath, "설치 중 — 건너뜀");
        }
        else
        {
            // BeginSync pairs with the EndSync call below; the skip branches never call it and use
            // SetSyncResult instead.
            vm.BeginSync();
            var swRepo = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Progress snapshots are posted with BeginInvoke, so the runner never blocks on
                // the UI thread; when Application.Current is null the snapshot is dropped.
                result = await _repoSyncRunner.RunAsync(
                    vm.Path, script,
                    snap => Application.Current?.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            vm.ApplySyncProgress(snap);
                        })),
                    remoteLabel: vm.SyncRemoteLabel);
            }
            catch (Exception ex) { result = new GitSyncRunResult(GitSyncOutcome.Failed, $"실행 실패: {ex.Message}", "", -1); }
            // 결과 요약만 로그에 남기고 스크립트 출력 전문은 남기지 않는다.
            LogService.Log("RepoSync", $"  {vm.Name}: {result.Outcome} ({swRepo.ElapsedMilliseconds}ms) exit={result.ExitCode} " +
                $"kind={result.Kind} remote={result.FailedRemote ?? "-"} " +
                $"ixronex={result.Ixronex} origin={result.Origin} — {result.Reason}" +
                (result.ScriptMessage != null && result.ScriptMessage != result.Reason ? $" ({result.ScriptMessage})" : ""));
            // The with expression yields a copy with IsAutomatic set, so the result returned by
            // the runner or the catch is not changed in place. An exception from the runner
            // becomes Failed with exit code -1 and empty output.
            result = result with { IsAutomatic = automatic };
            vm.EndSync(result);
            // 동기화 후 레포 표시를 바로 갱신한다.
            _monitor.RefreshLocal(vm.Path!);
            return result;
        }
        // Skipped results are marked the same way before being stored on the badge.
        result = result with { IsAutomatic = automatic };
        vm.SetSyncResult(result);
        return result;
    }

    /// <summary>실행 중 1초 틱 — 배지의 경과시간을 밀고 이어그리기를 요청한다(정지는 IDisposable).</summary>
    private static IDisposable StartRepoSyncTicker(IReadOnlyList<RepoItemViewModel> repos)
    {
        // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so the badge
        // updates run on that thread.
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        t.Tick += (_, _) => { foreach (var r in repos) r.TickSyncElapsed(); };
        t.Start();
        // Disposing the returned object stops the timer; without that, the badges would keep
        // counting elapsed time.
        return new Helpers.ActionDisposable(t.Stop);
    }

    /// <summary>배지 컨텍스트 메뉴 조치의 메뉴 라벨.</summary>
    public string RepoSyncActionLabel(GitSyncAction action) => action switch
    {
        GitSyncAction.Retry => "이 레포만 다시 시도",
        GitSyncAction.RunInTerminal => "터미널에서 실행 (출력 실시간)",
        GitSyncAction.ResolveWithAgent => $"{NormalizeRepoAgent(_settings.LastRepoAgent)}로 해결",
        GitSyncAction.ReauthGitIxronex => "GitIxronex 자격 재등록 후 다시 시도",
        GitSyncAction.ShowOutput => "전체 출력 보기",
        GitSyncAction.Clear => "표시 지우기",
        _ => action.ToString(),
    };

    /// <summary>배지 컨텍스트 메뉴 조치의 실행.</summary>
    public async Task ExecuteRepoSyncActionAsync(RepoItemViewModel repo, GitSyncAction action)
    {
        // The result may be null; the log then shows blank kind and reason, and the output and
        // agent actions handle null themselves.
        var r = repo.SyncResult;
        LogService.Log("RepoSync", $"조치: {repo.Name} {action} (kind={r?.Kind} reason={r?.Reason})");
        switch (action)
        {
            case GitSyncAction.Retry:
                await RetryRepoSyncAsync(repo);
                break;
            case GitSyncAction.RunInTerminal:
                // Runs the sync in a terminal instead of the script runner, so the badge is not
                // updated by this action.
                _extApp.SyncRepoByGitInWT(repo.Path);
                break;
            case GitSyncAction.ResolveWithAgent:
                ResolveRepoSyncWithAgent(repo, r);
                break;
            case GitSyncAction.ReauthGitIxronex:
                // The credential step runs on the thread pool so it does not block the UI, and it
                // must finish before the retry starts.
                await Task.Run(() => GitIxronexAuthService.SyncCredentialOnStartup(_config));
                await RetryRepoSyncAsync(repo);
                break;
            case GitSyncAction.ShowOutput:
                ShowRepoSyncOutput(repo, r);
                break;
            case GitSyncAction.Clear:
                // Clears only this repo's badge; the header summary updates through the
                // result-changed path.
                repo.ClearSyncResult();
                break;
        }
    }

    /// <summary>
    /// The "show full output" action: opens the sync-log panel with this repo's last script output
    /// and its result line.
    /// </summary>
    private void ShowRepoSyncOutput(RepoItemViewModel repo, GitSyncRunResult? result)
    {
        // With no result there is nothing to show, so the panel is not opened.
        if (result is null) return;
        SyncLog.Open();
        SyncLog.Append(repo.Name, $"{repo.Name} — 동기화 출력", SyncLogKind.Info);
        // TrimEnd first drops a trailing newline, so no empty last line is appended; TrimEnd('\r')
        // handles CRLF output.
        foreach (var line in result.Output.TrimEnd().Split('\n'))
            SyncLog.Append(repo.Name, line.TrimEnd('\r'), SyncLogKind.Output);
        // The closing line is tagged Success or Error from the outcome, so skipped results show as
        // errors here.
        SyncLog.Append(repo.Name, result.Reason,
            result.Outcome == GitSyncOutcome.Success ? SyncLogKind.Success : SyncLogKind.Error);
        SyncLog.Finish();
    }

    /// <summary>이 레포만 다시 동기화(전체 재실행 없이).</summary>
    private async Task RetryRepoSyncAsync(RepoItemViewModel repo)
    {
        // Uses the same guard as the full run, and sets IsRepoSyncRunning below so a full run
        // cannot start during the retry.
        if (IsRepoSyncRunning || IsSyncRunning) return;
        IsRepoSyncRunning = true;
        try
        {
            // The ticker covers only this repo and stops when the try block ends, before the
            // running flag is cleared.
            using var tick = StartRepoSyncTicker(new[] { repo });
            var res = await RunOneRepoSyncAsync(repo, ExternalAppService.BuildGitSyncScript(automatic: false));
            // On success the badge is cleared at once; on failure it stays and the reason goes to
            // the status bar.
            if (res.Outcome == GitSyncOutcome.Success) { repo.ClearSyncResult(); StatusText = $"{repo.Name} 동기화 완료"; }
            else StatusText = $"{repo.Name} 동기화 — {res.Reason}";
        }
        catch (Exception ex) { LogService.Error("RepoSync", ex); }
        finally { IsRepoSyncRunning = false; }
        // Runs after the flag is cleared. It acts only if the last summary had issues; a retried
        // repo that now succeeds lowers its count.
        RecountRepoSyncSummary();
    }

    /// <summary>
    /// "…로 해결" 조치 — 설정의 LastRepoAgent 에이전트를 터미널에서 실패 문맥과 함께 연다.
    /// </summary>
    private void ResolveRepoSyncWithAgent(RepoItemViewModel repo, GitSyncRunResult? result)
    {
        // With no stored result the agent opens with an empty failure context.
        string failure = result is null ? "" : BuildRepoSyncFailureContext(result);
        // The two named cases choose their own launchers; any other normalized value goes to the
        // default launcher.
        switch (NormalizeRepoAgent(_settings.LastRepoAgent))
        {
            case "Codex": _extApp.SyncViaCodexInWT(repo.Path, failure); break;
            case "CellDev": _extApp.SyncViaCellDevInWT(repo.Path, failure); break;
            default: _extApp.SyncViaClaudeInWT(repo.Path, failure); break;
        }
    }

    /// <summary>해결 에이전트 프롬프트의 실패 문맥 — 스크립트 끝자락 출력 + 사유.</summary>
    internal static string BuildRepoSyncFailureContext(GitSyncRunResult result)
    {
        // 스크립트가 "[sync] " 접두로 남긴 진행 줄은 뺀다.
        var allLines = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.TrimEnd('\r'))
            .Where(l => !l.StartsWith("[sync] ", StringComparison.Ordinal)).ToList();
        // Keeps at most the last 30 non-progress lines: 45 lines skip 15, and fewer than 30 are
        // kept in full because Math.Max holds the skip at 0.
        string tail = string.Join("\n", allLines.Skip(Math.Max(0, allLines.Count - 30)));
        var sb = new System.Text.StringBuilder();
        sb.Append("옥희 '모든 레포 동기화' 스크립트가 실패했다 — ").Append(result.Reason);
        // The script's own message is added only when it adds something beyond the reason.
        if (result.ScriptMessage != null && result.ScriptMessage != result.Reason) sb.Append(" (").Append(result.ScriptMessage).Append(')');
        // The fenced output block is left out when no lines remain after filtering.
        if (!string.IsNullOrWhiteSpace(tail)) sb.Append("\n\n스크립트 출력 끝부분:\n```\n").Append(tail).Append("\n```\n");
        return sb.ToString();
    }

    // ─── 요약 재산정 ───
    // 요약에 건너뜀·실패가 남아 있는 동안 배지 결과가 바뀌면 건수를 다시 센다.
    private void OnRepoSyncResultChanged(object? sender, EventArgs e)
    {
        // 실행 중에는 재계산 금지 — 실행 경로(RunRepoSyncScriptsAsync)가 run 끝에 딱 한 번 쓴다.
        if (!IsRepoSyncRunning) RecountRepoSyncSummary();
    }

    /// <summary>요약에서 건너뜀·실패 건수를 다시 셈한다 — 0·0이면 요약을 지운다.</summary>
    private void RecountRepoSyncSummary()
    {
        // Does nothing unless the last summary held skips or failures, so a success summary or a
        // dismissed one is never rewritten.
        if (!_repoSyncSummaryHasIssues) return;
        // Counts across all current RepoItems, not the last run's snapshot. For example, 1 skipped
        // and 1 failed, then a successful retry, gives "건너뜀 1 · 실패 0".
        int skip = RepoItems.Count(r => r.SyncResult?.IsSkipped == true);
        int fail = RepoItems.Count(r => r.SyncResult?.Outcome == GitSyncOutcome.Failed);
        // Once nothing is left to report, the flag is cleared as well, so later badge changes stop
        // recounting.
        if (skip == 0 && fail == 0)
        {
            _repoSyncSummaryHasIssues = false;
            RepoSyncRunSummary = "";
            return;
        }
        RepoSyncRunSummary = $"건너뜀 {skip} · 실패 {fail}";
    }

    /// <summary>
    /// 요약 × 를 누르면 요약과 레포별 칸이 함께 지워진다.
    /// </summary>
    private void DismissRepoSyncSummary()
    {
        // Ignored during a run, because the running loop owns the summary and the badges.
        if (IsRepoSyncRunning) return;
        _repoSyncSummaryHasIssues = false;
        RepoSyncRunSummary = "";
        // Clears every badge, matching the emptied summary.
        foreach (var r in RepoItems) r.ClearSyncResult();
    }

    // ─── 문서 목록 ▲▼ 접기 ───
    private int NonFavDocCount => DocItems.Count(i => !_pathsConfig.FavoriteDocPaths.Contains(i.FilePath));

    /// <summary>
    /// Hidden while searching. For example, 12 non-favourite documents with 10 visible show the
    /// "more" control.
    /// </summary>
    public bool ShowMoreDocs => !IsDocSearching && NonFavDocCount > _docVisibleCount;
    /// <summary>
    /// The collapse control appears only when more than 5 documents are visible, and never while
    /// searching.
    /// </summary>
    public bool ShowDocCollapse => !IsDocSearching && _docVisibleCount > 5;
    public bool HasFavoriteDocs => FavoriteDocItems.Count > 0;

    // ─── 문서 검색 ───
    public string? DocSearchText
    {
        get => _docSearchText;
        set
        {
            // Returns early when the text is unchanged, so the search is not run again.
            if (!SetProperty(ref _docSearchText, value)) return;
            OnPropertyChanged(nameof(IsDocSearching));
            OnPropertyChanged(nameof(DocsEmptyText));
            OnPropertyChanged(nameof(DocSearchSummary));
            // Search runs after the notifications, so DocSearchSummary is read before
            // ApplyDocSearch changes DocItemsDisplay.
            ApplyDocSearch();
        }
    }

    /// <summary>
    /// Whitespace-only text counts as no search.
    /// </summary>
    public bool IsDocSearching => !string.IsNullOrWhiteSpace(_docSearchText);
    public string DocsEmptyText => IsDocSearching ? "검색 결과 없음" : "문서가 없습니다";
    /// <summary>
    /// Counts the filtered display list, not DocItems.
    /// </summary>
    public string DocSearchSummary => IsDocSearching ? $"{DocItemsDisplay.Count}건" : "";

    // ─── 패널 헤더 ───
    public bool IsRepoEmpty => RepoItems.Count == 0;
    /// <summary>
    /// Empty means no groups, while the header below sums scripts across groups, so the header can
    /// read 0 while the panel is not empty.
    /// </summary>
    public bool IsScriptsEmpty => ScriptGroups.Count == 0;
    public bool IsLinksEmpty => LinkItems.Count == 0;
    public bool IsDocsEmpty => DocItems.Count == 0;

    public string RepoPanelHeader => $"REPOSITORIES ({RepoItems.Count})";
    public string ScriptsPanelHeader => $"SCRIPTS ({ScriptGroups.Sum(g => g.Scripts.Count)})";
    public string LinksPanelHeader => $"LINKS ({LinkItems.Count})";
    public string DocsPanelHeader => $"DOCUMENTS ({DocItems.Count})";

    public event EventHandler? PanelCollapseChanged;

    public event EventHandler<string>? SectionHeaderClicked;
    /// <summary>
    /// Raises the event for any section id given; no check is made here.
    /// </summary>
    public void RaiseSectionHeaderClicked(string sectionId) => SectionHeaderClicked?.Invoke(this, sectionId);

    public event EventHandler<SectionWheelEventArgs>? SectionHeaderWheel;
    /// <summary>
    /// Wraps the wheel delta and the Ctrl and Shift states into one args object for listeners.
    /// </summary>
    public void RaiseSectionHeaderWheel(string sectionId, int delta, bool ctrl, bool shift)
        => SectionHeaderWheel?.Invoke(this, new SectionWheelEventArgs(sectionId, delta, ctrl, shift));

    // ─── 패널 접기/표시 ───
    public PanelUiState UiState => _pathsConfig.UiState;

    /// <summary>
    /// The collapse setters write and save even when the value is unchanged, unlike the visibility
    /// setters below.
    /// </summary>
    public bool IsRepoPanelCollapsed
    {
        get => UiState.RepoCollapsed;
        set
        {
            // Writes straight into UiState, which is owned by _pathsConfig, so the change is kept
            // there and persisted by SavePanelState.
            UiState.RepoCollapsed = value;
            OnPropertyChanged(nameof(IsRepoPanelCollapsed));
            OnPropertyChanged(nameof(RepoCollapseGlyph));
            SavePanelState();
        }
    }

    public bool IsScriptsPanelCollapsed
    {
        get => UiState.ScriptsCollapsed;
        set
        {
            UiState.ScriptsCollapsed = value;
            OnPropertyChanged(nameof(IsScriptsPanelCollapsed));
            OnPropertyChanged(nameof(ScriptsCollapseGlyph));
            SavePanelState();
        }
    }

    public bool IsLinksPanelCollapsed
    {
        get => UiState.LinksCollapsed;
        set
        {
            UiState.LinksCollapsed = value;
            OnPropertyChanged(nameof(IsLinksPanelCollapsed));
            OnPropertyChanged(nameof(LinksCollapseGlyph));
            SavePanelState();
        }
    }

    public bool IsDocsPanelCollapsed
    {
        get => UiState.DocsCollapsed;
        set
        {
            UiState.DocsCollapsed = value;
            OnPropertyChanged(nameof(IsDocsPanelCollapsed));
            OnPropertyChanged(nameof(DocsCollapseGlyph));
            SavePanelState();
        }
    }

    public bool IsExplorerPanelCollapsed
    {
        get => UiState.ExplorerCollapsed;
        set
        {
            UiState.ExplorerCollapsed = value;
            OnPropertyChanged(nameof(IsExplorerPanelCollapsed));
            OnPropertyChanged(nameof(ExplorerCollapseGlyph));
            SavePanelState();
        }
    }

    /// <summary>
    /// The early return on an unchanged value avoids a redundant notification and save.
    /// </summary>
    public bool IsRepoPanelVisible
    {
        get => UiState.RepoVisible;
        set
        {
            if (UiState.RepoVisible == value) return;
            UiState.RepoVisible = value;
            OnPropertyChanged(nameof(IsRepoPanelVisible));
            SavePanelState();
        }
    }

    public bool IsScriptsPanelVisible
    {
        get => UiState.ScriptsVisible;
        set
        {
            if (UiState.ScriptsVisible == value) return;
            UiState.ScriptsVisible = value;
            OnPropertyChanged(nameof(IsScriptsPanelVisible));
            SavePanelState();
        }
    }

    public bool IsLinksPanelVisible
    {
        get => UiState.LinksVisible;
        set
        {
            if (UiState.LinksVisible == value) return;
            UiState.LinksVisible = value;
            OnPropertyChanged(nameof(IsLinksPanelVisible));
            SavePanelState();
        }
    }

    public bool IsDocsPanelVisible
    {
        get => UiState.DocsVisible;
        set
        {
            if (UiState.DocsVisible == value) return;
            UiState.DocsVisible = value;
            OnPropertyChanged(nameof(IsDocsPanelVisible));
            SavePanelState();
        }
    }

    public bool IsExplorerPanelVisible
    {
        get => UiState.ExplorerVisible;
        set
        {
            if (UiState.ExplorerVisible == value) return;
            UiState.ExplorerVisible = value;
            OnPropertyChanged(nameof(IsExplorerPanelVisible));
            SavePanelState();
        }
    }

    /// <summary>
    /// Collapsed shows the right-pointing arrow and expanded the down-pointing one; the collapse
    /// setter raises this glyph.
    /// </summary>
    public string RepoCollapseGlyph => IsRepoPanelCollapsed ? "▸" : "▾";
    public string ScriptsCollapseGlyph => IsScriptsPanelCollapsed ? "▸" : "▾";

    #endregion

}
