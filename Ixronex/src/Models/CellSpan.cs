/*
 * Grid cell position on a monitor, as a value type; both spans default to one cell.
 */
namespace Ixronex.Models;

public record struct CellSpan(
    int MonitorIdx,
    int Col,
    int Row,
    int ColSpan = 1,
    int RowSpan = 1
);
