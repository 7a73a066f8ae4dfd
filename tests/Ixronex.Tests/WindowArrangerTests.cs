/*
 * Tests the grid arithmetic behind window arrangement and how grids and presets are stored. The
 * cases are: turning a CellSpan into screen pixels on its monitor's grid, hit-testing a cursor
 * against precomputed cell rectangles, limiting divider drags, saving presets per desktop, and
 * normalizing and scoping saved grids. Dividers are fractions of a monitor's work area, between 0
 * and 1, and cell rectangles are x, y, width, height in pixels. A CellSpan is written as monitor
 * index, column and row, then optional column and row spans.
 */
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Services.Layout;
using Ixronex.Tests.TestSupport;
using Xunit;
using static Ixronex.Tests.TestSupport.WindowLayout;

namespace Ixronex.Tests;

public class WindowArrangerTests
{
    // A landscape primary with a custom 3x2 grid, and a portrait monitor to its right with 1x3.
    private static readonly List<MonitorArea> Monitors =
        [Mon(@"\\.\DISPLAY1", 0, 0, 1920, 1040, primary: true), Mon(@"\\.\DISPLAY2", 1920, 0, 1080, 1870)];
    /// <summary>
    /// Wide: columns end at 0.25 and 0.5 of the width (480 and 960 px on 1920 px), and the rows
    /// split at half the height (520 of 1040 px).
    /// </summary>
    private static readonly MonitorGridState Wide = Grid(3, 2, [0.25, 0.5], [0.5]);
    /// <summary>
    /// Tall: one column and three equal rows of the 1870 px height.
    /// </summary>
    private static readonly MonitorGridState Tall = Grid(1, 3, [], [1.0 / 3, 2.0 / 3]);

    [Fact]
    public void A_window_goes_to_its_cell_or_span_on_its_own_monitors_grid()
    {
        // Cell (0, 0, 0) is 1920 × 0.25 = 480 px wide and 1040 × 0.5 = 520 px tall.
        Assert.Equal((0, 0, 480, 520), WindowArrangerService.CellScreenRect(new(0, 0, 0), Monitors, Wide));
        // A span closing on the last divider fills to the work area's edge.
        Assert.Equal((480, 0, 1440, 1040), WindowArrangerService.CellScreenRect(new(0, 1, 0, 2, 2), Monitors, Wide));
        // Row 2 on the portrait monitor starts at 1870 × 2/3 ≈ 1246.67, which is placed at 1246.
        // The monitor's x of 1920 is added, and the height of 624 px runs to the bottom edge.
        Assert.Equal((1920, 1246, 1080, 624), WindowArrangerService.CellScreenRect(new(1, 0, 2), Monitors, Tall));
    }

    [Fact]
    public void The_cursor_hits_the_cell_of_its_monitors_grid_and_a_shared_border_belongs_to_the_next_cell()
    {
        // Wide gives 3 × 2 = 6 cells and Tall gives 1 × 3 = 3, so 9 in all.
        var cells = WindowArrangerService.PrecomputeCellRects(Monitors, [Wide, Tall]);

        Assert.Equal(9, cells.Count);
        // x = 479 lies inside column 0 (0 to 480). x = 480 is the shared border, which belongs to
        // column 1.
        Assert.Equal(new CellSpan(0, 0, 0), WindowArrangerService.HitTestCell(new Win32Api.POINT(479, 10), cells));
        Assert.Equal(new CellSpan(0, 1, 0), WindowArrangerService.HitTestCell(new Win32Api.POINT(480, 10), cells));
        // (2000, 1300) is on the portrait monitor, below 1246, so it hits row 2.
        Assert.Equal(new CellSpan(1, 0, 2), WindowArrangerService.HitTestCell(new Win32Api.POINT(2000, 1300), cells));
        // A point left of every monitor hits no cell.
        Assert.Null(WindowArrangerService.HitTestCell(new Win32Api.POINT(-5, 10), cells));
        // A monitor without a grid has no cells.
        Assert.Equal(6, WindowArrangerService.PrecomputeCellRects(Monitors, [Wide]).Count);
    }

