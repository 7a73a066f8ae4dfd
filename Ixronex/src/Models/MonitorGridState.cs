/*
 * Stores a column-by-row grid size that defaults to 2 by 2, plus column and row divider position
 * lists.
 */
using System.Collections.Generic;

namespace Ixronex.Models;

/// <summary>Grid configuration for a single monitor.</summary>
public class MonitorGridState
{
    public int Cols { get; set; } = 2;
    public int Rows { get; set; } = 2;
    /// <summary>
    /// Both divider lists start out empty.
    /// </summary>
    public List<double> ColDividers { get; set; } = new();
    public List<double> RowDividers { get; set; } = new();
}
