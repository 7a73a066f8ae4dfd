using System;
using System.Collections.Generic;
using System.Windows;

namespace Ixronex.Models;

public class InstanceState
{
    /// <summary>Last active project — only used as fallback when no per-desktop entry exists.</summary>
    public string LastProjectName { get; set; }
    /// <summary>
    /// Stays 0 until the monitor migration has run; a higher value records which migration version
    /// was already applied.
    /// </summary>
    public int MonitorMigrationVersion { get; set; } = 0; // 0 = never run
    public DateTime? ProjectsModifiedAtUtc { get; set; }
    public DateTime? ProjectsSyncedAtUtc { get; set; }

    /// <summary>Source of truth for desktop+project association, including per-desktop Ixronex window state.</summary>
    public List<DesktopProjectEntry> DesktopProjects { get; set; } = new();

    /// <summary>Desktop GUIDs that had Ixronex open in the last session (ordered, for restore-on-startup).</summary>
    public List<string> LastSessionDesktopIds { get; set; } = new();

    /// <summary>Legacy per-desktop project mapping — kept for read-only migration, no longer written.</summary>
    public Dictionary<string, string> DesktopLastProjects { get; set; } = new();

    /// <summary>
    /// Single-grid fallback used only while MonitorGrids is empty; defaults to 3 columns by 2 rows.
    /// </summary>
    public int ArrangerCols { get; set; } = 3;
    public int ArrangerRows { get; set; } = 2;
    /// <summary>
    /// Divider positions for the single grid; an empty list leaves the choice of positions to the
    /// arranging code.
    /// </summary>
    public List<double> ArrangerColDividers { get; set; } = new();
    public List<double> ArrangerRowDividers { get; set; } = new();
    /// <summary>Per-monitor grid configuration (multi-monitor). Empty = use single grid above.</summary>
    public List<MonitorGridState> MonitorGrids { get; set; } = new();
    /// <summary>Last known window-per-cell assignments (legacy global, fallback only).</summary>
    public List<WindowSlot> LastWindowSlots { get; set; } = new();
    /// <summary>Per-project arrange state, keyed by project name.</summary>
    public Dictionary<string, ProjectArrangeState> ProjectArranges { get; set; } = new();
    /// <summary>Per-desktop (keyed by DesktopId GUID) arrange state, mirroring ProjectArranges but
    /// not reset when the project changes. This way renaming an Ixronex project doesn't lose its
    /// layout, and two desktops running the same project keep independent layouts.</summary>
    public Dictionary<string, ProjectArrangeState> DesktopProjectArranges { get; set; } = new();
    /// <summary>Last known window bounds per desktop GUID — used as a last-resort fallback
    /// if VirtualDesktop GUIDs ever change (e.g. after a full OS reinstall).</summary>
    public Dictionary<string, DesktopWindowBounds> DesktopWindowBounds { get; set; } = new();
    /// <summary>Last monitor topology seen when saving grid state — used to detect
    /// whether a restart should trigger a remap dialog.</summary>
    public List<MonitorSnapshot> LastMonitorSnapshot { get; set; } = new();
    /// <summary>Whether Ixronex's window is always-on-top.</summary>
    public bool MonitorTopmost { get; set; } = true;
    /// <summary>Last known local device GUID — used to detect a byte-copied user profile
    /// (e.g. Hyper-V differencing disk clone) where every other file still looks valid.</summary>
    public string DeviceId { get; set; } = "";
    /// <summary>Friendly name for the local device; empty on pre-device-identity state files.</summary>
    public string DeviceName { get; set; } = "";
}