    [Fact]
    public void A_divider_stays_between_its_neighbours_and_leaves_each_side_window_its_minimum_width()
    {
        // Divider 0 may move from 0.01 to 0.49, keeping a 0.01 margin from the left edge and from
        // divider 1 at 0.5. Divider 1 may move from 0.26 to 0.99.
        var (min0, max0) = DragSnapService.ColDividerRange(Wide, 0, 1920, 96, null)!.Value;
        var (min1, max1) = DragSnapService.ColDividerRange(Wide, 1, 1920, 96, null)!.Value;
        Assert.Equal((0.01, 0.49, 0.26, 0.99), (Math.Round(min0, 6), Math.Round(max0, 6), Math.Round(min1, 6), Math.Round(max1, 6)));
        // A three-column grid has only dividers 0 and 1, so index 2 gives null.
        Assert.Null(DragSnapService.ColDividerRange(Wide, 2, 1920, 96, null));

        // Left of divider 0: 600 px at 144 dpi is 400 logical px, 0.208 of the width; right of it:
        // 192 px at 96 dpi is 0.1, taken from divider 1 at 0.5.
        var windows = new List<(nint, CellSpan)> { (1, new(0, 0, 0)), (2, new(0, 1, 0)) };
        var minWidth = new Dictionary<nint, int> { [1] = 600, [2] = 192 };
        var dpi = new Dictionary<nint, uint> { [1] = 144, [2] = 96 };
        // The starting range is divider 0's range from above.
        double lo = 0.01, hi = 0.49;
        // Each minimum width is scaled by 96 divided by the window's dpi, then taken as a fraction
        // of 1920. lo and hi are tightened in place through ref.
        DragSnapService.ApplyMinSizeConstraintCol(ref lo, ref hi, 0, Wide, 1920, 96, windows, h => minWidth[h], h => dpi[h]);
        Assert.Equal(400.0 / 1920, lo, 6);
        Assert.Equal(0.4, hi, 6);

        // One huge minimum takes at most 0.4 of the width.
        lo = 0.01;
        // hi still holds 0.4 from the call above. A 5000 px minimum would ask for about 2.6 of the
        // width, but lo is capped at 0.4.
        DragSnapService.ApplyMinSizeConstraintCol(ref lo, ref hi, 0, Wide, 1920, 96, windows, _ => 5000, _ => 96);
        Assert.Equal(0.4, lo, 6);
    }

    [Fact]
    public void Presets_are_saved_per_desktop_and_read_back_with_their_grids_and_windows()
    {
        var dir = TempGit.NewDir("ixronex-presets-");
        Guid desk = Guid.NewGuid(), other = Guid.NewGuid();
        // Before anything is saved, the desktop gets five built-in presets, checked by name and
        // order.
        Assert.Equal(["2×1", "2×2", "3×1", "3×2", "4×2"], new ConfigService(dir).LoadGridPresets(desk).Select(p => p.Name));

        // Saved for desk: the dividers, both monitor grids, and one slot on monitor 1, row 2, tied
        // to terminal tab t1.
        new ConfigService(dir).SaveGridPresets(
        [
            new GridPreset
            {
                Name = "배치1", Cols = 3, Rows = 2, ColDividers = [0.25, 0.5], RowDividers = [0.5],
                MonitorGrids = [Wide, Tall],
                Slots = [new WindowSlot { ProcessName = "Code", TitleHint = "main.cs", TerminalTabIds = ["t1"], MonitorIdx = 1, Row = 2, ColSpan = 1 }],
            },
        ], desk);
        // Saving without a desktop id writes the global presets, and desk still reads back only
        // its own preset below.
        new ConfigService(dir).SaveGridPresets([new GridPreset { Name = "global" }]);

        // A fresh ConfigService is used, so the preset is read from disk.
        var read = Assert.Single(new ConfigService(dir).LoadGridPresets(desk));
        Assert.Equal("배치1", read.Name);
        Assert.Equal([0.25, 0.5], read.MonitorGrids[0].ColDividers);
        Assert.Equal([1.0 / 3, 2.0 / 3], read.MonitorGrids[1].RowDividers);
        var slot = Assert.Single(read.Slots);
        Assert.Equal(("Code", "main.cs", "t1", 1, 2), (slot.ProcessName, slot.TitleHint, slot.TerminalTabIds.Single(), slot.MonitorIdx, slot.Row));
        // A desktop without its own file reads the global presets.
        Assert.Equal("global", Assert.Single(new ConfigService(dir).LoadGridPresets(other)).Name);
    }

