using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

/// <summary>
/// Home dashboard and terminals sidebar of one main window: the project cards grouped like the
/// home kanban, today's working time per project, tabs open on other devices, this window's
/// desktop terminals grouped by project, and the sync status line. Scan and tab events arrive on
/// background threads and are applied on the UI thread; while the window's desktop is hidden
/// (cloaked) the terminal view is only marked stale and rebuilt when it shows again.
/// </summary>
public class DashboardViewModel : BaseViewModel
{
    /// <summary>Home group of projects without a group.</summary>
    private const string OtherGroup = "기타";

    private readonly GitIxronexService _gitIxronex;
    private readonly AllTerminalStore _allTerminalStore;
    private readonly ProjectTimeTrackerService _timeTracker;
    private readonly DispatcherTimer _minuteTimer;

    private List<HomeProjectCardViewModel> _cards = new();
    private List<string> _groupOrder = new();
    private List<string> _currentDesktopRepos = new();
    private IReadOnlyList<DesktopTerminalInfo> _lastScan = Array.Empty<DesktopTerminalInfo>();
    private IReadOnlyList<TerminalTab> _lastTabs = Array.Empty<TerminalTab>();
    private volatile bool _scanStale;
    private string _ownDesktopId = "";
    private nint _ownHandle;
    private string _syncStatusText = "";
    private string _todayTotalDisplay = "";

    public DashboardViewModel(GitIxronexService gitIxronex, TerminalMonitorService terminalMonitor,
        IxronexTabService tabService, ConfigService config, TerminalMemoService memoService,
        TerminalSessionHistoryService historyService, AllTerminalStore allTerminalStore)
    {
        _gitIxronex = gitIxronex;
        MemoService = memoService;
        HistoryService = historyService;
        _allTerminalStore = allTerminalStore;
        _timeTracker = new ProjectTimeTrackerService(ProjectTimeTrackerService.DefaultPath);

        ShowAllTerminalsCommand = new RelayCommand(_ => ShowAllTerminals());
        FocusTerminalCommand = new RelayCommand(p => { if (p is TerminalTabViewModel t) _ = FocusTerminalAsync(t); });
        OpenContinueItemCommand = new RelayCommand(p =>
        {
            if (p is CrossDeviceContinueItemViewModel item && !string.IsNullOrEmpty(item.Project))
                SwitchToProjectByName?.Invoke(item.Project);
        });

        // Working time keeps growing between tab events, and the continue list has no push
        // channel, so both are refreshed once a minute.
        _minuteTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _minuteTimer.Tick += (_, _) =>
        {
            SampleWorkingTime(_lastTabs);
            UpdateTimeViews();
            _ = RefreshContinueItemsAsync();
        };
        _minuteTimer.Start();
    }

    /// <summary>Window that owns the windows opened from here.</summary>
    public Func<Window>? OwnerProvider { get; init; }

    /// <summary>Opens a project by its name (home cards, continue list).</summary>
    public Action<string>? SwitchToProjectByName { get; init; }

    public TerminalSessionHistoryService HistoryService { get; }
    public TerminalMemoService MemoService { get; }

    /// <summary>Opens a window listing every terminal of the last scan, on all desktops.</summary>
    public RelayCommand ShowAllTerminalsCommand { get; }

    /// <summary>Brings the terminal of a sidebar row to the front (parameter: TerminalTabViewModel).</summary>
    public RelayCommand FocusTerminalCommand { get; }

    /// <summary>Opens the project of a continue-list row (parameter: CrossDeviceContinueItemViewModel).</summary>
    public RelayCommand OpenContinueItemCommand { get; }

    /// <summary>Home kanban: the configured groups in order, other groups, then "기타".</summary>
    public ObservableCollection<HomeProjectGroupViewModel> HomeProjectGroups { get; } = new();

    /// <summary>Today's working time per project, longest first.</summary>
    public ObservableCollection<ProjectTimeBarViewModel> ProjectTimeBars { get; } = new();

    /// <summary>Tabs open on other devices.</summary>
    public ObservableCollection<CrossDeviceContinueItemViewModel> ContinueItems { get; } = new();

    /// <summary>This window's desktop terminals, grouped by project; the current project first.</summary>
    public ObservableCollection<TerminalProjectGroupViewModel> TerminalGroups { get; } = new();

    public bool HasProjectTime => ProjectTimeBars.Count > 0;
    public bool HasContinueItems => ContinueItems.Count > 0;

