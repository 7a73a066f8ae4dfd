namespace Ixronex.Models;

/// <summary>Puts windows of one process into a fixed cell span of the grid.</summary>
public class ExplicitCellMapping
{
    public string ProcessName { get; set; } = "";
    public int Col { get; set; }
    public int Row { get; set; }
    public int ColSpan { get; set; } = 1;
    public int RowSpan { get; set; } = 1;
}
