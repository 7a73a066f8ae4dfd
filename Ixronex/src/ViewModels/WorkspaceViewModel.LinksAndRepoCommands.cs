/*
 * Backs the workspace window's link list, repo toolbar, agent launching, browser opening and
 * per-virtual-desktop state. Most repo commands go through ExecuteOnSelectedOrParam, so one method
 * serves both a single repo item and the whole RepoItems list. The reference-compared
 * AllProjectsSentinel marks the combined "Home" view, and link and repo edits refuse to run while
 * it is selected. Links shown are the project's own links followed by links from the primary
 * repo's file, deduplicated by URL. The last chosen agent is normalized, stored in settings and
 * read back by the "last agent" commands.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Views;
using Ixronex.Views.Dialogs;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel : BaseViewModel, IDisposable
{
    #region Child ViewModels

    /// <summary>
    /// Ordered pairs of a section id and its display title; the array order is the only ordering
    /// this code gives the sections.
    /// </summary>
    public static readonly (string Id, string Title)[] SectionCatalog =
    {
        ("Repo", "레포"),
        ("Scripts", "스크립트"),
        ("Links", "링크"),
        ("Docs", "문서"),
        ("Explorer", "탐색기"),
    };

    #endregion

    #region Post-processing

    private static readonly System.Text.Json.JsonSerializerOptions s_projectCompareJson = new();

    /// <summary>
    /// Static, so one cache is shared by every workspace instance; keys compare case-insensitively,
    /// so paths that differ only in letter case share an entry.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> s_repoIconCache =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly TimeSpan ServerRepoNamesTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Every check compares by reference, so only this instance acts as the combined view; a real
    /// project that happens to be named "Home" is not treated as the sentinel.
    /// </summary>
    public static readonly IxronexProject AllProjectsSentinel =
        new IxronexProject { Name = "Home" };

    /// <summary>
    /// Repo paths are copied on the calling thread so the background task works on a snapshot
    /// rather than the live Projects collection; the scan itself is fire-and-forget.
    /// </summary>
    private void RunDocScan(int? take)
    {
        if (SelectedProject is null) return;

        // A null search text counts as empty, and the searching flag is true only when something
        // remains after trimming.
        var search = (_docSearchText ?? "").Trim();
        bool searching = search.Length > 0;

        List<string> repoPaths;
        // In the combined view, paths from every project are merged case-insensitively, so
        // C:\src\app listed in two projects is scanned once.
        if (SelectedProject == AllProjectsSentinel)
            repoPaths = [.. Projects
                .Where(p => p != AllProjectsSentinel)
                .SelectMany(p => p.RepoPaths)
                .Distinct(StringComparer.OrdinalIgnoreCase)];
        else
            repoPaths = [.. SelectedProject.RepoPaths];

        Task.Run(() =>
        {
            LoadDocs(
                repoPaths, search, searching, take);
        });
    }

    /// <summary>
    /// Returns null when there is no primary repo or its folder is gone, so RefreshLinks shows only
    /// the project's own links.
    /// </summary>
    private string GetLinksRepoPath()
    {
        var primary = SelectedProject?.PrimaryRepoPath;
        return primary is null || !Directory.Exists(primary) ? null : primary;
    }

    private void RefreshProjectMemo(IxronexProject project)
        => ProjectMemo?.Select(project, RepoItems, SelectedExplorerRepo);

    #endregion

    #region Links

    /// <summary>
    /// Rebuilds the list from scratch: the project's stored links come first, then repo-file links
    /// whose URL is not already present.
    /// </summary>
    private void RefreshLinks()
    {
        // Clearing before the guard leaves the list empty for no selection or the combined view.
        LinkItems.Clear();

        if (SelectedProject is null || SelectedProject == AllProjectsSentinel)
            return;

        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        foreach (IxronexLink link in SelectedProject.Links)
        {
            LinkItems.Add(new LinkItemViewModel(link));
            seen.Add(link.Url);
        }

        string repoPath = GetLinksRepoPath();
        if (repoPath is null) return;
        (List<IxronexLink> repoLinks, _) = _ixronexFileSvc.LoadRepoLinks(repoPath);
        foreach (IxronexLink link in repoLinks.Where(l => seen.Add(l.Url)))
            LinkItems.Add(new LinkItemViewModel(link));
    }

    /// <summary>
    /// Prefers the window bound to this view model, so dialogs attach to the right workspace when
    /// several are open; may still return null.
    /// </summary>
    private Window FindOwnerWindow()
    {
        if (Application.Current?.Windows is not null)
            foreach (Window w in Application.Current.Windows)
                if (w.DataContext == this) return w;
        return Application.Current?.MainWindow;
    }

    private void AddLink()
    {
        if (SelectedProject is null || SelectedProject == AllProjectsSentinel) return;

        // The dialog gets the project's repo paths so a link can be tied to one of its repos.
        var dlg = new AddLinkDialog(SelectedProject.RepoPaths)
        { Owner = FindOwnerWindow() };
        if (dlg.ShowDialog() != true) return;

        var link = new IxronexLink
        {
            Name = dlg.LinkName,
            Url = dlg.LinkUrl,
            Kind = dlg.LinkKind,
            RepoKey = dlg.LinkRepoKey,
            Path = dlg.LinkPath
        };

        // The new link is stored and saved before it is shown; it goes only into the project's
        // list, never into the repo file.
        SelectedProject.Links.Add(link);
        SaveProjectsSelf();
        LinkItems.Add(new LinkItemViewModel(link));
    }

    /// <summary>
    /// Name and URL go through the item's setters, while the other fields are written straight onto
    /// the model.
    /// </summary>
    private void EditLink(LinkItemViewModel vm)
    {
        if (SelectedProject is null || SelectedProject == AllProjectsSentinel) return;

        var dlg = new AddLinkDialog(SelectedProject.RepoPaths, vm.Model)
        { Owner = FindOwnerWindow() };
        if (dlg.ShowDialog() != true) return;

        vm.Name = dlg.LinkName;
        vm.Url = dlg.LinkUrl;
        vm.Model.Kind = dlg.LinkKind;
        vm.Model.RepoKey = dlg.LinkRepoKey;
        vm.Model.Path = dlg.LinkPath;

        // A link loaded from the repo file is not in the project list, so editing it adopts it
        // into the project's stored links.
        if (!SelectedProject.Links.Contains(vm.Model))
            SelectedProject.Links.Add(vm.Model);

        SaveProjectsSelf();
    }

    /// <summary>
    /// The item is always removed from view, but the file is saved only when the project held the
    /// link. A repo-file link comes back on the next refresh.
    /// </summary>
    private void DeleteLink(LinkItemViewModel vm)
    {
        if (SelectedProject is null || SelectedProject == AllProjectsSentinel) return;
        LinkItems.Remove(vm);
        if (SelectedProject.Links.Remove(vm.Model))
            SaveProjectsSelf();
    }

    /// <summary>
    /// Reorders the view, then rebuilds the project list in display order.
    /// </summary>
    public void MoveLink(LinkItemViewModel source, LinkItemViewModel target)
    {
        int srcIdx = LinkItems.IndexOf(source);
        int tgtIdx = LinkItems.IndexOf(target);
        if (srcIdx < 0 || tgtIdx < 0 || srcIdx == tgtIdx) return;

        LinkItems.Move(srcIdx, tgtIdx);

        // The expression is fully built before assignment, so Contains checks the old list and
        // repo-file links are not adopted. Display [A, R, B] with R from the repo file, after
        // moving B to 0, gives [B, A].
        SelectedProject.Links = [.. LinkItems.Select(i => i.Model)
            .Where(SelectedProject.Links.Contains)];
        SaveProjectsSelf();
    }

    #endregion

    #region Agent Settings

    /// <summary>
    /// Built fresh on each read; empty for no selection or the combined view. Two repos with the
    /// same folder name collapse into one key.
    /// </summary>
    public IReadOnlyList<string> CurrentProjectRepoKeys =>
        SelectedProject is not null && SelectedProject != AllProjectsSentinel
            ? [.. SelectedProject.RepoPaths
                .Select(GetRepoKey)
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.OrdinalIgnoreCase)]
            : [];

    /// <summary>
    /// Trailing separators are trimmed first, so "C:\src\app\" yields "app" rather than an empty
    /// string.
    /// </summary>
    private static string GetRepoKey(string repoPath) =>
        Path.GetFileName(repoPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

    private static string ResolveProjectRepoPath(IxronexProject project, string repoKey)
    {
        if (project is null || string.IsNullOrWhiteSpace(repoKey)) return null;
        // Matching is case-insensitive on the folder name; when two paths share a name, the
        // earlier one wins.
        return project.RepoPaths.FirstOrDefault(path =>
            string.Equals(GetRepoKey(path), repoKey, StringComparison.OrdinalIgnoreCase));
    }

    #endregion

    #region Instance State

    /// <summary>
    /// Loads the stored state, changes it and writes it all back, so fields this method does not
    /// touch are kept. The combined view is stored under the sentinel's name.
    /// </summary>
    private void SaveInstanceState()
    {
        InstanceState state = _config.LoadInstanceState();
        string projectName = SelectedProject == AllProjectsSentinel ? AllProjectsSentinel.Name : SelectedProject?.Name;
        state.LastProjectName = projectName;

        Guid desktopId = GetOwnDesktopId();
        // Guid.Empty means this window's desktop is unknown; then only the last project name is
        // saved.
        if (desktopId != Guid.Empty && projectName is not null)
        {
            string desktopName = _vdService.TryGetDesktopName(desktopId);
            // Migration runs on the state right before Touch records this desktop's project and
            // desktop name.
            DesktopProjectTracker.MigrateIfNeeded(state);
            DesktopProjectTracker.Touch(state.DesktopProjects, desktopId.ToString(), projectName, desktopName);
        }

        _config.SaveInstanceState(state);
    }

    /// <summary>이 창의 bounds를 데스크톱 GUID 키로 영속화합니다.</summary>
    public void SaveDesktopBinding(double left, double top, double width, double height, WindowState state)
    {
        Guid desktopId = GetOwnDesktopId();
        if (desktopId == Guid.Empty) return;

        string desktopName = _vdService.TryGetDesktopName(desktopId);
        // State is reloaded just before writing, so other saved fields survive, and the entry for
        // this desktop's GUID is replaced whole.
        InstanceState instanceState = _config.LoadInstanceState();
        instanceState.DesktopWindowBounds[desktopId.ToString()] = new DesktopWindowBounds
        {
            DesktopName = desktopName,
            Left = left,
            Top = top,
            Width = width,
            Height = height,
            State = state,
        };
        _config.SaveInstanceState(instanceState);
        // Logs only the first eight characters of the desktop GUID.
        LogService.Log("Desktop", $"bounds 저장: {desktopId.ToString()[..8]} @ ({left},{top}) {width}×{height}");
    }

    /// <summary>이 창이 바인딩된 데스크톱의 저장된 bounds를 반환합니다(없으면 null).</summary>
    public DesktopWindowBounds GetOwnDesktopBounds()
    {
        Guid desktopId = GetOwnDesktopId();
        if (desktopId == Guid.Empty) return null;
        // Reads the stored configuration again on each call rather than caching it.
        InstanceState state = _config.LoadInstanceState();
        return state.DesktopWindowBounds.TryGetValue(desktopId.ToString(), out DesktopWindowBounds b) ? b : null;
    }

    #endregion

    #region Repo Commands

    // ── Helper: null-safe repo-targeting ──────────────────────────────────────

    /// <summary>param가 RepoItemViewModel이면 해당 항목만, 아니면 전체 목록에 action 실행.</summary>
    private void ExecuteOnSelectedOrParam(object param, Action<RepoItemViewModel> action)
    {
        // Any parameter that is not a repo item, including null, runs the action on every
        // RepoItems entry, not on a selection.
        if (param is RepoItemViewModel singleRepo)
            action(singleRepo);
        else
        {
            foreach (RepoItemViewModel item in RepoItems)
                action(item);
        }
    }

    #endregion

    #region Project Links & Agents

    private void OpenProjectLink(IxronexLink link)
    {
        // "repo-path" links (case-insensitive) point to a file inside a local repo, found by
        // matching RepoKey against the project's repo folder names.
        if (string.Equals(link.Kind, "repo-path", StringComparison.OrdinalIgnoreCase))
        {
            string repoPath = ResolveProjectRepoPath(SelectedProject, link.RepoKey);
            if (repoPath is null || string.IsNullOrWhiteSpace(link.Path))
            {
                StatusText = "링크의 로컬 레포를 찾을 수 없습니다: " + link.Name;
                return;
            }

            // GetFullPath collapses ".." segments; repo C:\src\app with path docs\readme.md gives
            // C:\src\app\docs\readme.md.
            string fullPath = Path.GetFullPath(Path.Combine(repoPath, link.Path));
            if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
            {
                StatusText = "링크 대상이 없습니다: " + fullPath;
                return;
            }

            // Shell execute opens the file or folder with its associated handler.
            Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
            return;
        }

        OpenUrlOnCurrentDesktop(link.Url);
    }

    /// <summary>
    /// When a browser window is already here, a plain shell open is used. Otherwise it tries a new
    /// browser window moved onto this desktop, and falls back to the shell open if that fails.
    /// </summary>
    private void OpenUrlOnCurrentDesktop(string url)
    {
        if (HasBrowserOnCurrentDesktop())
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            return;
        }

        if (!TryOpenInNewBrowserWindow(url))
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }

    /// <summary>
    /// The OS cloaks windows on other virtual desktops, so a visible, uncloaked browser window
    /// stands for one on the current desktop.
    /// </summary>
    private static bool HasBrowserOnCurrentDesktop()
    {
        bool found = false;
        Win32Api.EnumWindows((hWnd, _) =>
        {
            if (!Win32Api.IsWindowVisible(hWnd)) return true;
            if (Win32Api.IsWindowCloaked(hWnd)) return true;

            string proc = Win32Api.GetProcessName(hWnd).ToLowerInvariant();
            if (Array.IndexOf(_browserProcessNames, proc) < 0) return true;

            found = true;
            // Returning false stops enumeration at the first match.
            return false;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Reads the user's http handler ProgId, then that ProgId's open command. Any exception returns
    /// false, so the caller falls back to a plain shell open.
    /// </summary>
    private bool TryOpenInNewBrowserWindow(string url)
    {
        try
        {
            // HKCU\...\Shell\Associations\UrlAssociations\http\UserChoice → ProgId (Win11)
            // HKCR\shell\open\command 에서 exe 경로 추출
            string progId = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice",
                "ProgId", null) as string;

            if (string.IsNullOrEmpty(progId)) return false;

            string cmd = Microsoft.Win32.Registry.GetValue(
                $@"HKEY_CLASSES_ROOT\{progId}\shell\open\command", "", null) as string;

            if (string.IsNullOrEmpty(cmd)) return false;

            // A quoted command yields the text inside the first quotes; otherwise the text before
            // the first space. An unmatched quote makes the range throw, which is caught and
            // returns false.
            string exe = cmd.StartsWith('"')
                ? cmd[1..cmd.IndexOf('"', 1)]
                : cmd.Split(' ')[0];

            if (!File.Exists(exe)) return false;

            string proc = Path.GetFileNameWithoutExtension(exe).ToLowerInvariant();
            // Goes on only when the default handler's executable name is in the known browser
            // list.
            if (Array.IndexOf(_browserProcessNames, proc) < 0) return false;

            // Handles are captured before launch so the new window can be told apart afterwards.
            HashSet<IntPtr> existing = GetAllBrowserHwnds();
            Guid currentDesktopId = _vdService.GetCurrentDesktopId();

            // ArgumentList passes the URL as its own argument with no quoting; it requires
            // UseShellExecute to be false.
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                ArgumentList = { "--new-window", url },
                UseShellExecute = false,
            });

            // The move runs fire-and-forget and is skipped when the current desktop is unknown.
            if (currentDesktopId != Guid.Empty)
                _ = MoveNewBrowserWindowToDesktopAsync(existing, currentDesktopId);

            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Includes hidden windows too, so no browser window that existed before the launch counts as
    /// new.
    /// </summary>
    private static HashSet<IntPtr> GetAllBrowserHwnds()
    {
        HashSet<IntPtr> result = [];
        Win32Api.EnumWindows((hWnd, _) =>
        {
            string proc = Win32Api.GetProcessName(hWnd).ToLowerInvariant();
            if (Array.IndexOf(_browserProcessNames, proc) >= 0)
                result.Add(hWnd);
            return true;
        }, IntPtr.Zero);
        return result;
    }

    private async Task MoveNewBrowserWindowToDesktopAsync(HashSet<IntPtr> existingHwnds, Guid targetDesktopId)
    {
        // Polls 15 times at 200 ms, about three seconds in all, then gives up silently.
        for (int attempt = 0; attempt < 15; attempt++)
        {
            await Task.Delay(200);

            bool moved = false;
            Win32Api.EnumWindows((hWnd, _) =>
            {
                if (existingHwnds.Contains(hWnd)) return true;

                string proc = Win32Api.GetProcessName(hWnd).ToLowerInvariant();
                // Every new visible browser window found in one pass is moved before the loop
                // stops.
                if (Array.IndexOf(_browserProcessNames, proc) >= 0 && Win32Api.IsWindowVisible(hWnd))
                {
                    _vdService.TryMoveWindowToDesktop(hWnd, targetDesktopId);
                    moved = true;
                }
                return true;
            }, IntPtr.Zero);

            if (moved) break;
        }
    }

    private static readonly string[] _docExcludeDirs =
    {
        "node_modules", "bin", "obj", ".vs", ".git",
    };

    /// <summary>
    /// Compared exactly against lowercased process names.
    /// </summary>
    private static readonly string[] _browserProcessNames =
    {
        "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc",
    };

    #endregion

    #region Event Unsubscription

    /// <summary>
    /// These events are static and would keep this view model reachable, so handlers must be
    /// removed on teardown.
    /// </summary>
    private void UnsubscribeExternalChangeEvents()
    {
        IxronexFileService.LinksChanged -= OnExternalLinksChanged;
        IxronexFileService.ScriptsChanged -= OnExternalScriptsChanged;
        ConfigService.ProjectsChanged -= OnExternalProjectsChanged;
        ConfigService.PathsChanged -= OnExternalPathsChanged;
        ConfigService.GlobalScriptsChanged -= OnExternalGlobalScriptsChanged;
        ConfigService.SettingsChanged -= OnExternalSettingsChanged;
    }

    private void UnsubscribeMonitorStatusChanged()
    {
        _monitor.RepoStatusChanged -= OnMonitorStatusChanged;
    }

    private void UnsubscribeMonitorRefreshStarted()
    {
        _monitor.RepoRefreshStarted -= OnMonitorRefreshStarted;
    }

    private void SwitchToProjectByName(string name)
    {
        // Exact, case-sensitive match with the first hit taken; does nothing if there is no match
        // or the command is null.
        IxronexProject project = Projects.FirstOrDefault(p => p.Name == name);
        if (project is not null)
            SwitchToProjectCommand?.Execute(project);
    }

    private void UnsubscribePipeRepoScriptsChanged()
    {
        IxronexPipeServer.RepoScriptsChanged -= OnPipeRepoScriptsChanged;
    }

    #endregion

    #region Toolbar Commands

    private void SelectAndFetchRepo(object param)
    {
        if (param is not RepoItemViewModel repo) return;

        // Clears every flag first so only the chosen repo ends up selected.
        foreach (RepoItemViewModel item in RepoItems)
            item.IsSelected = false;
        repo.IsSelected = true;
        FetchSingleRepo(repo);
    }

    private void OpenRepoInTerminal(object param)
    {
        ExecuteOnSelectedOrParam(param, repo => _extApp.OpenInWindowsTerminal(repo.Path, repo.Name));
    }

    private void OpenRepoInVSCode(object param)
    {
        ExecuteOnSelectedOrParam(param, repo => _extApp.OpenInVSCode(repo.Path));
    }

    private void OpenRepoInExplorer(object param)
    {
        ExecuteOnSelectedOrParam(param, repo => _extApp.OpenInExplorer(repo.Path));
    }

    private void CopyRepoPath(object param)
    {
        // With no repo parameter, each call replaces the clipboard, so only the last repo's path
        // remains.
        ExecuteOnSelectedOrParam(param, repo => Clipboard.SetText(repo.Path));
    }

    private void SyncRepos(object param)
    {
        ExecuteOnSelectedOrParam(param, SyncRepo);
    }

    private void OpenClaude(object param)
    {
        ExecuteOnSelectedOrParam(param, repo => RememberRepoAgentAndOpen("Claude", repo));
    }

    private void ResumeClaude(object param)
    {
        // Records the default agent as last used, then resumes it directly.
        ExecuteOnSelectedOrParam(param, repo =>
        {
            RememberRepoAgent("Claude");
            _extApp.OpenClaudeInWT(repo.Path);
        });
    }

    private void OpenCodex(object param)
    {
        ExecuteOnSelectedOrParam(param, repo => RememberRepoAgentAndOpen("Codex", repo));
    }

    private void OpenCellDev(object param)
    {
        ExecuteOnSelectedOrParam(param, repo => RememberRepoAgentAndOpen("CellDev", repo));
    }

    private void OpenLastAgent(object param)
    {
        ExecuteOnSelectedOrParam(param, repo => OpenLastRepoAgent(repo));
    }

    private void DispatchClipboardToClaude(object param)
    {
        ExecuteOnSelectedOrParam(param, repo =>
        {
            // The clipboard is read per repo; blank text skips the dispatch silently.
            string text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            if (!string.IsNullOrWhiteSpace(text))
                _extApp.DispatchToClaudeInWT(repo.Path, text);
        });
    }

    private void DispatchClipboardToCodex(object param)
    {
        ExecuteOnSelectedOrParam(param, repo =>
        {
            string text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            if (!string.IsNullOrWhiteSpace(text))
                _extApp.DispatchToCodexInWT(repo.Path, text);
        });
    }

    private void DispatchClipboardToCellDev(object param)
    {
        ExecuteOnSelectedOrParam(param, repo =>
        {
            string text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            if (!string.IsNullOrWhiteSpace(text))
                _extApp.DispatchToCellDevInWT(repo.Path, text);
        });
    }

    private void SyncRepoByGit(object param)
    {
        ExecuteOnSelectedOrParam(param, repo => _extApp.SyncRepoByGitInWT(repo.Path));
    }

    private void SyncViaClaude(object param)
    {
        ExecuteOnSelectedOrParam(param, repo => RememberRepoAgentAndSync("Claude", repo));
    }

    private void SyncViaCodex(object param)
    {
        ExecuteOnSelectedOrParam(param, repo => RememberRepoAgentAndSync("Codex", repo));
    }

    private void SyncViaCellDev(object param)
    {
        ExecuteOnSelectedOrParam(param, repo => RememberRepoAgentAndSync("CellDev", repo));
    }

    private void SyncViaLastAgent(object param)
    {
        ExecuteOnSelectedOrParam(param, repo => SyncViaLastRepoAgent(repo));
    }

    private void RememberRepoAgentAndOpen(string agent, RepoItemViewModel repo)
    {
        // Normalized once so the stored value and the launched agent always agree.
        string normalized = NormalizeRepoAgent(agent);
        RememberRepoAgent(normalized);
        OpenRepoAgent(normalized, repo);
    }

    private void OpenLastRepoAgent(RepoItemViewModel repo)
    {
        OpenRepoAgent(NormalizeRepoAgent(_settings.LastRepoAgent), repo);
    }

    private void RememberRepoAgentAndSync(string agent, RepoItemViewModel repo)
    {
        string normalized = NormalizeRepoAgent(agent);
        RememberRepoAgent(normalized);
        SyncViaRepoAgent(normalized, repo);
    }

    /// <summary>
    /// Writes settings and raises notices only when the normalized value actually changes.
    /// </summary>
    private void RememberRepoAgent(string agent)
    {
        string normalized = NormalizeRepoAgent(agent);
        if (string.Equals(_settings.LastRepoAgent, normalized, StringComparison.Ordinal)) return;

        _settings.LastRepoAgent = normalized;
        _config.SaveSettings(_settings);
        NotifyLastRepoAgentChanged();
    }

    private void SyncViaLastRepoAgent(RepoItemViewModel repo)
    {
        SyncViaRepoAgent(NormalizeRepoAgent(_settings.LastRepoAgent), repo);
    }

    private void OpenRepoAgent(string agent, RepoItemViewModel repo)
    {
        // Normalizing again sends null or unknown values to the default branch.
        switch (NormalizeRepoAgent(agent))
        {
            case "Codex":
                _extApp.OpenCodexInWT(repo.Path);
                break;
            case "CellDev":
                _extApp.OpenCellDevInWT(repo.Path);
                break;
            default:
                _extApp.OpenClaudeInWT(repo.Path);
                break;
        }
    }

    private void SyncViaRepoAgent(string agent, RepoItemViewModel repo)
    {
        switch (NormalizeRepoAgent(agent))
        {
            case "Codex":
                _extApp.SyncViaCodexInWT(repo.Path);
                break;
            case "CellDev":
                _extApp.SyncViaCellDevInWT(repo.Path);
                break;
            default:
                _extApp.SyncViaClaudeInWT(repo.Path);
                break;
        }
    }

    private static string NormalizeRepoAgent(string agent)
    {
        // Matching is case-sensitive, so "codex" falls through to the default agent.
        return agent switch
        {
            "Codex" => "Codex",
            "CellDev" => "CellDev",
            _ => "Claude",
        };
    }

    /// <summary>
    /// Raises all three flags so every agent selector refreshes together.
    /// </summary>
    private void NotifyLastRepoAgentChanged()
    {
        OnPropertyChanged(nameof(IsClaudeRepoAgentSelected));
        OnPropertyChanged(nameof(IsCodexRepoAgentSelected));
        OnPropertyChanged(nameof(IsCellDevRepoAgentSelected));
    }

    private void ExecuteSyncAllViaClaude(object a) => SyncAllViaClaude();

    private bool CanSyncAll(object a) => RepoItems.Count > 0;

    #endregion

    #region Independent Toolbar Commands

    private void ExecuteTakeSnapshot(object a) => TakeSnapshot();

    #endregion

    #region Project Management

    private void ExecuteAddProject(object a) => AddProject();

    private void ExecuteDeleteProject(object p) => DeleteProject(p as IxronexProject);

    /// <summary>
    /// Falls back to the current selection when the parameter is not a project; false for nothing
    /// or the combined view.
    /// </summary>
    private bool CanDeleteProject(object p) =>
        (p as IxronexProject ?? SelectedProject) is { } q && q != AllProjectsSentinel;

    /// <summary>
    /// -1 moves toward the top of the list, +1 toward the bottom.
    /// </summary>
    private void ExecuteMoveProjectUp(object p) => MoveProject(p as IxronexProject, -1);

    private bool CanMoveProjectUp(object p) => CanMoveProject(p as IxronexProject, -1);

    private void ExecuteMoveProjectDown(object p) => MoveProject(p as IxronexProject, +1);

    private bool CanMoveProjectDown(object p) => CanMoveProject(p as IxronexProject, +1);

    private void ExecuteOpenProjectOrder(object a) => OpenProjectOrderDialog();

    private void ExecuteSelectProject(object p)
    {
        // Non-project parameters are ignored.
        if (p is IxronexProject proj)
            SelectedProject = proj;
    }

    #endregion

    #region Repo Management

    private void ExecuteAddRepo(object a) => AddRepo();

    private bool CanAddRepo(object a) =>
        SelectedProject is not null && SelectedProject != AllProjectsSentinel;

    private void ExecuteRemoveRepo(object param) => RemoveRepo(param as RepoItemViewModel);

    private void ExecuteCleanWorktrees(object param) => CleanWorktrees(param as RepoItemViewModel);

    #endregion

    #region Navigation & Utilities

    private void ExecuteOpenWindowArranger(object a) => OpenWindowArranger();

    #endregion

    #region Script Execution

    private void ExecuteRunScript(object param) => RunScript(param as ScriptItemViewModel);

    private void ExecuteRefreshStatus(object a) => RefreshFullStatus();

    /// <summary>
    /// Uses the project's stored paths rather than RepoItems, titling each tab with the path's last
    /// segment.
    /// </summary>
    private void OpenAllReposInTerminal(object a)
    {
        if (SelectedProject is null) return;
        foreach (string repoPath in SelectedProject.RepoPaths)
            _extApp.OpenInWindowsTerminal(repoPath, Path.GetFileName(repoPath));
    }

    /// <summary>
    /// A null project makes the comparison false, so the command is disabled.
    /// </summary>
    private bool CanOpenAllReposInTerminal(object a) => SelectedProject?.RepoPaths.Count > 0;

    private void ExecutePullAll(object a) => PullAll();

    private bool CanPullAll(object a) => RepoItems.Count > 0;

    private void ExecuteToggleFavorite(object param) => ToggleFavorite(param as RepoItemViewModel);

    private void ExecuteOpenProjectInVSCode(object a)
    {
        if (SelectedProject is null) return;
        // Passes the project name along with all its repo paths in one call.
        _extApp.OpenProjectInVSCode(SelectedProject.Name, SelectedProject.RepoPaths);
    }

    private void ExecuteOpenSettings(object a) => OpenSettings();

    #endregion
}
