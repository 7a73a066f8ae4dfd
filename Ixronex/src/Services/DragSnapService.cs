/*
 * Tracks window move and resize drags from system move/size start and end events, and while a drag
 * is tracked it polls the cursor and keys on the UI dispatcher about every 16 ms to drive grid
 * overlays and snapping. In a move drag the cursor is hit-tested against cell rectangles
 * precomputed at drag start, and modifier presses (right button or Ctrl) and cell changes go into
 * a DragSnapStateMachine; HandleStateActions applies the actions it returns, and a commit ends in
 * a queued SnapWindowToCell. In a resize drag of a grid-aligned window, the code picks the column
 * or row divider behind the dragged edge and previews its clamped position. On release it writes
 * the new ratio into the grid and re-snaps every aligned window on that monitor. Monitors, grids
 * and rects are cached per drag, deferred callbacks check the captured session id or handle before
 * acting, and an overlay failure swaps in a NullOverlayPresenter while input handling and
 * placement go on.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services.DragSnap;

namespace Ixronex.Services;

public sealed class DragSnapService : IDisposable
{
    private readonly WindowArrangerService _arranger;
    /// <summary>
    /// Called at every move/size start; the grid list it returns is cached for the drag, and a
    /// resize release writes new divider ratios straight into those grid objects.
    /// </summary>
    private readonly Func<List<MonitorGridState>> _gridProvider;
    private readonly IVirtualDesktopManager? _vdm;
    /// <summary>
    /// Used both as the fallback owner check for this process's windows when no owner callback is
    /// given and as the window whose desktop decides whether drags are honoured.
    /// </summary>
    private readonly nint _ownWindowHandle;
    /// <summary>
    /// Invoked with the monitor index and the grid whose dividers were just changed by a resize
    /// release.
    /// </summary>
    private readonly Action<int, MonitorGridState>? _onGridUpdated;
    /// <summary>
    /// Invoked only after SnapWindowToCell returns without throwing inside a queued commit.
    /// </summary>
    private readonly Action<nint, CellSpan>? _onWindowSnapped;
    /// <summary>
    /// When set, its result replaces IsOwnDesktopActive at drag start; false makes the drag be
    /// ignored entirely.
    /// </summary>
    private readonly Func<nint, bool>? _tryActivateContext;
    /// <summary>
    /// Decides which windows of this process may take part; without it only _ownWindowHandle
    /// qualifies.
    /// </summary>
    private readonly Func<nint, bool>? _isRegisteredOwner;

    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable for as long as the
    /// hook is installed.
    /// </summary>
    private Win32Api.WinEventDelegate? _hookProc;
    private nint _hookHandle;
    /// <summary>
    /// Non-zero only while a drag is tracked; IsDragActive, END filtering and every deferred
    /// callback compare against it.
    /// </summary>
    private nint _draggingHwnd;
    /// <summary>
    /// EndDrag cancels any drag released less than 100 ms after this time.
    /// </summary>
    private DateTime _moveStartTime;
    /// <summary>
    /// Filled through RegisterExcluded, which the default overlay presenter receives, so its own
    /// windows never trigger the hook or count as grid windows.
    /// </summary>
    private readonly HashSet<nint> _excludedHandles = [];
    private readonly uint _ownPid = (uint)Environment.ProcessId;

    // 当前鼠标下对应的高亮
    private CellSpan? _lastHighlightedCell;
    /// <summary>
    /// -1 means no monitor currently shows a highlight or moving line.
    /// </summary>
    private int _lastHighlightMonitor = -1;

    // 拖拽状态
    private DragKind _dragKind;
    /// <summary>
    /// Outer window rect in DPI-unaware coordinates, the baseline DetectDragKind compares each
    /// frame against.
    /// </summary>
    private Win32Api.RECT _dragStartRect;
    private Win32Api.RECT _dragStartFrameRect;  // 拖拽开始时的逻辑 frame
    /// <summary>
    /// The three divider fields use -1 for none; a monitor index of -1 means this resize has no
    /// preview and no grid update on release.
    /// </summary>
    private int _activeDividerColIdx = -1;
    private int _activeDividerRowIdx = -1;
    private int _activeDividerMonitorIdx = -1;

    // 轮询定时器
    private DispatcherTimer? _pollTimer;
    /// <summary>
    /// Not readonly because it is replaced on display changes and by a NullOverlayPresenter after
    /// any overlay failure.
    /// </summary>
    private IOverlayPresenter _overlayPresenter;
    /// <summary>
    /// Once set, RefreshDisplayConfiguration keeps building a NullOverlayPresenter instead of a
    /// real one.
    /// </summary>
    private bool _overlayPermanentlyDisabled;

    // resize 时计算 span 用（光标锚）
    private Win32Api.POINT _dragStartCursor;
    /// <summary>
    /// Set in the background by SchedulePreviewRangeUpdate with minimum-size limits; until it
    /// arrives the preview uses the neighbour-only range.
    /// </summary>
    private (double Min, double Max)? _previewColRange;
    private (double Min, double Max)? _previewRowRange;
    private readonly DragSnapStateMachine _stateMachine = new();
    /// <summary>
    /// Renewed by each BeginDrag, so queued preview and commit callbacks from an earlier drag can
    /// tell they are stale.
    /// </summary>
    private Guid _dragSessionId;
    private bool _prevModifierDown;
    /// <summary>
    /// Last span sent to the overlay; a ShowSpan action for the same span is skipped to avoid
    /// redrawing.
    /// </summary>
    private CellSpan? _lastSpanCell;
    /// <summary>
    /// Mirrors Shift as seen by the last frame: while true the frame does nothing and overlays stay
    /// hidden, and on release it cancels the snap.
    /// </summary>
    private bool _shiftSuppressed;
    /// <summary>
    /// False until the first modifier sample of a drag, so that sample ignores the "pressed since
    /// last call" bit.
    /// </summary>
    private bool _modifierSampled;

    // 拖拽期间缓存（避免每帧重算）
    private List<(CellSpan Span, Win32Api.RECT Rect)>? _cachedRects;
    private List<MonitorArea>? _cachedMonitors;
    private List<MonitorGridState>? _cachedGrids;

    public DragSnapService(
        WindowArrangerService arranger,
        Func<List<MonitorGridState>> gridProvider,
        nint ownWindowHandle,
        Action<int, MonitorGridState>? onGridUpdated = null,
        Action<nint, CellSpan>? onWindowSnapped = null,
        Func<nint, bool>? tryActivateContext = null,
        Func<nint, bool>? isRegisteredOwner = null,
        IOverlayPresenter? overlayPresenter = null)
    {
        _arranger = arranger;
        _gridProvider = gridProvider;
        _ownWindowHandle = ownWindowHandle;
        _onGridUpdated = onGridUpdated;
        _onWindowSnapped = onWindowSnapped;
        _tryActivateContext = tryActivateContext;
        _isRegisteredOwner = isRegisteredOwner;
        // The default presenter gets RegisterExcluded so every overlay window it creates is
        // skipped by the event hook.
        _overlayPresenter = overlayPresenter ?? new Win32LayeredOverlayPresenter(RegisterExcluded);
        // If creating the COM object fails, _vdm stays null and IsOwnDesktopActive then allows
        // every drag.
        try { _vdm = new VirtualDesktopManagerClass() as IVirtualDesktopManager; } catch { _vdm = null; }
    }

    public bool IsDragActive => _draggingHwnd != nint.Zero;

    public void Dispose()
    {
        // Stop unhooks and stops polling before the presenter goes away, so no frame can touch a
        // disposed presenter.
        Stop();
        _overlayPresenter.Dispose();
    }

    /// <summary>
    /// Zero handles are ignored, and the set makes registering the same handle twice harmless.
    /// </summary>
    public void RegisterExcluded(nint hwnd) { if (hwnd != nint.Zero) _excludedHandles.Add(hwnd); }

    public void Start()
    {
        // A second Start while hooked does nothing.
        if (_hookHandle != nint.Zero) return;
        _hookProc = OnWinEvent;
        // The event range covers only move/size start and end; process and thread 0 with
        // WINEVENT_OUTOFCONTEXT receive these events from all processes, delivered on the thread
        // that called Start.
        _hookHandle = Win32Api.SetWinEventHook(
            Win32Api.EVENT_SYSTEM_MOVESIZESTART,
            Win32Api.EVENT_SYSTEM_MOVESIZEEND,
            nint.Zero, _hookProc, 0, 0,
            Win32Api.WINEVENT_OUTOFCONTEXT);
        LogService.Log("DragSnap", $"Start() hookHandle={_hookHandle}, ownHwnd={_ownWindowHandle}, ownPid={_ownPid}");
        SchedulePrewarm();
    }

    private void SchedulePrewarm()
    {
        // Runs at ApplicationIdle, so by then Stop or a drag may have happened, which is why the
        // state is checked again inside.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (_hookHandle == nint.Zero || _draggingHwnd != nint.Zero) return;
            var monitors = _arranger.GetAllMonitors();
            ExecuteOverlay(presenter => presenter.Prewarm(monitors), nameof(IOverlayPresenter.Prewarm));
        }, DispatcherPriority.ApplicationIdle);
    }

    public void Stop()
    {
        // Polling stops before unhooking; the overlay presenter is left alive so Start can be
        // called again.
        StopRendering();
        if (_hookHandle != nint.Zero) { Win32Api.UnhookWinEvent(_hookHandle); _hookHandle = nint.Zero; }
        _hookProc = null;
    }

    public void DisableOverlays()
    {
        _overlayPermanentlyDisabled = true;
        // The flag is set first so the null presenter also survives later display refreshes.
        ReplaceOverlayWithNull("render failure");
    }

    public void RefreshDisplayConfiguration()
    {
        // Abandons any drag in progress without EndDrag or a state machine cancel; BeginDrag
        // resets the state machine on the next drag.
        StopRendering();
        HideOverlays();
        _draggingHwnd = nint.Zero;
        _cachedRects = null;
        _cachedMonitors = null;
        _cachedGrids = null;
        // The old presenter's disposal errors are swallowed so a broken presenter cannot block
        // building a new one.
        try { _overlayPresenter.Dispose(); }
        catch { }

        _overlayPresenter = _overlayPermanentlyDisabled
            ? new NullOverlayPresenter()
            : new Win32LayeredOverlayPresenter(RegisterExcluded);
        SchedulePrewarm();
    }

    private void OnWinEvent(nint hWinEventHook, uint eventType, nint hwnd,
        int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
    {
        if (hwnd == nint.Zero) return;
        if (_excludedHandles.Contains(hwnd)) return;
        // PID 级排除：自家进程中未登记的窗口不参与吸附
        Win32Api.GetWindowThreadProcessId(hwnd, out var pid);
        // Windows of this process pass only when the owner callback accepts them, or, without a
        // callback, when they are the main window.
        if (pid == _ownPid) {
            bool ownsOwnWindow = _isRegisteredOwner?.Invoke(hwnd) ?? hwnd == _ownWindowHandle;
            if (!ownsOwnWindow)
                return;
        }

        if (eventType == Win32Api.EVENT_SYSTEM_MOVESIZESTART)
        {
            // The baseline check runs before the grids are read so the log line can show both
            // values even when the drag is then ignored.
            bool activeAtBaseline = _tryActivateContext?.Invoke(hwnd) ?? IsOwnDesktopActive();
            var grids = _gridProvider();
            LogService.Log("DragSnap", $"MOVESIZE_START hwnd={hwnd}, desktopActive={activeAtBaseline}, grids={grids.Count}");
            if (!activeAtBaseline) return;
            BeginDrag(hwnd);
        }
        else if (eventType == Win32Api.EVENT_SYSTEM_MOVESIZEEND)
        {
            // END events for windows other than the tracked one are dropped, including drags
            // BeginDrag declined to track.
            if (hwnd == _draggingHwnd) EndDrag(hwnd);
        }
    }

    // vdm == null → 早前创建失败，按"当前 desktop"放行，保持功能可用
    // 查询失败或异常也按放行处理
    private bool IsOwnDesktopActive()
    {
        if (_vdm == null || _ownWindowHandle == nint.Zero) return true;
        try
        {
            // A failing HRESULT counts as active, like the null case above; otherwise the out flag
            // decides.
            return _vdm.IsWindowOnCurrentVirtualDesktop(_ownWindowHandle, out bool b) != 0 || b;
        }
        catch { return true; }
    }

    private void BeginDrag(nint hwnd)
    {
        // Repeated start events for the same window keep the current drag state.
        if (_draggingHwnd == hwnd) return; // 已在拖拽同一窗口
        // A start on a different window drops the old drag without EndDrag, so the old window is
        // never snapped.
        if (_draggingHwnd != nint.Zero)
        {
            StopRendering();
            HideOverlays();
            _draggingHwnd = nint.Zero;
        }

        var grids = _gridProvider();
        // With no grids or no monitors, _draggingHwnd stays zero and the matching END event is
        // ignored.
        if (grids.Count == 0) return;

        var allMonitors = _arranger.GetAllMonitors();
        if (allMonitors.Count == 0) return;

        _draggingHwnd = hwnd;
        _moveStartTime = DateTime.UtcNow;
        _dragKind = DragKind.Unknown;
        _lastHighlightedCell = null;
        _lastHighlightMonitor = -1;
        _activeDividerColIdx = -1;
        _activeDividerRowIdx = -1;
        _activeDividerMonitorIdx = -1;
        _previewColRange = null;
        _previewRowRange = null;
        _lastSpanCell = null;
        _dragSessionId = Guid.NewGuid();
        _stateMachine.Begin();
        _prevModifierDown = false;
        _shiftSuppressed = false;
        _modifierSampled = false;
        // Reads and discards the modifier keys once so their "pressed since last call" bit does
        // not carry presses from before the drag.
        PrimeModifierLatch();

        _cachedRects = WindowArrangerService.PrecomputeCellRects(allMonitors, grids);
        _cachedMonitors = allMonitors;
        _cachedGrids = grids;

        _dragStartRect = GetOuterRect(hwnd);
        _dragStartFrameRect = GetLogicalFrameRect(hwnd);
        // If the cursor cannot be read the anchor falls back to (0,0).
        _dragStartCursor = GetUnawareCursorPos(out var start) ? start : default;

        // 不在这里 Show()——延后到 OnFrame 判定出拖拽类型之后。
        StartRendering();
    }

    private void EndDrag(nint hwnd)
    {
        // Shift is read before anything else so a press at release time cancels even if no frame
        // saw it.
        bool shiftPressed = (Win32Api.GetAsyncKeyState(Win32Api.VK_SHIFT) & 0x8000) != 0;
        var kind = _dragKind; // FinishInputTracking 会清零
        try
        {
            StopRendering();
            HideOverlays();

            var elapsed = (DateTime.UtcNow - _moveStartTime).TotalMilliseconds;
            // Releases within 100 ms are treated as clicks and cancel the state machine instead of
            // snapping.
            if (elapsed < 100)
            {
                HandleStateActions(_stateMachine.Cancel());
                return;
            }
            if (_shiftSuppressed || shiftPressed)
            {
                HandleStateActions(_stateMachine.Cancel());
                return;
            }

            // The finally block still runs FinishInputTracking on every early return below.
            if (IsResizeKind(kind))
            {
                // resize 路径：用松开时的实时位置重算 divider，再 snap 所有窗口
                if (_activeDividerMonitorIdx < 0) return;

                // The values are copied into locals because the deferred callback runs after
                // FinishInputTracking, and a new drag could overwrite the fields.
                var monitors = _cachedMonitors;
                var grids = _cachedGrids;
                int colDividerIdx = _activeDividerColIdx;
                int rowDividerIdx = _activeDividerRowIdx;
                int monitorIdx = _activeDividerMonitorIdx;
                var startRect = _dragStartRect;
                if (monitors == null || grids == null) return;

                // Deferred to ApplicationIdle; the window's frame is read inside the callback
                // rather than now.
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (!Win32Api.IsWindow(hwnd)) return;
                    ResizeSnapWithGridUpdate(hwnd, kind, monitors, grids,
                        colDividerIdx, rowDividerIdx, monitorIdx, startRect);
                }, DispatcherPriority.ApplicationIdle);
            }
            else
            {
                // For a move, the state machine decides from the last highlighted cell whether to
                // emit RequestCommit or just clear.
                HandleStateActions(_stateMachine.MoveSizeEnded(_lastHighlightedCell));
            }
        }
        finally { FinishInputTracking(); }
    }

    /// <summary>
    /// The caches and _dragKind are left as they are; with polling stopped and _draggingHwnd zero,
    /// nothing reads them until BeginDrag replaces them.
    /// </summary>
    private void FinishInputTracking()
    {
        StopRendering();
        HideOverlays();
        _draggingHwnd = nint.Zero;
        _lastSpanCell = null;
        _prevModifierDown = false;
        _modifierSampled = false;
        _lastHighlightedCell = null;
        _lastHighlightMonitor = -1;
    }

    // ================================================================
    // 轮询（主线程，无阻塞，WPF 动画可正常运行）
    // ================================================================

    private void StartRendering()
    {
        // Only one timer exists at a time; it runs at Input priority on the application
        // dispatcher.
        if (_pollTimer != null) return;
        _pollTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Input,
            OnFrame, Application.Current.Dispatcher);
        _pollTimer.Start();
    }

    private void StopRendering()
    {
        // Stopping and nulling lets StartRendering build a fresh timer for the next drag.
        _pollTimer?.Stop();
        _pollTimer = null;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        // Guards a frame queued before the caches were cleared.
        if (_cachedRects == null) return;

        // A failed cursor read skips the frame entirely.
        if (!GetUnawareCursorPos(out var cursor)) { return; }

        bool currentShiftDown = (Win32Api.GetAsyncKeyState(Win32Api.VK_SHIFT) & 0x8000) != 0;
        // Only a change in Shift is acted on, so holding it does not resend ShiftChanged every 16
        // ms.
        if (currentShiftDown != _shiftSuppressed)
        {
            _shiftSuppressed = currentShiftDown;
            HandleStateActions(_stateMachine.ShiftChanged(currentShiftDown));
            if (currentShiftDown) HideOverlays();
            else if (_overlayPresenter.IsAvailable && _dragKind != DragKind.Unknown
                     && _cachedMonitors != null && _cachedGrids != null)
            {
                ShowOverlays(_cachedMonitors, _cachedGrids);
                // 重置缓存让下一帧强制重绘高亮
                _lastHighlightedCell = null;
                _lastHighlightMonitor = -1;
                _lastSpanCell = null;
            }
        }

        if (_shiftSuppressed)
        {
            return;
        }

        // 懒检测拖拽类型（等窗口边移动超 2px）
        if (_dragKind == DragKind.Unknown)
        {
            // Classification is lazy: the first frame where an edge has moved more than 2 px fixes
            // the kind, and until then the frame stops here.
            var cur = GetOuterRect(_draggingHwnd);
            _dragKind = DetectDragKind(_dragStartRect, cur);
            if (_dragKind == DragKind.Unknown) return;
            HandleStateActions(_stateMachine.Classify(_dragKind));

            if (IsResizeKind(_dragKind))
            {
                // resize 路径：找被拖边对应的 divider
                FindActiveDivider();
                // 清除 cell 高亮
                ExecuteOverlay(p => p.ClearHighlights(), nameof(IOverlayPresenter.ClearHighlights));
                _lastHighlightMonitor = -1;
                // A resize whose divider lookup failed shows nothing, since there is no line to
                // preview.
                if (_activeDividerMonitorIdx < 0)
                    // 窗口未挨着任何 gridline（divider 查找失败）无预览，直接隐藏覆盖层
                    HideOverlays();
                else if (_overlayPresenter.IsAvailable && _cachedMonitors != null && _cachedGrids != null)
                    ShowOverlays(_cachedMonitors, _cachedGrids);
            }
            else if (_overlayPresenter.IsAvailable && _cachedMonitors != null && _cachedGrids != null)
            {
                ShowOverlays(_cachedMonitors, _cachedGrids);
            }
        }

        // resize 路径：光标锚实时算 ratio + 高亮当前 monitor 的线
        if (IsResizeKind(_dragKind))
        {
            // Checked every frame because a single-edge drag can become a corner drag after
            // classification.
            TryUpgradeToCornerResize();
            UpdateResizeHighlight(cursor);
            return;
        }

        var currentCell = WindowArrangerService.HitTestCell(cursor, _cachedRects);
        short rightButtonState = Win32Api.GetAsyncKeyState(Win32Api.VK_RBUTTON);
        short controlState = Win32Api.GetAsyncKeyState(Win32Api.VK_CONTROL);
        // The first sample of the drag ignores the tap bit so a press before the drag is not read
        // as a tap.
        var modifierSample = ResolveModifierSample(_prevModifierDown, rightButtonState, controlState, isFirstSampleOfDrag: !_modifierSampled);
        _modifierSampled = true;
        bool modifierDown = modifierSample.IsDown;

        // A press and release that both fell between two polls are replayed as a press then a
        // release on the current cell in one frame; this only happens in Moving and over a cell.
        if (modifierSample.WasTappedBetweenPolls
            && _stateMachine.State == DragSnapState.Moving
            && currentCell != null)
        {
            _lastHighlightedCell = currentCell;
            HandleStateActions(_stateMachine.ModifierPressed(currentCell));
            CancelNativeMoveLoop();
            HandleStateActions(_stateMachine.ModifierReleased(currentCell));
            // When the release asks for a commit, tracking ends now so later frames and the END
            // event do not act on the drag again.
            if (_stateMachine.IsCommitInFlight)
            {
                FinishInputTracking();
                return;
            }
        }
        else if (!modifierSample.WasTappedBetweenPolls && !_prevModifierDown && modifierDown)
        {
            HandleStateActions(_stateMachine.ModifierPressed(currentCell));
        }
        else if (!modifierSample.WasTappedBetweenPolls && _prevModifierDown && !modifierDown)
        {
            CancelNativeMoveLoop();
            HandleStateActions(_stateMachine.ModifierReleased(_lastHighlightedCell ?? currentCell));
            if (_stateMachine.IsCommitInFlight)
            {
                FinishInputTracking();
                return;
            }
        }
        // Not reached on the commit returns above, but FinishInputTracking resets it there.
        _prevModifierDown = modifierDown;

        // Outside span selection, any leftover highlight is cleared once and the markers are reset
        // so this does not repeat each frame.
        if (_stateMachine.State == DragSnapState.SpanSelecting
            && currentCell != null)
        {
            _lastHighlightedCell = currentCell;
            HandleStateActions(_stateMachine.UpdateCursor(currentCell));
        }
        else if (_lastHighlightedCell != null || _lastHighlightMonitor >= 0)
        {
            ExecuteOverlay(p => p.ClearHighlights(), nameof(IOverlayPresenter.ClearHighlights));
            _lastHighlightedCell = null;
            _lastHighlightMonitor = -1;
        }
    }

    // resize 拖拽中：按光标位移算被拖边的位置比例，clamp 到 divider 合法范围后高亮
    private void UpdateResizeHighlight(Win32Api.POINT cursor)
    {
        // Example: work area left 0 and width 1920, start frame right edge 960, cursor moved +192
        // px, so the edge is at 1152 and the ratio is 0.6 before being clamped into the divider
        // range.
        if (_activeDividerMonitorIdx < 0) return;
        if (_cachedMonitors == null || _cachedGrids == null) return;
        int monIdx = _activeDividerMonitorIdx;
        var monitor = _cachedMonitors[monIdx];
        var grid = _cachedGrids[monIdx];
        var wa = monitor.WorkArea;
        var startFrame = _dragStartFrameRect;

        double? xRatio = null, yRatio = null;

        // The pattern unwraps the nullable range; a null range leaves that axis's ratio null, so
        // HighlightMovingLine gets no value for it.
        if (_activeDividerColIdx >= 0 && wa.Width > 0
            && ((_previewColRange ?? ColDividerRange(grid, _activeDividerColIdx, wa.Width, monitor.Dpi, null)) is var xRange)
            && xRange is { } xR)
        {
            int edgeX = HasLeft(_dragKind) ? startFrame.Left : startFrame.Right;
            int edgeScreenX = edgeX + cursor.X - _dragStartCursor.X;
            xRatio = Math.Clamp((double)(edgeScreenX - wa.Left) / wa.Width, xR.Min, xR.Max);
        }

        if (_activeDividerRowIdx >= 0 && wa.Height > 0
            && ((_previewRowRange ?? RowDividerRange(grid, _activeDividerRowIdx, wa.Height, monitor.Dpi, null)) is var yRange)
            && yRange is { } yR)
        {
            int edgeY = HasTop(_dragKind) ? startFrame.Top : startFrame.Bottom;
            int edgeScreenY = edgeY + cursor.Y - _dragStartCursor.Y;
            yRatio = Math.Clamp((double)(edgeScreenY - wa.Top) / wa.Height, yR.Min, yR.Max);
        }

        // Moving to another monitor first clears lines drawn on the previous one.
        if (monIdx != _lastHighlightMonitor)
        {
            ExecuteOverlay(p => p.ClearMovingLines(), nameof(IOverlayPresenter.ClearMovingLines));
            _lastHighlightMonitor = monIdx;
        }
        ExecuteOverlay(p => p.HighlightMovingLine(monIdx, xRatio, yRatio), nameof(IOverlayPresenter.HighlightMovingLine));
    }

    // 找被拖边对应的 col/row divider，并安排预览范围计算
    private void FindActiveDivider()
    {
        // The monitor comes from MonitorFromWindow with nearest fallback and must match a cached
        // monitor handle; the occupied span is found from the start frame within 30 px.
        if (_cachedMonitors == null || _cachedGrids == null) return;

        // 找拖拽窗口所在的 monitor
        nint hMon = Win32Api.MonitorFromWindow(_draggingHwnd, Win32Api.MONITOR_DEFAULTTONEAREST);
        int monitorIdx = _cachedMonitors.FindIndex(m => m.Handle == hMon);
        if (monitorIdx < 0) { LogService.Log("DragSnap", $"FindActiveDivider hwnd=0x{_draggingHwnd:X} kind={_dragKind} → no monitor match"); return; }

        var grid = _cachedGrids[monitorIdx];

        // 用拖拽开始时的逻辑 frame 找当前占据的 cell
        var currentCell = FindCellForWindowByRect(_dragStartFrameRect, _cachedMonitors, monitorIdx, grid, 30);
        if (currentCell == null) { LogService.Log("DragSnap", $"FindActiveDivider hwnd=0x{_draggingHwnd:X} kind={_dragKind} frame=[{_dragStartFrameRect.Left},{_dragStartFrameRect.Top},{_dragStartFrameRect.Right},{_dragStartFrameRect.Bottom}] → not grid-aligned, skip"); return; }
        var span = currentCell.Value;

        // 按 resize kind 取单 divider：左/上边取 idx-1，右/下边取该边所在 idx。
        int colDividerIdx = -1, rowDividerIdx = -1;
        // Example with 3 columns and the window in column 1: a left drag uses divider 0 and a
        // right drag uses divider 1; a left edge in column 0 or a right edge in the last column
        // has no divider.
        if (HasLeft(_dragKind))
        {
            if (span.Col > 0) colDividerIdx = span.Col - 1;
        }
        else if (HasRight(_dragKind))
        {
            int rightCol = span.Col + span.ColSpan - 1;
            if (rightCol < grid.Cols - 1) colDividerIdx = rightCol;
        }
        if (HasTop(_dragKind))
        {
            if (span.Row > 0) rowDividerIdx = span.Row - 1;
        }
        else if (HasBottom(_dragKind))
        {
            int bottomRow = span.Row + span.RowSpan - 1;
            if (bottomRow < grid.Rows - 1) rowDividerIdx = bottomRow;
        }

        LogService.Log("DragSnap", $"FindActiveDivider hwnd=0x{_draggingHwnd:X} kind={_dragKind} span=mon{monitorIdx}/col{span.Col}/row{span.Row}/{span.ColSpan}×{span.RowSpan} → col={colDividerIdx} row={rowDividerIdx}");

        // When neither axis has a divider the fields stay -1, which callers read as "no preview".
        if (colDividerIdx >= 0 || rowDividerIdx >= 0)
        {
            _activeDividerColIdx = colDividerIdx;
            _activeDividerRowIdx = rowDividerIdx;
            _activeDividerMonitorIdx = monitorIdx;
            SchedulePreviewRangeUpdate();
        }
    }

    // 单边 resize 过程中若窗口实际变成了包含该边的角拖，切换到对应 corner kind，
    // 重新查找 divider 并刷新覆盖层。
    private void TryUpgradeToCornerResize()
    {
        // 早退：当前还在单边 resize 才有切换空间
        if (!IsSingleEdgeResize(_dragKind)) return;

        // Only upgrades, never downgrades: UpgradeToCorner returns the current kind unless the new
        // detection is a corner that keeps the edge already being dragged.
        var detected = DetectDragKind(_dragStartRect, GetOuterRect(_draggingHwnd));
        var upgraded = UpgradeToCorner(_dragKind, detected);
        if (upgraded == _dragKind) return;

        LogService.Log("DragSnap", $"resize kind {_dragKind} → {upgraded} hwnd=0x{_draggingHwnd:X}");
        // True means overlays were already shown for the old kind, so they are not shown again
        // below.
        bool needReshow = _activeDividerMonitorIdx >= 0;
        _dragKind = upgraded;
        // 1. 清空 divider 选择 state
        _activeDividerColIdx = _activeDividerRowIdx = _activeDividerMonitorIdx = -1;
        // 2. 清空 cached preview range
        _previewColRange = _previewRowRange = null;
        // 3. 按新 kind 重算 divider
        FindActiveDivider();
        // 4. 没有任何 valid divider 则隐藏；之前未显示过则显示覆盖层
        if (_activeDividerMonitorIdx < 0) HideOverlays();
        else if (!needReshow && _overlayPresenter.IsAvailable && _cachedMonitors != null && _cachedGrids != null)
        {
            ShowOverlays(_cachedMonitors, _cachedGrids);
            _lastHighlightMonitor = -1;
        }
    }

    // 单边 kind 升级为 corner：detected 必须是角且包含当前被拖的那条边。
    // 例如 cur=ResizeLeft, detected=ResizeBottomLeft → ResizeBottomLeft。
    // 其他情况返回 cur。
    internal static DragKind UpgradeToCorner(DragKind current, DragKind detected)
    {
        // Non-corner detections, including Move and Unknown, leave the current kind unchanged.
        if (!IsCornerResize(detected)) return current;
        bool keepsEdge = current switch
        {
            DragKind.ResizeLeft => HasLeft(detected),
            DragKind.ResizeRight => HasRight(detected),
            DragKind.ResizeTop => HasTop(detected),
            DragKind.ResizeBottom => HasBottom(detected),
            _ => false
        };
        if (!keepsEdge) return current;
        return detected;
    }

    // 后台计算考虑其他窗口最小尺寸的 divider 预览范围；会话或 divider 变化则放弃结果。
    private void SchedulePreviewRangeUpdate()
    {
        // Everything the callback needs is captured now, and the callback checks session, window
        // and monitor before it starts.
        var sessionId = _dragSessionId;
        nint hwnd = _draggingHwnd;
        var monitors = _cachedMonitors;
        var grids = _cachedGrids;
        int monIdx = _activeDividerMonitorIdx;
        int colIdx = _activeDividerColIdx;
        int rowIdx = _activeDividerRowIdx;
        var startFrame = _dragStartFrameRect;
        if (monitors == null || grids == null || monIdx < 0 || monIdx >= grids.Count) return;

        // Background priority is lower than the Input-priority poll timer, so frames keep running
        // while this waits.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (_dragSessionId != sessionId
                || _draggingHwnd != hwnd
                || _activeDividerMonitorIdx != monIdx)
                return;

            try
            {
                var timer = Stopwatch.StartNew();
                var grid = grids[monIdx];
                var monitor = monitors[monIdx];
                var gridWindows = CollectGridWindows(hwnd, startFrame, monitors, monIdx, grid);
                // Checked again after the window scan, so a divider change during the scan
                // discards the result.
                if (_activeDividerColIdx != colIdx || _activeDividerRowIdx != rowIdx) return;

                if (colIdx >= 0)
                    _previewColRange = ColDividerRange(grid, colIdx, monitor.WorkArea.Width, monitor.Dpi, gridWindows);
                if (rowIdx >= 0)
                    _previewRowRange = RowDividerRange(grid, rowIdx, monitor.WorkArea.Height, monitor.Dpi, gridWindows);
                LogService.Log("DragSnap", $"preview range col={FormatRange(_previewColRange)} row={FormatRange(_previewRowRange)} windows={gridWindows.Count} {timer.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                LogService.Error("DragSnap.PreviewRange", ex);
            }
        }, DispatcherPriority.Background);
    }

    private static string FormatRange((double Min, double Max)? range)
        => range is { } r ? $"{r.Min:F3}~{r.Max:F3}" : "-";

    // 单 divider resize 的合法范围（比例 [0,1]）。
    // 起点：左右 neighbor divider ±1%（防止挤过 neighbor）
    // 再叠加：gridWindows 里共享这条 divider 左右的窗口要求的最小宽度
    internal static (double Min, double Max)? ColDividerRange(
        MonitorGridState grid,
        int divIndex,
        double monW,
        uint monDpi,
        List<(nint Hwnd, CellSpan Span)>? gridWindows)
    {
        // Example: ColDividers [0.33, 0.66] gives divider 0 the range 0.01 to 0.65 and divider 1
        // the range 0.34 to 0.99; null when the index is out of range or the neighbours are less
        // than 0.02 apart.
        if (divIndex < 0 || divIndex >= grid.ColDividers.Count) return null;
        double lo = divIndex > 0 ? grid.ColDividers[divIndex - 1] + 0.01 : 0.01;
        double hi = divIndex < grid.ColDividers.Count - 1 ? grid.ColDividers[divIndex + 1] - 0.01 : 0.99;
        if (lo > hi) return null;

        double softLo = lo, softHi = hi;
        if (gridWindows != null)
            ApplyMinSizeConstraintCol(ref softLo, ref softHi, divIndex, grid, monW, monDpi, gridWindows);

        // 软限 clamp 回 [lo, hi]（基础邻居范围），防止越过 neighbor。
        return ClampSoftRange(softLo, softHi, lo, hi);
    }

    /// <summary>
    /// Row counterpart of ColDividerRange, with the same 0.01 margins, null cases and clamp back to
    /// the neighbour range.
    /// </summary>
    internal static (double Min, double Max)? RowDividerRange(
        MonitorGridState grid,
        int divIndex,
        double monH,
        uint monDpi,
        List<(nint Hwnd, CellSpan Span)>? gridWindows)
    {
        if (divIndex < 0 || divIndex >= grid.RowDividers.Count) return null;
        double lo = divIndex > 0 ? grid.RowDividers[divIndex - 1] + 0.01 : 0.01;
        double hi = divIndex < grid.RowDividers.Count - 1 ? grid.RowDividers[divIndex + 1] - 0.01 : 0.99;
        if (lo > hi) return null;

        double softLo = lo, softHi = hi;
        if (gridWindows != null)
            ApplyMinSizeConstraintRow(ref softLo, ref softHi, divIndex, grid, monH, monDpi, gridWindows);

        return ClampSoftRange(softLo, softHi, lo, hi);
    }

    // 软限范围 Clamp 回 [baseLo, baseHi]；若软限互相冲突则收缩为单点。
    private static (double Min, double Max) ClampSoftRange(double lo, double hi, double baseLo, double baseHi)
    {
        // Example: soft range 0.2 to 0.1 inside base 0.01 to 0.99 stays 0.2 and 0.1 after
        // clamping, then lo drops to hi, giving the single point 0.1.
        lo = Math.Clamp(lo, baseLo, baseHi);
        hi = Math.Clamp(hi, baseLo, baseHi);
        if (lo > hi) lo = hi;
        return (lo, hi);
    }

    // 收集当前 monitor 上对齐 grid 的可见窗口（用于最小尺寸感知）
    private List<(nint Hwnd, CellSpan Span)> CollectGridWindows(nint hwnd, Win32Api.RECT startRect,
        List<MonitorArea> monitors, int monitorIdx, MonitorGridState grid)
    {
        // Skips this process's unregistered windows and the dragged window, then keeps only those
        // whose logical frame matches a span on this monitor within 30 px.
        var allWindows = _arranger.GetVisibleWindows(_excludedHandles, false);
        var gridWindows = new List<(nint Hwnd, CellSpan Span)>();
        foreach (var w in allWindows.Where(w => {
            Win32Api.GetWindowThreadProcessId(w.Handle, out var pid);
            bool ownsOwnWindow = _isRegisteredOwner?.Invoke(w.Handle) ?? w.Handle == _ownWindowHandle;
            return !(pid == _ownPid && !ownsOwnWindow) && w.Handle != hwnd;
        }))
        {
            var span = FindCellForWindowByRect(GetLogicalFrameRect(w.Handle), monitors, monitorIdx, grid, 30);
            if (span != null) gridWindows.Add((w.Handle, span.Value));
        }
        // The dragged window is matched by its start frame, since its current frame has already
        // moved away from its cell.
        var draggedSpan = FindCellForWindowByRect(startRect, monitors, monitorIdx, grid, 30);
        if (draggedSpan != null)
            gridWindows.Add((hwnd, draggedSpan.Value));
        return gridWindows;
    }

    // resize 松开后：被拖边的最终位置 → divider 比例，按窗口最小尺寸合法区间 Clamp，
    // 写回 grid 后把同 monitor 上的 grid 窗口全部 snap 到新位置。
    private void ResizeSnapWithGridUpdate(nint hwnd, DragKind kind,
        List<MonitorArea> monitors, List<MonitorGridState> grids,
        int colDividerIdx, int rowDividerIdx, int monitorIdx, Win32Api.RECT startRect)
    {
        // The window may have closed before this idle callback ran, and grids may have changed
        // size since the drag.
        if (!Win32Api.IsWindow(hwnd)) return;
        if (monitorIdx >= grids.Count) return;
        var grid = grids[monitorIdx];

        var monitor = monitors[monitorIdx];
        var wa = monitor.WorkArea;
        // The final edge comes from the live logical frame, not from the cursor-based preview.
        var curRect = GetLogicalFrameRect(hwnd);

        // Spans are matched against the dividers before the update, then each window is snapped
        // with the updated grid below, so neighbours follow the divider.
        var gridWindows = CollectGridWindows(hwnd, startRect, monitors, monitorIdx, grid);

        LogService.Log("DragSnap", $"ResizeSnap cur=[{curRect.Left},{curRect.Top},{curRect.Right},{curRect.Bottom}] kind={kind} colDiv={colDividerIdx} rowDiv={rowDividerIdx}");

        if (colDividerIdx >= 0)
        {
            int edgeX = HasLeft(kind) ? curRect.Left : curRect.Right;
            var colRange = ColDividerRange(grid, colDividerIdx, wa.Width, monitor.Dpi, gridWindows);
            if (colRange != null)
            {
                var (min, max) = colRange.Value;
                double ratio = Math.Clamp((double)(edgeX - wa.Left) / wa.Width, min, max);
                LogService.Log("DragSnap", $"  col edge={edgeX} lo={min:F3} hi={max:F3} → ColDiv[{colDividerIdx}]={ratio:F3}");
                // This writes into the grid object shared with the cache and the provider's list,
                // not into a copy.
                grid.ColDividers[colDividerIdx] = ratio;
            }
            else
            {
                LogService.Log("DragSnap", "  col SKIPPED (neighbors out of order)");
            }
        }

        if (rowDividerIdx >= 0)
        {
            int edgeY = HasTop(kind) ? curRect.Top : curRect.Bottom;
            var rowRange = RowDividerRange(grid, rowDividerIdx, wa.Height, monitor.Dpi, gridWindows);
            if (rowRange != null)
            {
                var (min, max) = rowRange.Value;
                double ratio = Math.Clamp((double)(edgeY - wa.Top) / wa.Height, min, max);
                LogService.Log("DragSnap", $"  row edge={edgeY} lo={min:F3} hi={max:F3} → RowDiv[{rowDividerIdx}]={ratio:F3}");
                // A null row range is skipped without a log line, unlike the column case.
                grid.RowDividers[rowDividerIdx] = ratio;
            }
        }

        // 所有窗口 snap 到新 grid 位置（包括拖拽的 + 其他同 monitor 窗口）
        foreach (var (h, span) in gridWindows)
            if (Win32Api.IsWindow(h))
                _arranger.SnapWindowToCell(h, span, monitors, grid);

        // Only called after the grid has been changed and the windows snapped.
        _onGridUpdated?.Invoke(monitorIdx, grid);
    }

    // 把共享这条 divider 的窗口的最小宽度施加到 `lo`/`hi`。
    internal static void ApplyMinSizeConstraintCol(
        ref double lo, ref double hi, int divIndex,
        MonitorGridState grid, double monW, uint monDpi,
        List<(nint Hwnd, CellSpan Span)> gridWindows,
        Func<nint, int>? getMinWidth = null, Func<nint, uint>? getWindowDpi = null)
    {
        // Example: monW 1920 and a minimum width of 480 at dpi 144 give 320 logical px, a ratio of
        // about 0.167; a window whose right edge is this divider with left edge 0.33 raises lo to
        // about 0.497, and a window starting just right of the divider lowers hi by its ratio.
        if (monW <= 0) return;
        getMinWidth ??= hwnd => Win32Api.GetMinTrackSize(hwnd).X;
        getWindowDpi ??= hwnd => Win32Api.GetDpiForWindow(hwnd);
        foreach (var (h, span) in gridWindows)
        {
            double leftEdge = span.Col > 0 ? grid.ColDividers[span.Col - 1] : 0.0;
            int rightColIdx = span.Col + span.ColSpan - 1;
            double rightEdge = rightColIdx < grid.Cols - 1 ? grid.ColDividers[rightColIdx] : 1.0;

            int minW = getMinWidth(h);
            if (minW <= 0) continue;
            // A zero window DPI falls back to the monitor DPI, then to 96.
            uint dpi = getWindowDpi(h); if (dpi == 0) dpi = monDpi > 0 ? monDpi : 96;
            double minWLogical = minW * (96.0 / dpi);
            // Each window's required share is capped at 0.4 of the monitor.
            double minRatio = Math.Min(minWLogical / monW, 0.4);
            LogService.Log("DragSnap", $"  minCol hwnd=0x{(long)h:X} col={span.Col} span={span.ColSpan} rightColIdx={rightColIdx} minW={minW} dpi={dpi} monDpi={monDpi} minWLogical={minWLogical:F1} minRatio={minRatio:F3}");

            // Windows spanning across the divider match neither test and add no limit.
            if (rightColIdx == divIndex)
                lo = Math.Max(lo, leftEdge + minRatio);
            if (span.Col - 1 == divIndex)
                hi = Math.Min(hi, rightEdge - minRatio);
        }
    }

    internal static void ApplyMinSizeConstraintRow(
        ref double lo, ref double hi, int divIndex,
        MonitorGridState grid, double monH, uint monDpi,
        List<(nint Hwnd, CellSpan Span)> gridWindows,
        Func<nint, int>? getMinHeight = null, Func<nint, uint>? getWindowDpi = null)
    {
        // Row counterpart of ApplyMinSizeConstraintCol: windows ending at the divider raise lo,
        // windows starting just below it lower hi; the getters can be supplied in place of the
        // native calls.
        if (monH <= 0) return;
        getMinHeight ??= hwnd => Win32Api.GetMinTrackSize(hwnd).Y;
        getWindowDpi ??= hwnd => Win32Api.GetDpiForWindow(hwnd);
        foreach (var (h, span) in gridWindows)
        {
            double topEdge = span.Row > 0 ? grid.RowDividers[span.Row - 1] : 0.0;
            int bottomRowIdx = span.Row + span.RowSpan - 1;
            double bottomEdge = bottomRowIdx < grid.Rows - 1 ? grid.RowDividers[bottomRowIdx] : 1.0;

            int minH = getMinHeight(h);
            if (minH <= 0) continue;
            uint dpi = getWindowDpi(h); if (dpi == 0) dpi = monDpi > 0 ? monDpi : 96;
            double minHLogical = minH * (96.0 / dpi);
            double minRatio = Math.Min(minHLogical / monH, 0.4);
            if (bottomRowIdx == divIndex)
                lo = Math.Max(lo, topEdge + minRatio);
            if (span.Row - 1 == divIndex)
                hi = Math.Min(hi, bottomEdge - minRatio);
        }
    }

    // frame 与每个可能的 CellSpan 还原出的 cell rect 比较，四边均在容差内即视为占据该 span。
    internal static CellSpan? FindCellForWindowByRect(Win32Api.RECT frame,
        List<MonitorArea> monitors, int monitorIdx,
        MonitorGridState grid, int tolerance = 30)
    {
        // Spans are tried from fewest columns and rows up, so when several spans fit within
        // tolerance the smallest one wins; null means the frame is not grid-aligned.
        for (int targetCols = 1; targetCols <= grid.Cols; targetCols++)
        for (int targetRows = 1; targetRows <= grid.Rows; targetRows++)
        for (int r = 0; r + targetRows <= grid.Rows; r++)
        for (int c = 0; c + targetCols <= grid.Cols; c++)
        {
            var span = new CellSpan(monitorIdx, c, r, targetCols, targetRows);
            var (cellLeft, cellTop, cellW, cellH) = WindowArrangerService.CellScreenRect(span, monitors, grid);
            if (Math.Abs(frame.Left - cellLeft) <= tolerance &&
                Math.Abs(frame.Top - cellTop) <= tolerance &&
                Math.Abs(frame.Right - cellLeft - cellW) <= tolerance &&
                Math.Abs(frame.Bottom - cellTop - cellH) <= tolerance)
                return span;
        }
        return null;
    }

    private static Win32Api.RECT GetOuterRect(nint hwnd)
    {
        // The thread's DPI awareness is switched to unaware only for this call and restored in
        // finally, so the rect shares coordinates with the unaware cursor.
        var prev = Win32Api.SetThreadDpiAwarenessContext(Win32Api.DPI_AWARENESS_CONTEXT_UNAWARE);
        try { Win32Api.GetWindowRect(hwnd, out var rect); return rect; }
        finally { Win32Api.SetThreadDpiAwarenessContext(prev); }
    }

    // 逻辑 frame（无 DWM 阴影）
    private static Win32Api.RECT GetLogicalFrameRect(nint hwnd) =>
        Win32Api.GetFrameBoundsUnaware(hwnd);

    // 用起始 / 当前 unaware rect 算各边 delta，按哪些边在动判断 kind。
    internal static DragKind DetectDragKind(Win32Api.RECT start, Win32Api.RECT cur)
    {
        // Example: left -10 with the other edges unchanged gives ResizeLeft; every edge moved +50
        // gives Move, because both opposite edges moved.
        int dL = cur.Left - start.Left;
        int dR = cur.Right - start.Right;
        int dT = cur.Top - start.Top;
        int dB = cur.Bottom - start.Bottom;
        bool hasLeft = Math.Abs(dL) > 2;
        bool hasRight = Math.Abs(dR) > 2;
        bool hasTop = Math.Abs(dT) > 2;
        bool hasBottom = Math.Abs(dB) > 2;
        if (!hasLeft && !hasRight && !hasTop && !hasBottom) return DragKind.Unknown;

        // 真边拖：对应边的 delta 显著，对端 delta 近零（在容差内）
        bool leftReal = hasLeft && !hasRight;
        bool rightReal = hasRight && !hasLeft;
        bool topReal = hasTop && !hasBottom;
        bool bottomReal = hasBottom && !hasTop;

        // Corners need one real edge on each axis; a single edge also needs the other axis
        // unchanged, otherwise the result falls through to Move.
        if (leftReal && topReal) return DragKind.ResizeTopLeft;
        if (rightReal && topReal) return DragKind.ResizeTopRight;
        if (leftReal && bottomReal) return DragKind.ResizeBottomLeft;
        if (rightReal && bottomReal) return DragKind.ResizeBottomRight;
        if (leftReal && !hasTop && !hasBottom) return DragKind.ResizeLeft;
        if (rightReal && !hasTop && !hasBottom) return DragKind.ResizeRight;
        if (topReal && !hasLeft && !hasRight) return DragKind.ResizeTop;
        if (bottomReal && !hasLeft && !hasRight) return DragKind.ResizeBottom;
        return DragKind.Move;
    }

    // 单边 resize：只改被拖那条边对应的一根 divider。
    private static bool IsSingleEdgeResize(DragKind k) => k is DragKind.ResizeLeft or DragKind.ResizeRight
                                                              or DragKind.ResizeTop or DragKind.ResizeBottom;

    // corner resize：同时改 col 和 row 两根 divider，与 IsSingleEdgeResize 对称。
    private static bool IsCornerResize(DragKind k) => k is DragKind.ResizeTopLeft or DragKind.ResizeTopRight
                                                          or DragKind.ResizeBottomLeft or DragKind.ResizeBottomRight;

    // 光标锚：unaware POV 取光标坐标，与 GetOuterRect 同一坐标系。
    private static bool GetUnawareCursorPos(out Win32Api.POINT pt)
    {
        // Same temporary unaware switch as GetOuterRect, so cursor deltas and edge positions can
        // be added directly.
        var prev = Win32Api.SetThreadDpiAwarenessContext(Win32Api.DPI_AWARENESS_CONTEXT_UNAWARE);
        try { return Win32Api.GetCursorPos(out pt); }
        finally { Win32Api.SetThreadDpiAwarenessContext(prev); }
    }

    /// <summary>
    /// Any classified kind other than Move counts as a resize, corners included.
    /// </summary>
    private static bool IsResizeKind(DragKind k) => k != DragKind.Move && k != DragKind.Unknown;
    private static bool HasLeft(DragKind k) => k == DragKind.ResizeLeft || k == DragKind.ResizeTopLeft || k == DragKind.ResizeBottomLeft;
    private static bool HasRight(DragKind k) => k == DragKind.ResizeRight || k == DragKind.ResizeTopRight || k == DragKind.ResizeBottomRight;
    private static bool HasTop(DragKind k) => k == DragKind.ResizeTop || k == DragKind.ResizeTopLeft || k == DragKind.ResizeTopRight;
    private static bool HasBottom(DragKind k) => k == DragKind.ResizeBottom || k == DragKind.ResizeBottomLeft || k == DragKind.ResizeBottomRight;

    // 修饰键采样：右键或 Ctrl 任一按下即视为按下。
    internal readonly record struct ModifierSample(bool IsDown, bool WasTappedBetweenPolls);

    /// <summary>
    /// The high bit means the key is down now; bit 0 means it was pressed since the previous call.
    /// </summary>
    internal static ModifierSample ResolveModifierSample(bool wasDown, short rightButtonState, short controlState,
        bool isFirstSampleOfDrag = false)
    {
        bool isDown = (rightButtonState & unchecked((short)0x8000)) != 0
                   || (controlState & unchecked((short)0x8000)) != 0;
        // GetAsyncKeyState 的 bit0 表示两次采样之间发生过按键；它只用来恢复两帧之间
        // 丢失的一次 tap。拖拽中的首次采样不消费 bit0，避免把拖拽前的按键误报成 tap。
        bool tap = !isFirstSampleOfDrag
                && ((rightButtonState & 1) != 0 || (controlState & 1) != 0);
        // Example: Ctrl pressed and released inside one 16 ms interval gives a clear high bit and
        // a set bit 0, so the tap is reported only if the previous sample was also up.
        return new ModifierSample(isDown, !wasDown && !isDown && tap);
    }

    private static void PrimeModifierLatch()
    {
        // Results are discarded; each read clears the "pressed since last call" bit for that key.
        Win32Api.GetAsyncKeyState(Win32Api.VK_RBUTTON);
        Win32Api.GetAsyncKeyState(Win32Api.VK_CONTROL);
    }

    // 用户中途按修饰键：异步投 WM_CANCELMODE 让原生移动循环提前退出，grid 状态保留。
    // 必须用 PostMessage，SendMessage 可能长时间阻塞。
    private void CancelNativeMoveLoop()
    {
        var hwnd = _draggingHwnd;
        // Only a move drag is interrupted; a resize keeps its native loop.
        if (hwnd == nint.Zero || _dragKind != DragKind.Move) return;
        if (!Win32Api.PostMessage(hwnd, Win32Api.WM_CANCELMODE, nint.Zero, nint.Zero))
            LogService.Log("DragSnap", $"WM_CANCELMODE post failed hwnd=0x{hwnd:X}");
    }

    private void UpdateSpanHighlight(CellSpan span)
    {
        int monIdx = span.MonitorIdx;
        // Spans on an unknown monitor index are ignored rather than indexing past the grid list.
        if (monIdx < 0 || _cachedGrids == null || monIdx >= _cachedGrids.Count) return;
        var grid = _cachedGrids[monIdx];
        _lastHighlightMonitor = monIdx;
        ExecuteOverlay(p => p.HighlightSpan(span, grid), nameof(IOverlayPresenter.HighlightSpan));
    }

    private void HandleStateActions(IReadOnlyList<DragSnapAction> actions)
    {
        foreach (var action in actions)
        {
            switch (action)
            {
                // A ShowSpan for the span already shown matches no case and is skipped.
                case DragSnapAction.ShowSpan show when _lastSpanCell != show.Span:
                    _lastSpanCell = show.Span;
                    UpdateSpanHighlight(show.Span);
                    break;
                case DragSnapAction.ClearHighlight:
                    ExecuteOverlay(p => p.ClearHighlights(), nameof(IOverlayPresenter.ClearHighlights));
                    _lastHighlightedCell = null;
                    _lastSpanCell = null;
                    break;
                case DragSnapAction.HideOverlay:
                    HideOverlays();
                    break;
                case DragSnapAction.RequestCommit commit:
                    QueueCommit(commit.Target);
                    break;
            }
        }
    }

    /// <summary>
    /// Every path reports back through CommitCompleted, so the state machine always learns the
    /// outcome of its commit request.
    /// </summary>
    private void QueueCommit(CellSpan targetCell)
    {
        if (_draggingHwnd == nint.Zero)
        {
            HandleStateActions(_stateMachine.CommitCompleted(false));
            return;
        }

        var monitors = _cachedMonitors;
        var grids = _cachedGrids;
        // A target on a monitor outside the cached grids fails at once instead of being queued.
        if (monitors == null || grids == null ||
            targetCell.MonitorIdx < 0 || targetCell.MonitorIdx >= grids.Count)
        {
            HandleStateActions(_stateMachine.CommitCompleted(false));
            return;
        }

        var grid = grids[targetCell.MonitorIdx];
        var hwnd = _draggingHwnd;
        var sessionId = _dragSessionId;
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            bool succeeded = false;
            try
            {
                // A closed window returns before succeeded is set, so finally reports failure.
                if (!Win32Api.IsWindow(hwnd)) return;
                _arranger.SnapWindowToCell(hwnd, targetCell, monitors, grid);
                _onWindowSnapped?.Invoke(hwnd, targetCell);
                succeeded = true;
            }
            catch (Exception ex)
            {
                LogService.Error("DragSnap.Commit", ex);
            }
            finally
            {
                // Only reported if no new drag has started since the commit was queued.
                if (_dragSessionId == sessionId)
                    HandleStateActions(_stateMachine.CommitCompleted(succeeded));
            }
        }, DispatcherPriority.ApplicationIdle);
    }

    private void ShowOverlays(List<MonitorArea> monitors, List<MonitorGridState> grids)
    {
        ExecuteOverlay(p => p.Show(monitors, grids), nameof(IOverlayPresenter.Show));
    }

    private void HideOverlays()
    {
        ExecuteOverlay(p => p.Hide(), nameof(IOverlayPresenter.Hide));
    }

    private void ExecuteOverlay(Action<IOverlayPresenter> action, string operation)
    {
        // Once the presenter is a NullOverlayPresenter, overlay calls are skipped here.
        if (!_overlayPresenter.IsAvailable) return;
        try
        {
            action(_overlayPresenter);
        }
        catch (Exception ex)
        {
            // Any overlay exception disables overlays for the rest of the session, while input
            // handling and placement continue.
            LogService.Error("DragSnap.Overlay." + operation, ex);
            _overlayPermanentlyDisabled = true;
            ReplaceOverlayWithNull(operation);
        }
    }

    internal bool TryOverlayOperationForTest(Action<IOverlayPresenter> action)
    {
        ExecuteOverlay(action, "Test");
        // Returns whether the presenter is still usable after the action, so a throwing action
        // shows up as false.
        return _overlayPresenter.IsAvailable;
    }

    private void ReplaceOverlayWithNull(string reason)
    {
        // Idempotent: a presenter that is already the null one is not disposed or replaced again.
        if (_overlayPresenter is NullOverlayPresenter) return;
        try { _overlayPresenter.Dispose(); }
        catch { }
        _overlayPresenter = new NullOverlayPresenter();
        LogService.Log("DragSnap", $"overlay presenter disabled reason={reason}; input and window placement remain active");
    }
}
