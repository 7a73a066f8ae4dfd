/*
 * Matches saved window slots to live windows and snaps each matched window into its grid cell.
 * When the display setup changes, it also carries slots from the previous layout into the new
 * monitor configuration. PlaceSlots clamps every slot to its grid, then assigns windows in passes
 * of falling certainty: Windows Terminal tab-id sets, then handle plus process name, then a unique
 * title prefix, then closest position. A cell-collision step keeps only the strongest claim per
 * starting cell before the arranger moves windows and results are tallied.
 * MergePreviousLayoutSlots uses the same identity rules through IdentifyLiveWindow, and
 * RemapSpanByFraction carries a span across configurations through cell-center fractions of the
 * work area.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Returns moved/aligned/skipped/failed counts. With identityOnly set, only the tab-id and
    /// handle passes run. grids needs an entry for every clamped monitor index, each with at least
    /// one column and row, or the clamps below throw.
    /// </summary>
    private PlacementSummary PlaceSlots(
        string logTag,
        List<WindowSlot> slots,
        List<MonitorArea> monitors,
        List<MonitorGridState> grids,
        List<WindowInfo> windows,
        bool identityOnly = false)
    {
        // Clamps each slot into its grid. For example, on a 3-column grid, Col=5 and ColSpan=2
        // become c=2 and cs=Clamp(2,1,1)=1.
        var targets = new (WindowSlot Slot, CellSpan Span)[slots.Count];
        for (int i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            // Math.Max keeps the upper bound at zero when monitors is empty, so mon falls back to
            // 0.
            int mon = Math.Clamp(slot.MonitorIdx, 0, Math.Max(0, monitors.Count - 1));
            var grid = grids[mon];
            int c = Math.Clamp(slot.Col, 0, grid.Cols - 1);
            int r = Math.Clamp(slot.Row, 0, grid.Rows - 1);
            int cs = Math.Clamp(slot.ColSpan, 1, grid.Cols - c);
            int rs = Math.Clamp(slot.RowSpan, 1, grid.Rows - r);
            targets[i] = (slot, new CellSpan(mon, c, r, cs, rs));
        }

        // A private copy of the window pool; each pass removes what it assigns, so a window can
        // never be given to two slots.
        var remaining = new List<WindowInfo>(windows);
        var assignment = new WindowInfo?[targets.Length];
        var terminalTabsByHwnd = BuildTerminalTabIdsByHwnd(_allTerminalStore.Current);
        // Lower rank means stronger evidence. The defaults of 4 and int.MaxValue mark a slot as
        // unmatched; only assigned slots are compared later.
        var matchEvidence = new int[targets.Length];      // 0 terminal-tabs 1 hwnd 2 title 3 position
        var matchCost = new int[targets.Length];
        for (int ti = 0; ti < targets.Length; ti++)
        { matchEvidence[ti] = 4; matchCost[ti] = int.MaxValue; }

        // WT TerminalTabIds > 강한 식별자 > 방향성 타이틀 토큰 > 위치(closest-first).
        // ★ terminal-tabs 대상은 WT 뿐.

        for (int ti = 0; ti < targets.Length; ti++)
        {
            var slot = targets[ti].Slot;
            // Only Windows Terminal slots that were saved with tab ids take part in this pass.
            if (slot.TerminalTabIds.Count == 0 || !IsWindowsTerminal(slot.ProcessName))
                continue;
            // Candidates are terminal windows whose current tab set equals the saved one, ignoring
            // order and case.
            var byTabs = remaining
                .Where(w => IsWindowsTerminal(w.ProcessName)
                            && terminalTabsByHwnd.TryGetValue(w.Handle, out var tabs)
                            && TerminalTabSetsEqual(slot.TerminalTabIds, tabs))
                .ToList();
            if (byTabs.Count == 1)
            {
                assignment[ti] = byTabs[0];
                matchEvidence[ti] = 0; matchCost[ti] = 0;
                remaining.Remove(byTabs[0]);
            }
            // 0 또는 ≥2, 또는 WT 가 닫힌 경우는 미매칭으로 남긴다. 닫힌 tab 을 같은 WT의
            // 다른 pane/title 로 치환하지 않는다.
        }

        // Pass 1: HWND 일치 (pid 재사용 방어를 위해 프로세스명도 같아야 함)
        for (int ti = 0; ti < targets.Length; ti++)
        {
            if (assignment[ti] != null) continue;
            var slot = targets[ti].Slot;
            if (slot.Hwnd == 0) continue;
            IntPtr h = (IntPtr)slot.Hwnd;
            // Both the handle and the process name must match, so a reused handle value owned by
            // another process is not taken.
            var w = remaining.FirstOrDefault(x => x.Handle == h
                && x.ProcessName.Equals(slot.ProcessName, StringComparison.OrdinalIgnoreCase));
            if (w is not null) { assignment[ti] = w; matchEvidence[ti] = 1; matchCost[ti] = 0; remaining.Remove(w); }
        }

        // Pass 2 — 프로세스명 + 제목 접두
        for (int ti = 0; ti < targets.Length; ti++)
        {
            if (identityOnly) break; // 제목·위치는 쓰지 않는다
            if (assignment[ti] != null) continue;
            var slot = targets[ti].Slot;
            if (string.IsNullOrEmpty(slot.TitleHint)) continue;
            // WT 슬롯의 정체는 TerminalTabIds 뿐. 저장 당시 tab 집합으로 맞춘 창이 닫히면
            // 같은 프로세스의 다른 제목 창으로 붙이지 않고 해당 슬롯을 skip한다.
            if (IsWindowsTerminal(slot.ProcessName) && slot.TerminalTabIds.Count > 0) continue;
            // Case-insensitive prefix match: the hint "Notes" matches "Notes - Editor". If two
            // such windows remain, the count is 2 and the slot stays unmatched.
            var byTitle = remaining.Where(w => w.ProcessName.Equals(slot.ProcessName, StringComparison.OrdinalIgnoreCase)
                                               && w.Title.StartsWith(slot.TitleHint, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byTitle.Count == 1)
            {
                var w = byTitle[0]; assignment[ti] = w; matchEvidence[ti] = 2; matchCost[ti] = 0; remaining.Remove(w);
            }
            // else: 모호하거나 제목 매치 없음 → 미매칭(어느 창이 어느 슬롯에 갈지 임의 확정 금지; position이 폴백 처리)
        }

        // Pass 3: 위치(closest-first). WT 슬롯은 tab 식별자가 없고, 미매칭 WT 슬롯과 남은 WT 창이
        // 각각 정확히 하나일 때만 위치로 매칭한다.
        // identityOnly(적용 경계의 무행위 캡처)는 건너뛴다: 위치 증거는 이동된 윈도우를
        // 되찾아 원래 슬롯에 되돌려 놓고, 실제 이동 대상인 나머지를 식별 불능으로 만든다.
        if (!identityOnly && remaining.Count > 0)
        {
            // Windows that are minimized or have no size get no entry here, so PositionMoveCost
            // gives them the fixed cost of 100000.
            var normPos = MeasureNormalizedPositions(remaining, monitors);
            var pairs = new List<(int Cost, int SlotIdx, WindowInfo Win)>();
            // Both counts are taken once before the loop. A terminal slot without tab ids is
            // paired by position only when it is the single unresolved terminal slot and exactly
            // one terminal window remains.
            int unresolvedTerminalSlots = Enumerable.Range(0, targets.Length)
                .Count(idx => assignment[idx] == null && IsWindowsTerminal(targets[idx].Slot.ProcessName));
            int remainingTerminalWindows = remaining.Count(w => IsWindowsTerminal(w.ProcessName));
            for (int ti = 0; ti < targets.Length; ti++)
            {
                if (assignment[ti] != null) continue;
                var slot = targets[ti].Slot;
                var span = targets[ti].Span;
                foreach (var w in remaining.Where(w => w.ProcessName.Equals(slot.ProcessName, StringComparison.OrdinalIgnoreCase)))
                {
                    if (IsWindowsTerminal(slot.ProcessName)
                        && (slot.TerminalTabIds.Count > 0 || unresolvedTerminalSlots != 1 || remainingTerminalWindows != 1))
                        continue;
                    // Every unmatched slot is paired with every remaining window of the same
                    // process name, each pair carrying its cost.
                    pairs.Add((PositionMoveCost(normPos.TryGetValue(w.Handle, out var p) ? p : null, span, monitors, grids),
                               ti, w));
                }
            }
            // Greedy assignment by ascending cost. For example, slot A costs 100 to W1 and 300 to
            // W2, and slot B costs 150 to W1. A takes W1, B's W1 pair is skipped, and B gets
            // nothing unless it has another pair. OrderBy is stable, so ties keep slot order.
            var used = new HashSet<nint>();
            foreach (var (cost, ti, w) in pairs.OrderBy(p => p.Cost))
            {
                if (assignment[ti] != null || used.Contains(w.Handle)) continue;
                assignment[ti] = w;
                matchEvidence[ti] = 3; matchCost[ti] = cost;
                used.Add(w.Handle);
            }
        }

        // 같은 셀에 여러 슬롯이 매칭되면 더 확실한 매칭(낮은 증거 순위/비용)만 남기고,
        // 나머지는 미매칭으로 남긴다.
        var claimedCells = new Dictionary<(int M, int C, int R), int>();
        // Collisions are keyed only by the starting cell (monitor, col, row), not by overlapping
        // spans. A handle match (1) beats a position match (3). At equal rank the lower cost wins,
        // and on a full tie the slot seen first keeps the cell.
        for (int ti = 0; ti < targets.Length; ti++)
        {
            if (assignment[ti] == null) continue;
            var span = targets[ti].Span;
            var key = (span.MonitorIdx, span.Col, span.Row);
            if (!claimedCells.TryGetValue(key, out int other)) { claimedCells[key] = ti; continue; }
            bool curBetter = matchEvidence[ti] < matchEvidence[other]
                || (matchEvidence[ti] == matchEvidence[other] && matchCost[ti] < matchCost[other]);
            int loser = curBetter ? other : ti;
            if (curBetter) claimedCells[key] = ti;
            var loserSlot = targets[loser].Slot;
            LogService.Log("DisplayChange", $"{logTag} Skip(CellCollision) proc={loserSlot.ProcessName}.exe " +
                $"titleHint=\"{loserSlot.TitleHint}\" mon={key.MonitorIdx} col={key.Col} row={key.Row} " +
                $"— 같은 셀을 더 확실한 슬롯이 차지함");
            // The losing slot is cleared, but its window does not go back to any pool, so it stays
            // where it is.
            assignment[loser] = null;
        }

        int moved = 0, aligned = 0, skipped = 0, failed = 0;

        for (int ti = 0; ti < targets.Length; ti++)
        {
            var slot = targets[ti].Slot;
            var w = assignment[ti];
            if (w == null)
            {
                // Terminal slots with tab ids report an identity mismatch. Other terminal slots
                // report unregistered or ambiguous, and every other process reports no matching
                // window.
                string reason = IsWindowsTerminal(slot.ProcessName)
                    ? (slot.TerminalTabIds.Count > 0 ? "TerminalIdentityMismatch" : "UnregisteredOrAmbiguous")
                    : "NoMatchingWindow";
                LogService.Log("DisplayChange", $"{logTag} Skip({reason}) proc={slot.ProcessName}.exe titleHint=\"{slot.TitleHint}\"" +
                    (slot.TerminalTabIds.Count > 0 ? " tabIds=[" + string.Join(',', slot.TerminalTabIds) + "]" : ""));
                skipped++;
                continue;
            }

            var span = targets[ti].Span;
            int mon = span.MonitorIdx;
            var grid = grids[mon];

            try
            {
                // The arranger's result decides the tally. Any value other than Applied or
                // AlreadyAligned counts as failed.
                WindowPlacementResult result = _arranger.SnapWindowToCell(w.Handle, span, monitors, grid);
                // The slot keeps the live handle, so a later handle pass can find this window
                // again. It is set whatever the returned result, but not when the call throws.
                slot.Hwnd = w.Handle;
                LogService.Log("DisplayChange",
                    $"{logTag} placed hwnd=0x{w.Handle:X} proc={w.ProcessName}.exe title=\"{w.Title}\" " +
                    $"mon={mon} col={span.Col} row={span.Row} span={span.ColSpan}x{span.RowSpan} " +
                    $"match={MatchLabel(matchEvidence[ti])} placement={result}");
                if (result == WindowPlacementResult.Applied) moved++;
                else if (result == WindowPlacementResult.AlreadyAligned) aligned++;
                else failed++;
            }
            catch (Exception ex)
            {
                // A throwing placement is logged and counted as failed, and the loop goes on with
                // the next slot.
                LogService.Log("DisplayChange",
                    $"{logTag} place failed hwnd=0x{w.Handle:X} proc={w.ProcessName}.exe mon={mon} col={span.Col} row={span.Row}: " +
                    $"{ex.GetType().Name}: {ex.Message}");
                failed++;
            }
        }

        return new PlacementSummary(moved, aligned, skipped, failed);
    }

    // ───────────────────── 디스플레이 변경 시 슬롯 사본 병합 ─────────────────────
    /// <summary>
    /// 현재 슬롯이 잡지 못한 살아 있는 창 중 이전 배치의 슬롯과 정체가 맞는 창을,
    /// 이전 셀 위치를 새 구성 비율로 재투영해 슬롯 사본으로 등록한다.
    /// 그 셀에 있던 슬롯은 사본으로 대체되며, 추가된 사본 목록을 돌려준다.
    /// </summary>
    internal static List<WindowSlot> MergePreviousLayoutSlots(
        List<WindowSlot> target,
        IReadOnlyList<WindowSlot> previous,
        List<MonitorArea> prevMonitors, List<MonitorGridState> prevGrids,
        List<MonitorArea> newMonitors, List<MonitorGridState> newGrids,
        IReadOnlyList<WindowInfo> liveWindows,
        IReadOnlyDictionary<nint, List<string>> terminalTabsByHwnd)
    {
        // The result lists only the copies added. target is changed in place.
        var added = new List<WindowSlot>();
        if (previous.Count == 0 || prevMonitors.Count == 0 || newMonitors.Count == 0)
            return added;

        // These collect the handles and starting cells held by current slots that still identify a
        // live window. Slots that identify nothing protect no cell and may be replaced.
        var coveredHandles = new HashSet<nint>();
        var coveredCells = new HashSet<(int, int, int)>();
        foreach (var s in target)
        {
            var hwnd = IdentifyLiveWindow(s, liveWindows, terminalTabsByHwnd);
            if (hwnd == IntPtr.Zero) continue;
            coveredHandles.Add(hwnd);
            coveredCells.Add((s.MonitorIdx, s.Col, s.Row));
        }

        foreach (var p in previous)
        {
            var phwnd = IdentifyLiveWindow(p, liveWindows, terminalTabsByHwnd);
            // A previous slot is used only when its window is alive and not already held by a
            // current slot.
            if (phwnd == IntPtr.Zero || coveredHandles.Contains(phwnd)) continue;
            // 새 구성에서 이 창이 차지하는 셀(경계별 분율 재투영)
            var mapped = RemapSpanByFraction(p, prevMonitors, prevGrids, newMonitors, newGrids);
            // A null result means the previous monitor index or the new grid index was out of
            // range.
            if (mapped is not { } m) continue;
            var key = (m.MonitorIdx, m.Col, m.Row);
            // An identified current slot keeps its cell over the previous layout.
            if (coveredCells.Contains(key)) continue;
            // 그 셀에 있던 슬롯(들)을 제거하고 이전 슬롯의 사본으로 대체한다.
            target.RemoveAll(t => t.MonitorIdx == m.MonitorIdx && t.Col == m.Col && t.Row == m.Row);
            // The copy takes its own tab-id list and the live handle, so later handle matching
            // works without depending on the old slot.
            var copy = new WindowSlot
            {
                ProcessName = p.ProcessName,
                TitleHint = p.TitleHint,
                Hwnd = phwnd,
                TerminalTabIds = p.TerminalTabIds.ToList(),
                MonitorIdx = m.MonitorIdx, Col = m.Col, Row = m.Row,
                ColSpan = m.ColSpan, RowSpan = m.RowSpan,
            };
            target.Add(copy);
            added.Add(copy);
            // Marking the handle and cell stops two previous slots from both claiming the same
            // window or the same cell.
            coveredHandles.Add(phwnd);
            coveredCells.Add(key);
        }
        return added;
    }

    /// <summary>슬롯에 해당하는 살아 있는 창의 핸들 — WT는 TerminalTabIds 일치(유일할 때),
    /// 그 외에는 HWND + 프로세스명 일치. 찾지 못하면 IntPtr.Zero.</summary>
    private static nint IdentifyLiveWindow(WindowSlot slot, IReadOnlyList<WindowInfo> windows,
        IReadOnlyDictionary<nint, List<string>> terminalTabsByHwnd)
    {
        // A unique tab-set match wins. With zero or several terminal candidates, the search falls
        // through to handle matching.
        if (slot.TerminalTabIds.Count > 0 && IsWindowsTerminal(slot.ProcessName))
        {
            var cands = windows.Where(w => IsWindowsTerminal(w.ProcessName)
                && terminalTabsByHwnd.TryGetValue(w.Handle, out var tabs)
                && TerminalTabSetsEqual(slot.TerminalTabIds, tabs)).ToList();
            if (cands.Count == 1) return cands[0].Handle;
        }
        if (slot.Hwnd == 0) return IntPtr.Zero;
        // Like the handle pass in PlaceSlots, the process name must also match.
        var byHwnd = windows.FirstOrDefault(w => w.Handle == (IntPtr)slot.Hwnd
            && w.ProcessName.Equals(slot.ProcessName, StringComparison.OrdinalIgnoreCase));
        return byHwnd?.Handle ?? IntPtr.Zero;
    }

    /// <summary>이전 모니터 영역/셀 기준 분율을 새 구성 좌표로 재투영한다
    /// (같은 장치가 없으면 주 모니터, 그것도 없으면 첫 모니터).</summary>
    internal static CellSpan? RemapSpanByFraction(WindowSlot slot,
        List<MonitorArea> prevMonitors, List<MonitorGridState> prevGrids,
        List<MonitorArea> newMonitors, List<MonitorGridState> newGrids)
    {
        // Returns null for a monitor index outside either previous list.
        if (slot.MonitorIdx < 0 || slot.MonitorIdx >= prevMonitors.Count || slot.MonitorIdx >= prevGrids.Count)
            return null;
        var prevWork = prevMonitors[slot.MonitorIdx];
        var prevGrid = prevGrids[slot.MonitorIdx];
        // Device names are compared after trimming trailing NUL characters on both sides. Without
        // a match the primary monitor is used, then index 0.
        string dev = prevWork.DeviceName.TrimEnd('\0');
        int newIdx = newMonitors.FindIndex(m => m.DeviceName.TrimEnd('\0') == dev);
        if (newIdx < 0)
            newIdx = newMonitors.FindIndex(m => m.IsPrimary);
        if (newIdx < 0) newIdx = 0;
        if (newIdx >= newGrids.Count) return null;

        int c = Math.Clamp(slot.Col, 0, prevGrid.Cols - 1);
        int r = Math.Clamp(slot.Row, 0, prevGrid.Rows - 1);
        // The end cell is clamped to be no earlier than the start cell. With 4 columns, Col=2 and
        // ColSpan=3 give c=2 and c2=Clamp(4,2,3)=3.
        int c2 = Math.Clamp(slot.Col + Math.Max(1, slot.ColSpan) - 1, c, prevGrid.Cols - 1);
        int r2 = Math.Clamp(slot.Row + Math.Max(1, slot.RowSpan) - 1, r, prevGrid.Rows - 1);
        // 이전 슬롯 영역의 첫 셀(c, r)과 끝 셀(c2, r2)의 중심 분율
        var (flx, fty) = CellCenterFraction(prevWork, prevGrid, new CellSpan(slot.MonitorIdx, c, r, 1, 1));
        var (frx, fby) = CellCenterFraction(prevWork, prevGrid, new CellSpan(slot.MonitorIdx, c2, r2, 1, 1));
        var newWork = newMonitors[newIdx];
        var newGrid = newGrids[newIdx];
        var (colLines, rowLines) = WindowArrangerService.ComputeGridLines(newWork, newGrid);
        var work = newWork.WorkArea;
        // Fractions are scaled onto the new work area. With Left=0, Width=1920 and flx=0.25, the
        // point is 480, which lies in cell 0 of the lines [0,640,1280,1920].
        int newC = CellIndexAt(colLines, work.Left + flx * work.Width);
        int newC2 = CellIndexAt(colLines, work.Left + frx * work.Width);
        int newR = CellIndexAt(rowLines, work.Top + fty * work.Height);
        int newR2 = CellIndexAt(rowLines, work.Top + fby * work.Height);
        // Span sizes never drop below 1, even if the end cell lands before the start cell.
        return new CellSpan(newIdx, newC, newR,
            Math.Max(1, newC2 - newC + 1), Math.Max(1, newR2 - newR + 1));
    }

    /// <summary>
    /// lines holds cells+1 boundaries. Points before lines[1] give cell 0, and anything past the
    /// last inner line gives the last cell. With [0,640,1280,1920], both 1300 and 2000 give 2. With
    /// fewer than two lines the result is 0.
    /// </summary>
    private static int CellIndexAt(int[] lines, double coord)
    {
        // lines[i]..lines[i+1] 이 i번째 칸
        for (int i = 0; i < lines.Length - 2; i++)
            if (coord < lines[i + 1]) return i;
        return Math.Max(0, lines.Length - 2);
    }

    /// <summary>
    /// Turns the evidence ranks from PlaceSlots into log labels. The unmatched rank 4 would give
    /// "?", but unmatched slots are logged as skips instead.
    /// </summary>
    private static string MatchLabel(int evidence) => evidence switch
    {
        0 => "terminal-tabs",
        1 => "hwnd",
        2 => "title",
        3 => "position",
        _ => "?",
    };

    /// <summary>
    /// Compared without ".exe", ignoring case.
    /// </summary>
    internal static bool IsWindowsTerminal(string processName) =>
        processName.Equals("WindowsTerminal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses only sessions that are running, owned, have a tab id and a parsable nonzero handle.
    /// They are grouped by handle, and each group's tab ids are deduplicated and sorted, ignoring
    /// case.
    /// </summary>
    internal static Dictionary<nint, List<string>> BuildTerminalTabIdsByHwnd(IEnumerable<TerminalSession> sessions)
    {
        var result = new Dictionary<nint, List<string>>();
        foreach (var group in sessions
            .Where(s => s.IsRunning && s.IxronexOwned
                        && !string.IsNullOrWhiteSpace(s.TabId)
                        && TryParseTerminalHwnd(s.WtHwndHex, out _))
            .GroupBy(s => ParseTerminalHwnd(s.WtHwndHex)))
        {
            // The filter already requires a successful parse, so no group key is zero.
            result[group.Key] = group.Select(s => s.TabId).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        return result;
    }

    /// <summary>
    /// Rebuilds the whole map from the current store on every call. An unknown handle gives an
    /// empty list.
    /// </summary>
    private List<string> GetTerminalTabIdsForWindow(nint hwnd) =>
        BuildTerminalTabIdsByHwnd(_allTerminalStore.Current)
            .GetValueOrDefault(hwnd) ?? new List<string>();

    /// <summary>
    /// Order and case do not matter, but duplicates do: ["a","a"] does not equal ["a"].
    /// </summary>
    internal static bool TerminalTabSetsEqual(IEnumerable<string> left, IEnumerable<string> right) =>
        left.OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .SequenceEqual(right.OrderBy(id => id, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts hex with or without a "0x" prefix; the prefix is stripped because hex parsing does
    /// not accept it. For example, "0x1A2B" gives 6699. Blank, "?", unparsable and zero values all
    /// fail.
    /// </summary>
    private static bool TryParseTerminalHwnd(string value, out nint hwnd)
    {
        hwnd = IntPtr.Zero;
        if (string.IsNullOrWhiteSpace(value) || value == "?")
            return false;
        var raw = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value[2..] : value;
        if (!long.TryParse(raw, System.Globalization.NumberStyles.HexNumber, null, out long numeric) || numeric == 0)
            return false;
        hwnd = new IntPtr(numeric);
        return true;
    }

    private static nint ParseTerminalHwnd(string value) =>
        TryParseTerminalHwnd(value, out var hwnd) ? hwnd : IntPtr.Zero;

    // ─── 위치 매칭 증거 (창 중심 + 정규화 좌표 거리) ───

    /// <summary>최소화되지 않은 창의 프레임을 실측(GetFrameBoundsUnaware)하고 모니터 워크영역 기준 정규화 중심을 계산.
    /// 최소화 창과 크기가 없는 창은 제외.</summary>
    private static Dictionary<nint, NormalizedPos> MeasureNormalizedPositions(
        List<WindowInfo> windows, List<MonitorArea> monitors)
    {
        var result = new Dictionary<nint, NormalizedPos>();
        // Without monitors nothing is measured. This also keeps the monitors list non-empty for
        // ToNormalizedPos, which indexes it.
        if (monitors.Count == 0) return result;
        foreach (var w in windows)
        {
            if (w.IsMinimized) continue;
            // The frame is measured fresh for each window rather than taken from the WindowInfo
            // snapshot.
            var r = Win32Api.GetFrameBoundsUnaware(w.Handle);
            if (r.Right <= r.Left || r.Bottom <= r.Top) continue;
            result[w.Handle] = ToNormalizedPos(r, monitors);
        }
        return result;
    }

    /// <summary>물리 픽셀 프레임 → [모니터Idx, 정규화X, 정규화Y] (교차면적 최대 모니터, 없으면 중심 최근접 모니터).</summary>
    internal static NormalizedPos ToNormalizedPos(Win32Api.RECT frame, List<MonitorArea> monitors)
    {
        double cx = (frame.Left + frame.Right) / 2.0;
        double cy = (frame.Top + frame.Bottom) / 2.0;
        int owner = -1;
        long bestArea = 0;
        // The owner is the monitor with the largest work-area overlap. Strict > keeps the lower
        // index on ties, and zero overlap leaves owner at -1.
        for (int mi = 0; mi < monitors.Count; mi++)
        {
            var w = monitors[mi].WorkArea;
            long x = Math.Max(0, Math.Min(frame.Right, w.Right) - Math.Max(frame.Left, w.Left));
            long y = Math.Max(0, Math.Min(frame.Bottom, w.Bottom) - Math.Max(frame.Top, w.Top));
            long area = x * y;
            if (area > bestArea) { bestArea = area; owner = mi; }
        }
        // With no overlap, the monitor whose work-area center is nearest, by squared distance, is
        // used. monitors must be non-empty, or monitors[owner] fails.
        if (owner < 0)
        {
            double best = double.MaxValue;
            for (int mi = 0; mi < monitors.Count; mi++)
            {
                var w = monitors[mi].WorkArea;
                double dx = cx - (w.Left + w.Right) / 2.0, dy = cy - (w.Top + w.Bottom) / 2.0;
                double d = dx * dx + dy * dy;
                if (d < best) { best = d; owner = mi; }
            }
        }
        var wa = monitors[owner].WorkArea;
        // A floor of 1 avoids division by zero for an empty work area.
        double width = Math.Max(1, wa.Right - wa.Left), height = Math.Max(1, wa.Bottom - wa.Top);
        // Off-screen centers are limited. A center at 2500 on a 0–1920 area gives 1.30, and
        // anything further right stops at 2.0.
        double nx = Math.Clamp((cx - wa.Left) / width, -1.0, 2.0);
        double ny = Math.Clamp((cy - wa.Top) / height, -1.0, 2.0);
        return new NormalizedPos(owner, nx, ny);
    }

    /// <summary>정규화 거리(|X| + |Y|) ×1000 + 다른 모니터면 10000 (타깃 CellSpan 중심 기준). 위치 모름은 100000.</summary>
    internal static int PositionMoveCost(NormalizedPos? cur, CellSpan target,
        List<MonitorArea> monitors, List<MonitorGridState> grids)
    {
        // Same-monitor costs stay within 4000 and other-monitor costs within 14000, so unknown
        // positions at 100000 always sort last. Example: center (0.30,0.50) against a target
        // center (0.25,0.50) costs 50 on the same monitor and 10050 on another.
        if (cur is not { } p) return 100_000;
        int idx = Math.Clamp(target.MonitorIdx, 0, monitors.Count - 1);
        var (tx, ty) = CellCenterFraction(monitors[idx], grids[idx], target);
        int cost = (int)Math.Round((Math.Abs(p.X - tx) + Math.Abs(p.Y - ty)) * 1000);
        if (p.MonitorIdx != idx) cost += 10_000;
        return cost;
    }

    /// <summary>CellSpan의 정규화 중심을 모니터 워크영역 기준으로 계산.</summary>
    private static (double fx, double fy) CellCenterFraction(MonitorArea monitor, MonitorGridState grid, CellSpan cell)
    {
        // The grid line arrays are pixel boundaries with one entry more than the cell count in
        // each direction.
        var (colLines, rowLines) = WindowArrangerService.ComputeGridLines(monitor, grid);
        var work = monitor.WorkArea;

        double width = Math.Max(1, work.Right - work.Left);
        double height = Math.Max(1, work.Bottom - work.Top);

        // colLines/rowLines 범위를 넘지 않도록 방어 clamp
        int clampedCol = Math.Clamp(cell.Col, 0, colLines.Length - 1);
        // The end index is the boundary after the last spanned cell. With lines [0,640,1280,1920],
        // Left=0, Col=1 and ColSpan=2 give a center of (640+1920)/2=1280, which is 0.667 of the
        // 1920 width.
        int clampedColEnd = Math.Clamp(cell.Col + cell.ColSpan, 0, colLines.Length - 1);
        int clampedRow = Math.Clamp(cell.Row, 0, rowLines.Length - 1);
        int clampedRowEnd = Math.Clamp(cell.Row + cell.RowSpan, 0, rowLines.Length - 1);

        double centerPx = (colLines[clampedCol] + colLines[clampedColEnd]) / 2.0 - work.Left;
        double centerPy = (rowLines[clampedRow] + rowLines[clampedRowEnd]) / 2.0 - work.Top;
        return (centerPx / width, centerPy / height);
    }

    private void StartDesktopWatch()
    {
        // Any earlier timer is stopped before being replaced, so only the new one keeps ticking.
        // Its OnDesktopWatchTick handler runs every two seconds on the dispatcher that created the
        // timer.
        _desktopWatchTimer?.Stop();
        _desktopWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _desktopWatchTimer.Tick += (_, _) => OnDesktopWatchTick();
        _desktopWatchTimer.Start();
    }
}
