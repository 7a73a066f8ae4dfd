/*
 * Manages a workspace's projects, their repo paths, scripts and worktrees, and installs a
 * project's missing repos from the _gitIxronex server. The install path lists server repos and
 * finds configured paths whose folders are absent. It then tags each one as found, not on the
 * server or lookup failed, and lets InstallProjectDialog clone them. Afterwards it rewrites the
 * project's paths, saves and redraws the UI through ReapplySelectedProject. A static cache of
 * server repo names (s_serverRepoNames, its timestamp and a fetching flag) is shared by install,
 * repo creation and the missing-repo hints on repo cards. Reordering keeps
 * _projectsConfig.Projects and the view-model Projects aligned, with the view-model list offset by
 * one for the sentinel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel : BaseViewModel, IDisposable
{
    // ---------------------------------------------------------------
    // Install project locally via GitIxronex
    // ---------------------------------------------------------------
    public async Task<bool> InstallProjectLocallyAsync(IxronexProject project)
    {
        // Null and the all-projects sentinel are rejected up front and both report failure, so no
        // dialog or log operation starts for them.
        if (project == null || project == AllProjectsSentinel) return false;
        // The first 8 hex digits of a hyphen-free GUID make a short id. It prefixes every log line
        // of this run and is handed to the dialog, so one install can be followed through the log.
        var operationId = Guid.NewGuid().ToString("N")[..8];
        LogService.Log("RepoInstall", $"op={operationId} start project={project.Name} configured=[{string.Join(" | ", project.RepoPaths)}]");

        // Need GitIxronex connection
        if (!_gitIxronex.IsConfigured)
        {
            LogService.Log("RepoInstall", $"op={operationId} blocked reason=gitoky-not-configured");
            // Stops before any network call, because listing, cloning and creating repos below all
            // need a configured client.
            System.Windows.MessageBox.Show(
                "GitOky에 연결되어 있지 않아 프로젝트를 클론할 수 없습니다.\n설정에서 GitOky를 먼저 연결해주세요.",
                "Ixronex", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Fetch server repos for matching
        var serverRepos = new List<GitIxronexRepo>();
        var serverListed = false;
        // A listing failure is not fatal: the exception is logged and serverListed stays false.
        // Each missing repo is then tagged LookupFailed rather than NotOnServer, and the dialog
        // can still relist through its action.
        try
        {
            var reposResult = await _gitIxronex.ListReposAsync();
            if (reposResult.Success && reposResult.Data != null)
            {
                serverRepos = reposResult.Data;
                serverListed = true;
                // Refreshing the shared name cache here also updates the server hints on the
                // currently shown repo cards.
                RememberServerRepoNames(serverRepos);
            }
        }
        catch (Exception ex) { LogService.Error("InstallProject.ListRepos", ex); }

        // Check which repos are actually missing locally.
        var baseDir = InferProjectReposRoot(project);
        // Only paths whose directory is absent become install candidates; paths that exist are
        // left as they are.
        var missingRepos = project.RepoPaths.Where(rp => !Directory.Exists(rp)).ToList();
        LogService.Log("RepoInstall", $"op={operationId} discovery serverRepos={serverRepos.Count} baseDir={baseDir} missing={missingRepos.Count} paths=[{string.Join(" | ", missingRepos)}]");
        // Nothing is missing, for example when a project flagged as missing has its folders back.
        // The flag is cleared and the call succeeds without showing a dialog.
        if (missingRepos.Count == 0)
        {
            // All repos exist, no need to clone
            project.IsLocallyMissing = false;
            LogService.Log("RepoInstall", $"op={operationId} no-op reason=no-missing-repos");
            return true;
        }
        var repoRequests = new List<Ixronex.Views.Dialogs.InstallRepoRequest>();
        foreach (var oldPath in missingRepos)
        {
            // The repo name is the last path segment after trailing separators are trimmed, so a
            // path ending in "\app\" yields "app". An empty result falls back to the project name.
            var repoName = Path.GetFileName(oldPath.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(repoName)) repoName = project.Name;

            // The server match is by name only, ignoring case, and the first match wins.
            var matched = serverRepos.FirstOrDefault(r =>
                r.Name.Equals(repoName, StringComparison.OrdinalIgnoreCase));

            // Found needs a name match. NotOnServer is claimed only when the list was actually
            // fetched. Otherwise the repo is LookupFailed, so a failed listing is never reported
            // as absence.
            var lookup = matched != null
                ? Ixronex.Views.Dialogs.ServerRepoLookup.Found
                : serverListed
                    ? Ixronex.Views.Dialogs.ServerRepoLookup.NotOnServer
                    : Ixronex.Views.Dialogs.ServerRepoLookup.LookupFailed;
            // Unmatched repos carry an empty clone URL; the dialog gets the lookup state to decide
            // what to offer.
            repoRequests.Add(new Ixronex.Views.Dialogs.InstallRepoRequest(oldPath, repoName, matched?.CloneUrl ?? "", lookup));
            LogService.Log("RepoInstall", $"op={operationId} plan repo={repoName} oldPath={oldPath} urlMatched={matched != null} lookup={lookup}");
        }

        // The dialog gets two callbacks: creating an empty server repo, and relisting. Relisting
        // returns either the list with a null error or null with the server's error, and it
        // refreshes the shared cache.
        var dialogActions = new Ixronex.Views.Dialogs.InstallDialogActions(CreateEmptyGitIxronexRepoAsync, async () =>
        {
            var result = await _gitIxronex.ListReposAsync();
            if (!result.Success || result.Data == null)
                return (null, result.Error);

            RememberServerRepoNames(result.Data);
            return (result.Data, null);
        });
        var dlg = new Ixronex.Views.Dialogs.InstallProjectDialog(
            project.Name, repoRequests, baseDir, operationId, dialogActions)
        {
            Owner = FindOwnerWindow(),
        };

        // ShowDialog returns a nullable bool, so anything but true, or a dialog that mapped no
        // paths, leaves the project untouched and reports failure.
        if (dlg.ShowDialog() is not true || dlg.ResultPaths.Count == 0)
        {
            LogService.Log("RepoInstall", $"op={operationId} cancelled-or-no-success");
            return false;
        }  // User cancelled or no success

        // Update project paths with results
        foreach (var (oldPath, newPath) in dlg.ResultPaths)
        {
            // The list entry is found by exact match and replaced in place to keep repo order,
            // while the primary path is compared ignoring case.
            var idx = project.RepoPaths.IndexOf(oldPath);
            if (idx >= 0) project.RepoPaths[idx] = newPath;
            if (string.Equals(project.PrimaryRepoPath, oldPath, StringComparison.OrdinalIgnoreCase))
                project.PrimaryRepoPath = newPath;
            LogService.Log("RepoInstall", $"op={operationId} mapping-updated oldPath={oldPath} newPath={newPath} exists={Directory.Exists(newPath)}");
        }

        ScanProjectIcon(project);

        // The flag is recomputed from the updated paths rather than set to false, since the dialog
        // may install only some of the repos.
        project.IsLocallyMissing = ComputeLocallyMissing(project);

        // Saved before the UI is reapplied, so the redraw and the saved config see the same paths.
        SaveProjectsSelf();

        // Reapply to UI
        if (SelectedProject == project) ReapplySelectedProject();

        // Example: three paths missing and two installed gives a status of two installed and one
        // not installed, and the method returns false.
        var remainingMissing = project.RepoPaths.Count(rp => !Directory.Exists(rp));
        StatusText = remainingMissing > 0
            ? $"'{project.Name}' {dlg.ResultPaths.Count}개 설치 완료, {remainingMissing}개 미설치"
            : $"'{project.Name}' 로컬 설치 완료";
        LogService.Log("RepoInstall", $"op={operationId} finish installed={dlg.ResultPaths.Count} remaining={remainingMissing} final=[{string.Join(" | ", project.RepoPaths)}]");

        // Success means every configured path now exists, not just that the dialog cloned
        // something.
        return remainingMissing == 0;
    }

    /// Clones only when the selected project explicitly declared this local repo.
    /// Clicking a repo card must never become permission to clone it if missing.
    public async Task<bool> InstallMissingReposFromRepoSignalAsync(RepoItemViewModel repo)
    {
        // The target is the selected project, not one derived from the clicked repo, and the
        // clicked path must be one of its declared paths (ignoring case).
        var project = SelectedProject;
        if (project == null || project == AllProjectsSentinel ||
            !project.RepoPaths.Contains(repo.Path, StringComparer.OrdinalIgnoreCase))
        {
            LogService.Log("RepoInstall", $"explicit-request rejected repo={repo.Path} selected={project?.Name ?? "(none)"}");
            return false;
        }
        LogService.Log("RepoInstall", $"explicit-request accepted project={project.Name} clickedRepo={repo.Path} window={_windowKey}");
        return await InstallProjectLocallyAsync(project);
    }

    private void RememberServerRepoNames(IEnumerable<GitIxronexRepo> repos)
    {
        // The set is replaced wholesale rather than merged, so repos gone from the server drop
        // out. The timestamp starts the TTL used by RefreshMissingRepoServerHintsAsync.
        s_serverRepoNames = new HashSet<string>(repos.Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
        s_serverRepoNamesAtUtc = DateTime.UtcNow;
        ApplyServerRepoHints();
    }

    private void ApplyServerRepoHints()
    {
        // The static reference is read once so the whole loop uses one set even if another caller
        // replaces it meanwhile.
        var names = s_serverRepoNames;
        // The hint is three-state: true or false only for cards whose local path is missing and
        // only once names are cached, otherwise null. Matching uses the last path segment, as
        // install does.
        foreach (var repo in RepoItems)
            repo.IsOnGitIxronexServer = repo.IsLocalPathMissing && names != null
                ? names.Contains(Path.GetFileName(repo.Path.TrimEnd('\\', '/')))
                : null;
    }

    private async Task RefreshMissingRepoServerHintsAsync()
    {
        // No client, or no card with a missing path, means there is nothing to hint and no request
        // is made.
        if (!_gitIxronex.IsConfigured || !RepoItems.Any(vm => vm.IsLocalPathMissing)) return;

        // A cache younger than ServerRepoNamesTtl is reused without a network call.
        if (s_serverRepoNames != null &&
            DateTime.UtcNow - s_serverRepoNamesAtUtc < ServerRepoNamesTtl)
        {
            ApplyServerRepoHints();
            return;
        }
        // The static flag keeps fetches from overlapping across instances. A caller that finds a
        // fetch running returns without applying hints. The finally block clears the flag even
        // when the request throws.
        if (s_serverRepoNamesFetching) return;
        s_serverRepoNamesFetching = true;
        try
        {
            var result = await _gitIxronex.ListReposAsync();
            if (result.Success && result.Data != null)
                RememberServerRepoNames(result.Data);
        }
        catch (Exception ex) { LogService.Error("RepoServerHints", ex); }
        finally { s_serverRepoNamesFetching = false; }
    }

    /// <summary>
    /// Each return carries either a normalized remote URL with a null error, or null with a
    /// user-facing error message.
    /// </summary>
    private async Task<(string? remoteUrl, string? error)> CreateEmptyGitIxronexRepoAsync(string repoName)
    {
        var serverUrl = _gitIxronex.ServerUrl;
        if (!_gitIxronex.IsConfigured || string.IsNullOrWhiteSpace(serverUrl))
            return (null, "GitOky에 연결되어 있지 않습니다.");

        // The account name is needed both to verify ownership and to build the fallback clone URL.
        var currentUser = await _gitIxronex.GetCurrentUserAsync();
        if (!currentUser.Success || currentUser.Data == null)
            return (null, currentUser.Error ?? "GitIxronex 로그인 계정을 확인하지 못했습니다.");

        var username = currentUser.Data.Username;

        // GitIxronex has a create API, not a first-class empty/not-empty state.
        // A freshly initialized bare repository is empty, so we only create it
        // when this exact repo is not already owned by the current account.
        var reposResult = await _gitIxronex.ListReposAsync();
        if (!reposResult.Success || reposResult.Data == null)
            return (null, reposResult.Error ?? "GitIxronex 레포 목록을 가져오지 못했습니다.");

        // A repo with this name (ignoring case) skips creation. The ownership check below still
        // decides whether it can be used.
        var exists = reposResult.Data.FirstOrDefault(r =>
            r.Name.Equals(repoName, StringComparison.OrdinalIgnoreCase));
        if (exists == null)
        {
            // A failed create returns the server's error when one is given, else a default
            // message.
            var createResult = await _gitIxronex.CreateRepoAsync(repoName, "", true, "main");
            if (!createResult.Success || createResult.Data == null)
                return (null, createResult.Error ?? "레포 생성에 실패했습니다.");
            LogService.Log("RepoInstall", $"empty-repo-created repo={repoName} owner={username}");
        }

        // Verify ownership through the API that current repo clone/list uses.
        var verifyResult = await _gitIxronex.GetRepoAsync(username, repoName);
        if (!verifyResult.Success || verifyResult.Data == null)
        {
            return (null,
                "GitIxronex 로그인 계정에서 레포를 확인하지 못했습니다.\n\n" +
                (verifyResult.Error ?? "repository not found"));
        }

        // When the server gives no clone URL, one is built from the server URL without its
        // trailing slash, then "/username/repoName.git".
        var cloneUrl = !string.IsNullOrWhiteSpace(verifyResult.Data.CloneUrl)
            ? verifyResult.Data.CloneUrl
            : $"{serverUrl.TrimEnd('/')}/{username}/{repoName}.git";

        // A final relist puts the new repo into the shared cache and card hints. Its failure is
        // ignored because the URL is already known.
        var finalList = await _gitIxronex.ListReposAsync();
        if (finalList.Success && finalList.Data != null)
            RememberServerRepoNames(finalList.Data);

        // The URL is passed through NormalizeGitIxronexRemoteUrl together with the server URL
        // before going back to the dialog.
        return (NormalizeGitIxronexRemoteUrl(cloneUrl, serverUrl), null);
    }

    /// <summary>
    /// 프로젝트 레포 목록이 추가/제거/로컬설치 등으로 바뀌었을 때 UI를 다시 그린다.
    /// 경로가 바뀌면 이전 경로를 모니터에서 빼지 않으면 이벤트(MISSING 등)가 계속 난다.
    /// </summary>
    public void ReapplySelectedProject()
    {
        const string tag = "RepoReconnect";
        LogService.Log(tag, $"start project={SelectedProject?.Name ?? "(none)"} paths=[{string.Join(" | ", SelectedProject?.RepoPaths ?? new List<string>())}]");
        // RepoItems are rebuilt first, because the monitor update below takes its paths from
        // RepoItems, not from the project.
        RefreshRepoItems();
        RefreshScripts();
        RefreshDocs();
        RefreshLinks();
        var selectedProject = SelectedProject;
        RefreshProjectMemo(selectedProject);
        PushContextSnapshot();
        // The monitor is told which paths this window shows. The dashboard gets the project's own
        // paths, or an empty list for no selection or the sentinel.
        _monitor.UpdateVisibleRepos(_windowKey, RepoItems.Select(repo => repo.Path).ToList());
        Dashboard.UpdateCurrentDesktopRepos(
            selectedProject != null && selectedProject != AllProjectsSentinel
                ? selectedProject.RepoPaths : new List<string>());
        LogService.Log(tag, $"finish project={selectedProject?.Name ?? "(none)"} repoItems=[{string.Join(" | ", RepoItems.Select(repo => $"{repo.Path}:exists={Directory.Exists(repo.Path)}"))}]");
    }

    // --- 프로젝트 순서 ----------------------------------------------------

    private bool CanMoveProject(IxronexProject? project, int direction)
    {
        // Uses the same bounds as MoveProject, so a command enabled by this check always moves.
        // Example: direction -1 at index 0 gives newIdx -1, so false.
        if (project == null || project == AllProjectsSentinel) return false;
        var idx = _projectsConfig.Projects.IndexOf(project);
        var newIdx = idx + direction;
        return idx >= 0 && newIdx >= 0 && newIdx < _projectsConfig.Projects.Count;
    }

    private void MoveProject(IxronexProject? project, int direction)
    {
        if (project == null || project == AllProjectsSentinel) return;
        var idx = _projectsConfig.Projects.IndexOf(project);
        var newIdx = idx + direction;
        if (idx < 0 || newIdx < 0 || newIdx >= _projectsConfig.Projects.Count) return;

        // Removing then inserting at newIdx moves by one step; for idx 2 and direction +1 the
        // project ends at index 3.
        _projectsConfig.Projects.RemoveAt(idx);
        _projectsConfig.Projects.Insert(newIdx, project);
        // ViewModel의 Projects가 AllProjectsSentinel을 0번에 두므로 실제 ViewModel 컬렉션은 +1에 둔다.
        Projects.Move(idx + 1, newIdx + 1);
        SaveConfig();
    }

    public void MoveProjectDirect(IxronexProject source, IxronexProject target)
    {
        // Drag-drop reorder. After removal, inserting at the target's old index puts the source
        // after the target when moving down and before it when moving up. In [A,B,C,D,E], B onto E
        // gives [A,C,D,E,B].
        var sourceIdx = _projectsConfig.Projects.IndexOf(source);
        var targetIdx = _projectsConfig.Projects.IndexOf(target);
        if (sourceIdx < 0 || targetIdx < 0 || sourceIdx == targetIdx) return;

        _projectsConfig.Projects.RemoveAt(sourceIdx);
        _projectsConfig.Projects.Insert(targetIdx, source);
        // ObservableCollection.Move follows the same remove-then-insert rule, so both lists stay
        // aligned given the one-slot sentinel offset.
        Projects.Move(sourceIdx + 1, targetIdx + 1);
        SaveConfig();
    }

    /// <summary>홈 칸반에서 프로젝트를 끌어 다른 분류에 놓으면 분류 변경과 순서 이동을 함께 저장한다.</summary>
    public void MoveProjectOnHome(IxronexProject source, IxronexProject? target, string groupName)
    {
        // The reserved catch-all group label, ignoring case, is stored as a null group.
        if (source == AllProjectsSentinel) return;
        source.Group = string.Equals(groupName, "기타", StringComparison.OrdinalIgnoreCase)
            ? null : groupName;

        var sourceIdx = _projectsConfig.Projects.IndexOf(source);
        if (sourceIdx < 0) return;
        _projectsConfig.Projects.RemoveAt(sourceIdx);
        // The target index is read after the source is removed, so the source lands just before
        // the target. A null or unknown target appends it at the end.
        var targetIdx = target == null ? _projectsConfig.Projects.Count : _projectsConfig.Projects.IndexOf(target);
        if (targetIdx < 0) targetIdx = _projectsConfig.Projects.Count;
        _projectsConfig.Projects.Insert(targetIdx, source);

        // Config.Projects는 '전체 프로젝트' sentinel을 숨김.
        // ViewModel의 Projects는 sentinel을 0번에 유지하므로 1칸 밀어서 정렬한다.
        Projects.Remove(source);
        // Remove and insert by value puts the source at the config index plus one for the
        // sentinel, whatever its previous view-model slot was.
        Projects.Insert(targetIdx + 1, source);
        SaveProjectsSelf();
        // Change notification is raised after saving, so listeners read the persisted order and
        // groups.
        NotifyProjectsChanged();
    }

    /// <summary>홈에서 새 분류를 등록한다. 이어서 프로젝트를 끌어 넣을 수 있는 빈 섹션을 만든다.</summary>
    public bool AddProjectGroup(string name)
    {
        // The name is trimmed first. Blank names, the reserved catch-all label and existing groups
        // (ignoring case) are refused with false and nothing saved.
        name = name.Trim();
        if (string.IsNullOrEmpty(name) ||
            string.Equals(name, "기타", StringComparison.OrdinalIgnoreCase)) return false;
        if (_projectsConfig.ProjectGroups
            .Any(g => string.Equals(g, name, StringComparison.OrdinalIgnoreCase))) return false;
        _projectsConfig.ProjectGroups.Add(name);
        SaveProjectsSelf();
        // 드래그/드롭은 이미 렌더된 헤더가 유효하다는 전제로 바로 헤더 위치를 찍는다. 새 그룹은 카드가 없어 헤더 렌더 전이
        // TargetTop=0에 저장될 수 있으므로 칸반 구조는 즉시 재구성한다.
        Dashboard.RebuildHomeProjectGroups(null, _projectsConfig.ProjectGroups);
        return true;
    }

    private void OpenProjectOrderDialog()
    {
        var dlg = new Ixronex.Views.Dialogs.ProjectOrderDialog(this) { Owner = FindOwnerWindow() };
        dlg.ShowDialog();
    }

    // --- 프로젝트 CRUD ------------------------------------------------------

    private void DeleteProject(IxronexProject? target = null)
    {
        // An explicit target wins; otherwise the selection is deleted, and nothing changes unless
        // the confirm dialog returns true.
        var project = target ?? SelectedProject;
        if (project == null) return;

        var dlg = new Ixronex.Views.Dialogs.DeleteProjectConfirmDialog(project.Name)
        {
            Owner = FindOwnerWindow()
        };
        if (dlg.ShowDialog() != true) return;

        // The project is removed from both the config list and the view-model list, then saved, so
        // the two stay aligned.
        _projectsConfig.Projects.Remove(project);
        Projects.Remove(project);
        NotifyProjectsChanged();
        SaveProjectsSelf();

        // Selection falls back to the first view-model entry, which is the sentinel while it is
        // kept at index 0.
        if (SelectedProject == project)
            SelectedProject = Projects.FirstOrDefault();
    }

    private void AddRepo()
    {
        if (SelectedProject == null) return;
        var dlg = new Ixronex.Views.Dialogs.AddRepoDialog { Owner = FindOwnerWindow() };
        if (dlg.ShowDialog() != true) return;
        // The entered path is trimmed and must exist as a directory. Duplicates are refused
        // ignoring case, and the first repo added to a project with no primary becomes its
        // primary.
        var path = dlg.RepoPath.Trim();
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
        {
            System.Windows.MessageBox.Show("The specified path does not exist.", "Ixronex",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (SelectedProject.RepoPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            System.Windows.MessageBox.Show("This path is already added.", "Ixronex",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SelectedProject.RepoPaths.Add(path);
        if (SelectedProject.PrimaryRepoPath == null)
            SelectedProject.PrimaryRepoPath = path;
        SaveProjectsSelf();
        RefreshRepoItems();
        StatusText = "Added repo: " + System.IO.Path.GetFileName(path);
    }

    private void RemoveRepo(RepoItemViewModel? vm)
    {
        if (vm == null || SelectedProject == null) return;
        var confirm = System.Windows.MessageBox.Show(
            $"'{vm.Name}' 레포를 프로젝트에서 제거할까요?\n(로컬 파일은 삭제되지 않습니다)",
            "레포 제거 확인", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        // Removal matches the exact path string. If the primary is removed it passes to the first
        // remaining path, or null when none remain. The card is removed directly instead of
        // rebuilding RepoItems.
        SelectedProject.RepoPaths.Remove(vm.Path);
        if (SelectedProject.PrimaryRepoPath == vm.Path)
            SelectedProject.PrimaryRepoPath = SelectedProject.RepoPaths.FirstOrDefault();
        SaveProjectsSelf();
        RepoItems.Remove(vm);
        StatusText = "Removed repo: " + vm.Name;
    }

    // --- 워크트리 정리 -----------------------------------------------------

    private void CleanWorktrees(RepoItemViewModel? vm)
    {
        if (vm == null) return;
        // An empty removable list returns before any confirmation is shown.
        var removable = vm.RemovableWorktrees;
        if (removable.Count == 0) return;

        var listing = string.Join("\n", removable.Select(w => w.State == WorktreeState.Stale
            ? $"  · {w.Branch} — 잔재(디렉터리 없음)"
            : $"  · {w.Branch} — 반영 완료\n      {w.Path}"));
        var confirm = System.Windows.MessageBox.Show(
            $"'{vm.Name}'의 워크트리 {removable.Count}개를 제거할까요?\n\n{listing}\n\n" +
            "작업 디렉터리가 삭제됩니다. 브랜치는 남습니다.",
            "워크트리 정리 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        var cleaned = 0;
        var failures = new List<string>();
        foreach (var wt in removable)
        {
            // Stale worktrees, whose directories are gone, are skipped here. One prune after the
            // loop clears them all.
            if (wt.State == WorktreeState.Stale) continue; // prune으로 한 번에 정리한다
            var (ok, msg) = GitService.RemoveWorktree(vm.Path, wt.Path);
            if (ok) cleaned++; else failures.Add(wt.Branch + ": " + msg.Trim());
        }
        if (removable.Any(w => w.State == WorktreeState.Stale))
        {
            var (ok, msg) = GitService.PruneWorktrees(vm.Path);
            // A successful prune counts every stale entry as cleaned. Example: two merged and one
            // stale, with one removal failing, gives cleaned 2 and one failure.
            if (ok) cleaned += removable.Count(w => w.State == WorktreeState.Stale);
            else failures.Add("prune: " + msg.Trim());
        }
        // The worktree cache is dropped before RefreshLocalStatus so the refresh does not show the
        // removed worktrees again.
        GitService.InvalidateWorktreeCache(vm.Path);
        RefreshLocalStatus();

        StatusText = failures.Count == 0
            ? $"워크트리 {cleaned}개 정리 완료: {vm.Name}"
            : $"워크트리 {cleaned}개 정리, {failures.Count}개 실패: {vm.Name}";
        if (failures.Count > 0)
        {
            LogService.Log("Worktree", $"정리 실패 {vm.Path}: {string.Join(" | ", failures)}");
            System.Windows.MessageBox.Show(
                "일부 워크트리를 제거하지 못했습니다:\n\n" + string.Join("\n", failures),
                "워크트리 정리", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // --- 스크립트 CRUD ------------------------------------------------------

    private void RunScript(ScriptItemViewModel? vm)
    {
        if (vm == null) return;
        // Read-only scripts run with no repo path. Others use the repo matching their RepoKey,
        // else the project's primary path. Background scripts are marked running before launch.
        var repoPath = vm.IsReadOnly ? null
            : ResolveProjectRepoPath(SelectedProject, vm.Script.RepoKey)
              ?? SelectedProject?.PrimaryRepoPath;
        if (vm.Script.ExecMode == ExecMode.Background) vm.IsRunning = true;
        _extApp.RunScript(vm.Script, repoPath);
        vm.NotifyRan();
        SaveProjectsSelf();
        StatusText = "Ran: " + vm.Name;
    }

    public string GetScriptRunnablePath(ScriptItemViewModel vm)
    {
        var script = vm.Script;
        // The display path falls back from the project repo or primary path to the script's own
        // RepoPath, then to the user profile folder. SubPath, when set, is joined under it.
        var repoPath = (vm.IsReadOnly ? null
            : ResolveProjectRepoPath(SelectedProject, script.RepoKey)
              ?? SelectedProject?.PrimaryRepoPath)
          ?? script.RepoPath
          ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var cwd = !string.IsNullOrEmpty(script.SubPath)
            ? Path.Combine(repoPath, script.SubPath)
            : repoPath;

        var cmd = (script.Command ?? "").Trim();
        // An empty command shows only the working directory.
        if (cmd.Length == 0) return cwd;

        int argsStart;
        string exe;
        // A quoted executable is the text between the first two quotes, so "\"my tool.exe\" -v"
        // gives "my tool.exe" with arguments from index 13. An unclosed quote takes the rest as
        // the executable and leaves no arguments.
        if (cmd[0] == '"')
        {
            var close = cmd.IndexOf('"', 1);
            exe = close >= 0 ? cmd.Substring(1, close - 1) : cmd[1..];
            argsStart = close >= 0 ? close + 1 : cmd.Length;
        }
        else
        {
            // An unquoted command is split at its first space; with no space the whole command is
            // the executable.
            var sp = cmd.IndexOf(' ');
            exe = sp < 0 ? cmd : cmd.Substring(0, sp);
            argsStart = sp < 0 ? cmd.Length : sp;
        }

        string resolvedExe;
        if (Path.IsPathRooted(exe))
        {
            resolvedExe = exe;
        }
        else
        {
            // A relative executable is resolved against cwd when it contains a separator, starts
            // with "./" or ".\", or exists there as a file. So "scripts\build.cmd --fast" becomes
            // the full path under the repo. A bare name like npm returns the command unchanged.
            var joined = Path.GetFullPath(Path.Combine(cwd, exe));
            if (exe.StartsWith("./") || exe.StartsWith(".\\") ||
                exe.Contains('/') || exe.Contains('\\') || File.Exists(joined))
                resolvedExe = joined;
            else
                return cmd; // bare command in PATH → no path to print
        }

        // The resolved path is quoted again if it has a space. The argument remainder keeps its
        // own leading space, and Trim removes the trailing space from a quoted command with no
        // arguments.
        var quoted = resolvedExe.Contains(' ') ? $"\"{resolvedExe}\"" : resolvedExe;
        return (quoted + cmd.Substring(argsStart)).Trim();
    }

    public void AddScript(IxronexScript script)
    {
        // For the sentinel the script becomes global. Project and repo links are cleared, and it
        // is stored through _config apart from the projects file.
        if (SelectedProject == AllProjectsSentinel)
        {
            // Global script for "All Projects" view
            script.ProjectName = null;
            script.RepoPath    = null;
            _globalScripts.Add(script);
            _config.SaveGlobalScripts(_globalScripts);
            RefreshScripts();
            StatusText = "Added global script: " + script.Name;
            return;
        }

        // With no selection the first project receives the script. With no projects at all it is
        // dropped without notice.
        var targetProject = SelectedProject ?? _projectsConfig.Projects.FirstOrDefault();
        if (targetProject == null) return;
        script.ProjectName = targetProject.Name;
        targetProject.Scripts.Add(script);
        SaveProjectsSelf();
        RefreshScripts();
        StatusText = "Added script: " + script.Name;
    }

    public void AddRepoScript(string repoPath, IxronexFileScript script)
    {
        var project = SelectedProject;
        if (project == null || project == AllProjectsSentinel) return;
        // A script counts as a duplicate when the project already has the same RepoKey and
        // command, or when the repo's own script file already lists the command. Both checks
        // ignore case.
        var repoKey = GetRepoKey(repoPath);
        if (project.Scripts.Any(s =>
                string.Equals(s.RepoKey, repoKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.Command, script.Cmd, StringComparison.OrdinalIgnoreCase))
            || _ixronexFileSvc.LoadRepoScripts(repoPath).Item1.Any(s =>
                string.Equals(s.Cmd, script.Cmd, StringComparison.OrdinalIgnoreCase)))
        {
            StatusText = "이미 등록된 스크립트입니다: " + script.Name;
            return;
        }
        // File fields are converted: "background" selects Background and anything else Terminal.
        // "keep" and "close" map to their OnExit values, and null or other text gives Auto. A
        // blank or "." Cwd means no SubPath.
        var runnable = new IxronexScript
        {
            Id          = script.Id,
            Name        = script.Name,
            Command     = script.Cmd,
            Description = script.Description,
            Memo        = script.Memo,
            Shell       = ResolveProjectScriptShell(script),
            ExecMode    = string.Equals(script.ExecMode, "background", StringComparison.OrdinalIgnoreCase)
                ? ExecMode.Background : ExecMode.Terminal,
            OnExit      = script.OnExit?.ToLowerInvariant() switch
            {
                "keep"  => OnExit.Keep,
                "close" => OnExit.Close,
                _       => OnExit.Auto,
            },
            RepoKey     = repoKey,
            SubPath     = string.IsNullOrWhiteSpace(script.Cwd) || script.Cwd == "." ? null : script.Cwd,
            ProjectName = project.Name,
        };
        project.Scripts.Add(runnable);
        SaveProjectsSelf();
        RefreshScripts();
        StatusText = "Added project script: " + script.Name;
    }

    private static ShellType ResolveProjectScriptShell(IxronexFileScript script)
    {
        // Known shell names map directly. Otherwise a command mentioning ".ps1" runs in PowerShell
        // and everything else in Bash.
        var shell = script.Shell?.Trim().ToLowerInvariant();
        if (shell is "ps" or "powershell" or "pwsh") return ShellType.PowerShell;
        if (shell == "cmd") return ShellType.Cmd;
        if (shell == "bash") return ShellType.Bash;
        // .ixronex/scripts.json has no Windows dialect, while `.ps1` is Windows-only.
        return script.Cmd.Contains(".ps1", StringComparison.OrdinalIgnoreCase)
            ? ShellType.PowerShell : ShellType.Bash;
    }

    public void DeleteRepoScript(ScriptItemViewModel vm)
    {
        // OrderScope serves as the repo path for the script file; a null or empty scope does
        // nothing. A non-null result from RemoveScript is shown as the status instead of the
        // default text.
        var rp = vm.OrderScope;
        if (rp == null || rp.Length == 0) return;
        var result = _ixronexFileSvc.RemoveScript(rp, vm.Script.Id);
        RefreshScripts();
        StatusText = result ?? "Deleted script: " + vm.Name;
    }
}
