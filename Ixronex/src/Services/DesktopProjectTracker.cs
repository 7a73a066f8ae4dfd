/*
 * Works on a caller-owned list kept most-recent-first, with Touch capping it at 10 entries.
 * UpdateBounds edits a desktop's entry in place, and Get reads its project. Cleanup drops entries
 * whose project name is not in the valid set, ignoring case. MigrateIfNeeded copies
 * DesktopLastProjects pairs into DesktopProjects only when the latter is empty, and clears the
 * pairs either way.
 */
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.Services;

/// <summary>
/// Maintains desktop→project bindings. Touch() moves the clicked desktop to front,
/// trims stale entries, and preserves saved window bounds for that desktop.
/// </summary>
public static class DesktopProjectTracker
{
    private const int MaxEntries = 10;

    public static void Touch(List<DesktopProjectEntry> entries, string desktopId, string projectName,
        string? desktopName = null)
    {
        // why: carry the existing entry's saved bounds across the front shift; empty when none exists.
        var existing = entries.FirstOrDefault(e => e.DesktopId == desktopId);
        var left = existing?.IxronexLeft;
        var top = existing?.IxronexTop;
        var width = existing?.IxronexWidth;
        var height = existing?.IxronexHeight;
        var state = existing?.IxronexState;
        // Removing before inserting at index 0 keeps one entry for the desktop after each Touch.
        if (existing != null) entries.Remove(existing);

        entries.Insert(0, new DesktopProjectEntry
        {
            DesktopId = desktopId,
            DesktopName = desktopName ?? existing?.DesktopName,
            ProjectName = projectName,
            LastUsed = DateTime.Now,
            IxronexLeft = left,
            IxronexTop = top,
            IxronexWidth = width,
            IxronexHeight = height,
            IxronexState = state,
        });

        // Trimming from the tail drops the least recently touched entries. For example, touching a
        // new desktop when 10 exist removes the former last entry.
        while (entries.Count > MaxEntries)
            entries.RemoveAt(entries.Count - 1);
    }

    /// <summary>why: Touch()처럼 리스트 맨 앞으로 옮기지 않고 현재 위치는 그대로 둔 채 창 상태만 저장한다.</summary>
    public static void UpdateBounds(List<DesktopProjectEntry> entries, string desktopId, string? desktopName,
        double left, double top, double width, double height, System.Windows.WindowState state)
    {
        var entry = entries.FirstOrDefault(e => e.DesktopId == desktopId);
        // An unknown desktop is ignored, so bounds are saved only after Touch has created its
        // entry.
        if (entry == null) return;
        entry.DesktopName = desktopName ?? entry.DesktopName;
        entry.IxronexLeft = left;
        entry.IxronexTop = top;
        entry.IxronexWidth = width;
        entry.IxronexHeight = height;
        entry.IxronexState = state;
    }

    /// <summary>
    /// DesktopId matches exactly, while Cleanup compares project names case-insensitively.
    /// </summary>
    public static string? Get(List<DesktopProjectEntry> entries, string desktopId)
        => entries.FirstOrDefault(e => e.DesktopId == desktopId)?.ProjectName;

    public static void Cleanup(List<DesktopProjectEntry> entries, IEnumerable<string> validProjectNames)
    {
        var valid = new HashSet<string>(validProjectNames, StringComparer.OrdinalIgnoreCase);
        entries.RemoveAll(e => !valid.Contains(e.ProjectName));
    }

    public static void MigrateIfNeeded(InstanceState state)
    {
        if (state.DesktopLastProjects.Count == 0) return;
        // When both collections hold data, the existing entries win and the pairs are discarded.
        if (state.DesktopProjects.Count > 0)
        {
            state.DesktopLastProjects.Clear();
            return;
        }

        // Migrated entries keep the pairs' enumeration order and are not trimmed to MaxEntries
        // here.
        foreach (var (id, project) in state.DesktopLastProjects)
            state.DesktopProjects.Add(new DesktopProjectEntry
            {
                DesktopId = id,
                ProjectName = project,
                LastUsed = DateTime.MinValue,
            });
        state.DesktopLastProjects.Clear();
    }
}
