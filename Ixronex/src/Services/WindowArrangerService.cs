/*
 * Finds candidate top-level windows, works out monitor work areas and DPI, and moves windows into
 * grid or cell rectangles on those work areas. GetVisibleWindows and GetAllMonitors collect
 * windows and monitors. ArrangeWindows, PlaceWindowInCell, SnapWindowToCell and PlaceWindowAt turn
 * a layout into pixel rectangles, and each of them ends in PlaceWindow. PlaceWindow measures the
 * window's shadow in a per-monitor-aware DPI context and then calls SetWindowPos in a DPI-unaware
 * context, so every Win32 call that reads or writes coordinates sits between a switch of the
 * thread DPI context and a restore of the previous one. The process name and icon lookups share a
 * static icon cache that is bounded and guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows;
using Ixronex.Helpers;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// 창 정렬 서비스: 모니터별 그리드/비율 레이아웃으로 창을 일괄 배치합니다.
/// 작업 영역(WorkArea)은 작업표시줄을 제외한 영역을 기준으로 계산합니다.
/// </summary>
public class WindowArrangerService
{
    /// <summary>
    /// 정렬 대상 창 목록을 가져옵니다.
    /// excludeHandles: 제외할 창 핸들 집합.
    /// includeCloaked: true면 다른 가상 데스크톱에 있는 창(DWM cloaked)도 포함합니다(스냅샷 저장용).
    /// 정렬 시에는 false를 유지해 현재 데스크톱의 창만 정렬합니다.
    /// includeZoomed: false면 최대화된 창을 제외합니다(배치 캡처용).
    /// </summary>
    public List<WindowInfo> GetVisibleWindows(IReadOnlySet<nint>? excludeHandles = null, bool includeCloaked = false, bool includeZoomed = true)
    {
        var result = new List<WindowInfo>();
        var hShell = Win32Api.GetShellWindow();

        // The callback returns true on every path, so enumeration always continues to the next
        // window. A window whose checks throw is dropped without ending the scan.
        Win32Api.EnumWindows((hWnd, _) =>
        {
            try
            {
                // The shell (desktop) window is visible and can have a title, so it has to be
                // excluded explicitly.
                if (hWnd == hShell) return true;
                if (excludeHandles?.Contains(hWnd) == true) return true;
                if (!Win32Api.IsWindowVisible(hWnd)) return true;

                var title = Win32Api.GetWindowTitle(hWnd);
                if (string.IsNullOrWhiteSpace(title)) return true;

                // A window styled as a tool window is skipped unless it is also marked as an app
                // window, because the app-window flag forces it to count as a normal window.
                int exStyle = Win32Api.GetWindowLong(hWnd, Win32Api.GWL_EXSTYLE);
                bool isToolWindow = (exStyle & Win32Api.WS_EX_TOOLWINDOW) != 0;
                bool isAppWindow = (exStyle & Win32Api.WS_EX_APPWINDOW) != 0;
                if (isToolWindow && !isAppWindow) return true;

                // Cloaked windows, such as those on another virtual desktop, are kept only when
                // includeCloaked is true. Maximized windows are dropped only when includeZoomed is
                // false.
                bool isCloaked = Win32Api.IsWindowCloaked(hWnd);
                if (isCloaked && !includeCloaked) return true;
                if (!includeZoomed && Win32Api.IsZoomed(hWnd)) return true;

                string exePath = string.Empty;
                string processName = "Unknown";
                // If the path lookup throws, exePath stays empty and processName stays "Unknown",
                // and the window is still added.
                try
                {
                    exePath = Win32Api.GetProcessExePath(hWnd);
                    processName = Path.GetFileNameWithoutExtension(exePath);
                    if (string.IsNullOrEmpty(processName)) processName = "Unknown";
                }
                catch { }

                ImageSource? icon = null;
                // An empty exePath makes TryGetIcon return null, so windows without a resolvable
                // path end up with no icon.
                try { icon = TryGetIcon(exePath); } catch { }

                // The frame bounds from GetFrameBounds are captured in whatever DPI context the
                // calling thread is using at this moment.
                result.Add(new WindowInfo
                {
                    Handle = hWnd,
                    Title = title,
                    ProcessName = processName,
                    ExePath = exePath,
                    Icon = icon,
                    IsMinimized = Win32Api.IsIconic(hWnd),
                    IsCloaked = isCloaked,
                    CurrentRect = Win32Api.GetFrameBounds(hWnd)
                });
            }
            catch { }
            return true;
        }, IntPtr.Zero);

        return result;
    }

    /// <summary>진단용: 필터링 이유별 창 수를 문자열로 반환합니다.</summary>
    public string DiagnoseWindows()
    {
        // The filters mirror GetVisibleWindows, except that the shell, exclude, and maximized
        // checks are absent and cloaked windows are always counted as excluded. Each counter
        // records only the first filter a window fails.
        int total = 0, noVisible = 0, noTitle = 0, toolWin = 0, cloaked = 0, passed = 0;
        var sb = new System.Text.StringBuilder();

        Win32Api.EnumWindows((hWnd, _) =>
        {
            try
            {
                total++;
                if (!Win32Api.IsWindowVisible(hWnd)) { noVisible++; return true; }
                var title = Win32Api.GetWindowTitle(hWnd);
                if (string.IsNullOrWhiteSpace(title)) { noTitle++; return true; }
                int exStyle = Win32Api.GetWindowLong(hWnd, Win32Api.GWL_EXSTYLE);
                bool isToolWindow = (exStyle & Win32Api.WS_EX_TOOLWINDOW) != 0;
                bool isAppWindow = (exStyle & Win32Api.WS_EX_APPWINDOW) != 0;
                if (isToolWindow && !isAppWindow) { toolWin++; return true; }
                // Each window counted in passed also gets one "OK" line in sb, so passed equals
                // the number of OK lines.
                if (Win32Api.IsWindowCloaked(hWnd)) { cloaked++; return true; }
                passed++;
                sb.AppendLine($"  OK: [{title}]");
            }
            catch (Exception ex) { sb.AppendLine($"  ERR: {ex.Message}"); }
            return true;
        }, IntPtr.Zero);

        // The counts are derived by subtraction. For example, total=50, noVisible=30 and noTitle=5
        // report visible=20 and titled=15.
        return $"총 {total}개 중 visible={total - noVisible}, " +
               $"제목있음={total - noVisible - noTitle}, " +
               $"toolWin제외={toolWin}, cloaked제외={cloaked}, 최종통과={passed}\n" +
               sb.ToString();
    }

    /// <summary>
    /// 정렬 프리셋의 모드에 따라 창들을 배치합니다.
    /// Grid/Ratio는 균등 그리드로, ExplicitCell은 프로그램별 셀 매핑으로 배치합니다.
    /// </summary>
    public void ArrangeWindows(List<WindowInfo> windows, ArrangePreset preset, Win32Api.RECT workArea)
    {
        // An empty list returns before any layout math runs. ArrangeGrid divides by a row count
        // that would be 0 for zero windows.
        if (windows.Count == 0) return;

        // Grid and Ratio share the even-grid path. Any other mode value leaves the windows
        // untouched.
        switch (preset.Mode)
        {
            case ArrangeMode.Grid:
            case ArrangeMode.Ratio:
                // Ratio 모드의 자동 배치(정렬 버튼/단축키)는 균등 그리드로 배치합니다.
                ArrangeGrid(windows, preset, workArea);
                break;

            case ArrangeMode.ExplicitCell:
                ArrangeExplicitCell(windows, preset, workArea);
                break;
        }
    }

    /// <summary>기본 작업 영역(주 모니터 작업표시줄 제외 영역) 반환</summary>
    public Win32Api.RECT GetWorkArea()
    {
        // The primary monitor's origin is (0,0) in Windows virtual-screen coordinates, and
        // MONITOR_DEFAULTTOPRIMARY guarantees the primary monitor is returned even if no monitor
        // contains that point.
        var hMon = Win32Api.MonitorFromPoint(new Win32Api.POINT(0, 0), Win32Api.MONITOR_DEFAULTTOPRIMARY);
        var info = new Win32Api.MONITORINFO { cbSize = (uint)Marshal.SizeOf<Win32Api.MONITORINFO>() };
        // 주 모니터 rcWork를 물리 좌표로 얻기 위해 스레드 DPI 인식을 DPI_UNAWARE로 전환하고,
        // 조회 후 반드시 이전 컨텍스트로 복원합니다.
        var previousAwareness = Win32Api.SetThreadDpiAwarenessContext(Win32Api.DPI_AWARENESS_CONTEXT_UNAWARE);
        try
        {
            Win32Api.GetMonitorInfo(hMon, ref info);
        }
        finally
        {
            Win32Api.SetThreadDpiAwarenessContext(previousAwareness);
        }
        // rcWork is read after the DPI context has been restored, but the values were already
        // filled in physical coordinates by the call inside the try.
        return info.rcWork;
    }

    /// <summary>연결된 모든 모니터의 정보를 반환합니다.</summary>
    public List<MonitorArea> GetAllMonitors()
    {
        var monitors = new List<MonitorArea>();

        // 모니터별 실제 DPI는 PMv2 컨텍스트에서 먼저 수집합니다.
        var dpiMap = new Dictionary<nint, uint>();

        // First pass: build a map from monitor handle to effective DPI while the thread is
        // per-monitor aware. A reported DPI of 0 is stored as 96.
        var previousAwareness = Win32Api.SetThreadDpiAwarenessContext(Win32Api.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        try
        {
            Win32Api.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
                (nint hMonitor, nint hdcMonitor, ref Win32Api.RECT lprcMonitor, nint dwData) =>
                {
                    Win32Api.GetDpiForMonitor(hMonitor, Win32Api.MDT_EFFECTIVE_DPI, out uint dpix, out _);
                    dpiMap[hMonitor] = dpix > 0 ? dpix : 96;
                    return true;
                }, IntPtr.Zero);
        }
        finally
        {
            Win32Api.SetThreadDpiAwarenessContext(previousAwareness);
        }

        // 작업 영역 열거는 DPI_UNAWARE 컨텍스트로 수행해
        // GetWindowRect·SetWindowPos와 같은 물리 좌표 기준을 사용합니다.
        previousAwareness = Win32Api.SetThreadDpiAwarenessContext(Win32Api.DPI_AWARENESS_CONTEXT_UNAWARE);
        try
        {
            // Second pass: read the work areas in the DPI-unaware context. That keeps them in the
            // same coordinate space PlaceWindow uses for GetWindowRect and SetWindowPos.
            Win32Api.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
                (nint hMonitor, nint hdcMonitor, ref Win32Api.RECT lprcMonitor, nint dwData) =>
                {
                    var mi = new Win32Api.MONITORINFOEX { cbSize = Marshal.SizeOf<Win32Api.MONITORINFOEX>() };
                    if (Win32Api.GetMonitorInfo(hMonitor, ref mi))
                    {
                        // A monitor that did not show up in the first pass falls back to 96 DPI. A
                        // monitor whose GetMonitorInfo fails is left out of the list entirely.
                        uint dpi = dpiMap.TryGetValue(hMonitor, out var d) ? d : 96;
                        monitors.Add(new MonitorArea
                        {
                            Handle = hMonitor,
                            WorkArea = mi.rcWork,
                            IsPrimary = (mi.dwFlags & Win32Api.MONITORINFOF_PRIMARY) != 0,
                            DeviceName = mi.szDevice ?? "",
                            Dpi = dpi
                        });
                    }
                    return true;
                }, IntPtr.Zero);
        }
        finally
        {
            Win32Api.SetThreadDpiAwarenessContext(previousAwareness);
        }

        // The list keeps enumeration order. Other methods use positions in this list as
        // CellSpan.MonitorIdx, so the order must match the one the grids were built with.
        return monitors;
    }

    /// <summary>
    /// [진단] 현재 DPI 환경을 로그에 남깁니다.
    /// 스레드 DPI 인식, 시스템 DPI, 모니터별 DPI(PMv2 컨텍스트 vs 현재 컨텍스트)와
    /// 포커스된 창의 외곽/프레임 좌표를 비교해 DPI 고정(가상화) 상태인지 확인합니다.
    /// </summary>
    public void LogDpiDiagnostics(string phase, int eventId)
    {
        // Any exception is caught and written as a single failure line, so a diagnostics call
        // never throws to its caller.
        try
        {
            var lines = new System.Text.StringBuilder();
            lines.AppendLine($"[E#{eventId}] DPI 진단 ({phase})");

            // 현재 스레드 DPI Awareness
            int awarenessCode = Win32Api.GetAwarenessFromDpiAwarenessContext(Win32Api.GetThreadDpiAwarenessContext());
            // The value from GetAwarenessFromDpiAwarenessContext is mapped to a name: 0 unaware, 1
            // system aware, 2 per-monitor aware. Anything else is printed as UNKNOWN with its
            // number.
            string awarenessName = awarenessCode switch
            {
                0 => "UNAWARE",
                1 => "SYSTEM_AWARE",
                2 => "PER_MONITOR_AWARE",
                _ => $"UNKNOWN({awarenessCode})"
            };
            uint systemDpi = Win32Api.GetDpiForSystem();
            lines.AppendLine($"  thread awareness={awarenessName}  GetDpiForSystem()={systemDpi} (시작 시점 고정값)");

            // PMv2 컨텍스트에서 모니터별 정보와 실제 DPI를 수집합니다.
            var handles = new List<nint>();
            var deviceMap = new Dictionary<nint, string>();
            var rectMap = new Dictionary<nint, Win32Api.RECT>();
            var dpiPMv2 = new Dictionary<nint, uint>();
            // The monitor list, device names, monitor rectangles and "true" DPI are all gathered
            // in one per-monitor-aware enumeration. The previous context is restored in finally.
            var prevCtx = Win32Api.SetThreadDpiAwarenessContext(Win32Api.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
            try
            {
                Win32Api.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
                    (nint hMon, nint hdc, ref Win32Api.RECT monitorRect, nint data) =>
                    {
                        var mi = new Win32Api.MONITORINFOEX { cbSize = Marshal.SizeOf<Win32Api.MONITORINFOEX>() };
                        Win32Api.GetMonitorInfo(hMon, ref mi);
                        Win32Api.GetDpiForMonitor(hMon, Win32Api.MDT_EFFECTIVE_DPI, out uint dpix, out _);
                        handles.Add(hMon);
                        deviceMap[hMon] = (mi.szDevice ?? "").TrimEnd('\0');
                        rectMap[hMon] = mi.rcMonitor;
                        dpiPMv2[hMon] = dpix > 0 ? dpix : 96;
                        return true;
                    }, IntPtr.Zero);
            }
            finally
            {
                Win32Api.SetThreadDpiAwarenessContext(prevCtx);
            }

            bool anyVirtualized = false;
            foreach (var hMon in handles)
            {
                // The same monitor is queried again in the thread's own context. If that DPI
                // differs from the per-monitor-aware value, the thread is seeing a virtualized
                // DPI, and one such monitor is enough to set anyVirtualized.
                Win32Api.GetDpiForMonitor(hMon, Win32Api.MDT_EFFECTIVE_DPI, out uint ambient, out _);
                if (ambient == 0) ambient = 96;
                var phys = rectMap[hMon];
                // For example, a monitor at 144 DPI that is queried from a system-aware thread
                // started at 96 reports ambient=96. That produces a mismatch.
                bool mismatch = ambient != dpiPMv2[hMon];
                if (mismatch) anyVirtualized = true;
                lines.AppendLine($"  {deviceMap[hMon]} phys=[{phys.Left},{phys.Top} {phys.Width}×{phys.Height}] " +
                    $"DPI(PMv2)={dpiPMv2[hMon]} DPI(ambient)={ambient}" + (mismatch ? "  ← 불일치" : ""));
            }

            // 포커스된 창을 프로브로 사용해 현재 컨텍스트와 PMv2 컨텍스트의 외곽 좌표를 비교합니다.
            var probeHwnd = Win32Api.GetForegroundWindow();
            // The foreground window is used as the probe. If there is none, the probe lines are
            // skipped and only the monitor lines are logged.
            if (probeHwnd != IntPtr.Zero)
            {
                Win32Api.GetWindowRect(probeHwnd, out var outerAmb);
                var cur = Win32Api.SetThreadDpiAwarenessContext(Win32Api.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
                Win32Api.RECT outerPMv2;
                Win32Api.RECT fb;
                try
                {
                    Win32Api.GetWindowRect(probeHwnd, out outerPMv2);
                    fb = Win32Api.GetFrameBounds(probeHwnd);
                }
                finally
                {
                    Win32Api.SetThreadDpiAwarenessContext(cur);
                }
                // If the outer size read in the current context differs from the size read
                // per-monitor aware, the window's coordinates are being scaled for this thread.
                bool virtualizedToThread = outerAmb.Width != outerPMv2.Width || outerAmb.Height != outerPMv2.Height;
                // legacyL is the left shadow worked out from the ambient outer rectangle against
                // the frame bounds, which is how the shadow used to be derived. The log text
                // expects roughly 0 to 8 when coordinates agree.
                int legacyL = fb.Left - outerAmb.Left;
                lines.AppendLine($"  probe(foreground) outer(ambient)=[{outerAmb.Left},{outerAmb.Top} {outerAmb.Width}×{outerAmb.Height}] " +
                                 $"outer(PMv2)=[{outerPMv2.Left},{outerPMv2.Top} {outerPMv2.Width}×{outerPMv2.Height}] " +
                                 $"frame(DWM)=[{fb.Left},{fb.Top} {fb.Width}×{fb.Height}]");
                lines.AppendLine($"  → 구버전 그림자 계산(ambient outer vs DWM frame) L={legacyL} " +
                                 $"(정상이면 ~0~8, 깨지면 음수/수백px), virtualized={virtualizedToThread}");
            }

            // The final verdict depends only on the per-monitor DPI comparison, not on the probe
            // window.
            lines.Append(anyVirtualized
                ? "  ⚠ LOCK ACTIVE: System-Aware DPI 고정 상태(모니터 DPI 변경 미반영). PlaceWindow는 PMv2 그림자 측정으로 이 조건에서도 정상 배치돼야 함 → 스냅 후 좌상단 정렬 확인."
                : "  ✓ LOCK 없음: ambient DPI = 실제 DPI. (96 단일 모니터이거나 재시작 직후 상태)");

            LogService.Log("DpiDiag", lines.ToString());
        }
        catch (Exception ex)
        {
            LogService.Log("DpiDiag", $"[E#{eventId}] DPI 진단 실패 ({phase}): {ex.Message}");
        }
    }
    
    /// <summary>모든 모니터 영역을 포괄하는 가상 작업 영역 반환</summary>
    public Win32Api.RECT GetVirtualWorkArea()
    {
        var monitors = GetAllMonitors();
        // With no monitors reported, the primary work area from GetWorkArea is used instead.
        if (monitors.Count == 0) return GetWorkArea();

        // The result is the bounding box of all work areas. It can include regions that lie on no
        // monitor when the monitors are offset from each other.
        int minX = monitors.Min(m => m.WorkArea.Left);
        int minY = monitors.Min(m => m.WorkArea.Top);
        int maxX = monitors.Max(m => m.WorkArea.Right);
        int maxY = monitors.Max(m => m.WorkArea.Bottom);

        return new Win32Api.RECT
        {
            Left = minX,
            Top = minY,
            Right = maxX,
            Bottom = maxY
        };
    }

    /// <summary>그리드 레이아웃으로 배치</summary>
    private void ArrangeGrid(List<WindowInfo> windows, ArrangePreset preset, Win32Api.RECT workArea)
    {
        int count = windows.Count;
        // The preset's column count wins over the automatic one. Rows are rounded up, so the last
        // row may be partly filled.
        int cols = preset.Columns ?? AutoColumns(count);
        int rows = (int)Math.Ceiling((double)count / cols);

        int totalWidth = workArea.Width;
        int totalHeight = workArea.Height;
        // Cell sizes use integer division, and the remainder goes to the last column and the last
        // row.
        int cellW = totalWidth / cols;
        int cellH = totalHeight / rows;

        // Windows fill the grid row by row. For example, 5 windows on a 1000×1040 area give 3
        // columns (AutoColumns) and 2 rows, so cellW=333 and cellH=520. Window 2 is at column 2
        // with width 1000-666=334, and window 4 is at row 1, column 1.
        for (int i = 0; i < count; i++)
        {
            int col = i % cols;
            int row = i / cols;

            int x = workArea.Left + col * cellW;
            int y = workArea.Top + row * cellH;

            // 마지막 열/행은 남은 공간을 모두 차지하도록 보정
            int w = (col == cols - 1) ? totalWidth - col * cellW : cellW;
            int h = (row == rows - 1) ? totalHeight - row * cellH : cellH;

            PlaceWindow(windows[i].Handle, x, y, w, h);
        }
    }

    /// <summary>명시적 셀(프로그램별 위치/크기)로 배치</summary>
    private void ArrangeExplicitCell(List<WindowInfo> windows, ArrangePreset preset, Win32Api.RECT workArea)
    {
        // With no mappings there is no grid to infer, so the method falls back to the even grid.
        if (preset.CellMappings.Count == 0) 
        {
            ArrangeGrid(windows, preset, workArea);
            return;
        }

        // 매핑에서 추정한 가상 격자를 바탕으로 각 셀의 크기 계산
        // 작업 표시줄 영역이 겹치지 않도록 workArea 기준 사용

        int totalCols = preset.CellMappings.Max(m => m.Col + m.ColSpan); // 단순 추정 최대 열
        int totalRows = preset.CellMappings.Max(m => m.Row + m.RowSpan); // 단순 추정 최대 행

        // The grid size is inferred as the furthest extent any mapping reaches. For example,
        // mappings at Col 0/Span 1 and Col 1/Span 2 give 3 columns, so cellW on a 1920-wide area
        // is 640. No remainder correction is applied here.
        int cellW = workArea.Width / totalCols;
        int cellH = workArea.Height / totalRows;

        foreach (var win in windows)
        {
            // 프로세스 이름으로 매핑 찾기
            var mapping = preset.CellMappings.FirstOrDefault(m => 
                m.ProcessName.Equals(win.ProcessName, StringComparison.OrdinalIgnoreCase));

            // Windows whose process name matches no mapping are not moved. If several mappings
            // share a name, only the first one is used, and every window of that process is placed
            // into the same cell.
            if (mapping != null)
            {
                int x = workArea.Left + (mapping.Col * cellW);
                int y = workArea.Top + (mapping.Row * cellH);
                int w = mapping.ColSpan * cellW;
                int h = mapping.RowSpan * cellH;

                PlaceWindow(win.Handle, x, y, w, h);
            }
        }
    }

    /// <summary>
    /// 단일 창을 임의의 화면 좌표/크기로 배치합니다(PlaceWindow 재사용).
    /// </summary>
    public WindowPlacementResult PlaceWindowAt(nint hWnd, int x, int y, int w, int h)
    {
        // This is the public entry point for callers that already hold final screen coordinates.
        // It gets the same overlap, shadow, skip and logging behavior as the grid paths.
        return PlaceWindow(hWnd, x, y, w, h);
    }

    /// <summary>
    /// 모니터/셀 그리드(totalCols × totalRows) 안의 특정 셀(또는 병합 셀 영역)에 창을 배치합니다.
    /// </summary>
    public WindowPlacementResult PlaceWindowInCell(nint hWnd, int col, int row, int colSpan, int rowSpan,
        int totalCols, int totalRows, Win32Api.RECT workArea)
    {
        int cellW = workArea.Width / totalCols;
        int cellH = workArea.Height / totalRows;

        // Example: a 1000-wide area with totalCols=3 gives cellW=333. Col 1 with colSpan 2 reaches
        // the edge (1+2>=3), so w=1000-333=667 rather than 666, and no gap remains on the right.
        int x = workArea.Left + col * cellW;
        int y = workArea.Top + row * cellH;

        // 마지막 열/행(또는 병합이 끝까지 닿는 경우)은 남은 공간을 모두 차지하도록 보정:
        // 정수 나눗셈 누적으로 화면 가장자리에 빈틈이 생기는 것을 방지.
        int w = (col + colSpan >= totalCols) ? workArea.Width - (col * cellW) : colSpan * cellW;
        int h = (row + rowSpan >= totalRows) ? workArea.Height - (row * cellH) : rowSpan * cellH;

        return PlaceWindow(hWnd, x, y, w, h);
    }

    /// <summary>
    /// 화면상 눈에 보이는(DWM) 최외곽 경계 기준으로 창을 배치합니다.
    /// OverlapPixels만큼 사방으로 더 확장해 옆 창과 미세하게 겹치게 배치하면,
    /// 창의 보더 유무와 무관하게 빈틈이 보이지 않습니다.
    /// </summary>
    private WindowPlacementResult PlaceWindow(nint hWnd, int x, int y, int w, int h)
    {
        // 최소화/최대화 상태면 일반 상태로 복원
        if (Win32Api.IsIconic(hWnd) || Win32Api.IsZoomed(hWnd))
        {
            // The window is restored first so the shadow and frame measurements below describe a
            // normal window rather than a minimized or maximized one.
            Win32Api.ShowWindow(hWnd, Win32Api.SW_RESTORE);
        }

        // beforeBounds is used only in the log line, to show where the window started.
        var beforeBounds = Win32Api.GetFrameBounds(hWnd);

        string processName = "(unknown)";
        try
        {
            processName = Path.GetFileNameWithoutExtension(Win32Api.GetProcessExePath(hWnd));
        }
        catch { }

        // The overlap is applied before the shadow. With the default of 1, a cell at (0,0)
        // 960×1040 becomes (-1,-1) 962×1042, so adjacent windows cover each other's edge by one
        // pixel.
        int overlap = OverlapPixels;
        x -= overlap;
        y -= overlap;
        w += overlap * 2;
        h += overlap * 2;

        // 그림자(외곽 창 사각형과 DWM 프레임의 차이)는 PMv2 컨텍스트에서 측정하고,
        // 대상 창이 있는 모니터의 DPI로 96 DPI 기준 값으로 환산해 0~20px로 제한합니다.
        nint prevCtx = Win32Api.SetThreadDpiAwarenessContext(Win32Api.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        int outerShadowLeft, outerShadowTop, outerShadowRight, outerShadowBottom;
        int shadowLeft, shadowTop, shadowRight, shadowBottom;
        uint refDpi;
        Win32Api.RECT outerPMv2;
        Win32Api.RECT physicalFrame;
        try
        {
            // The DPI comes from the monitor nearest to the window's current position, not from
            // the monitor of the target rectangle.
            var hMon = Win32Api.MonitorFromWindow(hWnd, Win32Api.MONITOR_DEFAULTTONEAREST);
            Win32Api.GetDpiForMonitor(hMon, Win32Api.MDT_EFFECTIVE_DPI, out uint dpiX, out _);
            refDpi = dpiX > 0 ? dpiX : 96u;

            Win32Api.GetWindowRect(hWnd, out outerPMv2);
            physicalFrame = Win32Api.GetFrameBounds(hWnd);
            // Each shadow side is the gap between the outer window rectangle and the frame bounds,
            // both read in the per-monitor-aware context. Negative gaps are clamped to 0.
            outerShadowLeft   = Math.Max(0, physicalFrame.Left   - outerPMv2.Left);
            outerShadowTop    = Math.Max(0, physicalFrame.Top    - outerPMv2.Top);
            outerShadowRight  = Math.Max(0, outerPMv2.Right   - physicalFrame.Right);
            outerShadowBottom = Math.Max(0, outerPMv2.Bottom  - physicalFrame.Bottom);

            // Physical shadow pixels are converted to 96-DPI units and kept within 0..20. For
            // example, 10px at 144 DPI gives 10×96/144≈6.67, which rounds to 7.
            double refScale = 96.0 / refDpi;
            shadowLeft   = Math.Clamp((int)Math.Round(outerShadowLeft   * refScale), 0, 20);
            shadowTop    = Math.Clamp((int)Math.Round(outerShadowTop    * refScale), 0, 20);
            shadowRight  = Math.Clamp((int)Math.Round(outerShadowRight  * refScale), 0, 20);
            shadowBottom = Math.Clamp((int)Math.Round(outerShadowBottom * refScale), 0, 20);
        }
        finally
        {
            Win32Api.SetThreadDpiAwarenessContext(prevCtx);
        }

        uint referenceDpiForMon = refDpi;

        // 실제 배치는 DPI_UNAWARE 컨텍스트에서 수행합니다.
        var prevAwareness = Win32Api.SetThreadDpiAwarenessContext(Win32Api.DPI_AWARENESS_CONTEXT_UNAWARE);
        try
        {
            // 현재 외곽 사각형이 목표와 2px 이내로 같으면 SetWindowPos를 생략합니다.
            Win32Api.GetWindowRect(hWnd, out var actualNow);
            // The target is the outer rectangle SetWindowPos would be given below. It is built the
            // same way so the skip check compares like with like.
            var target = new Win32Api.RECT
            {
                Left = x - shadowLeft,
                Top = y - shadowTop,
                Right = x + w + shadowRight,
                Bottom = y + h + shadowBottom
            };
            // Each of left, top, width and height must be within 2px for the move to be skipped.
            // In that case no SetWindowPos is issued and the result is AlreadyAligned.
            if (RectsWithinTolerance(actualNow, target, tolerance: 2))
            {
                LogService.Log("Arranger",
                    $"PlaceWindow skipped(already-aligned) hwnd=0x{hWnd:X} \"{processName}\" targetDPI={referenceDpiForMon} " +
                    $"outerLogical=[{actualNow.Left},{actualNow.Top} {actualNow.Width}×{actualNow.Height}]");
                return WindowPlacementResult.AlreadyAligned;
            }

            // 대상이 오키 자신의 메인 창이면 배치 직전에 최소 크기 제한을 완화합니다.
            var (wasRelaxed, prevMin) = TryRelaxOwnWindowMinSize(hWnd);

            // The size passed in grows by the shadow on both sides, so the visible frame, not the
            // outer rectangle, lands on x,y,w,h. The flags keep the window's z-order and focus
            // unchanged.
            bool positioned = Win32Api.SetWindowPos(hWnd, IntPtr.Zero,
                x - shadowLeft, y - shadowTop,
                w + shadowLeft + shadowRight, h + shadowTop + shadowBottom,
                Win32Api.SWP_NOZORDER | Win32Api.SWP_NOACTIVATE | Win32Api.SWP_SHOWWINDOW);

            // The Win32 error code is read right after the failed call so it still belongs to
            // SetWindowPos. The method then returns Failed.
            if (!positioned)
            {
                int win32Err = Marshal.GetLastWin32Error();
                LogService.Log("Arranger",
                    $"PlaceWindow failed(SetWindowPos) hwnd=0x{hWnd:X} \"{processName}\" " +
                    $"targetDPI={referenceDpiForMon} win32Error={win32Err}");
                return WindowPlacementResult.Failed;
            }

            // 최종 검증: DWM 프레임 경계를 측정해 기대 크기와 비교합니다.
            var actualFrame = Win32Api.GetFrameBounds(hWnd);
            // The expected physical frame size scales the logical size by monitor DPI/96. For
            // example, w=962 at 144 DPI gives 1443.
            int expectedPW = (int)(w * (referenceDpiForMon / 96.0));  // 논리 크기 → 물리 크기
            int expectedPH = (int)(h * (referenceDpiForMon / 96.0));
            int actualPW = actualFrame.Width;
            int actualPH = actualFrame.Height;
            int wDiff = actualPW - expectedPW, hDiff = actualPH - expectedPH;
            // ignoreShadow only chooses which log line format is used. It does not change the
            // placement.
            bool ignoreShadow = shadowLeft == 0 && shadowTop == 0 && shadowRight == 0 && shadowBottom == 0;
            // A size difference of more than 2px in either direction is only logged. The method
            // still returns Applied.
            bool hasSizeMismatch = Math.Abs(wDiff) > 2 || Math.Abs(hDiff) > 2;

            var sizeLog = new System.Text.StringBuilder();
            sizeLog.AppendLine($"PlaceWindow hwnd=0x{hWnd:X} \"{processName}\" targetDPI={referenceDpiForMon}");
            sizeLog.AppendLine($"  before: [{beforeBounds.Left},{beforeBounds.Top} {beforeBounds.Width}×{beforeBounds.Height}]");
            sizeLog.AppendLine($"  target(UNAWARE): [{x},{y} {w}×{h}]  physOuter=[{outerPMv2.Left},{outerPMv2.Top} {outerPMv2.Right},{outerPMv2.Bottom}]  physFrame=[{physicalFrame.Left},{physicalFrame.Top} {physicalFrame.Right},{physicalFrame.Bottom}]");
            if (ignoreShadow)
                sizeLog.Append($"  SetWindowPos: [{x},{y} {w}×{h}] shadow=none → phys.frame=[{actualFrame.Left},{actualFrame.Top} {actualFrame.Width}×{actualFrame.Height}]");
            else
                sizeLog.Append($"  SetWindowPos: phys.shadow L={outerShadowLeft} T={outerShadowTop} R={outerShadowRight} B={outerShadowBottom} → UNAWARE L={shadowLeft} T={shadowTop} R={shadowRight} B={shadowBottom} → phys.frame=[{actualFrame.Left},{actualFrame.Top} {actualFrame.Width}×{actualFrame.Height}]");
            if (wasRelaxed)
            {
                // When the app's own window was relaxed, an actual width within 2px of the old
                // minimum tracking width, scaled to physical pixels, is reported as still clamped.
                int prevTrackPhysX = (int)(prevMin.X * (referenceDpiForMon / 96.0));
                bool stillClamped = hasSizeMismatch && Math.Abs(actualFrame.Width - prevTrackPhysX) <= 2;
                sizeLog.Append($"  ownMinRelaxed prev.minTrack={prevMin.X}×{prevMin.Y}" +
                    (stillClamped ? $" *** STILL CLAMPED (actual≈minTrack×{referenceDpiForMon}/96={prevTrackPhysX})" : ""));
            }
            if (hasSizeMismatch)
                sizeLog.Append($"  *** MISMATCH size: actual={actualFrame.Width}×{actualFrame.Height} expected≈{expectedPW}×{expectedPH} Δ({wDiff:+#;-#;0},{hDiff:+#;-#;0})");
            LogService.Log("Arranger", sizeLog.ToString());

            return WindowPlacementResult.Applied;
        }
        finally
        {
            // The per-monitor-aware context was restored earlier in its own finally. This restores
            // the context saved before the switch to DPI-unaware, on every return path.
            Win32Api.SetThreadDpiAwarenessContext(prevAwareness);
        }
    }

    /// <summary>
    /// Compares the position and the size, not the right and bottom edges, so a rectangle that is
    /// shifted and resized by 2px on each side still passes.
    /// </summary>
    internal static bool RectsWithinTolerance(Win32Api.RECT actual, Win32Api.RECT expected, int tolerance)
    {
        return Math.Abs(actual.Left - expected.Left) <= tolerance &&
               Math.Abs(actual.Top - expected.Top) <= tolerance &&
               Math.Abs(actual.Width - expected.Width) <= tolerance &&
               Math.Abs(actual.Height - expected.Height) <= tolerance;
    }

    /// <summary>
    /// 대상 창이 오키의 MainWindow이면 배치 직전에 최소 크기 제한을 완화하고,
    /// 완화 전의 최소 추적 크기를 반환합니다. Dispatcher 스레드가 아니면 Dispatcher로 호출합니다.
    /// 해당 창이 없으면 no-op.
    /// </summary>
    private static (bool relaxed, Win32Api.POINT prevMinTrack) TryRelaxOwnWindowMinSize(nint hWnd)
    {
        // Without a WPF Application there is no window to compare against, so the method reports
        // not relaxed with a default size.
        var app = Application.Current;
        if (app == null) return (false, default);

        bool relaxed = false;
        var minTrack = default(Win32Api.POINT);
        // app.Windows may only be read on the dispatcher thread. Off that thread the same search
        // runs through a synchronous Dispatcher.Invoke, so relaxed and minTrack are set before the
        // method returns.
        if (app.Dispatcher.CheckAccess())
        {
            foreach (System.Windows.Window w in app.Windows)
            {
                if (w is MainWindow mw &&
                    new System.Windows.Interop.WindowInteropHelper(mw).Handle == hWnd)
                {
                    // The minimum tracking size is read before RelaxMinSizeForTiling runs, so it
                    // is the value from before relaxing. PlaceWindow uses it in its clamp check.
                    minTrack = Win32Api.GetMinTrackSize(hWnd);
                    mw.RelaxMinSizeForTiling();
                    relaxed = true;
                    break;
                }
            }
        }
        else
        {
            // This body matches the branch above. Invoke blocks until it finishes, and the
            // captured locals are written back through the closure.
            app.Dispatcher.Invoke(() =>
            {
                foreach (System.Windows.Window w in app.Windows)
                {
                    if (w is MainWindow mw &&
                        new System.Windows.Interop.WindowInteropHelper(mw).Handle == hWnd)
                    {
                        minTrack = Win32Api.GetMinTrackSize(hWnd);
                        mw.RelaxMinSizeForTiling();
                        relaxed = true;
                        break;
                    }
                }
            });
        }
        // If no MainWindow has this handle, the method returns (false, default) and nothing is
        // changed.
        return (relaxed, minTrack);
    }
    /// <summary>
    /// 주어진 CellSpan(MonitorIdx, Col, Row, ColSpan, RowSpan)을 화면 좌표 (X, Y, Width, Height)로 환산합니다.
    /// 분할선 비율을 작업 영역 크기에 곱해 정수로 자르며, 끝 경계가 1.0에 닿는 셀은
    /// 작업 영역의 우측/하단 경계까지 채웁니다.
    /// </summary>
    public static (int X, int Y, int Width, int Height) CellScreenRect(CellSpan span, List<MonitorArea> monitors, MonitorGridState grid)
    {
        // An out-of-range monitor index yields a fixed 100×100 rectangle at the origin instead of
        // throwing.
        if (span.MonitorIdx < 0 || span.MonitorIdx >= monitors.Count)
            return (0, 0, 100, 100);

        var wa = monitors[span.MonitorIdx].WorkArea;

        // The split arrays hold Cols+1 fractions: 0, then the dividers in order, then 1. For
        // example, Cols=2 with ColDividers [0.5] gives [0, 0.5, 1].
        double[] colSplits = new double[grid.Cols + 1];
        colSplits[0] = 0.0;
        for (int i = 0; i < grid.ColDividers.Count; i++) colSplits[i + 1] = grid.ColDividers[i];
        colSplits[grid.Cols] = 1.0;

        double[] rowSplits = new double[grid.Rows + 1];
        rowSplits[0] = 0.0;
        for (int i = 0; i < grid.RowDividers.Count; i++) rowSplits[i + 1] = grid.RowDividers[i];
        rowSplits[grid.Rows] = 1.0;

        int cw = wa.Width;
        int ch = wa.Height;

        // Start edges are the split fraction times the work-area size, truncated, so shared edges
        // between neighboring cells come out at the same pixel.
        int x = wa.Left + (int)(colSplits[span.Col] * cw);
        int y = wa.Top + (int)(rowSplits[span.Row] * ch);
        // An end fraction at or above 0.999999999 snaps to wa.Right. For example, on a 1920-wide
        // area starting at 0, Col 1/Span 1 with splits [0, 0.5, 1] gives x=960 and x2=1920, so
        // width 960.
        int x2 = colSplits[span.Col + span.ColSpan] >= 0.999999999 ? wa.Right : wa.Left + (int)(colSplits[span.Col + span.ColSpan] * cw);
        int y2 = rowSplits[span.Row + span.RowSpan] >= 0.999999999 ? wa.Bottom : wa.Top + (int)(rowSplits[span.Row + span.RowSpan] * ch);

        // The result is position plus size, not right and bottom edges.
        return (x, y, x2 - x, y2 - y);
    }

    /// <summary>
    /// 모든 모니터 그리드의 단일 셀 화면 사각형을 미리 계산합니다(드래그 중 히트 테스트용).
    /// </summary>
    public static List<(CellSpan Span, Win32Api.RECT Rect)> PrecomputeCellRects(List<MonitorArea> monitors, List<MonitorGridState> grids)
    {
        var results = new List<(CellSpan Span, Win32Api.RECT Rect)>();
        // Only monitors that have a matching grid at the same index are covered. Any extra entries
        // in the longer list are ignored.
        for (int mi = 0; mi < monitors.Count && mi < grids.Count; mi++)
        {
            var grid = grids[mi];
            for (int r = 0; r < grid.Rows; r++)
            {
                for (int c = 0; c < grid.Cols; c++)
                {
                    // Only 1×1 spans are precomputed. Merged spans are never returned by the hit
                    // test.
                    var span = new CellSpan(mi, c, r, 1, 1);
                    var cr = CellScreenRect(span, monitors, grid);
                    results.Add((span, new Win32Api.RECT { Left = cr.X, Top = cr.Y, Right = cr.X + cr.Width, Bottom = cr.Y + cr.Height }));
                }
            }
        }
        return results;
    }

    /// <summary>
    /// Returns the first precomputed cell containing the cursor, or null when the cursor is over no
    /// cell.
    /// </summary>
    public static CellSpan? HitTestCell(Win32Api.POINT cursor, List<(CellSpan Span, Win32Api.RECT Rect)> precomputed)
    {
        foreach (var p in precomputed)
        {
            var rect = p.Rect;
            // Rectangles are half-open. A point on an edge shared by two cells belongs to the
            // right or lower cell, so each point matches at most one cell of a monitor.
            if (cursor.X >= rect.Left && cursor.X < rect.Right && cursor.Y >= rect.Top && cursor.Y < rect.Bottom)
            {
                return p.Span;
            }
        }
        return null;
    }

    /// <summary>
    /// A cell counts as occupied when a live window (not minimized, not zoomed) was matched to a
    /// span whose top-left cell is (monitorIdx, col, row) by the last layout capture.
    /// </summary>
    public static bool HasLiveCellOccupant(int monitorIdx, int col, int row,
        IReadOnlyList<WindowInfo> windows, Func<nint, bool> isZoomed)
    {
        // Only a window whose span starts at exactly (monitorIdx, col, row) counts. A span that
        // merely covers the cell from another starting cell does not. isZoomed is passed in, which
        // allows the maximize check to be replaced.
        return windows.Any(w => w.Cell is { } c
            && c.MonitorIdx == monitorIdx && c.Col == col && c.Row == row
            && !w.IsMinimized && !isZoomed(w.Handle));
    }

    /// <summary>
    /// 창을 지정된 셀 영역(CellSpan)에 스냅합니다.
    /// </summary>
    public WindowPlacementResult SnapWindowToCell(nint hWnd, CellSpan cell, List<MonitorArea> monitors, MonitorGridState grid)
    {
        // An invalid monitor index still produces the fallback 100×100 rectangle from
        // CellScreenRect, and the window is placed there. The log line then omits the monitor
        // details.
        var (x, y, w, h) = CellScreenRect(cell, monitors, grid);

        // 셀 정보와 환산된 화면 좌표, 해당 모니터의 DPI·작업 영역을 로그에 남깁니다.
        var dpiMon = cell.MonitorIdx >= 0 && cell.MonitorIdx < monitors.Count ? monitors[cell.MonitorIdx] : null;
        LogService.Log("Arranger",
            $"SnapWindowToCell hwnd=0x{hWnd:X} cell=mon{cell.MonitorIdx}/col{cell.Col}/row{cell.Row} span={cell.ColSpan}×{cell.RowSpan} → [{x},{y} {w}×{h}]" +
            (dpiMon is null ? "" : $"  (MonitorDPI={dpiMon.Dpi} WorkArea=[{dpiMon.WorkArea.Left},{dpiMon.WorkArea.Top} {dpiMon.WorkArea.Width}×{dpiMon.WorkArea.Height}])"));
        // Passes through PlaceWindow, so the overlap expansion and the 2px already-aligned skip
        // apply to snaps too.
        return PlaceWindow(hWnd, x, y, w, h);
    }

    /// <summary>
    /// 모니터 작업 영역 기준으로 그리드 분할선의 화면 좌표(X선, Y선)를 계산합니다.
    /// </summary>
    public static (int[] XLines, int[] YLines) ComputeGridLines(MonitorArea monitor, MonitorGridState grid)
    {
        var wa = monitor.WorkArea;

        double[] colSplits = new double[grid.Cols + 1];
        colSplits[0] = 0.0;
        // Unlike CellScreenRect, this copies at most Cols-1 dividers, so surplus dividers cannot
        // overwrite the final 1.0 entry.
        for (int i = 0; i < grid.ColDividers.Count && i < grid.Cols - 1; i++) colSplits[i + 1] = grid.ColDividers[i];
        colSplits[grid.Cols] = 1.0;

        double[] rowSplits = new double[grid.Rows + 1];
        rowSplits[0] = 0.0;
        for (int i = 0; i < grid.RowDividers.Count && i < grid.Rows - 1; i++) rowSplits[i + 1] = grid.RowDividers[i];
        rowSplits[grid.Rows] = 1.0;

        int[] xLines = new int[grid.Cols + 1];
        int cw = wa.Width;
        // Lines are truncated the same way as the start edges in CellScreenRect. The last line is
        // at Left+Width, which is the same as wa.Right.
        for (int i = 0; i <= grid.Cols; i++) xLines[i] = wa.Left + (int)(colSplits[i] * cw);

        int[] yLines = new int[grid.Rows + 1];
        int ch = wa.Height;
        for (int i = 0; i <= grid.Rows; i++) yLines[i] = wa.Top + (int)(rowSplits[i] * ch);

        return (xLines, yLines);
    }


    /// <summary>
    /// 창을 화면에 보이는 프레임 좌표(그림자 제외)로 배치합니다. 호출처가 그림자를 계산하지 않아도 되도록
    /// 현재 외곽 사각형과 DWM 프레임의 차이를 더해 SetWindowPos를 호출합니다.
    /// PlaceWindow와 달리 DPI 컨텍스트 전환, 겹침 확장, 검증 로그는 하지 않습니다.
    /// </summary>
    internal static void PlaceWindowByFrame(nint hWnd, int fx, int fy, int fw, int fh)
    {
        // The shadow is measured in the caller's current DPI context, and both rectangles are read
        // back to back so they share that coordinate space.
        Win32Api.GetWindowRect(hWnd, out var outerReal);
        var framePhys = Win32Api.GetFrameBounds(hWnd);
        int shadowLeft   = Math.Max(0, framePhys.Left   - outerReal.Left);
        int shadowTop    = Math.Max(0, framePhys.Top    - outerReal.Top);
        int shadowRight  = Math.Max(0, outerReal.Right  - framePhys.Right);
        int shadowBottom = Math.Max(0, outerReal.Bottom - framePhys.Bottom);
        // SWP_SHOWWINDOW is not passed here, so a hidden window stays hidden. The return value of
        // SetWindowPos is not checked.
        Win32Api.SetWindowPos(hWnd, IntPtr.Zero,
            fx - shadowLeft, fy - shadowTop, fw + shadowLeft + shadowRight, fh + shadowTop + shadowBottom,
            Win32Api.SWP_NOZORDER | Win32Api.SWP_NOACTIVATE);
    }

    /// <summary>창 수에 따른 자동 열 수 계산</summary>
    public static int AutoColumns(int count)
    {
        // 1 gives 1 column, 2–4 give 2, 5–9 give 3, and 10 or more give 4. Zero or negative counts
        // fall into the "<= 4" arm and give 2.
        return count switch
        {
            1 => 1,
            2 => 2,
            <= 4 => 2,
            <= 6 => 3,
            <= 9 => 3,
            _ => 4
        };
    }

    /// <summary>
    /// A single lock object guards both the dictionary and the order queue, which must be changed
    /// together.
    /// </summary>
    private static readonly object IconCacheGate = new();
    /// <summary>
    /// Keys are compared case-insensitively, so paths differing only in letter case share an entry.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> IconCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The queue records insertion order for first-in, first-out eviction once more than
    /// MaxIconCacheEntries keys are stored. Lookups do not refresh an entry's position.
    /// </summary>
    private static readonly Queue<string> IconCacheOrder = new();
    private const int MaxIconCacheEntries = 128;

    private static ImageSource? TryGetIcon(string exePath)
    {
        // With no path there is nothing to extract, and nothing is cached for the empty key.
        if (string.IsNullOrEmpty(exePath)) return null;

        // When the diagnostics switch suppresses nonessential GDI work, no icon is extracted and
        // the cache is not touched.
        if (RuntimeDiagnostics.SuppressNonessentialGdi)
            return null;

        string key;
        try
        {
            // The file's last-write time is part of the key, so a replaced executable gets a new
            // entry. If the timestamp can't be read, the bare path is used as the key.
            key = $"{exePath}|{File.GetLastWriteTimeUtc(exePath).Ticks}";
        }
        catch
        {
            key = exePath;
        }

        // The lock covers only the lookup. Extraction below runs outside it, so two threads can
        // extract the same icon at the same time.
        lock (IconCacheGate)
        {
            if (IconCache.TryGetValue(key, out var cached))
                return cached;
        }

        try
        {
            // Returns null, without caching, when no associated icon is returned.
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
            if (icon == null) return null;
            using var bitmap = icon.ToBitmap();
            var hBitmap = bitmap.GetHbitmap();
            try
            {
                var src = Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the WPF image read-only, so it can be shared from the cache
                // across threads.
                src.Freeze();
                lock (IconCacheGate)
                {
                    // Another thread may have stored the same key while this one was extracting.
                    // The first stored image is kept and returned, and this one is discarded.
                    if (!IconCache.ContainsKey(key))
                    {
                        IconCache[key] = src;
                        IconCacheOrder.Enqueue(key);
                        // Eviction removes the oldest keys until 128 remain. Images already handed
                        // out stay usable because they are frozen.
                        while (IconCacheOrder.Count > MaxIconCacheEntries)
                        {
                            var evict = IconCacheOrder.Dequeue();
                            IconCache.Remove(evict);
                        }
                    }
                    return IconCache[key];
                }
            }
            finally
            {
                // The GDI bitmap from GetHbitmap is deleted after the WPF copy is made. This runs
                // whether or not conversion succeeds.
                Win32Api.DeleteObject(hBitmap);
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Empties both the dictionary and the order queue under the lock, so they stay consistent with
    /// each other.
    /// </summary>
    internal static void ClearIconCacheForTests()
    {
        lock (IconCacheGate)
        {
            IconCache.Clear();
            IconCacheOrder.Clear();
        }
    }

    /// <summary>
    /// Runs the same path as production lookups, including the GDI suppression check and the cache.
    /// </summary>
    internal static ImageSource? GetIconForTests(string exePath)
    {
        return TryGetIcon(exePath);
    }
    /// <summary>
    /// 배치 시 옆 창과 겹치도록 사방으로 확장하는 픽셀 수(기본 1px).
    /// </summary>
    public int OverlapPixels { get; set; } = 1;
}
