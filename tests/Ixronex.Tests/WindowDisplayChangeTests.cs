/*
 * Tests the static WorkspaceViewModel helpers that carry window slots through a change of monitors
 * and measure a live layout. RemapSpanByFraction and MergePreviousLayoutSlots move a slot to the
 * cell that covers the same share of the screen on the new grid. Monitors are followed by device
 * name, not index, because adding a monitor shifts the indexes. FindTopologyCompatibleSignature
 * picks a saved layout for the same monitors at another scale. TryMatchFrameToCell and
 * ReleaseMisalignedSlots map window frames to cells and drop slots whose window is no longer
 * aligned, holding back when no window is aligned at all.
 */
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.ViewModels;
using Xunit;
using static Ixronex.Tests.TestSupport.WindowLayout;

namespace Ixronex.Tests;

public class WindowDisplayChangeTests
{
    /// <summary>
    /// Live windows use their process name as the title, matching the TitleHint that Slot gives.
    /// </summary>
    private static WindowInfo Live(nint hwnd, string process) => new() { Handle = hwnd, ProcessName = process, Title = process };

    /// <summary>
    /// Builds a one-row slot for a handle, with an optional terminal tab id.
    /// </summary>
    private static WindowSlot Slot(long hwnd, string process, int mon, int col, int colSpan = 1, string? tab = null) => new()
    {
        Hwnd = hwnd, ProcessName = process, TitleHint = process, TerminalTabIds = tab is null ? [] : [tab],
        MonitorIdx = mon, Col = col, ColSpan = colSpan,
    };

    [Fact]
    public void After_a_display_change_live_windows_keep_their_share_of_the_screen_from_the_previous_layout()
    {
        // Before: one 1920 px monitor in four columns. After: a new monitor to its left (index 0)
        // and the same device, now 2560 px wide, in three columns.
        List<MonitorArea> before = [Mon(@"\\.\DISPLAY1", 0, 0, 1920, 1040, primary: true)];
        List<MonitorArea> after = [Mon(@"\\.\DISPLAY2", -1920, 0, 1920, 1080), Mon(@"\\.\DISPLAY1", 0, 0, 2560, 1400, primary: true)];
        List<MonitorGridState> beforeGrids = [Grid(4, 1, [0.25, 0.5, 0.75])];
        List<MonitorGridState> afterGrids = [Grid(2, 1, [0.5]), Grid(3, 1, [1.0 / 3, 2.0 / 3])];

        // All previous slots sit on the old single monitor, index 0, on a four-column grid where
        // each column is 0.25 of the width.
        List<WindowSlot> previous =
        [
            Slot(5, "WindowsTerminal", 0, 3, tab: "t1"),   // stale handle; found by its tab
            Slot(0x10, "Code", 0, 1, colSpan: 2),
            Slot(0x40, "explorer", 0, 0),                  // its cell now belongs to notepad
            Slot(0x20, "notepad", 0, 0),                   // already placed in the current layout
            Slot(0x99, "closed", 0, 3),                    // its window is gone
        ];
        // The current layout already has notepad on DISPLAY1, now index 1, column 0. It also has a
        // slot for 0x77, whose window is not among the live ones.
        List<WindowSlot> current = [Slot(0x20, "notepad", 1, 0), Slot(0x77, "stale", 1, 1)];
        List<WindowInfo> live = [Live(0x30, "WindowsTerminal"), Live(0x10, "Code"), Live(0x40, "explorer"), Live(0x20, "notepad")];
        // The live window 0x30 hosts tab t1, so the stale handle 5 is matched through its tab and
        // comes back as 0x30.
        var tabs = new Dictionary<nint, List<string>> { [0x30] = ["t1"] };

        // Returns only the slots it adds and changes current in place.
        var added = WorkspaceViewModel.MergePreviousLayoutSlots(current, previous, before, beforeGrids, after, afterGrids, live, tabs);

        // Column 3 of 4 (0.75 to 1.0) lands in column 2 of the new three-column grid. Code's 0.25
        // to 0.75 span becomes column 1, span 1. Both now sit on monitor 1.
        Assert.Equal([(0x30L, 1, 2, 1), (0x10L, 1, 1, 1)], added.Select(s => (s.Hwnd, s.MonitorIdx, s.Col, s.ColSpan)));
        // The 0x77 slot is dropped because its window is gone, and the added slots follow notepad
        // in their previous order. explorer is skipped because its column 0 is taken, and "closed"
        // has no live window.
        Assert.Equal(["notepad", "WindowsTerminal", "Code"], current.Select(s => s.ProcessName));
    }

