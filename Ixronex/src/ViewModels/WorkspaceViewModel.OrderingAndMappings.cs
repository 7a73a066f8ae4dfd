/*
 * Keeps the workspace's scripts and repo lists in order and saves them to the right store. Script
 * edits, deletes and drag-reorders go to the global script file, a repo's definition file, or the
 * shared projects file, chosen by where the script lives. Repo locations are split in two: the
 * shared projects file keeps only repo keys, and per-machine mappings turn those keys back into
 * local folders. HydrateProjectPaths applies that mapping after load, and SaveProjectsSelf
 * reverses it before writing. The file also bulk-pulls repos that are behind and runs one full
 * sync before leaving.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// The save target depends on where the script object lives. If it is in _globalScripts, the
    /// global list is saved; otherwise the whole projects file is rewritten. RefreshScripts then
    /// rebuilds the visible lists from the edited object.
    /// </summary>
    public void CommitScriptEdit(IxronexScript script, string name, string command,
        ShellType shell, ExecMode execMode, OnExit onExit, string description = "", string? memo = null, string? repoKey = null)
    {
        // 등록 레포는 빈 문자열을 null 로 정규화한다 (전체 공용).
        script.RepoKey = string.IsNullOrWhiteSpace(repoKey) ? null : repoKey;
        script.Name = name;
        script.Command = command;
        script.Shell = shell;
        script.ExecMode = execMode;
        script.OnExit = onExit;
        script.Description = description;
        script.Memo = memo;
        // 전역/프로젝트 구분: 글로벌 리스트에 있으면 global 저장, 아니면 project 저장
        if (_globalScripts.Contains(script))
        {
            _config.SaveGlobalScripts(_globalScripts);
        }
        else
        {
            SaveProjectsSelf();
        }
        RefreshScripts();
        StatusText = $"Updated script: {name}";
    }

    /// <summary>
    /// 스크립트를 드래그 & 드롭으로 재정렬한다.
    /// 원본과 대상이 <b>같은 ScriptGroupViewModel(같은 OrderScope)</b>에 속해 있을 때만 허용한다.
    /// RepoPath가 다른 스크립트로 이동하는 것은 <b>금지</b> — RepoPath 변경은
    /// 편집 창(코드/프로젝트 탭 → 등록 레포)에서만 가능하다.
    /// 레포 스크립트의 순서는 레포별 정의 파일에 저장한다.
    /// </summary>
    public void MoveScript(ScriptItemViewModel source, ScriptItemViewModel target)
    {
        // The group is found from the source only. A target in another group fails the IndexOf
        // check below and is ignored.
        var group = ScriptGroups.FirstOrDefault(g => g.Scripts.Contains(source));
        if (group is null) return;

        // 다른 레포(OrderScope) 그룹으로는 이동할 수 없다.
        // RepoPath 변경은 편집 창(코드/프로젝트 탭 → 등록 레포)에서만 가능.
        if (!string.Equals(source.OrderScope, target.OrderScope, StringComparison.OrdinalIgnoreCase))
            return;

        var oldIndex = group.Scripts.IndexOf(source);
        var newIndex = group.Scripts.IndexOf(target);
        if (oldIndex < 0 || newIndex < 0 || oldIndex == newIndex) return;

        // Example: with group [A,B,C], dropping A on C calls Move(0,2) and gives [B,C,A].
        group.Scripts.Move(oldIndex, newIndex);

        // 레포별 정의 파일에 순서 저장
        var repoPath = source.OrderScope;   // 레포 연결된 스크립트만
        // A non-empty OrderScope marks a repo-bound script. Only the ids sharing that scope are
        // saved, in their new on-screen order, and the global and project lists are left
        // untouched.
        if (!string.IsNullOrEmpty(repoPath))
        {
            var projectScripts = group.Scripts
                .Where(s => string.Equals(s.OrderScope, repoPath, StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Script.Id)
                .ToList();
            var orderError = _ixronexFileSvc.SaveScriptOrder(repoPath, projectScripts);
            if (orderError is not null) StatusText = orderError;  // 저장 실패를 상태바에 노출
            return;
        }

        // 전체(글로벌) 스크립트 재정렬
        var movedScript = source.Script;
        // Scripts with no scope are reordered in whichever backing list holds them. That list is
        // searched separately because its indices need not match the group's.
        if (_globalScripts.Contains(movedScript))
        {
            var gOldIdx = _globalScripts.IndexOf(movedScript);
            var gNewIdx = _globalScripts.IndexOf(target.Script);
            if (gOldIdx >= 0 && gNewIdx >= 0 && gOldIdx != gNewIdx)
            {
                _globalScripts.RemoveAt(gOldIdx);
                // Inserting at the target's old index puts the script where the list's Move put it:
                // after the target when moving forward, before it when moving back.
                _globalScripts.Insert(gNewIdx, movedScript);
                _config.SaveGlobalScripts(_globalScripts);
            }
            return;
        }

        // 프로젝트 스크립트 재정렬 (RepoPath 없는 글로벌 섹션 그룹)
        var project = _projectsConfig.Projects
            .FirstOrDefault(p => p.Scripts.Contains(movedScript));
        // A script found in neither list still moves on screen, but nothing is saved.
        if (project is not null)
        {
            var pOldIdx = project.Scripts.IndexOf(movedScript);
            var pNewIdx = project.Scripts.IndexOf(target.Script);
            if (pOldIdx >= 0 && pNewIdx >= 0 && pOldIdx != pNewIdx)
            {
                project.Scripts.RemoveAt(pOldIdx);
                // Same landing place as the global list.
                project.Scripts.Insert(pNewIdx, movedScript);
                SaveProjectsSelf();
            }
        }
    }

    /// <summary>
    /// 레포 카드 순서를 드래그 & 드롭으로 재정렬한다.
    /// <see cref="IxronexProject.RepoPaths"/>를 UI 리스트 순서대로 재저장한다.
    /// </summary>
    public void MoveRepo(RepoItemViewModel source, RepoItemViewModel target)
    {
        // The all-projects entry has no RepoPaths of its own, so there is nothing to reorder.
        if (SelectedProject is null || SelectedProject == AllProjectsSentinel) return;

        var oldIndex = RepoItems.IndexOf(source);
        var newIndex = RepoItems.IndexOf(target);
        if (oldIndex < 0 || newIndex < 0 || oldIndex == newIndex) return;

        RepoItems.Move(oldIndex, newIndex);

        // ObservableCollection 순서 → SelectedProject.RepoPaths에 반영 후 저장
        SelectedProject.RepoPaths.Clear();
        // RepoPaths becomes exactly the RepoItems sequence, so the saved order is the order on
        // screen.
        foreach (var item in RepoItems)
            SelectedProject.RepoPaths.Add(item.Path);

        SaveProjectsSelf();
    }

    /// <summary>
    /// Returns false and changes nothing unless orderedPaths is a case-insensitive permutation of
    /// the current RepoPaths. That means the same count, no duplicates and the same set.
    /// </summary>
    public bool ApplyRepoOrder(IReadOnlyList<string> orderedPaths)
    {
        if (SelectedProject is null || SelectedProject == AllProjectsSentinel)
            return false;

        var current = SelectedProject.RepoPaths;
        // All three checks are needed. The count check plus the set check alone would accept
        // [a,a,b] against [a,b,B].
        if (orderedPaths.Count != current.Count ||
            orderedPaths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != orderedPaths.Count ||
            !new HashSet<string>(orderedPaths, StringComparer.OrdinalIgnoreCase).SetEquals(current))
        {
            Services.LogService.Log("RepoOrder", "순서 적용 거부: 현재 프로젝트와 레포 집합이 다름");
            return false;
        }

        // The saved order is exactly the requested order. Only the display below lifts favorites
        // to the front.
        current.Clear();
        foreach (var path in orderedPaths)
            current.Add(path);

        // 화면 표시 순서에서는 즐겨찾기 레포를 앞에 두고, 나머지는 전달된 순서를 유지한다.
        var displayOrder = orderedPaths
            .Select((path, index) => (path, index))
            .OrderByDescending(x => _pathsConfig.FavoriteRepoPaths.Contains(x.path))
            .ThenBy(x => x.index)
            .Select(x => x.path)
            .ToList();

        // Example: with orderedPaths [a,b,c] and c a favorite, displayOrder is [c,a,b]. Each pass
        // moves the item for slot i into slot i, so earlier slots are already settled. Paths with
        // no RepoItem are skipped.
        for (var targetIndex = 0; targetIndex < displayOrder.Count; targetIndex++)
        {
            var currentIndex = RepoItems.ToList().FindIndex(repo =>
                string.Equals(repo.Path, displayOrder[targetIndex], StringComparison.OrdinalIgnoreCase));
            if (currentIndex >= 0 && currentIndex != targetIndex)
                RepoItems.Move(currentIndex, targetIndex);
        }

        SaveProjectsSelf();
        StatusText = "레포 순서를 저장했습니다";
        return true;
    }

    private void NormalizeMachineRepoMappings()
    {
        // Rebuilds the outer and every inner dictionary with a case-insensitive comparer, so later
        // lookups by project name or repo key ignore case. A null map becomes empty.
        _pathsConfig.ProjectRepoPaths = new Dictionary<string, Dictionary<string, string>>(
            _pathsConfig.ProjectRepoPaths ?? new(), StringComparer.OrdinalIgnoreCase);
        foreach (var projectName in _pathsConfig.ProjectRepoPaths.Keys.ToList())
        {
            _pathsConfig.ProjectRepoPaths[projectName] = new Dictionary<string, string>(
                _pathsConfig.ProjectRepoPaths[projectName], StringComparer.OrdinalIgnoreCase);
        }

        if (string.IsNullOrWhiteSpace(_pathsConfig.RepoRoot))
        {
            // The root is inferred in order of preference. It is taken from mapped folders that
            // exist, then from rooted project paths whether or not they exist, and last falls back
            // to the user profile folder.
            var candidates = _pathsConfig.ProjectRepoPaths.Values
                .SelectMany(m => m.Values)
                .Where(Path.IsPathRooted)
                .Where(Directory.Exists);
            _pathsConfig.RepoRoot = InferRootFromCandidates(candidates)
                ?? InferRootFromCandidates(
                    _projectsConfig.Projects.SelectMany(p => p.RepoPaths).Where(Path.IsPathRooted))
                ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
    }

    /// <summary>레포 루트가 없을 때 기존 매핑 경로에서 대표 루트를 추론한다.
    /// 가장 많은 레포가 공유하는 상위 폴더를 고른다.</summary>
    private static string? InferRootFromCandidates(IEnumerable<string> rootedRepoPaths)
        => rootedRepoPaths
            .Select(p => Path.GetDirectoryName(p.TrimEnd('\\', '/')))
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .GroupBy(p => p, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Key)
            .FirstOrDefault();

    /// <summary>
    /// Turns the stored repo entries of each project into local absolute folders, recording them in
    /// the per-machine mappings.
    /// </summary>
    private void HydrateProjectPaths(ProjectsConfig config)
    {
        // Normalizing first guarantees a non-empty RepoRoot and case-insensitive maps before paths
        // are combined with root.
        NormalizeMachineRepoMappings();
        var root = _pathsConfig.RepoRoot;
        var candidateParents = _pathsConfig.ProjectRepoPaths.Values
            .SelectMany(m => m.Values)
            .Where(Path.IsPathRooted)
            .Where(Directory.Exists)
            .ToList();

        foreach (var project in config.Projects)
        {
            if (!_pathsConfig.ProjectRepoPaths.TryGetValue(project.Name, out var mappings))
            {
                mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _pathsConfig.ProjectRepoPaths[project.Name] = mappings;
            }

            var primaryKey = string.IsNullOrWhiteSpace(project.PrimaryRepoPath)
                ? null : GetRepoKey(project.PrimaryRepoPath);
            // Relative mapping values are resolved against root. Only folders that exist are kept
            // as search hints for this project.
            var parentsForProject = mappings.Values
                .Select(v => Path.IsPathRooted(v) ? v : Path.GetFullPath(Path.Combine(root, v)))
                .Where(Directory.Exists)
                .ToList();
            var resolved = new List<string>();
            foreach (var storedPath in project.RepoPaths)
            {
                var key = GetRepoKey(storedPath);
                // An absolute stored path is recorded in the mapping first. It is kept relative
                // when it lies under root, so the machine map learns paths brought in from older
                // data.
                if (Path.IsPathRooted(storedPath))
                    mappings[key] = ToMachineStoredPath(storedPath, root);

                // If no mapping exists, the key itself is treated as a path relative to root.
                var storedMachinePath = mappings.TryGetValue(key, out var localized) ? localized : key;
                var path = Path.IsPathRooted(storedMachinePath)
                    ? storedMachinePath
                    : Path.GetFullPath(Path.Combine(root, storedMachinePath));

                if (!Directory.Exists(path))
                {
                    // A missing folder triggers a search for a clone matching the key. The new
                    // mapping is kept only when one is found.
                    var candidates = RepoPathRecoveryService.BuildCandidateParents(
                        parentsForProject, root, candidateParents);
                    var recovered = RepoPathRecoveryService.FindClone(key, candidates, null, null);
                    if (recovered is not null)
                    {
                        mappings[key] = ToMachineStoredPath(recovered, root);
                        Services.LogService.Log("RepoPathRecovery",
                            $"recovered project='{project.Name}' repo='{key}' missing='{path}' found='{recovered}'");
                        path = recovered;
                        // A recovered folder is added to this project's hints, so it is passed to
                        // the searches for its remaining repos.
                        parentsForProject.Add(recovered);
                    }
                    else
                    {
                        Services.LogService.Log("RepoPathRecovery",
                            $"unresolved project='{project.Name}' repo='{key}' path='{path}' " +
                            $"candidates={candidates.Count}");
                    }
                }
                // Unresolved paths are still added, so the repo count and order match the stored
                // list.
                resolved.Add(path);
            }
            project.RepoPaths = resolved;
            // The primary repo is matched again by key against the resolved paths. It becomes null
            // if no resolved path has that key.
            project.PrimaryRepoPath = primaryKey is null
                ? null
                : resolved.FirstOrDefault(p => string.Equals(GetRepoKey(p), primaryKey, StringComparison.OrdinalIgnoreCase));
        }

        // 복구/정규화 결과는 PC별 경로 설정에 저장한다.
        PersistMachineRepoMappings("hydrate-project-paths");
    }

    /// <summary>
    /// Copies each project's absolute repo paths into the machine mappings. This must run before
    /// BuildPortableProjectsConfig reduces them to keys.
    /// </summary>
    private void CaptureMachineRepoMappings()
    {
        NormalizeMachineRepoMappings();
        var root = _pathsConfig.RepoRoot;
        foreach (var project in _projectsConfig.Projects)
        {
            if (!_pathsConfig.ProjectRepoPaths.TryGetValue(project.Name, out var mappings))
                _pathsConfig.ProjectRepoPaths[project.Name] = mappings = new(StringComparer.OrdinalIgnoreCase);
            foreach (var path in project.RepoPaths.Where(Path.IsPathRooted))
                mappings[GetRepoKey(path)] = ToMachineStoredPath(path, root);
        }
    }

    private void PersistMachineRepoMappings(string reason)
    {
        NormalizeMachineRepoMappings();
        var repoRoot = _pathsConfig.RepoRoot;
        // A deep snapshot is taken before UpdatePaths, so the callback writes copies and not the
        // live dictionaries.
        var mappings = _pathsConfig.ProjectRepoPaths.ToDictionary(
            pair => pair.Key,
            pair => new Dictionary<string, string>(pair.Value, StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);

        // The changes are applied on top of the latest stored paths config, and the result
        // replaces _pathsConfig. Projects absent from the local map keep their stored mappings,
        // and a blank root never overwrites a stored one.
        _pathsConfig = _config.UpdatePaths(latest =>
        {
            if (!string.IsNullOrWhiteSpace(repoRoot))
                latest.RepoRoot = repoRoot;
            foreach (var (projectName, projectMappings) in mappings)
                latest.ProjectRepoPaths[projectName] = new Dictionary<string, string>(
                    projectMappings, StringComparer.OrdinalIgnoreCase);
        }, reason);
    }

    /// <summary>
    /// Example: with root C:\repos, C:\repos\app is stored as "app". C:\work\app gives
    /// "..\work\app", so the absolute path is kept.
    /// </summary>
    private static string ToMachineStoredPath(string path, string root)
    {
        var relative = Path.GetRelativePath(root, path);
        return relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            ? path
            : relative;
    }

    /// <summary>공유용 프로젝트 원장.
    /// 레포는 절대 경로 대신 안정 키만 남기고,
    /// 스크립트의 레포 경로는 제거한다.</summary>
    private ProjectsConfig BuildPortableProjectsConfig()
    {
        // The JSON round trip makes a separate copy, so stripping paths below leaves
        // _projectsConfig and its absolute paths untouched.
        var portable = JsonConvert.DeserializeObject<ProjectsConfig>(
            JsonConvert.SerializeObject(_projectsConfig)) ?? new ProjectsConfig();
        foreach (var project in portable.Projects)
        {
            // Entries whose key comes out blank are dropped from the shared file.
            project.RepoPaths = project.RepoPaths.Select(GetRepoKey).Where(k => !string.IsNullOrWhiteSpace(k)).ToList();
            project.PrimaryRepoPath = string.IsNullOrWhiteSpace(project.PrimaryRepoPath) ? null : GetRepoKey(project.PrimaryRepoPath);
            foreach (var script in project.Scripts)
                script.RepoPath = null;
        }
        return portable;
    }

    /// <summary>
    /// Order matters here. Mappings are captured before the portable copy strips paths, the
    /// projects file is written, and then the mappings are persisted and observers notified.
    /// </summary>
    private void SaveProjectsSelf()
    {
        CaptureMachineRepoMappings();
        var portable = BuildPortableProjectsConfig();
        // The flag is true only during SaveProjects. The finally resets it even if the save
        // throws.
        _suppressSelfProjectsReload = true;
        try { _config.SaveProjects(portable); }
        finally { _suppressSelfProjectsReload = false; }
        PersistMachineRepoMappings("save-projects");

        // 프로젝트 동기화 서비스에 변경을 알린다.
        _projectSync?.NotifyProjectsChanged(portable, DateTime.UtcNow);
        // 프로젝트 목록 변경도 gitOky에 즉시 반영 (fire-and-forget)
        if (_gitIxronex.IsConfigured)
            _ = SyncProjectsToGitIxronexAsync();
    }

    /// <summary>
    /// A global script is removed from the global list and the views are rebuilt. Otherwise it is
    /// removed from the first project holding it, and the view models are dropped directly.
    /// </summary>
    public void DeleteScript(ScriptItemViewModel vm)
    {
        if (_globalScripts.Remove(vm.Script))
        {
            _config.SaveGlobalScripts(_globalScripts);
            RefreshScripts();
            StatusText = $"Deleted global script: {vm.Name}";
            return;
        }

        foreach (var p in _projectsConfig.Projects.Where(p => p.Scripts.Contains(vm.Script)))
        {
            p.Scripts.Remove(vm.Script);
            break;
        }
        // The projects file is saved even when no project held the script.
        SaveProjectsSelf();
        Scripts.Remove(vm);
        foreach (var group in ScriptGroups) group.Scripts.Remove(vm);
        StatusText = $"Deleted script: {vm.Name}";
    }

    /// <summary>
    /// Asks for confirmation, then pulls every repo flagged as behind on a background thread.
    /// </summary>
    private void PullAll()
    {
        // 뒤처진(Behind) 레포만 대상으로 한다.
        var behind = RepoItems
            .Where(vm => vm.Status.HasBehind)
            .ToList();

        if (behind.Count == 0)
        {
            StatusText = "모든 레포가 최신 상태입니다.";
            return;
        }

        var names = string.Join(", ", behind.Select(v => v.Name));
        var confirm = MessageBox.Show(
            $"다음 {behind.Count}개 레포를 Pull 하시겠습니까?\n\n{names}",
            "Pull All",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        StatusText = $"Pulling {behind.Count}개 레포…";

        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // Pulls run one after another in the order of the list. Each result keeps its view
                // model, success flag and message.
                var results = behind
                    .Select(vm =>
                    {
                        var (ok, message) = _git.PullRepo(vm.Path);
                        return (vm, ok, message);
                    })
                    .ToList();

                // The status text and refresh must run on the UI thread, so the summary goes
                // through the dispatcher.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    var errors = results.Count(r => !r.ok);
                    StatusText = errors > 0
                        ? $"Pull 완료: {results.Count - errors}개 성공, {errors}개 실패"
                        : $"Pull 완료: {results.Count}개 성공";
                    // 각 레포 카드의 로컬 상태를 새로고침한다.
                    RefreshLocalStatus();
                });
            }
            catch (Exception)
            {
                // UI가 종료되었거나 Dispatcher가 무효화된 경우 등 — 조용히 무시.
            }
        });
    }

    private static string ToGitIxronexSlug(string name)
    {
        // Example: "My Repo_2!" becomes "my repo_2!", then "my-repo-2-", then "my-repo-2".
        return System.Text.RegularExpressions.Regex.Replace(name.ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
    }

    /// <summary>
    /// The service is created on first access and reused afterwards. The delegate reads
    /// _allTerminalStore.Current each time it is called.
    /// </summary>
    private AutoCommitService AutoCommit =>
        _autoCommit ??= new AutoCommitService(_gitIxronex, () => _allTerminalStore.Current);

    /// <summary>종료 직전 전체 레포 동기화를 한 번 실행하고 (레포 수, 실패 수)를 돌려준다.
    /// 이미 실행 중이거나 다른 동기화가 진행 중이면 (0, 0)을 돌려준다.</summary>
    public async System.Threading.Tasks.Task<(int repos, int failed)> RunLeaveSafeSyncAsync()
    {
        // Returns (0, 0) without syncing when this or any other sync is already running.
        if (_leaveSyncRunning || IsSyncRunning || IsRepoSyncRunning)
            return (0, 0);

        _leaveSyncRunning = true;
        // The counters are zeroed first, so the result reflects only what this SyncAllRepos run
        // leaves in them.
        _lastSyncRepoCount = 0;
        _lastSyncFailedCount = 0;
        try
        {
            await SyncAllRepos();
            return (_lastSyncRepoCount, _lastSyncFailedCount);
        }
        finally
        {
            _leaveSyncRunning = false;
        }
    }
}
