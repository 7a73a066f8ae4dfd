/*
 * Rearranges this instance's windows after the display configuration changes. It snapshots the
 * own-desktop windows and loads the instance state. It then resolves the saved window slots and
 * grids for the new monitor signature and the selected project, back-fills them from the previous
 * configuration when it can, and places the windows. Finally it persists the normalized layout.
 * The snapshots taken before the restore, right after it and 1200 ms later are all logged against
 * `_displayChangeReceivedSnapshot`, and `_displayChangeSeq` decides whether the delayed capture
 * still belongs to the latest event. `_lastStableMonitors` and `_pendingOwnDesktopRearrange` carry
 * the result forward to other code.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel : BaseViewModel, IDisposable
{
    // ---------- 디스플레이 구성 변경 ----------

    /// <summary>
    /// 디스플레이 구성 변경 후 현재 모니터 구성(서명)과 선택된 프로젝트에 맞는 저장 슬롯으로 창을 재배열한다.
    /// 직전 구성의 슬롯이 있으면 현재 구성의 슬롯 목록에 병합해 보충한다.
    /// </summary>
    private void RearrangeWindowsAfterDisplayChange(int eventId)
    {
        // Runs across the whole rearrangement so the completion log can report the total elapsed
        // milliseconds.
        var sw = Stopwatch.StartNew();
        // Taken before any placement, so the logged deltas show only how windows drifted since the
        // change event was received.
        CaptureDisplayChangeWindowPositions(
            eventId,
            "before-restore",
            _displayChangeReceivedSnapshot,
            writeLog: true);

        var monitors = _arranger.GetAllMonitors();
        // With no monitors reported, the method returns at once: no state is saved, drag snap is
        // not restarted and no after-restore capture is scheduled.
        if (monitors.Count == 0) return;

        var signature = ComputeMonitorSignature(monitors);
        var state = _config.LoadInstanceState();

        // 인스턴스별 state 에서 마지막 실행 때 저장한 모니터 구성을 읽는다.
        var oldSig = state.LastMonitorSnapshot.Count > 0
            ? ComputeSignatureFromSnapshot(state.LastMonitorSnapshot)
            : "(none)";
        LogService.Log("DisplayChange",
            $"[E#{eventId}] layout restore loaded state oldSig={oldSig} " +
            $"newSig={signature} monitors={monitors.Count}");

        // Copied before TryMigrateGridsForNewMonitors receives `state`, so the recovery step below
        // works from the monitor list as it was loaded.
        var monitorSnapshot = state.LastMonitorSnapshot!.ToList();
        TryMigrateGridsForNewMonitors(state, monitors, signature, eventId);
        // 프로젝트 하나가 선택된 상태에서는 그 프로젝트 전용 슬롯을 본다.
        // "전체 프로젝트"·미선택은 기본 데스크톱 슬롯.
        string? selectedProjectName = SelectedProject != null && SelectedProject != AllProjectsSentinel
            ? SelectedProject.Name
            : null;

        // The desktop key prefers the cached own desktop id, then the explicit override, and
        // otherwise uses Guid.Empty; OwnDesktopTag uses the same order.
        var ownDesktopForSlots = _cachedOwnDesktopId != Guid.Empty
            ? _cachedOwnDesktopId
            : _explicitDesktopOverride ?? Guid.Empty;

        // The current configuration may fall back to global slots, while the
        // previous-configuration lookup below passes false.
        var targetSlots = ResolveWindowSlots(state, selectedProjectName, signature, ownDesktopForSlots, allowGlobalFallback: true);
        // Padded so that every current monitor index has a grid, even when fewer grids were saved
        // than there are monitors.
        var targetGrids = PadGridsToMonitorCount(_layoutState.ResolveProjectGrids(state, selectedProjectName, signature, monitors), monitors);

        var ownWindows = CollectOwnDesktopWindows(out var ownDesktopActive);

        // ---- 슬롯 보충: 직전 모니터 구성에 저장된 창 슬롯으로 현재 구성의 슬롯을 채운다 ----
        List<MonitorArea>? recoveryMons = _preChangeMonitors;
        // Prefers the monitors captured before the change. If they are missing or match the new
        // signature, it uses the monitors rebuilt from the saved snapshot, but only when that
        // snapshot's signature differs; otherwise there is no recovery source.
        if (recoveryMons == null || ComputeMonitorSignature(recoveryMons) == signature)
            recoveryMons = oldSig != signature ? MonitorsFromSnapshot(monitorSnapshot) : null;

        if (recoveryMons != null && recoveryMons.Count > 0)
        {
            var prevSig = ComputeMonitorSignature(recoveryMons);
            // Without global fallback, only slots actually saved for the previous configuration
            // are considered.
            var prevSlots = ResolveWindowSlots(state, selectedProjectName, prevSig, ownDesktopForSlots, false);

            if (prevSlots.Count > 0)
            {
                var prevGrids = PadGridsToMonitorCount(_layoutState.ResolveProjectGrids(state, selectedProjectName, prevSig, recoveryMons), recoveryMons);

                // This saved list for the current signature is what the merge fills. targetSlots
                // switches to it only when at least one slot was added.
                var targetSavedSlots = GetOrCreateSlotTarget(state, selectedProjectName, signature, ownDesktopForSlots);
                // Maps the previous slots from their old monitors and grids onto the new ones,
                // matching them against the live own-desktop windows and the terminal tab ids
                // keyed by window handle.
                var merged = MergePreviousLayoutSlots(targetSavedSlots, prevSlots, recoveryMons, prevGrids, monitors, targetGrids, ownWindows, BuildTerminalTabIdsByHwnd(_allTerminalStore.Current));

                if (merged.Count > 0)
                {
                    targetSlots = targetSavedSlots;

                    LogService.Log("DisplayChange",
                        $"[E#{eventId}] 직전 구성({prevSig}) 슬롯으로 {merged.Count}개 보충: " +
                        string.Join(", ", merged.Select(s => $"0x{s.Hwnd:X}/{s.ProcessName} mon={s.MonitorIdx} col={s.Col} row={s.Row} span={s.ColSpan}×{s.RowSpan}")));
                }
            }
        }

        // ---- 상세 진단 로그 ----
        var monLines = string.Join("\n  ",
            monitors.Select((m, i) => $"[{i}] {m.DeviceName.TrimEnd('\0')} {m.WorkArea.Width}×{m.WorkArea.Height}@{m.WorkArea.Left},{m.WorkArea.Top} DPI={m.Dpi} primary={m.IsPrimary}"));
        var slotLines = targetSlots.Count > 0
            ? string.Join("\n  ", targetSlots.Select((s, i) => $"[{i}] {s.ProcessName}/\"{s.TitleHint}\" mon={s.MonitorIdx} col={s.Col} row={s.Row} span={s.ColSpan}×{s.RowSpan}"))
            : "(없음)";
        LogService.Log("DisplayChange",
            $"[E#{eventId}] 재배열 시작 desk={OwnDesktopTag()}\n" +
            $"  이전 서명: {oldSig}\n" +
            $"  현재 서명: {signature}\n" +
            $"  모니터 {monitors.Count}대:\n  {monLines}\n" +
            $"  슬롯 {targetSlots.Count}개:\n  {slotLines}");

        // Even with nothing to place, the normalized state and the current monitors are recorded,
        // so later comparisons and fallback placement start from this configuration.
        if (targetSlots.Count == 0)
        {
            LogService.Log("DisplayChange", $"[E#{eventId}] layout restore skipped: no saved window slots");
            SaveNormalizedLayoutState(state, monitors, signature);
            _lastStableMonitors = monitors; // 폴백 배치도 이 구성 기준으로 하도록 기억
            RestartDragSnapForDisplayChange();
            CaptureAndScheduleSettledDisplayChangePositions(eventId);
            return;
        }

        // ---- 자기 데스크톱 창 현황 (재배열 결과와 대조하기 위한 입력 덤프) ----
        var ownLines = ownWindows.Count > 0
            ? string.Join("\n  ", ownWindows.Select(w =>
                $"hwnd=0x{w.Handle:X} \"{w.Title}\" proc={w.ProcessName}.exe @ " +
                $"[{w.CurrentRect.Left},{w.CurrentRect.Top} {w.CurrentRect.Width}×{w.CurrentRect.Height}] minimized={w.IsMinimized} cloaked={w.IsCloaked}"))
            : "(없음)";
        LogService.Log("DisplayChange",
            $"[E#{eventId}] 자기 데스크탑 창 {ownWindows.Count}개 (ownActive={ownDesktopActive}):\n  {ownLines}");

        // The final argument is false, unlike the fallback flag passed to ResolveWindowSlots for
        // the current configuration above.
        var summary = PlaceSlots($"[E#{eventId}]", targetSlots, monitors, targetGrids, ownWindows, false);

        // Windows were moved while their desktop was not current, so a flag is left for another
        // pass; the completion log reports this as activationRefine.
        if (!ownDesktopActive && summary.Applied > 0)
            _pendingOwnDesktopRearrange = true;

        // Saved after placement so the stored monitor snapshot and signature match the
        // configuration that was just applied.
        SaveNormalizedLayoutState(state, monitors, signature);
        _lastStableMonitors = monitors; // 폴백 배치도 이 구성 기준으로 하도록 기억

        LogService.Log("DisplayChange",
            $"[E#{eventId}] 재배열 완료 desk={OwnDesktopTag()}: applied={summary.Applied} " +
            $"alreadyAligned={summary.AlreadyAligned} skipped={summary.Skipped} failed={summary.Failed} " +
            $"slots={targetSlots.Count} activationRefine={(!ownDesktopActive && summary.Applied > 0)}, elapsed={sw.ElapsedMilliseconds}ms");

        RestartDragSnapForDisplayChange();
        CaptureAndScheduleSettledDisplayChangePositions(eventId);
    }

    /// <summary>
    /// Builds a map keyed by window handle from each own-desktop window. Each entry holds the DWM
    /// frame bounds, GetWindowRect under the thread's ambient DPI context and under PMv2, and the
    /// monitor index. On any exception the error is logged and the entries gathered so far are
    /// returned.
    /// </summary>
    private Dictionary<nint, DisplayChangeWindowPosition> CaptureDisplayChangeWindowPositions(
        int eventId,
        string phase,
        IReadOnlyDictionary<nint, DisplayChangeWindowPosition>? baseline,
        bool writeLog = true)
    {
        var snapshot = new Dictionary<nint, DisplayChangeWindowPosition>();
        try
        {
            // DWM 프레임 좌표를 기준으로 하고, 비교용으로 GetWindowRect 값(현재 DPI 컨텍스트 / PMv2)도 함께 기록한다.
            var monitors = _arranger.GetAllMonitors();
            var ownWindows = CollectOwnDesktopWindows(out var ownActive);
            foreach (var window in ownWindows)
            {
                Win32Api.GetWindowRect(window.Handle, out var rawRect);

                Win32Api.RECT placement;
                // Switching the DPI context is temporary; the finally block restores it so later
                // calls on this thread keep their original scaling.
                var oldCtx = Win32Api.SetThreadDpiAwarenessContext(Win32Api.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
                try
                {
                    Win32Api.GetWindowRect(window.Handle, out placement);
                }
                finally
                {
                    Win32Api.SetThreadDpiAwarenessContext(oldCtx);
                }

                var frame = Win32Api.GetFrameBounds(window.Handle);
                var mon = Win32Api.MonitorFromWindow(window.Handle, Win32Api.MONITOR_DEFAULTTONEAREST);
                // The index is -1 when the nearest monitor handle is not in the current list.
                var monitorIdx = monitors.FindIndex(m => m.Handle == mon);
                snapshot[window.Handle] = new DisplayChangeWindowPosition(window.Handle, window.ProcessName, window.Title, frame, rawRect, placement, monitorIdx, window.IsMinimized, window.IsCloaked);
            }

            // Callers that only need the data skip every log line, including the missing-window
            // report.
            if (!writeLog) return snapshot;

            var monitorSummary = monitors.Count == 0
                ? "(none)"
                : string.Join("; ", monitors.Select((m, i) =>
                    $"mon{i}={m.DeviceName.TrimEnd('\0')} work=[{m.WorkArea.Left},{m.WorkArea.Top} {m.WorkArea.Width}x{m.WorkArea.Height}] dpi={m.Dpi}"));
            LogService.Log("DisplayChangeWindows",
                $"[E#{eventId}] phase={phase} desk={OwnDesktopTag()} ownActive={ownActive} windows={snapshot.Count} monitors: {monitorSummary}");

            // Sorted by monitor, then top, then left, so the log reads in screen order.
            foreach (var position in snapshot.Values
                .OrderBy(p => p.MonitorIdx)
                .ThenBy(p => p.Frame.Top)
                .ThenBy(p => p.Frame.Left))
            {
                var delta = "baseline=new";
                if (baseline != null && baseline.TryGetValue(position.Handle, out var before))
                {
                    // The format gives "+" to positive values, "-" to negative values and a bare
                    // "0" otherwise. For example, a left edge moving from 100 to 80 logs "-20".
                    delta = $"delta=[{position.Frame.Left - before.Frame.Left:+#;-#;0},{position.Frame.Top - before.Frame.Top:+#;-#;0} " +
                            $"{position.Frame.Width - before.Frame.Width:+#;-#;0}x{position.Frame.Height - before.Frame.Height:+#;-#;0}]";
                }

                var title = position.Title.Replace('\r', ' ').Replace('\n', ' ');
                // Titles longer than 120 characters are cut to 120 and marked with an ellipsis.
                if (title.Length > 120) title = title[..120] + "…";
                LogService.Log("DisplayChangeWindows",
                    $"[E#{eventId}] phase={phase} hwnd=0x{position.Handle:X} proc={position.ProcessName}.exe " +
                    $"title=\"{title}\" mon={position.MonitorIdx} frame=[{position.Frame.Left},{position.Frame.Top} {position.Frame.Width}x{position.Frame.Height}] " +
                    $"outerAmbient=[{position.OuterAmbient.Left},{position.OuterAmbient.Top} {position.OuterAmbient.Width}x{position.OuterAmbient.Height}] " +
                    $"outerPMv2=[{position.OuterPmV2.Left},{position.OuterPmV2.Top} {position.OuterPmV2.Width}x{position.OuterPmV2.Height}] " +
                    $"{delta} minimized={position.IsMinimized} cloaked={position.IsCloaked}");
            }

            if (baseline != null)
            {
                // Any window present in the baseline but absent now is reported as missing since
                // the event was received.
                foreach (var removed in baseline.Values.Where(p => !snapshot.ContainsKey(p.Handle)))
                {
                    LogService.Log("DisplayChangeWindows",
                        $"[E#{eventId}] phase={phase} hwnd=0x{removed.Handle:X} proc={removed.ProcessName}.exe status=missing-since-received");
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Log("DisplayChangeWindows",
                $"[E#{eventId}] phase={phase} snapshot failed: {ex.GetType().Name}: {ex.Message}");
        }

        return snapshot;
    }

    /// <summary>
    /// Logs a snapshot captured earlier without re-reading any window, adding how old the snapshot
    /// is.
    /// </summary>
    private void LogCachedDisplayChangeWindowPositions(
        int eventId,
        string phase,
        IReadOnlyDictionary<nint, DisplayChangeWindowPosition> snapshot,
        long ageMs)
    {
        LogService.Log("DisplayChangeWindows",
            $"[E#{eventId}] phase={phase} desk={OwnDesktopTag()} windows={snapshot.Count} ageMs={ageMs}");

        foreach (var position in snapshot.Values
            .OrderBy(p => p.MonitorIdx)
            .ThenBy(p => p.Frame.Top)
            .ThenBy(p => p.Frame.Left))
        {
            var title = position.Title.Replace('\r', ' ').Replace('\n', ' ');
            if (title.Length > 120) title = title[..120] + "…";
            LogService.Log("DisplayChangeWindows",
                $"[E#{eventId}] phase={phase} hwnd=0x{position.Handle:X} proc={position.ProcessName}.exe title=\"{title}\" " +
                $"mon={position.MonitorIdx} frame=[{position.Frame.Left},{position.Frame.Top} {position.Frame.Width}x{position.Frame.Height}] " +
                $"outerAmbient=[{position.OuterAmbient.Left},{position.OuterAmbient.Top} {position.OuterAmbient.Width}x{position.OuterAmbient.Height}] " +
                $"outerPMv2=[{position.OuterPmV2.Left},{position.OuterPmV2.Top} {position.OuterPmV2.Width}x{position.OuterPmV2.Height}] " +
                $"minimized={position.IsMinimized} cloaked={position.IsCloaked}");
        }
    }

    private void CaptureAndScheduleSettledDisplayChangePositions(int eventId)
    {
        CaptureDisplayChangeWindowPositions(
            eventId,
            "after-restore",
            _displayChangeReceivedSnapshot,
            writeLog: true);

        // Fire-and-forget on the thread pool: after 1200 ms it captures once more to show where
        // windows finally settled.
        _ = Task.Delay(1200).ContinueWith(_ =>
        {
            // A newer display change event has replaced the sequence value, so this stale capture
            // is dropped.
            if (Volatile.Read(ref _displayChangeSeq) != eventId) return;
            // The capture is marshalled to the application dispatcher, so it runs on that thread
            // instead of the thread-pool continuation.
            Application.Current.Dispatcher.Invoke(() =>
                CaptureDisplayChangeWindowPositions(
                    eventId,
                    "settled+1200ms",
                    _displayChangeReceivedSnapshot,
                    writeLog: true));
        }, TaskScheduler.Default);
    }

    private string OwnDesktopTag()
    {
        var desktopId = _cachedOwnDesktopId != Guid.Empty ? _cachedOwnDesktopId : _explicitDesktopOverride ?? Guid.Empty;
        // The "N" format yields 32 hex digits without hyphens, and the tag keeps the first 8.
        return desktopId == Guid.Empty ? "(none)" : desktopId.ToString("N")[..8];
    }

    private List<WindowInfo> CollectOwnDesktopWindows(out bool ownDesktopActive)
    {
        // ownDesktopActive is true when either desktop id is unknown or both ids are equal.
        var ownDesktop = GetOwnDesktopId();
        var current = _vdService.GetCurrentDesktopId();
        var active = ownDesktop == Guid.Empty || current == Guid.Empty || ownDesktop == current;
        ownDesktopActive = active;

        return _arranger.GetVisibleWindows(null, includeCloaked: true)
            .Where(w =>
            {
                // With no known own desktop, every non-cloaked visible window counts.
                if (ownDesktop == Guid.Empty) return !w.IsCloaked;
                var windowDesktop = _vdService.GetWindowDesktopId(w.Handle);
                // Cloaked windows on the own desktop are kept only while that desktop is not the
                // current one; when it is current, only uncloaked ones count.
                if (windowDesktop == ownDesktop) return !active || !w.IsCloaked;
                // Windows whose desktop id is unknown count only when the own desktop is active
                // and the window is not cloaked.
                return windowDesktop == Guid.Empty && active && !w.IsCloaked;
            })
            .ToList();
    }
}
