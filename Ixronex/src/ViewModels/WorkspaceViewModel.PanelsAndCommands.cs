/*
 * Turns the five named workspace sections (Repo, Scripts, Links, Docs, Explorer) into a
 * string-keyed API for collapsing, showing, focusing and "solo" display. It also holds the window
 * title and status text, narrow-mode padding, theme and version display, and the command
 * properties bound by the view. Collapse flags live in UiState and focus and protection ids in
 * _state. Methods that write those stores directly must raise the matching property-change
 * notifications themselves and then fire PanelCollapseChanged. Panel layout and favorites are
 * saved by taking a detached copy of the in-memory config and handing it to _config.UpdatePaths
 * with a reason string. Changing SelectedProject makes every project-dependent panel refresh and
 * the instance state be saved.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Glyphs are computed, so any code that changes a collapse flag without going through a
    /// notifying setter must also raise the matching glyph name. ▸ marks a collapsed section and ▾
    /// an expanded one.
    /// </summary>
    public string LinksCollapseGlyph => IsLinksPanelCollapsed ? "▸" : "▾";
    public string DocsCollapseGlyph => IsDocsPanelCollapsed ? "▸" : "▾";
    public string ExplorerCollapseGlyph => IsExplorerPanelCollapsed ? "▸" : "▾";

    /// <summary>
    /// An unknown id reports false, meaning expanded, so callers iterating over arbitrary ids never
    /// treat an unrecognized section as collapsed.
    /// </summary>
    public bool IsSectionCollapsed(string sectionId) => sectionId switch
    {
        "Repo" => IsRepoPanelCollapsed,
        "Scripts" => IsScriptsPanelCollapsed,
        "Links" => IsLinksPanelCollapsed,
        "Docs" => IsDocsPanelCollapsed,
        "Explorer" => IsExplorerPanelCollapsed,
        _ => false,
    };

    /// <summary>
    /// An unrecognized id matches no case and is silently ignored. Each case inverts the current
    /// flag through its property, so that property's own change handling applies.
    /// </summary>
    public void ToggleSectionCollapsed(string sectionId)
    {
        switch (sectionId)
        {
            case "Repo": IsRepoPanelCollapsed = !IsRepoPanelCollapsed; break;
            case "Scripts": IsScriptsPanelCollapsed = !IsScriptsPanelCollapsed; break;
            case "Links": IsLinksPanelCollapsed = !IsLinksPanelCollapsed; break;
            case "Docs": IsDocsPanelCollapsed = !IsDocsPanelCollapsed; break;
            case "Explorer": IsExplorerPanelCollapsed = !IsExplorerPanelCollapsed; break;
        }
    }

    // Generic visibility API (used with SectionCatalog)
    public bool IsSectionVisible(string sectionId) => sectionId switch
    {
        "Repo" => IsRepoPanelVisible,
        "Scripts" => IsScriptsPanelVisible,
        "Links" => IsLinksPanelVisible,
        "Docs" => IsDocsPanelVisible,
        "Explorer" => IsExplorerPanelVisible,
        _ => true,
    };

    /// <summary>
    /// Counts only the SectionCatalog entries whose Id is currently visible. Catalog ids not
    /// matched by IsSectionVisible count as visible, because it returns true for them.
    /// </summary>
    public int VisibleSectionCount =>
        SectionCatalog.Count(s => IsSectionVisible(s.Id));

    /// <summary>
    /// Showing is never blocked. Hiding is refused only when the target is currently visible and it
    /// is the last one. For example, with only Docs visible, SetSectionVisible("Docs", false)
    /// returns early, but hiding an already hidden section passes the guard.
    /// </summary>
    public void SetSectionVisible(string sectionId, bool visible)
    {
        // Guard: at least one must remain visible — refuse to hide the last one
        if (!visible && IsSectionVisible(sectionId) && VisibleSectionCount <= 1)
            return;
        // Unknown ids fall through without changing anything, even after passing the guard.
        switch (sectionId)
        {
            case "Repo": IsRepoPanelVisible = visible; break;
            case "Scripts": IsScriptsPanelVisible = visible; break;
            case "Links": IsLinksPanelVisible = visible; break;
            case "Docs": IsDocsPanelVisible = visible; break;
            case "Explorer": IsExplorerPanelVisible = visible; break;
        }
    }

    // ── Focus mode (배타 포커스) ───────────────────────────────

    public string? FocusedSectionId
    {
        get => _state.FocusedSectionId;
        private set
        {
            // The equality check keeps repeated assignments of the same id from raising
            // notifications. The per-section focus flags are derived from this one field, so each
            // of them is re-raised here.
            if (_state.FocusedSectionId == value) return;
            _state.FocusedSectionId = value;
            OnPropertyChanged(nameof(FocusedSectionId));
            OnPropertyChanged(nameof(IsRepoFocused));
            OnPropertyChanged(nameof(IsLinksFocused));
            OnPropertyChanged(nameof(IsScriptsFocused));
            OnPropertyChanged(nameof(IsDocsFocused));
        }
    }

    /// <summary>
    /// These flags read _state directly, so at most one of them is true at a time, since they
    /// compare one stored value against different literals.
    /// </summary>
    public bool IsRepoFocused => _state.FocusedSectionId == "Repo";
    public bool IsLinksFocused => _state.FocusedSectionId == "Links";
    public bool IsScriptsFocused => _state.FocusedSectionId == "Scripts";
    public bool IsDocsFocused => _state.FocusedSectionId == "Docs";

    /// <summary>
    /// Focus is exclusive and toggles: with "Docs" focused, clicking "Docs" sets focus to null,
    /// while clicking "Links" moves focus to "Links". PanelCollapseChanged fires in both cases so
    /// the layout is recomputed.
    /// </summary>
    public void ToggleFocusSection(string sectionId)
    {
        // 접힌 섹션을 포커스하면 자동 펼침. 명시적 복원 이력은 저장하지 않는다.
        if (sectionId == "Repo" && IsRepoPanelCollapsed) { UiState.RepoCollapsed = false; OnPropertyChanged(nameof(IsRepoPanelCollapsed)); OnPropertyChanged(nameof(RepoCollapseGlyph)); }
        // Expansion writes UiState directly instead of using the collapse property, so the two
        // notifications are raised by hand. Nothing is saved here.
        if (sectionId == "Links" && IsLinksPanelCollapsed) { UiState.LinksCollapsed = false; OnPropertyChanged(nameof(IsLinksPanelCollapsed)); OnPropertyChanged(nameof(LinksCollapseGlyph)); }
        if (sectionId == "Scripts" && IsScriptsPanelCollapsed) { UiState.ScriptsCollapsed = false; OnPropertyChanged(nameof(IsScriptsPanelCollapsed)); OnPropertyChanged(nameof(ScriptsCollapseGlyph)); }
        if (sectionId == "Docs" && IsDocsPanelCollapsed) { UiState.DocsCollapsed = false; OnPropertyChanged(nameof(IsDocsPanelCollapsed)); OnPropertyChanged(nameof(DocsCollapseGlyph)); }

        // The previous id is captured before the setter runs so the log line can show the old →
        // new transition.
        var old = _state.FocusedSectionId;
        FocusedSectionId = (_state.FocusedSectionId == sectionId) ? null : sectionId;
        LogService.Log("FocusSection", $"ToggleFocus: {old ?? "null"} → {_state.FocusedSectionId ?? "null"} (clicked={sectionId})");
        PanelCollapseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Unconditional Solo activation. Does NOT check focus state.
    /// </summary>
    public void ActivateSoloMode(string sectionId)
    {
        // 1. Collapse all sections except target
        if (sectionId != "Repo") { UiState.RepoCollapsed = true; OnPropertyChanged(nameof(IsRepoPanelCollapsed)); OnPropertyChanged(nameof(RepoCollapseGlyph)); }
        // Each non-target section is collapsed unconditionally, even if it already was, and its
        // notifications are raised. Order matters: step 2 expands the target afterwards, so the
        // target ends expanded whatever its earlier state.
        if (sectionId != "Links") { UiState.LinksCollapsed = true; OnPropertyChanged(nameof(IsLinksPanelCollapsed)); OnPropertyChanged(nameof(LinksCollapseGlyph)); }
        if (sectionId != "Scripts") { UiState.ScriptsCollapsed = true; OnPropertyChanged(nameof(IsScriptsPanelCollapsed)); OnPropertyChanged(nameof(ScriptsCollapseGlyph)); }
        if (sectionId != "Docs") { UiState.DocsCollapsed = true; OnPropertyChanged(nameof(IsDocsPanelCollapsed)); OnPropertyChanged(nameof(DocsCollapseGlyph)); }
        // Explorer is collapsed on every call, outside the per-id checks.
        UiState.ExplorerCollapsed = true; OnPropertyChanged(nameof(IsExplorerPanelCollapsed)); OnPropertyChanged(nameof(ExplorerCollapseGlyph));

        // 2. Force-expand target (solo requires expanded, no restoration history)
        if (sectionId == "Repo") { UiState.RepoCollapsed = false; OnPropertyChanged(nameof(IsRepoPanelCollapsed)); OnPropertyChanged(nameof(RepoCollapseGlyph)); }
        if (sectionId == "Links") { UiState.LinksCollapsed = false; OnPropertyChanged(nameof(IsLinksPanelCollapsed)); OnPropertyChanged(nameof(LinksCollapseGlyph)); }
        if (sectionId == "Scripts") { UiState.ScriptsCollapsed = false; OnPropertyChanged(nameof(IsScriptsPanelCollapsed)); OnPropertyChanged(nameof(ScriptsCollapseGlyph)); }
        if (sectionId == "Docs") { UiState.DocsCollapsed = false; OnPropertyChanged(nameof(IsDocsPanelCollapsed)); OnPropertyChanged(nameof(DocsCollapseGlyph)); }

        // 3. Set focus state = target
        FocusedSectionId = sectionId;

        // 4. Notify panel collapse change
        PanelCollapseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Solo is a toggle keyed on _soloSection. Pressing the same section's solo button while a
    /// snapshot exists restores the five collapse flags saved when solo began, then clears solo and
    /// focus.
    /// </summary>
    public void ToggleSoloMode(string sectionId)
    {
        // Toggle: 같은 섹션의 solo 버튼 → 해제 (먼저 검사한다)
        if (_soloSection == sectionId && _soloSnapshot is { } snap)
        {
            // The snapshot is a tuple of five booleans in Repo, Links, Scripts, Docs, Explorer
            // order. Its fields map one-to-one back onto UiState.
            UiState.RepoCollapsed = snap.Repo;
            UiState.LinksCollapsed = snap.Links;
            UiState.ScriptsCollapsed = snap.Scripts;
            UiState.DocsCollapsed = snap.Docs;
            UiState.ExplorerCollapsed = snap.Explorer;
            _soloSection = null;
            _soloSnapshot = null;
            FocusedSectionId = null;
            // The flags were written directly to UiState, so every collapse and glyph notification
            // is raised together before the layout event fires.
            RaiseAllCollapseNotifications();
            PanelCollapseChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // 현재 접힘 상태를 Solo 스냅샷에 그대로 기록한다.
        _soloSnapshot = (UiState.RepoCollapsed, UiState.LinksCollapsed, UiState.ScriptsCollapsed, UiState.DocsCollapsed, UiState.ExplorerCollapsed);
        _soloSection = sectionId;
        ActivateSoloMode(sectionId);
    }

    /// <summary>
    /// Drops the solo marker and snapshot without touching collapse flags or focus. After this, the
    /// next ToggleSoloMode call always starts a new solo instead of restoring.
    /// </summary>
    public void ResetSoloState()
    {
        _soloSection = null;
        _soloSnapshot = null;
    }

    private void RaiseAllCollapseNotifications()
    {
        OnPropertyChanged(nameof(IsRepoPanelCollapsed));
        OnPropertyChanged(nameof(RepoCollapseGlyph));
        OnPropertyChanged(nameof(IsLinksPanelCollapsed));
        OnPropertyChanged(nameof(LinksCollapseGlyph));
        OnPropertyChanged(nameof(IsScriptsPanelCollapsed));
        OnPropertyChanged(nameof(ScriptsCollapseGlyph));
        OnPropertyChanged(nameof(IsDocsPanelCollapsed));
        OnPropertyChanged(nameof(DocsCollapseGlyph));
        OnPropertyChanged(nameof(IsExplorerPanelCollapsed));
        OnPropertyChanged(nameof(ExplorerCollapseGlyph));
    }

    /// <summary>
    /// Clears focus through the notifying setter. Protection is stored without any property-change
    /// notification.
    /// </summary>
    internal void ClearFocusState()
    {
        FocusedSectionId = null;
        // 포커스와 함께 보호도 푼다.
        _state.ProtectedSectionId = null;
    }

    // ── 포커스·보호 상태 직접 설정 ─────────────────────────────────

    /// <summary>
    /// 포커스 상태를 직접 설정한다.
    /// </summary>
    internal void SetFocusedSection(string? sectionId) => FocusedSectionId = sectionId;

    /// <summary>
    /// 현재 보호 중인 섹션 ID. getter 만 노출한다.
    /// </summary>
    public string? ProtectedSectionId => _state.ProtectedSectionId;

    /// <summary>
    /// 보호 상태를 직접 설정한다.
    /// </summary>
    internal void SetProtectedSection(string? sectionId) => _state.ProtectedSectionId = sectionId;

    /// <summary>
    /// SetProperty returns true only when the value actually changes, so the three padding
    /// notifications are raised only on a real switch.
    /// </summary>
    public bool IsNarrowMode
    {
        get => _isNarrowMode;
        internal set
        {
            if (SetProperty(ref _isNarrowMode, value))
            {
                OnPropertyChanged(nameof(NarrowItemPadding));
                OnPropertyChanged(nameof(NarrowDocItemPadding));
                OnPropertyChanged(nameof(NarrowRepoItemPadding));
            }
        }
    }

    /// <summary>
    /// Narrow mode uses 3,1,3,1 for all three item kinds. The wide values differ only for
    /// documents, which get 4,3,4,3 instead of 4,2,4,2.
    /// </summary>
    public Thickness NarrowItemPadding => _isNarrowMode
        ? new Thickness(3, 1, 3, 1)
        : new Thickness(4, 2, 4, 2);

    public Thickness NarrowDocItemPadding => _isNarrowMode
        ? new Thickness(3, 1, 3, 1)
        : new Thickness(4, 3, 4, 3);

    public Thickness NarrowRepoItemPadding => _isNarrowMode
        ? new Thickness(3, 1, 3, 1)
        : new Thickness(4, 2, 4, 2);

    /// <summary>
    /// These toggle commands have private setters, so they can be assigned inside this class after
    /// construction, unlike the get-only commands below.
    /// </summary>
    public RelayCommand ToggleRepoPanelCommand { get; private set; }
    public RelayCommand ToggleScriptsPanelCommand { get; private set; }
    public RelayCommand ToggleLinksPanelCommand { get; private set; }
    public RelayCommand ToggleDocsPanelCommand { get; private set; }
    public RelayCommand ToggleExplorerPanelCommand { get; private set; }

    /// <summary>
    /// Saves with the "panel-state" reason and then tells listeners the panel layout changed.
    /// SavePanelOverrides saves the same data under a different reason without the event.
    /// </summary>
    private void SavePanelState()
    {
        PersistUiState("panel-state");
        PanelCollapseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Persist the UI state without raising PanelCollapseChanged.
    /// </summary>
    public void SavePanelOverrides() => PersistUiState("panel-overrides");

    /// <summary>
    /// The JSON round-trip produces an independent PanelUiState. If deserialization returns null, a
    /// default PanelUiState is saved instead.
    /// </summary>
    private void PersistUiState(string reason)
    {
        // Deep-copy this VM's UiState before entering the lock so the merge
        // does not share the live object.
        var snapshot = JsonConvert.DeserializeObject<PanelUiState>(
            JsonConvert.SerializeObject(_pathsConfig.UiState)) ?? new PanelUiState();

        // The closure replaces the UiState of whatever config UpdatePaths passes in, so any other
        // fields in that config are left to it.
        _config.UpdatePaths(latest => latest.UiState = snapshot, reason);
    }

    /// <summary>
    /// Both sets use OrdinalIgnoreCase, so paths that differ only in letter case collapse into a
    /// single favorite.
    /// </summary>
    private void PersistFavorites(string reason)
    {
        // Snapshot current favorites before entering the lock (we can't reference
        // _pathsConfig inside the merge closure since that would be a closure over
        // a mutable field and behave unpredictably when another UpdatePaths lands
        // first and replaces _pathsConfig in memory).
        var repoFavorites = new HashSet<string>(_pathsConfig.FavoriteRepoPaths, StringComparer.OrdinalIgnoreCase);
        var docFavorites = new HashSet<string>(_pathsConfig.FavoriteDocPaths, StringComparer.OrdinalIgnoreCase);

        // The merge assigns the prepared sets wholesale, replacing both favorite lists in the
        // latest config rather than adding to them.
        _config.UpdatePaths(latest =>
        {
            latest.FavoriteRepoPaths = repoFavorites;
            latest.FavoriteDocPaths = docFavorites;
        }, reason);
    }

    // WelcomeProjects: derive on demand (not stored).
    public IEnumerable<IxronexProject> WelcomeProjects =>
        Projects.Where(p => p != AllProjectsSentinel);

    // NotifyProjectsChanged: refresh WelcomeProjects binding + Dashboard cards.
    private void NotifyProjectsChanged()
    {
        // WelcomeProjects is recomputed on every read. It is materialized once with ToList so the
        // dashboard receives a fixed list alongside the current project groups.
        OnPropertyChanged(nameof(WelcomeProjects));
        Dashboard.UpdateHomeProjectCards(WelcomeProjects.ToList(), _projectsConfig.ProjectGroups);
    }
    /// <summary>
    /// Setting a different project re-raises every title and mode property that depends on it. It
    /// then rebuilds the repo, script, doc and link panels, saves instance state, pushes a context
    /// snapshot and reloads the memo, in that order. Assigning the current value does nothing.
    /// </summary>
    public IxronexProject? SelectedProject
    {
        get => _state.SelectedProject;
        set
        {
            if (_state.SelectedProject == value) return;
            _state.SelectedProject = value;
            OnPropertyChanged(nameof(SelectedProject));
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(CanAddScript));
            OnPropertyChanged(nameof(CanOpenProjectInVSCode));
            OnPropertyChanged(nameof(IsHomeMode));
            OnPropertyChanged(nameof(IsWorkspaceMode));
            RefreshRepoItems();
            RefreshScripts();
            RefreshDocs();
            RefreshLinks();
            SaveInstanceState();
            PushContextSnapshot();
            RefreshProjectMemo(value);
            // Null and the all-projects sentinel both count as no project, so the dashboard gets
            // an empty repo list for them.
            Dashboard.UpdateCurrentDesktopRepos(value != null && value != AllProjectsSentinel ? value.RepoPaths : new());
        }
    }

    /// <summary>
    /// The sentinel entry counts as home just like having no selection, so choosing "all projects"
    /// shows the home view.
    /// </summary>
    public bool IsHomeMode => SelectedProject == null || SelectedProject == AllProjectsSentinel;
    public bool IsWorkspaceMode => !IsHomeMode;

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public string BackgroundStatus
    {
        get => _backgroundStatus;
        set => SetProperty(ref _backgroundStatus, value);
    }

    public string MdSaveStatus
    {
        get => _mdSaveStatus;
        set => SetProperty(ref _mdSaveStatus, value);
    }

    public SyncLogViewModel SyncLog { get; } = new();

    public bool IsDarkTheme
    {
        get => _isDarkTheme;
        set
        {
            // Theme switching and settings persistence run only when the value actually changes,
            // so assigning the current theme does not rewrite settings.
            if (SetProperty(ref _isDarkTheme, value))
            {
                OnPropertyChanged(nameof(ThemeToggleLabel));
                App.SwitchTheme(value);
                _settings.IsDarkTheme = value;
                _config.SaveSettings(_settings);
            }
        }
    }

    public string ThemeToggleLabel => IsDarkTheme ? "☀ Light" : "🌙 Dark";

    public string WindowTitle
    {
        get
        {
            // The suffix is used only when an id exists. For example, project "Alpha" with id "x"
            // gives "Alpha - GitIxronex [x]", and with no project it gives "GitIxronex [x]".
            var idSuffix = string.IsNullOrEmpty(_instanceShortId) ? "" : $" [{_instanceShortId}]";
            if (SelectedProject == null || SelectedProject == AllProjectsSentinel)
                return $"GitIxronex{idSuffix}";
            return $"{SelectedProject.Name} - GitIxronex{idSuffix}";
        }
    }

    public string? InstanceShortId => _instanceShortId;

    /// <summary>
    /// An id that is null or empty hides the id badge. Any non-empty value shows it.
    /// </summary>
    public Visibility InstanceShortIdVisible =>
        string.IsNullOrEmpty(_instanceShortId) ? Visibility.Collapsed : Visibility.Visible;

    public string? OwnDesktopName => _ownDesktopName;

    public Visibility OwnDesktopNameVisible =>
        string.IsNullOrEmpty(_ownDesktopName) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// A new command instance is created on each read of this property. The command does nothing
    /// when there is no id, so the clipboard is never set to an empty string.
    /// </summary>
    public ICommand CopyInstanceIdCommand => new RelayCommand(_ =>
    {
        if (string.IsNullOrEmpty(_instanceShortId)) return;
        Clipboard.SetText(_instanceShortId);
    });

    public bool CanAddScript => true; // 항상 활성
    /// <summary>
    /// True only for a real project with more than one repo path. A project with exactly one repo
    /// returns false.
    /// </summary>
    public bool CanOpenProjectInVSCode => SelectedProject != null
        && SelectedProject != AllProjectsSentinel
        && SelectedProject.RepoPaths.Count > 1;

    /// <summary>
    /// All three flags compare the same normalized setting against different names, so at most one
    /// of them is true.
    /// </summary>
    public bool IsClaudeRepoAgentSelected => NormalizeRepoAgent(_settings.LastRepoAgent) == "Claude";
    public bool IsCodexRepoAgentSelected => NormalizeRepoAgent(_settings.LastRepoAgent) == "Codex";
    public bool IsCellDevRepoAgentSelected => NormalizeRepoAgent(_settings.LastRepoAgent) == "CellDev";

    public string AppVersionDisplay => $"v{AppVersion}";

    /// <summary>
    /// Evaluated on every read: the file is read again each time the property is accessed.
    /// </summary>
    private static string AppVersion
    {
        get
        {
            // Velopack 환경: {root}\current\version.txt
            try
            {
                // Looks for version.txt in the folder of the executing assembly. Any exception
                // while locating or reading it is swallowed, and the assembly version is used
                // instead.
                var exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!;
                var versionFile = Path.Combine(exeDir, "version.txt");
                if (File.Exists(versionFile))
                    return File.ReadAllText(versionFile).Trim();
            }
            catch { }

            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "?";
        }
    }

    // ── Repo commands ───────────────────────────────────────
    #region Repo commands

    public RelayCommand SelectRepoCommand { get; }
    /// <summary>
    /// These command properties are get-only, so they can be assigned only during construction and
    /// keep the same instance for the lifetime of the view model.
    /// </summary>
    public RelayCommand OpenInWTCommand { get; }
    public RelayCommand OpenInVSCodeCommand { get; }
    public RelayCommand OpenInExplorerCommand { get; }
    public RelayCommand CopyPathCommand { get; }
    public RelayCommand SyncRepoCommand { get; }
    public RelayCommand OpenClaudeInWTCommand { get; }
    public RelayCommand OpenClaudeWithChromeInWTCommand { get; }
    public RelayCommand OpenCodexInWTCommand { get; }
    public RelayCommand OpenCellDevInWTCommand { get; }
    public RelayCommand OpenLastRepoAgentInWTCommand { get; }
    public RelayCommand RunClipboardOnClaudeCommand { get; }
    public RelayCommand RunClipboardOnCodexCommand { get; }
    public RelayCommand RunClipboardOnCellDevCommand { get; }
    public RelayCommand SyncRepoByGitCommand { get; }
    public RelayCommand SyncViaClaudeCommand { get; }
    public RelayCommand SyncViaCodexCommand { get; }
    public RelayCommand SyncViaCellDevCommand { get; }
    public RelayCommand SyncViaLastRepoAgentCommand { get; }
    public RelayCommand SyncAllViaClaudeCommand { get; }
    public RelayCommand TakeSnapshotCommand { get; }
    /// <summary>Forwards a Claude prompt for the given repo to ExternalAppService.</summary>
    public void DispatchToClaudeInWT(string repoPath, string prompt)
    {
        _extApp.DispatchToClaudeInWT(repoPath, prompt);
    }

    #endregion

    #region Project commands

    /// <summary>
    /// Project commands are get-only and fixed at construction, like the repo commands above.
    /// </summary>
    public RelayCommand AddProjectCommand { get; }
    public RelayCommand DeleteProjectCommand { get; }
    public RelayCommand MoveProjectUpCommand { get; }
    public RelayCommand MoveProjectDownCommand { get; }
    public RelayCommand OpenProjectOrderCommand { get; }
    public RelayCommand SwitchToProjectCommand { get; }
    public RelayCommand AddRepoCommand { get; }
    public RelayCommand RemoveRepoCommand { get; }
    public RelayCommand CleanWorktreesCommand { get; }

    #endregion

    #region Tooling commands

    /// <summary>
    /// Also get-only and fixed at construction.
    /// </summary>
    public RelayCommand OpenWindowArrangerCommand { get; }
    public RelayCommand RunScriptCommand { get; }

    #endregion

    // ── State commands ──────────────────────────────────────
    #region State commands

    public RelayCommand RefreshCommand { get; }
    /// <summary>
    /// Get-only, so bindings see the same command instances for the whole lifetime of the view
    /// model.
    /// </summary>
    public RelayCommand OpenAllInWTCommand { get; }
    public RelayCommand PullAllCommand { get; }
    public RelayCommand ToggleFavoriteCommand { get; }
    public RelayCommand OpenProjectInVSCodeCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand ToggleThemeCommand { get; }
    public RelayCommand ProjectSettingsCommand { get; }
    public RelayCommand SyncAllReposCommand { get; }
    public RelayCommand DismissRepoSyncSummaryCommand { get; }

    #endregion

    // ── Panel commands ──────────────────────────────────────
    #region Panel commands

    public RelayCommand ToggleDocExpansionCommand { get; }
    /// <summary>
    /// Fixed at construction, like the other get-only commands.
    /// </summary>
    public RelayCommand RefreshDocsCommand { get; }
    public RelayCommand ToggleFavoriteDocCommand { get; }

    #endregion

    #region Link commands

    /// <summary>
    /// Link commands are get-only and assigned during construction.
    /// </summary>
    public RelayCommand AddLinkCommand { get; }
    public RelayCommand EditLinkCommand { get; }
    public RelayCommand DeleteLinkCommand { get; }
    public RelayCommand OpenLinkCommand { get; }

    #endregion

    // ── Appearance ──────────────────────────────────────────
    #region Appearance commands

    public RelayCommand OpenProjectAppearanceCommand { get; }

    #endregion

    #region GitIxronex

    /// <summary>
    /// Get-only commands, assigned during construction like the rest of this class's command set.
    /// </summary>
    public RelayCommand PushToGitIxronexCommand { get; }
    public RelayCommand AddGitIxronexRemoteCommand { get; }
    public RelayCommand CreateOnGitIxronexCommand { get; }
    public RelayCommand ViewOnGitIxronexCommand { get; }

    #endregion
}
