/*
 * Keeps saved per-monitor grid layouts and window slots usable when the monitor setup changes, and
 * provides a two-press A/B diagnostic that logs how window rectangles moved. OnDisplayChanged
 * numbers each display event, logs window positions, and after a 1.5-second debounce runs the
 * rearrangement on the UI thread only if no newer event arrived. TryMigrateGridsForNewMonitors
 * compares a signature built from the stored monitor snapshot with the new one, builds an
 * old-to-new index mapping, and pushes it through MigrateArrangeState and RemapGridsAndSlots for
 * the base state and every project arrangement. Afterwards the stored snapshot is replaced, so the
 * next change is measured against this setup.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels
{
    public partial class WorkspaceViewModel : BaseViewModel, IDisposable
    {
        // 스냅샷 시스템 -------------------------------------------------
        // 스냅샷 A·B 창 위치 비교 진단. A 저장 후 모니터 변경하면 현 상태가 B가 되어 A와 비교한다.
        private bool _snapshotAReady => _snapshotA != null;
        /// <summary>
        /// Reflects whether TakeSnapshot is holding snapshot A; TakeSnapshot raises the change
        /// notification so the button text flips between the two steps.
        /// </summary>
        public string SnapshotButtonLabel => _snapshotA != null ? "Snap[B]" : "Snap[A]";

        // 마이그레이션 — 순수 매핑 헬퍼 (Logic + Service 모두 사용)
        /// <summary>그리드와 윈도우 슬롯을 새 모니터 수/배치에 맞게 재매핑합니다.</summary>
        private static (List<MonitorGridState> grids, List<WindowSlot> slots) RemapGridsAndSlots(
            int[] mapping,
            List<MonitorGridState> oldGrids,
            List<WindowSlot> oldSlots,
            List<MonitorArea> newMonitors)
        {
            // 그리드 재매핑
            var newGrids = new MonitorGridState[newMonitors.Count];
            // mapping is indexed by old monitor index and holds the new index; negative or
            // out-of-range entries leave that new monitor without an inherited grid. If two old
            // monitors map to the same new index, the later one in loop order wins.
            for (int oldIdx = 0; oldIdx < mapping.Length; oldIdx++)
            {
                int newIdx = mapping[oldIdx];
                if (newIdx >= 0 && newIdx < newMonitors.Count && oldIdx < oldGrids.Count)
                    newGrids[newIdx] = oldGrids[oldIdx];
            }

            // 중복 슬롯 방지: 이미 배치된 (모니터, 셀) 추적
            var occupied = new HashSet<(int Mon, int Col, int Row)>();

            // 새 모니터용 기본 그리드
            for (int i = 0; i < newMonitors.Count; i++)
            {
                if (newGrids[i] != null) continue;

                // A new monitor with no inherited grid gets a default: portrait (for example a
                // 1080x1920 work area) gives 1 column by 2 rows, and landscape gives 2 by 2 with
                // dividers at 0.5.
                bool isPortrait = newMonitors[i].WorkArea.Height > newMonitors[i].WorkArea.Width;
                newGrids[i] = new MonitorGridState
                {
                    Cols = isPortrait ? 1 : 2,
                    Rows = 2,
                    ColDividers = isPortrait ? new() : new List<double> { 0.5 },
                    RowDividers = new List<double> { 0.5 },
                };
            }

            // From here every entry is non-null and the list has exactly one grid per new monitor,
            // so grids[newMon] below can be indexed by any valid new index.
            var grids = newGrids.ToList();

            // 슬롯 재매핑
            int primaryIdx = 0;
            for (int i = 0; i < newMonitors.Count; i++)
            {
                // Fallback target for slots whose monitor has no mapping; if no monitor is flagged
                // primary, index 0 is used.
                if (newMonitors[i].IsPrimary) { primaryIdx = i; break; }
            }

            var slots = new List<WindowSlot>();
            foreach (var old in oldSlots)
            {
                // A slot whose old monitor index is outside the mapping or maps to a negative
                // value is moved to the primary monitor instead of being dropped.
                int newMon = old.MonitorIdx >= 0 && old.MonitorIdx < mapping.Length ? mapping[old.MonitorIdx] : -1;
                if (newMon < 0) newMon = primaryIdx;

                var grid = grids[newMon];
                // Clamping keeps the slot inside the possibly smaller grid. Example: Col 1,
                // ColSpan 2 on a 1-column grid becomes Col 0 and ColSpan Clamp(2, 1, 1) = 1.
                int col = Math.Clamp(old.Col, 0, grid.Cols - 1);
                int row = Math.Clamp(old.Row, 0, grid.Rows - 1);
                int colSpan = Math.Clamp(old.ColSpan, 1, grid.Cols - col);
                int rowSpan = Math.Clamp(old.RowSpan, 1, grid.Rows - row);

                // 1x1 슬롯 충돌 시 빈 셀 탐색
                if (colSpan == 1 && rowSpan == 1)
                    (col, row) = FindFreeCell(col, row, grid, occupied, newMon);

                // Every cell the slot covers is marked, so later 1x1 slots passed to FindFreeCell
                // see it as taken; multi-cell slots skip that search and keep their clamped
                // position.
                for (int c = 0; c < colSpan; c++)
                for (int r = 0; r < rowSpan; r++)
                    occupied.Add((newMon, col + c, row + r));

                // TerminalTabIds is copied into a new list so the remapped slot does not share
                // that list with the old slot.
                slots.Add(new WindowSlot
                {
                    ProcessName = old.ProcessName,
                    TitleHint = old.TitleHint,
                    Hwnd = old.Hwnd,
                    TerminalTabIds = new List<string>(old.TerminalTabIds),
                    MonitorIdx = newMon,
                    Col = col, Row = row, ColSpan = colSpan, RowSpan = rowSpan,
                });
            }

            return (grids, slots);
        }

        /// <summary>ProjectArrangeState의 MonitorGrids/LastWindowSlots와 MonitorConfigs를 마이그레이션합니다.</summary>
        private static void MigrateArrangeState(
            ProjectArrangeState arrange,
            int[] mapping,
            List<MonitorArea> newMonitors,
            string oldSig,
            string newSig)
        {
            // 모든 프로젝트에 기본 화면 상태 마이그레이션
            if (arrange.MonitorGrids.Count > 0 || arrange.LastWindowSlots.Count > 0)
            {
                // The base grids and slots of the arrangement are remapped only when there is
                // something to remap; empty lists stay as they are.
                var (buildGrids, buildSlots) = RemapGridsAndSlots(
                    mapping, arrange.MonitorGrids, arrange.LastWindowSlots, newMonitors);
                arrange.MonitorGrids = buildGrids;
                arrange.LastWindowSlots = buildSlots;
            }

            // 새 시그니처용 설정이 이미 있으면 덮어쓰기 방지
            if (arrange.MonitorConfigs.ContainsKey(newSig))
                return;

            // 위상(물리 셋업, 해상도 제외)이 같은 old 시그니처 우선 사용.
            // 회선 재연결 등으로 요소해상도만 변경된 케이스에서도 기존 MonitorConfig 재사용.
            string? sourceSig = FindTopologyCompatibleSignature(arrange.MonitorConfigs.Keys, newSig) ?? oldSig;

            // 이전 설정에서 마이그레이션
            if (!arrange.MonitorConfigs.TryGetValue(sourceSig, out var oldConfig))
                return;

            // Reached only when newSig has no config yet and the source signature (a topology
            // match, else oldSig) has one; that config's grids and slots go through the same
            // remapping.
            var (grids, slots) = RemapGridsAndSlots(
                mapping, oldConfig.MonitorGrids, oldConfig.LastWindowSlots, newMonitors);

            // The source entry is left in place, so switching back to the earlier setup still
            // finds its own config.
            arrange.MonitorConfigs[newSig] = new MonitorConfigState
            {
                MonitorGrids = grids,
                LastWindowSlots = slots
            };
        }

        /// <summary>
        /// Returns the first candidate, other than the target itself, whose topology key matches
        /// the target's ignoring case. Candidates are sorted ordinally first so the choice does not
        /// depend on dictionary order; null when none match.
        /// </summary>
        internal static string? FindTopologyCompatibleSignature(
            IEnumerable<string> candidates,
            string targetSignature)
        {
            var targetTopology = MonitorSignatureTopologyKey(targetSignature);
            return candidates
                .Where(s => !string.Equals(s, targetSignature, StringComparison.Ordinal))
                .OrderBy(s => s, StringComparer.Ordinal)
                .FirstOrDefault(s => string.Equals(
                    MonitorSignatureTopologyKey(s),
                    targetTopology,
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Drops everything after the last '|' in each '+'-separated part and sorts the parts. For
        /// a part built as "A|1920x1080@0,0|96" this yields "A|1920x1080@0,0"; a part with no '|'
        /// or one starting with '|' is kept whole, and blank input gives an empty key.
        /// </summary>
        internal static string MonitorSignatureTopologyKey(string signature)
        {
            if (string.IsNullOrWhiteSpace(signature))
                return string.Empty;

            return string.Join("+", signature
                .Split('+', StringSplitOptions.RemoveEmptyEntries)
                .Select(part =>
                {
                    var sep = part.LastIndexOf('|');
                    return sep > 0 ? part[..sep] : part;
                })
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
        }

        // ── 스냅샷 A/B 비교 & 조정 버튼 ─────────────────────────────────
        // 모니터 변경 전 스냅샷 A 저장, 모니터 변경 후 이 메서드를 호출하면 스냅샷 B 저장 후 비교.
        private void TakeSnapshot()
        {
            // The app's own window is excluded so it never appears in the snapshot or the diff.
            var excl = new HashSet<IntPtr>();
            if (_ownHwnd != IntPtr.Zero) excl.Add(_ownHwnd);

            var windows  = _arranger.GetVisibleWindows(excl, false);
            var monitors = _arranger.GetAllMonitors();
            var now      = DateTime.Now;

            var positions = new List<WindowPositionEntry>();
            foreach (var w in windows)
            {
                // The outer rectangle is read per window handle at the moment of capture.
                Win32Api.GetWindowRect(w.Handle, out var r);
                positions.Add(new WindowPositionEntry(w.Handle, w.ProcessName, w.Title, r));
            }

            // The label follows the same state as SnapshotButtonLabel: the first press logs as A,
            // the second as B.
            var label    = _snapshotA == null ? "A" : "B";
            var monSummary = string.Join("  ", monitors.Select((m, i) =>
                $"mon[{i}]{m.DeviceName.TrimEnd('\0')} {m.WorkArea.Width}x{m.WorkArea.Height}@{m.WorkArea.Left},{m.WorkArea.Top} DPI={m.Dpi}"));

            LogService.Log("Snapshot", $"[{label}] {now:HH:mm:ss.fff} 모니터 {monitors.Count}대: {monSummary}");
            foreach (var e in positions)
                LogService.Log("Snapshot", $"[{label}] 0x{e.Handle:X} {e.ProcessName} \"{e.Title}\" [{e.OuterRect.Left},{e.OuterRect.Top} {e.OuterRect.Width}x{e.OuterRect.Height}]");

            // The first press stores A; the second compares and clears A, so a third press starts
            // a new cycle.
            if (_snapshotA == null)
            {
                _snapshotA     = positions;
                _snapshotATime = now;
                LogService.Log("Snapshot", "[A] 스냅샷 A 저장 완료. 모니터 변경 후 Snap[B] 버튼을 누르세요.");
            }
            else
            {
                CompareWindowSnapshots(_snapshotA, positions);
                _snapshotA = null;
            }

            // Needed so the bound button text switches between Snap[A] and Snap[B].
            OnPropertyChanged(nameof(SnapshotButtonLabel));
        }

        private void CompareWindowSnapshots(List<WindowPositionEntry> before, List<WindowPositionEntry> after)
        {
            // _snapshotATime is still set from the A capture here, because TakeSnapshot clears
            // only _snapshotA after this call.
            LogService.Log("Snapshot", $"[DIFF] A({_snapshotATime:HH:mm:ss}) vs B 비교 시작 —————————");

            foreach (var a in before)
            {
                // Windows are matched by handle, so a window whose title changed still pairs up;
                // an A window with no match in B is logged as closed.
                var b = after.FirstOrDefault(w => w.Handle == a.Handle);
                if (b == null)
                {
                    LogService.Log("Snapshot", $"[DIFF] CLOSED  {a.ProcessName} \"{a.Title}\"");
                    continue;
                }

                // Right/Bottom change whenever Left/Top do, so a pure move also counts as resized;
                // both cases are logged under MOVED.
                bool moved   = a.OuterRect.Left != b.OuterRect.Left || a.OuterRect.Top   != b.OuterRect.Top;
                bool resized = a.OuterRect.Right != b.OuterRect.Right || a.OuterRect.Bottom != b.OuterRect.Bottom;

                if (moved || resized)
                {
                    // The "+#;-#;0" format gives signed deltas: 5 prints "+5", -12 prints "-12", 0
                    // prints "0".
                    int dx = b.OuterRect.Left - a.OuterRect.Left;
                    int dy = b.OuterRect.Top  - a.OuterRect.Top;
                    int dw = b.OuterRect.Width  - a.OuterRect.Width;
                    int dh = b.OuterRect.Height - a.OuterRect.Height;
                    LogService.Log("Snapshot",
                        $"[DIFF] MOVED   {a.ProcessName} \"{a.Title}\"\n" +
                        $"       A: [{a.OuterRect.Left},{a.OuterRect.Top} {a.OuterRect.Width}x{a.OuterRect.Height}]\n" +
                        $"       B: [{b.OuterRect.Left},{b.OuterRect.Top} {b.OuterRect.Width}x{b.OuterRect.Height}]\n" +
                        $"       delta: pos({dx:+#;-#;0},{dy:+#;-#;0}) size({dw:+#;-#;0},{dh:+#;-#;0})");
                }
                else
                {
                    LogService.Log("Snapshot", $"[DIFF] SAME    {a.ProcessName} \"{a.Title}\"");
                }
            }

            // Windows whose handle did not exist in A are reported as new.
            foreach (var b in after.Where(b => !before.Any(a => a.Handle == b.Handle)))
                LogService.Log("Snapshot",
                    $"[DIFF] NEW     {b.ProcessName} \"{b.Title}\" [{b.OuterRect.Left},{b.OuterRect.Top} {b.OuterRect.Width}x{b.OuterRect.Height}]");

            LogService.Log("Snapshot", "[DIFF] 비교 완료. 다음 Snap[A] 로 새 사이클 시작.");
        }

        private static List<MonitorArea> MonitorsFromSnapshot(List<MonitorSnapshot> snap)
        {
            // Rebuilds work-area rectangles from the stored left/top/size, e.g. Left -1920 and
            // Width 1920 give Right 0.
            return snap.Select(m => new MonitorArea
            {
                DeviceName = m.DeviceName,
                WorkArea = new Win32Api.RECT
                {
                    Left = m.Left, Top = m.Top,
                    Right = m.Left + m.Width, Bottom = m.Top + m.Height
                },
                Dpi = m.Dpi,
                IsPrimary = m.IsPrimary
            }).ToList();
        }

        private static void SetMonitorSnapshot(InstanceState state, List<MonitorArea> monitors)
        {
            // Overwrites the stored snapshot; NUL padding is trimmed from device names so stored
            // names and signatures carry no trailing NULs.
            state.LastMonitorSnapshot = monitors.Select(m => new MonitorSnapshot
            {
                DeviceName = m.DeviceName.TrimEnd('\0'),
                Width = m.WorkArea.Width,
                Height = m.WorkArea.Height,
                Left = m.WorkArea.Left,
                Top = m.WorkArea.Top,
                Dpi = m.Dpi,
                IsPrimary = m.IsPrimary
            }).ToList();
        }

        private static string ComputeSignatureFromSnapshot(List<MonitorSnapshot> snap)
        {
            // An empty snapshot yields "". Parts are sorted so the same set of monitors gives the
            // same signature regardless of enumeration order.
            if (snap.Count == 0) return "";
            return string.Join("+", snap.Select(m => $"{m.DeviceName}|{m.Width}x{m.Height}@{m.Left},{m.Top}|{m.Dpi}")
                                        .OrderBy(s => s));
        }

        private void TryMigrateGridsForNewMonitors(InstanceState state, List<MonitorArea> newMonitors, string newSig, int eventId = 0)
        {
            var prevSnap = state.LastMonitorSnapshot;
            // With no earlier snapshot there is nothing to map from, so the current setup is
            // recorded as the baseline and nothing is migrated.
            if (prevSnap.Count == 0)
            {
                LogService.Log("DisplayChange", $"[E#{eventId}] migration skipped: no previous monitor snapshot; saving current snapshot only");
                SetMonitorSnapshot(state, newMonitors);
                return;
            }

            var oldSig = ComputeSignatureFromSnapshot(prevSnap);
            // Returns without touching the stored snapshot, because it already describes this
            // setup.
            if (oldSig == newSig) return; // 이미 동일 설정 — 마이그레이션 불필요

            // 모니터 매핑
            var mapping = BuildMonitorMapping(prevSnap, newMonitors, eventId);

            // identity mapping이면 경계 좌표 스케일이 불필요 — 프로젝트 설정 복사만 수행
            if (newMonitors.Count == prevSnap.Count &&
                !mapping.Any(m => m < 0) &&
                !mapping.Select((m, i) => (m, i)).Any(x => x.m != x.i))
            {
                // Same count and every old index maps to itself: base grids and slots are left as
                // they are, MonitorMigrationVersion is not set, and only per-project configs are
                // carried over to the new signature.
                LogService.Log("DisplayChange", $"[E#{eventId}] migration identity-map: copying monitor configs for new signature");
                var identityMapping = Enumerable.Range(0, newMonitors.Count).ToArray();

                foreach (var arrange in state.ProjectArranges.Values)
                    MigrateArrangeState(arrange, identityMapping, newMonitors, oldSig, newSig);

                foreach (var arrange in state.DesktopProjectArranges.Values)
                    MigrateArrangeState(arrange, identityMapping, newMonitors, oldSig, newSig);

                SetMonitorSnapshot(state, newMonitors);
                return;
            }

            // Non-identity path: monitors were added, removed or reordered, so the base state and
            // every project go through the remapping.
            LogService.Log("DisplayChange", $"[E#{eventId}] 모니터 마이그레이션 시작: {prevSnap.Count}→{newMonitors.Count}대");

            // 기본 화면 그리드/슬롯 마이그레이션
            if (state.MonitorGrids.Count > 0 || state.LastWindowSlots.Count > 0)
            {
                var (newGrids, newSlots) = RemapGridsAndSlots(
                    mapping, state.MonitorGrids, state.LastWindowSlots, newMonitors);
                state.MonitorGrids = newGrids;
                state.LastWindowSlots = newSlots;
            }

            // 프로젝트별 마이그레이션
            foreach (var arrange in state.ProjectArranges.Values)
                MigrateArrangeState(arrange, mapping, newMonitors, oldSig, newSig);
            foreach (var arrange in state.DesktopProjectArranges.Values)
                MigrateArrangeState(arrange, mapping, newMonitors, oldSig, newSig);

            // Set only on this path, not on the identity path above.
            state.MonitorMigrationVersion = 1;
            SetMonitorSnapshot(state, newMonitors);
            LogService.Log("DisplayChange", $"[E#{eventId}] 모니터 마이그레이션 완료");
        }

        public void OnDisplayChanged(IntPtr wParam = 0, IntPtr lParam = 0)
        {
            // Each event gets a new sequence number; the debounce below compares against it to
            // discard superseded events.
            int eventId = Interlocked.Increment(ref _displayChangeSeq);
            // WM_DISPLAYCHANGE(양쪽 모니터 posting) 파급 전, OS/SystemEvents가 갱신하기 전의 마지막 안정 모니터 스냅샷.
            _preChangeMonitors = _lastStableMonitors;
            // Marks a UTC deadline 15 seconds ahead in _suppressCaptureUntilUtc.
            _suppressCaptureUntilUtc = DateTime.UtcNow.AddSeconds(15);
            LogService.Log("DisplayChange", $"[E#{eventId}] WM_DISPLAYCHANGE 수신 wParam={wParam} lParam=0x{lParam:X8} desk={OwnDesktopTag()}");
            var prevSnapshot = _displayChangeRollingSnapshot; // 변경 전(지난 500ms 캐시) 창 위치
            if (prevSnapshot != null)
            {
                // The age of the cached positions is clamped at zero so a cache stamped slightly
                // after this moment never logs a negative age.
                var captureAgeMs = Math.Max(0, (long)(DateTime.UtcNow - _displayChangeRollingSnapshotUtc).TotalMilliseconds);
                LogCachedDisplayChangeWindowPositions(eventId, "pre-change-cache", prevSnapshot, captureAgeMs);
            }
            else
            {
                LogService.Log("DisplayChangeWindows", $"[E#{eventId}] phase=pre-change-cache status=unavailable (baseline timer has not sampled yet)");
            }
            var receivedSnapshot = CaptureDisplayChangeWindowPositions(eventId, "received", prevSnapshot, true);
            // Prefers the pre-change cache, since positions captured on receipt may already
            // reflect the new layout.
            _displayChangeReceivedSnapshot = prevSnapshot ?? receivedSnapshot; // 캐시 있으면 변경 전 위치, 없으면 received 위치
            _arranger.LogDpiDiagnostics("display-change 수신 직후", eventId);
            // 모니터 범위·DPI가 안정될 때까지 디바운싱 (1.5초 대기).
            Task.Delay(1500).ContinueWith(_ =>
            {
                // Only the last event of a burst proceeds. Example: events 5 at 0 s and 6 at 1.0
                // s; at 1.5 s event 5 sees sequence 6 and stops, and event 6 proceeds at 2.5 s.
                if (Volatile.Read(ref _displayChangeSeq) != eventId)
                {
                    LogService.Log("DisplayChange", $"[E#{eventId}] debounce skipped because a newer display-change event arrived");
                    return;
                }

                LogService.Log("DisplayChange", $"[E#{eventId}] debounce elapsed; starting window layout restore");
                // The continuation runs on a thread-pool thread, so the rearrangement is
                // marshalled onto the UI thread, and this thread waits until it completes.
                Application.Current.Dispatcher.Invoke(() => RearrangeWindowsAfterDisplayChange(eventId));
            }, TaskScheduler.Default);
        }
    }
}
