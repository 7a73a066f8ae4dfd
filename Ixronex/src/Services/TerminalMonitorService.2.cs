/*
 * Builds the list of Windows Terminal tabs across all virtual desktops, merging tabs that have a
 * marker file with tabs and windows that have none. Processes, terminal windows, desktop
 * membership and UIA tab titles are each captured once per scan, and the rest of the scan works
 * from those snapshots. Each valid marker in the temp folder resolves a tool PID and then claims
 * at most one UIA title through a fixed chain of matching strategies. Its state then passes
 * through sidecar or RPC observation, hysteresis, a persisted activity cache and asking hooks. The
 * per-window UIA queues are shared and consumed in order, so whatever markers leave unclaimed
 * becomes unowned rows, and any window still without a row falls back to its Win32 title.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Windows;
using Ixronex.Helpers;
using Ixronex.Shared.Models;
using Ixronex.Shared.Pipes;
using WpfApp = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Ixronex.Services;

/// <summary>
/// Windows Terminal 데스크톱 탭 감시 서비스.
/// Oky가 생성한 탭은 임시 폴더의 마커 파일을 통해 식별한다.
/// </summary>
public partial class TerminalMonitorService : IDisposable
{
    /// <summary>
    /// 현재 데스크톱(가상 데스크톱)에 보이는 Windows Terminal 탭 목록 (Ixronex 생성/비생성 모두).
    /// 마커 파일로 Ixronex 탭은 상태 포함 부가 정보를 추가.
    /// </summary>
    public static async Task<List<DesktopTerminalInfo>> GetDesktopTerminals(IxronexTabService? tabSvc = null, ScanPhaseTimer? timer = null)
    {
        // IxronexTabService는 pipeName 기반 RPC 클라이언트 — 공유 static 경로로도 호출되므로
        // 호출처별 인스턴스를 요구하지 않고 항상 prod 파이프로 직접 RPC한다(IxronexTabService static 헬퍼 참조).
        // ── 스캔 시작 시 1회 스냅샷 빌드: 이후 모든 프로세스 조회는 이걸 재사용한다 ──
        var processMap = Win32Api.BuildProcessMap();
        // Both maps are filled from one Process.GetProcesses pass. The name is stored before
        // StartTime is read, so a process whose StartTime throws keeps its name entry but has no
        // start time. Start-time comparisons later in the scan are then skipped for that PID
        // rather than failing it.
        var processNames = new Dictionary<int, string>();
        var processStartedAt = new Dictionary<int, DateTime>();
        foreach (var p in Process.GetProcesses())
        {
            // Each Process object is disposed right after its name and start time are copied, so
            // no handles stay open for the rest of the scan.
            using (p)
            {
                try
                {
                    processNames[p.Id] = p.ProcessName;
                    processStartedAt[p.Id] = p.StartTime.ToUniversalTime();
                }
                catch { /* 프로세스 종료 경쟁 — 이름만 빠진 채로 둔다 */ }
            }
        }
        // The timer is optional. Each Mark closes a named phase ("processes", "windowsDesktops",
        // "markers", ...), so the phase order in the log follows this method's order.
        timer?.Mark("processes");

        // ── PID별 WindowsTerminal 윈도우 인덱스 구축 ──
        var wtHwnds = new Dictionary<int, nint>();
        // Keyed by owning PID. If one terminal process owns several windows, the last enumerated
        // window overwrites the others. The map is only ever used to ask whether a PID owns a
        // terminal window, so that overwrite does not matter.
        foreach (var h in Win32Api.EnumWtWindows())
        {
            Win32Api.GetWindowThreadProcessId(h, out var pid);
            wtHwnds[(int)pid] = h;
        }

        // ── 가상 데스크톱 정보 수집 ──
        var vdService = new VirtualDesktopService();
        var desktopLabels = new Dictionary<Guid, string>();
        // Unnamed desktops get a 1-based positional label. For example, an unnamed third desktop
        // (di = 2) becomes "Desktop 3".
        var allDesktops = vdService.GetAllDesktops();
        for (int di = 0; di < allDesktops.Count; di++)
        {
            var (guid, name) = allDesktops[di];
            desktopLabels[guid] = string.IsNullOrWhiteSpace(name) ? $"Desktop {di + 1}" : name;
        }
        var currentDesktopId = vdService.GetCurrentDesktopId();

        // ── 현재 모든 WT 윈도우 → 데스크톱 ID 그룹핑 ──
        var hwndsByDesktop = new Dictionary<Guid, List<nint>>();
        // Windows whose desktop cannot be resolved end up under Guid.Empty. Every later lookup
        // skips Guid.Empty, so those windows take part only in the final Win32 fallback.
        foreach (var hwnd in Win32Api.EnumWtWindows())
        {
            var deskId = vdService.GetWindowDesktopId(hwnd);
            if (!hwndsByDesktop.TryGetValue(deskId, out var hwndList))
                hwndsByDesktop[deskId] = hwndList = new List<nint>();
            hwndList.Add(hwnd);
        }
        timer?.Mark("windowsDesktops");

        // ── Ixronex 마커 파일 수집 ──
        var tabsDir = Path.Combine(Path.GetTempPath(), "ixronex-tabs");
        try
        {
            // Recovery runs before the folder is read, so markers it recreates are picked up in
            // this same scan. A failure here is only logged, and the scan continues with whatever
            // markers already exist.
            TabMarkerRecovery.RecoverMissing(tabsDir, processMap, processNames, processStartedAt, IsWindowsTerminalPid);
        }
        catch (Exception ex)
        {
            LogService.Log("TerminalMonitor", "[marker-recovered] scan failed: " + ex.Message);
        }

        // Markers are grouped by the parent PID of their shell, taken from processMap, which maps
        // each PID to its parent. That parent is expected to be a terminal process that owns a
        // window.
        var markersByWtPid = new Dictionary<int, List<(string TabId, TabMarker Meta, int ClaudePid)>>();
        var processSourceByTabId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var structuredProcessSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var processIdentityByTabId = new Dictionary<string, TerminalProcessIdentity>(StringComparer.OrdinalIgnoreCase);
        // Captured by the local function IsAdoptableToolPid. It is reset for every marker before
        // any adoption check, so one marker's creation time never constrains the next marker.
        DateTime? markerCreatedAt = null;

        if (Directory.Exists(tabsDir))
        {
            foreach (var iMetaFile in Directory.GetFiles(tabsDir, "*.json"))
            {
                try
                {
                    var tid = Path.GetFileNameWithoutExtension(iMetaFile);

                    var json = File.ReadAllText(iMetaFile, Encoding.UTF8);
                    // A marker that is empty or has no '{' is treated as corrupt. It is deleted
                    // together with its sidecars. A file that has a brace but fails to parse
                    // throws instead, and the outer catch leaves that file on disk.
                    if (string.IsNullOrWhiteSpace(json) || json.IndexOf('{') < 0)
                    {
                        try { File.Delete(iMetaFile); }
                        catch { }

                        DeleteTabSidecars(tabsDir, tid);

                        LogService.Log(
                            "TerminalMonitor",
                            $"[marker-gone] tid={tid} reason=corrupt action=deleted");

                        continue;
                    }

                    // A marker that deserializes to null or has no positive shell PID is skipped
                    // but not deleted.
                    var meta = JsonSerializer.Deserialize<TabMarker>(json, s_markerJso);

                    if (meta is null || meta.PsPid <= 0)
                        continue;

                    // The shell PID is absent from the snapshot. ShouldDeleteMarker decides
                    // between deleting now and only marking the marker suspect. Either way the
                    // marker yields no row in this scan.
                    if (!processMap.ContainsKey(meta.PsPid))
                    {
                        if (ShouldDeleteMarker(meta, processMap))
                        {
                            try { File.Delete(iMetaFile); }
                            catch { }

                            DeleteTabSidecars(tabsDir, tid);
                            LogService.Log(
                                "TerminalMonitor",
                                $"[marker-gone] tid={tid} kind={meta.Kind} repo={meta.Repo} " +
                                $"psPid={meta.PsPid} suspect={meta.SuspectCount} " +
                                $"lastConfirmed={meta.LastConfirmedUtc} action=deleted");
                            continue;
                        }

                        // The suspect message is logged only while SuspectCount is still 0, which
                        // keeps repeated scans of a dead shell from logging the same line every
                        // time.
                        if (meta.SuspectCount == 0)
                        {
                            LogService.Log(
                                "TerminalMonitor",
                                $"[marker-gone] tid={tid} kind={meta.Kind} repo={meta.Repo} " +
                                $"psPid={meta.PsPid} reason=shell-process-missing action=suspect " +
                                $"(삭제까지 suspect≥5 + {MarkerDeleteStaleAge.TotalMinutes:0}분 경과 필요)");
                        }
                        UpdateMarkerSuspect(iMetaFile, meta, false);

                        continue;
                    }

                    // The shell is alive. A marker that was suspect, or has never been confirmed,
                    // is updated through the recovery-logging path. The other calls in this loop
                    // pass false instead.
                    if (meta.SuspectCount > 0 ||
                        string.IsNullOrEmpty(meta.LastConfirmedUtc))
                    {
                        UpdateMarkerSuspect(iMetaFile, meta, logRecovery: true);
                    }

                    DateTime? markerShellStart = null;

                    if (!string.IsNullOrEmpty(meta.ShellStartedAt) &&
                        DateTime.TryParse(
                            meta.ShellStartedAt,
                            null,
                            System.Globalization.DateTimeStyles.RoundtripKind,
                            out var markerShellStartRaw))
                    {
                        markerShellStart = markerShellStartRaw.ToUniversalTime();
                    }

                    // Guards against PID reuse. If the marker recorded a shell start time and it
                    // disagrees with the running process's start time, the PID now belongs to
                    // another process. The marker is then handled like a missing shell. If either
                    // time is unknown, the check is skipped.
                    if (markerShellStart.HasValue &&
                        processStartedAt.TryGetValue(meta.PsPid, out var actualShellStart) &&
                        !ProcessStartMatches(markerShellStart, actualShellStart))
                    {
                        UpdateMarkerSuspect(iMetaFile, meta, false);
                        continue;
                    }

                    var claudePid = 0;

                    // 구조화 프로세스 sidecar(.process)는 shell·tool PID와 각 생성 시각을 기록한다.
                    // 같은 tid·같은 shell PID이고 생성 시각까지 일치할 때만 tool PID를 채택한다.
                    var processSidecarPath = Path.Combine(tabsDir, tid + ".process");

                    if (File.Exists(processSidecarPath))
                    {
                        // A sidecar that fails to parse gives a null identity, and both checks
                        // below then fall through to the legacy path.
                        var processIdentity = ParseProcessIdentity(File.ReadAllText(processSidecarPath, Encoding.UTF8));

                        // The sidecar is counted as seen once its terminal id and shell PID match,
                        // even if the tool checks below fail. The row later reports Exited rather
                        // than Unknown when no tool PID survives.
                        if (processIdentity != null &&
                            string.Equals(processIdentity.TerminalId, tid, StringComparison.OrdinalIgnoreCase) &&
                            processIdentity.ShellPid == meta.PsPid)
                        {
                            structuredProcessSeen.Add(tid);
                        }

                        // Every link must hold before the tool PID is adopted. The shell's actual
                        // parent must equal the recorded terminal PID, unless none was recorded
                        // (≤0). The shell start time and the tool start time must both match the
                        // running processes. Only this path records a process identity, which is
                        // the key for the activity cache and asking lookups further down.
                        if (processIdentity != null &&
                            string.Equals(processIdentity.TerminalId, tid, StringComparison.OrdinalIgnoreCase) &&
                            processIdentity.ShellPid == meta.PsPid &&
                            processMap.TryGetValue(processIdentity.ShellPid, out var shellParentPid) &&
                            (processIdentity.WindowsTerminalPid <= 0 || processIdentity.WindowsTerminalPid == shellParentPid) &&
                            processStartedAt.TryGetValue(processIdentity.ShellPid, out var actualShellStartForSidecar) &&
                            ProcessStartMatches(processIdentity.ShellStartedAt, actualShellStartForSidecar) &&
                            processStartedAt.TryGetValue(processIdentity.ToolPid, out var actualToolStartForSidecar) &&
                            ProcessStartMatches(processIdentity.ToolStartedAt, actualToolStartForSidecar))
                        {
                            claudePid = processIdentity.ToolPid;

                            processSourceByTabId[tid] = "process-sidecar";
                            processIdentityByTabId[tid] = processIdentity;
                        }
                    }

                    // 구조화 sidecar가 없으면 legacy .pid 경로로 폴백 (값은 같은 tool pid).
                    var pidPath = Path.Combine(tabsDir, tid + ".pid");
                    // The legacy .pid file is read only when the structured sidecar gave nothing,
                    // and it carries no start times. The adoption checks after it are its only
                    // validation.
                    if (claudePid == 0 && File.Exists(pidPath) &&
                        int.TryParse(File.ReadAllText(pidPath).Trim(), out var legacyPid))
                    {
                        claudePid = legacyPid;
                        processSourceByTabId[tid] = "legacy-pid";
                    }

                    // 생성 시각: marker.CreatedAt을 UTC로 환산해 검증에 사용.
                    markerCreatedAt = null;
                    // Parsed with RoundtripKind and converted to UTC, so a tool that started
                    // before the marker existed is rejected. Example: marker created at 10:00:05Z
                    // and candidate started at 09:59:58Z gives the comparison toolStarted >=
                    // markerCreatedAt as false, so the candidate is dropped.
                    if (!string.IsNullOrEmpty(meta.CreatedAt) &&
                        DateTime.TryParse(meta.CreatedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var created))
                        markerCreatedAt = created.ToUniversalTime();

                    // 후보가 검증을 통과하고 shell PID 자식 트리 안에 있을 때만 채택.
                    if (!IsAdoptableToolPid(claudePid) || !IsDescendantOf(claudePid, meta.PsPid, processMap))
                        claudePid = 0;

                    // If no recorded PID survives, the shell's process tree is searched instead. A
                    // result from the tree must pass the same adoption test, and it is tagged
                    // "process-tree".
                    if (claudePid == 0)
                    {
                        var adopted = FindManagedDescendant(meta.PsPid, processMap, processNames);
                        if (IsAdoptableToolPid(adopted)) { claudePid = adopted; processSourceByTabId[tid] = "process-tree"; }
                    }

                    // If the shell's parent is not a process that owns a terminal window, the
                    // marker is marked suspect and gets no row.
                    if (processMap.TryGetValue(meta.PsPid, out var markerWtPid))
                    {
                        if (!wtHwnds.ContainsKey(markerWtPid))
                        {
                            UpdateMarkerSuspect(iMetaFile, meta, false);
                            continue;
                        }

                        if (!markersByWtPid.TryGetValue(markerWtPid, out var markerList))
                            markersByWtPid[markerWtPid] = markerList = new List<(string TabId, TabMarker Meta, int ClaudePid)>();
                        // Markers accumulate in file enumeration order. That order decides which
                        // marker claims a shared UIA title first when several could match.
                        markerList.Add((tid, meta, claudePid));
                    }
                }
                catch { }
            }
        }
        // An exception anywhere in a marker's processing silently skips that marker; the other
        // markers are unaffected.
        timer?.Mark("markers");

        // ── UIA로 WT 창별 탭 제목 수집 ──
        var wtUiaTabs = new Dictionary<nint, Queue<(string Title, ClaudeTabState State)>>();
        // Only UIA windows that were also found by Win32 enumeration and mapped to a desktop are
        // used. Other UIA windows are ignored, so UIA never adds a window the desktop grouping
        // does not know about.
        var knownHwnds = hwndsByDesktop.Values.SelectMany(hwnds => hwnds).ToHashSet();
        try
        {
            foreach (var window in UiaClient.FindTerminalWindows())
            {
                try
                {
                    var windowHwnd = window.Hwnd;
                    if (!knownHwnds.Contains(windowHwnd))
                        continue;

                    var windowTabs = new Queue<(string Title, ClaudeTabState State)>();
                    // Titles are queued in UIA order, with their state derived from the title
                    // text. Blank titles are dropped. These queues are the shared pool that
                    // markers, and later the unowned rows, consume.
                    foreach (var uiaTabTitle in UiaClient.GetTabTitles(window))
                    {
                        if (!string.IsNullOrWhiteSpace(uiaTabTitle))
                            windowTabs.Enqueue((uiaTabTitle, GetClaudeState(uiaTabTitle)));
                    }
                    // A window with no usable titles gets no queue. It then counts as having no
                    // UIA coverage in the per-desktop counts and falls through to the Win32 title
                    // paths.
                    if (windowTabs.Count > 0)
                        wtUiaTabs[windowHwnd] = windowTabs;
                }
                catch (Exception ex) when (UiaClient.IsElementNotAvailable(ex))
                {
                }
            }
        }
        catch (Exception ex)
        {
            // If the whole UIA walk fails, it is logged and the scan continues. Markers then
            // depend on Win32 titles, sidecars or RPC for their window and state.
            LogService.Error("TerminalMonitor.GetDesktopTerminals.UIA", ex);
        }
        LogUiaScanCoverage(knownHwnds, wtUiaTabs, hwndsByDesktop, currentDesktopId);
        timer?.Mark("uiaWalk");

        var result = new List<DesktopTerminalInfo>();

        // ── 고아 세션 판정용 데스크톱별 UIA 창/탭/마커 수 ──
        var orphanDeskUiaTabs = new Dictionary<Guid, int>();
        var orphanDeskUiaWindows = new Dictionary<Guid, int>();
        // These per-desktop counts are taken before any marker consumes titles, so the orphan
        // detector sees the full UIA coverage of each desktop.
        foreach (var (deskGuid, deskWindowList) in hwndsByDesktop)
        {
            var deskTabCount = 0;
            var deskWindowCount = 0;
            foreach (var deskWindow in deskWindowList)
            {
                if (wtUiaTabs.TryGetValue(deskWindow, out var deskWindowTabs))
                {
                    deskWindowCount++;
                    deskTabCount += deskWindowTabs.Count;
                }
            }
            orphanDeskUiaTabs[deskGuid] = deskTabCount;
            orphanDeskUiaWindows[deskGuid] = deskWindowCount;
        }
        // Markers are counted per desktop parsed from InstanceId, across all terminal processes.
        // Markers with no parsable desktop share the Guid.Empty bucket.
        var orphanDeskMarkers = markersByWtPid
            .SelectMany(kv => kv.Value)
            .GroupBy(m => ParseDesktopId(m.Meta.InstanceId))
            .ToDictionary(g => g.Key, g => g.Count());
        var orphanObservations = new List<OrphanSessionDetector.Observation>();
        // Holds windows already handed to a marker through an activity-bearing title or the
        // unique-window fallback, so one such window never feeds two markers.
        var claimedWin32AgentActivity = new HashSet<nint>();

        foreach (var (wtPid, wtMarkers) in markersByWtPid)
        {
            foreach (var (tabId, meta, claudePid) in wtMarkers)
            {
                // The tab's desktop comes from the marker's InstanceId, not from any window. An
                // unknown desktop (Guid.Empty) is reported as current, but it disables every
                // window-matching strategy below.
                var tabDesktopId = ParseDesktopId(meta.InstanceId);
                var isCurrentDesktop = tabDesktopId == Guid.Empty || tabDesktopId == currentDesktopId;
                var desktopName = tabDesktopId != Guid.Empty && desktopLabels.TryGetValue(tabDesktopId, out var deskLabel)
                    ? deskLabel
                    : "";

                var diagDeskWindows = 0;
                var diagDeskProcWindows = 0;
                var diagDeskUiaWindows = 0;
                var diagDeskUiaTabs = 0;
                var diagDeskMarkers = 0;
                // These counts exist only for the agent diagnostic log. They count this terminal
                // process's windows and the UIA coverage on the marker's desktop.
                if (meta.Kind == "agent")
                {
                    diagDeskMarkers = wtMarkers.Count(m => ParseDesktopId(m.Meta.InstanceId) == tabDesktopId);
                    if (tabDesktopId != Guid.Empty && hwndsByDesktop.TryGetValue(tabDesktopId, out var diagHwnds))
                    {
                        diagDeskWindows = diagHwnds.Count;
                        foreach (var diagHwnd in diagHwnds)
                        {
                            Win32Api.GetWindowThreadProcessId(diagHwnd, out var diagPid);
                            if ((int)diagPid == wtPid)
                                diagDeskProcWindows++;
                            if (wtUiaTabs.TryGetValue(diagHwnd, out var diagQueue))
                            {
                                diagDeskUiaWindows++;
                                diagDeskUiaTabs += diagQueue.Count;
                            }
                        }
                    }
                }

                nint tabHwnd = nint.Zero;
                Queue<(string Title, ClaudeTabState State)>? uiaQ = null;
                bool titleMatched = false;
                var matchSource = "";

                // Strategy 1 looks for a UIA tab on the marker's desktop whose title matches the
                // marker. The first window in order, and the first matching tab in it, win. The
                // matched entry is pulled out of the shared queue. Example: queue [A, B, C]
                // matching B leaves uiaQ = [B] and the window queue [A, C], so no other marker or
                // unowned row sees B.
                if (!string.IsNullOrEmpty(meta.TabTitle) &&
                    tabDesktopId != Guid.Empty &&
                    hwndsByDesktop.TryGetValue(tabDesktopId, out var deskHwnds2))
                {
                    foreach (var deskHwnd in deskHwnds2)
                    {
                        if (!wtUiaTabs.TryGetValue(deskHwnd, out var deskQueue) || deskQueue.Count == 0)
                            continue;

                        var markerArray = deskQueue.ToArray();
                        var markerIndex = -1;
                        for (int mi = 0; mi < markerArray.Length; mi++)
                        {
                            if (MatchesMarkerTitle(markerArray[mi].Title, meta.TabTitle, meta.Repo, meta.Kind))
                            {
                                markerIndex = mi;
                                break;
                            }
                        }

                        if (markerIndex >= 0)
                        {
                            tabHwnd = deskHwnd;
                            titleMatched = true;
                            matchSource = "uia-title";

                            uiaQ = new Queue<(string Title, ClaudeTabState State)>();
                            uiaQ.Enqueue(markerArray[markerIndex]);
                            var remainder = new Queue<(string Title, ClaudeTabState State)>();
                            for (int mi = 0; mi < markerArray.Length; mi++)
                                if (mi != markerIndex)
                                    remainder.Enqueue(markerArray[mi]);
                            wtUiaTabs[deskHwnd] = remainder;
                            break;
                        }
                    }
                }

                // Strategy 2 matches against the Win32 window title, which is the window's active
                // tab, and leaves the title unconsumed. uiaQ here is the window's own shared
                // queue. The Dequeue further down therefore removes that window's first remaining
                // UIA entry, which may not be the matched tab.
                if (!titleMatched && tabDesktopId != Guid.Empty && hwndsByDesktop.TryGetValue(tabDesktopId, out var wtWindows))
                {
                    foreach (var winHwnd in wtWindows)
                    {
                        var winTitle = Win32Api.GetWindowTitle(winHwnd);

                        if (MatchesMarkerTitle(winTitle, meta.TabTitle, meta.Repo, meta.Kind))
                        {
                            // 활동 상태를 가진 agent 창 제목은 한 마커만 차지한다.
                            if (!(string.Equals(meta.Kind, "agent", StringComparison.Ordinal) &&
                                  GetClaudeState(winTitle) != ClaudeTabState.None) ||
                                claimedWin32AgentActivity.Add(winHwnd))
                            {
                                tabHwnd = winHwnd;
                                titleMatched = true;
                                matchSource = "win32-title";
                                wtUiaTabs.TryGetValue(winHwnd, out uiaQ);
                                break;
                            }
                        }
                    }
                }

                // Strategy 3 looks at windows of this terminal process on the marker's desktop.
                // Their title is read only when exactly one exists. CanUseUniqueWindowFallback
                // decides from the marker count, the window count, the title state and the marker
                // type. The window must also still be unclaimed in claimedWin32AgentActivity.
                if (!titleMatched && tabDesktopId != Guid.Empty &&
                    hwndsByDesktop.TryGetValue(tabDesktopId, out var windows))
                {
                    var processWindows = windows
                        .Where(hwnd =>
                        {
                            Win32Api.GetWindowThreadProcessId(hwnd, out var windowPid);
                            return (int)windowPid == wtPid;
                        })
                        .ToList();

                    // Never select among multiple WT windows by creation time. The
                    // degraded fallback is deliberately limited to the sole visible
                    // window of this process.
                    var sameDesktopProcessMarkerCount = wtMarkers.Count(marker =>
                        ParseDesktopId(marker.Meta.InstanceId) == tabDesktopId);
                    var winTitle = processWindows.Count == 1 ? Win32Api.GetWindowTitle(processWindows[0]) : "";
                    var ownerHasClaudeState = string.Equals(meta.Kind, "agent", StringComparison.Ordinal)
                        && GetClaudeState(winTitle) != ClaudeTabState.None;
                    var isCodexMarker = string.Equals(meta.Kind, "agent", StringComparison.Ordinal) &&
                        !string.IsNullOrWhiteSpace(meta.TabTitle) &&
                        meta.TabTitle.TrimStart().StartsWith("Codex ·", StringComparison.OrdinalIgnoreCase);
                    var isLegacyMarker = string.IsNullOrEmpty(meta.Kind) ||
                        string.Equals(meta.Kind, "claude", StringComparison.Ordinal);

                    if (CanUseUniqueWindowFallback(
                            sameDesktopProcessMarkerCount,
                            processWindows.Count,
                            ownerHasClaudeState,
                            isCodexMarker || isLegacyMarker) &&
                        claimedWin32AgentActivity.Add(processWindows[0]))
                    {
                        tabHwnd = processWindows[0];
                        titleMatched = true;
                        matchSource = "unique-process-window";
                        // If the window yields a single UIA tab, that entry becomes this marker's
                        // one-item queue. Otherwise uiaQ is cleared, so the marker does not take
                        // the state of an arbitrary tab in that window.
                        var claimedUia = ClaimSingleUiaTabForWindow(wtUiaTabs, tabHwnd);

                        if (claimedUia is not null)
                        {
                            uiaQ = new Queue<(string Title, ClaudeTabState State)>();
                            uiaQ.Enqueue(claimedUia.Value);
                            matchSource = "unique-process-window-single-tab";
                        }
                        else
                        {
                            uiaQ = null;
                        }
                    }
                }

                // "?" marks a row with no window. Those rows are excluded when the later fallback
                // collects the windows that already have rows.
                var hwndHex = tabHwnd != nint.Zero ? $"0x{tabHwnd:X}" : "?";
                TerminalObservationConfidence observationConfidence = TerminalObservationConfidence.Unavailable;
                var codexTitleKey = !string.IsNullOrEmpty(tabId) ? "tid:" + tabId : null;
                var observedSource = "none";
                string displayTitleForResolution;
                ClaudeTabState tabState;
                ClaudeTabState observedState;

                // Branch A: a claimed UIA title gives the state directly. The window title is the
                // rename seed, the last argument is true for other desktops, and the result is
                // rated Confirmed.
                if (uiaQ != null && uiaQ.Count > 0)
                {
                    var uiaTitle = uiaQ.Dequeue().Title;
                    var renameSeed = tabHwnd != nint.Zero ? Win32Api.GetWindowTitle(tabHwnd) : "";

                    (displayTitleForResolution, tabState) = ResolveDetectedTitle(
                        meta.Kind,
                        uiaTitle,
                        renameSeed,
                        null,
                        !isCurrentDesktop);

                    tabState = ResolveCodexSpinnerState(
                        meta.TabTitle,
                        displayTitleForResolution,
                        tabState,
                        true,
                        codexTitleKey);
                    observedState = tabState;
                    observedSource = "uia";
                    observationConfidence = TerminalObservationConfidence.Confirmed;
                }
                else if (!string.IsNullOrEmpty(tabId))
                {
                    // Branch B: there is no UIA entry but the tab has an id. A title sidecar is
                    // preferred. Only without one is the tab asked over RPC, awaited one tab at a
                    // time. observedSource records where the title came from, e.g. "sidecar/12s"
                    // or "rpc/35ms".
                    var titleFromSidecar = ReadTitleSidecar(tabsDir, tabId);
                    var sidecarTitle = titleFromSidecar.HasValue ? titleFromSidecar.Value.Title : null;
                    var hasSidecarEvidence = titleFromSidecar.HasValue;
                    observedSource = titleFromSidecar.HasValue
                        ? $"sidecar/{(int)titleFromSidecar.Value.Age.TotalSeconds}s"
                        : "";

                    if (!hasSidecarEvidence)
                    {
                        var rpcSw = Stopwatch.StartNew();
                        var rpcRes = await IxronexTabService.SendToTabAsync(
                            tabId, "title", TerminalTailCharacterLimit);
                        rpcSw.Stop();
                        timer?.Sample("rpcWait", rpcSw.ElapsedMilliseconds);
                        sidecarTitle = rpcRes?.Title;
                        observedSource = rpcRes is null
                            ? "rpc-none/" + rpcSw.ElapsedMilliseconds + "ms"
                            : "rpc/" + rpcSw.ElapsedMilliseconds + "ms";
                    }

                    string? uiaTitle = null;

                    // sidecar/RPC 제목의 base title로 같은 데스크톱의 UIA 탭을 찾아 창을 확보한다.
                    if (tabDesktopId != Guid.Empty &&
                        hwndsByDesktop.TryGetValue(tabDesktopId, out var sidecarHwnds))
                    {
                        // The sidecar or RPC title is reduced to its base title and used to claim
                        // a UIA tab on the marker's desktop. A successful claim supplies the
                        // window and marks the title as matched.
                        var sidecarClaim = ClaimUiaTabByBaseTitle(wtUiaTabs, sidecarHwnds, GetBaseTitle(sidecarTitle ?? ""));
                        if (sidecarClaim is not null)
                        {
                            uiaTitle = sidecarClaim.Value.Title;
                            tabHwnd = sidecarClaim.Value.Window;
                            hwndHex = $"0x{sidecarClaim.Value.Window:X}";
                            titleMatched = true;
                            matchSource = hasSidecarEvidence ? "sidecar-title" : "rpc-title";
                        }
                    }

                    var win32Title = tabHwnd != nint.Zero ? Win32Api.GetWindowTitle(tabHwnd) : "";
                    (var markerDisplayTitle, var markerState) = ResolveDetectedTitle(
                        meta.Kind,
                        uiaTitle,
                        win32Title,
                        sidecarTitle,
                        false);
                    displayTitleForResolution = markerDisplayTitle;
                    // A located window with a matching title counts as identity evidence, and so
                    // does a sidecar. A title that came only over RPC does not, unless it also led
                    // to a claimed UIA tab.
                    var identityMatched = (tabHwnd != nint.Zero && titleMatched) || hasSidecarEvidence;
                    observedState = ResolveCodexSpinnerState(
                        meta.TabTitle,
                        markerDisplayTitle,
                        markerState,
                        identityMatched,
                        codexTitleKey);

                    // The activity resolver turns the observed state, identity evidence and
                    // whether a tool process is running into the final state and its confidence.
                    var resolvedActivity = TerminalActivityResolver.ResolveObservation(
                        new TerminalActivityEvidence(
                            meta.Kind,
                            observedState,
                            identityMatched,
                            claudePid > 0));

                    tabState = resolvedActivity.State;
                    observationConfidence = resolvedActivity.Confidence;
                }
                else
                {
                    // Branch C: the marker has no tab id, so only process evidence is used. The
                    // empty display title makes the row fall back to the repo name.
                    displayTitleForResolution = "";
                    tabState = ResolveActivityFromEvidence(
                        ClaudeTabState.None,
                        identityMatched: false,
                        managedProcessRunning: claudePid > 0);
                    observedState = tabState;
                }

                // Script tabs never carry an activity state, whatever their title showed.
                if (meta.Kind == "script") tabState = ClaudeTabState.None;

                // Unlike markerCreatedAt, this value keeps the parsed DateTime kind and is not
                // converted to UTC.
                DateTime? createdAt = null;
                if (!string.IsNullOrEmpty(meta.CreatedAt) &&
                    DateTime.TryParse(
                        meta.CreatedAt,
                        null,
                        System.Globalization.DateTimeStyles.RoundtripKind,
                        out var parsedCreatedAt))
                {
                    createdAt = parsedCreatedAt;
                }

                var displayTitle = string.IsNullOrEmpty(displayTitleForResolution)
                    ? meta.Repo
                    : GetBaseTitle(displayTitleForResolution);

                // The key is "tid:" plus the tab id when there is one, otherwise the display
                // title. Hysteresis, state timestamps and GetStateAt all share this key across
                // scans.
                var stateKey = !string.IsNullOrEmpty(tabId) ? "tid:" + tabId : displayTitle;

                // 관찰이 불확실하면 직전에 확정된 상태를 캐시에서 복원해 기준으로 삼는다.
                var restoredFromCache = false;
                // Restore runs only when the state is Unknown and a verified process identity
                // exists. TryRestore is given the instance id and that identity. A restored entry
                // seeds the last confirmed state, so hysteresis below can carry it forward.
                if (tabState == ClaudeTabState.Unknown &&
                    processIdentityByTabId.TryGetValue(tabId, out var restoreIdentity) &&
                    TerminalActivityStateCache.TryRestore(tabId, meta.InstanceId, restoreIdentity, out var restoredEntry))
                {
                    SeedLastConfirmed(stateKey, restoredEntry.State, restoredEntry.ConfirmedAt);
                    restoredFromCache = true;
                }

                var stateBeforeHysteresis = tabState;
                // The third argument is true when a tool process runs but no window was found. If
                // hysteresis replaces the state with a real one, the confidence shows whether it
                // came from the cache (Restored) or from memory (Retained).
                tabState = ApplyHysteresis(stateKey, tabState, claudePid > 0 && tabHwnd == nint.Zero);
                if (tabState != stateBeforeHysteresis &&
                    tabState != ClaudeTabState.None &&
                    tabState != ClaudeTabState.Unknown)
                {
                    observationConfidence = restoredFromCache
                        ? TerminalObservationConfidence.Restored
                        : TerminalObservationConfidence.Retained;
                }

                // Claude `asking` lifecycle: hook 파일이 현재 tool 프로세스의 것일 때만 Asking으로 본다.
                var isClaudeMarker = meta.Kind is "claude" or "";
                var askingActive = false;
                if (isClaudeMarker && claudePid > 0)
                {
                    // The tool start time comes only from a verified sidecar identity. It is
                    // passed so that hook files left by an earlier tool process can be rejected.
                    DateTime? toolStartedUtc =
                        processIdentityByTabId.TryGetValue(tabId, out var askingIdentity)
                            ? askingIdentity.ToolStartedAt?.ToUniversalTime()
                            : null;
                    var claudeAsking = ClaudeAskingHooks.TryRead(
                        tabsDir,
                        tabId,
                        toolStartedUtc,
                        DateTime.UtcNow);

                    if (claudeAsking is not null)
                    {
                        // The shared set is locked because it is static. Add succeeds only on the
                        // first detection for a tab, so the asking line is logged once per
                        // episode. The question is cut to 60 characters plus an ellipsis.
                        var askingHooks = s_askingHookTabs;
                        lock (askingHooks)
                        {
                            if (askingHooks.Add(tabId))
                            {
                                LogService.Log("AskingHooks",
                                    $"[asking] tid={tabId} repo={meta.Repo} source={claudeAsking.Source} was={tabState} " +
                                    $"q={(claudeAsking.Question.Length > 60 ? claudeAsking.Question[..60] + "…" : claudeAsking.Question)}");
                            }
                        }
                        tabState = ClaudeTabState.Asking;
                        observationConfidence = TerminalObservationConfidence.Confirmed;
                        askingActive = true;
                    }
                }

                // When the tab is no longer asking, its entry is removed. The clear message is
                // logged only if the tab had been marked.
                if (!askingActive)
                {
                    var askingHooks = s_askingHookTabs;
                    lock (askingHooks)
                    {
                        if (askingHooks.Remove(tabId))
                            LogService.Log("AskingHooks", $"[asking-clear] tid={tabId} now={tabState}");
                    }
                }

                UpdateDesktopStateTimes(stateKey, tabState, createdAt);

                // Persist only a present confirmed observation. Missing identity
                // or Unknown must never delete an acknowledged state.
                if (observedState is not (ClaudeTabState.None or ClaudeTabState.Unknown) &&
                    processIdentityByTabId.TryGetValue(tabId, out var activePersistIdentity))
                {
                    TerminalActivityStateCache.Confirm(
                        tabId,
                        meta.InstanceId,
                        activePersistIdentity,
                        observedState);
                }
                else if (ShouldInvalidatePersistedActivity(
                             meta.Kind,
                             observedState,
                             presenceConfirmed: tabHwnd != nint.Zero && titleMatched)
                         && processIdentityByTabId.TryGetValue(tabId, out var resetPersistIdentity))
                {
                    TerminalActivityStateCache.Invalidate(
                        tabId,
                        meta.InstanceId,
                        resetPersistIdentity);
                }

                // ProcessState is Running when a tool PID was adopted or the tab is a script. It
                // is Exited when a matching structured sidecar was seen but no tool survived, and
                // Unknown otherwise. UiState is Attached only when a window was found by a title
                // match.
                result.Add(new DesktopTerminalInfo(
                    WtHwndHex: hwndHex,
                    WtWindowPid: wtPid,
                    IsCurrentDesktop: isCurrentDesktop,
                    DesktopName: desktopName,
                    DesktopId: tabDesktopId != Guid.Empty ? tabDesktopId.ToString("N") : "",
                    TabId: tabId,
                    TabTitle: displayTitleForResolution,
                    BaseTitle: displayTitle,
                    State: tabState,
                    Repo: meta.Repo,
                    PsPid: meta.PsPid,
                    ClaudePid: claudePid,
                    InstanceId: meta.InstanceId,
                    IxronexOwned: true,
                    ChangedAt: GetStateAt(stateKey, tabState),
                    CreatedAt: createdAt,
                    Kind: meta.Kind,
                    ProcessState: (claudePid > 0 || meta.Kind == "script")
                        ? TerminalProcessState.Running
                        : structuredProcessSeen.Contains(tabId)
                            ? TerminalProcessState.Exited
                            : TerminalProcessState.Unknown,
                    UiState: (tabHwnd != nint.Zero && titleMatched)
                        ? TerminalUiState.Attached
                        : TerminalUiState.Detached,
                    StateSource: matchSource,
                    Confidence: observationConfidence,
                    Role: meta.Role,
                    ScriptName: meta.ScriptName,
                    ShellCount: CountRunningShells(claudePid, processMap, processNames, processStartedAt)));

                // Orphan checks need both a tab id and a known desktop. The desktop counts passed
                // in were taken before any title was consumed.
                if (!string.IsNullOrEmpty(tabId) && tabDesktopId != Guid.Empty)
                {
                    orphanObservations.Add(new OrphanSessionDetector.Observation(
                        tabId,
                        meta.Repo,
                        meta.Kind,
                        tabDesktopId.ToString("N"),
                        desktopName,
                        meta.PsPid,
                        claudePid,
                        displayTitle,
                        tabHwnd != nint.Zero && titleMatched,
                        isCurrentDesktop,
                        orphanDeskUiaWindows.GetValueOrDefault(tabDesktopId),
                        orphanDeskUiaTabs.GetValueOrDefault(tabDesktopId),
                        orphanDeskMarkers.GetValueOrDefault(tabDesktopId)));
                }

                // Agent markers get one diagnostic line that gathers process source, match path,
                // observation source and the per-desktop counts.
                if (meta.Kind == "agent")
                {
                    var agentDiag = new AgentScanDiag(
                        meta.Repo,
                        tabId,
                        meta.Kind,
                        desktopName,
                        tabDesktopId,
                        isCurrentDesktop,
                        wtPid,
                        meta.PsPid,
                        claudePid,
                        claudePid > 0
                            ? processSourceByTabId.GetValueOrDefault(tabId, "process")
                            : titleMatched ? "ui-title" : "unknown",
                        claudePid > 0
                            ? "running"
                            : structuredProcessSeen.Contains(tabId) ? "exited" : "unknown",
                        hwndHex,
                        matchSource,
                        observedSource,
                        uiaQ != null,
                        diagDeskWindows,
                        diagDeskProcWindows,
                        diagDeskUiaWindows,
                        diagDeskUiaTabs,
                        diagDeskMarkers,
                        observedState,
                        tabState,
                        displayTitleForResolution,
                        stateKey);
                    LogAgentScan(in agentDiag);
                }

                if (meta.Kind == "script")
                {
                    // Only the first eight hex digits of the desktop id are logged; an empty
                    // desktop prints as all zeros.
                    var deskIdText = tabDesktopId.ToString("N");
                    LogService.Log("TerminalMonitor",
                        $"[script-marker] tid={tabId} kind={meta.Kind} " +
                        $"markerTabTitle='{meta.TabTitle}' baseTitle='{displayTitle}' tabTitle='{displayTitleForResolution}' " +
                        $"hwnd={hwndHex} desk='{desktopName}'/{deskIdText.Substring(0, Math.Min(8, deskIdText.Length))} " +
                        $"titleMatched={titleMatched} uiaQConsumed={uiaQ != null} state={tabState}");
                }
            }
        }

        // Orphans are removed only after the loop. By then they have already consumed their UIA
        // titles, so those tabs do not reappear below as unowned rows.
        var orphanTabIds = OrphanSessionDetector.Evaluate(orphanObservations, DateTime.UtcNow);
        if (orphanTabIds.Count > 0)
            result.RemoveAll(r => orphanTabIds.Contains(r.TabId));
        timer?.Mark("ownedTabs");

        // Used only to name the colliding marker's kind in the section-6 log; the first row per
        // base title wins.
        var ownedBaseTitleToKind = result
            .Where(r => r.IxronexOwned && !string.IsNullOrEmpty(r.BaseTitle))
            .GroupBy(r => r.BaseTitle)
            .ToDictionary(g => g.Key, g => g.First().Kind);
        // Two indexes: all rows guard the UIA pass, and only marker rows guard the Win32 pass.
        // TryConsumeOwnedTitle matches on desktop and base title and uses up the entry it matches.
        var ownedBaseTitleToHwndIndex =
            BuildOwnedBaseTitleIndex(result, markerRowsOnly: false);
        var markerOwnedBaseTitleToHwndIndex =
            BuildOwnedBaseTitleIndex(result, markerRowsOnly: true);

        // ── 마커에 귀속되지 않은 UIA 탭을 비소유 행으로 추가 ──
        foreach (var (hwnd, tabs) in wtUiaTabs)
        {
            // Each remaining UIA entry becomes an unowned row unless it collides with an owned
            // title on the same desktop. The queues are drained in the process.
            Win32Api.GetWindowThreadProcessId(hwnd, out var winPid);
            var hwndHex = $"0x{hwnd:X}";
            while (tabs.Count > 0)
            {
                var (tabTitle, state) = tabs.Dequeue();
                var baseTitle = GetBaseTitle(tabTitle);
                if (TryConsumeOwnedTitle(
                        ownedBaseTitleToHwndIndex,
                        DesktopIdOf(hwnd),
                        baseTitle))
                {
                    ownedBaseTitleToKind.TryGetValue(baseTitle, out var existingKind);
                    LogService.Log("TerminalMonitor",
                        $"[section6-collision] baseTitle='{baseTitle}' uiaTitle='{tabTitle}' " +
                        $"hwnd={hwndHex} markerKind='{existingKind}' uiaState={state} " +
                        $"→ 소유 마커와 같은 탭이라 비소유 중복 추가를 건너뜀");
                    continue;
                }

                result.Add(new DesktopTerminalInfo(
                    WtHwndHex: hwndHex,
                    WtWindowPid: (int)winPid,
                    IsCurrentDesktop: IsOnCurrentDesktop(hwnd),
                    DesktopName: DesktopLabelOf(hwnd),
                    DesktopId: DesktopIdOf(hwnd),
                    TabId: "",
                    TabTitle: tabTitle,
                    BaseTitle: baseTitle,
                    State: state,
                    Repo: "",
                    PsPid: 0,
                    ClaudePid: 0,
                    InstanceId: "",
                    IxronexOwned: false,
                    ChangedAt: GetStateAt(baseTitle, state),
                    CreatedAt: null,
                    Kind: "",
                    ProcessState: TerminalProcessState.Unknown,
                    UiState: TerminalUiState.Attached,
                    StateSource: "uia-observed",
                    Confidence: TerminalObservationConfidence.Unavailable,
                    Role: "plan",
                    ScriptName: "",
                    ShellCount: 0));
            }
        }
        timer?.Mark("unownedTabs");

        // ── UIA로도 잡히지 않은 WT 창은 Win32 창 제목으로 폴백 ──
        var wtHwndsNewSet = new HashSet<nint>(result.Where(r => r.WtHwndHex != "?").Select(r => new nint(Convert.ToInt64(r.WtHwndHex, 16))));
        var nameSbNew = new StringBuilder(MaxStateCacheEntries);

        foreach (var hwnd in Win32Api.EnumWtWindows())
        {
            if (!wtHwndsNewSet.Contains(hwnd))
            {
                // The builder is reused for every window, and its Capacity is passed as the
                // maximum length of the title read.
                nameSbNew.Clear();
                Win32Api.GetWindowText(hwnd, nameSbNew, nameSbNew.Capacity);
                var winTitle = nameSbNew.ToString();
                Win32Api.GetWindowThreadProcessId(hwnd, out var winPid);

                var baseTitle = GetBaseTitle(winTitle);
                var windowDesktopId = DesktopIdOf(hwnd);
                if (TryConsumeOwnedTitle(
                        markerOwnedBaseTitleToHwndIndex,
                        windowDesktopId,
                        baseTitle))
                {
                    LogService.Log("TerminalMonitor",
                        $"[section7-collision] baseTitle='{baseTitle}' windowTitle='{winTitle}' " +
                        $"hwnd=0x{hwnd:X} desk={DesktopLabelOf(hwnd)} → 소유 마커와 같은 탭이라 비소유 중복 추가를 건너뜀");
                    continue;
                }

                // Rows from this fallback are always reported as not on the current desktop, have
                // no change time, and take their state from the window title alone.
                result.Add(new DesktopTerminalInfo(
                    WtHwndHex: $"0x{hwnd:X}",
                    WtWindowPid: (int)winPid,
                    IsCurrentDesktop: false,
                    DesktopName: DesktopLabelOf(hwnd),
                    DesktopId: windowDesktopId,
                    TabId: "",
                    TabTitle: winTitle,
                    BaseTitle: baseTitle,
                    State: GetClaudeState(winTitle),
                    Repo: "",
                    PsPid: 0,
                    ClaudePid: 0,
                    InstanceId: "",
                    IxronexOwned: false,
                    ChangedAt: null,
                    CreatedAt: null,
                    Kind: "",
                    ProcessState: TerminalProcessState.Unknown,
                    UiState: TerminalUiState.Attached,
                    StateSource: "win32-title-fallback",
                    Confidence: TerminalObservationConfidence.Unavailable,
                    Role: "plan",
                    ScriptName: "",
                    ShellCount: 0));
            }
        }

        // Desktop-level reconciliation runs on the full list, and only that reconciled list is
        // written to the identity cache and returned.
        var filteredResult = ReconcileDesktopAggregateActivity(result);
        TerminalIdentityCache.Upsert(filteredResult);
        return filteredResult;

        // These local functions read the scan's snapshots. IsWindowsTerminalPid is also passed to
        // marker recovery, so recovery sees the same window index as this scan.
        bool IsWindowsTerminalPid(int pid) => wtHwnds.ContainsKey(pid);

        // A candidate must be positive and present in the name snapshot. The start-time test
        // applies only when both the marker creation time and the process start time are known. If
        // either is missing, the candidate passes.
        bool IsAdoptableToolPid(int pid)
        {
            if (pid <= 0 || !processNames.ContainsKey(pid))
                return false;
            return markerCreatedAt is null ||
                   !processStartedAt.TryGetValue(pid, out var toolStarted) ||
                   toolStarted >= markerCreatedAt.Value;
        }

        // Unlike the marker paths, these helpers ask the virtual desktop service for the window's
        // current desktop on every call rather than reading hwndsByDesktop.
        string DesktopLabelOf(nint window) =>
            desktopLabels.TryGetValue(vdService.GetWindowDesktopId(window), out var windowLabel) ? windowLabel : "";

        string DesktopIdOf(nint window)
        {
            var windowDesk = vdService.GetWindowDesktopId(window);
            return windowDesk != Guid.Empty ? windowDesk.ToString("N") : "";
        }

        // A window whose desktop cannot be resolved is treated as current, matching how markers
        // without a desktop id are handled.
        bool IsOnCurrentDesktop(nint window)
        {
            var windowDesk = vdService.GetWindowDesktopId(window);
            return windowDesk == Guid.Empty || windowDesk == currentDesktopId;
        }
    }
}
