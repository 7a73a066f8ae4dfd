using System.Collections.Generic;

namespace Ixronex.Models;

public class WindowSlot
{
    /// <summary>
    /// Handle stored as long so it serializes; after a reboot it is stale, and TitleHint is what
    /// lets the window be matched again.
    /// </summary>
    public long Hwnd { get; set; }
    public string ProcessName { get; set; } = "";
    /// <summary>Window title at save time — used to match after Windows reassigns HWNDs on reboot.</summary>
    public string TitleHint { get; set; } = "";
    public List<string> TerminalTabIds { get; set; } = new();
    /// <summary>
    /// Index into the monitor grids list; Col and Row are cells on that monitor's grid.
    /// </summary>
    public int MonitorIdx { get; set; } = 0; // which monitor this cell belongs to
    public int Col { get; set; }
    public int Row { get; set; }
    public int ColSpan { get; set; } = 1;
    public int RowSpan { get; set; } = 1;
}