    /// <summary>Total working time of today over all projects.</summary>
    public string TodayTotalDisplay
    {
        get => _todayTotalDisplay;
        private set => SetProperty(ref _todayTotalDisplay, value);
    }

    /// <summary>Progress or result of the last sync-all run; empty before the first one.</summary>
    public string SyncStatusText
    {
        get => _syncStatusText;
        private set => SetProperty(ref _syncStatusText, value);
    }

    // ── Own window and desktop ──────────────────────────────────────

    public void SetOwnDesktopId(string desktopId)
    {
        _ownDesktopId = desktopId ?? "";
        RunOnUi(RebuildTerminalView);
    }

    public void SetOwnHandle(nint hwnd) => _ownHandle = hwnd;

    /// <summary>True while this window sits on a virtual desktop that is not shown.</summary>
    public bool IsOwnDesktopCloaked() => _ownHandle != 0 && Win32Api.IsWindowCloaked(_ownHandle);

    /// <summary>The selected project's repo paths; their terminals are listed first.</summary>
    public void UpdateCurrentDesktopRepos(List<string> repoPaths)
    {
        _currentDesktopRepos = repoPaths.ToList();
        RunOnUi(RebuildTerminalView);
    }

    // ── Terminal events (background threads) ───────────────────────

    public void OnDesktopTerminalsChanged(IReadOnlyList<DesktopTerminalInfo> desktops)
    {
        _lastScan = desktops;
        if (IsOwnDesktopCloaked())
        {
            _scanStale = true;
            return;
        }
        RunOnUi(RebuildTerminalView);
    }

    public void OnTerminalTabsChanged(IReadOnlyList<TerminalTab> tabs)
    {
        _lastTabs = tabs;
        MemoService.UpdateFromTabs(tabs);
        SampleWorkingTime(tabs);
        RunOnUi(UpdateTimeViews);
    }

    /// <summary>Rebuilds the terminal view from the last scan if it was skipped while hidden.</summary>
    public void RefreshScanViewIfStale()
    {
        if (!_scanStale) return;
        _scanStale = false;
        RunOnUi(RebuildTerminalView);
    }

    // ── Sync status ─────────────────────────────────────────────────

    public void OnSyncStarted(IEnumerable<string> repoNames)
    {
        var names = repoNames.ToList();
        SyncStatusText = $"⇅ 동기화 중… ({names.Count}개 레포)";
    }

    public void OnSyncComplete(bool hasFailures)
    {
        SyncStatusText = hasFailures
            ? $"⚠ 동기화 완료 — 실패 있음 ({DateTime.Now:HH:mm})"
            : $"✔ 동기화 완료 ({DateTime.Now:HH:mm})";
    }

    // ── Notes ───────────────────────────────────────────────────────

    /// <summary>Saves a terminal note and marks it in that session's history.</summary>
    public void SaveNote(string sessionKey, string text)
    {
        MemoService.SetNote(sessionKey, text);
        var session = HistoryService.FindByBaseTitle(sessionKey);
        if (session != null && !string.IsNullOrWhiteSpace(text))
            HistoryService.RecordNote(session.TabId, text);
    }

    // ── Home ────────────────────────────────────────────────────────

    /// <summary>Reloads what the home screen shows: card stats, working time, the continue list.</summary>
    public async Task RefreshAsync()
    {
        UpdateTimeViews();
        var statTasks = _cards.Select(c => c.RefreshStatsAsync()).ToList();
        await RefreshContinueItemsAsync();
        try { await Task.WhenAll(statTasks); }
        catch (Exception ex) { LogService.Error("Dashboard.Stats", ex); }
    }

    /// <summary>Rebuilds the project cards (keeping the cards of projects already shown) and the groups.</summary>
    public void UpdateHomeProjectCards(List<IxronexProject> projects, List<string> groupOrder)
    {
        var old = _cards.ToDictionary(c => c.Project);
        _cards = projects.Select(p => old.TryGetValue(p, out var card) ? card : new HomeProjectCardViewModel(p)).ToList();
        foreach (var card in _cards)
            card.TodayTime = _timeTracker.GetToday(card.Project.Name);
        RebuildHomeProjectGroups(null, groupOrder);
        foreach (var card in _cards.Where(c => !old.ContainsKey(c.Project)))
            _ = card.RefreshStatsAsync();
        UpdateTimeViews();
    }

