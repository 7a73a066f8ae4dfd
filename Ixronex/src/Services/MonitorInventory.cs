using System.Linq;
using Ixronex.Helpers;

namespace Ixronex.Services;

/// <summary>
/// 모니터 구성 진단 로그. 로컬 로그에만 남긴다.
/// 작업 영역 Rect(WorkArea)만으로는 DPI 배율과 물리 해상도를 알 수 없어 함께 기록한다.
/// </summary>
public static class MonitorInventory
{
    /// <summary>변화가 없어도 이 간격마다 한 번은 남긴다.</summary>
    public static readonly TimeSpan Heartbeat = TimeSpan.FromHours(1);

    /// <summary>모니터 구성 서명: 장치명|작업영역|DPI를 모니터별로 만들어 정렬한 뒤 이어 붙인다.</summary>
    public static string Signature(System.Collections.Generic.IReadOnlyList<MonitorArea> monitors)
    {
        if (monitors.Count == 0) return "";
        var parts = monitors
            .Select(m =>
            {
                var wa = m.WorkArea;
                // Trailing NULs from the fixed-size device name buffer are removed so the same
                // monitor always yields the same signature.
                var dev = string.IsNullOrEmpty(m.DeviceName) ? "?" : m.DeviceName.TrimEnd('\0');
                return $"{dev}|{wa.Width}x{wa.Height}@{wa.Left},{wa.Top}|{m.Dpi}";
            })
            .OrderBy(s => s);
        return string.Join("+", parts);
    }

    /// <summary>
    /// 설명이 바뀌었거나 heartbeat가 지났을 때만 기록한다. 반환값은 기록 여부.
    /// </summary>
    public static bool LogIfChanged(WindowArrangerService arranger, IReadOnlyList<DisplayTarget> targets)
    {
        var monitors = arranger.GetAllMonitors();
        // With zero monitors nothing is logged and the change history for this key stays
        // untouched.
        if (monitors.Count == 0) return false; // 모니터가 하나도 없으면 기록하지 않는다
        return LogService.LogOnChange("Monitors", "monitor-inventory",
            Describe(monitors, QueryPhysicalBounds(), targets), Heartbeat);
    }

    /// <summary>
    /// 모니터별 장치명·커넥터·이름·물리 Rect·배율·작업 영역을 한 줄씩 적는다.
    /// 대상이나 물리 Rect를 찾지 못한 값은 "?"로 남긴다.
    /// </summary>
    internal static string Describe(
        IReadOnlyList<MonitorArea> monitors,
        IReadOnlyDictionary<nint, Ixronex.Helpers.Win32Api.RECT> physicalByHandle,
        IReadOnlyList<DisplayTarget> targets)
    {
        var lines = monitors.Select((m, i) =>
        {
            var dev = m.DeviceName.TrimEnd('\0');
            var target = targets.FirstOrDefault(t =>
                string.Equals(t.GdiDeviceName, dev, StringComparison.OrdinalIgnoreCase));
            var connector = target == null ? "?" : target.Connector;
            var name = target == null || target.Name.Length == 0 ? "?" : target.Name;
            var physical = physicalByHandle.TryGetValue(m.Handle, out var p) ? Rect(p) : "?";
            // Scale is relative to 96 dpi with integer division: 144 dpi gives 150%, 120 gives
            // 125%.
            var scale = m.Dpi > 0 ? $"{m.Dpi * 100 / 96}%({m.Dpi}dpi)" : "?";
            return $"[{i}] {dev}{(m.IsPrimary ? " 주" : "")} {connector} \"{name}\" 물리={physical} 배율={scale} 작업영역={Rect(m.WorkArea)}";
        });
        return $"현재 모니터 {monitors.Count}대 sig={Signature(monitors)}\n  " + string.Join("\n  ", lines);
    }

    private static string Rect(Win32Api.RECT r) => $"{r.Width}×{r.Height}@{r.Left},{r.Top}";

    /// <summary>
    /// Per-monitor DPI 인식 컨텍스트에서 조회한 모니터 핸들→물리 픽셀 Rect 맵.
    /// </summary>
    private static Dictionary<nint, Ixronex.Helpers.Win32Api.RECT> QueryPhysicalBounds()
    {
        var map = new Dictionary<nint, Ixronex.Helpers.Win32Api.RECT>();
        // The thread is switched to per-monitor v2 awareness so rcMonitor reports physical pixels
        // instead of virtualized ones.
        var previous = Ixronex.Helpers.Win32Api.SetThreadDpiAwarenessContext(Ixronex.Helpers.Win32Api.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        try
        {
            Ixronex.Helpers.Win32Api.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
                (nint hMonitor, nint hdc, ref Ixronex.Helpers.Win32Api.RECT rect, nint data) =>
                {
                    var mi = new Ixronex.Helpers.Win32Api.MONITORINFOEX { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Ixronex.Helpers.Win32Api.MONITORINFOEX>() };
                    if (Ixronex.Helpers.Win32Api.GetMonitorInfo(hMonitor, ref mi))
                        map[hMonitor] = mi.rcMonitor;
                    return true;
                }, IntPtr.Zero);
        }
        finally
        {
            // The previous context is restored in finally so the calling UI thread keeps its own
            // DPI behavior even if enumeration throws.
            Ixronex.Helpers.Win32Api.SetThreadDpiAwarenessContext(previous);
        }
        return map;
    }
}
