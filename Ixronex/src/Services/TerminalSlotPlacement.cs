/*
 * Returns the virtual desktop of a slot's Windows Terminal window only when every identity check
 * passes, and null otherwise.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixronex.Services;

public static class TerminalSlotPlacement
{
    public static string? ReadConfirmedDesktop(Ixronex.Models.TerminalSlot slot, Ixronex.Models.TerminalSession live)
    {
        try
        {
            var owner = Ixronex.Services.TerminalMonitorService.ParseProcessIdentity(
                System.IO.File.ReadAllText(System.IO.Path.Combine(Ixronex.Services.IxronexTabService.TabsDir, slot.Id + ".process")));
            // The .process identity must match the live shell, tool and WT pids, and the process
            // map entry for the shell pid must equal the WT pid.
            if (owner is null || owner.TerminalId != slot.Id || owner.ShellPid != live.PsPid
                || owner.ToolPid != live.ClaudePid || owner.WindowsTerminalPid != live.WtPid
                || live.WtPid <= 0 || Ixronex.Helpers.Win32Api.BuildProcessMap().GetValueOrDefault(live.PsPid) != live.WtPid)
                return null;
            using var shell = System.Diagnostics.Process.GetProcessById(live.PsPid);
            using var tool = System.Diagnostics.Process.GetProcessById(live.ClaudePid);
            // Start times within 100 ms of the recorded ones rule out reused pids. For example,
            // recorded .050 against actual .120 differs by 70 ms and passes.
            if (shell.HasExited || tool.HasExited || owner.ShellStartedAt is null || owner.ToolStartedAt is null
                || System.Math.Abs((shell.StartTime.ToUniversalTime() - owner.ShellStartedAt.Value.ToUniversalTime()).TotalMilliseconds) >= 100
                || System.Math.Abs((tool.StartTime.ToUniversalTime() - owner.ToolStartedAt.Value.ToUniversalTime()).TotalMilliseconds) >= 100)
                return null;
            var windows = Ixronex.Helpers.Win32Api.EnumWtWindows().Where(h =>
            {
                Ixronex.Helpers.Win32Api.GetWindowThreadProcessId(h, out var windowOwner);
                return windowOwner == live.WtPid;
            }).ToArray();
            // Zero or several WT windows for that pid make the desktop ambiguous.
            if (windows.Length != 1) return null;
            var desktops = new Ixronex.Services.VirtualDesktopService();
            var id = desktops.GetWindowDesktopId(windows[0]);
            // The id must be non-empty and still exist, and it is returned as 32 hex digits
            // without hyphens.
            return id != System.Guid.Empty && desktops.GetAllDesktops().Any(d => d.Id == id) ? id.ToString("N") : null;
        }
        catch { return null; }
    }
}
