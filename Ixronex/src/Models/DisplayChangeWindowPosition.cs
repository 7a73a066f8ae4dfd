using Ixronex.Helpers;

namespace Ixronex.Models;

/// <summary>
/// A window's position captured before a display change: its frame, the outer rectangle read
/// under the caller's and under per-monitor-v2 DPI awareness, and the monitor it was on.
/// </summary>
public record DisplayChangeWindowPosition(
    nint Handle,
    string ProcessName,
    string Title,
    Win32Api.RECT Frame,
    Win32Api.RECT OuterAmbient,
    Win32Api.RECT OuterPmV2,
    int MonitorIdx,
    bool IsMinimized,
    bool IsCloaked);