    /// <summary>
    /// Regroups the cards by project group. With projects given, only their cards are shown (in
    /// that order); null keeps the current cards. Configured groups are shown even when empty so
    /// projects can be dragged into them.
    /// </summary>
    public void RebuildHomeProjectGroups(List<IxronexProject>? projects, List<string> groupOrder)
    {
        _groupOrder = groupOrder.ToList();
        if (projects != null)
        {
            var byProject = _cards.ToDictionary(c => c.Project);
            _cards = projects.Select(p => byProject.TryGetValue(p, out var card) ? card : new HomeProjectCardViewModel(p)).ToList();
        }

        var groups = new List<HomeProjectGroupViewModel>();
        HomeProjectGroupViewModel GroupFor(string name)
        {
            var group = groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
            if (group == null) groups.Add(group = new HomeProjectGroupViewModel(name));
            return group;
        }

        foreach (var name in _groupOrder.Where(n => !string.IsNullOrWhiteSpace(n)))
            GroupFor(name);
        foreach (var card in _cards)
            GroupFor(string.IsNullOrWhiteSpace(card.Project.Group) ? OtherGroup : card.Project.Group!).Projects.Add(card);
        // "기타" goes last and is always there, as the drop target that clears a project's group.
        var other = GroupFor(OtherGroup);
        groups.Remove(other);
        groups.Add(other);

        HomeProjectGroups.Clear();
        foreach (var group in groups) HomeProjectGroups.Add(group);
    }

