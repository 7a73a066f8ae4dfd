/*
 * Hosts the workspace's main window: it builds and loads the WorkspaceViewModel, binds it as
 * DataContext, and turns keyboard shortcuts, window deactivation, tab switches and project
 * switches into view-model commands or immediate saves of pending markdown edits. Once the native
 * handle exists, it moves the window to a requested virtual desktop, restores its bounds before it
 * is shown, and hooks the window procedure for background erase, caption hit testing and display
 * changes. After Loaded, changes to view-model collections, collapse state and mode feed one
 * coalesced dispatcher pass that recalculates the left panel's rows and switches between wide and
 * narrow row heights when the computed mode differs.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using Ixronex.Helpers;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.ViewModels;
using static Ixronex.Helpers.Win32Api;

namespace Ixronex;

public partial class MainWindow : HandyControl.Controls.Window
{
    /// <summary>
    /// Created once in the constructor and used as DataContext; every handler in this class reads
    /// and drives the workspace through it.
    /// </summary>
    private readonly WorkspaceViewModel _vm;

    private Grid? _docContentHost;
    // filePath → FileSystemWatcher
    private readonly System.Collections.Generic.Dictionary<string, FileSystemWatcher> _mdWatchers
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per-tab callbacks keyed by the tab's string tag; the OrdinalIgnoreCase comparer makes keys
    /// that differ only in letter case share one entry, as the watcher map above does.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Action>
        _tabToggleEditActions = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Collections.Generic.Dictionary<string, Action<int>>
        _tabNavigateToLineActions = new(StringComparer.OrdinalIgnoreCase);
    // 탭 비활성화 시(다른 탭으로 전환, 윈도우 비활성화 등) 헬퍼가 등록한 콜백을 호출해
    // 디바운스 대기 중인 텍스트를 즉시 저장.
    private readonly System.Collections.Generic.Dictionary<string, Action>
        _tabForceSaveActions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Content grids per tab key, compared without regard to letter case like the other per-tab
    /// maps.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Grid>
        _docContentGrids = new(StringComparer.OrdinalIgnoreCase);
    private DispatcherTimer? _mdSaveStatusClearTimer;
    /// <summary>
    /// Left column width to return to, starting at 250 until another width is stored.
    /// </summary>
    private GridLength _savedLeftWidth = new(250);

    private const double CompactThreshold = 560;

    private const double ContentMinWidth = 100;

    private const double NarrowThreshold = 760;
    private const double CompactDensityRatio = 0.78;

    /// <summary>
    /// Chooses between the _Wide and _Narrow row-height constants through the properties below;
    /// ScheduleRowRecalc replaces it only when ComputeLayoutMode returns a different mode.
    /// </summary>
    private LayoutMode _layoutMode;
    private bool _compactMode;
    private bool _menubarSessionActive;
    private Button? _activeMenuButton;
    private bool _menuSwitchInProgress;
    /// <summary>
    /// Both debounce timers are assigned in the constructor with a 500 ms interval, and each Tick
    /// stops its timer so it saves once per burst of changes.
    /// </summary>
    private DispatcherTimer _saveBoundsTimer;
    private DispatcherTimer _saveOverridesTimer;
    /// <summary>
    /// Virtual desktop to move the window onto before it is shown; null or Guid.Empty means no
    /// move.
    /// </summary>
    private readonly Guid? _targetDesktopId;
    private readonly Guid? _resolveHint;

    /// <summary>
    /// Win32 message and hit-test codes used by MainWindowWndProc.
    /// </summary>
    private const int WM_NCHITTEST = 0x0084;
    private const int WM_ERASEBKGND = 0x0014;
    private const int WM_DISPLAYCHANGE = 0x007E;
    private const int HTCLIENT = 1;

    // ── 좌측 패널 행 높이 상수 ───────────────────────────────
    // 넓은 모드
    private const double RepoItemH_Wide    = 30;
    private const double ScriptItemH_Wide  = 28;
    private const double DocItemH_Wide     = 24;
    private const double LinkItemH_Wide    = 26;
    private const double PanelHeaderH_Wide = 30;
    private const double GroupHeaderH_Wide = 22;

    // 좁은 모드
    private const double RepoItemH_Narrow    = 24;
    private const double ScriptItemH_Narrow  = 22;
    private const double DocItemH_Narrow     = 20;
    private const double LinkItemH_Narrow    = 22;
    private const double PanelHeaderH_Narrow = 26;
    private const double GroupHeaderH_Narrow = 20;

    // 섹션 최대 표시 항목 수
    private const int MaxDocVis  = 5;
    private const int MaxLinkVis = 4;

    // 비어있는 섹션의 표시 행 높이
    private const double EmptyStateH = 32;

    private bool _suppressOverrideSave;
    /// <summary>
    /// Set to true just before ScheduleRowRecalc by collapse changes, home/workspace mode changes
    /// and script-group layout changes.
    /// </summary>
    private bool _animateNextRecalc;
    private ScrollViewer? _tabScrollViewer;
    private Rectangle? _tabFadeLeft;
    private Rectangle? _tabFadeRight;
    /// <summary>
    /// Coalescing flag: true while a row recalculation is queued, so further requests before it
    /// runs add nothing.
    /// </summary>
    private bool _rowRecalcPending;
    private const double SectionSplitterRowH = 1;
    private const double WheelStep = 40;
    private bool _titleMetricsCaptured;
    private bool _inTitleRecalc;
    private double _wIcon;
    private double _wFile;
    private double _wEdit;
    private double _wView;
    private double _wDev;
    private double _wAbout;
    private double _wSnap;
    private double _wOverflow;
    private const string kSearchTabTag = "##SEARCH##";

    /// <summary>
    /// Each height follows _layoutMode, e.g. RepoItemH is 30 in wide mode and 24 in narrow mode.
    /// </summary>
    private double RepoItemH   => _layoutMode == LayoutMode.Wide ? RepoItemH_Wide : RepoItemH_Narrow;
    private double ScriptItemH => _layoutMode == LayoutMode.Wide ? ScriptItemH_Wide : ScriptItemH_Narrow;
    private double DocItemH    => _layoutMode == LayoutMode.Wide ? DocItemH_Wide : DocItemH_Narrow;
    private double LinkItemH   => _layoutMode == LayoutMode.Wide ? LinkItemH_Wide : LinkItemH_Narrow;
    private double PanelHeaderH => _layoutMode == LayoutMode.Wide ? PanelHeaderH_Wide : PanelHeaderH_Narrow;
    private double GroupHeaderH => _layoutMode == LayoutMode.Wide ? GroupHeaderH_Wide : GroupHeaderH_Narrow;

    /// <summary>
    /// A section never drops below its header height: 30 in wide mode, 26 in narrow mode.
    /// </summary>
    private double AbsMinSectionH => PanelHeaderH;

    /// <summary>
    /// No desktop target and no resolve hint.
    /// </summary>
    public MainWindow() : this(null, null)
    {
    }

    /// <summary>
    /// The target desktop also serves as the resolve hint.
    /// </summary>
    public MainWindow(Guid? targetDesktopId) : this(targetDesktopId, targetDesktopId)
    {
    }

    /// <summary>
    /// Builds the XAML tree and view model, loads config, then subscribes handlers; the Loaded and
    /// Closing handlers are attached last.
    /// </summary>
    public MainWindow(Guid? targetDesktopId, Guid? resolveHint)
    {
        _targetDesktopId = targetDesktopId;
        _resolveHint = resolveHint;
        // Timings for the startup log: xamlMs covers InitializeComponent, vmMs the view-model
        // construction, and the log's loadConfig value the rest.
        var sw = Stopwatch.StartNew();
        long xamlMs = 0;
        long vmMs = 0;
        try
        {
            InitializeComponent();
            xamlMs = sw.ElapsedMilliseconds;
        }
        catch (Exception ex)
        {
            // Shows the inner exception if present, since that usually carries the real XAML
            // failure, then rethrows so construction still fails.
            MessageBox.Show(ex.InnerException?.ToString() ?? ex.ToString(), "InitializeComponent 실패",
                MessageBoxButton.OK, MessageBoxImage.Error);
            throw;
        }

        try
        {
            _vm = new WorkspaceViewModel();
            vmMs = sw.ElapsedMilliseconds - xamlMs;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.InnerException?.ToString() ?? ex.ToString(), "WorkspaceViewModel 초기화 실패",
                MessageBoxButton.OK, MessageBoxImage.Error);
            throw;
        }

        DataContext = _vm;
        long configStart = sw.ElapsedMilliseconds;

        // An empty Guid counts as no hint; the hint is set on the view model before LoadConfig
        // runs.
        if (_resolveHint is { } hint && hint != Guid.Empty)
            _vm.DesktopResolveHint = hint;

        try { _vm.LoadConfig(); }
        catch (Exception ex)
        {
            LogService.Error("LoadConfig", ex);
            // A config load failure is logged and the window still opens with the all-projects
            // sentinel selected.
            _vm.SelectedProject = WorkspaceViewModel.AllProjectsSentinel;
        }

        LogService.Log("Startup",
            $"window ctor total={sw.ElapsedMilliseconds}ms xaml={xamlMs}ms vm={vmMs}ms " +
            $"loadConfig={sw.ElapsedMilliseconds - configStart}ms " +
            $"project='{_vm.SelectedProject?.Name}' repos={_vm.RepoItems.Count} hint={resolveHint?.ToString("N").Substring(0, 8)}");

        SourceInitialized += OnSourceInitialized;

        // These are static events, so the Closed handler unsubscribes them; otherwise the events
        // would keep this window reachable after it closes.
        GitIxronexService.AuthStateChanged += OnAuthStateChanged;
        GitIxronexLoginFlow.RunningChanged += OnAuthStateChanged;
        Closed += (_, _) =>
        {
            GitIxronexService.AuthStateChanged -= OnAuthStateChanged;
            GitIxronexLoginFlow.RunningChanged -= OnAuthStateChanged;
        };
        UpdateAuthIndicator();

        _saveBoundsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _saveBoundsTimer.Tick += (_, _) =>
        {
            _saveBoundsTimer.Stop();
            SaveCurrentBounds();
        };

        _saveOverridesTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _saveOverridesTimer.Tick += (_, _) =>
        {
            _saveOverridesTimer.Stop();
            _vm.SavePanelOverrides();
        };

        LocationChanged += (_, _) => DebounceSaveBounds();
        StateChanged += (_, _) => DebounceSaveBounds();

        // Modifiers are compared with ==, so each shortcut needs exactly that combination:
        // Ctrl+Shift+F opens the search tab while plain Ctrl+F reaches the docs search only.
        PreviewKeyDown += (_, e) =>
        {
            var mods = Keyboard.Modifiers;
            var ctrlShift = ModifierKeys.Control | ModifierKeys.Shift;

            if (mods == ctrlShift && e.Key == Key.N)
            {
                OpenQuickNoteWindow();
                e.Handled = true;
                return;
            }
            if (mods == ctrlShift && e.Key == Key.F)
            {
                OpenSearchTab();
                e.Handled = true;
                return;
            }
            if (mods == ModifierKeys.Control && e.Key == Key.P)
            {
                _ = ShowQuickOpenAsync();
                e.Handled = true;
                return;
            }
            if (mods == ModifierKeys.Control && e.Key == Key.K)
            {
                _ = ShowUniversalSearchAsync();
                e.Handled = true;
                return;
            }
            // Skipped while a text box has focus, so Ctrl+F stays with the editor instead of
            // opening the docs search.
            if (mods == ModifierKeys.Control && e.Key == Key.F && Keyboard.FocusedElement is not TextBoxBase)
            {
                DocsPanelControl.OpenSearch();
                e.Handled = true;
                return;
            }
            if (mods == ModifierKeys.Control && e.Key == Key.N)
            {
                RunMenuCommand(_vm.AddProjectCommand);
                e.Handled = true;
                return;
            }
            if (mods == ctrlShift && e.Key == Key.O)
            {
                RunMenuCommand(_vm.OpenProjectOrderCommand);
                e.Handled = true;
                return;
            }
            if (mods == ModifierKeys.Control && e.Key == Key.OemComma)
            {
                RunMenuCommand(_vm.OpenSettingsCommand);
                e.Handled = true;
                return;
            }
            if (mods == ModifierKeys.Control && e.Key == Key.Q)
            {
                // Uses the app's ExplicitShutdown when the application is this project's App,
                // falling back to a plain Shutdown otherwise.
                if (Application.Current is App app)
                    app.ExplicitShutdown();
                else
                    Application.Current.Shutdown();
                e.Handled = true;
                return;
            }
            if (mods == ModifierKeys.None && e.Key == Key.F4)
            {
                RunMenuCommand(_vm.ProjectSettingsCommand);
                e.Handled = true;
                return;
            }
            if (mods == ModifierKeys.Shift && e.Key == Key.F4)
            {
                RunMenuCommand(_vm.OpenProjectAppearanceCommand);
                e.Handled = true;
                return;
            }
            // Last check, so no return is needed after marking the key handled.
            if (mods == ModifierKeys.None && e.Key == Key.F5)
            {
                RunMenuCommand(_vm.RefreshCommand);
                e.Handled = true;
            }
        };

        // Losing window focus flushes any debounced markdown text right away.
        Deactivated += (_, _) => ForceActiveMdSave();

        MainTabControl.SelectionChanged += (_, e) =>
        {
            // RemovedItems holds the tab being left; if its tag has a registered force-save
            // callback, that callback runs before the new tab shows.
            foreach (var tab in e.RemovedItems.OfType<TabItem>())
            {
                if (tab.Tag is string key && _tabForceSaveActions.TryGetValue(key, out var forceSave))
                    forceSave();
            }
        };

        // Switching project also flushes the active markdown edit.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WorkspaceViewModel.SelectedProject))
                ForceActiveMdSave();
        };

        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    /// <summary>
    /// Runs once the native handle exists but before the window is shown, so a desktop move and
    /// bounds restore happen without a visible jump.
    /// </summary>
    private void OnSourceInitialized(object sender, EventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // With a real target and handle, the window moves first and the terminal monitor gets the
        // target; otherwise the monitor is started with the handle alone.
        if (_targetDesktopId is { } target && target != Guid.Empty && hwnd != IntPtr.Zero)
        {
            // Each step has its own try/catch so one failure is logged and the later steps still
            // run.
            try
            {
                var ok = new VirtualDesktopService().TryMoveWindowToDesktop(hwnd, target);
                LogService.Log("MainWindow", $"pre-show move hwnd={hwnd:X} target={target:B} ok={ok}");
            }
            catch (Exception ex) { LogService.Error("PreShowMove", ex); }

            try { _vm.InitTerminalMonitorDesktop(hwnd, target); }
            catch (Exception ex) { LogService.Error("InitTerminalMonitorDesktop", ex); }
        }
        else
        {
            try { _vm.InitTerminalMonitorDesktop(hwnd); }
            catch (Exception ex) { LogService.Error("InitTerminalMonitorDesktop", ex); }
        }

        // 창이 표시되기 전에 bounds를 복원.
        try { RestoreDesktopWindowBounds(); }
        catch (Exception ex) { LogService.Error("RestoreBounds", ex); }

        try { _vm.StartDragSnap(hwnd); }
        catch (Exception ex) { LogService.Error("StartDragSnap", ex); }

        if (HwndSource.FromHwnd(hwnd) is { } source)
        {
            source.AddHook(MainWindowWndProc);
            // Paints the composition background dark, matching the brush used for WM_ERASEBKGND.
            if (source.CompositionTarget is { } compositionTarget)
                compositionTarget.BackgroundColor = Color.FromRgb(0x1E, 0x1E, 0x1E); // #1E1E1E
        }
    }

    private IntPtr MainWindowWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Fills the client rect with the erase brush and returns 1 to report the background as
        // erased.
        if (msg == WM_ERASEBKGND && GetClientRect(hwnd, out RECT rc))
        {
            FillRect(wParam, ref rc, s_eraseBrush.Value);
            handled = true;
            return (IntPtr)1;
        }

        if (msg == WM_NCHITTEST)
        {
            try
            {
                // lParam packs screen coordinates into two 16-bit words; casting to short keeps
                // the sign for monitors left of or above the primary one, e.g. a low word of
                // 0xFFF6 gives x = -10.
                long coordinates = lParam.ToInt64();
                int x = (short)(coordinates & 0xFFFF);
                int y = (short)((coordinates >> 16) & 0xFFFF);
                var point = PointFromScreen(new Point(x, y));
                // Walks from the visual under the cursor up its parents; the first element marked
                // hit-test-visible in the chrome makes the point report as client area, so
                // controls placed in the caption take the click.
                for (DependencyObject? element = VisualTreeHelper.HitTest(this, point)?.VisualHit;
                     element is not null;
                     element = VisualTreeHelper.GetParent(element))
                {
                    if (element is IInputElement input && WindowChrome.GetIsHitTestVisibleInChrome(input))
                    {
                        handled = true;
                        // When nothing matches, handled stays false and the message falls through
                        // to default processing.
                        return (IntPtr)HTCLIENT;
                    }
                }
            }
            catch (Exception ex) { LogService.Error("WM_NCHITTEST", ex); }
        }

        if (msg == WM_DISPLAYCHANGE)
        {
            // Logged and forwarded to the view model; handled is left false so other processing
            // still sees the message.
            LogService.Log("DisplayChange", $"MainWindow WM_DISPLAYCHANGE hwnd=0x{hwnd:X} wParam={wParam} lParam=0x{lParam:X8}");
            _vm.OnDisplayChanged(wParam, lParam);
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Subscriptions made here need the loaded visual tree and the loaded config, and the first row
    /// layout is queued at the end.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _vm.StartRealtimeSync();

        MainTabControl.SelectionChanged += (_, _) => ScrollToSelectedTab();

        MainTabControl.SelectionChanged += (_, _) => UpdateDocContentVisibility();

        // Queued at Loaded priority instead of run inline, and the title bar overflow below is
        // queued the same way.
        Dispatcher.BeginInvoke(SetupTabStrip, System.Windows.Threading.DispatcherPriority.Loaded);

        ApplyLayoutMode(ComputeLayoutMode());

        Dispatcher.BeginInvoke(UpdateTitleBarOverflow, System.Windows.Threading.DispatcherPriority.Loaded);
        ProjectComboBox.SizeChanged += (_, _) => UpdateTitleBarOverflow();
        TitleDesktopText.SizeChanged += (_, _) => UpdateTitleBarOverflow();

        // Height overrides from the saved state are cleared at every load, and again on each
        // project switch.
        ClearPanelOverrides();

        // On project switch, focus and solo state are reset before the overrides are cleared and
        // the tabs are synced to the new project.
        _vm.PropertyChanged += (_, f) =>
        {
            if (f.PropertyName == nameof(WorkspaceViewModel.SelectedProject))
            {
                _vm.ClearFocusState();
                _vm.ResetSoloState();
                ClearPanelOverrides();
                SyncTabForProjectMode();
            }
        };

        SyncTabForProjectMode();

        _vm.RepoItems.CollectionChanged += (_, _) => ScheduleRowRecalc();
        // Keeps each group's LayoutInvalidated subscription in step with the collection, adding it
        // for new groups and removing it for removed ones.
        _vm.ScriptGroups.CollectionChanged += (_, g) =>
        {
            if (g.NewItems != null) foreach (ScriptGroupViewModel x in g.NewItems) x.LayoutInvalidated += OnScriptGroupLayoutInvalidated;
            if (g.OldItems != null) foreach (ScriptGroupViewModel x in g.OldItems) x.LayoutInvalidated -= OnScriptGroupLayoutInvalidated;
            ScheduleRowRecalc();
        };

        // CollectionChanged only reports later changes, so groups that already exist are
        // subscribed here.
        foreach (var grp in _vm.ScriptGroups) grp.LayoutInvalidated += OnScriptGroupLayoutInvalidated;
        _vm.DocItems.CollectionChanged += (_, _) => ScheduleRowRecalc();
        _vm.LinkItems.CollectionChanged += (_, _) => ScheduleRowRecalc();

        _vm.PanelCollapseChanged += (_, _) =>
        {
            _animateNextRecalc = true;
            ScheduleRowRecalc();
        };

        _vm.SectionHeaderClicked += OnSectionHeaderClicked;
        _vm.SectionHeaderWheel += OnSectionHeaderWheel;

        RepoScriptsSplitter.DragCompleted += OnSplitterDragCompleted;
        ScriptsLinksSplitter.DragCompleted += OnSplitterDragCompleted;
        LinksDocsSplitter.DragCompleted += OnSplitterDragCompleted;
        DocsExplorerSplitter.DragCompleted += OnSplitterDragCompleted;

        _vm.SyncLog.PropertyChanged += (_, a) =>
        {
            if (a.PropertyName == nameof(SyncLogViewModel.IsVisible))
                ApplySyncLogVisibility(_vm.SyncLog.IsVisible);
        };

        // Project switches also save bounds through the debounce timer, and home/workspace mode
        // changes trigger an animated row recalc.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WorkspaceViewModel.SelectedProject))
                DebounceSaveBounds();
            if (e.PropertyName == nameof(WorkspaceViewModel.IsHomeMode) ||
                e.PropertyName == nameof(WorkspaceViewModel.IsWorkspaceMode))
            {
                _animateNextRecalc = true;
                ScheduleRowRecalc();
            }
        };

        ScheduleRowRecalc(); // initial layout
    }

    private void OnScriptGroupLayoutInvalidated()
    {
        _animateNextRecalc = true;
        ScheduleRowRecalc();
    }

    /// <summary>
    /// Requests made within one dispatcher turn collapse into a single recalc at Background
    /// priority, which runs after input and rendering work already queued.
    /// </summary>
    private void ScheduleRowRecalc()
    {
        if (_rowRecalcPending)
            return;
        _rowRecalcPending = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Cleared before recalculating so changes made during the recalc can queue another
            // pass.
            _rowRecalcPending = false;
            RecalcLeftPanelRows();
            // Row heights are recalculated first, and the layout mode is then recomputed and
            // applied only when it changed.
            var mode = ComputeLayoutMode();
            if (mode != _layoutMode)
                ApplyLayoutMode(mode);
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Clears all five section height overrides, saves them at once instead of through the debounce
    /// timer, and queues a row recalc.
    /// </summary>
    private void ClearPanelOverrides()
    {
        PanelUiState state = _vm.UiState;
        state.RepoHeightOverride = null;
        state.ScriptsHeightOverride = null;
        state.LinksHeightOverride = null;
        state.DocsHeightOverride = null;
        state.ExplorerHeightOverride = null;
        _vm.SavePanelOverrides();
        ScheduleRowRecalc();
    }
}
