using System.Windows.Media;
using Ixronex.Helpers;


namespace Ixronex.Services;

public class WindowInfo
{
    public nint Handle { get; set; }
    public bool IsMinimized { get; set; }
    public bool IsCloaked { get; set; }
    public Win32Api.RECT CurrentRect { get; set; }
    /// <summary>
    /// Not initialised, so it stays null until assigned.
    /// </summary>
    public ImageSource Icon { get; set; }
    public string Title { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public string ExePath { get; set; } = "";
    /// <summary>
    /// New windows start selected.
    /// </summary>
    public bool IsSelected { get; set; } = true;
    /// <summary>
    /// Grid cell the window's frame was matched to by the last layout capture; null when it fits
    /// none or was not measured.
    /// </summary>
    public Models.CellSpan? Cell { get; set; }

    /// <summary>
    /// Reads as "process: title", e.g. "notepad: notes.txt".
    /// </summary>
    public override string ToString() => ProcessName + ": " + Title;
}

public class MonitorArea
{
    public nint Handle { get; set; }
    public Win32Api.RECT WorkArea { get; set; }
    public bool IsPrimary { get; set; }
    public uint Dpi { get; set; }
    public string DeviceName { get; set; } = "";
}
