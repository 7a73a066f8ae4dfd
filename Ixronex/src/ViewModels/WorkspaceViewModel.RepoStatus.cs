/*
 * Keeps the repo list, status bar, toasts and project data in step with git and terminal activity.
 * Monitor events come in from other threads and are moved onto the WPF dispatcher, where they
 * update the matching RepoItemViewModel. The terminal-settle handler limits local status refreshes
 * with a static tick stamp, and it either runs a document scan or marks the scan stale while the
 * window is cloaked. Sync commands run git work off the UI thread and report back through the
 * dispatcher. The project helpers merge config data with repo files, cache icon lookups in a
 * static dictionary, and infer a parent folder for repos.
 */
using System.IO;
using System.Windows;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Each new coordinator logs under the "TerminalCompletion" tag and raises
    /// OnAllTerminalsSettled when it confirms a completion.
    /// </summary>
    private TerminalCompletionAlertCoordinator CreateCompletionCoordinator()
    {
        var coordinator = new TerminalCompletionAlertCoordinator(
            log: message => LogService.Log("TerminalCompletion", message));
        coordinator.CompletionConfirmed += OnAllTerminalsSettled;
        return coordinator;
    }

    // 결과 토스트.
    private void OnAllTerminalsSettled(TerminalCompletionAlertCoordinator.Completion completion)
    {
        var endedAt = DateTime.Now;
        var sb = new System.Text.StringBuilder();
        // The total time is shown only when the completion carries a start time.
        if (completion.StartedAtUtc is DateTime startedUtc)
        {
            var elapsed = DateTime.UtcNow - startedUtc;
            // Spans that are zero or less, or a week or longer, are dropped and only the end time
            // is shown. For example, a start 95 s ago gives "총 1분 35초 · " followed by the short
            // time and "완료".
            if (elapsed > TimeSpan.Zero && elapsed.TotalDays < 7)
                sb.Append($"총 {FormatBatchDuration(elapsed)} · ");
        }
        sb.Append($"{endedAt:t} 완료");

        // A count of 1 gets the single-task title. Any other count puts the number in the title.
        var title = completion.Count == 1
            ? "Claude 작업 완료"
            : $"{completion.Count}개 터미널 작업 완료";

        ToastService.Show(title, sb.ToString());
    }

    /// <summary>
    /// Under a minute shows seconds only: 45 s gives "45초". Under an hour shows whole minutes plus
    /// zero-padded seconds: 95 s gives "1분 35초". From an hour up, seconds are dropped: 2 h 5 m 30 s
    /// gives "2시간 05분".
    /// </summary>
    private static string FormatBatchDuration(TimeSpan d) => d.TotalMinutes < 1
        ? $"{d.Seconds}초"
        : d.TotalHours < 1
            ? $"{(int)d.TotalMinutes}분 {d.Seconds:D2}초"
            : $"{(int)d.TotalHours}시간 {d.Minutes:D2}분";

    // 통합 타일 트리거 — StatsPanelViewModel 계산값을 ctx에 밀어넣어 타일이 갱신되게 한다 (Stats 외부 노출 불필요).
    private void PushStatsToContext()
    {
        _ctx.UpdateStats(
            StatsPanel.ActiveCount, StatsPanel.TerminalCount, StatsPanel.RunTimeMinutes,
            StatsPanel.RunsCount, StatsPanel.OldestTodayRunStartedAtUtc, StatsPanel.LatestTodayRunStartedAtUtc,
            StatsPanel.OpenRunsCount);
    }

    private void OnTerminalSettledHandler()
    {
        // 로컬 상태 갱신은 머신 전역으로 1초에 한 번만.
        var nowTicks = DateTime.UtcNow.Ticks;
        // The field is static, so every WorkspaceViewModel in the process shares one throttle. The
        // compare-exchange lets only the caller whose snapshot is still current claim the slot.
        // Concurrent callers that lose the race skip the refresh. Calls at 0 s, 0.4 s and 1.2 s
        // refresh at 0 s and 1.2 s only.
        var lastTicks = Interlocked.Read(ref s_lastSettleRefreshTicks);
        if (nowTicks - lastTicks >= TimeSpan.TicksPerSecond &&
            Interlocked.CompareExchange(ref s_lastSettleRefreshTicks, nowTicks, lastTicks) == lastTicks)
        {
            LogService.Log("GitStatus", "RefreshLocalStatus 시작 (탭 안정 — 머신 전역 1회)");
            _monitor.RefreshAllLocal();
        }

        // The status text is stamped on every settle, even when the refresh above was throttled
        // away.
        StatusText = $"Updated at {DateTime.Now:HH:mm:ss}";

        // 창이 다른 가상 데스크톱에 숨어 있으면 문서 스캔은 다시 보일 때로 미룬다.
        if (Dashboard.IsOwnDesktopCloaked())
        {
            // RefreshDocsIfStale clears this flag and runs the skipped scan later.
            _docScanStale = true;
            return;
        }

        // Invoke blocks this thread until the scan call returns on the UI thread. The limit is one
        // more than the visible count plus the number of favorites. With 10 visible and 3
        // favorites, the limit is 14.
        Application.Current?.Dispatcher.Invoke(() =>
            RunDocScan(_docVisibleCount + 1 + _pathsConfig.FavoriteDocPaths.Count));
    }

    private void RefreshDocsIfStale()
    {
        if (!_docScanStale) return;
        // The flag is cleared before scanning, so one stale period leads to at most one scan here.
        // The limit formula matches the settle handler.
        _docScanStale = false;
        RunDocScan(_docVisibleCount + 1 + _pathsConfig.FavoriteDocPaths.Count);
    }

    private void OnMonitorRefreshStarted(string repoPath)
    {
        var app = Application.Current;
        // With no Application, for example during shutdown, the event is dropped.
        if (app == null) return;
        app.Dispatcher.Invoke(() =>
        {
            // Paths are matched case-insensitively. A path with no list entry is ignored.
            var vm = RepoItems.FirstOrDefault(v => v.Path.Equals(repoPath, StringComparison.OrdinalIgnoreCase));
            if (vm == null) return;
            // Clearing the session id marks the shown status as unverified until
            // OnMonitorStatusChanged stamps it again.
            vm.VerifiedBySessionId = null;
            vm.IsRefreshing = true;
        });
    }

    private void OnMonitorStatusChanged(string repoPath, RepoGitStatus status)
    {
        var app = Application.Current;
        if (app == null) return;
        app.Dispatcher.Invoke(() =>
        {
            var vm = RepoItems.FirstOrDefault(v => v.Path.Equals(repoPath, StringComparison.OrdinalIgnoreCase));
            if (vm == null) return;
            vm.Status = status;
            // The new status is marked as verified by the current session.
            vm.VerifiedBySessionId = AppSession.CurrentSessionId;
            vm.IsRefreshing = false;
            var fetched = _monitor.LastFetched(repoPath);
            // The fetch time is updated only when the monitor has one, and it is converted to
            // local time for display.
            if (fetched.HasValue) vm.LastFetchedAt = fetched.Value.ToLocalTime();
        });
    }

    public void RefreshLocalStatus()
    {
        // Unlike the settle path, this refresh is not throttled.
        LogService.Log("GitStatus", $"RefreshLocalStatus 시작 (레포 {RepoItems.Count}개)");
        _monitor.RefreshAllLocal();
        StatusText = $"Updated at {DateTime.Now:HH:mm:ss}";
    }

    public void RefreshFullStatus()
    {
        StatusText = "Fetching remote status…";
        LogService.Log("GitStatus", $"RefreshFullStatus 시작 (레포 {RepoItems.Count}개)");
        // Each spinner is turned off only when OnMonitorStatusChanged receives a status for that
        // path.
        foreach (var vm in RepoItems) vm.IsRefreshing = true;
        _monitor.RefreshAllWithFetch();
    }

    public void FetchSingleRepo(RepoItemViewModel vm)
    {
        // Repos that are being installed are never fetched.
        if (RepoInstallGuard.IsInstalling(vm.Path)) { LogService.Log("GitStatus", "  fetch skip (설치 중): " + vm.Path); return; }
        var lastFetch = _monitor.LastFetched(vm.Path);
        // This is a 30 s debounce per repo. A repo fetched 20 s ago is skipped. A repo never
        // fetched goes straight through.
        if (lastFetch != null && (DateTime.UtcNow - lastFetch.Value).TotalSeconds < 30)
        {
            LogService.Log("GitStatus", "  fetch skip (debounce): " + vm.Path);
            return;
        }
        vm.VerifiedBySessionId = null;
        vm.IsRefreshing = true;
        LogService.Log("GitStatus", "  fetch (single): " + vm.Path);
        _monitor.RequestImmediateFetch(vm.Path);
    }

    private void SyncRepo(RepoItemViewModel vm)
    {
        StatusText = $"동기화 중… {vm.Name}";
        var projectKey = _ctx.GetRepoKey(vm.Path);
        _ctx.Emit("sync.started", projectKey, $"{vm.Name} 동기화 시작");
        // The git work runs on the thread pool. The outcome is applied on the dispatcher, because
        // it touches StatusText and the context.
        System.Threading.Tasks.Task.Run(() =>
        {
            var (result, msg) = _git.SyncRepo(vm.Path);
            Application.Current?.Dispatcher.Invoke(() =>
            {
                switch (result)
                {
                    case GitService.SyncResult.Success:
                        StatusText = $"✔ {vm.Name} 동기화 완료";
                        _ctx.Emit("sync.complete", projectKey, $"{vm.Name} 동기화 완료");
                        break;
                    // Only success and failure emit events. NothingToSync changes the status text
                    // only.
                    case GitService.SyncResult.NothingToSync:
                        StatusText = $"● {vm.Name} 변경 없음";
                        break;
                    case GitService.SyncResult.NeedsClaude:
                        StatusText = $"⚠ {vm.Name} Claude 위임: {msg}";
                        // When the sync is handed to Claude, the repo is opened through _extApp
                        // instead of being synced here.
                        _extApp.SyncViaClaudeInWT(vm.Path);
                        break;
                    case GitService.SyncResult.Failed:
                        StatusText = $"✘ {vm.Name} 실패: {msg}";
                        _ctx.Emit("sync.failed", projectKey, $"{vm.Name} 동기화 실패: {msg}");
                        break;
                }
                // Local status is refreshed after every outcome, including failure.
                RefreshLocalStatus();
            });
        });
    }

    private async void SyncAllViaClaude()
    {
        // Because the method is async void, this catch sends any exception to StatusText instead
        // of letting it escape.
        try
        {
            var allRepos = RepoItems.ToList();
            if (allRepos.Count == 0) return;

            StatusText = $"상태 확인 중… ({allRepos.Count}개 레포)";
            // Repo statuses are read in parallel, and each GetStatus call runs on the thread pool.
            // All of them finish before any view model is updated.
            var results = await Task.WhenAll(allRepos.Select(async vm =>
            {
                var status = await System.Threading.Tasks.Task.Run(() => _monitor.GetStatus(vm.Path));
                return (vm, status);
            }));
            foreach (var (vm, status) in results) vm.Status = status;

            // A repo needs syncing when it has uncommitted changes, unpushed commits, or both.
            var needsSync = results.Where(r => r.status.HasUncommitted || r.status.HasUnpushed).ToList();

            if (needsSync.Count == 0)
            {
                MessageBox.Show(
                    $"모든 레포 ({allRepos.Count}개)가 최신 상태입니다.",
                    "Claude 동기화", MessageBoxButton.OK, MessageBoxImage.Information);
                StatusText = "모든 레포 최신 상태";
                return;
            }

            var lines = needsSync.Select(x =>
            {
                var what = x.status.HasUncommitted
                    ? (x.status.HasUnpushed ? "미커밋 + 미푸시" : "미커밋 변경사항")
                    : "미푸시 커밋";
                return $"  • {x.vm.Name}  [{what}]";
            });

            var confirm = MessageBox.Show(
                $"{allRepos.Count}개 중 {needsSync.Count}개 동기화 필요:\n\n{string.Join("\n", lines)}\n\nclaude를 통해 진행하시겠습니까?",
                "Claude 동기화",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);
            // Cancel or closing the box launches nothing, and the statuses already written stay.
            if (confirm != MessageBoxResult.OK) return;

            foreach (var (vm, _) in needsSync)
                _extApp.SyncViaClaudeInWT(vm.Path);

            StatusText = $"Claude 동기화 시작 · {needsSync.Count}개 레포";
        }
        catch (Exception ex) { StatusText = $"동기화 오류: {ex.Message}"; }
    }

    private void SaveConfig() => SaveProjectsSelf();

    private async Task SyncProjectsToGitIxronexAsync()
    {
        var data = _projectsConfig.Projects.Select(p =>
        {
            // The root repo is the primary path, or the first path. With neither, no repo-file
            // links are merged.
            var rootRepo = p.PrimaryRepoPath ?? p.RepoPaths.FirstOrDefault();
            var mergedLinks = p.Links.ToList();
            if (rootRepo != null)
            {
                // HashSet.Add returns false for a URL already seen, compared case-insensitively.
                // Config links therefore win, and duplicate URLs from the repo file are dropped.
                var seenUrls = mergedLinks.Select(l => l.Url).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var repoLinks = _ixronexFileSvc.LoadRepoLinks(rootRepo);
                mergedLinks.AddRange(repoLinks.Item1.Where(l => seenUrls.Add(l.Url)));
            }

            var mergedScripts = p.Scripts.Select(s => new IxronexFileScript
            {
                Id = s.Id,
                Name = s.Name,
                Cmd = s.Command,
                Cwd = s.SubPath,
                Shell = s.Shell switch { ShellType.Cmd => "cmd", ShellType.PowerShell => "ps", _ => "bash" },
                ExecMode = s.ExecMode == ExecMode.Background ? "background" : null,
                OnExit = s.OnExit switch { OnExit.Close => "close", OnExit.Keep => "keep", _ => null },
                Description = s.Description,
                Memo = s.Memo,
            }).ToList();
            // Scripts are deduplicated by the (Cmd, Name) pair with ordinal string comparison.
            // Unlike links, scripts are loaded from every distinct repo path, not only the root.
            var seenScripts = mergedScripts.Select(s => (s.Cmd, s.Name)).ToHashSet();
            var repoScripts = p.RepoPaths.Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(rp => _ixronexFileSvc.LoadRepoScripts(rp).Item1);
            mergedScripts.AddRange(repoScripts.Where(s => seenScripts.Add((s.Cmd, s.Name))));

            return (p, mergedLinks, mergedScripts);
        }).ToList();

        await _gitIxronex.SyncProjectsAsync(data);
    }

    private static void ScanProjectIcon(IxronexProject project)
    {
        // An explicit icon stops the scan, and AutoIconPath is left as it is.
        if (!string.IsNullOrEmpty(project.Icon)) return;
        foreach (var repoPath in project.RepoPaths)
        {
            var found = FindRepoIconCached(repoPath);
            if (found != null) { project.AutoIconPath = found; return; }
        }
        // When no repo has an icon, any earlier auto icon is cleared.
        project.AutoIconPath = null;
    }

    private static string? FindRepoIconCached(string repoPath)
    {
        // A cached null also counts as a hit, so a repo with no icon is not scanned again.
        if (s_repoIconCache.TryGetValue(repoPath, out var cached)) return cached;
        // A missing directory is not cached, so it is looked up again once it exists.
        if (!Directory.Exists(repoPath)) return null;

        var result = FindRepoIconInPath(repoPath);
        s_repoIconCache[repoPath] = result;
        return result;
    }

    private static string? FindRepoIconInPath(string repoPath)
    {
        if (!Directory.Exists(repoPath)) return null;

        foreach (var name in new[] { "favicon.ico", "icon.ico", "app.ico", "logo.ico" })
        {
            var path = Path.Combine(repoPath, name);
            if (File.Exists(path)) return path;
        }

        var root = Directory.GetFiles(repoPath, "*.ico", SearchOption.TopDirectoryOnly)
            .FirstOrDefault();
        if (root != null) return root;

        foreach (var sub in new[] { "public", "assets", "Assets", "static", "resources", "Resources" })
        {
            var dir = Path.Combine(repoPath, sub);
            if (!Directory.Exists(dir)) continue;
            var icon = Directory.GetFiles(dir, "*.ico", SearchOption.TopDirectoryOnly)
                .FirstOrDefault();
            if (icon != null) return icon;
        }

        var srcDir = Path.Combine(repoPath, "src");
        if (Directory.Exists(srcDir))
        {
            foreach (var sub in Directory.GetDirectories(srcDir))
            {
                var assetsDir = Path.Combine(sub, "Assets");
                if (!Directory.Exists(assetsDir)) continue;
                var icon = Directory.GetFiles(assetsDir, "*.ico", SearchOption.TopDirectoryOnly)
                    .FirstOrDefault();
                if (icon != null) return icon;
            }
        }

        return null;
    }

    private void AddProject()
    {
        var dialog = new Views.Dialogs.AddProjectDialog { Owner = FindOwnerWindow() };
        // A cancelled dialog, a name that is empty after trimming, or a name already used
        // (ignoring case) creates nothing.
        if (dialog.ShowDialog() != true) return;
        var name = dialog.ProjectName.Trim();
        if (string.IsNullOrEmpty(name)) return;
        if (Projects.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        { MessageBox.Show($"A project named '{name}' already exists.", "Ixronex", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The icon is scanned before the project is added to both the visible list and the config,
        // so the first save already includes it.
        var project = new IxronexProject { Name = name };
        ScanProjectIcon(project);
        Projects.Add(project);
        _projectsConfig.Projects.Add(project);
        NotifyProjectsChanged();
        SaveProjectsSelf();
        SelectedProject = project;
        OpenProjectSettings(project);
        StatusText = $"Project '{name}' created.";
    }

    /// <summary>
    /// The all-projects sentinel and projects with no repos are never missing. A single absent repo
    /// directory is enough to mark a project missing.
    /// </summary>
    private static bool ComputeLocallyMissing(IxronexProject p) =>
        !ReferenceEquals(p, AllProjectsSentinel) && p.RepoPaths.Count > 0 &&
        p.RepoPaths.Any(rp => !Directory.Exists(rp));

    private string InferCommonReposRoot()
    {
        // Only existing repos count. Their parent folders are grouped ignoring case. The folder
        // holding the most repos wins, and ties are broken alphabetically. C:\src\a, C:\src\b and
        // D:\w\c give C:\src.
        var roots = _projectsConfig.Projects
            .SelectMany(p => p.RepoPaths)
            .Where(Directory.Exists)
            .Select(Path.GetDirectoryName)
            .Where(d => !string.IsNullOrEmpty(d))
            .GroupBy(d => d!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Key);
        return roots.FirstOrDefault()
            ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    private string InferProjectReposRoot(IxronexProject project)
    {
        // Trailing separators are trimmed first, so C:\src\a\ still yields C:\src.
        var roots = project.RepoPaths
            .Where(Directory.Exists)
            .Select(path => Path.GetDirectoryName(path.TrimEnd('\\', '/')))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .GroupBy(path => path!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Key);

        // Without an existing repo in this project, it falls back to the root shared across all
        // projects.
        return roots.FirstOrDefault() ?? InferCommonReposRoot();
    }
}
