/*
 * Normalizes per-monitor grid layouts and resolves where a project's grids live inside the
 * persisted InstanceState. Every grid passes through NormalizeGrid, which clamps column and row
 * counts and repairs divider lists. NormalizeForMonitors matches a grid list to the monitor count
 * by truncating it or padding it with orientation-based defaults. Grids are looked up from the
 * project's entry for the exact monitor signature, then the project's own list, then the global
 * state.MonitorGrids. GetOrCreateProjectGridTarget creates missing entries so edits land in state,
 * and MigrateLegacyDesktopGrid copies older "project|desktop" keyed data into the project scope
 * when the project has none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixronex.Models;

namespace Ixronex.Services.Layout;

/// <summary>
/// 责任：归一化、布局迁移、项目作用域解析。
/// 禁止：工作区枚举（state 为入参）、状态文件 I/O、UI。
/// </summary>
public sealed class LayoutStateService
{
    /// <summary>
    /// 保存 InstanceState 前的布局归一化入口。
    /// </summary>
    /// <param name="state">整体持久化状态。</param>
    /// <param name="currentMonitors">当前显示器布局（用于补全/裁剪 grids）。</param>
    /// <param name="currentMonitorSignature">当前布局签名（用于存储状态校正）。</param>
    /// <returns>是否有归一化改动。</returns>
    public bool NormalizeAllScopesForSave(
        InstanceState state,
        IReadOnlyList<MonitorArea> currentMonitors,
        string currentMonitorSignature)
    {
        // Global grids are fitted to the current monitors. Project grids are fitted only under the
        // current signature, and legacy desktop-scoped entries are only repaired grid by grid.
        var changed = NormalizeForCurrentMonitorsInPlace(state.MonitorGrids, currentMonitors);
        foreach (var arrange in state.ProjectArranges.Values)
            changed |= NormalizeArrangeState(arrange, currentMonitors, currentMonitorSignature);
        foreach (var arrange in state.DesktopProjectArranges.Values)
            changed |= NormalizeLegacyArrangeState(arrange);
        return changed;
    }

    public List<MonitorGridState> NormalizeForMonitors(
        IEnumerable<MonitorGridState>? source,
        IReadOnlyList<MonitorArea> monitors)
    {
        var src = source?.ToList() ?? [];
        var result = new List<MonitorGridState>(monitors.Count);
        // Source index i is paired with monitor i, extra source grids are dropped, and missing
        // ones get a default. For example, three stored grids and two monitors keep the first two,
        // while one stored grid and two monitors add a default for monitor 1.
        for (var i = 0; i < monitors.Count; i++)
            result.Add(i < src.Count ? NormalizeGrid(src[i]) : CreateDefaultGrid(monitors[i]));
        return result;
    }

    public void NormalizeInPlace(List<MonitorGridState> target, IReadOnlyList<MonitorArea> monitors)
    {
        // The normalized list is built completely before clearing, because NormalizeForMonitors
        // reads from target itself.
        var normalized = NormalizeForMonitors(target, monitors);
        target.Clear();
        target.AddRange(normalized);
    }

    public MonitorGridState NormalizeGrid(MonitorGridState? grid)
    {
        // A null grid yields 2x2, and counts outside 1..32 are clamped: Cols 0 becomes 1, and Cols
        // 40 becomes 32.
        var cols = Math.Clamp(grid?.Cols ?? 2, 1, 32);
        var rows = Math.Clamp(grid?.Rows ?? 2, 1, 32);
        return new MonitorGridState
        {
            Cols = cols,
            Rows = rows,
            ColDividers = NormalizeDividers(grid?.ColDividers, cols),
            RowDividers = NormalizeDividers(grid?.RowDividers, rows)
        };
    }

    public MonitorGridState CreateDefaultGrid(MonitorArea monitor)
    {
        // Portrait work areas get three stacked rows, and landscape ones get a 3x2 grid. Dividers
        // are evenly spaced fractions between 0 and 1.
        var portrait = monitor.WorkArea.Height > monitor.WorkArea.Width;
        return new MonitorGridState
        {
            Cols = portrait ? 1 : 3,
            Rows = portrait ? 3 : 2,
            ColDividers = portrait ? [] : [1.0d / 3.0d, 2.0d / 3.0d],
            RowDividers = portrait ? [1.0d / 3.0d, 2.0d / 3.0d] : [0.5d]
        };
    }

    /// <summary>
    /// 解析项目每屏幕格栅：project 级 → global 回退，再按显示器数量归一化。
    /// 禁止修改 state。
    /// </summary>
    public List<MonitorGridState> ResolveProjectGrids(
        InstanceState state,
        string? projectName,
        string monitorSignature,
        IReadOnlyList<MonitorArea> monitors)
    {
        IEnumerable<MonitorGridState>? source = null;
        if (!string.IsNullOrEmpty(projectName) &&
            state.ProjectArranges.TryGetValue(projectName, out var arrange))
        {
            // A signature entry wins only when it holds grids; an empty or missing one falls back
            // to the project list, then to the global list below.
            if (!string.IsNullOrEmpty(monitorSignature) &&
                arrange.MonitorConfigs.TryGetValue(monitorSignature, out var monitorConfig) &&
                monitorConfig.MonitorGrids.Count > 0)
            {
                source = monitorConfig.MonitorGrids;
            }
            else if (arrange.MonitorGrids.Count > 0)
            {
                source = arrange.MonitorGrids;
            }
        }

        // NormalizeForMonitors builds new grid objects, so resolving never alters the stored
        // lists.
        source ??= state.MonitorGrids;
        return NormalizeForMonitors(source, monitors);
    }

    /// <summary>
    /// 获取/创建当前 monitors 可写的已归一化格栅目标，保证更新后写回 state。
    /// projectName 为空时返回 state.MonitorGrids。
    /// </summary>
    public List<MonitorGridState> GetOrCreateProjectGridTarget(
        InstanceState state,
        string? projectName,
        string monitorSignature,
        IReadOnlyList<MonitorArea> monitors)
    {
        // With no project, edits go straight to the global grids, fitted to the monitors in place.
        if (string.IsNullOrEmpty(projectName))
        {
            NormalizeInPlace(state.MonitorGrids, monitors);
            return state.MonitorGrids;
        }

        if (!state.ProjectArranges.TryGetValue(projectName, out var arrange))
            state.ProjectArranges[projectName] = arrange = new ProjectArrangeState();

        if (string.IsNullOrEmpty(monitorSignature))
        {
            // Passing a null project makes ResolveProjectGrids return normalized global grids, so
            // an empty project list is seeded from a separate copy of them.
            if (arrange.MonitorGrids.Count == 0)
                arrange.MonitorGrids = ResolveProjectGrids(state, null, monitorSignature, monitors);
            NormalizeInPlace(arrange.MonitorGrids, monitors);
            return arrange.MonitorGrids;
        }

        if (!arrange.MonitorConfigs.TryGetValue(monitorSignature, out var config))
            arrange.MonitorConfigs[monitorSignature] = config = new MonitorConfigState();

        if (config.MonitorGrids.Count == 0)
        {
            // A new signature entry is seeded from the project's list if it has one, otherwise
            // from the global grids, as fresh objects rather than shared ones.
            var seed = arrange.MonitorGrids.Count > 0 ? arrange.MonitorGrids : state.MonitorGrids;
            config.MonitorGrids = NormalizeForMonitors(seed, monitors);
        }
        else
        {
            NormalizeInPlace(config.MonitorGrids, monitors);
        }

        // The project list is pointed at the same list instance as the signature entry, so edits
        // through the returned list appear in both until either is reassigned.
        arrange.MonitorGrids = config.MonitorGrids;
        return config.MonitorGrids;
    }

    /// <summary>
    /// 把旧 project‖desktop 作用域数据迁移到纯 project 格式（VirtualDesktopGuid 已废弃）。
    /// </summary>
    public bool MigrateLegacyDesktopGrid(
        InstanceState state,
        string? projectName,
        Guid desktopId,
        string monitorSignature,
        IReadOnlyList<MonitorArea> monitors)
    {
        if (string.IsNullOrEmpty(projectName))
            return false;

        // Migration runs only when the project has no grids in any scope, so existing project data
        // is left as it is.
        if (state.ProjectArranges.TryGetValue(projectName, out var current) &&
            (current.MonitorGrids.Count > 0 ||
             current.MonitorConfigs.Values.Any(c => c.MonitorGrids.Count > 0)))
        {
            return false;
        }

        ProjectArrangeState? legacy = null;
        // The exact key joins the project name and the desktop GUID in "N" format (no hyphens). An
        // empty GUID goes straight to the prefix search.
        if (desktopId != Guid.Empty)
            state.DesktopProjectArranges.TryGetValue($"{projectName}|{desktopId:N}", out legacy);
        // As a fallback, take the first legacy entry with grids whose key starts with the project
        // name and a bar, compared ignoring case. Which entry is first follows the collection's
        // enumeration order.
        legacy ??= state.DesktopProjectArranges
            .Where(kv => kv.Key.StartsWith(projectName + "|", StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Value)
            .FirstOrDefault(a => a.MonitorGrids.Count > 0 ||
                                 a.MonitorConfigs.Values.Any(c => c.MonitorGrids.Count > 0));
        if (legacy is null)
            return false;

        List<MonitorGridState>? source = null;
        // Within the legacy entry the lookup order matches ResolveProjectGrids, with any signature
        // entry that has grids as a last resort.
        if (!string.IsNullOrEmpty(monitorSignature) &&
            legacy.MonitorConfigs.TryGetValue(monitorSignature, out var exact) &&
            exact.MonitorGrids.Count > 0)
        {
            source = exact.MonitorGrids;
        }
        else if (legacy.MonitorGrids.Count > 0)
        {
            source = legacy.MonitorGrids;
        }
        else
        {
            source = legacy.MonitorConfigs.Values
                .Select(c => c.MonitorGrids)
                .FirstOrDefault(g => g.Count > 0);
        }

        if (source is null)
            return false;

        var arrange = current ?? new ProjectArrangeState();
        state.ProjectArranges[projectName] = arrange;

        var normalized = NormalizeForMonitors(source, monitors);
        // Each store gets its own clones, so the project list and the signature entry share no
        // grid objects here, unlike in GetOrCreateProjectGridTarget.
        arrange.MonitorGrids = normalized.Select(CloneGrid).ToList();
        if (!string.IsNullOrEmpty(monitorSignature))
        {
            if (!arrange.MonitorConfigs.TryGetValue(monitorSignature, out var config))
                arrange.MonitorConfigs[monitorSignature] = config = new MonitorConfigState();
            config.MonitorGrids = normalized.Select(CloneGrid).ToList();
        }
        return true;
    }
    private static List<double> NormalizeDividers(IEnumerable<double>? dividers, int cellCount)
    {
        // A single cell needs no dividers. Otherwise non-finite values and values outside (0,1)
        // are dropped, and the rest are sorted.
        var expectedDividerCount = cellCount - 1;
        if (expectedDividerCount == 0)
            return [];

        var values = dividers?
            .Where(double.IsFinite)
            .Where(v => v > 0 && v < 1)
            .OrderBy(v => v)
            .ToList() ?? [];

        // Sorting still allows duplicates, which this check rejects. A wrong count or repeated
        // value replaces the whole list with even spacing: for 3 cells, [0.5, 0.5] becomes [1/3,
        // 2/3].
        var strictlyIncreasing = values.Zip(values.Skip(1), (a, b) => b > a).All(v => v);
        if (values.Count == expectedDividerCount && strictlyIncreasing)
            return values;

        return Enumerable.Range(1, expectedDividerCount)
            .Select(i => (double)i / cellCount)
            .ToList();
    }

    private bool NormalizeArrangeState(
        ProjectArrangeState arrange,
        IReadOnlyList<MonitorArea> currentMonitors,
        string currentMonitorSignature)
    {
        var changed = NormalizeExistingInPlace(arrange.MonitorGrids);
        foreach (var (signature, config) in arrange.MonitorConfigs)
        {
            // Only the config for the current, non-empty signature is padded or trimmed to the
            // current monitors; configs for other displays keep their length.
            changed |= signature == currentMonitorSignature && !string.IsNullOrEmpty(currentMonitorSignature)
                ? NormalizeForCurrentMonitorsInPlace(config.MonitorGrids, currentMonitors)
                : NormalizeExistingInPlace(config.MonitorGrids);
        }

        return changed;
    }

    private bool NormalizeLegacyArrangeState(ProjectArrangeState arrange)
    {
        var changed = NormalizeExistingInPlace(arrange.MonitorGrids);
        foreach (var config in arrange.MonitorConfigs.Values)
            changed |= NormalizeExistingInPlace(config.MonitorGrids);

        return changed;
    }

    private static MonitorGridState CloneGrid(MonitorGridState grid) => new()
    {
        Cols = grid.Cols,
        Rows = grid.Rows,
        ColDividers = [.. grid.ColDividers],
        RowDividers = [.. grid.RowDividers]
    };

    private bool NormalizeForCurrentMonitorsInPlace(
        List<MonitorGridState> target,
        IReadOnlyList<MonitorArea> monitors)
    {
        var normalized = NormalizeForMonitors(target, monitors);
        // Returns false when nothing differs, so unchanged lists are left untouched and callers
        // can tell whether anything changed.
        if (GridListsEqual(target, normalized))
            return false;

        target.Clear();
        target.AddRange(normalized);
        return true;
    }

    private bool NormalizeExistingInPlace(List<MonitorGridState> target)
    {
        // An empty list stays empty instead of being padded, since no monitors are given to size
        // it.
        if (target.Count == 0)
            return false;

        var normalized = target.Select(NormalizeGrid).ToList();
        if (GridListsEqual(target, normalized))
            return false;

        target.Clear();
        target.AddRange(normalized);
        return true;
    }

    /// <summary>
    /// Dividers are compared exactly; already valid lists pass through normalization unchanged, so
    /// they compare equal and count as unchanged.
    /// </summary>
    private static bool GridListsEqual(IReadOnlyList<MonitorGridState> left, IReadOnlyList<MonitorGridState> right)
    {
        if (left.Count != right.Count)
            return false;

        for (var i = 0; i < left.Count; i++)
        {
            if (left[i].Cols != right[i].Cols ||
                left[i].Rows != right[i].Rows ||
                !left[i].ColDividers.SequenceEqual(right[i].ColDividers) ||
                !left[i].RowDividers.SequenceEqual(right[i].RowDividers))
            {
                return false;
            }
        }

        return true;
    }
}