    private async Task RefreshContinueItemsAsync()
    {
        if (!_gitIxronex.IsConfigured)
        {
            if (ContinueItems.Count > 0) { ContinueItems.Clear(); OnPropertyChanged(nameof(HasContinueItems)); }
            return;
        }
        try
        {
            var result = await _gitIxronex.GetDevicesStatusAsync();
            if (!result.Success || result.Data == null) return;
            // Other devices only; asking tabs first, then working, then the rest.
            var items = result.Data
                .Where(d => !string.Equals(d.DeviceName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(d => d.Tabs.Select(t => new CrossDeviceContinueItemViewModel(d.DeviceName, t)))
                .OrderBy(i => i.State switch { "asking" => 0, "working" => 1, _ => 2 })
                .Take(20)
                .ToList();
            ContinueItems.Clear();
            foreach (var item in items) ContinueItems.Add(item);
            OnPropertyChanged(nameof(HasContinueItems));
        }
        catch (Exception ex) { LogService.Error("Dashboard.Continue", ex); }
    }

    // ── Working time ────────────────────────────────────────────────

    /// <summary>Adds working time to every project that has a working agent tab.</summary>
    private void SampleWorkingTime(IReadOnlyList<TerminalTab> tabs)
    {
        var cards = _cards;
        var active = tabs
            .Where(t => t.IsWorking || t.IsCompacting)
            .Select(t => ProjectNameForRepo(cards, t.Project))
            .Where(name => name != null)
            .Select(name => name!);
        _timeTracker.Sample(active, DateTime.UtcNow);
    }

    private void UpdateTimeViews()
    {
        var today = _timeTracker.GetTodayAll();
        var total = today.Aggregate(TimeSpan.Zero, (sum, kv) => sum + kv.Value);
        ProjectTimeBars.Clear();
        foreach (var (name, time) in today)
        {
            var accent = _cards.FirstOrDefault(c => c.Project.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.AccentColor ?? "";
            ProjectTimeBars.Add(new ProjectTimeBarViewModel(name, time, total.TotalSeconds, accent));
        }
        foreach (var card in _cards)
            card.TodayTime = _timeTracker.GetToday(card.Project.Name);
        TodayTotalDisplay = total > TimeSpan.Zero ? ProjectTimeTrackerService.FormatTime(total) : "";
        OnPropertyChanged(nameof(HasProjectTime));
    }

    /// <summary>
    /// The project a terminal belongs to: the project with a repo folder of that name, or a
    /// project of that name; null when none matches.
    /// </summary>
    private static string? ProjectNameForRepo(IReadOnlyList<HomeProjectCardViewModel> cards, string repo)
    {
        if (string.IsNullOrWhiteSpace(repo)) return null;
        foreach (var card in cards)
            if (card.Project.RepoPaths.Any(p => string.Equals(Path.GetFileName(p.TrimEnd('\\', '/')), repo, StringComparison.OrdinalIgnoreCase)))
                return card.Project.Name;
        return cards.FirstOrDefault(c => string.Equals(c.Project.Name, repo, StringComparison.OrdinalIgnoreCase))?.Project.Name;
    }

    // ── Terminal view ───────────────────────────────────────────────

    private void RebuildTerminalView()
    {
        var scan = _lastScan;
        var currentRepoKeys = _currentDesktopRepos
            .Select(p => Path.GetFileName(p.TrimEnd('\\', '/')))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // This window's desktop only; with its id unknown, every terminal.
        var mine = scan
            .Where(t => _ownDesktopId.Length == 0 || string.Equals(t.DesktopId, _ownDesktopId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var groups = mine
            .GroupBy(t => ProjectNameForRepo(_cards, t.Repo) ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var group = new TerminalProjectGroupViewModel(g.Key);
                foreach (var t in g.OrderBy(t => t.WtHwndHex, StringComparer.Ordinal))
                    group.Tabs.Add(new TerminalTabViewModel(t, MemoService.GetNote(t.BaseTitle)));
                return (Group: group, Current: g.Any(t => currentRepoKeys.Contains(t.Repo)));
            })
            .OrderByDescending(x => x.Current)
            .ThenBy(x => x.Group.IsNoProject)
            .ThenBy(x => x.Group.ProjectName, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Group)
            .ToList();

        TerminalGroups.Clear();
        foreach (var group in groups) TerminalGroups.Add(group);
    }

    private async Task FocusTerminalAsync(TerminalTabViewModel row)
    {
        var session = _allTerminalStore.Current.FirstOrDefault(s => s.TabId == row.Terminal.TabId);
        if (session == null) return;
        try
        {
            var result = await TerminalSlotActivation.ActivateAsync(session, _allTerminalStore, CancellationToken.None);
            if (!result.Activated)
                LogService.Log("Dashboard", $"focus terminal failed tab={row.Terminal.TabId} reason={result.Reason}");
        }
        catch (Exception ex) { LogService.Error("Dashboard.Focus", ex); }
    }

    // ── All terminals window ────────────────────────────────────────

    private void ShowAllTerminals()
    {
        var rows = _lastScan
            .OrderBy(t => t.DesktopName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Repo, StringComparer.OrdinalIgnoreCase)
            .Select(t => new DeviceTerminalRowViewModel(t))
            .ToList();

        var view = new ListCollectionView(rows);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DeviceTerminalRowViewModel.DesktopName)));

        var list = new ListView { ItemsSource = view, BorderThickness = new Thickness(0) };
        var grid = new GridView();
        grid.Columns.Add(new GridViewColumn { Header = "", DisplayMemberBinding = new Binding(nameof(DeviceTerminalRowViewModel.StateGlyph)), Width = 28 });
        grid.Columns.Add(new GridViewColumn { Header = "터미널", DisplayMemberBinding = new Binding(nameof(DeviceTerminalRowViewModel.DisplayTitle)), Width = 260 });
        grid.Columns.Add(new GridViewColumn { Header = "레포", DisplayMemberBinding = new Binding(nameof(DeviceTerminalRowViewModel.Repo)), Width = 140 });
        grid.Columns.Add(new GridViewColumn { Header = "경과", DisplayMemberBinding = new Binding(nameof(DeviceTerminalRowViewModel.ElapsedDisplay)), Width = 90 });
        grid.Columns.Add(new GridViewColumn { Header = "PID", DisplayMemberBinding = new Binding(nameof(DeviceTerminalRowViewModel.PsPid)), Width = 70 });
        list.View = grid;
        var header = new FrameworkElementFactory(typeof(TextBlock));
        header.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        header.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        header.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 8, 0, 2));
        list.GroupStyle.Add(new GroupStyle { HeaderTemplate = new DataTemplate { VisualTree = header } });

        var content = rows.Count == 0
            ? (UIElement)new TextBlock { Text = "감지된 터미널이 없습니다.", Margin = new Thickness(16) }
            : list;
        var window = new Window
        {
            Title = $"모든 터미널 ({rows.Count})",
            Content = content,
            Width = 640,
            Height = 520,
            Owner = OwnerProvider?.Invoke(),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // The elapsed column depends on the clock, so it is refreshed while the window is open.
        var tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        tick.Tick += (_, _) => rows.ForEach(r => r.NotifyElapsedChanged());
        window.Closed += (_, _) => tick.Stop();
        tick.Start();
        window.Show();
    }

    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        if (dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
