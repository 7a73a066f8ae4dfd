/*
 * Data object for one saved grid layout. A new preset defaults to a two-by-two grid with no
 * dividers, slots or monitor grids.
 */
using System.Collections.Generic;

namespace Ixronex.Models;

/// <summary>A saved window-arranger grid: its size, dividers, window cells and per-monitor grids.</summary>
public class GridPreset
{
    /// <summary>
    /// Each new instance gets a fresh GUID string as its Id.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public int Cols { get; set; } = 2;
    public int Rows { get; set; } = 2;
    public List<double> ColDividers { get; set; } = new();
    public List<double> RowDividers { get; set; } = new();
    public List<WindowSlot> Slots { get; set; } = new();
    public List<MonitorGridState> MonitorGrids { get; set; } = new();

    /// <summary>
    /// Returns Name, so anything that shows the preset as text shows its name.
    /// </summary>
    public override string ToString() => Name;
}
