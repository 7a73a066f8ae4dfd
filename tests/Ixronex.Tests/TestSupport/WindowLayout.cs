using System.Runtime.CompilerServices;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.Tests.TestSupport;

/// <summary>Monitors, grids and layout state for the window-arranging tests.</summary>
internal static class WindowLayout
{
    public static MonitorArea Mon(string device, int left, int top, int width, int height, bool primary = false) => new()
    {
        DeviceName = device,
        IsPrimary = primary,
        Dpi = 96,
        WorkArea = Rect(left, top, width, height),
    };

    public static Win32Api.RECT Rect(int left, int top, int width, int height) =>
        new() { Left = left, Top = top, Right = left + width, Bottom = top + height };

    public static MonitorGridState Grid(int cols, int rows, double[]? colDividers = null, double[]? rowDividers = null) => new()
    {
        Cols = cols,
        Rows = rows,
        ColDividers = [.. colDividers ?? []],
        RowDividers = [.. rowDividers ?? []],
    };

    /// <summary>
    /// An InstanceState holding only the layout collections. Its own initializer also builds the
    /// desktop-entry and window-bounds lists, whose WPF WindowState the Linux test host cannot load.
    /// </summary>
    public static InstanceState NewState()
    {
        var state = (InstanceState)RuntimeHelpers.GetUninitializedObject(typeof(InstanceState));
        state.MonitorGrids = [];
        state.LastWindowSlots = [];
        state.ProjectArranges = [];
        state.DesktopProjectArranges = [];
        return state;
    }
}
