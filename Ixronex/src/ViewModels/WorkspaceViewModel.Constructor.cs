/*
 * Builds the workspace view model in one pass. It resolves each service from the app's provider or
 * a local fallback, and attaches handlers to static and instance service events. Each detach
 * action goes into _subscriptions so all the handlers can be removed together. It then creates the
 * dashboard, stats and memo child view models and defines the RelayCommands that the view binds
 * to. Last, it hooks collection changes to the derived empty-state and header properties and
 * marshals background-script completion onto the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using HandyControl.Controls;
using HandyControl.Data;
using MessageBox = HandyControl.Controls.MessageBox;
using MessageBoxButton = HandyControl.Data.MessageBoxButton;
using MessageBoxResult = HandyControl.Data.MessageBoxResult;
using MouseButton = System.Windows.Input.MouseButton;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonState = System.Windows.Input.MouseButtonState;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Services.DragSnap;
using Ixronex.Services.Layout;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// A fresh GUID in "N" format (32 hex digits, no hyphens) is generated per instance, so two
    /// workspace view models never share this key.
    /// </summary>
    private readonly string _windowKey = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Resolves each service from the application's service provider when one exists and otherwise
    /// builds a local instance. Outside a running Ixronex.App, for example in the designer, every
    /// dependency is still non-null.
    /// </summary>
    public WorkspaceViewModel()
    {
        // sp is null when the current Application is not an Ixronex.App, for example in the
        // designer. Every following ?. lookup then yields null and the ?? fallback constructs the
        // service locally.
        var sp = (System.Windows.Application.Current as Ixronex.App)?.ServiceProvider;
        _config = sp?.GetService(typeof(ConfigService)) as ConfigService ?? new ConfigService();
        _arranger = sp?.GetService(typeof(WindowArrangerService)) as WindowArrangerService ?? new WindowArrangerService();
        _ixronexFileSvc = sp?.GetService(typeof(IxronexFileService)) as IxronexFileService ?? new IxronexFileService();
        _vdService = sp?.GetService(typeof(VirtualDesktopService)) as VirtualDesktopService ?? new VirtualDesktopService();
        _layoutState = sp?.GetService(typeof(LayoutStateService)) as LayoutStateService ?? new LayoutStateService();
        // The fallback DragSnapCoordinator is built from _arranger and _vdService, so those two
        // must be assigned above this line.
        _dragSnapCoordinator = sp?.GetService(typeof(DragSnapCoordinator)) as DragSnapCoordinator
            ?? new DragSnapCoordinator(_arranger, _vdService);
        _extApp = sp?.GetService(typeof(ExternalAppService)) as ExternalAppService ?? new ExternalAppService();
        _git = sp?.GetService(typeof(GitService)) as GitService ?? new GitService();
        // The fallback GitCoordinator wraps _git, which is why _git is resolved first.
        _coordinator = sp?.GetService(typeof(GitCoordinator)) as GitCoordinator ?? new GitCoordinator(_git);
        _terminalMonitor = sp?.GetService(typeof(TerminalMonitorService)) as TerminalMonitorService ?? new TerminalMonitorService();
        _sessionHistory = sp?.GetService(typeof(TerminalSessionHistoryService)) as TerminalSessionHistoryService ?? new TerminalSessionHistoryService();
        _allTerminalStore = sp?.GetService(typeof(AllTerminalStore)) as AllTerminalStore ?? new AllTerminalStore();
        // The fallback scanner shares the _allTerminalStore instance resolved on the line above
        // rather than creating its own store.
        _terminalScanner = sp?.GetService(typeof(TerminalScanner)) as TerminalScanner ?? new TerminalScanner(_allTerminalStore);
        // These events are static on the service types. Each subscription keeps this instance
        // reachable from the static event until the matching removal below runs.
        IxronexFileService.LinksChanged += OnExternalLinksChanged;
        IxronexFileService.ScriptsChanged += OnExternalScriptsChanged;
        ConfigService.ProjectsChanged += OnExternalProjectsChanged;
        ConfigService.PathsChanged += OnExternalPathsChanged;
        ConfigService.GlobalScriptsChanged += OnExternalGlobalScriptsChanged;
        ConfigService.SettingsChanged += OnExternalSettingsChanged;
        // A single ActionDisposable detaches all six static handlers at once. It is added to
        // _subscriptions so the teardown mirrors the subscriptions above it.
        _subscriptions.Add(new Helpers.ActionDisposable(() =>
        {
            IxronexFileService.LinksChanged -= OnExternalLinksChanged;
            IxronexFileService.ScriptsChanged -= OnExternalScriptsChanged;
            ConfigService.ProjectsChanged -= OnExternalProjectsChanged;
            ConfigService.PathsChanged -= OnExternalPathsChanged;
            ConfigService.GlobalScriptsChanged -= OnExternalGlobalScriptsChanged;
            ConfigService.SettingsChanged -= OnExternalSettingsChanged;
        }));
        // TerminalPositionService is always constructed here, never taken from the provider.
        // Assigning it to _extApp.TermPos replaces whatever value that ExternalAppService instance
        // held before.
        _termPos = new TerminalPositionService(_config, _arranger);
        _extApp.TermPos = _termPos;
        // The fallback GitIxronexService depends on _config, which was assigned at the top of the
        // constructor.
        _gitIxronex = sp?.GetService(typeof(GitIxronexService)) as GitIxronexService ?? new GitIxronexService(_config);
        _ctx = sp?.GetService(typeof(IxronexContextService)) as IxronexContextService ?? new IxronexContextService();
        // The fallback monitor needs _coordinator, _gitIxronex and _config, so those assignments
        // must stay above this one.
        _monitor = sp?.GetService(typeof(RepoMonitorService)) as RepoMonitorService
            ?? new RepoMonitorService(_coordinator, _gitIxronex, _config);
        // Each instance-event subscription is paired immediately with its own removal in
        // _subscriptions.
        _monitor.RepoStatusChanged += OnMonitorStatusChanged;
        _subscriptions.Add(new Helpers.ActionDisposable(() => _monitor.RepoStatusChanged -= OnMonitorStatusChanged));
        _monitor.RepoRefreshStarted += OnMonitorRefreshStarted;
        _subscriptions.Add(new Helpers.ActionDisposable(() => _monitor.RepoRefreshStarted -= OnMonitorRefreshStarted));
        // ProjectSyncService is always built locally from _config and _gitIxronex.
        _projectSync = new ProjectSyncService(_config, _gitIxronex);
        // The fallback pipe server takes _config, _sessionHistory and _ixronexFileSvc, all of
        // which are already assigned at this point.
        _pipeServer = sp?.GetService(typeof(IxronexPipeServer)) as IxronexPipeServer
            ?? new IxronexPipeServer(_config, _sessionHistory, _ixronexFileSvc);

        // The dashboard receives callbacks instead of a reference to this view model.
        // OwnerProvider supplies the owner window, and SwitchToProjectByName lets the dashboard
        // change the selected project.
        Dashboard = new DashboardViewModel(_gitIxronex, _terminalMonitor, _extApp.TabService, _config, TerminalMemoService.Shared, _sessionHistory, _allTerminalStore)
        {
            OwnerProvider = FindOwnerWindow,
            SwitchToProjectByName = name =>
            {
                // The lookup uses exact, case-sensitive name equality and takes the first match.
                // An unknown name does nothing. SwitchToProjectCommand is assigned further down,
                // and the lambda reads it only when invoked, so the ?. covers a call that arrives
                // before it is set.
                var p = Projects.FirstOrDefault(p => p.Name == name);
                if (p != null) SwitchToProjectCommand?.Execute(p);
            },
        };
        StatsPanel = new StatsPanelViewModel(_sessionHistory);
        // The stats panel reports updates through PushStatsToContext instead of raising an event.
        StatsPanel.OnStatsUpdated = PushStatsToContext;
        ProjectMemo = new ProjectMemoViewModel(_gitIxronex);
        // RepoScriptsChanged is static on IxronexPipeServer, so it is detached through
        // _subscriptions like the other static events.
        IxronexPipeServer.RepoScriptsChanged += OnPipeRepoScriptsChanged;
        _subscriptions.Add(new Helpers.ActionDisposable(() => IxronexPipeServer.RepoScriptsChanged -= OnPipeRepoScriptsChanged));

        // Commands
        SelectRepoCommand = new RelayCommand(param =>
        {
            // Selection is kept exclusive: every repo is cleared before the chosen one is marked.
            // Only the newly selected repo is then fetched.
            if (param is RepoItemViewModel repo)
            {
                foreach (var r in RepoItems) r.IsSelected = false;
                repo.IsSelected = true;
                FetchSingleRepo(repo);
            }
        });

        // The repo commands route through ExecuteOnSelectedOrParam and pass it the action to run
        // against a RepoItemViewModel.
        OpenInWTCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo => _extApp.OpenInWindowsTerminal(repo.Path, repo.Name)));

        OpenInVSCodeCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo => _extApp.OpenInVSCode(repo.Path)));

        OpenInExplorerCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo => _extApp.OpenInExplorer(repo.Path)));

        CopyPathCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo => System.Windows.Clipboard.SetText(repo.Path)));

        SyncRepoCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, SyncRepo));

        OpenClaudeInWTCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo =>
            {
                // Opening through RememberRepoAgentAndOpen records the agent name, so
                // OpenLastRepoAgentInWTCommand can reopen the same agent later.
                RememberRepoAgentAndOpen("Claude", repo);
            }));

        OpenClaudeWithChromeInWTCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo =>
            {
                // The Chrome variant records "Claude" as the last agent but opens directly with
                // chrome: true instead of calling RememberRepoAgentAndOpen.
                RememberRepoAgent("Claude");
                _extApp.OpenClaudeInWT(repo.Path, chrome: true);
            }));

        OpenCodexInWTCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo =>
            {
                RememberRepoAgentAndOpen("Codex", repo);
            }));

        OpenCellDevInWTCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo =>
            {
                RememberRepoAgentAndOpen("CellDev", repo);
            }));

        OpenLastRepoAgentInWTCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, OpenLastRepoAgent));

        RunClipboardOnClaudeCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo =>
            {
                // Non-text clipboard content becomes "". Empty or whitespace-only text is not
                // dispatched, so no terminal is opened for it.
                var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
                if (!string.IsNullOrWhiteSpace(text))
                    _extApp.DispatchToClaudeInWT(repo.Path, text);
            }));

        RunClipboardOnCodexCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo =>
            {
                var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
                if (!string.IsNullOrWhiteSpace(text))
                    _extApp.DispatchToCodexInWT(repo.Path, text);
            }));

        RunClipboardOnCellDevCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo =>
            {
                var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
                if (!string.IsNullOrWhiteSpace(text))
                    _extApp.DispatchToCellDevInWT(repo.Path, text);
            }));

        // This plain git sync does not record a last agent, unlike the SyncVia commands that
        // follow.
        SyncRepoByGitCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo => _extApp.SyncRepoByGitInWT(repo.Path)));

        SyncViaClaudeCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo =>
            {
                // RememberRepoAgentAndSync records the agent name so that
                // SyncViaLastRepoAgentCommand can reuse it.
                RememberRepoAgentAndSync("Claude", repo);
            }));

        SyncViaCodexCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo =>
            {
                RememberRepoAgentAndSync("Codex", repo);
            }));

        SyncViaCellDevCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, repo =>
            {
                RememberRepoAgentAndSync("CellDev", repo);
            }));

        SyncViaLastRepoAgentCommand = new RelayCommand(param =>
            ExecuteOnSelectedOrParam(param, SyncViaLastRepoAgent));

        // The command is disabled while RepoItems is empty.
        SyncAllViaClaudeCommand = new RelayCommand(_ => SyncAllViaClaude(), _ =>
            RepoItems.Count > 0);

        TakeSnapshotCommand = new RelayCommand(_ => TakeSnapshot());

        AddProjectCommand = new RelayCommand(_ => AddProject());

        // canExecute falls back to SelectedProject when the parameter is not a project. It refuses
        // null and AllProjectsSentinel, the pseudo-project that cannot be deleted.
        DeleteProjectCommand = new RelayCommand(
            p => DeleteProject(p as IxronexProject),
            p => { var t = p as IxronexProject ?? SelectedProject; return t != null && t != AllProjectsSentinel; });
        // The offset passed to MoveProject and CanMoveProject sets the direction: -1 moves a
        // project up, +1 moves it down.
        MoveProjectUpCommand = new RelayCommand(p => MoveProject(p as IxronexProject, -1),
            p => CanMoveProject(p as IxronexProject, -1));
        MoveProjectDownCommand = new RelayCommand(p => MoveProject(p as IxronexProject, +1),
            p => CanMoveProject(p as IxronexProject, +1));
        OpenProjectOrderCommand = new RelayCommand(_ => OpenProjectOrderDialog());
        // Switching only sets SelectedProject. The sentinel and non-project parameters are
        // rejected by canExecute.
        SwitchToProjectCommand = new RelayCommand(
            p => { if (p is IxronexProject target) SelectedProject = target; },
            p => p is IxronexProject target && target != AllProjectsSentinel);

        // Repos can be added only to a real project, never while the sentinel or nothing is
        // selected.
        AddRepoCommand = new RelayCommand(_ => AddRepo(),
            _ => SelectedProject != null && SelectedProject != AllProjectsSentinel);

        RemoveRepoCommand = new RelayCommand(param => RemoveRepo(param as RepoItemViewModel), param => param is RepoItemViewModel);
        // Cleaning is offered only for a repo whose HasRemovableWorktrees is true.
        CleanWorktreesCommand = new RelayCommand(param => CleanWorktrees(param as RepoItemViewModel),
            param => param is RepoItemViewModel repo && repo.HasRemovableWorktrees);
        OpenWindowArrangerCommand = new RelayCommand(_ => OpenWindowArranger());

        RunScriptCommand = new RelayCommand(param => RunScript(param as ScriptItemViewModel));

        RefreshCommand = new RelayCommand(_ => RefreshFullStatus());
        // One terminal opens per repo path, titled with the last path segment. For example,
        // C:\src\app is titled "app".
        OpenAllInWTCommand = new RelayCommand(_ =>
        {
            if (SelectedProject == null) return;
            foreach (var path in SelectedProject.RepoPaths)
                _extApp.OpenInWindowsTerminal(path, Path.GetFileName(path));
        }, _ => SelectedProject?.RepoPaths.Count > 0);

        PullAllCommand = new RelayCommand(_ => PullAll(), _ => RepoItems.Count > 0);
        ToggleFavoriteCommand = new RelayCommand(param => ToggleFavorite(param as RepoItemViewModel), param => param is RepoItemViewModel);
        // The sentinel is excluded by canExecute, so only a real project's name and repo paths
        // reach OpenProjectInVSCode.
        OpenProjectInVSCodeCommand = new RelayCommand(_ =>
        {
            if (SelectedProject != null)
                _extApp.OpenProjectInVSCode(SelectedProject.Name, SelectedProject.RepoPaths);
        }, _ => SelectedProject != null && SelectedProject != AllProjectsSentinel);
        OpenSettingsCommand = new RelayCommand(_ => OpenSettings());
        // Push and View require an existing Ixronex remote on the repo. Add requires that the
        // remote is absent and that _gitIxronex is configured.
        PushToGitIxronexCommand = new RelayCommand(
            param => { if (param is RepoItemViewModel repo) PushToGitIxronex(repo); },
            param => param is RepoItemViewModel repo && repo.HasIxronexRemote);
        AddGitIxronexRemoteCommand = new RelayCommand(
            param => { if (param is RepoItemViewModel repo) AddGitIxronexRemote(repo); },
            param => param is RepoItemViewModel repo && !repo.HasIxronexRemote && _gitIxronex.IsConfigured);
        CreateOnGitIxronexCommand = new RelayCommand(
            param => { if (param is RepoItemViewModel repo) CreateOnGitIxronex(repo); },
            param => param is RepoItemViewModel && _gitIxronex.IsConfigured);
        ViewOnGitIxronexCommand = new RelayCommand(
            param => { if (param is RepoItemViewModel repo) ViewOnGitIxronex(repo); },
            param => param is RepoItemViewModel repo && repo.HasIxronexRemote);
        ToggleThemeCommand = new RelayCommand(_ => IsDarkTheme = !IsDarkTheme);

        ProjectSettingsCommand = new RelayCommand(
            p => OpenProjectSettings(p as IxronexProject),
            p => { var t = p as IxronexProject ?? SelectedProject; return t != null && t != AllProjectsSentinel; });

        // The sync-all command stays disabled while either IsSyncRunning or IsRepoSyncRunning is
        // set, or when there are no repos.
        SyncAllReposCommand = new RelayCommand(async _ => await RunRepoSyncScriptsAsync(),
            _ => !IsSyncRunning && !IsRepoSyncRunning && RepoItems.Count > 0);
        // The summary cannot be dismissed while a repo sync is still running.
        DismissRepoSyncSummaryCommand = new RelayCommand(_ => DismissRepoSyncSummary(), _ => !IsRepoSyncRunning);

        ToggleDocExpansionCommand = new RelayCommand(param =>
        {
            // The parameter "less" collapses the list back to 5 visible docs without rescanning.
            // Any other parameter grows the list and triggers a rescan.
            if (param is string s && s == "less")
            {
                _docVisibleCount = 5;
                UpdateDocDisplay();
            }
            else
            {
                _docVisibleCount += 20;
                // The scan limit is the visible count plus one plus the number of favorite docs.
                // For example, starting at 5 with 3 favorites, the count becomes 25 and the scan
                // asks for 29.
                RunDocScan(_docVisibleCount + 1 + _pathsConfig.FavoriteDocPaths.Count);
            }
        });
        // Refresh uses the same limit formula as expansion but leaves _docVisibleCount unchanged.
        RefreshDocsCommand = new RelayCommand(_ => RunDocScan(_docVisibleCount + 1 + _pathsConfig.FavoriteDocPaths.Count));
        ToggleFavoriteDocCommand = new RelayCommand(param =>
        {
            if (param is MdFileItem item)
            {
                // The favorite state of a doc path toggles based on membership in the list. Each
                // toggle is persisted with the tag "toggle-favorite-doc" before the display is
                // redrawn.
                if (_pathsConfig.FavoriteDocPaths.Contains(item.FilePath))
                    _pathsConfig.FavoriteDocPaths.Remove(item.FilePath);
                else
                    _pathsConfig.FavoriteDocPaths.Add(item.FilePath);
                PersistFavorites("toggle-favorite-doc");
                UpdateDocDisplay();
            }
        });

        // Panel collapse commands
        ToggleRepoPanelCommand = new RelayCommand(_ => IsRepoPanelCollapsed = !IsRepoPanelCollapsed);
        // Each toggle flips one panel's collapsed flag. Persistence, if any, is left to that
        // property's setter.
        ToggleScriptsPanelCommand = new RelayCommand(_ => IsScriptsPanelCollapsed = !IsScriptsPanelCollapsed);
        ToggleLinksPanelCommand = new RelayCommand(_ => IsLinksPanelCollapsed = !IsLinksPanelCollapsed);
        ToggleDocsPanelCommand = new RelayCommand(_ => IsDocsPanelCollapsed = !IsDocsPanelCollapsed);
        ToggleExplorerPanelCommand = new RelayCommand(_ => IsExplorerPanelCollapsed = !IsExplorerPanelCollapsed);

        // The Is*Empty and *PanelHeader properties are derived from these collections, so they are
        // re-notified on every collection change.
        ExplorerRoots.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsExplorerEmpty));
        RepoItems.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(IsRepoEmpty)); OnPropertyChanged(nameof(RepoPanelHeader)); };
        ScriptGroups.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(IsScriptsEmpty)); OnPropertyChanged(nameof(ScriptsPanelHeader)); };
        LinkItems.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(IsLinksEmpty)); OnPropertyChanged(nameof(LinksPanelHeader)); };
        DocItems.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsDocsEmpty));
            OnPropertyChanged(nameof(DocsPanelHeader));
            // UpdateDocDisplay is queued at Background priority, so it runs after the current
            // batch of changes instead of once per item. When Application.Current is null it is
            // skipped.
            Application.Current?.Dispatcher.BeginInvoke(new Action(UpdateDocDisplay), DispatcherPriority.Background);
        };

        // Links CRUD commands
        AddLinkCommand = new RelayCommand(_ => AddLink(), _ => SelectedProject != null && SelectedProject != AllProjectsSentinel);
        EditLinkCommand = new RelayCommand(param => { if (param is LinkItemViewModel l) EditLink(l); });
        DeleteLinkCommand = new RelayCommand(param => { if (param is LinkItemViewModel l) DeleteLink(l); });
        // Opening passes the underlying Model rather than the view model to OpenProjectLink.
        OpenLinkCommand = new RelayCommand(param => { if (param is LinkItemViewModel l) OpenProjectLink(l.Model); });

        // This command runs the same OpenProjectSettings call with the same canExecute as
        // ProjectSettingsCommand.
        OpenProjectAppearanceCommand = new RelayCommand(
            p => OpenProjectSettings(p as IxronexProject),
            p => { var t = p as IxronexProject ?? SelectedProject; return t != null && t != AllProjectsSentinel; });

        // Completion is handled under a try/catch, so a failure while updating the UI is logged
        // and does not propagate back into ExternalAppService.
        _extApp.BackgroundScriptCompleted += (script, exitCode) =>
        {
            try
            {
                LogService.Log("BgScript", $"완료: {script.Name}, exitCode={exitCode}");
                // Dispatcher.Invoke runs the update on the UI thread and blocks the caller until
                // it finishes. If Application.Current is null, no UI update happens.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // The exit code is stored on the script model even when no matching view model
                    // is found.
                    script.LastExitCode = exitCode;
                    // The lookup checks the flat Scripts list first and then every script in
                    // ScriptGroups, matching by model reference.
                    var scriptVm = Scripts.FirstOrDefault(s => s.Script == script)
                                   ?? ScriptGroups.SelectMany(g => g.Scripts).FirstOrDefault(s => s.Script == script);
                    if (scriptVm != null)
                    {
                        scriptVm.IsRunning = false;
                        scriptVm.NotifyResultChanged();
                    }
                    // Exit code 0 shows a check mark with the script name. Any other code shows a
                    // cross and the exit code, for example "✘ build (exit 1)".
                    BackgroundStatus = exitCode == 0 ? $"✔ {script.Name}" : $"✘ {script.Name} (exit {exitCode})";
                });
            }
            catch (Exception ex) { LogService.Error("BgScript", ex); }
        };
    }
}
