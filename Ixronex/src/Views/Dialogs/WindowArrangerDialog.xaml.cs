/*
 * Shows every monitor scaled into one canvas, lays an editable grid of cells over each, and lets
 * the user drag window cards into cells, or across several cells with the right button, which
 * moves the real windows through WindowArrangerService. Three structures are shared by all
 * handlers: _monitors (re-read from the service), _monGrids (one grid per monitor, index-aligned,
 * holding divider fractions from 0 to 1) and _layout (window to CellSpan). Most edits follow the
 * same order: change grids or layout, call InitLayout to clamp spans into the grids, call Redraw
 * to rebuild the canvas from scratch, then call SaveGridState to write the instance state, scoped
 * by project, virtual desktop and monitor signature. Presets store a snapshot of the grids plus
 * window slots, and are re-applied by matching running windows on process name and title prefix.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.Views.Dialogs;

public partial class WindowArrangerDialog : HandyControl.Controls.Window
{
    // ------------------------------------------------------------------ fields
    private readonly WindowArrangerService _arranger;
    private readonly ConfigService _config;
    private readonly Services.AllTerminalStore? _terminalStore;
    private readonly string? _projectName;
    /// <summary>
    /// Owned helper that supplies default grids, migrates legacy desktop grids, resolves which
    /// saved grids apply, and normalizes the state just before it is saved.
    /// </summary>
    private readonly Services.Layout.LayoutStateService _layoutState = new();
    /// <summary>
    /// Virtual desktop of the dialog. OnSourceInitialized sets it and OnLoaded retries if it is
    /// still null. It scopes the presets and the desktop-level saved slots, and stays null when
    /// neither lookup returns an id.
    /// </summary>
    private System.Guid? _desktopId;
    /// <summary>
    /// Identity of the current monitor set, from MonitorInventory.Signature. It is empty until the
    /// first refresh, and while it is empty SaveGridState and LoadSavedWindowSlots skip the
    /// per-signature configs.
    /// </summary>
    private string _monitorSignature = "";

    private const double HandlePadding = 10;

    // ------------------------------------------------------------------ per-monitor grid
    private class MonitorGrid
    {
        /// <summary>
        /// Rule the callers keep: ColDividers holds Cols-1 increasing fractions and RowDividers
        /// holds Rows-1. EvenDividers rebuilds a list whenever its count changes.
        /// </summary>
        public int Cols = 2, Rows = 2;
        public List<double> ColDividers = new();   // interior normalized dividers 0..1
        public List<double> RowDividers = new();
    }
    /// <summary>
    /// Kept the same length as _monitors by EnsureMonGrids, so grid i belongs to monitor i.
    /// </summary>
    private List<MonitorGrid> _monGrids = new();

    /// <summary>
    /// One cell under the pointer: a monitor index plus a zero-based column and row in that
    /// monitor's grid.
    /// </summary>
    private record struct CellPos(int MonitorIdx, int Col, int Row);

    // ------------------------------------------------------------------ state
    private List<WindowInfo> _windows = new();
    private List<GridPreset> _gridPresets = new();
    private List<MonitorArea> _monitors = new();

    // Layout: window handle → cell span (mutable during session)
    private readonly Dictionary<WindowInfo, CellSpan> _layout = new();

    // Drag
    private WindowInfo? _dragWin;
    /// <summary>
    /// Turns on when the right button joins a card drag. The drop then covers the rectangle between
    /// _spanAnchorCell and _dragCurrentCell instead of a single cell.
    /// </summary>
    private bool _spanMode;
    /// <summary>
    /// Updated on every mouse move during a card drag. In single-cell mode it is the drop target,
    /// and in span mode it is the moving corner.
    /// </summary>
    private CellPos _dragCurrentCell;
    /// <summary>
    /// Fixed corner of a span drag. Its monitor index also fixes which monitor the span lands on.
    /// </summary>
    private CellPos _spanAnchorCell;

    // Divider drag
    private bool _divDragging;
    /// <summary>
    /// Which divider is being dragged: column or row, its index in the divider list, and its
    /// monitor.
    /// </summary>
    private bool _divIsCol;
    private int _divIndex;
    private int _divMonitorIdx;
    /// <summary>
    /// Hover is tracked apart from drag, so a divider stays highlighted while it is dragged even
    /// after the pointer leaves its 16 px hit strip.
    /// </summary>
    private bool _divHovered;
    private bool _divHovIsCol;
    private int _divHovIndex;
    private int _divHovMonitorIdx;

    // 모니터 변경 감지
    private const int WM_DISPLAYCHANGE = 0x007E;
    /// <summary>
    /// Each WM_DISPLAYCHANGE cancels and replaces this source, so only the last event in a burst
    /// refreshes the monitors.
    /// </summary>
    private CancellationTokenSource? _displayChangeCts;

    // ------------------------------------------------------------------ constructor
    public WindowArrangerDialog(WindowArrangerService arranger, ConfigService config, string? projectName = null, Services.AllTerminalStore? terminalStore = null)
    {
        _arranger = arranger;
        _config = config;
        _projectName = projectName;
        _terminalStore = terminalStore;
        // Handlers are attached after InitializeComponent. SourceInitialized fires before Loaded,
        // so the desktop id is normally known by the time OnLoaded loads the presets.
        InitializeComponent();
        Loaded += OnLoaded;
        Closing += OnClosing;
        SourceInitialized += OnSourceInitialized;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The HWND exists by SourceInitialized, which is the earliest point at which the dialog
        // can be moved to another virtual desktop.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var vd = new VirtualDesktopService();

        // 전경 창(설정 창 등)의 데스크톱 세션을 따른다
        var fg = Win32Api.GetForegroundWindow();
        // The dialog joins the desktop of whatever window is in front. It falls back to its own
        // desktop only when there is no foreground window or that lookup returns Guid.Empty.
        var foregroundDesktopId = fg != IntPtr.Zero ? vd.GetWindowDesktopId(fg) : Guid.Empty;
        if (foregroundDesktopId != Guid.Empty)
        {
            vd.TryMoveWindowToDesktop(hwnd, foregroundDesktopId);
            _desktopId = foregroundDesktopId;
            return;
        }
        _desktopId = VirtualDesktopHelper.TryGetWindowDesktopId(hwnd);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // DesktopBorder의 맨위/좌측 영역(DesktopCanvas에 포함됨)을 초기에 숨김
        try
        {
            // Hides the column and row labels, their StackPanel parents and both edge handle
            // canvases. Any exception here is swallowed, so loading continues.
            ColLabel.Visibility = Visibility.Collapsed;
            RowLabel.Visibility = Visibility.Collapsed;
            if (ColLabel.Parent is StackPanel csp) csp.Visibility = Visibility.Collapsed;
            if (RowLabel.Parent is StackPanel rsp) rsp.Visibility = Visibility.Collapsed;
            TopHandleCanvas.Visibility = Visibility.Collapsed;
            LeftHandleCanvas.Visibility = Visibility.Collapsed;
        }
        catch { }

        // Second chance for the desktop id, in case OnSourceInitialized could not get one.
        if (_desktopId == null)
        {
            var hwndLoaded = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            _desktopId = VirtualDesktopHelper.TryGetWindowDesktopId(hwndLoaded);
        }
        // Presets are loaded per desktop id, so each virtual desktop keeps its own preset row.
        _gridPresets = _config.LoadGridPresets(_desktopId);
        RebuildPresetRow();

        var settings = _config.LoadSettings();
        // The saved overlap goes into the arranger before the box text is set. If the text
        // changes, OverlapBox_TextChanged fires, parses the value back and saves the settings
        // again.
        _arranger.OverlapPixels = settings.OverlapPixels;
        OverlapBox.Text = _arranger.OverlapPixels.ToString();

        // Reads windows and monitors, builds the grids, restores the last session and draws. This
        // comes before the hook, so a display change cannot refresh monitors before the first
        // load.
        RefreshWindows();

        var src = System.Windows.Interop.HwndSource.FromHwnd(
            new System.Windows.Interop.WindowInteropHelper(this).Handle);
        // The hook receives raw window messages for this dialog. WndProc only reacts to
        // WM_DISPLAYCHANGE.
        src?.AddHook(WndProc);
    }

    /// <summary>
    /// Debounces display changes. Each message cancels the pending delay and starts a new 1500 ms
    /// one, and only a delay that ends uncancelled refreshes the monitors. handled is left false
    /// and IntPtr.Zero is returned, so every message still reaches default processing.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_DISPLAYCHANGE)
        {
            LogService.Log("Arranger", $"Dialog WM_DISPLAYCHANGE hwnd=0x{hwnd:X} wParam={wParam} lParam=0x{lParam:X8}; refreshing monitor preview after debounce");
            _displayChangeCts?.Cancel();
            _displayChangeCts = new System.Threading.CancellationTokenSource();
            var ct = _displayChangeCts.Token;
            // The continuation runs on the thread pool and also runs after a cancelled delay,
            // which is why the token is checked again. Dispatcher.Invoke moves the refresh back to
            // the UI thread because it rebuilds WPF elements.
            Task.Delay(1500, ct).ContinueWith(_ =>
            {
                if (ct.IsCancellationRequested)
                {
                    LogService.Log("Arranger", "Dialog display-change refresh skipped because a newer event arrived");
                    return;
                }
                Dispatcher.Invoke(() =>
                {
                    LogService.Log("Arranger", "Dialog display-change debounce elapsed; refreshing monitor preview");
                    RefreshMonitors();
                });
            }, TaskScheduler.Default);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Unlike RefreshWindows, this keeps the current window list and does not restore a saved
    /// session. It re-reads monitors and the signature, pads or trims _monGrids, reclamps spans and
    /// redraws. Saved grids are not reloaded, because EnsureMonGrids reads them only when _monGrids
    /// is empty.
    /// </summary>
    private void RefreshMonitors()
    {
        var oldSignature = _monitorSignature;
        _monitors = _arranger.GetAllMonitors();
        _monitorSignature = ComputeMonitorSignature(_monitors);
        LogService.Log("Arranger", $"Dialog monitors refreshed oldSig={oldSignature} newSig={_monitorSignature} monitorCount={_monitors.Count}");
        LogService.Log("Arranger", $"디스플레이 변경 감지: 모니터 {_monitors.Count}개, 서명={_monitorSignature}");
        EnsureMonGrids();
        InitLayout();
        Redraw();
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing the dialog persists grids and slots. This is also the only save for card drops,
        // since CommitDrag does not save.
        SaveGridState();
    }

    // ------------------------------------------------------------------ state persistence
    private void SaveGridState()
    {
        // Reads the whole instance state, overwrites the scopes this dialog owns and writes the
        // result back, so unrelated stored keys survive.
        var state = _config.LoadInstanceState();

        // Divider lists are copied into new lists, so later edits to _monGrids do not change the
        // snapshot.
        var monGrids = _monGrids.Select(g => new MonitorGridState
        {
            Cols = g.Cols, Rows = g.Rows,
            ColDividers = new List<double>(g.ColDividers),
            RowDividers = new List<double>(g.RowDividers)
        }).ToList();

        // One slot per placed window. Off-grid windows are not in _layout and are not saved.
        var slots = _layout.Select(kv => new WindowSlot
        {
            ProcessName  = kv.Key.ProcessName,
            TitleHint    = kv.Key.Title.Length > 24 ? kv.Key.Title[..24] : kv.Key.Title,
            Hwnd         = kv.Key.Handle,
            TerminalTabIds = TerminalTabIdsFor(kv.Key.Handle),
            MonitorIdx   = kv.Value.MonitorIdx,
            Col          = kv.Value.Col,
            Row          = kv.Value.Row,
            ColSpan      = kv.Value.ColSpan,
            RowSpan      = kv.Value.RowSpan,
        }).ToList();

        // Desktop scope. The key is the project name, a bar, then the desktop GUID in N format (32
        // hex digits without hyphens). Only slots are written at this scope; grids are not.
        if (_projectName != null && _desktopId.HasValue)
        {
            var desktopRoomKey = $"{_projectName}|{_desktopId.Value:N}";
            if (!state.DesktopProjectArranges.TryGetValue(desktopRoomKey, out var deskRoom))
                deskRoom = new ProjectArrangeState();

            // With a known signature, the slots also go into that signature's config, which is
            // created on first save. An existing config keeps its other fields and only gets new
            // slots.
            if (_monitorSignature != "")
            {
                if (!deskRoom.MonitorConfigs.TryGetValue(_monitorSignature, out var mc))
                    deskRoom.MonitorConfigs[_monitorSignature] = mc = new MonitorConfigState();

                mc.LastWindowSlots = slots;
            }

            deskRoom.LastWindowSlots = slots;
            state.DesktopProjectArranges[desktopRoomKey] = deskRoom;
        }

        // Project scope. Unlike the desktop scope, the signature entry is replaced outright with
        // fresh grids and slots. Each scope gets its own clone of the grids, so no two scopes
        // share list instances.
        if (_projectName != null)
        {
            if (!state.ProjectArranges.TryGetValue(_projectName, out var room))
                room = new ProjectArrangeState();

            if (_monitorSignature != "")
            {
                room.MonitorConfigs[_monitorSignature] = new MonitorConfigState
                {
                    MonitorGrids = monGrids.Select(CloneGridState).ToList(),
                    LastWindowSlots = slots
                };
            }

            room.MonitorGrids = monGrids.Select(CloneGridState).ToList();
            room.LastWindowSlots = slots;
            state.ProjectArranges[_projectName] = room;
        }

        // Global grids are written only when there is no project, but the global slots below are
        // overwritten on every save.
        if (_projectName == null)
        {
            state.MonitorGrids = monGrids.Select(CloneGridState).ToList();
        }
        state.LastWindowSlots = slots;

        // 단일 모니터 하위호환
        if (_monGrids.Count > 0)
        {
            // Legacy single-grid fields always mirror monitor 0's grid.
            state.ArrangerCols         = _monGrids[0].Cols;
            state.ArrangerRows         = _monGrids[0].Rows;
            state.ArrangerColDividers  = new List<double>(_monGrids[0].ColDividers);
            state.ArrangerRowDividers  = new List<double>(_monGrids[0].RowDividers);
        }

        // Device names are stored with trailing NUL characters trimmed, together with the work
        // area geometry, DPI and primary flag of each monitor.
        state.LastMonitorSnapshot = _monitors.Select(m => new MonitorSnapshot
        {
            DeviceName = (m.DeviceName ?? "").TrimEnd('\0'),
            Width  = m.WorkArea.Width,
            Height = m.WorkArea.Height,
            Left   = m.WorkArea.Left,
            Top    = m.WorkArea.Top,
            Dpi    = m.Dpi,
            IsPrimary = m.IsPrimary,
        }).ToList();

        // 저장되는 행렬·구분선 진단
        LogService.Log("Arranger", $"Dialog layout saved project={_projectName ?? "(global)"} desktop={(_desktopId.HasValue ? _desktopId.Value.ToString("N") : "(none)")} " +
            $"sig={_monitorSignature} grids=[{string.Join(',', monGrids.Select(g => $"{g.Cols}x{g.Rows}"))}] " +
            $"monitors={monGrids.Count} slots={slots.Count}");

        // Normalization runs last, against the live monitor list and signature, immediately before
        // the write.
        _layoutState.NormalizeAllScopesForSave(state, _monitors, _monitorSignature);
        _config.SaveInstanceState(state);
    }

    // Load saved grids once, then match the grid count to the monitor count
    private void EnsureMonGrids()
    {
        // First call: take the saved grids
        if (_monGrids.Count == 0)
        {
            // Runs only on the first call. Column counts are clamped to 1..8 and row counts to
            // 1..6. A saved divider list is kept only when its length equals the saved count minus
            // one; otherwise it is replaced by evenly spread dividers.
            var loadedMons = LoadSavedMonitorGrids();
            foreach (var m in loadedMons)
                _monGrids.Add(new MonitorGrid
                {
                    Cols = Math.Clamp(m.Cols, 1, 8),
                    Rows = Math.Clamp(m.Rows, 1, 6),
                    ColDividers = m.ColDividers.Count == m.Cols - 1
                        ? new List<double>(m.ColDividers) : EvenDividers(m.Cols),
                    RowDividers = m.RowDividers.Count == m.Rows - 1
                        ? new List<double>(m.RowDividers) : EvenDividers(m.Rows)
                });
        }
        // Ensure count matches monitors
        while (_monGrids.Count > _monitors.Count) _monGrids.RemoveAt(_monGrids.Count - 1);
        // Extra grids are dropped from the end. Each missing grid is created by _layoutState from
        // the monitor at the same index, so a newly attached monitor gets its own default.
        while (_monGrids.Count < _monitors.Count)
        {
            var d = _layoutState.CreateDefaultGrid(_monitors[_monGrids.Count]);
            _monGrids.Add(new MonitorGrid
            {
                Cols = d.Cols,
                Rows = d.Rows,
                ColDividers = new List<double>(d.ColDividers),
                RowDividers = new List<double>(d.RowDividers)
            });
        }
    }

    /// <summary>
    /// An index out of range returns a new throwaway 2×2 grid. Changes made to that instance are
    /// not kept in _monGrids.
    /// </summary>
    private MonitorGrid GetGrid(int monIdx) =>
        monIdx >= 0 && monIdx < _monGrids.Count ? _monGrids[monIdx] : new MonitorGrid();

    /// <summary>
    /// The migration may rewrite legacy desktop grids into the state. The state is saved only when
    /// it reports a change, and grids are then resolved for this project, signature and monitor
    /// list.
    /// </summary>
    private List<MonitorGridState> LoadSavedMonitorGrids()
    {
        var state = _config.LoadInstanceState();
        if (_layoutState.MigrateLegacyDesktopGrid(state, _projectName, _desktopId ?? Guid.Empty, _monitorSignature, _monitors))
            _config.SaveInstanceState(state);
        return _layoutState.ResolveProjectGrids(state, _projectName, _monitorSignature, _monitors);
    }

    /// <summary>
    /// Deep copy with new divider lists, so each saved scope owns its own lists.
    /// </summary>
    private static MonitorGridState CloneGridState(MonitorGridState grid)
    {
        return new MonitorGridState
        {
            Cols = grid.Cols,
            Rows = grid.Rows,
            ColDividers = grid.ColDividers.ToList(),
            RowDividers = grid.RowDividers.ToList()
        };
    }

    private static string ComputeMonitorSignature(List<MonitorArea> monitors)
        => MonitorInventory.Signature(monitors);

    // ------------------------------------------------------------------ preset row
    private void RebuildPresetRow()
    {
        // Rebuilt from scratch after every add, rename or delete, in the order of _gridPresets.
        PresetPanel.Children.Clear();
        foreach (var preset in _gridPresets)
            PresetPanel.Children.Add(MakePresetCard(preset));
    }

    /// <summary>
    /// Builds a clickable preview card for one preset, plus its context menu. Proportions come from
    /// the current monitors when there are at least as many monitors as preset grids; otherwise
    /// each grid gets an equal slice of the 54 px width.
    /// </summary>
    private UIElement MakePresetCard(GridPreset preset)
    {
        const double pixW = 54, pixH = 36, gap = 8, gap2 = 2;
        var dimStroke = new SolidColorBrush(Color.FromRgb(0x60, 0x60, 0x60));
        var blueStroke = new SolidColorBrush(Color.FromArgb(0x50, 0x00, 0xB4, 0xFF));
        var darkFill = new SolidColorBrush(Color.FromRgb(0x18, 0x18, 0x18));
        var bg = new SolidColorBrush(Color.FromRgb(0x10, 0x10, 0x10));

        // Collect monitor grids from preset
        var grids = preset.MonitorGrids.Count > 0
            ? preset.MonitorGrids
            : new List<MonitorGridState> { new() { Cols = preset.Cols, Rows = preset.Rows } };

        // Calculate total width: scale each monitor proportionally
        double totalW = 0;
        double maxH = 0;
        var monSizes = new List<(double W, double H)>();
        // Preset grid i is drawn with the size of current monitor i, scaled so the height of the
        // virtual work area maps to 36 px. Example: a virtual area 1080 high gives a scale of
        // 1/30, so a 1920×1080 monitor becomes 64×36.
        if (_monitors.Count >= grids.Count)
        {
            var vWorkArea = _arranger.GetVirtualWorkArea();
            // Scale: virtual work area height → pixH
            double scale = pixH / Math.Max(vWorkArea.Height, 1);
            for (int i = 0; i < grids.Count; i++)
            {
                var ma = _monitors[i].WorkArea;
                double mw = ma.Width * scale, mh = ma.Height * scale;
                monSizes.Add((mw, mh));
                // Width is the distance from the virtual left edge to the right edge of the
                // furthest monitor, so monitors side by side add up and stacked monitors do not.
                totalW = Math.Max(totalW, (ma.Right - vWorkArea.Left) * scale); // rightmost extent
            }
            // Adds 2 px for each boundary between monitors. For two monitors that is 2 px.
            totalW += (grids.Count - 1) * gap2; // gaps between monitors
        }
        else
        {
            // Fallback: equal widths
            double eachW = pixW / grids.Count;
            for (int i = 0; i < grids.Count; i++)
                monSizes.Add((eachW, pixH));
            totalW = pixW;
        }
        // Only the canvas and frame width are limited to 40..80 px. The monitor shapes keep the
        // sizes computed above.
        totalW = Math.Clamp(totalW, 40, 80);

        var previewCanvas = new Canvas { Width = totalW, Height = pixH };

        double offsetX = 0;
        for (int m = 0; m < grids.Count; m++)
        {
            var grid = grids[m];
            double monW, monH;
            if (m < monSizes.Count)
            {
                (monW, monH) = monSizes[m];
                // On the proportional path the x position is recomputed from the monitor's real
                // left edge, plus 2 px for each monitor before it. This overrides the running
                // offset.
                if (_monitors.Count > m)
                {
                    // Place the monitor at its actual horizontal position
                    var vwa = _arranger.GetVirtualWorkArea();
                    double sc = pixH / Math.Max(vwa.Height, 1);
                    offsetX = (_monitors[m].WorkArea.Left - vwa.Left) * sc + m * gap2;
                }
            }
            else { monW = totalW / grids.Count; monH = pixH; }

            // Monitor background
            var monBg = new System.Windows.Shapes.Rectangle
            {
                Width = monW, Height = monH,
                Fill = darkFill
            };
            Canvas.SetLeft(monBg, offsetX);
            // Monitors are aligned to the bottom of the preview, so a shorter monitor leaves empty
            // space above it.
            Canvas.SetTop(monBg, pixH - monH);
            previewCanvas.Children.Add(monBg);

            // Grid cell dividers
            double cellW = monW / grid.Cols, cellH = monH / grid.Rows;
            double monTop = pixH - monH;
            // Rows+1 horizontal lines and Cols+1 vertical lines, so the outer edges are drawn as
            // well.
            for (int r = 0; r <= grid.Rows; r++)
            {
                previewCanvas.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = offsetX, Y1 = monTop + r * cellH, X2 = offsetX + monW, Y2 = monTop + r * cellH,
                    Stroke = dimStroke, StrokeThickness = 0.5
                });
            }
            for (int c = 0; c <= grid.Cols; c++)
            {
                previewCanvas.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = offsetX + c * cellW, Y1 = monTop, X2 = offsetX + c * cellW, Y2 = monTop + monH,
                    Stroke = dimStroke, StrokeThickness = 0.5
                });
            }

            // Monitor border
            var monBorder = new System.Windows.Shapes.Rectangle
            {
                Width = monW, Height = monH,
                Fill = Brushes.Transparent,
                Stroke = blueStroke, StrokeThickness = 1
            };
            Canvas.SetLeft(monBorder, offsetX);
            Canvas.SetTop(monBorder, monTop);
            previewCanvas.Children.Add(monBorder);

            // The running offset only matters for a grid that was not repositioned from a live
            // monitor above.
            offsetX += monW + gap2;
        }

        // Label: show all monitors
        var monInfo = string.Join(", ", grids.Select((g, i) => $"M{i+1}:{g.Cols}×{g.Rows}"));
        var label = new TextBlock
        {
            Text = preset.Name,
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(0x70, 0x70, 0x70)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 3, 0, 0)
        };

        var inner = new StackPanel { Width = totalW + gap, };
        inner.Children.Add(new Border
        {
            Width = totalW + gap2,
            Height = pixH + 2,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x3C, 0x3C, 0x3C)),
            BorderThickness = new Thickness(1),
            Background = bg,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = previewCanvas
        });
        inner.Children.Add(label);

        // Right-click context menu
        var ctx = new ContextMenu();
        // Each menu item carries the preset in Tag. The click handlers read it back from there
        // instead of capturing it.
        var mapItem = new MenuItem { Header = "⚡ 현재 창에 매핑", Tag = preset };
        var renameItem = new MenuItem { Header = "✏ 이름 바꾸기", Tag = preset };
        var deleteItem = new MenuItem { Header = "🗑 삭제", Tag = preset,
            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B)) };
        mapItem.Click    += MapPreset_Click;
        renameItem.Click += RenamePreset_Click;
        deleteItem.Click += DeletePreset_Click;
        ctx.Items.Add(mapItem);
        ctx.Items.Add(new Separator());
        ctx.Items.Add(renameItem);
        ctx.Items.Add(new Separator());
        ctx.Items.Add(deleteItem);

        var card = new Border
        {
            Child = inner,
            Margin = new Thickness(0, 0, 4, 0),
            Padding = new Thickness(3),
            Background = Brushes.Transparent,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x3C, 0x3C, 0x3C)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Cursor = Cursors.Hand,
            ToolTip = monInfo,
            ContextMenu = ctx
        };

        // A left click applies the preset. A right click opens the context menu instead, because
        // only MouseLeftButtonUp is handled here.
        card.MouseLeftButtonUp += (_, _) => ApplyPreset(preset);
        // Hover only changes the border and label colors. Leaving restores the resting colors.
        card.MouseEnter += (_, _) =>
        {
            card.BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xCC));
            label.Foreground = new SolidColorBrush(Color.FromRgb(0xD4, 0xD4, 0xD4));
        };
        card.MouseLeave += (_, _) =>
        {
            card.BorderBrush = new SolidColorBrush(Color.FromRgb(0x3C, 0x3C, 0x3C));
            label.Foreground = new SolidColorBrush(Color.FromRgb(0x70, 0x70, 0x70));
        };

        return card;
    }

    /// <summary>
    /// Per-monitor grids are applied by index, for as many monitors as both sides have; extra
    /// monitors keep their grids. A preset without per-monitor grids applies its single grid to
    /// every monitor. A divider list is kept only when its length matches the count minus one.
    /// </summary>
    private void ApplyPreset(GridPreset preset)
    {
        // If preset has per-monitor grids, apply to matching monitors
        if (preset.MonitorGrids.Count > 0)
        {
            for (int i = 0; i < _monGrids.Count && i < preset.MonitorGrids.Count; i++)
            {
                var mg = preset.MonitorGrids[i];
                _monGrids[i].Cols = Math.Clamp(mg.Cols, 1, 8);
                _monGrids[i].Rows = Math.Clamp(mg.Rows, 1, 6);
                _monGrids[i].ColDividers = mg.ColDividers.Count == mg.Cols - 1
                    ? new List<double>(mg.ColDividers) : EvenDividers(mg.Cols);
                _monGrids[i].RowDividers = mg.RowDividers.Count == mg.Rows - 1
                    ? new List<double>(mg.RowDividers) : EvenDividers(mg.Rows);
            }
        }
        else
        {
            // Fallback: apply same grid to all monitors
            foreach (var g in _monGrids)
            {
                g.Cols = preset.Cols;
                g.Rows = preset.Rows;
                g.ColDividers = preset.ColDividers.Count == preset.Cols - 1
                    ? new List<double>(preset.ColDividers) : EvenDividers(preset.Cols);
                g.RowDividers = preset.RowDividers.Count == preset.Rows - 1
                    ? new List<double>(preset.RowDividers) : EvenDividers(preset.Rows);
            }
        }

        // Do NOT reset _layout: windows stay where they are.
        InitLayout();

        if (preset.Slots.Count > 0)
        {
            // Map running windows to closest matching preset slot
            MapWindowsToSlots(preset);
        }

        Redraw();
        // Applying a preset is saved at once, so a crash does not lose the choice.
        SaveGridState();
    }

    /// <summary>
    /// Turns the vertical wheel into horizontal scrolling. e.Delta is subtracted, so wheeling down
    /// moves the row to the right.
    /// </summary>
    private void PresetScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is ScrollViewer sv)
        {
            sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta);
            e.Handled = true;
        }
    }

    private void FixedAddPresetBtn_Click(object sender, MouseButtonEventArgs e) => AddPreset_Click(sender, e);

    /// <summary>
    /// Picks the first unused name of the form 배치N. With 배치1 and 배치3 present, it picks 배치2.
    /// </summary>
    private void AddPreset_Click(object sender, MouseButtonEventArgs e)
    {
        // Name: 배치N
        int n = 1;
        while (_gridPresets.Any(p => p.Name == $"배치{n}")) n++;

        // The legacy Cols, Rows and dividers come from monitor 0, or from a default grid when
        // there are no monitors.
        var g = _monGrids.Count > 0 ? _monGrids[0] : new MonitorGrid();

        // 현재 배치를 Slots로 직렬화
        var slots = _layout.Select(kv => new WindowSlot
        {
            ProcessName  = kv.Key.ProcessName,
            TitleHint    = kv.Key.Title.Length > 24 ? kv.Key.Title[..24] : kv.Key.Title,
            Hwnd         = kv.Key.Handle,
            TerminalTabIds = TerminalTabIdsFor(kv.Key.Handle),
            MonitorIdx   = kv.Value.MonitorIdx,
            Col          = kv.Value.Col,
            Row          = kv.Value.Row,
            ColSpan      = kv.Value.ColSpan,
            RowSpan      = kv.Value.RowSpan,
        }).ToList();

        // 현재 모니터별 그리드 스냅샷
        var savedGrids = _monGrids.Select(g => new MonitorGridState
        {
            Cols = g.Cols,
            Rows = g.Rows,
            ColDividers = new List<double>(g.ColDividers),
            RowDividers = new List<double>(g.RowDividers)
        }).ToList();

        _gridPresets.Add(new GridPreset
        {
            Name = $"배치{n}",
            Cols = g.Cols, Rows = g.Rows,
            ColDividers = new List<double>(g.ColDividers),
            RowDividers = new List<double>(g.RowDividers),
            Slots = slots,
            MonitorGrids = savedGrids
        });
        // Presets are saved per desktop id, the same scope they were loaded from.
        _config.SaveGridPresets(_gridPresets, _desktopId);
        RebuildPresetRow();
    }

    /// <summary>
    /// Returns the terminal tab ids attached to a window handle, or an empty list when there is no
    /// store or no entry. The full handle-to-ids map is rebuilt on each call, once for every saved
    /// slot.
    /// </summary>
    private List<string> TerminalTabIdsFor(IntPtr hwnd)
    {
        if (_terminalStore == null)
            return new List<string>();

        var ids = Ixronex.ViewModels.WorkspaceViewModel
            .BuildTerminalTabIdsByHwnd(_terminalStore.Current)
            .GetValueOrDefault(hwnd);
        return ids ?? new List<string>();
    }

    // ------------------------------------------------------------------ window refresh
    private void RefreshWindows()
    {
        // The dialog's own handle is excluded, so it never shows up as a card.
        var selfHwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        _windows  = _arranger.GetVisibleWindows(new HashSet<IntPtr> { selfHwnd });
        _monitors = _arranger.GetAllMonitors();
        // The signature must be computed before EnsureMonGrids, because loading the saved grids is
        // keyed by it.
        _monitorSignature = ComputeMonitorSignature(_monitors);

        LogService.Log("Arranger", $"모니터 {_monitors.Count}개 감지, 서명={_monitorSignature}");
        for (int i = 0; i < _monitors.Count; i++)
        {
            var wa = _monitors[i].WorkArea;
            LogService.Log("Arranger", $"  M{i}: {wa.Width}x{wa.Height} at ({wa.Left},{wa.Top}) primary={_monitors[i].IsPrimary} dpi={_monitors[i].Dpi}");
        }

        // Order matters: grids must exist before InitLayout clamps against them, and the restored
        // slots are then clamped into those grids by MapWindowsToSlots.
        EnsureMonGrids();
        InitLayout();
        RestoreLastSession();
        UpdateStatus();
        Redraw();
    }

    /// <summary>
    /// Wraps the saved slots in a throwaway preset and maps them. This moves the real matching
    /// windows back to their cells when the dialog opens.
    /// </summary>
    private void RestoreLastSession()
    {
        var state = _config.LoadInstanceState();
        var slots = LoadSavedWindowSlots(state);
        if (slots.Count == 0) return;

        var preset = new GridPreset { Slots = slots };
        MapWindowsToSlots(preset);
    }

    /// <summary>
    /// Precedence is desktop and signature, then desktop only, then project and signature, then
    /// project only, then global. An empty slot list counts as missing at every level except the
    /// final global fallback, which may itself be empty.
    /// </summary>
    private List<WindowSlot> LoadSavedWindowSlots(InstanceState state)
    {
        // Desktop-scoped arranger state is the primary layout identity.
        if (_projectName != null && _desktopId.HasValue
            && state.DesktopProjectArranges.TryGetValue($"{_projectName}|{_desktopId.Value:N}", out var desktopRoom))
        {
            if (_monitorSignature != "" && desktopRoom.MonitorConfigs.TryGetValue(_monitorSignature, out var rdmc) && rdmc.LastWindowSlots.Count > 0)
                return rdmc.LastWindowSlots;
            if (desktopRoom.LastWindowSlots.Count > 0)
                return desktopRoom.LastWindowSlots;
        }

        // Project-only arranger slots are legacy global compatibility state.
        if (_projectName != null && state.ProjectArranges.TryGetValue(_projectName, out var room))
        {
            if (_monitorSignature != "" && room.MonitorConfigs.TryGetValue(_monitorSignature, out var rmc) && rmc.LastWindowSlots.Count > 0)
                return rmc.LastWindowSlots;

            if (room.LastWindowSlots.Count > 0)
                return room.LastWindowSlots;
        }
        return state.LastWindowSlots;
    }

    /// <summary>
    /// Drops entries whose window handle is no longer listed, then clamps the rest. Windows without
    /// an entry are not added here; they stay off-grid until a drag or slot mapping places them.
    /// </summary>
    private void InitLayout()
    {
        // Ensure all current windows have a cell; remove stale entries
        var currentHandles = _windows.Select(w => w.Handle).ToHashSet();
        foreach (var stale in _layout.Keys.ToList())
            if (!currentHandles.Contains(stale.Handle))
                _layout.Remove(stale);

        // Clamp cell spans to current grid bounds
        foreach (var win in _layout.Keys.ToList())
        {
            var span = _layout[win];
            // Monitor index clamps to the last monitor, or to 0 when there are none. Example:
            // after a shrink from 3 to 2 columns, a span at Col 2 becomes Col 1, and a span at Col
            // 0 with ColSpan 3 becomes ColSpan 2.
            int mon = Math.Clamp(span.MonitorIdx, 0, Math.Max(0, _monitors.Count - 1));
            var grid = GetGrid(mon);
            int col  = Math.Clamp(span.Col, 0, grid.Cols - 1);
            int row  = Math.Clamp(span.Row, 0, grid.Rows - 1);
            int cs   = Math.Clamp(span.ColSpan, 1, grid.Cols - col);
            int rs   = Math.Clamp(span.RowSpan, 1, grid.Rows - row);
            _layout[win] = new CellSpan(mon, col, row, cs, rs);
        }
    }

    // ------------------------------------------------------------------ resize handler
    private void DesktopBorder_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        // The canvas size comes from DesktopBorder, so any resize needs a full redraw.
        Redraw();
    }

    // ------------------------------------------------------------------ redraw
    private void Redraw()
    {
        // The whole canvas is cleared and rebuilt on every call, including hover, drag moves and
        // mouse moves, so no element survives between calls.
        DesktopCanvas.Children.Clear();

        // The 1 px border on each side is subtracted. When either side is under 40 px, the canvas
        // is left empty after clearing.
        double cw = DesktopBorder.ActualWidth  - 2;
        double ch = DesktopBorder.ActualHeight - 2;
        if (cw < 40 || ch < 40) return;

        DesktopCanvas.Width  = cw;
        DesktopCanvas.Height = ch;

        var monCanvasRects = GetMonitorCanvasRects();

        // Draw each monitor background
        for (int mi = 0; mi < monCanvasRects.Length; mi++)
        {
            var mcr = monCanvasRects[mi];
            var monBg = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(0, mcr.W), Height = Math.Max(0, mcr.H),
                Fill = new SolidColorBrush(Color.FromRgb(0x18, 0x18, 0x18))
            };
            Canvas.SetLeft(monBg, mcr.X); Canvas.SetTop(monBg, mcr.Y);
            // Z order by layer: monitor backgrounds -1, cells 0, borders and glows 1, lines and
            // labels 2, divider hit strips 3, span ghost 5, window cards 10, 12 or 50, drop ghost
            // 200, triangle handles 250, buttons 300.
            Canvas.SetZIndex(monBg, -1);
            DesktopCanvas.Children.Add(monBg);
        }

        // Draw each monitor's grid
        for (int mi = 0; mi < monCanvasRects.Length; mi++)
        {
            var mcr = monCanvasRects[mi];
            var grid = GetGrid(mi);
            var colBd = ColBounds(mi, mcr.W);
            var rowBd = RowBounds(mi, mcr.H);

            // Grid cells
            for (int row = 0; row < grid.Rows; row++)
            {
                for (int col = 0; col < grid.Cols; col++)
                {
                    // The cell under the pointer is tinted only in single-cell mode. Span mode
                    // shows the ghost rectangle instead.
                    bool isDragCell = _dragWin != null && !_spanMode
                        && mi == _dragCurrentCell.MonitorIdx
                        && col == _dragCurrentCell.Col
                        && row == _dragCurrentCell.Row;

                    // Cell geometry comes from the boundary arrays, so custom divider positions
                    // give cells of different sizes.
                    double x = mcr.X + colBd[col];
                    double y = mcr.Y + rowBd[row];
                    double w = colBd[col + 1] - colBd[col];
                    double h = rowBd[row + 1] - rowBd[row];

                    var cell = new System.Windows.Shapes.Rectangle
                    {
                        Width = Math.Max(0, w - 1), Height = Math.Max(0, h - 1),
                        Fill = isDragCell
                            ? new SolidColorBrush(Color.FromArgb(0x32, 0x00, 0xB4, 0xFF))
                            : Brushes.Transparent,
                        Stroke = new SolidColorBrush(Color.FromArgb(0x28, 0xC8, 0xC8, 0xC8)),
                        StrokeThickness = 1,
                        StrokeDashArray = new DoubleCollection { 6, 4 }
                    };
                    // The half-pixel offset and 1 px shrink keep the dashed stroke inside its
                    // cell, so neighboring cells do not overlap strokes.
                    Canvas.SetLeft(cell, x + 0.5); Canvas.SetTop(cell, y + 0.5);
                    Canvas.SetZIndex(cell, 0);
                    DesktopCanvas.Children.Add(cell);
                }
            }

            // Monitor border
            var monBorder = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(0, mcr.W), Height = Math.Max(0, mcr.H),
                Fill = Brushes.Transparent,
                Stroke = new SolidColorBrush(Color.FromArgb(0x50, 0x00, 0xB4, 0xFF)),
                StrokeThickness = 1.5
            };
            Canvas.SetLeft(monBorder, mcr.X); Canvas.SetTop(monBorder, mcr.Y);
            Canvas.SetZIndex(monBorder, 1);
            DesktopCanvas.Children.Add(monBorder);

            // Monitor label
            var monArea = mi < _monitors.Count ? _monitors[mi] : null;
            var monLabel = new TextBlock
            {
                Text = (monArea?.IsPrimary == true ? $"모니터 {mi + 1} (주)" : $"모니터 {mi + 1}") + $"  {grid.Cols}×{grid.Rows}",
                Foreground = new SolidColorBrush(Color.FromArgb(0x78, 0x00, 0xB4, 0xFF)),
                FontSize = 10,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(monLabel, mcr.X + 4); Canvas.SetTop(monLabel, mcr.Y + 2);
            Canvas.SetZIndex(monLabel, 2);
            DesktopCanvas.Children.Add(monLabel);

            // +/- buttons (inside canvas)
            int capMon = mi;
            // Column buttons sit at the top right and row buttons at the bottom left. mi is copied
            // into capMon because a for loop variable is one shared variable, and these lambdas
            // run later.
            DrawMonitorButton(mcr.X + mcr.W - 18, mcr.Y + 2, "+", zIndex: 300,
                onClick: () => ChangeGrid(capMon, +1, 0));
            DrawMonitorButton(mcr.X + mcr.W - 34, mcr.Y + 2, "−", zIndex: 300,
                onClick: () => ChangeGrid(capMon, -1, 0));
            DrawMonitorButton(mcr.X + 2, mcr.Y + mcr.H - 16, "+", zIndex: 300,
                onClick: () => ChangeGrid(capMon, 0, +1));
            DrawMonitorButton(mcr.X + 2, mcr.Y + mcr.H - 34, "−", zIndex: 300,
                onClick: () => ChangeGrid(capMon, 0, -1));

            // 열 삼각 핸들 + 폭 지시선
            var handleFill = new SolidColorBrush(Color.FromRgb(0xFF, 0xA0, 0x40));
            var handleActive = new SolidColorBrush(Color.FromRgb(0xFF, 0xD0, 0x80));
            // Divider d is drawn at boundary d+1, because boundary 0 is the monitor's left edge.
            for (int d = 0; d < grid.ColDividers.Count; d++)
            {
                double x = mcr.X + colBd[d + 1];
                // Active means this divider is being dragged. Hovered means the pointer is over
                // its strip. Either one brightens the line and adds an 8 px glow.
                bool isActive  = _divDragging && _divIsCol && _divIndex == d && _divMonitorIdx == mi;
                bool isHovered = _divHovered  && _divHovIsCol && _divHovIndex == d && _divHovMonitorIdx == mi;
                bool highlight = isActive || isHovered;

                if (highlight)
                {
                    var glow = new System.Windows.Shapes.Line
                    {
                        X1 = x, Y1 = mcr.Y, X2 = x, Y2 = mcr.Y + mcr.H,
                        Stroke = new SolidColorBrush(Color.FromArgb(0x19, 0xFF, 0xA0, 0x40)),
                        StrokeThickness = 8,
                        IsHitTestVisible = false
                    };
                    Canvas.SetZIndex(glow, 1);
                    DesktopCanvas.Children.Add(glow);
                }

                var line = new System.Windows.Shapes.Line
                {
                    X1 = x, Y1 = mcr.Y, X2 = x, Y2 = mcr.Y + mcr.H,
                    Stroke = highlight
                        ? new SolidColorBrush(Color.FromArgb(isActive ? (byte)0xFF : (byte)0x99, 0xFF, 0xA0, 0x40))
                        : new SolidColorBrush(Color.FromArgb(0x1A, 0xC8, 0xC8, 0xC8)),
                    StrokeThickness = highlight ? 2 : 1,
                    IsHitTestVisible = false
                };
                Canvas.SetZIndex(line, 2);
                DesktopCanvas.Children.Add(line);

                int capMi = mi, capDi = d;

                // 드래그 가능한 얇은 영역 (삼각 핸들 열)
                var dragArea = new System.Windows.Shapes.Rectangle
                {
                    Width = 16, Height = Math.Max(0, mcr.H),
                    Fill = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)), // 투명하지만 hit-testable
                    Cursor = Cursors.SizeWE,
                    ToolTip = "드래그로 열 너비 조정 / 더블클릭으로 균등 분할"
                };
                // The 16 px strip is centered on the divider, 8 px each side, and spans the full
                // monitor height.
                Canvas.SetLeft(dragArea, x - 8); Canvas.SetTop(dragArea, mcr.Y);
                Canvas.SetZIndex(dragArea, 3);
                // Hover changes need a full redraw, because highlighting exists only in the
                // freshly built elements.
                dragArea.MouseEnter += (_, _) =>
                {
                    _divHovered = true; _divHovIsCol = true; _divHovIndex = capDi; _divHovMonitorIdx = capMi;
                    Redraw();
                };
                dragArea.MouseLeave += (_, _) =>
                {
                    if (!_divDragging)
                    {
                        _divHovered = false;
                        Redraw();
                    }
                };
                // A double click resets this monitor's column dividers to even spacing, moves
                // placed windows and saves. A single click starts a drag. Mouse capture goes to
                // DesktopCanvas, so move and release reach its handlers even though Redraw
                // replaces this strip.
                dragArea.MouseLeftButtonDown += (_, ev) =>
                {
                    if (ev.ClickCount == 2)
                    {
                        GetGrid(capMi).ColDividers = EvenDividers(GetGrid(capMi).Cols);
                        RearrangePlacedWindows();
                        SaveGridState();
                        Redraw();
                    }
                    else
                    {
                        _divDragging = true; _divIsCol = true; _divIndex = capDi; _divMonitorIdx = capMi;
                        DesktopCanvas.CaptureMouse();
                    }
                    ev.Handled = true;
                };
                DesktopCanvas.Children.Add(dragArea);

                // 상단 삼각 핸들 (시각 요소)
                var tri = new System.Windows.Shapes.Polygon
                {
                    Points = new PointCollection { new Point(x, mcr.Y), new Point(x-4, mcr.Y-8), new Point(x+4, mcr.Y-8) },
                    Fill = highlight ? handleActive : handleFill,
                    Opacity = highlight ? 1.0 : 0.45,
                    Cursor = Cursors.SizeWE,
                    ToolTip = "열 너비 조정"
                };
                tri.MouseLeftButtonDown += (_, ev) =>
                {
                    _divDragging = true; _divIsCol = true; _divIndex = capDi; _divMonitorIdx = capMi;
                    DesktopCanvas.CaptureMouse(); ev.Handled = true;
                };
                Canvas.SetZIndex(tri, 250);
                // The polygon points are already in canvas coordinates, so the polygon is
                // positioned at 0,0. The triangle points upward from the monitor's top edge into
                // the padding.
                Canvas.SetLeft(tri, 0); Canvas.SetTop(tri, 0);
                DesktopCanvas.Children.Add(tri);
            }

            // 행 삼각 핸들 + 높이 지시선
            for (int d = 0; d < grid.RowDividers.Count; d++)
            {
                // Same scheme as the columns: row divider d lies at boundary d+1 and uses the same
                // highlight, strip, double-click and capture handling.
                double y = mcr.Y + rowBd[d + 1];
                bool isActive  = _divDragging && !_divIsCol && _divIndex == d && _divMonitorIdx == mi;
                bool isHovered = _divHovered  && !_divHovIsCol && _divHovIndex == d && _divHovMonitorIdx == mi;
                bool highlight = isActive || isHovered;

                if (highlight)
                {
                    var glow = new System.Windows.Shapes.Line
                    {
                        X1 = mcr.X, Y1 = y, X2 = mcr.X + mcr.W, Y2 = y,
                        Stroke = new SolidColorBrush(Color.FromArgb(0x19, 0xFF, 0xA0, 0x40)),
                        StrokeThickness = 8,
                        IsHitTestVisible = false
                    };
                    Canvas.SetZIndex(glow, 1);
                    DesktopCanvas.Children.Add(glow);
                }

                var line = new System.Windows.Shapes.Line
                {
                    X1 = mcr.X, Y1 = y, X2 = mcr.X + mcr.W, Y2 = y,
                    Stroke = highlight
                        ? new SolidColorBrush(Color.FromArgb(isActive ? (byte)0xFF : (byte)0x99, 0xFF, 0xA0, 0x40))
                        : new SolidColorBrush(Color.FromArgb(0x1A, 0xC8, 0xC8, 0xC8)),
                    StrokeThickness = highlight ? 2 : 1,
                    IsHitTestVisible = false
                };
                Canvas.SetZIndex(line, 2);
                DesktopCanvas.Children.Add(line);

                int capMi = mi, capDi = d;

                // 드래그 가능한 얇은 영역 (삼각 핸들 행)
                var dragArea = new System.Windows.Shapes.Rectangle
                {
                    Width = Math.Max(0, mcr.W), Height = 16,
                    Fill = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
                    Cursor = Cursors.SizeNS,
                    ToolTip = "드래그로 행 높이 조정 / 더블클릭으로 균등 분할"
                };
                Canvas.SetLeft(dragArea, mcr.X); Canvas.SetTop(dragArea, y - 8);
                Canvas.SetZIndex(dragArea, 3);
                dragArea.MouseEnter += (_, _) =>
                {
                    _divHovered = true; _divHovIsCol = false; _divHovIndex = capDi; _divHovMonitorIdx = capMi;
                    Redraw();
                };
                dragArea.MouseLeave += (_, _) =>
                {
                    if (!_divDragging)
                    {
                        _divHovered = false;
                        Redraw();
                    }
                };
                dragArea.MouseLeftButtonDown += (_, ev) =>
                {
                    if (ev.ClickCount == 2)
                    {
                        // A double click on a row strip resets only the row dividers. Column
                        // positions are kept.
                        GetGrid(capMi).RowDividers = EvenDividers(GetGrid(capMi).Rows);
                        RearrangePlacedWindows();
                        SaveGridState();
                        Redraw();
                    }
                    else
                    {
                        _divDragging = true; _divIsCol = false; _divIndex = capDi; _divMonitorIdx = capMi;
                        DesktopCanvas.CaptureMouse();
                    }
                    ev.Handled = true;
                };
                DesktopCanvas.Children.Add(dragArea);

                // 왼쪽 삼각 핸들 (시각 요소)
                var tri = new System.Windows.Shapes.Polygon
                {
                    Points = new PointCollection { new Point(mcr.X, y), new Point(mcr.X-8, y-4), new Point(mcr.X-8, y+4) },
                    Fill = highlight ? handleActive : handleFill,
                    Opacity = highlight ? 1.0 : 0.45,
                    Cursor = Cursors.SizeNS,
                    ToolTip = "행 높이 조정"
                };
                // The side triangle starts a row drag without the double-click reset, because it
                // has no click-count check.
                tri.MouseLeftButtonDown += (_, ev) =>
                {
                    _divDragging = true; _divIsCol = false; _divIndex = capDi; _divMonitorIdx = capMi;
                    DesktopCanvas.CaptureMouse(); ev.Handled = true;
                };
                Canvas.SetZIndex(tri, 250);
                Canvas.SetLeft(tri, 0); Canvas.SetTop(tri, 0);
                DesktopCanvas.Children.Add(tri);
            }
        }

        // Ghost while dragging (span mode)
        if (_dragWin != null && _spanMode)
        {
            // The span ghost is drawn on the anchor's monitor whatever monitor the pointer is
            // over, because CalcGhostSpan fixes the monitor.
            var span = CalcGhostSpan();
            if (span.MonitorIdx < monCanvasRects.Length)
            {
                var mcr = monCanvasRects[span.MonitorIdx];
                var colBd = ColBounds(span.MonitorIdx, mcr.W);
                var rowBd = RowBounds(span.MonitorIdx, mcr.H);
                double gx = mcr.X + colBd[span.Col];
                double gy = mcr.Y + rowBd[span.Row];
                double gw = colBd[span.Col + span.ColSpan] - colBd[span.Col];
                double gh = rowBd[span.Row + span.RowSpan] - rowBd[span.Row];
                // Zero or 1 px spans are not drawn.
                if (gw > 1 && gh > 1)
                {
                    var ghost = new System.Windows.Shapes.Rectangle
                    {
                        Width = Math.Max(0, gw - 1), Height = Math.Max(0, gh - 1),
                        Fill = new SolidColorBrush(Color.FromArgb(0x23, 0x00, 0xC8, 0x78)),
                        Stroke = new SolidColorBrush(Color.FromArgb(0x78, 0x00, 0xE6, 0x8C)),
                        StrokeThickness = 2
                    };
                    Canvas.SetLeft(ghost, gx + 0.5); Canvas.SetTop(ghost, gy + 0.5);
                    Canvas.SetZIndex(ghost, 5);
                    DesktopCanvas.Children.Add(ghost);
                }
            }
        }

        // Find swap partner
        WindowInfo? swapPartner = null;
        // The preview swap partner is the first other placed window whose span covers the hovered
        // cell. It is found only in single-cell mode and only when the dragged window already has
        // a slot, the same conditions CommitDrag uses.
        if (_dragWin != null && !_spanMode && _layout.TryGetValue(_dragWin, out _))
        {
            foreach (var (win, span) in _layout)
            {
                if (win == _dragWin) continue;
                if (span.MonitorIdx == _dragCurrentCell.MonitorIdx &&
                    _dragCurrentCell.Col >= span.Col && _dragCurrentCell.Col < span.Col + span.ColSpan &&
                    _dragCurrentCell.Row >= span.Row && _dragCurrentCell.Row < span.Row + span.RowSpan)
                { swapPartner = win; break; }
            }
        }

        // Window cards
        foreach (var win in _windows)
        {
            bool hasSlot = _layout.TryGetValue(win, out var span);
            bool isDragged  = win == _dragWin;
            bool isSwapPartner = win == swapPartner;

            // Canvas position and size
            double vx, vy, vw, vh;
            // A placed window fills its span minus 3 px on every side, so neighboring cards show a
            // gap.
            if (hasSlot && span!.MonitorIdx < monCanvasRects.Length)
            {
                var mcr = monCanvasRects[span.MonitorIdx];
                var colBd = ColBounds(span.MonitorIdx, mcr.W);
                var rowBd = RowBounds(span.MonitorIdx, mcr.H);
                vx = mcr.X + colBd[span.Col] + 3;
                vy = mcr.Y + rowBd[span.Row] + 3;
                vw = colBd[span.Col + span.ColSpan] - colBd[span.Col] - 6;
                vh = rowBd[span.Row + span.RowSpan] - rowBd[span.Row] - 6;
            }
            else
            {
                // Off-grid: show at actual screen position relative to its monitor
                var rect = win.CurrentRect;
                // An off-grid window is drawn on the monitor whose handle matches
                // MonitorFromWindow, or on monitor 0 when none matches.
                var hmon = Win32Api.MonitorFromWindow(win.Handle, Win32Api.MONITOR_DEFAULTTONEAREST);
                int nearestMonIdx = 0;
                for (int i = 0; i < _monitors.Count; i++)
                    if (_monitors[i].Handle == hmon) { nearestMonIdx = i; break; }

                if (nearestMonIdx < monCanvasRects.Length)
                {
                    var mcr = monCanvasRects[nearestMonIdx];
                    var ma = _monitors[nearestMonIdx].WorkArea;
                    double vsx = mcr.W / Math.Max(ma.Width, 1);
                    double vsy = mcr.H / Math.Max(ma.Height, 1);
                    // Example: a 1920 px wide work area drawn 480 px wide gives a scale of 0.25,
                    // so a window whose left edge is 960 px into the monitor appears 240 px in,
                    // plus 2. The clamps keep at least a 20×14 area inside the monitor for the
                    // card.
                    vx = mcr.X + Math.Clamp((rect.Left - ma.Left) * vsx, 0, Math.Max(0, mcr.W - 20)) + 2;
                    vy = mcr.Y + Math.Clamp((rect.Top  - ma.Top)  * vsy, 0, Math.Max(0, mcr.H - 14)) + 2;
                    vw = Math.Clamp(rect.Width * vsx,  4, Math.Max(4, mcr.X + mcr.W - vx)) - 4;
                    vh = Math.Clamp(rect.Height * vsy, 4, Math.Max(4, mcr.Y + mcr.H - vy)) - 4;
                }
                else { vx = 2; vy = 2; vw = 40; vh = 20; }
            }
            // Cards thinner or shorter than 4 px are skipped entirely.
            if (vw < 4 || vh < 4) continue;

            // Color precedence goes dragged, then swap partner, then placed, then off-grid. A
            // dragged window that is also placed uses the dragged look.
            var bgColor = isDragged ? Color.FromArgb(0x3C, 0x50, 0x50, 0x64)
                : isSwapPartner ? Color.FromArgb(0xC8, 0x78, 0x5A, 0x00)
                : hasSlot      ? Color.FromArgb(0xC8, 0x00, 0x5F, 0xAF)
                : Color.FromArgb(0xB4, 0x2D, 0x2D, 0x3C);

            var bdColor = isDragged ? Color.FromArgb(0x64, 0x96, 0x96, 0xB4)
                : isSwapPartner ? Color.FromRgb(0xFF, 0xCC, 0x00)
                : hasSlot      ? Color.FromRgb(0x00, 0x88, 0xEE)
                : Color.FromRgb(0x60, 0x60, 0x80);

            var card = new Border
            {
                Width = vw, Height = vh,
                Background  = new SolidColorBrush(bgColor),
                BorderBrush = new SolidColorBrush(bdColor),
                BorderThickness = new Thickness(hasSlot ? 1.5 : 1),
                CornerRadius = new CornerRadius(3),
                ClipToBounds = true,
                Cursor = Cursors.Hand,
                ToolTip = win.ProcessName + "\n" + win.Title
            };

            var cardContent = new Grid { Margin = new Thickness(4, 2, 4, 2) };
            cardContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cardContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            if (win.Icon != null)
            {
                var icon = new System.Windows.Controls.Image
                {
                    Source = win.Icon,
                    Width = 14, Height = 14,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 1, 4, 0)
                };
                RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.Fant);
                Grid.SetColumn(icon, 0);
                cardContent.Children.Add(icon);
            }

            var textArea = new StackPanel();
            Grid.SetColumn(textArea, 1);
            textArea.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = win.ProcessName,
                Foreground = new SolidColorBrush(hasSlot
                    ? Color.FromRgb(0xFF, 0xFF, 0xFF) : Color.FromRgb(0xB0, 0xB0, 0xC0)),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // The title line is added only when the card is taller than 30 px. Smaller cards show
            // just the process name.
            if (vh > 30)
                textArea.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = win.Title,
                    Foreground = new SolidColorBrush(hasSlot
                        ? Color.FromRgb(0xA0, 0xC8, 0xF0) : Color.FromRgb(0x70, 0x70, 0x90)),
                    FontSize = 9,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 1, 0, 0)
                });
            cardContent.Children.Add(textArea);
            card.Child = cardContent;

            // Drag: left button in place
            card.MouseLeftButtonDown += (s, me) =>
            {
                // The anchor starts equal to the current cell, so a span begun without moving the
                // pointer covers exactly one cell.
                _dragWin = win;
                _spanMode = false;
                _dragCurrentCell = PointToCell(me.GetPosition(DesktopCanvas));
                _spanAnchorCell = _dragCurrentCell;
                DesktopCanvas.CaptureMouse();
                Redraw();
                me.Handled = true;
            };

            Canvas.SetLeft(card, vx); Canvas.SetTop(card, vy);
            // The dragged card is raised above the others. Placed cards sit just above off-grid
            // ones.
            Canvas.SetZIndex(card, isDragged ? 50 : hasSlot ? 12 : 10);
            DesktopCanvas.Children.Add(card);
        }

        // Drop ghost (drag-in-progress)
        if (_dragWin != null)
        {
            // In single-cell mode the drop ghost is one cell on the hovered monitor. In span mode
            // it is the computed span.
            var dropSpan = _spanMode ? CalcGhostSpan() : new CellSpan(_dragCurrentCell.MonitorIdx, _dragCurrentCell.Col, _dragCurrentCell.Row, 1, 1);
            if (dropSpan.MonitorIdx < monCanvasRects.Length)
            {
                var mcr = monCanvasRects[dropSpan.MonitorIdx];
                var colBd = ColBounds(dropSpan.MonitorIdx, mcr.W);
                var rowBd = RowBounds(dropSpan.MonitorIdx, mcr.H);
                double gx = mcr.X + colBd[dropSpan.Col] + 3;
                double gy = mcr.Y + rowBd[dropSpan.Row] + 3;
                double gw = colBd[dropSpan.Col + dropSpan.ColSpan] - colBd[dropSpan.Col] - 6;
                double gh = rowBd[dropSpan.Row + dropSpan.RowSpan] - rowBd[dropSpan.Row] - 6;
                if (gw >= 4 && gh >= 4)
                {
                    var ghost = new Border
                    {
                        Width = gw, Height = gh,
                        Background  = new SolidColorBrush(Color.FromArgb(0x82, 0x00, 0xC8, 0x78)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(0xDC, 0x00, 0xF0, 0x96)),
                        BorderThickness = new Thickness(2),
                        CornerRadius = new CornerRadius(4),
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(ghost, gx); Canvas.SetTop(ghost, gy);
                    Canvas.SetZIndex(ghost, 200);
                    DesktopCanvas.Children.Add(ghost);
                }
            }
        }
    }

    // ------------------------------------------------------------------ drag helpers
    private void DrawMonitorButton(double x, double y, string text, int zIndex, Action onClick)
    {
        // Small buttons drawn on the canvas itself. They are rebuilt on every redraw like
        // everything else.
        var btn = new Button
        {
            Content = text,
            Width = 16, Height = 16,
            Padding = new Thickness(0),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Background = new SolidColorBrush(Color.FromRgb(0x3C, 0x3C, 0x3C)),
            Foreground = new SolidColorBrush(Color.FromRgb(0xD4, 0xD4, 0xD4)),
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand
        };
        // The action is queued with BeginInvoke, so it runs after the click event finishes. The
        // action ends in Redraw, which removes this same button from the canvas.
        btn.Click += (_, _) =>
        {
            LogService.Log("GridBtn", "클릭: " + text);
            // Dispatcher로 안전하게 실행
            Dispatcher.BeginInvoke(onClick);
        };
        Canvas.SetLeft(btn, x); Canvas.SetTop(btn, y);
        Canvas.SetZIndex(btn, zIndex);
        DesktopCanvas.Children.Add(btn);
    }

    /// <summary>
    /// Adds or removes one column or row on one monitor. Counts stay within 1..8 columns and 1..6
    /// rows, and a change that clamps back to the same size does nothing. Both divider lists are
    /// reset to even spacing, so custom positions are lost even in the dimension that did not
    /// change. Example: going from 2 to 3 columns gives dividers 1/3 and 2/3. Windows are not moved
    /// on screen; their spans are only clamped, then the state is saved.
    /// </summary>
    private void ChangeGrid(int monIdx, int colDelta, int rowDelta)
    {
        LogService.Log("GridBtn", $"ChangeGrid mon={monIdx} colDelta={colDelta} rowDelta={rowDelta} monGrids.Count={_monGrids.Count}");
        if (monIdx < 0 || monIdx >= _monGrids.Count)
        {
            LogService.Log("GridBtn", $"무효 monIdx={monIdx}");
            return;
        }
        var g = _monGrids[monIdx];
        int newCols = Math.Clamp(g.Cols + colDelta, 1, 8);
        int newRows = Math.Clamp(g.Rows + rowDelta, 1, 6);
        if (newCols == g.Cols && newRows == g.Rows)
        {
            return;
        }
        g.Cols = newCols;
        g.Rows = newRows;
        g.ColDividers = EvenDividers(newCols);
        g.RowDividers = EvenDividers(newRows);
        // Do NOT reset _layout: windows stay where they are, clamped to new grid bounds.
        InitLayout();
        Redraw();
        SaveGridState();
    }

    /// <summary>
    /// Builds the rectangle between the anchor and the current cell on the anchor's monitor. If the
    /// pointer is over another monitor, its column and row are clamped into the anchor's grid.
    /// Example: anchor at column 1, row 2 and pointer at column 3, row 0 gives Col 1, Row 0,
    /// ColSpan 3, RowSpan 3.
    /// </summary>
    private CellSpan CalcGhostSpan()
    {
        int monIdx = _spanAnchorCell.MonitorIdx;
        var g = GetGrid(monIdx);
        int curCol = Math.Clamp(_dragCurrentCell.Col, 0, g.Cols - 1);
        int curRow = Math.Clamp(_dragCurrentCell.Row, 0, g.Rows - 1);
        int minCol = Math.Min(_spanAnchorCell.Col, curCol);
        int minRow = Math.Min(_spanAnchorCell.Row, curRow);
        int cs = Math.Abs(curCol - _spanAnchorCell.Col) + 1;
        int rs = Math.Abs(curRow - _spanAnchorCell.Row) + 1;
        return new CellSpan(monIdx, minCol, minRow, cs, rs);
    }

    // ------------------------------------------------------------------ mouse events
    private void DesktopCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_divDragging)
        {
            // A divider drag takes priority over a card drag. The two cannot overlap, because both
            // capture the canvas mouse.
            HandleDividerDrag(e);
            return;
        }

        if (_dragWin == null) return;
        _dragCurrentCell = PointToCell(e.GetPosition(DesktopCanvas));

        // If right button held → span mode
        if (e.RightButton == MouseButtonState.Pressed && !_spanMode)
        {
            // When the right button is found held during a move, span mode starts with the anchor
            // at the current cell, not at the cell where the drag began.
            _spanMode = true;
            _spanAnchorCell = _dragCurrentCell;
        }

        Redraw();
    }

    /// <summary>
    /// Converts the pointer to a fraction of the monitor and clamps it so each divider stays at
    /// least 0.04 from its neighbors and from the monitor edges. Example: with dividers 0.33 and
    /// 0.66, dragging divider 0 allows 0.04 to 0.62. The minimum-size hints narrow that range
    /// further. If they cross, hi is set to lo and the divider is held at lo.
    /// </summary>
    private void HandleDividerDrag(MouseEventArgs e)
    {
        var monRects = GetMonitorCanvasRects();
        if (_divMonitorIdx >= monRects.Length) return;
        var mcr = monRects[_divMonitorIdx];
        var g = GetGrid(_divMonitorIdx);

        if (_divIsCol)
        {
            double x = e.GetPosition(DesktopCanvas).X - mcr.X;
            double lo = _divIndex > 0 ? g.ColDividers[_divIndex - 1] + 0.04 : 0.04;
            double hi = _divIndex < g.ColDividers.Count - 1 ? g.ColDividers[_divIndex + 1] - 0.04 : 0.96;

            // 앱 최소 크기 힌트 존중: 드래그 중인 divider를 양옆 cell에 횡단하는 모든 창 검사
            ApplyMinSizeConstraintCol(ref lo, ref hi, _divIndex, g, _divMonitorIdx);
            if (lo > hi) hi = lo; // 제약이 범위를 초과하면 고정
            g.ColDividers[_divIndex] = Math.Clamp(x / mcr.W, lo, hi);
        }
        else
        {
            double y = e.GetPosition(DesktopCanvas).Y - mcr.Y;
            double lo = _divIndex > 0 ? g.RowDividers[_divIndex - 1] + 0.04 : 0.04;
            double hi = _divIndex < g.RowDividers.Count - 1 ? g.RowDividers[_divIndex + 1] - 0.04 : 0.96;

            ApplyMinSizeConstraintRow(ref lo, ref hi, _divIndex, g, _divMonitorIdx);
            if (lo > hi) hi = lo;
            g.RowDividers[_divIndex] = Math.Clamp(y / mcr.H, lo, hi);
        }
        Redraw();
    }

    /// <summary>드래그 중인 세로 divider를 양옆 cell에 걸친 창들의
    /// 앱 최소 크기 힌트(WM_GETMINMAXINFO ptMinTrackSize)에 맞게 허용 범위를 제한.
    /// cell span 전체가 아니라 실제 드래그 되는 divider 경계만 제약하여
    /// 3열 이상에서도 원하는 경계를 드래그할 수 있게 함.</summary>
    private void ApplyMinSizeConstraintCol(ref double lo, ref double hi, int divIndex, MonitorGrid g, int monIdx)
    {
        // Worked case: with a 1920 wide work area and a window needing 480 logical pixels, minFrac
        // is 0.25, capped at 0.4. If the window's span ends at the dragged divider and starts at
        // 0, lo rises to at least 0.25. If it starts just right of the divider and ends at the
        // monitor edge, hi falls to at most 0.75.
        if (monIdx >= _monitors.Count) return;
        double monW = _monitors[monIdx].WorkArea.Width;
        if (monW <= 0) return;

        foreach (var (win, span) in _layout)
        {
            if (span.MonitorIdx != monIdx) continue;

            // The window's current edges are read from the live divider list. An edge at the
            // monitor border uses 0.0 or 1.0.
            double curLo = span.Col > 0 ? g.ColDividers[span.Col - 1] : 0.0;
            int endCol = span.Col + span.ColSpan - 1;
            double curHi = endCol < g.Cols - 1 ? g.ColDividers[endCol] : 1.0;

            var minSize = GetMinTrackSizeLogical(win.Handle);
            // Windows that report no minimum width are skipped.
            if (minSize.X <= 0) continue;

            double minFrac = Math.Min(minSize.X / monW, 0.4);

            // divIndex == endCol: 창이 이 divider의 왼쪽에 인접 → 최소 보장 필요
            if (endCol == divIndex)
                lo = Math.Max(lo, curLo + minFrac);
            // divIndex == span.Col-1: 창이 이 divider의 오른쪽에 인접 → 최대 제한 필요
            if (span.Col - 1 == divIndex)
                hi = Math.Min(hi, curHi - minFrac);
        }
    }

    /// <summary>
    /// Row version of the column rule, using heights, RowDividers and the work area height.
    /// </summary>
    private void ApplyMinSizeConstraintRow(ref double lo, ref double hi, int divIndex, MonitorGrid g, int monIdx)
    {
        if (monIdx >= _monitors.Count) return;
        double monH = _monitors[monIdx].WorkArea.Height;
        if (monH <= 0) return;

        foreach (var (win, span) in _layout)
        {
            if (span.MonitorIdx != monIdx) continue;

            double curLo = span.Row > 0 ? g.RowDividers[span.Row - 1] : 0.0;
            int endRow = span.Row + span.RowSpan - 1;
            double curHi = endRow < g.Rows - 1 ? g.RowDividers[endRow] : 1.0;

            var minSize = GetMinTrackSizeLogical(win.Handle);
            if (minSize.Y <= 0) continue;

            double minFrac = Math.Min(minSize.Y / monH, 0.4);

            if (endRow == divIndex)
                lo = Math.Max(lo, curLo + minFrac);
            if (span.Row - 1 == divIndex)
                hi = Math.Min(hi, curHi - minFrac);
        }
    }

    /// <summary>Win32 GetMinTrackSize는 물리 픽셀을 반환.
    /// divider는 논리(DPI 무관) 좌표에서 동작하므로 DPI 기준 96에 맞춰 스케일 다운.</summary>
    private static Win32Api.POINT GetMinTrackSizeLogical(IntPtr hwnd)
    {
        // Example: a minimum of 600 physical pixels on a 144 DPI window becomes 400 logical
        // pixels. A DPI of 0 is treated as 96, so the value is left unscaled.
        var physical = Win32Api.GetMinTrackSize(hwnd);
        uint dpi = Win32Api.GetDpiForWindow(hwnd);
        if (dpi == 0) dpi = 96;
        return new Win32Api.POINT(
            (int)Math.Round(physical.X * 96.0 / dpi),
            (int)Math.Round(physical.Y * 96.0 / dpi));
    }

    /// <summary>
    /// Ending a divider drag clears hover and moves every placed window to its new cell rect, then
    /// saves. A card drop commits only when the left button is released, so releasing the right
    /// button keeps the drag going in span mode.
    /// </summary>
    private void DesktopCanvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_divDragging)
        {
            _divDragging = false;
            _divHovered = false;
            DesktopCanvas.ReleaseMouseCapture();
            RearrangePlacedWindows();
            SaveGridState();
            return;
        }

        if (_dragWin == null) return;
        if (e.ChangedButton == MouseButton.Left) CommitDrag();
    }

    /// <summary>
    /// Leaving the canvas ends either drag the same way a release does. A card drag commits at the
    /// last hovered cell.
    /// </summary>
    private void DesktopCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        if (_divDragging)
        {
            _divDragging = false;
            _divHovered = false;
            DesktopCanvas.ReleaseMouseCapture();
            RearrangePlacedWindows();
            SaveGridState();
            return;
        }

        if (_dragWin != null) CommitDrag();
    }

    /// <summary>
    /// A right press during a card drag anchors the span at the press point. The event is marked
    /// handled, so the right press does not go on to other handlers.
    /// </summary>
    private void DesktopCanvas_RightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_dragWin == null) return;
        if (!_spanMode)
        {
            _spanMode = true;
            _spanAnchorCell = PointToCell(e.GetPosition(DesktopCanvas));
            Redraw();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Releases capture and works out the target span. A swap happens only in single-cell mode when
    /// the dragged window already had a slot: the partner takes the old span and both windows are
    /// moved. Otherwise only the dragged window moves, and other windows covering the target keep
    /// their spans, so spans can overlap. Placement exceptions are swallowed one by one.
    /// </summary>
    private void CommitDrag()
    {
        if (_dragWin == null) return;
        DesktopCanvas.ReleaseMouseCapture();

        var newSpan = _spanMode
            ? CalcGhostSpan()
            : new CellSpan(_dragCurrentCell.MonitorIdx, _dragCurrentCell.Col, _dragCurrentCell.Row, 1, 1);

        // Check swap via _layout (uses current grid)
        bool hadSlot = _layout.TryGetValue(_dragWin, out var oldSpan);
        WindowInfo? swapPartner = null;

        if (!_spanMode && hadSlot)
        {
            foreach (var (win, span) in _layout)
            {
                if (win == _dragWin) continue;
                if (span.MonitorIdx == newSpan.MonitorIdx &&
                    newSpan.Col >= span.Col && newSpan.Col < span.Col + span.ColSpan &&
                    newSpan.Row >= span.Row && newSpan.Row < span.Row + span.RowSpan)
                { swapPartner = win; break; }
            }
        }

        if (swapPartner != null)
        {
            _layout[_dragWin] = newSpan;
            _layout[swapPartner] = oldSpan!;
            // Re-place both windows
            try { var (swx, swy, sww, swh) = CellScreenRect(newSpan); _arranger.PlaceWindowAt(_dragWin.Handle, swx, swy, sww, swh); } catch { }
            try { var (swx2, swy2, sww2, swh2) = CellScreenRect(oldSpan!); _arranger.PlaceWindowAt(swapPartner.Handle, swx2, swy2, sww2, swh2); } catch { }
        }
        else
        {
            _layout[_dragWin] = newSpan;
            try { var (x, y, w, h) = CellScreenRect(newSpan); _arranger.PlaceWindowAt(_dragWin.Handle, x, y, w, h); } catch { }
        }

        _dragWin = null;
        _spanMode = false;
        Redraw();
    }

    /// <summary>
    /// Finds the monitor rect containing the point, then the first column and row whose far
    /// boundary lies beyond it; the last column and row catch the edge itself. A point in a gap or
    /// in the padding returns monitor 0, cell 0,0.
    /// </summary>
    private CellPos PointToCell(System.Windows.Point pos)
    {
        var monRects = GetMonitorCanvasRects();
        for (int mi = 0; mi < monRects.Length; mi++)
        {
            var mcr = monRects[mi];
            if (pos.X < mcr.X || pos.X >= mcr.X + mcr.W || pos.Y < mcr.Y || pos.Y >= mcr.Y + mcr.H) continue;
            var g = GetGrid(mi);
            var colBd = ColBounds(mi, mcr.W);
            var rowBd = RowBounds(mi, mcr.H);
            double relX = pos.X - mcr.X, relY = pos.Y - mcr.Y;
            int col = g.Cols - 1;
            for (int c = 0; c < g.Cols; c++) if (relX < colBd[c + 1]) { col = c; break; }
            int row = g.Rows - 1;
            for (int r = 0; r < g.Rows; r++) if (relY < rowBd[r + 1]) { row = r; break; }
            return new CellPos(mi, col, row);
        }
        return new CellPos(0, 0, 0);
    }

    // ------------------------------------------------------------------ grid math helpers
    private static List<double> EvenDividers(int n) =>
        Enumerable.Range(1, n - 1).Select(i => (double)i / n).ToList();

    /// <summary>
    /// Turns the divider fractions into pixel boundaries, with Cols+1 entries. Example: 3 columns,
    /// dividers 0.25 and 0.5, width 400 gives 0, 100, 200 and 400.
    /// </summary>
    private double[] ColBounds(int monIdx, double monW)
    {
        var g = GetGrid(monIdx);
        var b = new double[g.Cols + 1];
        b[0] = 0;
        for (int i = 0; i < g.ColDividers.Count; i++) b[i + 1] = g.ColDividers[i] * monW;
        b[g.Cols] = monW;
        return b;
    }

    /// <summary>
    /// Same as ColBounds for rows, with Rows+1 entries from 0 to the monitor's canvas height.
    /// </summary>
    private double[] RowBounds(int monIdx, double monH)
    {
        var g = GetGrid(monIdx);
        var b = new double[g.Rows + 1];
        b[0] = 0;
        for (int i = 0; i < g.RowDividers.Count; i++) b[i + 1] = g.RowDividers[i] * monH;
        b[g.Rows] = monH;
        return b;
    }

    // Returns per-monitor canvas rects (X, Y, W, H) within DesktopCanvas
    private record struct MonitorCanvasRect(double X, double Y, double W, double H);

    /// <summary>
    /// Scales the whole virtual work area uniformly into the size Redraw assigned, leaving 10 px
    /// padding, centered on the canvas. Each distinct left or top edge beyond the first adds a 20
    /// px gap. Example: two 1920×1080 monitors side by side on an 800×400 canvas give one column
    /// gap and a scale of about 0.198, so the monitors sit at x 20 and x 420, each about 380×214.
    /// </summary>
    private MonitorCanvasRect[] GetMonitorCanvasRects()
    {
        double cw = DesktopCanvas.Width, ch = DesktopCanvas.Height;
        if (_monitors.Count == 0) return Array.Empty<MonitorCanvasRect>();

        var virtualRect = _arranger.GetVirtualWorkArea();
        // Gaps come from distinct edge values, not from adjacency, so monitors that are offset but
        // overlap in x still count as separate columns.
        var uniqueXs = _monitors.Select(m => m.WorkArea.Left).Distinct().OrderBy(x => x).ToList();
        var uniqueYs = _monitors.Select(m => m.WorkArea.Top).Distinct().OrderBy(y => y).ToList();
        int colGaps = Math.Max(0, uniqueXs.Count - 1);
        int rowGaps = Math.Max(0, uniqueYs.Count - 1);

        const double gap = 20, padding = 10;
        double availW = cw - padding * 2 - colGaps * gap;
        double availH = ch - padding * 2 - rowGaps * gap;
        double scale = Math.Min(availW / Math.Max(virtualRect.Width, 1), availH / Math.Max(virtualRect.Height, 1));

        var colIndex = new Dictionary<int, int>();
        for (int i = 0; i < uniqueXs.Count; i++) colIndex[uniqueXs[i]] = i;

        var rowIndex = new Dictionary<int, int>();
        for (int i = 0; i < uniqueYs.Count; i++) rowIndex[uniqueYs[i]] = i;

        double totalW = virtualRect.Width * scale + colGaps * gap;
        double totalH = virtualRect.Height * scale + rowGaps * gap;
        double offsetX = (cw - totalW) / 2;
        double offsetY = (ch - totalH) / 2;

        var result = new MonitorCanvasRect[_monitors.Count];
        for (int i = 0; i < _monitors.Count; i++)
        {
            var wa = _monitors[i].WorkArea;
            int ci = colIndex.GetValueOrDefault(wa.Left, 0);
            int ri = rowIndex.GetValueOrDefault(wa.Top, 0);

            result[i] = new MonitorCanvasRect(
                X: (wa.Left - virtualRect.Left) * scale + ci * gap + offsetX,
                Y: (wa.Top - virtualRect.Top) * scale + ri * gap + offsetY,
                W: wa.Width * scale,
                H: wa.Height * scale);
        }
        return result;
    }

    /// <summary>
    /// Hands the span and the monitor's current grid to the service, which computes the screen
    /// rectangle. Divider edits take effect on the next placement.
    /// </summary>
    private (int x, int y, int w, int h) CellScreenRect(CellSpan span)
    {
        var g = GetGrid(span.MonitorIdx);
        // Pass the current grid dividers to the arranger service
        var grid = new MonitorGridState
        {
            Cols = g.Cols, Rows = g.Rows,
            ColDividers = g.ColDividers, RowDividers = g.RowDividers
        };
        return WindowArrangerService.CellScreenRect(span, _monitors, grid);
    }

    // ------------------------------------------------------------------ UI actions
    private void UpdateStatus()
    {
        // Example status: "3개 창 · M1:2×2, M2:3×1". The window count includes off-grid windows.
        var gridDesc = string.Join(", ", _monGrids.Select((g, i) => $"M{i+1}:{g.Cols}×{g.Rows}"));
        StatusLabel.Text = _windows.Count == 0
            ? "창 없음"
            : $"{_windows.Count}개 창 · {gridDesc}";
    }

    /// <summary>
    /// Re-reads the monitors and signature before placing, but does not resize _monGrids. Each
    /// window is placed from its current span. A failure is logged and the loop continues with the
    /// next window.
    /// </summary>
    private void RearrangePlacedWindows()
    {
        LogService.Log("Arranger", $"Dialog rearrange placed windows requested existingSig={_monitorSignature} slots={_layout.Count}");

        _monitors = _arranger.GetAllMonitors();
        _monitorSignature = ComputeMonitorSignature(_monitors);

        LogService.Log("Arranger", $"Dialog rearrange monitor snapshot sig={_monitorSignature} monitors={_monitors.Count}");
        foreach (var (win, span) in _layout)
        {
            try
            {
                var (x, y, w, h) = CellScreenRect(span);
                _arranger.PlaceWindowAt(win.Handle, x, y, w, h);
                LogService.Log("Arranger", $"Dialog placed hwnd=0x{win.Handle:X} proc={win.ProcessName}.exe title=\"{win.Title}\" mon={span.MonitorIdx} col={span.Col} row={span.Row} span={span.ColSpan}x{span.RowSpan} rect=[{x},{y} {w}x{h}]");
            }
            catch (Exception ex)
            {
                LogService.Log("Arranger", $"Dialog place failed hwnd=0x{win.Handle:X} proc={win.ProcessName}.exe mon={span.MonitorIdx} col={span.Col} row={span.Row}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        LogService.Log("Arranger", $"Dialog rearrange placed windows finished slots={_layout.Count}");
    }

    // ------------------------------------------------------------------ hidden legacy controls (replaced by canvas dividers)
    private void Handle_MouseMove(object sender, MouseEventArgs e) { }
    /// <summary>
    /// Empty handlers, kept because the hidden controls still reference them.
    /// </summary>
    private void Handle_MouseUp(object sender, MouseEventArgs e) { }
    // The footer buttons change the first monitor's grid, the one the single-monitor state mirrors.
    private void AddCol_Click(object sender, RoutedEventArgs e) => ChangeGrid(0, +1, 0);
    private void RemoveCol_Click(object sender, RoutedEventArgs e) => ChangeGrid(0, -1, 0);
    private void AddRow_Click(object sender, RoutedEventArgs e) => ChangeGrid(0, 0, +1);
    private void RemoveRow_Click(object sender, RoutedEventArgs e) => ChangeGrid(0, 0, -1);

    /// <summary>
    /// Considers only presets that have slots, scores each against the current windows and applies
    /// the best one. When several presets tie, the one listed first wins, because the sort is
    /// stable. A best score under 0.2 applies nothing and only reports it.
    /// </summary>
    private void AutoMap_Click(object sender, RoutedEventArgs e)
    {
        // 가장 유사한 저장 배치를 찾아 자동 적용
        var presets = _gridPresets.Where(p => p.Slots.Count > 0).ToList();
        if (presets.Count == 0)
        {
            StatusLabel.Text = "저장된 창 배치가 없습니다.";
            return;
        }

        // 유사도 계산: 저장된 슬롯과 현재 창의 매칭도
        var best = presets
            .Select(p => (preset: p, score: ComputeSimilarity(p, _windows)))
            .OrderByDescending(x => x.score)
            .First();

        if (best.score < 0.2)
        {
            StatusLabel.Text = "유사한 저장 배치를 찾지 못했습니다.";
            return;
        }

        ApplyPreset(best.preset);
        UpdateStatus();
        // Appends the preset name and its score as a whole percentage, for example 58%, to the
        // status set by UpdateStatus.
        StatusLabel.Text += $"  ·  '{best.preset.Name}' 자동 매핑 ({best.score:P0})";
    }

    private void MapPreset_Click(object sender, RoutedEventArgs e)
    {
        // The preset comes from the menu item's Tag, set in MakePresetCard.
        if (sender is not FrameworkElement fe || fe.Tag is not GridPreset preset) return;
        ApplyPreset(preset);
        UpdateStatus();
        if (preset.Slots.Count > 0)
            StatusLabel.Text += $"  ·  '{preset.Name}' 매핑 완료";
    }

    // 저장된 배치와 현재 창 목록의 유사도 (0~1)
    private static double ComputeSimilarity(GridPreset preset, List<WindowInfo> windows)
    {
        // Score is 0.7 times the matched fraction plus 0.3 times the count agreement. Example: 3
        // slots, 4 windows and 2 matches give a total of 4, so 0.5 × 0.7 + 0.75 × 0.3 = 0.575.
        if (preset.Slots.Count == 0 || windows.Count == 0) return 0;

        var remaining = windows.ToList();
        int matched = 0;

        foreach (var slot in preset.Slots)
        {
            // Prefers a window whose process name and title prefix both match, then falls back to
            // process name alone. A window is removed once matched, so it counts for one slot
            // only.
            var win = remaining.FirstOrDefault(w =>
                w.ProcessName.Equals(slot.ProcessName, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(slot.TitleHint) &&
                w.Title.StartsWith(slot.TitleHint, StringComparison.OrdinalIgnoreCase))
                ?? remaining.FirstOrDefault(w =>
                    w.ProcessName.Equals(slot.ProcessName, StringComparison.OrdinalIgnoreCase));

            if (win != null) { remaining.Remove(win); matched++; }
        }

        int total = Math.Max(preset.Slots.Count, windows.Count);
        return (double)matched / total * 0.7 + (1 - Math.Abs(preset.Slots.Count - windows.Count) / (double)total) * 0.3;
    }

    // Called after applying a preset: bind windows to slots
    private void MapWindowsToSlots(GridPreset preset)
    {
        // Refresh monitor data to ensure correct mapping (preset may have been saved
        // with different monitor indices than current)
        _monitors = _arranger.GetAllMonitors();
        // Matches greedily in slot order with the same rules as ComputeSimilarity, so an earlier
        // slot can take a window that a later slot would have matched better. The monitors are
        // re-read, but the signature and grids are not. Each span is clamped like InitLayout and
        // the real window is moved, with failures swallowed. Windows that match no slot keep their
        // current spans.
        var remaining = _windows.ToList();
        foreach (var slot in preset.Slots)
        {
            var win = remaining.FirstOrDefault(w =>
                w.ProcessName.Equals(slot.ProcessName, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(slot.TitleHint) &&
                w.Title.StartsWith(slot.TitleHint, StringComparison.OrdinalIgnoreCase))
              ?? remaining.FirstOrDefault(w =>
                w.ProcessName.Equals(slot.ProcessName, StringComparison.OrdinalIgnoreCase));

            if (win == null) continue;
            remaining.Remove(win);

            int monIdx = Math.Clamp(slot.MonitorIdx, 0, Math.Max(0, _monitors.Count - 1));
            var g = GetGrid(monIdx);
            int col   = Math.Clamp(slot.Col,      0, g.Cols - 1);
            int row   = Math.Clamp(slot.Row,      0, g.Rows - 1);
            int colS  = Math.Clamp(slot.ColSpan,  1, g.Cols - col);
            int rowS  = Math.Clamp(slot.RowSpan,  1, g.Rows - row);
            var span  = new CellSpan(monIdx, col, row, colS, rowS);
            _layout[win] = span;

            try { var (x, y, w, h) = CellScreenRect(span); _arranger.PlaceWindowAt(win.Handle, x, y, w, h); } catch { }
        }
    }

    /// <summary>
    /// Closing raises Closing, which saves the state.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Text that is not a number is ignored. A parsed value is clamped to -10..10 and saved on
    /// every valid keystroke, but the box keeps the text as typed, so typing 25 stores 10.
    /// </summary>
    private void OverlapBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (int.TryParse(OverlapBox.Text, out var v))
        {
            v = Math.Clamp(v, -10, 10);
            _arranger.OverlapPixels = v;
            var settings = _config.LoadSettings();
            settings.OverlapPixels = v;
            _config.SaveSettings(settings);
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape or Ctrl+C closes the dialog. Ctrl+C requires Control alone; any other modifier
        // held with it does not close.
        if (e.Key == Key.Escape || (e.Key == Key.C && e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.Control))
        {
            Close();
            e.Handled = true;
        }
    }

    private void RenamePreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not GridPreset preset) return;
        var dlg = new Ixronex.Views.Dialogs.RenameDialog(preset.Name) { Owner = this };
        // Cancel, or a blank name, leaves the preset unchanged. A new name is trimmed and saved,
        // then the row is rebuilt.
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.NewName)) return;
        preset.Name = dlg.NewName.Trim();
        _config.SaveGridPresets(_gridPresets, _desktopId);
        RebuildPresetRow();
    }

    private void DeletePreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not GridPreset preset) return;
        // The preset is removed only after the user confirms with OK. The list is then saved for
        // this desktop and the row rebuilt.
        if (System.Windows.MessageBox.Show($"'{preset.Name}' 배치를 삭제할까요?", "배치 삭제 확인",
            System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;
        _gridPresets.Remove(preset);
        _config.SaveGridPresets(_gridPresets, _desktopId);
        RebuildPresetRow();
    }
}
