using System.Collections.Generic;

namespace Ixronex.Models;

/// <summary>
/// Grid + window layout for one specific monitor topology for one project.
/// Allows each monitor configuration (e.g. docking station vs laptop only) to
/// have its own independently remembered layout rather than one global per project.
/// </summary>
public class MonitorConfigState
{
    /// <summary>
    /// Per-monitor grids for one monitor topology; list position is taken to match the monitor
    /// index used by WindowSlot.MonitorIdx.
    /// </summary>
    public List<MonitorGridState> MonitorGrids { get; set; } = new();
    public List<WindowSlot> LastWindowSlots { get; set; } = new();
}

/// <summary>Per-project saved arrange state, keyed by monitor config.</summary>
public class ProjectArrangeState
{
    /// <summary>One entry per monitor configuration.</summary>
    public Dictionary<string, MonitorConfigState> MonitorConfigs { get; set; } = new();

    /// <summary>Legacy: single grid for all monitors (pre-multi-config). Kept for loading old saves.</summary>
    public List<MonitorGridState> MonitorGrids { get; set; } = new();
    /// <summary>Legacy: single slot list for all monitors (pre-multi-config). Kept for loading old saves.</summary>
    public List<WindowSlot> LastWindowSlots { get; set; } = new();
}
