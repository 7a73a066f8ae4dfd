/*
 * Runs the workspace's automatic repo sync, favorite ordering, the project and app settings
 * dialogs, terminal-monitor wiring, linking repos to the GitIxronex server, the window-arranger
 * dialog and drag-snap registration. SyncAllRepos checks each repo against IdleRepoSyncPolicy off
 * the UI thread, auto-commits dirty eligible repos, syncs them one at a time with
 * RunOneRepoSyncAsync and reports tallies to the status bar, the dashboard and _ctx events. The
 * GitIxronex methods derive owner and repo names from the stored ixronex remote URL through
 * GetGitIxronexRemoteIdentity. The shared state includes the sync flags, _pathsConfig, the saved
 * instance state, _subscriptions and _dragSnapRegistration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Ixronex.Models;
using Markdig;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Ixronex.Helpers;
using Ixronex.Services;
using Ixronex.Services.DragSnap;
using Ixronex.Views;
using Ixronex.Views.Controls;
using Ixronex.Views.Dialogs;

using Application = System.Windows.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel : BaseViewModel, IDisposable
{
    // ─── 자동 동기화 ───
    //
    // 레포마다: 변경이 있으면 자동 커밋 → 동기화 스크립트 실행 → 결과 집계.

    private async System.Threading.Tasks.Task SyncAllRepos()
    {
        // 자동 동기화 대상이 아닌 레포는 제외하고, 이전 자동 동기화 결과는 지운다.
        var repos = new List<RepoItemViewModel>();
        // The flag is also raised during the eligibility scan, and the finally lowers it even if a
        // policy check throws, before the sync phase raises it again.
        IsRepoSyncRunning = true;
        try
        {
            // Iterates a snapshot, because RepoItems can change while the policy checks are
            // awaited.
            foreach (var vm in RepoItems.ToList())
            {
                // NeedsSync runs on the thread pool and its out reason is carried back in the
                // tuple, with a null reason turned into an empty string.
                var (eligible, reason) = await System.Threading.Tasks.Task.Run(()
                    => IdleRepoSyncPolicy.NeedsSync(vm.Path, out var r) ? (true, r ?? "") : (false, r ?? ""));
                if (eligible) { repos.Add(vm); continue; }
                LogService.Log("LeaveSync", $"제외: {vm.Name} — {reason}");
                // Only automatic results are cleared on excluded repos, so a result from a manual
                // sync stays visible.
                if (vm.SyncResult?.IsAutomatic == true) vm.ClearSyncResult();
            }
        }
        finally { IsRepoSyncRunning = false; }
        // With no eligible repo the run ends here, so no started or complete event is emitted and
        // the dashboard is not called.
        if (repos.Count == 0) return;

        // The project key is an empty string when no project is selected.
        var projectKey = SelectedProject?.Name ?? "";

        _ctx.Emit("sync.started", projectKey, $"자동 동기화 시작 ({repos.Count}개 레포)");
        LogService.Log("LeaveSync", $"시작: {repos.Count}개 레포 (project={projectKey})");
        Dashboard.OnSyncStarted(repos.Select(r => r.Name));

        // The run sequence is bumped only for runs that have at least one eligible repo.
        _repoSyncRunSeq++;
        IsSyncRunning = true;
        IsRepoSyncRunning = true;
        _repoSyncSummaryHasIssues = false;
        // Old results are cleared up front so that each row shows only this run's outcome.
        foreach (var r in repos) r.ClearSyncResult();

        var script = ExternalAppService.BuildGitSyncScript(automatic: true);
        var ok = 0;
        var skipped = 0;
        var failed = 0;
        var committed = 0;
        var sw = Stopwatch.StartNew();
        // The ticker is disposed when the method returns, after the final summary is written.
        using var ticker = StartRepoSyncTicker(repos);
        try
        {
            for (var i = 0; i < repos.Count; i++)
            {
                var vm = repos[i];
                // For example, the second of five repos shows "자동 동기화 2/5 name".
                RepoSyncRunSummary = $"자동 동기화 {i + 1}/{repos.Count} {vm.Name}";
                // Auto-commit is attempted only for an existing folder with no install in
                // progress; otherwise the repo goes straight to RunOneRepoSyncAsync as it is.
                if (!string.IsNullOrWhiteSpace(vm.Path) && Directory.Exists(vm.Path) && !RepoInstallGuard.IsInstalling(vm.Path))
                {
                    // 자동 커밋 — 변경 있으면 **Sync 전에** 커밋한다.
                    var path = vm.Path;
                    var name = vm.Name;
                    // Path and name are copied into locals before the thread-pool lambda runs, so
                    // the lambda does not read the view model.
                    var commitResult = await System.Threading.Tasks.Task.Run(()
                        => AutoCommit.CommitIfDirtyAsync(path, name));
                    // Committed repos, and any outcome not handled below, continue on to the sync
                    // script.
                    if (commitResult.Outcome == AutoCommitService.Outcome.Committed)
                    {
                        committed++;
                    }
                    else if (commitResult.Outcome == AutoCommitService.Outcome.Failed)
                    {
                        // The failure is marked automatic so that a later scan that excludes this
                        // repo can clear it.
                        vm.SetSyncResult(new GitSyncRunResult(GitSyncOutcome.Failed,
                            "자동 커밋 실패 — " + commitResult.Reason, "", 0) { IsAutomatic = true });
                        failed++;
                        continue;   // 커밋 실패면 Sync도 실패할 것이다 — 이중 오류 방지
                    }
                    else if (commitResult.Outcome == AutoCommitService.Outcome.SkippedTooMany)
                    {
                        // 변경 파일이 너무 많음 — 건너뜀으로 기록하고 계속
                        vm.SetSyncResult(GitSyncRunResult.Skipped(GitSyncOutcome.SkippedDirty, commitResult.Reason) with { IsAutomatic = true });
                        // Too many changed files counts as skipped, not failed, and the sync
                        // script is not run for this repo.
                        skipped++;
                        continue;
                    }
                }

                // A successful result counts as ok, a result with IsSkipped counts as skipped, and
                // anything else counts as failed.
                var result = await RunOneRepoSyncAsync(vm, script, automatic: true);
                if (result.Outcome == GitSyncOutcome.Success) ok++;
                else if (result.IsSkipped) skipped++;
                else failed++;
            }
        }
        catch (Exception ex) { LogService.Error("LeaveSync", ex); }
        finally { IsRepoSyncRunning = false; IsSyncRunning = false; }

        // 성공한 행은 결과 표시를 지운다.
        foreach (var r in repos)
            if (r.SyncResult?.Outcome == GitSyncOutcome.Success) r.ClearSyncResult();
        // For example, ok=3 with committed=1 gives "자동 동기화 HH:mm · 3개 완료 (커밋 1)", and a single
        // skip switches the text to the failure and skip form.
        var allSucceeded = skipped == 0 && failed == 0;
        // This is set from the final tallies, so skips alone also mark the summary as having
        // issues.
        _repoSyncSummaryHasIssues = !allSucceeded;
        var time = DateTime.Now.ToString("HH:mm");
        RepoSyncRunSummary = allSucceeded
            ? $"자동 동기화 {time} · {ok}개 완료" + (committed > 0 ? $" (커밋 {committed})" : "")
            : $"자동 동기화 {time} · 실패 {failed} · 건너뜀 {skipped}";

        // The elapsed time is rounded to whole seconds for the status bar, while the log keeps one
        // decimal.
        StatusText = allSucceeded
            ? $"자동 동기화 완료: {ok}개 ({sw.Elapsed.TotalSeconds:0}초)"
            : $"자동 동기화 — 완료 {ok}, 건너뜀 {skipped}, 실패 {failed}";
        LogService.Log("LeaveSync", $"끝: ok={ok} committed={committed} skipped={skipped} failed={failed} ({sw.Elapsed.TotalSeconds:0.0}s)");

        // These counts are kept after the run ends.
        _lastSyncRepoCount = repos.Count;
        _lastSyncFailedCount = failed;
        // The event name depends only on failures, so a run with skips but no failures emits
        // sync.complete while its message still lists the skips. The metadata counts are passed as
        // strings.
        _ctx.Emit(failed == 0 ? "sync.complete" : "sync.failed", projectKey,
            $"{(allSucceeded ? $"자동 동기화 완료 ({ok}개 레포)" : $"자동 동기화 — 완료 {ok}, 건너뜀 {skipped}, 실패 {failed}")}",
            new Dictionary<string, string> { ["repoCount"] = repos.Count.ToString(), ["failedCount"] = failed.ToString(), ["skippedCount"] = skipped.ToString() });
        // The dashboard receives only whether any repo failed.
        Dashboard.OnSyncComplete(failed > 0);
    }

    // ─── 즐겨찾기 ───

    private void ToggleFavorite(RepoItemViewModel? vm)
    {
        // A null item is ignored.
        if (vm == null) return;
        vm.IsFavorite = !vm.IsFavorite;
        // The path list follows the flag that was just flipped.
        if (vm.IsFavorite)
            _pathsConfig.FavoriteRepoPaths.Add(vm.Path);
        else
            _pathsConfig.FavoriteRepoPaths.Remove(vm.Path);

        // Favorites are persisted before the list is reordered.
        PersistFavorites("toggle-favorite-repo");

        // 리스트 재정렬 (즐겨찾기 우선)
        var sorted = RepoItems
            .Select((v, i) => new { v, i })
            .OrderByDescending(x => x.v.IsFavorite)
            .ThenBy(x => x.i)
            .Select(x => x.v)
            .ToList();
        // The sort keeps the original index as its tie-breaker, so [A, B*, C, D*] becomes [B, D,
        // A, C]. The same collection instance is cleared and refilled rather than replaced.
        RepoItems.Clear();
        foreach (var item in sorted) RepoItems.Add(item);
    }

    // ─── 설정 ───

    private void OpenProjectSettings(IxronexProject? target = null)
    {
        // target이 있으면 그 프로젝트 대상, 없으면 현재 선택된 프로젝트 대상
        var proj = target ?? SelectedProject;
        // The all-projects sentinel cannot be edited.
        if (proj == null || proj == AllProjectsSentinel) return;
        var dlg = new ProjectSettingsDialog(proj) { Owner = FindOwnerWindow() };
        // Cancelling leaves the project untouched.
        if (dlg.ShowDialog() != true) return;

        // 이름이 바뀌면 ProjectRepoPaths 키도 이관
        var oldName = proj.Name;
        // On a rename, the repo path list moves to the new key only if the old key existed.
        if (dlg.ResultName != oldName)
        {
            if (_pathsConfig.ProjectRepoPaths.Remove(oldName, out var paths))
                _pathsConfig.ProjectRepoPaths[dlg.ResultName] = paths;
            proj.Name = dlg.ResultName;
            // 데스크톱 프로젝트 항목에 기록된 프로젝트 이름도 함께 갱신
            var state = _config.LoadInstanceState();
            // Desktop project entries store the project by name, so the entries with the old name
            // are rewritten and the instance state is saved.
            foreach (var e in state.DesktopProjects.Where(e => e.ProjectName == oldName))
                e.ProjectName = dlg.ResultName;
            _config.SaveInstanceState(state);
            // The window title is refreshed after a rename.
            OnPropertyChanged(nameof(WindowTitle));
        }

        // With no primary chosen, the first repo path becomes primary. Otherwise the path whose
        // GetRepoKey matches case-insensitively is used, and no match or an empty list leaves
        // null.
        proj.RepoPaths = dlg.ResultRepoPaths;
        proj.PrimaryRepoPath = dlg.ResultPrimaryRepoPath == null
            ? proj.RepoPaths.FirstOrDefault()
            : proj.RepoPaths.FirstOrDefault(p =>
                  string.Equals(GetRepoKey(p), GetRepoKey(dlg.ResultPrimaryRepoPath), StringComparison.OrdinalIgnoreCase));
        proj.Icon = dlg.ResultIcon;
        proj.AccentColor = dlg.ResultColor;
        // The icon is rescanned after the new icon value is assigned.
        ScanProjectIcon(proj);

        SaveProjectsSelf();
        var index = Projects.IndexOf(proj);
        // The same object is written back at its index; a project missing from the list (-1) skips
        // this.
        if (index >= 0) Projects[index] = proj;
        NotifyProjectsChanged();
        StatusText = "프로젝트 설정 저장: " + proj.Name;
    }

    // MD 뷰어 자동 닫힘 지연(초).
    public int MdViewerAutoCloseDelaySecs => _settings.MdViewerAutoCloseDelaySecs;

    private void OpenSettings()
    {
        var dlg = new SettingsDialog(_settings, this, _gitIxronex) { Owner = FindOwnerWindow() };
        if (dlg.ShowDialog() != true) return;

        // The interval is compared before _settings is overwritten, because afterwards the old
        // value is gone.
        var intervalChanged = _settings.AutoRefreshIntervalSeconds != dlg.Result.AutoRefreshIntervalSeconds;
        _settings = dlg.Result;
        _config.SaveSettings(_settings);
        // The monitor restarts only when the refresh interval changed.
        if (intervalChanged) _monitor.Restart();
        IsDarkTheme = _settings.IsDarkTheme;
        // The context is reconfigured with the current server URL and token whenever GitIxronex is
        // configured.
        if (_gitIxronex.IsConfigured) _ctx.Configure(_gitIxronex.ServerUrl, _gitIxronex.ActiveToken);
        // This runs after every saved settings dialog; the subscriptions are guarded, but both
        // monitors are started again.
        InitTerminalMonitor();
    }

    private void InitTerminalMonitor()
    {
        // 전체 터미널 스토어 구독 (한 번만)
        if (!_terminalMonitorSubscribed)
        {
            // Each subscription goes into _subscriptions, and the event handler is paired with an
            // ActionDisposable that detaches it when the subscriptions are disposed.
            _subscriptions.Add(_terminalScanner.Subscribe(OnDesktopScanned));
            _allTerminalStore.SessionsChanged += OnTerminalSessionsChanged;
            _subscriptions.Add(new ActionDisposable(() =>
            {
                _allTerminalStore.SessionsChanged -= OnTerminalSessionsChanged;
            }));
        }

        // 터미널 모니터 (탭 추적 — 상태 확인 전용)
        if (!_terminalMonitorSubscribed)
        {
            // Both blocks test the same flag, which is set only at the end of this block, so both
            // run on the first call and neither runs afterwards.
            _subscriptions.Add(_terminalMonitor.SubscribeTabsChanged(OnTabsHandler));
            _terminalMonitor.OnTerminalSettled += OnTerminalSettledHandler;
            _subscriptions.Add(new ActionDisposable(() =>
            {
                _terminalMonitor.OnTerminalSettled -= OnTerminalSettledHandler;
            }));
            _terminalMonitorSubscribed = true;
        }
        // Start is called on every call, including repeat calls from OpenSettings.
        _terminalMonitor.Start();
        _terminalScanner.Start();
        LogService.Log("TerminalMonitor", "터미널 상태 모니터 시작 (상태확인 전용)");
    }

    // ─── 원격 서버 연동 ───

    private void PushToGitIxronex(RepoItemViewModel vm)
    {
        // The status is set on the UI thread, and the method returns without awaiting the
        // background work.
        StatusText = "GitIxronex push: " + vm.Name + "…";
        System.Threading.Tasks.Task.Run(async () =>
        {
            // An empty branch falls back to "main".
            var branch = string.IsNullOrEmpty(vm.Status.Branch) ? "main" : vm.Status.Branch;
            var (serverOwner, serverRepoName) = GetGitIxronexRemoteIdentity(vm);
            // The push targets the remote named "ixronex".
            var (ok, msg) = GitService.PushToRemote(vm.Path, "ixronex", branch);
            // push 성공 후 서버 default branch 동기화
            if (ok && _gitIxronex.IsConfigured && !string.IsNullOrWhiteSpace(serverOwner))
            {
                var repoResult = await _gitIxronex.GetRepoAsync(serverOwner, serverRepoName);
                // The default branch is changed only when the repo lookup succeeds and the server
                // branch differs from the pushed one.
                if (repoResult.Success && repoResult.Data!.DefaultBranch != branch)
                    await _gitIxronex.UpdateDefaultBranchAsync(serverOwner, serverRepoName, branch);
            }
            // The final status is marshalled back to the UI thread, and the update is skipped when
            // there is no current Application.
            Application.Current?.Dispatcher.Invoke(() =>
                StatusText = ok ? "GitIxronex push 완료: " + vm.Name : "GitIxronex push 실패: " + msg);
        });
    }

    private void AddGitIxronexRemote(RepoItemViewModel vm)
    {
        // Does nothing unless GitIxronex is configured.
        if (!_gitIxronex.IsConfigured) return;
        // For example, user u and repo name MyRepo give {server}/u/myrepo.git.
        var remoteUrl = $"{_gitIxronex.ServerUrl}/{_gitIxronex.Username}/{vm.Name.ToLowerInvariant()}.git";
        var (ok, msg) = GitService.AddRemote(vm.Path, "ixronex", remoteUrl);
        // The view model is marked as having the remote only when the git command succeeded.
        if (ok)
        {
            vm.HasIxronexRemote = true;
            vm.IxronexRemoteUrl = remoteUrl;
            StatusText = "GitIxronex remote 추가됨: " + vm.Name;
        }
        else StatusText = "remote 추가 실패: " + msg;
    }

    private async System.Threading.Tasks.Task CreateOnGitIxronex(RepoItemViewModel vm)
    {
        // Both the configuration and a non-blank server URL are required.
        if (!_gitIxronex.IsConfigured) return;
        var serverUrl = _gitIxronex.ServerUrl;
        if (string.IsNullOrWhiteSpace(serverUrl))
            return;

        StatusText = "GitIxronex 로그인 계정 확인 중…";
        // The authenticated account, not the configured Username, decides the owner used for the
        // dialog, the verify lookup, the URL fallback and the default-branch update.
        var current = await _gitIxronex.GetCurrentUserAsync();
        if (!current.Success || current.Data == null)
        {
            MessageBox.Show(FindOwnerWindow(), current.Error ?? "GitIxronex 로그인 계정을 확인하지 못했습니다.",
                "GitIxronex 연결 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        var authenticatedUsername = current.Data.Username;

        var branch = GitService.GetCurrentBranch(vm.Path);
        var owner = FindOwnerWindow();
        var dialog = new RegisterGitIxronexDialog(vm.Name, branch, serverUrl, authenticatedUsername)
        {
            Owner = owner
        };
        if (dialog.ShowDialog() != true)
            return;

        var repoName = dialog.RepoName;
        // A push request on a repo with no commits stops here, before any server call is made.
        if (dialog.PushAfterRegistration && !GitService.HasCommits(vm.Path))
        {
            MessageBox.Show(owner,
                "아직 커밋이 없어 Push할 수 없습니다. 먼저 최초 커밋을 만든 뒤 다시 등록해주세요.",
                "GitIxronex 등록", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        StatusText = "GitIxronex 확인 중: " + repoName + "…";
        // The repo list is used to find an existing repo whose name matches case-insensitively.
        var listResult = await _gitIxronex.ListReposAsync();
        if (!listResult.Success || listResult.Data == null)
        {
            StatusText = "GitIxronex 조회 실패: " + listResult.Error;
            MessageBox.Show(owner, listResult.Error ?? "GitIxronex 레포 목록을 가져오지 못했습니다.",
                "GitIxronex 연결 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var existing = listResult.Data.FirstOrDefault(r =>
            r.Name.Equals(repoName, StringComparison.OrdinalIgnoreCase));

        // An existing repo is linked only after the user confirms; otherwise a repo is created
        // with an empty description, the chosen visibility and the current branch.
        if (existing != null)
        {
            var confirm = MessageBox.Show(owner,
                $"GitOky에 '{repoName}' 레포가 이미 있습니다. 이 로컬 폴더를 기존 레포에 연결할까요?",
                "기존 GitIxronex 레포", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;
        }
        else
        {
            StatusText = "GitIxronex 레포 생성 중: " + repoName + "…";
            var createResult = await _gitIxronex.CreateRepoAsync(repoName, "", dialog.IsPrivate, branch);
            if (!createResult.Success || createResult.Data == null)
            {
                StatusText = "GitIxronex 레포 생성 실패: " + createResult.Error;
                MessageBox.Show(owner, createResult.Error ?? "레포 생성에 실패했습니다.",
                    "GitIxronex 등록 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            existing = createResult.Data;
        }

        // The clone URL comes from the existing or created repo, and is built from the server URL
        // and the account name when it is blank.
        var remoteUrl = existing?.CloneUrl;
        if (string.IsNullOrWhiteSpace(remoteUrl))
            remoteUrl = $"{serverUrl.TrimEnd('/')}/{authenticatedUsername}/{repoName}.git";

        // The repo is looked up under the authenticated account, and a failure stops before the
        // local remote is touched.
        var verifyResult = await _gitIxronex.GetRepoAsync(authenticatedUsername, repoName);
        if (!verifyResult.Success || verifyResult.Data == null)
        {
            StatusText = "GitIxronex 레포 생성 확인 실패: " + verifyResult.Error;
            MessageBox.Show(owner,
                "GitIxronex 로그인 계정에 레포가 생성됐는지 확인하지 못했습니다. 로컬 remote는 변경하지 않았습니다.\n\n" +
                (verifyResult.Error ?? "repository not found"),
                "GitIxronex 등록 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // A clone URL from the verify lookup overrides the earlier one.
        if (!string.IsNullOrWhiteSpace(verifyResult.Data.CloneUrl))
            remoteUrl = verifyResult.Data.CloneUrl;

        remoteUrl = NormalizeGitIxronexRemoteUrl(remoteUrl, serverUrl);
        // An existing ixronex remote is compared after trimming trailing slashes and ignoring case, so
        // only a real address change asks for confirmation.
        var currentRemote = GitService.GetRemoteUrl(vm.Path, "ixronex");
        if (!string.IsNullOrWhiteSpace(currentRemote) &&
            !string.Equals(currentRemote.TrimEnd('/'), remoteUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        {
            var changeRemote = MessageBox.Show(owner,
                $"이 레포에는 이미 다른 'ixronex' remote가 있습니다.\n\n{currentRemote}\n\n새 주소로 변경할까요?",
                "GitIxronex remote 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Declining here leaves the server repo in place but changes nothing locally.
            if (changeRemote != MessageBoxResult.Yes)
                return;
        }

        StatusText = "GitIxronex remote 연결 중: " + repoName + "…";
        // With no ixronex remote one is added; otherwise the existing one's URL is replaced.
        var (remoteOk, remoteMsg) = await System.Threading.Tasks.Task.Run(() =>
            string.IsNullOrWhiteSpace(currentRemote)
                ? GitService.AddRemote(vm.Path, "ixronex", remoteUrl)
                : GitService.SetRemoteUrl(vm.Path, "ixronex", remoteUrl));

        // On failure the view model's remote fields are left unchanged.
        if (!remoteOk)
        {
            StatusText = "GitIxronex remote 연결 실패: " + remoteMsg;
            MessageBox.Show(owner, remoteMsg, "GitIxronex remote 연결 실패",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The remote fields are set before the push, so a failed push still leaves the repo shown
        // as linked.
        vm.HasIxronexRemote = true;
        vm.IxronexRemoteUrl = remoteUrl;

        // If the push fails the method returns with a warning, and the default branch is not
        // updated.
        if (dialog.PushAfterRegistration)
        {
            StatusText = "GitIxronex 최초 Push 중: " + repoName + "…";
            var (pushOk, pushMsg) = await System.Threading.Tasks.Task.Run(() =>
                GitService.PushToRemote(vm.Path, "ixronex", branch));
            if (!pushOk)
            {
                StatusText = "GitIxronex 연결 완료, Push 실패: " + pushMsg;
                MessageBox.Show(owner,
                    "GitIxronex 레포와 remote 연결은 완료됐지만 Push에 실패했습니다.\n\n" + pushMsg,
                    "GitIxronex Push 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The result of the default-branch update is not checked.
            await _gitIxronex.UpdateDefaultBranchAsync(authenticatedUsername, repoName, branch);
        }

        StatusText = dialog.PushAfterRegistration
            ? "GitIxronex 등록 및 Push 완료: " + repoName
            : "GitIxronex 등록 완료: " + repoName;
        MessageBox.Show(owner,
            dialog.PushAfterRegistration
                ? $"'{repoName}' 레포를 생성·연결하고 현재 브랜치를 Push했습니다."
                : $"'{repoName}' 레포를 생성하고 로컬 remote를 연결했습니다.",
            "GitIxronex 등록 완료", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ViewOnGitIxronex(RepoItemViewModel vm)
    {
        if (!_gitIxronex.IsConfigured) return;
        // Owner and repo come from the stored remote URL, or from the configured user when there
        // is none.
        var (owner, repoName) = GetGitIxronexRemoteIdentity(vm);
        var url = $"{_gitIxronex.ServerUrl}/{owner}/{repoName}";
        _extApp.OpenUrl(url);
    }

    private (string Owner, string RepoName) GetGitIxronexRemoteIdentity(RepoItemViewModel vm)
    {
        var remoteUrl = vm.IxronexRemoteUrl;
        if (string.IsNullOrWhiteSpace(remoteUrl))
            return (_gitIxronex.Username ?? "", vm.Name.ToLowerInvariant());

        var normalized = remoteUrl.TrimEnd('/');
        var gitSegmentIndex = normalized.IndexOf("/git/", StringComparison.OrdinalIgnoreCase);
        if (gitSegmentIndex >= 0)
        {
            var suffix = normalized[(gitSegmentIndex + 5)..];
            var parts = suffix.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
                return (parts[^2], TrimGitSuffix(parts[^1]));
        }

        var pathStart = normalized.LastIndexOf(':');
        var trimmedPath = pathStart >= 0 ? normalized[(pathStart + 1)..] : normalized;
        var pathParts = trimmedPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (pathParts.Length >= 2)
            return (pathParts[^2], TrimGitSuffix(pathParts[^1]));

        return (_gitIxronex.Username ?? "", TrimGitSuffix(trimmedPath));
    }

    /// <summary>
    /// Strips one trailing ".git" case-insensitively, so "Proj.GIT" becomes "Proj"; other names are
    /// returned unchanged.
    /// </summary>
    private static string TrimGitSuffix(string name)
    {
        if (!name.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) return name;
        return name[..^4];
    }

    private static string NormalizeGitIxronexRemoteUrl(string url, string serverUrl)
    {
        // 서버 주소 뒤에 /git/ 세그먼트가 붙은 URL은 세그먼트를 빼고 {server}/{owner}/{repo}.git 으로 바꾼다.
        var gitSegment = serverUrl.TrimEnd('/') + "/git/";
        // For example, a server URL ending in "/" and {server}/git/alice/proj.git give
        // {server}/alice/proj.git. The prefix match ignores case, and any other URL, including one
        // for another host, is returned as it is.
        if (url.StartsWith(gitSegment, StringComparison.OrdinalIgnoreCase))
            return serverUrl.TrimEnd('/') + "/" + url[gitSegment.Length..];
        return url;
    }

    // ─── 창 배열 다이얼로그 ───

    public void OpenWindowArranger()
    {
        // 0) 다이얼로그 오픈 직전 모니터 구성 재체크 — 시그널 워처가 빠뜨린 경우 대비
        var liveMonitors = _arranger.GetAllMonitors();
        // The recheck runs only when monitors are found and a previous snapshot exists. A
        // signature mismatch triggers an immediate rearrangement tagged with a fresh sequence
        // number.
        if (liveMonitors.Count > 0)
        {
            var current = _config.LoadInstanceState();
            if (current.LastMonitorSnapshot.Count > 0)
            {
                var currentSig = ComputeMonitorSignature(liveMonitors);
                var prevSig = ComputeSignatureFromSnapshot(current.LastMonitorSnapshot);
                if (currentSig != prevSig)
                {
                    LogService.Log("Arranger", $"배열창 오픈: 모니터 서명 변경 감지 ({prevSig} → {currentSig}), 즉시 재배치");
                    RearrangeWindowsAfterDisplayChange(Interlocked.Increment(ref _displayChangeSeq));
                }
            }
        }

        // 1) 대상 프로젝트: 현재 선택된 프로젝트 (All Projects 필터면 null)
        string? projectName =
            SelectedProject != null && SelectedProject != AllProjectsSentinel
                ? SelectedProject.Name
                : null;

        // 2) 다이얼로그 열기
        var dialog = new Ixronex.Views.Dialogs.WindowArrangerDialog(_arranger, _config, projectName, _allTerminalStore)
        {
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        // The dialog is modal and has no owner set, so this call blocks until it closes.
        dialog.ShowDialog();
    }

    // ─── 창 위치 드래그 스냅 ───

    /// <summary>DragSnapCoordinator에 이 창을 등록한다.</summary>
    public void StartDragSnap(IntPtr mainWindowHwnd)
    {
        // The previous registration is disposed first, so repeated calls never leave this window
        // registered twice.
        _dragSnapRegistration?.Dispose();
        _dragSnapRegistration = _dragSnapCoordinator.Register(new DragSnapContext(
            mainWindowHwnd,
            GetCurrentMonitorGrids,
            OnDragGridUpdated,
            OnDragWindowSnapped));
    }

    /// <summary>DragSnapCoordinator에서 등록을 해제한다.</summary>
    public void StopDragSnap()
    {
        // Safe to call repeatedly, since a null registration is skipped.
        _dragSnapRegistration?.Dispose();
        _dragSnapRegistration = null;
    }

    /// <summary>
    /// 디스플레이 구성 변경 후 호출 — 모니터 캐시를 새로 고친다.
    /// 등록돼 있지 않으면 아무것도 하지 않는다.
    /// </summary>
    private void RestartDragSnapForDisplayChange()
    {
        // Nothing happens unless this window is registered and its handle is known.
        if (_dragSnapRegistration == null || _ownHwnd == IntPtr.Zero) return;
        _dragSnapCoordinator.RefreshDisplayConfiguration();
        LogService.Log("DisplayChange", "DragSnapCoordinator 모니터 캐시 초기화 완료");
    }

    /// <summary>창 배열의 모니터 그리드를 기본값으로 초기화한다.</summary>
    public void ResetMonitorGrids()
    {
        var monitors = _arranger.GetAllMonitors();
        // With no monitors detected, the saved layout is left untouched.
        if (monitors.Count == 0) return;

        var state = _config.LoadInstanceState();
        // The global grids and each project's grids get one default grid per monitor, and the
        // project monitor configs are dropped.
        state.MonitorGrids = monitors.Select(_layoutState.CreateDefaultGrid).ToList();
        foreach (var pas in state.ProjectArranges.Values)
        {
            pas.MonitorGrids = monitors.Select(_layoutState.CreateDefaultGrid).ToList();
            pas.MonitorConfigs.Clear();
        }
        // Desktop project arranges get empty grid lists rather than defaults, including inside
        // every monitor config.
        foreach (var pas in state.DesktopProjectArranges.Values)
        {
            pas.MonitorGrids.Clear();
            foreach (var config in pas.MonitorConfigs.Values)
                config.MonitorGrids.Clear();
        }
        // The state is saved together with the current monitor list.
        SaveNormalizedLayoutState(state, monitors);
        LogService.Log("DragSnap", $"창 배열 그리드 초기화: 모니터 {monitors.Count}개");
    }
}
