/*
 * Keeps the workspace in step with its own virtual desktop and with the selected project. A
 * periodic desktop-watch tick detects when this window's desktop becomes active. On that change it
 * replays refreshes that were deferred and re-places the remembered window slots. While the
 * desktop stays active it keeps a rolling window-position snapshot and, every few ticks, merges
 * windows that sit exactly on grid cells into the saved slot layout. The static helpers
 * TryMatchFrameToCell and ReleaseMisalignedSlots snap window frames to cells and drop stale slots.
 * The remaining methods rebuild the repo, script, explorer and Markdown-doc lists for the selected
 * project or the all-projects sentinel, debouncing doc refreshes from file watchers and cancelling
 * superseded searches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using LibGit2Sharp;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Runs once per desktop-watch tick, and all of its work sits inside one try block, so a
    /// failing tick is logged and the next tick still runs.
    /// </summary>
    private void OnDesktopWatchTick()
    {
        try
        {
            // Without this window's own handle, desktop membership cannot be judged, so the tick
            // does nothing.
            if (_ownHwnd == IntPtr.Zero) return;

            Guid currentDesktopId = _vdService.GetCurrentDesktopId();
            Guid ownDesktopId = GetOwnDesktopId();
            // 데스크탑 ID를 알 수 없으면 자기 데스크탑으로 본다
            bool onOwnDesktop = currentDesktopId == Guid.Empty || ownDesktopId == Guid.Empty
                || currentDesktopId == ownDesktopId;
            // True only on the change from inactive to active: false then true gives true, while
            // two active ticks in a row give false on the second.
            bool activatedNow = onOwnDesktop && !_ownDesktopWasActive;
            _ownDesktopWasActive = onOwnDesktop;

            if (activatedNow)
            {
                // 데스크탑이 다시 활성화되면 미뤄 둔 스캔/새로고침을 재개
                Dashboard.RefreshScanViewIfStale();
                RefreshRepoTerminalsIfStale();
                RefreshDocsIfStale();
            }

            // The pending flag is cleared before the rearrange call, so a flagged rearrange runs
            // at most once even if the call throws.
            if (activatedNow && _pendingOwnDesktopRearrange)
            {
                _pendingOwnDesktopRearrange = false;
                ReplaceOwnDesktopLayoutAfterActivation();
            }

            // The monitor list is refreshed on every tick, even off this desktop, except during
            // the suppression window, when the last stable list is kept.
            if (DateTime.UtcNow >= _suppressCaptureUntilUtc)
                _lastStableMonitors = _arranger.GetAllMonitors();

            // 비활성화된 데스크탑에서는 창 위치/배치 캡처 중단
            if (!onOwnDesktop)
            {
                // Resetting the counter means that after returning to this desktop, a full
                // CaptureEveryTicks cycle passes before the next layout merge.
                _captureTickCounter = 0;
                return;
            }

            // During a drag or a suppression window, frames are in motion, so neither the snapshot
            // nor the layout is captured.
            if (_dragSnapCoordinator.IsDragActive) return;
            if (DateTime.UtcNow < _suppressCaptureUntilUtc) return;

            // The rolling snapshot and its timestamp are replaced together on every eligible tick.
            _displayChangeRollingSnapshot = CaptureDisplayChangeWindowPositions(0, "rolling", null, false);
            _displayChangeRollingSnapshotUtc = DateTime.UtcNow;

            // The counter only rises on eligible ticks. For example, with CaptureEveryTicks set to
            // 3, ticks one and two only count, and tick three captures and resets to zero.
            if (++_captureTickCounter >= CaptureEveryTicks)
            {
                _captureTickCounter = 0;
                CaptureOwnDesktopLayout();
            }
        }
        catch (Exception ex)
        {
            LogService.Error("DesktopWatch", ex);
        }
    }

    /// <summary>
    /// Re-places the saved slots for the current project after this desktop becomes active again.
    /// It runs only when the selected project matches the project this desktop last remembered.
    /// </summary>
    private void ReplaceOwnDesktopLayoutAfterActivation()
    {
        var monitors = _arranger.GetAllMonitors();
        // With no monitors there is nothing to place against.
        if (monitors.Count == 0) return;

        string signature = ComputeMonitorSignature(monitors);
        var inst = _config.LoadInstanceState();
        // The all-projects sentinel counts as no project (Home), so the check below always skips
        // placement for it.
        string? projectName = SelectedProject != null && SelectedProject != AllProjectsSentinel
            ? SelectedProject.Name : null;
        Guid desktopId = GetOwnDesktopId();

        // 이 데스크탑에서 마지막으로 선택한 프로젝트 기록
        string? rememberedProject = desktopId == Guid.Empty
            ? null
            : DesktopProjectTracker.Get(inst.DesktopProjects, desktopId.ToString());

        // 프로젝트가 선택돼 있고 이 데스크탑의 기록과 같을 때만 적용한다.
        if (projectName == null || !string.Equals(rememberedProject, projectName, StringComparison.OrdinalIgnoreCase))
        {
            LogService.Log("DisplayChange",
                $"[activate/{OwnDesktopTag()}] 자동 보정 생략: selected={projectName ?? "Home"} " +
                $"remembered={rememberedProject ?? "(none)"}");
            return;
        }

        // Slots are looked up by project, monitor signature and desktop; an empty result means
        // nothing to place.
        var targetSlots = ResolveWindowSlots(inst, projectName, signature, desktopId, false);
        if (targetSlots.Count == 0) return;

        // The grids are padded to the monitor count so that every monitor index has a grid for
        // PlaceSlots.
        var effectiveGrids = PadGridsToMonitorCount(
            _layoutState.ResolveProjectGrids(inst, projectName, signature, monitors), monitors);

        var liveWindows = CollectOwnDesktopWindows(out _);
        // PlaceSlots returns counts of applied, already aligned, skipped and failed slots, which
        // are only logged here.
        var summary = PlaceSlots($"[activate/{OwnDesktopTag()}]", targetSlots, monitors, effectiveGrids, liveWindows, true);

        LogService.Log("DisplayChange",
            $"[activate/{OwnDesktopTag()}] 데스크탑 활성화 보정: applied={summary.Applied} " +
            $"alreadyAligned={summary.AlreadyAligned} skipped={summary.Skipped} " +
            $"failed={summary.Failed} slots={targetSlots.Count}");
    }

    /// <summary>
    /// 실제 열린 창 위치를 읽어 현재 데스크탑의 배치를 동기화한다.
    /// </summary>
    private void CaptureOwnDesktopLayout()
    {
        // Called every CaptureEveryTicks eligible ticks from OnDesktopWatchTick; with no monitors
        // there is nothing to match frames against.
        var monitors = _arranger.GetAllMonitors();
        if (monitors.Count == 0) return;

        string signature = ComputeMonitorSignature(monitors);
        var inst = _config.LoadInstanceState();
        string? projectName = SelectedProject != null && SelectedProject != AllProjectsSentinel
            ? SelectedProject.Name : null;
        Guid desktopId = GetOwnDesktopId();

        var grids = PadGridsToMonitorCount(
            _layoutState.ResolveProjectGrids(inst, projectName, signature, monitors), monitors);

        // Zoomed windows are left out of the scan, and minimized ones are skipped just below.
        var visibleWindows = _arranger.GetVisibleWindows(null, includeZoomed: false);

        // 실제 상태에서 관측된 배치 (zoomed/최소화 제외)
        var observed = new List<WindowSlot>();
        foreach (var w in visibleWindows)
        {
            if (w.IsMinimized) continue;
            // A window is observed only if all four frame edges snap to grid lines; a window lying
            // between cells is ignored.
            var matched = TryMatchFrameToCell(Win32Api.GetFrameBoundsUnaware(w.Handle), monitors, grids);
            if (matched is not { } cell) continue;
            // The matched cell is also stored on the window-info object itself.
            w.Cell = cell;
            // The title hint keeps at most the first 24 characters, so a 30-character title is cut
            // to 24. Both the stored slots and the observations are cut the same way, which keeps
            // the title match below consistent.
            observed.Add(new WindowSlot
            {
                ProcessName = w.ProcessName,
                TitleHint = w.Title.Length > 24 ? w.Title.Substring(0, 24) : w.Title,
                Hwnd = w.Handle,
                TerminalTabIds = GetTerminalTabIdsForWindow(w.Handle),
                MonitorIdx = cell.MonitorIdx, Col = cell.Col, Row = cell.Row,
                ColSpan = cell.ColSpan, RowSpan = cell.RowSpan,
            });
        }

        // 정렬이 풀린 슬롯은 해제하고, 관측된 창은 같은 탭·핸들·제목을 가진
        // 기존 배치대상 슬롯에 병합한다.
        var target = GetOrCreateSlotTarget(inst, projectName, signature, desktopId);
        // The handles of the aligned windows decide whether releasing is allowed. If no window
        // aligned, nothing is released and only heldBack is counted.
        int released = ReleaseMisalignedSlots(target, visibleWindows,
            observed.Select(s => (nint)s.Hwnd).ToHashSet(), Win32Api.IsZoomed, out int heldBack);
        if (heldBack > 0)
        {
            LogService.LogOnChange("LayoutCapture", $"held:{OwnDesktopTag()}",
                $"정렬된 창 0개 — 측정 이상으로 보고 슬롯 해제 보류 " +
                $"desk={OwnDesktopTag()} heldBack={heldBack} sig={signature}");
        }
        // Released slots already count as a change, so the layout is saved even if no observation
        // merges.
        bool changed = released > 0;
        foreach (var obs in observed)
        {
            // Slots are matched first by the same terminal-tab set, then by the same window
            // handle, then by a unique process-and-title pair.
            var slot = obs.TerminalTabIds.Count > 0
                ? target.FirstOrDefault(s => TerminalTabSetsEqual(s.TerminalTabIds, obs.TerminalTabIds))
                : null;
            slot ??= target.FirstOrDefault(s => s.Hwnd != 0 && s.Hwnd == obs.Hwnd);
            if (slot == null && !string.IsNullOrEmpty(obs.TitleHint))
            {
                var byTitle = target.Where(s =>
                    s.ProcessName.Equals(obs.ProcessName, StringComparison.OrdinalIgnoreCase) && s.TitleHint == obs.TitleHint).ToList();
                // A title match is taken only when exactly one slot fits; two slots with the same
                // process and title leave the observation unmatched.
                if (byTitle.Count == 1) slot = byTitle[0];
            }
            // Observations that match no slot are not added to target, so the capture only updates
            // slots that already exist.
            if (slot != null)
            {
                if (slot.ProcessName != obs.ProcessName || slot.TitleHint != obs.TitleHint ||
                    slot.Hwnd != obs.Hwnd ||
                    !TerminalTabSetsEqual(slot.TerminalTabIds, obs.TerminalTabIds) ||
                    slot.MonitorIdx != obs.MonitorIdx || slot.Col != obs.Col || slot.Row != obs.Row ||
                    slot.ColSpan != obs.ColSpan || slot.RowSpan != obs.RowSpan)
                {
                    slot.ProcessName = obs.ProcessName;
                    slot.TitleHint = obs.TitleHint;
                    slot.Hwnd = obs.Hwnd;
                    // The tab list is copied so that the slot does not share its list with the
                    // observation.
                    slot.TerminalTabIds = obs.TerminalTabIds.ToList();
                    slot.MonitorIdx = obs.MonitorIdx;
                    slot.Col = obs.Col;
                    slot.Row = obs.Row;
                    slot.ColSpan = obs.ColSpan;
                    slot.RowSpan = obs.RowSpan;
                    changed = true;
                }
                // 같은 핸들로 중복 등록된 다른 슬롯은 제거한다.
                int dupByHwnd = target.RemoveAll(s =>
                    !ReferenceEquals(s, slot) && s.Hwnd != 0 && s.Hwnd == obs.Hwnd);
                // The cell check that follows compares only monitor, column and row. A slot with
                // the same origin but a different span is therefore also removed.
                if (dupByHwnd > 0) changed = true;
                // 같은 셀을 가리키는 다른 슬롯도 제거한다.
                int dupByCell = target.RemoveAll(s => !ReferenceEquals(s, slot) &&
                    s.MonitorIdx == obs.MonitorIdx && s.Col == obs.Col && s.Row == obs.Row);
                if (dupByCell > 0) changed = true;
            }
        }
        // Without any change, no config is written, so an unchanged layout is not re-saved on
        // every capture.
        if (!changed) return;

        // The monitor snapshot is written into the instance state before the normalized layout is
        // saved with the same signature.
        SetMonitorSnapshot(inst, monitors);
        SaveNormalizedLayoutState(inst, monitors, signature);

        // The log lists every remaining slot as process@monitor/col,row(span), which lets the
        // merge result be checked afterwards.
        string evidence = $"배치 캡처(병합) desk={OwnDesktopTag()} project={projectName ?? "(global)"} " +
            $"captured={observed.Count} released={released} slots={target.Count}: " +
            string.Join(", ", target.Select(c => $"{c.ProcessName}@mon{c.MonitorIdx}/{c.Col},{c.Row}({c.ColSpan}×{c.RowSpan})"));
        LogService.Log("LayoutCapture", evidence);
    }

    /// <summary>
    /// Release slots whose managed window is gone or lost its captured cell.
    /// 정렬된 창이 하나도 없으면 측정 이상으로 보고 슬롯 해제를 보류한다.
    /// </summary>
    internal static int ReleaseMisalignedSlots(
        List<WindowSlot> target,
        IReadOnlyList<WindowInfo> windows,
        IReadOnlySet<IntPtr> alignedHandles,
        Func<IntPtr, bool> isZoomed,
        out int heldBack)
    {
        // Removes from target every slot whose cell has no live occupant, and returns how many it
        // removed. If alignedHandles is empty, it only counts them into heldBack. For example,
        // three slots with two empty cells and no aligned windows give heldBack 2 and a return of
        // 0.
        if (alignedHandles.Count == 0)
        {
            heldBack = target.Count(s =>
                !WindowArrangerService.HasLiveCellOccupant(s.MonitorIdx, s.Col, s.Row, windows, isZoomed));
            return 0;
        }
        heldBack = 0;
        // target is changed in place, and the number removed becomes the released count.
        return target.RemoveAll(s =>
            !WindowArrangerService.HasLiveCellOccupant(s.MonitorIdx, s.Col, s.Row, windows, isZoomed));
    }

    /// <summary>Match a window frame (screen px) to its captured grid cell, or null.</summary>
    internal static CellSpan? TryMatchFrameToCell(
        Win32Api.RECT frame, List<MonitorArea> monitors, List<MonitorGridState> grids)
    {
        // nearest grid line index for a screen coordinate, within ~12 px
        int NearestIdx(int[] lines, int v)
        {
            // -1 marks that no grid line is close enough.
            int best = -1, bestDist = int.MaxValue;
            for (int i = 0; i < lines.Length; i++)
            {
                int d = Math.Abs(lines[i] - v);
                // A strict comparison means a tie between two lines goes to the lower index.
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return bestDist <= 12 ? best : -1;
        }

        // monitor with the greatest overlap with the frame
        int monitorIdx = -1;
        // Starting from 0 with a strict greater-than, a frame that overlaps no work area leaves
        // monitorIdx at -1.
        long bestOverlap = 0;
        for (int mi = 0; mi < monitors.Count; mi++)
        {
            var wa = monitors[mi].WorkArea;
            long ow = Math.Max(0, Math.Min(frame.Right, wa.Right) - Math.Max(frame.Left, wa.Left));
            long oh = Math.Max(0, Math.Min(frame.Bottom, wa.Bottom) - Math.Max(frame.Top, wa.Top));
            long area = ow * oh;
            if (area > bestOverlap) { bestOverlap = area; monitorIdx = mi; }
        }
        // The result is also null when the grid list is shorter than the monitor list.
        if (monitorIdx < 0 || monitorIdx >= grids.Count) return null;

        var (xLines, yLines) = WindowArrangerService.ComputeGridLines(monitors[monitorIdx], grids[monitorIdx]);
        int cL = NearestIdx(xLines, frame.Left), cR = NearestIdx(xLines, frame.Right);
        int rT = NearestIdx(yLines, frame.Top), rB = NearestIdx(yLines, frame.Bottom);
        // Every frame edge must snap to a line, or the window counts as unaligned.
        if (cL < 0 || cR < 0 || rT < 0 || rB < 0) return null;
        // The right and bottom edges must land past the left and top, so zero-width and reversed
        // spans are rejected.
        if (cR <= cL || rB <= rT) return null;

        // Spans are differences of line indexes. For example, cL 0, cR 2, rT 1 and rB 2 give
        // column 0, row 1, a span of 2×1.
        return new CellSpan(monitorIdx, cL, rT, cR - cL, rB - rT);
    }

    /// <summary>
    /// Sends the repo paths, up to five recent commit subjects from the first repo, its branch and
    /// the project name to the context service.
    /// </summary>
    private void PushContextSnapshot()
    {
        // Nothing is pushed until a project is selected.
        if (SelectedProject == null) return;

        var paths = RepoItems.Select(r => r.Path).ToList();
        var commits = new List<string>();
        var branch = "";

        // Fetch recent commits from first repo
        var firstPath = paths.FirstOrDefault();
        if (!string.IsNullOrEmpty(firstPath))
        {
            try
            {
                // Any failure opening the first repo leaves commits empty instead of stopping the
                // push.
                using var repo = new Repository(firstPath);
                commits = repo.Commits.Take(5).Select(c => c.MessageShort).ToList();
            }
            catch { }
        }

        // The branch comes from the first repo item's status and falls back to an empty string.
        branch = RepoItems.FirstOrDefault()?.Status.Branch ?? "";

        _ctx.UpdateContext(paths, commits, branch, SelectedProject.Name);
    }

    /// <summary>
    /// Called with each new scan of desktop terminals.
    /// </summary>
    private void UpdateRepoTerminals(IReadOnlyList<DesktopTerminalInfo> desktops)
    {
        // 스캔 결과는 항상 보관해 둔다. 데스크탑이 가려져 있으면 갱신을 미루고
        // 다시 활성화될 때 반영한다.
        _lastRepoScan = desktops;

        // While this desktop is hidden, the items are not touched; the stale flag makes
        // RefreshRepoTerminalsIfStale replay the stored scan after activation.
        if (Dashboard.IsOwnDesktopCloaked())
        {
            _repoTerminalsStale = true;
            return;
        }
        // Invoke waits for the UI thread; if there is no current Application, the update is
        // skipped.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            foreach (var item in RepoItems)
                item.UpdateTerminals(desktops);
        });
    }

    /// <summary>
    /// Called on the activation edge. It replays both the last desktop scan and the last tab list
    /// onto every repo item, and the flag is cleared first so the replay happens once.
    /// </summary>
    private void RefreshRepoTerminalsIfStale()
    {
        if (!_repoTerminalsStale) return;
        _repoTerminalsStale = false;
        var tabs = _lastRepoTabs;
        var desktops = _lastRepoScan;
        foreach (var item in RepoItems)
        {
            if (desktops != null) item.UpdateTerminals(desktops);
            if (tabs != null) item.UpdateTerminalStatesFromTabs(tabs);
        }
    }

    /// <summary>
    /// Rebuilds the repo list for the selection, puts favorites first, detects the server remote,
    /// and seeds each item from the monitor's cache.
    /// </summary>
    private void RefreshRepoItems()
    {
        RepoItems.Clear();
        IEnumerable<string> paths;

        if (SelectedProject == AllProjectsSentinel)
        {
            // In all-projects mode, paths from several projects are merged without case-sensitive
            // duplicates; a single project's paths are used as they are.
            paths = Projects
                .Where(p => p != AllProjectsSentinel)
                .SelectMany(p => p.RepoPaths)
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            paths = SelectedProject?.RepoPaths ?? Enumerable.Empty<string>();
        }

        var favorites = _pathsConfig.FavoriteRepoPaths;
        // Favorites move to the front while keeping their original order otherwise: paths a, b, c
        // with c a favorite become c, a, b.
        var ordered = paths.Select((p, i) => (p, i))
            .OrderByDescending(x => favorites.Contains(x.p))
            .ThenBy(x => x.i)
            .Select(x => x.p);

        foreach (var path in ordered)
        {
            var repo = new IxronexRepo { Path = path };
            var item = new RepoItemViewModel(repo, favorites.Contains(path));
            // Each new item reports sync results back through OnRepoSyncResultChanged.
            item.SyncResultChanged += OnRepoSyncResultChanged;
            RepoItems.Add(item);
        }

        // Detect Ixronex remotes
        if (_gitIxronex.IsConfigured)
        {
            foreach (var item in RepoItems)
            {
                var remoteUrl = GitService.GetRemoteUrl(item.Path, "ixronex");
                // Remote lookup order is "ixronex", then "gitoky", then an "origin" URL
                // containing the known host.
                if (string.IsNullOrEmpty(remoteUrl))
                    remoteUrl = GitService.GetRemoteUrl(item.Path, "gitoky");
                if (string.IsNullOrEmpty(remoteUrl))
                {
                    var originUrl = GitService.GetRemoteUrl(item.Path, "origin");
                    if (originUrl?.Contains("githost.example", StringComparison.OrdinalIgnoreCase) == true)
                        remoteUrl = originUrl;
                }
                if (remoteUrl != null)
                {
                    item.HasIxronexRemote = true;
                    item.IxronexRemoteUrl = remoteUrl;
                }
            }

            // Called without awaiting, so the list is returned before the server hints arrive.
            RefreshMissingRepoServerHintsAsync();
        }

        // The explorer selection is re-synced after the list is rebuilt, because the old item
        // objects were just replaced.
        SyncExplorerRepo();

        // Register repos with monitor for background cache updates
        if (RepoItems.Count > 0)
        {
            var interests = RepoItems.Select(vm =>
                new RepoInterest(vm.Path, vm.HasIxronexRemote, vm.IxronexRemoteUrl)).ToList();
            // All of the window's repos are registered under this window's key in one call.
            _monitor.RegisterInterest(_windowKey, interests);

            // Apply cached states immediately (non-blocking)
            foreach (var item in RepoItems)
            {
                var cached = _monitor.GetCachedState(item.Path);
                if (cached != null)
                {
                    item.Status = cached.Status;
                    // Only a state verified in this session stops the spinner and sets the fetch
                    // time; older cached status is shown while a refresh is still expected.
                    if (cached.IsVerifiedByCurrentSession)
                    {
                        item.VerifiedBySessionId = AppSession.CurrentSessionId;
                        item.IsRefreshing = false;
                        if (cached.LastFetchedUtc.HasValue)
                            item.LastFetchedAt = cached.LastFetchedUtc.Value.ToLocalTime();
                    }
                }
            }

            StatusText = "Fetching remote status…";
        }
    }

    /// <summary>
    /// Rebuilds the script groups for the selection and then flattens them into Scripts.
    /// </summary>
    private void RefreshScripts()
    {
        Scripts.Clear();
        ScriptGroups.Clear();

        if (SelectedProject == AllProjectsSentinel)
        {
            // Home: only global scripts
            var globalGroup = new ScriptGroupViewModel("Global", null);
            foreach (var s in _globalScripts)
                globalGroup.Scripts.Add(new ScriptItemViewModel(s) { IsReadOnly = false });
            if (globalGroup.Scripts.Count > 0)
                ScriptGroups.Add(globalGroup);
        }
        else if (SelectedProject != null)
        {
            var projectGroup = new ScriptGroupViewModel("Scripts", null);

            var parseErrors = new List<string>();

            // Project scripts
            foreach (var s in SelectedProject.Scripts)
                projectGroup.Scripts.Add(new ScriptItemViewModel(s)
                {
                    RepoLabel = string.IsNullOrWhiteSpace(s.RepoKey) ? null : s.RepoKey,
                });

            // Repo scripts from each repo's own files
            foreach (var repoPath in SelectedProject.RepoPaths.Distinct(StringComparer.OrdinalIgnoreCase))
                AppendRepoFileScripts(projectGroup, repoPath, parseErrors);

            // One error per repo, joined by new lines; with no errors, ParseError stays null.
            projectGroup.ParseError = parseErrors.Count > 0 ? string.Join("\n", parseErrors) : null;

            // A group with parse errors is kept even with no scripts, so the errors can still be
            // shown.
            if (projectGroup.Scripts.Count > 0 || projectGroup.ParseError != null)
                ScriptGroups.Add(projectGroup);
        }

        // Flatten all groups into Scripts
        foreach (var group in ScriptGroups)
            foreach (var s in group.Scripts)
                Scripts.Add(s);
    }

    /// <summary>
    /// Shows the selected explorer repo's top-level entries; the root node itself is not added.
    /// </summary>
    private void RefreshExplorer()
    {
        ExplorerRoots.Clear();
        var repo = _selectedExplorerRepo;
        if (repo == null || string.IsNullOrEmpty(repo.Path)) return;
        var root = new FileTreeNodeViewModel(repo.Path, isDirectory: true);
        root.IsExpanded = true;
        foreach (var child in root.Children)
            ExplorerRoots.Add(child);
    }

    /// <summary>
    /// Keeps the previous explorer repo if a repo with the same path, ignoring case, is still
    /// listed; otherwise it picks the first repo, or null when the list is empty.
    /// </summary>
    private void SyncExplorerRepo()
    {
        string? prevPath = _selectedExplorerRepo?.Path;
        var restored = RepoItems.FirstOrDefault(r =>
            string.Equals(r.Path, prevPath, StringComparison.OrdinalIgnoreCase))
            ?? RepoItems.FirstOrDefault();
        SelectedExplorerRepo = restored;
    }

    private void AppendRepoFileScripts(ScriptGroupViewModel target, string repoPath, List<string> parseErrors)
    {
        try
        {
            var (fileScripts, error) = _ixronexFileSvc.LoadRepoScripts(repoPath);
            // The trailing slash is trimmed so that C:\src\app\ gives the label app rather than an
            // empty name.
            var repoLabel = Path.GetFileName(repoPath.TrimEnd('/', '\\'));

            // A parse error is recorded, but any scripts that did load are still added.
            if (error != null)
                parseErrors.Add($"{repoLabel}: {error}");

            foreach (var fs in fileScripts)
                target.Scripts.Add(ScriptItemViewModel.FromRepoScript(fs, repoPath, repoLabel));
        }
        catch (Exception ex)
        {
            LogService.Error("Scripts", ex);
        }
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and skips directories whose names are
    /// excluded. Files are yielded lazily as each directory is reached.
    /// </summary>
    private static IEnumerable<string> EnumerateMarkdownFiles(string repoPath)
    {
        var stack = new Stack<string>();
        stack.Push(repoPath);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            try
            {
                // If listing subdirectories fails, that branch stops, but the directory's own
                // files are still tried.
                foreach (var dir in Directory.EnumerateDirectories(current))
                {
                    var name = Path.GetFileName(dir);
                    if (!_docExcludeDirs.Contains(name, StringComparer.OrdinalIgnoreCase))
                        stack.Push(dir);
                }
            }
            catch { }

            List<string> files;
            // The files are read into a list before yielding, because C# does not allow a yield
            // return inside a try that has a catch.
            try { files = Directory.EnumerateFiles(current, "*.md").ToList(); }
            catch { continue; }

            foreach (var file in files)
                yield return file;
        }
    }

    /// <summary>
    /// Replaces all doc watchers with one recursive *.md watcher for each existing repo of the
    /// selection.
    /// </summary>
    private void WatchDocs()
    {
        StopDocWatchers();
        if (SelectedProject == null) return;

        // Project: this project's repos. All Projects: every project's repos.
        IEnumerable<string> watchPaths = SelectedProject != AllProjectsSentinel
            ? SelectedProject.RepoPaths
            : Projects.Where(p => p != AllProjectsSentinel).SelectMany(p => p.RepoPaths)
                      .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var repo in watchPaths)
        {
            // Missing repo folders are skipped, because a watcher cannot be created on them.
            if (!Directory.Exists(repo)) continue;
            try
            {
                var watcher = new FileSystemWatcher(repo, "*.md")
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                watcher.Created += OnDocChanged;
                watcher.Deleted += OnDocChanged;
                watcher.Renamed += OnDocRenamed;
                watcher.Changed += OnDocChanged;
                _docWatchers.Add(watcher);
            }
            catch { }
        }
    }

    /// <summary>
    /// Events are disabled before disposal so that the old watchers stop raising events.
    /// </summary>
    private void StopDocWatchers()
    {
        foreach (var w in _docWatchers)
        {
            w.EnableRaisingEvents = false;
            w.Dispose();
        }
        _docWatchers.Clear();
    }

    private void OnDocChanged(object sender, FileSystemEventArgs e) => DebouncedDocRefresh(e.FullPath);
    private void OnDocRenamed(object sender, RenamedEventArgs e) => DebouncedDocRefresh(e.FullPath);

    /// <summary>
    /// Collapses bursts of doc events into one RefreshDocs call 1.5 seconds after the last event.
    /// </summary>
    private void DebouncedDocRefresh(string fullPath)
    {
        // Any path containing an excluded directory name anywhere is ignored.
        if (_docExcludeDirs.Any(d => fullPath.Contains(d, StringComparison.OrdinalIgnoreCase))) return;

        // Each event cancels the pending wait, so events at 0 s and 1.0 s give one refresh at
        // about 2.5 s.
        _docDebounceCts?.Cancel();
        _docDebounceCts = new CancellationTokenSource();
        var token = _docDebounceCts.Token;

        Task.Run(async () =>
        {
            await Task.Delay(1500, token).ConfigureAwait(false);
            if (token.IsCancellationRequested) return;
            // The refresh runs on the UI thread because it rebuilds bound collections.
            System.Windows.Application.Current?.Dispatcher.Invoke(() => RefreshDocs());
        });
    }

    /// <summary>
    /// 즐겨찾기 문서와 나머지 문서를 나눠 목록에 보여 준다.
    /// </summary>
    private void UpdateDocDisplay()
    {
        // Favorites are matched by exact file path against the configured set.
        var favPaths = _pathsConfig.FavoriteDocPaths;

        if (IsDocSearching)
        {
            // 검색 결과: 이미 점수(관련도) 순으로 정렬돼 도착한다. Favorites 분리 없이 통째로.
            FavoriteDocItems.Clear();
            // In search mode, every result goes into DocItemsDisplay with no visible-count limit,
            // and FavoriteDocItems stays empty.
            DocItemsDisplay.Clear();
            foreach (var item in DocItems)
            {
                item.IsFavorite = favPaths.Contains(item.FilePath);
                DocItemsDisplay.Add(item);
            }
            OnPropertyChanged(nameof(ShowMoreDocs));
            OnPropertyChanged(nameof(ShowDocCollapse));
            OnPropertyChanged(nameof(HasFavoriteDocs));
            OnPropertyChanged(nameof(IsDocsEmpty));
            OnPropertyChanged(nameof(DocsEmptyText));
            OnPropertyChanged(nameof(DocSearchSummary));
            return;
        }

        bool InFavArea(MdFileItem d) => favPaths.Contains(d.FilePath);

        FavoriteDocItems.Clear();
        foreach (var d in DocItems.Where(InFavArea))
        {
            d.IsFavorite = true;
            FavoriteDocItems.Add(d);
        }

        DocItemsDisplay.Clear();
        // Favorites are all shown, while the other docs are capped at _docVisibleCount.
        foreach (var item in DocItems.Where(d => !InFavArea(d)).Take(_docVisibleCount))
        {
            item.IsFavorite = false;
            DocItemsDisplay.Add(item);
        }

        // The same six derived properties are raised in both modes, so bindings update whichever
        // branch ran.
        OnPropertyChanged(nameof(ShowMoreDocs));
        OnPropertyChanged(nameof(ShowDocCollapse));
        OnPropertyChanged(nameof(HasFavoriteDocs));
        OnPropertyChanged(nameof(IsDocsEmpty));
        OnPropertyChanged(nameof(DocsEmptyText));
        OnPropertyChanged(nameof(DocSearchSummary));
    }

    /// <summary>
    /// Filters DocItemsAll on a background thread and posts the results to the UI. A newer call
    /// cancels an older one.
    /// </summary>
    private void ApplyDocSearch()
    {
        _docSearchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _docSearchCts = cts;
        Task.Run(async () =>
        {
            try
            {
                // A 50 ms wait lets quick keystrokes cancel the earlier search before any work is
                // done.
                await Task.Delay(50, cts.Token).ConfigureAwait(false);
                if (cts.Token.IsCancellationRequested) return;

                var all = DocItemsAll;
                // Empty search shows everything.
                var items = DocSearch.Length == 0
                    ? all.ToList()
                    : DocSearchEngine.Search(all, DocSearch).Select(r => r.Doc).ToList();

                // Checked again after searching, so a superseded result is never posted.
                if (cts.Token.IsCancellationRequested) return;

                // BeginInvoke queues the update without blocking the background task.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    DocItems.Clear();
                    foreach (var item in items) DocItems.Add(item);
                    OnPropertyChanged(nameof(IsDocSearching));
                    UpdateDocDisplay();
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { LogService.Log("Doc", "ApplyDocSearch error: " + ex.Message); }
        });
    }

    // Scan cap for the first screen, with room for the starred docs.
    private int InitialScanTake() => 6 + _pathsConfig.FavoriteDocPaths.Count;

    /// <summary>
    /// Resets the list to its first screen: five visible non-favorite docs, a capped scan, and
    /// fresh watchers.
    /// </summary>
    private void RefreshDocs()
    {
        _docVisibleCount = 5;
        DocItems.Clear();
        // Capped first scan for a quick first screen.
        RunDocScan(InitialScanTake());
        // Watchers are rebuilt on every refresh, so the watched repos follow the current
        // selection.
        WatchDocs();
    }

    // Public accessor for refreshing the doc list.
    public void RefreshDocsPublic() => RefreshDocs();
}
