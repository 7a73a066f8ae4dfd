/*
 * Loads this workspace's configuration at startup and reacts when configuration or terminal state
 * changes outside this window. LoadConfig reads settings, projects, paths and global scripts, sets
 * up session refresh, starts the context timers and migrates legacy data. It then fills Projects
 * with the [All] sentinel at index 0 and picks the project to select for the current virtual
 * desktop. Each external-change handler returns early if Application.Current is null, otherwise
 * reloads its slice of config on the UI dispatcher. A projects change first tries an in-place
 * update that keeps unchanged instances, and rebuilds the whole list only when that fails.
 */
using System.Collections.Immutable;
using System.Threading.Channels;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Views;
using Ixronex.Views.Dialogs;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// 시작 시 복원/선택할 데스크탑 Guid 힌트. 값이 있으면 현재(ambient) 데스크탑 대신
    /// 이 값으로 프로젝트를 해석한다.
    /// </summary>
    public Guid? DesktopResolveHint { get; set; }


    /// <summary>
    /// Order matters: settings come first because the arranger and theme read them, and the context
    /// is configured before its snapshot and heartbeat timers start. The server sync is queued
    /// early but applied later on the dispatcher, so it can overwrite the selection made at the end
    /// of this method.
    /// </summary>
    public void LoadConfig()
    {
        _settings = _config.LoadSettings();
        _arranger.OverlapPixels = _settings.OverlapPixels;

        // With a configured account the stored token is used at once. With only a device key, a
        // session is requested in the background and the context is configured only if that
        // succeeds. With neither, the context stays unconfigured.
        if (_gitIxronex.IsConfigured)
            _ctx.Configure(_gitIxronex.ServerUrl, _gitIxronex.ActiveToken);
        else if (_gitIxronex.HasDeviceKey)
        {
            _ = Task.Run(async () =>
            {
                var result = await _gitIxronex.RequestSessionAsync();
                if (result.Success)
                    _ctx.Configure(_gitIxronex.ServerUrl, _gitIxronex.ActiveToken);
            });
        }

        // Up to five refresh attempts, with waits of 5, 10, 20 and 40 seconds between them, so
        // attempts start at about 0, 5, 15, 35 and 75 seconds. Doubling is capped at 120 seconds.
        // On success the topology timer is restarted immediately with a 5-second period.
        _ctx.OnAuthFailed = () =>
        {
            _ = Task.Run(async () =>
            {
                var delay = TimeSpan.FromSeconds(5);
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    if (await _gitIxronex.TryRefreshSessionAsync())
                    {
                        _ctx.Configure(_gitIxronex.ServerUrl, _gitIxronex.ActiveToken);
                        _ctx.TriggerImmediateHeartbeat();
                        _topologyTimer?.Change(TimeSpan.Zero, TimeSpan.FromSeconds(5));
                        return;
                    }
                    // The attempt < 4 check skips the wait after the fifth and final attempt.
                    if (attempt < 4) { await Task.Delay(delay); delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 120)); }
                }
                // Reached only when every attempt failed, so the context can start another refresh
                // cycle later.
                _ctx.ResetAuthRefreshing();
            });
        };

        // This state is reused below as state0 unless the legacy binding migration rewrites it on
        // disk.
        var instanceState = _config.LoadInstanceState();
        _ctx.SetDeviceIdentity(instanceState.DeviceId, instanceState.DeviceName, AppVersion);
        _ctx.SetAllTerminalStore(_allTerminalStore);
        _ctx.StartSnapshotTimer();
        _ctx.StartHeartbeatTimer();
        _extApp.TabService.RecoverAsync();
        InitTerminalMonitor();

        _projectsConfig = _config.LoadProjects();
        _pathsConfig = _config.LoadPaths();
        _globalScripts = _config.LoadGlobalScripts();
        // Rewrapped with a case-insensitive comparer so lookups match paths regardless of letter
        // case.
        _pathsConfig.FavoriteRepoPaths = new HashSet<string>(_pathsConfig.FavoriteRepoPaths, StringComparer.OrdinalIgnoreCase);
        _pathsConfig.FavoriteDocPaths = new HashSet<string>(_pathsConfig.FavoriteDocPaths, StringComparer.OrdinalIgnoreCase);

        NormalizeMachineRepoMappings();
        HydrateProjectPaths(_projectsConfig);

        // Server config sync in background — must not block startup.
        // Apply must run on UI thread, and if the user has changed the project
        // selection meanwhile the in-flight LoadProjects would clobber it, so we
        // preserve the name the user wants and re-pick it on the UI thread.
        _ = Task.Run(async () =>
        {
            // A null result means nothing was pulled, and the current project list is kept.
            var pulled = await _projectSync.StartupSyncAsync();
            if (pulled != null)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var userSelected = SelectedProject;
                    var projectToRestore = userSelected?.Name;
                    // The deferred desktop project only wins while the user is still on nothing or
                    // on Home; a real project they picked is kept.
                    if (_desiredDesktopProject != null &&
                        (userSelected == null || userSelected == AllProjectsSentinel))
                    {
                        projectToRestore = _desiredDesktopProject;
                    }

                    _projectsConfig = pulled;
                    HydrateProjectPaths(_projectsConfig);
                    Projects.Clear();
                    foreach (var p in _projectsConfig.Projects)
                    {
                        ScanProjectIcon(p);
                        p.IsLocallyMissing = ComputeLocallyMissing(p);
                        Projects.Add(p);
                    }
                    Projects.Insert(0, AllProjectsSentinel);
                    NotifyProjectsChanged();
                    StatusText = $"프로젝트 구성 동기화됨";
                    // If the wanted name is not in the pulled list, the selection falls back to
                    // Home.
                    SelectedProject = Projects.FirstOrDefault(p =>
                        string.Equals(p.Name, projectToRestore, StringComparison.OrdinalIgnoreCase))
                        ?? AllProjectsSentinel;
                    LogService.Log("LoadConfig",
                        $"startup sync selection: '{userSelected?.Name ?? "(null)"}' " +
                        $"requested='{projectToRestore ?? "(null)"}' → '{SelectedProject.Name}'");
                    // Deferred desktop project was intentionally restored above
                    // — keeping the field set would cause future Projects
                    // changes to revert the selection.
                    _desiredDesktopProject = null;
                });
            }
        });

        _isDarkTheme = _settings.IsDarkTheme;
        OnPropertyChanged(nameof(IsDarkTheme));
        OnPropertyChanged(nameof(ThemeToggleLabel));
        App.SwitchTheme(_isDarkTheme);

        // Migrate old flat scripts to projects
        if (_pathsConfig.Scripts.Count > 0)
        {
            MigrateScriptsToProjects();
        }

        // Rebuilds the list as [All] followed by the config projects in config order.
        // TryApplyProjectsInPlace depends on exactly this layout.
        Projects.Clear();
        foreach (var p in _projectsConfig.Projects)
        {
            ScanProjectIcon(p);
            p.IsLocallyMissing = ComputeLocallyMissing(p);
            Projects.Add(p);
        }
        Projects.Insert(0, AllProjectsSentinel);
        NotifyProjectsChanged();

        // Migrate legacy desktop bindings into the instance state and
        // clear them from the paths config afterwards.
        var hadLegacyBindings = _pathsConfig.DesktopBindings.Count > 0;
        // Legacy bindings in the paths config are moved into per-desktop entries of the instance
        // state.
        if (hadLegacyBindings)
        {
            var state = _config.LoadInstanceState();
            DesktopProjectTracker.MigrateIfNeeded(state);
            foreach (var b in _pathsConfig.DesktopBindings)
            {
                var idStr = b.DesktopId.ToString();
                var entry = state.DesktopProjects.FirstOrDefault(e => e.DesktopId == idStr);
                // An existing entry takes the legacy bounds only if it has no width yet, so bounds
                // already stored in the instance state are kept.
                if (entry != null)
                {
                    if (entry.IxronexWidth == null)
                    {
                        entry.IxronexLeft = b.IxronexLeft;
                        entry.IxronexTop = b.IxronexTop;
                        entry.IxronexWidth = b.IxronexWidth;
                        entry.IxronexHeight = b.IxronexHeight;
                        entry.IxronexState = b.IxronexState;
                    }
                }
                else
                {
                    state.DesktopProjects.Add(new DesktopProjectEntry
                    {
                        DesktopId = idStr,
                        DesktopName = b.DesktopName,
                        ProjectName = b.ProjectName,
                        LastUsed = DateTime.MinValue,
                        IxronexLeft = b.IxronexLeft,
                        IxronexTop = b.IxronexTop,
                        IxronexWidth = b.IxronexWidth,
                        IxronexHeight = b.IxronexHeight,
                        IxronexState = b.IxronexState,
                    });
                }
            }
            // Saved before clearing the bindings, so they are not removed from the paths config
            // before the instance state holds them.
            _config.SaveInstanceState(state);
            _pathsConfig.DesktopBindings.Clear();
            // Read-modify-write so only the bindings are stripped and other
            // concurrent changes to the paths config are left alone.
            _config.UpdatePaths(latest => latest.DesktopBindings.Clear(), "migrate-desktop-bindings");
        }

        // After migration the saved state on disk differs from instanceState, so it is reloaded;
        // otherwise the copy loaded earlier is reused.
        var state0 = hadLegacyBindings ? _config.LoadInstanceState() : instanceState;

        DesktopProjectTracker.MigrateIfNeeded(state0);

        // Merge legacy per-entry window bounds into DesktopWindowBounds
        if (state0.DesktopWindowBounds.Count == 0)
        {
            var migrated = false;
            foreach (var dp in state0.DesktopProjects)
            {
                if (dp.IxronexWidth.HasValue && !string.IsNullOrEmpty(dp.DesktopId) &&
                    !state0.DesktopWindowBounds.ContainsKey(dp.DesktopId))
                {
                    // Only entries with a width and a non-empty desktop id migrate, and the
                    // ContainsKey check keeps the first entry per desktop. Missing values default
                    // to left 0, top 0, height 600 and Normal state.
                    state0.DesktopWindowBounds[dp.DesktopId] = new DesktopWindowBounds
                    {
                        DesktopName = dp.DesktopName,
                        Left = dp.IxronexLeft ?? 0,
                        Top = dp.IxronexTop ?? 0,
                        Width = dp.IxronexWidth.Value,
                        Height = dp.IxronexHeight ?? 600,
                        State = dp.IxronexState ?? WindowState.Normal
                    };
                    migrated = true;
                }
            }
            if (migrated) _config.SaveInstanceState(state0);
        }

        // Restore last-used project for the current desktop.
        IxronexProject? targetProject = null;
        string? resolveInfo = null;
        // False when Projects holds only the sentinel, for example when no projects have loaded
        // yet.
        var haveRealProjects = Projects.Any(p => p != AllProjectsSentinel);
        try
        {
            // Prefer the startup hint over the ambient desktop.
            var currentDesktop = DesktopResolveHint is { } h && h != Guid.Empty
                ? h
                : _vdService.GetCurrentDesktopId();
            // Guid.Empty means neither a hint nor an ambient desktop is known, which leads to the
            // LastProjectName path below.
            if (currentDesktop != Guid.Empty)
            {
                // Without a readable name, the first 8 characters of the desktop Guid string are
                // used for display.
                var desktopName = _vdService.TryGetDesktopName(currentDesktop)
                                  ?? currentDesktop.ToString()[..8];
                // Only clean up once real projects are loaded; otherwise the
                // entries still needed later would be dropped.
                if (haveRealProjects)
                {
                    // The sentinel's name is passed along with the project names, so Home is
                    // counted among the valid choices.
                    DesktopProjectTracker.Cleanup(
                        state0.DesktopProjects,
                        Projects.Select(p => p.Name).Append(AllProjectsSentinel.Name));
                }
                var lruName = DesktopProjectTracker.Get(state0.DesktopProjects, currentDesktop.ToString());
                // A remembered sentinel name selects Home directly, not through a lookup in
                // Projects.
                if (lruName == AllProjectsSentinel.Name)
                {
                    targetProject = AllProjectsSentinel;
                    resolveInfo = $"[{desktopName}] → Home";
                }
                else if (lruName is not null)
                {
                    // A remembered name missing from Projects leaves targetProject null. It then
                    // falls back to Home below, and the startup sync restores the name once
                    // projects arrive.
                    targetProject = Projects.FirstOrDefault(p => p.Name == lruName);
                    if (targetProject is not null)
                    {
                        resolveInfo = $"[{desktopName}] → {targetProject.Name}";
                    }
                    else
                    {
                        // The remembered project is not in Projects yet —
                        // remember it so it can be restored once projects arrive.
                        _desiredDesktopProject = lruName;
                        resolveInfo = $"[{desktopName}] → {lruName} (대기)";
                        LogService.Log("LoadConfig", $"desktop resolve deferred: lru='{lruName}' not in Projects yet (count={Projects.Count})");
                    }
                }
                else
                {
                    // A desktop with no remembered project opens on Home.
                    targetProject = AllProjectsSentinel;
                    resolveInfo = $"[{desktopName}] 새 데스크탑";
                }
                LogService.Log("LoadConfig",
                    $"desktop resolve desk={currentDesktop.ToString()[..8]}('{desktopName}') " +
                    $"hint={(DesktopResolveHint is { } ? DesktopResolveHint.Value.ToString()[..8] : "none")} " +
                    $"lru='{lruName ?? "(none)"}' → {targetProject?.Name ?? _desiredDesktopProject ?? "(null)"} " +
                    $"haveRealProjects={haveRealProjects}");
            }
            else
            {
                // Fallback chain: LastProjectName, then the config's default project, then the
                // first entry of Projects, which is the sentinel at index 0.
                targetProject = state0.LastProjectName == AllProjectsSentinel.Name
                    ? AllProjectsSentinel : null;
                targetProject ??= Projects.FirstOrDefault(p => p.Name == state0.LastProjectName)
                    ?? Projects.FirstOrDefault(p => p.Name == _projectsConfig.DefaultProjectName)
                    ?? Projects.FirstOrDefault();
                LogService.Log("LoadConfig", $"desktop resolve: no desktop id (ambient+hint empty) → {targetProject?.Name ?? "(null)"}");
            }
        }
        catch (Exception ex)
        {
            // Errors in desktop lookup are logged and never stop startup; targetProject may still
            // be null here.
            LogService.Error("LoadConfig", ex);
        }

        // Always fall back to [All] so the rest of startup proceeds.
        targetProject ??= AllProjectsSentinel;

        SelectedProject = targetProject;

        // Shows the desktop resolve text when one was produced, otherwise the project count, which
        // includes the sentinel.
        StatusText = resolveInfo ?? $"Loaded {Projects.Count} project(s)";
        // The returned task is not awaited, so startup finishes without waiting for the dashboard.
        Dashboard.RefreshAsync();
    }

    /// <summary>
    /// Each flat script goes to the project with the same name (case-insensitive), else the first
    /// project with a repo path that is a prefix of the script's repo path, else the first project.
    /// For example, C:\src\app\tools matches a project with C:\src\app. With no projects at all the
    /// script is not added anywhere but is still cleared.
    /// </summary>
    private void MigrateScriptsToProjects()
    {
        foreach (var script in _pathsConfig.Scripts)
        {
            var project = _projectsConfig.Projects.FirstOrDefault(p =>
                p.Name.Equals(script.ProjectName, StringComparison.OrdinalIgnoreCase));
            if (project == null && script.RepoPath != null)
            {
                project = _projectsConfig.Projects.FirstOrDefault(p =>
                    p.RepoPaths.Any(rp => script.RepoPath.StartsWith(rp, StringComparison.OrdinalIgnoreCase)));
            }
            if (project == null)
                project = _projectsConfig.Projects.FirstOrDefault();

            if (project != null)
            {
                script.ProjectName = project.Name;
                project.Scripts.Add(script);
            }
        }
        _pathsConfig.Scripts.Clear();
        // Projects are saved before scripts are removed from the paths file, so migrated scripts
        // exist in the projects config before the flat list is cleared.
        SaveProjectsSelf();
        _config.UpdatePaths(latest => latest.Scripts.Clear(), "migrate-scripts");
    }

    public void StartRealtimeSync()
    {
        // Registers the paths currently shown under this window's key; StopRealtimeSync clears the
        // registration with an empty list.
        var paths = RepoItems.Select(v => v.Path).ToList();
        _monitor.UpdateVisibleRepos(_windowKey, paths);
    }

    public void StopRealtimeSync()
    {
        _monitor.UpdateVisibleRepos(_windowKey, []);
    }

    /// <summary>
    /// Tells the server that this workspace has gone offline.
    /// </summary>
    public Task SendOfflineSignalAsync() => _ctx.SendOfflineAsync();

    /// <summary>
    /// Refreshes only if the links panel currently shows the repo that was saved, compared
    /// case-insensitively.
    /// </summary>
    private void OnExternalLinksChanged(string savedRepoPath)
    {
        var app = System.Windows.Application.Current;
        if (app == null) return;
        app.Dispatcher.BeginInvoke(() =>
        {
            var current = GetLinksRepoPath();
            if (current == null) return;
            if (!current.Equals(savedRepoPath, StringComparison.OrdinalIgnoreCase)) return;
            RefreshLinks();
        });
    }

    private void OnExternalScriptsChanged(string savedRepoPath)
    {
        var app = System.Windows.Application.Current;
        if (app == null) return;
        app.Dispatcher.BeginInvoke(() =>
        {
            // Home (All-projects) mirrors every project's scripts, so a file
            // saved under any project refreshes Home too; otherwise only the
            // selected project's folders matter.
            var mirrored = SelectedProject != AllProjectsSentinel
                ? SelectedProject?.RepoPaths ?? Enumerable.Empty<string>()
                : Projects.Where(p => p != AllProjectsSentinel).SelectMany(p => p.RepoPaths);
            // On Home, a save under any project's repo refreshes; otherwise only the selected
            // project's repo paths count.
            var affected = mirrored.Any(p => p.Equals(savedRepoPath, StringComparison.OrdinalIgnoreCase));
            if (!affected) return;
            RefreshScripts();
        });
    }

    /// <summary>
    /// The self-save flag is checked on the calling thread before anything is dispatched.
    /// </summary>
    private void OnExternalProjectsChanged()
    {
        // Skip notifications caused by this instance's own save.
        if (_suppressSelfProjectsReload) return;

        var app = System.Windows.Application.Current;
        if (app == null) return;
        app.Dispatcher.BeginInvoke(() =>
        {
            // Reloaded from disk on the UI thread, so it reflects the state at dispatch time, not
            // at notification time.
            var fresh = _config.LoadProjects();
            HydrateProjectPaths(fresh);

            // On success the existing instances and selection are kept, and nothing below runs.
            if (TryApplyProjectsInPlace(fresh))
                return;

            // Fallback: rebuild the Projects collection and reselect by name.
            var prevSelectedName = SelectedProject?.Name;
            // The fallback path sets no IsLocallyMissing values; LoadConfig and the startup sync
            // set them.
            _projectsConfig = fresh;
            Projects.Clear();
            foreach (var p in _projectsConfig.Projects)
            {
                ScanProjectIcon(p);
                Projects.Add(p);
            }
            Projects.Insert(0, AllProjectsSentinel);
            NotifyProjectsChanged();

            // A null previous selection goes to Home, and so does a name that no longer exists.
            var match = prevSelectedName == null
                ? AllProjectsSentinel
                : Projects.FirstOrDefault(p => p.Name == prevSelectedName);
            SelectedProject = match ?? AllProjectsSentinel;
        });
    }

    /// <summary>
    /// 외부 프로젝트 변경을 현재 Projects 컬렉션에 인스턴스 단위로 반영한다.
    /// 바뀌지 않은 슬롯은 기존 인스턴스를 유지하고, 바뀐 슬롯만 새 객체로 교체한다.
    ///
    /// 반환 false(슬롯 매핑 불가)면 호출부가 전체 재빌드로 폴백한다.
    /// </summary>
    private bool TryApplyProjectsInPlace(ProjectsConfig fresh)
    {
        var current = _projectsConfig.Projects;
        // Projects must be [All] followed by the same instances as the config list in the same
        // order; with 3 projects that means Count 4 and reference equality at indexes 1–3.
        if (Projects.Count != current.Count + 1) return false;           // Projects[0] = [All]
        for (var i = 0; i < current.Count; i++)                          // Projects ↔ 배열 대응 확인
            if (!ReferenceEquals(Projects[i + 1], current[i])) return false;

        // A false plan leaves the UI untouched, so the caller rebuilds everything.
        if (!TryPlanInPlaceProjectUpdate(current, fresh.Projects, SelectedProject,
            ReferenceEquals(SelectedProject, AllProjectsSentinel), out var keep, out var replacements))
            return false;

        // 바뀌지 않은 슬롯은 fresh 에 현재 인스턴스를 넣어 참조를 보존한다
        foreach (var i in keep)
            fresh.Projects[i] = current[i];

        // 바뀐 슬롯은 새 객체로 교체한다
        foreach (var i in replacements)
        {
            // Icons are scanned only for replaced slots; kept slots already hold scanned
            // instances.
            ScanProjectIcon(fresh.Projects[i]);
            Projects[i + 1] = fresh.Projects[i];
        }

        // Also counts default-project or group changes as a change, since those can matter even
        // when no slot is replaced.
        var metaChanged = !string.Equals(fresh.DefaultProjectName, _projectsConfig.DefaultProjectName, StringComparison.Ordinal)
            || !fresh.ProjectGroups.SequenceEqual(_projectsConfig.ProjectGroups, StringComparer.Ordinal);

        // fresh now holds the kept instances, so it stays in step with Projects by reference for
        // the next in-place check.
        _projectsConfig = fresh;

        // A reload with no replaced slot and no metadata change raises no notification.
        if (replacements.Count > 0 | metaChanged)
        {
            NotifyProjectsChanged();
        }
        // Logged once per change, keyed by this window.
        LogService.LogOnChange("Projects", "inplace:" + _windowKey,
            $"외부 projects.json 변경을 in-place 반영 (전체 재빌드 생략) replaced={replacements.Count} meta={metaChanged}");

        return true;
    }

    /// <summary>
    /// in-place 갱신 계획. 슬롯 수와 이름이 같을 때만 슬롯 단위로 유지/교체를 나눈다.
    /// 이름이 다르거나, 선택된 프로젝트가 바뀌었거나, Home 선택 중 repo 배치가 바뀌면
    /// 전체 재빌드(false)로 폴백한다.
    /// </summary>
    internal static bool TryPlanInPlaceProjectUpdate(
        IReadOnlyList<IxronexProject> current,
        IReadOnlyList<IxronexProject> fresh,
        IxronexProject? selected,
        bool selectedIsHome,
        out List<int> keep,
        out List<int> replacements)
    {
        // Example: current [A,B,C], fresh [A,B',C]. With A selected, keep is [0,2] and
        // replacements is [1]. With B selected, the result is false. With Home selected it is
        // false only if B' changed its repo layout. Every false return leaves both lists empty.
        keep = [];
        replacements = [];
        if (fresh.Count != current.Count) return false;                  // 슬롯 수 불일치 → 재빌드
        for (var i = 0; i < current.Count; i++)
        {
            var cur = current[i];
            var neu = fresh[i];
            // A different name in any slot, such as a rename or reordering, cannot be mapped slot
            // by slot.
            if (!string.Equals(neu.Name, cur.Name, StringComparison.Ordinal))
            {
                keep = []; replacements = [];
                return false;
            }
            if (ProjectContentEquals(cur, neu))   // JSON 동등 → 변경 없음
            {
                keep.Add(i);
            }
            else
            {
                // The selected project is never swapped in place, because its views hold the old
                // instance.
                if (ReferenceEquals(cur, selected))
                {
                    keep = []; replacements = [];
                    return false;
                }
                // Home 은 모든 프로젝트의 repo 를 보여주므로 repo 배치가 바뀌면 전체 재빌드한다.
                if (selectedIsHome && !RepoLayoutEquals(cur, neu))
                {
                    keep = []; replacements = [];
                    return false;
                }
                replacements.Add(i);
            }
        }
        return true;
    }

    /// <summary>모델 프로퍼티 전체 기준 직렬화 비교 — 하나라도 다르면 실제 변경</summary>
    internal static bool ProjectContentEquals(IxronexProject a, IxronexProject b)
    {
        // Both projects are serialized with the same options and compared ordinally, so any
        // differing serialized property counts as a change.
        try
        {
            // 직렬화 실패는 변경으로 간주 (보수적)
            return string.Equals(
                JsonSerializer.Serialize(a, s_projectCompareJson),
                JsonSerializer.Serialize(b, s_projectCompareJson),
                StringComparison.Ordinal);
        }
        catch
        {
            // A serialization error makes the slot count as changed, which leads to a replacement
            // or a rebuild.
            return false;
        }
    }

    /// <summary>repo 매핑(주 경로 + RepoPaths 순서) 동등 비교</summary>
    internal static bool RepoLayoutEquals(IxronexProject a, IxronexProject b)
    {
        // Path case is ignored, but RepoPaths order matters: [X,Y] versus [Y,X] is a layout
        // change.
        return string.Equals(a.PrimaryRepoPath, b.PrimaryRepoPath, StringComparison.OrdinalIgnoreCase)
            && a.RepoPaths.SequenceEqual(b.RepoPaths, StringComparer.OrdinalIgnoreCase);
    }

    private void OnExternalPathsChanged()
    {
        var app = System.Windows.Application.Current;
        if (app == null) return;
        app.Dispatcher.BeginInvoke(() =>
        {
            // Keep this window's panel height overrides across the reload.
            var saved = _pathsConfig.UiState;
            _pathsConfig = _config.LoadPaths();
            if (saved != null && _pathsConfig.UiState != null)
            {
                _pathsConfig.UiState.RepoHeightOverride = saved.RepoHeightOverride;
                _pathsConfig.UiState.ScriptsHeightOverride = saved.ScriptsHeightOverride;
                _pathsConfig.UiState.DocsHeightOverride = saved.DocsHeightOverride;
                _pathsConfig.UiState.LinksHeightOverride = saved.LinksHeightOverride;
                _pathsConfig.UiState.ExplorerHeightOverride = saved.ExplorerHeightOverride;
            }
            // Rewrapped again because the freshly loaded sets do not use the case-insensitive
            // comparer applied here.
            _pathsConfig.FavoriteRepoPaths = new HashSet<string>(_pathsConfig.FavoriteRepoPaths, StringComparer.OrdinalIgnoreCase);
            _pathsConfig.FavoriteDocPaths = new HashSet<string>(_pathsConfig.FavoriteDocPaths, StringComparer.OrdinalIgnoreCase);

            // Favorite flags on visible repo items are updated in place, without rebuilding
            // RepoItems.
            foreach (var item in RepoItems)
                item.IsFavorite = _pathsConfig.FavoriteRepoPaths.Contains(item.Path);

            OnPropertyChanged(nameof(UiState));
        });
    }

    private void OnExternalGlobalScriptsChanged()
    {
        var app = System.Windows.Application.Current;
        if (app == null) return;
        app.Dispatcher.BeginInvoke(() =>
        {
            _globalScripts = _config.LoadGlobalScripts();
            // Global scripts are always reloaded, but the scripts view is refreshed only when Home
            // is selected.
            if (SelectedProject == AllProjectsSentinel)
                RefreshScripts();
        });
    }

    private void OnExternalSettingsChanged()
    {
        var app = System.Windows.Application.Current;
        if (app == null) return;
        app.Dispatcher.BeginInvoke(() =>
        {
            var old = _settings;
            _settings = _config.LoadSettings();
            // The theme is switched only when the dark setting actually changed, which avoids a
            // needless switch on other settings edits.
            if (_settings.IsDarkTheme != old.IsDarkTheme)
            {
                _isDarkTheme = _settings.IsDarkTheme;
                OnPropertyChanged(nameof(IsDarkTheme));
                OnPropertyChanged(nameof(ThemeToggleLabel));
                App.SwitchTheme(_isDarkTheme);
            }
            // Overlap is reapplied on every settings change, changed or not.
            _arranger.OverlapPixels = _settings.OverlapPixels;
            NotifyLastRepoAgentChanged();
        });
    }

    /// <summary>Single entry point for CLI-side script mutations over the instance pipe.</summary>
    private void OnPipeRepoScriptsChanged(string repoPath)
    {
        // Invoke blocks the pipe thread until the refresh finishes; with no application it does
        // nothing.
        System.Windows.Application.Current?.Dispatcher.Invoke(RefreshScripts);
    }

    // ---- Handlers (called on background threads, marshal to UI) ----

    private void OnTabsHandler(IReadOnlyList<TerminalTab> tabs)
    {
        // The window may have moved to another virtual desktop — re-resolve here.
        MaybeMigrateOwnDesktop();
        // Update tray status
        var workingCount = tabs.Count(t => t.IsWorking);
        var doneCount = tabs.Count(t => t.IsDone);
        // With no working or done tabs the previous status text stays as it is.
        if (workingCount > 0 || doneCount > 0)
            BackgroundStatus = $"Claude: 작업중 {workingCount} / 완료 {doneCount}";

        _ctx.SendTerminalStatus(tabs);
        Dashboard.OnTerminalTabsChanged(tabs);
        StatsPanel.OnTabsChanged(tabs);
        // The last tab list is stored before the cloak check, so a later refresh can use it while
        // this window is hidden.
        _lastRepoTabs = tabs;

        // 클루킹 중: UI 작업 보류, dirty 표시만.
        if (Dashboard.IsOwnDesktopCloaked())
        {
            // While the desktop is cloaked only the stale flag is set; the next uncloaked call
            // consumes it before updating items.
            _repoTerminalsStale = true;
            return;
        }
        // Synchronous, so the background caller waits until the repo items reflect these tabs.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            RefreshRepoTerminalsIfStale();   // stale 깃발이 남아 있으면 먼저 소비
            RefreshDocsIfStale();            // stale 깃발이 남아 있으면 소비
            foreach (var item in RepoItems)
                item.UpdateTerminalStatesFromTabs(tabs);
        });
    }

    private void OnDesktopScanned(IReadOnlyList<DesktopTerminalInfo> desktops)
    {
        // Feed live session data into the history tracker, even for zero desktops
        if (Interlocked.Exchange(ref s_lastHistoryScan, desktops) != desktops)
        {
            _sessionHistory.UpdateFromDesktopTerminals(desktops);
        }

        Dashboard.OnDesktopTerminalsChanged(desktops);
        UpdateRepoTerminals(desktops);
    }

    private void OnTerminalSessionsChanged(ImmutableArray<TerminalSession> sessions)
    {
        // Only running sessions owned by Ixronex and bound to a tab are counted as terminals.
        StatsPanel.TerminalCount = sessions.Count(s => s.IsRunning && s.IxronexOwned && !string.IsNullOrEmpty(s.TabId));
        StatsPanel.ActiveCount = sessions.Count(s => s.IsActive);
        PushStatsToContext();
        // The coordinator is created on first use through the lazy property below.
        CompletionCoordinator.Observe(sessions);
    }

    private TerminalCompletionAlertCoordinator CompletionCoordinator =>
        _completionCoordinator ??= CreateCompletionCoordinator();
}