    [Fact]
    public void Saved_grids_are_repaired_and_matched_to_the_monitors()
    {
        var layout = new LayoutStateService();
        // Three saved grids for two monitors. The third is dropped, and the first has its column
        // dividers out of order and a row divider of 1.5, beyond the edge.
        var grids = layout.NormalizeForMonitors(
            [Grid(3, 2, [0.6, 0.25], [1.5]), Grid(2, 2), Grid(4, 4)], Monitors);

        Assert.Equal(2, grids.Count);
        // Column dividers are sorted. The out-of-range 1.5 comes back as 0.5, the even split for
        // two rows.
        Assert.Equal([0.25, 0.6], grids[0].ColDividers);
        Assert.Equal([0.5], grids[0].RowDividers);
        Assert.Equal([0.5], grids[1].ColDividers);

        // A monitor with no saved grid gets the default: three rows when portrait, 3x2 otherwise.
        var defaults = layout.NormalizeForMonitors([], Monitors);
        Assert.Equal((3, 2), (defaults[0].Cols, defaults[0].Rows));
        Assert.Equal((1, 3), (defaults[1].Cols, defaults[1].Rows));

        // Zero rows becomes one. The duplicate dividers [0.5, 0.5] give way to even thirds for
        // three columns.
        var repaired = layout.NormalizeGrid(Grid(3, 0, [0.5, 0.5]));
        Assert.Equal((3, 1), (repaired.Cols, repaired.Rows));
        Assert.Equal([1.0 / 3, 2.0 / 3], repaired.ColDividers);
    }

    [Fact]
    public void A_grid_written_for_a_project_is_read_back_for_it_and_leaves_the_global_grid_alone()
    {
        var layout = new LayoutStateService();
        // The global grid is a 2 × 2 split at 0.5. Every lookup below that is not for alpha falls
        // back to it.
        var state = NewState();
        state.MonitorGrids = [Grid(2, 2, [0.5], [0.5])];
        // The signature of this monitor set, passed wherever a project grid is read or written.
        var sig = MonitorInventory.Signature(Monitors);

        // As a finished divider drag saves it: write target, replace one grid, normalize, save.
        var target = layout.GetOrCreateProjectGridTarget(state, "alpha", sig, Monitors);
        // The write target holds one grid per monitor.
        Assert.Equal(2, target.Count);
        target[0] = layout.NormalizeGrid(Grid(3, 1, [0.2, 0.7]));
        layout.NormalizeAllScopesForSave(state, Monitors, sig);

        Assert.Equal([0.2, 0.7], layout.ResolveProjectGrids(state, "alpha", sig, Monitors)[0].ColDividers);
        // Under another signature, alpha still resolves to its own grid.
        Assert.Equal([0.2, 0.7], layout.ResolveProjectGrids(state, "alpha", "other-setup", Monitors)[0].ColDividers);
        // Another project, or no project at all, resolves to the untouched global grid.
        Assert.Equal([0.5], layout.ResolveProjectGrids(state, "beta", sig, Monitors)[0].ColDividers);
        Assert.Equal([0.5], layout.ResolveProjectGrids(state, null, sig, Monitors)[0].ColDividers);
    }

    [Fact]
    public void A_legacy_desktop_scoped_grid_is_promoted_only_while_the_project_has_none()
    {
        var layout = new LayoutStateService();
        var state = NewState();
        var desk = Guid.NewGuid();
        var sig = MonitorInventory.Signature(Monitors);
        // The legacy form keys a grid in DesktopProjectArranges by project name and the desktop id
        // in "N" format, joined by '|'.
        state.DesktopProjectArranges[$"alpha|{desk:N}"] = new ProjectArrangeState { MonitorGrids = [Grid(4, 1, [0.1, 0.2, 0.3])] };

        // alpha has no project grid yet, so the legacy four-column grid is promoted and the call
        // returns true.
        Assert.True(layout.MigrateLegacyDesktopGrid(state, "alpha", desk, sig, Monitors));
        Assert.Equal(4, layout.ResolveProjectGrids(state, "alpha", sig, Monitors)[0].Cols);

        // Changing the legacy entry afterwards does not migrate again: the call returns false and
        // alpha keeps its four columns.
        state.DesktopProjectArranges[$"alpha|{desk:N}"].MonitorGrids = [Grid(5, 1)];
        Assert.False(layout.MigrateLegacyDesktopGrid(state, "alpha", desk, sig, Monitors));
        Assert.Equal(4, layout.ResolveProjectGrids(state, "alpha", sig, Monitors)[0].Cols);
    }
}