    [Fact]
    public void Slots_of_a_monitor_that_is_gone_move_to_the_primary()
    {
        List<MonitorArea> before = [Mon(@"\\.\DISPLAY1", 0, 0, 1920, 1080, primary: true), Mon(@"\\.\DISPLAY3", 1920, 0, 1920, 1080)];
        List<MonitorArea> after = [Mon(@"\\.\DISPLAY2", 0, 0, 1280, 1024), Mon(@"\\.\DISPLAY1", 1280, 0, 1920, 1080, primary: true)];
        List<MonitorGridState> grids = [Grid(3, 1, [1.0 / 3, 2.0 / 3]), Grid(3, 1, [1.0 / 3, 2.0 / 3])];

        // The slot in DISPLAY1's column 2 follows that device to its new index 1 and keeps column
        // 2 of the same three-column grid.
        Assert.Equal(new CellSpan(1, 2, 0), WorkspaceViewModel.RemapSpanByFraction(Slot(1, "x", 1, 2), before, grids, after, grids));
        // Index 2 is not in the old monitor list, so there is no slot to remap and the result is
        // null.
        Assert.Null(WorkspaceViewModel.RemapSpanByFraction(Slot(1, "x", 2, 0), before, grids, after, grids));
    }

    [Fact]
    public void A_layout_saved_for_the_same_monitors_at_another_scale_is_reused()
    {
        List<MonitorArea> left = [Mon(@"\\.\DISPLAY1", 0, 0, 1920, 1040, primary: true), Mon(@"\\.\DISPLAY2", 1920, 0, 1920, 1040)];
        var saved = MonitorInventory.Signature(left);
        // Raising one monitor's dpi to 144 and reversing the list makes the current signature
        // differ from the saved one.
        left[1].Dpi = 144;
        var now = MonitorInventory.Signature(left.AsEnumerable().Reverse().ToList());
        var otherSetup = MonitorInventory.Signature([Mon(@"\\.\DISPLAY1", 0, 0, 2560, 1400, primary: true)]);

        Assert.NotEqual(saved, now);
        // saved is returned as compatible with now. otherSetup, a single 2560 px monitor, is not,
        // and now itself is passed over even though it is a candidate.
        Assert.Equal(saved, WorkspaceViewModel.FindTopologyCompatibleSignature([now, otherSetup, saved], now));
        // Without saved, no candidate other than now is compatible, so the result is null.
        Assert.Null(WorkspaceViewModel.FindTopologyCompatibleSignature([now, otherSetup], now));
    }

    [Fact]
    public void Own_desktop_capture_maps_frames_to_cells_and_releases_slots_whose_cell_emptied()
    {
        List<MonitorArea> monitors = [Mon(@"\\.\DISPLAY1", 0, 0, 1920, 1040, primary: true)];
        List<MonitorGridState> grids = [Grid(2, 2, [0.5], [0.5])];

        // The right column spans 960 to 1920 and 0 to 1040. A frame overhanging it by a few pixels
        // still matches column 1, row 0, spanning both rows.
        Assert.Equal(new CellSpan(0, 1, 0, 1, 2), WorkspaceViewModel.TryMatchFrameToCell(Rect(965, -4, 950, 1050), monitors, grids));
        // A frame from 700 to 1920 crosses the 960 divider by a wide margin and matches no cell.
        // With no grids, nothing matches.
        Assert.Null(WorkspaceViewModel.TryMatchFrameToCell(Rect(700, 0, 1220, 520), monitors, grids));
        Assert.Null(WorkspaceViewModel.TryMatchFrameToCell(Rect(0, 0, 960, 520), monitors, []));

        var editor = new WindowInfo { Handle = 1, Cell = new CellSpan(0, 0, 0) };
        var parked = new WindowInfo { Handle = 2, Cell = new CellSpan(0, 1, 0), IsMinimized = true };
        var zoomed = new WindowInfo { Handle = 3, Cell = new CellSpan(0, 0, 1) };
        List<WindowInfo> windows = [editor, parked, zoomed];
        List<WindowSlot> Slots() => [Slot(1, "a", 0, 0), Slot(2, "b", 0, 1), new() { Hwnd = 3, Row = 1 }];

        var slots = Slots();
        // Only handle 1 is in the aligned set. Slots 2 and 3 are released and the count is 2,
        // leaving slot 1.
        Assert.Equal(2, WorkspaceViewModel.ReleaseMisalignedSlots(slots, windows, new HashSet<nint> { 1 }, h => h == 3, out _));
        Assert.Equal(1, Assert.Single(slots).Hwnd);

        // No aligned window at all reads as a measuring fault: nothing is released.
        slots = Slots();
        // With an empty aligned set nothing is released: all three slots stay, and heldBack
        // reports the 2 slots the previous call released.
        Assert.Equal(0, WorkspaceViewModel.ReleaseMisalignedSlots(slots, windows, new HashSet<nint>(), h => h == 3, out var heldBack));
        Assert.Equal((3, 2), (slots.Count, heldBack));
    }
}
