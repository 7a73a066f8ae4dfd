using System;
using System.Windows;

namespace Ixronex.Models;

/// <summary>
/// Associates one virtual desktop with the project open on it; the nullable Ixronex* fields stay null
/// until the window state is first recorded there.
/// </summary>
public class DesktopProjectEntry
{
    public string DesktopId { get; set; } = "";
    public string DesktopName { get; set; }
    public string ProjectName { get; set; } = "";
    public DateTime LastUsed { get; set; }

    // Ixronex's own window state on this desktop (null = not yet recorded)
    public double? IxronexLeft { get; set; }
    public double? IxronexTop { get; set; }
    public double? IxronexWidth { get; set; }
    public double? IxronexHeight { get; set; }
    public WindowState? IxronexState { get; set; }
}
