/*
 * Takes one snapshot of processes, Windows Terminal windows, virtual desktops, tab marker files
 * and UIA tab titles, then joins them in memory into DesktopTerminalInfo rows. Marker files drive
 * the owned rows. Each marker is checked against live process start times, linked to a tool
 * process through a .process sidecar, a .pid file or the process tree, and matched to a window by
 * UIA title, Win32 title or a unique-window fallback. Title and state come from UIA, a title
 * sidecar or a tab RPC, then pass through hysteresis and a persisted state cache. Orphan rows are
 * dropped, leftover tabs and windows become unowned rows, and the list is reconciled before it is
 * cached and returned.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Ixronex.Helpers;

namespace Ixronex.Services;

/// <summary>
/// 터미널 세션 모니터링 통합 서비스.
///
/// Windows Terminal의 모든 데스크톱 창을 스캔해 OKY가 생성한 마커 파일을
/// 매칭하고, UIA 트리에서 탭 타이틀을 읽어 활동/완료 상태를 도출한다.
/// 마커·sidecar·프로세스 정보는 한 번의 스냅샷으로 수집한 뒤 메모리에서 join한다.
/// </summary>
public partial class TerminalMonitorService : IDisposable
{
    /// <summary>
    /// Builds one snapshot of every terminal tab for one refresh. Tabs with an IXRONEX marker are
    /// listed first, then UIA tabs that no marker claimed, then Windows Terminal windows still
    /// unlisted. The three passes share wtUiaTabs: a tab title dequeued or removed by an earlier
    /// pass never shows up again in a later one.
    /// </summary>
    public static async Task<List<DesktopTerminalInfo>> GetDesktopTerminals(IxronexTabService tabSvc = null, ScanPhaseTimer timer = null)
    {
        // 프로세스 스냅샷
        var processMap = Win32Api.BuildProcessMap();
        // Name and start time are keyed by pid. A pid can appear in processMap yet be missing here
        // when the Process query throws, and the checks below treat a missing start time as
        // "cannot compare" rather than as a mismatch.
        var processNames = new Dictionary<int, string>();
        var processStartedAt = new Dictionary<int, DateTime>();
        foreach (var proc in Process.GetProcesses())
        {
            // Each Process object holds a handle, so it is disposed right after its two values are
            // read.
            using (proc)
            {
                // StartTime can throw for exited or protected processes. Because the name is
                // stored first, such a pid keeps its name and only lacks a start time.
                try
                {
                    processNames[proc.Id] = proc.ProcessName;
                    // Start times are stored in UTC so they compare directly with the marker
                    // timestamps, which are also converted to UTC after parsing.
                    processStartedAt[proc.Id] = proc.StartTime.ToUniversalTime();
                }
                catch
                {
                }
            }
        }
        // The timer is optional. Every Mark and Sample call goes through ?. so a null timer skips
        // all phase timing.
        timer?.Mark("processes");

        // WT 창과 가상 데스크톱
        var wtHwnds = new Dictionary<int, nint>();
        foreach (var hwnd in Win32Api.EnumWtWindows())
        {
            Win32Api.GetWindowThreadProcessId(hwnd, out uint ownerPid);
            // Keyed by owner pid, so when one terminal process owns several windows the last one
            // enumerated wins. Only the keys are consulted below, as "this pid owns a terminal
            // window".
            wtHwnds[(int)ownerPid] = hwnd;
        }

        var vdService = new VirtualDesktopService();
        var desktopLabels = new Dictionary<Guid, string>();
        var desktops = vdService.GetAllDesktops();
        for (int i = 0; i < desktops.Count; i++)
        {
            var (desktopId, desktopName) = desktops[i];
            // Unnamed desktops get a 1-based label in GetAllDesktops order. For example, an
            // unnamed third desktop becomes "Desktop 3".
            desktopLabels[desktopId] = string.IsNullOrWhiteSpace(desktopName) ? $"Desktop {i + 1}" : desktopName;
        }
        // Used to flag a row as active when its desktop id is empty or equals this id.
        var currentDesktopId = vdService.GetCurrentDesktopId();

        var hwndsByDesktop = new Dictionary<Guid, List<nint>>();
        // Windows are enumerated a second time and grouped by the desktop id the virtual desktop
        // service reports for each window. All per-desktop lookups below go through this map.
        foreach (var hwnd in Win32Api.EnumWtWindows())
        {
            var deskId = vdService.GetWindowDesktopId(hwnd);
            if (!hwndsByDesktop.TryGetValue(deskId, out var deskHwnds))
            {
                hwndsByDesktop[deskId] = deskHwnds = new List<nint>();
            }
            deskHwnds.Add(hwnd);
        }
        timer?.Mark("windowsDesktops");

        // 마커 파일
        string tabsDir = IxronexTabService.TabsDir;
        try
        {
            // Runs before the marker directory is listed, so anything it restores into tabsDir is
            // read in this same scan. The callback limits it to pids that own a terminal window. A
            // failure is only logged and the scan continues.
            TabMarkerRecovery.RecoverMissing(tabsDir, processMap, processNames, processStartedAt, pid => wtHwnds.ContainsKey(pid));
        }
        catch (Exception ex)
        {
            LogService.Log("TerminalMonitor", "[marker-recovered] scan failed: " + ex.Message);
        }

        // Markers are grouped by the parent pid of their shell, which is used as the Windows
        // Terminal pid. Within a group, list order follows the file enumeration order.
        var markersByWtPid = new Dictionary<int, List<(string TabId, TabMarker Marker, int ClaudePid)>>();
        var processSourceByTabId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var structuredProcessSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Filled only from a fully validated .process sidecar. The persisted activity cache is
        // read and written only for tab ids that appear here.
        var processIdentityByTabId = new Dictionary<string, TerminalProcessIdentity>(StringComparer.OrdinalIgnoreCase);
        // Captured by IsToolProcessAlive and reassigned per marker before that function is called,
        // so the order of the reset below and the liveness checks matters.
        DateTime? markerCreatedAt = null;

        // A pid counts as alive only if it is positive and present in processMap. When both the
        // marker creation time and the process start time are known, the process must also have
        // started at or after the marker. For example, a marker created at 10:00 rejects a pid
        // whose process started at 09:59, because that pid was reused.
        bool IsToolProcessAlive(int pid)
        {
            if (pid <= 0 || !processMap.ContainsKey(pid))
                return false;
            if (markerCreatedAt is DateTime markerCreated && processStartedAt.TryGetValue(pid, out var toolStarted))
                return toolStarted >= markerCreated;
            return true;
        }

        if (Directory.Exists(tabsDir))
        {
            foreach (var markerPath in Directory.GetFiles(tabsDir, "*.json"))
            {
                // Any exception here skips only this marker and leaves its file in place. This
                // includes a JSON parse error on text that does contain '{'.
                try
                {
                    var tabId = Path.GetFileNameWithoutExtension(markerPath);
                    var json = File.ReadAllText(markerPath, Encoding.UTF8);
                    // Text that is blank or has no '{' is treated as corrupt: the marker and its
                    // sidecars are deleted and the tab is not listed.
                    if (string.IsNullOrWhiteSpace(json) || json.IndexOf('{') < 0)
                    {
                        try
                        {
                            File.Delete(markerPath);
                        }
                        catch
                        {
                        }
                        DeleteTabSidecars(tabsDir, tabId);
                        LogService.Log("TerminalMonitor", "[marker-gone] tid=" + tabId + " reason=corrupt action=deleted");
                        continue;
                    }

                    var marker = JsonSerializer.Deserialize<TabMarker>(json, s_markerJso);
                    // A marker without a positive shell pid is skipped but not deleted.
                    if (marker == null || marker.PsPid <= 0)
                        continue;

                    if (!processMap.ContainsKey(marker.PsPid))
                    {
                        // The shell is gone. ShouldDeleteMarker decides between deleting the
                        // marker with its sidecars and keeping it as a suspect for a later scan.
                        if (ShouldDeleteMarker(marker, processMap))
                        {
                            try
                            {
                                File.Delete(markerPath);
                            }
                            catch
                            {
                            }
                            DeleteTabSidecars(tabsDir, tabId);
                            LogService.Log("TerminalMonitor", $"[marker-gone] tid={tabId} kind={marker.Kind} repo={marker.Repo} " + $"psPid={marker.PsPid} suspect={marker.SuspectCount} " + $"lastConfirmed={marker.LastConfirmedUtc} action=deleted");
                            continue;
                        }
                        // Logged only on the first miss (SuspectCount 0), so a marker that stays
                        // suspect across refreshes does not repeat this line on every scan.
                        if (marker.SuspectCount == 0)
                        {
                            LogService.Log("TerminalMonitor", $"[marker-gone] tid={tabId} kind={marker.Kind} repo={marker.Repo} " + $"psPid={marker.PsPid} reason=shell-process-missing action=suspect " + $"(삭제까지 suspect≥5 + {MarkerDeleteStaleAge.TotalMinutes:0}분 경과 필요)");
                        }
                        UpdateMarkerSuspect(markerPath, marker, false);
                        continue;
                    }

                    // The shell is alive. Suspicion is cleared only when there is something to
                    // update, which avoids rewriting the marker file on every scan.
                    if (marker.SuspectCount > 0 || string.IsNullOrEmpty(marker.LastConfirmedUtc))
                    {
                        UpdateMarkerSuspect(markerPath, marker, true);
                    }

                    // 셸 pid 재사용 검사
                    DateTime? shellStartedAt = null;
                    // An unparsable or missing ShellStartedAt leaves shellStartedAt null, and the
                    // pid-reuse check below is skipped.
                    if (!string.IsNullOrEmpty(marker.ShellStartedAt) && DateTime.TryParse(marker.ShellStartedAt, null, DateTimeStyles.RoundtripKind, out var parsedShellStart))
                    {
                        shellStartedAt = parsedShellStart.ToUniversalTime();
                    }
                    // If the recorded shell start time does not match the live process with that
                    // pid, the pid now belongs to a different process. The marker is marked
                    // suspect and not listed.
                    if (shellStartedAt.HasValue && processStartedAt.TryGetValue(marker.PsPid, out var actualShellStart)
                        && !ProcessStartMatches(shellStartedAt, actualShellStart, null))
                    {
                        UpdateMarkerSuspect(markerPath, marker, false);
                        continue;
                    }

                    // 도구 프로세스: .process sidecar → .pid → 프로세스 트리
                    int claudePid = 0;
                    var processPath = Path.Combine(tabsDir, tabId + ".process");
                    if (File.Exists(processPath))
                    {
                        // The sidecar is accepted only if its terminal id equals the tab id
                        // (ignoring case) and its shell pid equals the marker's.
                        // structuredProcessSeen records this even when the tool has since exited,
                        // which later separates Exited from Unknown.
                        var identity = ParseProcessIdentity(File.ReadAllText(processPath, Encoding.UTF8));
                        bool identityMatches = identity != null
                            && string.Equals(identity.TerminalId, tabId, StringComparison.OrdinalIgnoreCase)
                            && identity.ShellPid == marker.PsPid;
                        if (identityMatches)
                        {
                            structuredProcessSeen.Add(tabId);
                        }
                        // The tool pid is taken only if all of these hold: the shell's parent is
                        // known, any recorded terminal pid equals that parent, and both the shell
                        // and tool start times match the live processes.
                        if (identityMatches
                            && processMap.TryGetValue(identity.ShellPid, out var identityWtPid)
                            && (identity.WindowsTerminalPid <= 0 || identity.WindowsTerminalPid == identityWtPid)
                            && processStartedAt.TryGetValue(identity.ShellPid, out var identityShellStart)
                            && ProcessStartMatches(identity.ShellStartedAt, identityShellStart, null)
                            && processStartedAt.TryGetValue(identity.ToolPid, out var identityToolStart)
                            && ProcessStartMatches(identity.ToolStartedAt, identityToolStart, null))
                        {
                            claudePid = identity.ToolPid;
                            processSourceByTabId[tabId] = "process-sidecar";
                            processIdentityByTabId[tabId] = identity;
                        }
                    }

                    var pidPath = Path.Combine(tabsDir, tabId + ".pid");
                    // The .pid file is consulted only when the sidecar yielded nothing. Unparsable
                    // contents are ignored.
                    if (claudePid == 0 && File.Exists(pidPath) && int.TryParse(File.ReadAllText(pidPath).Trim(), out var legacyPid))
                    {
                        claudePid = legacyPid;
                        processSourceByTabId[tabId] = "legacy-pid";
                    }

                    // Reset before the liveness checks so that one marker's creation time cannot
                    // leak into the next marker's IsToolProcessAlive call.
                    markerCreatedAt = null;
                    if (!string.IsNullOrEmpty(marker.CreatedAt) && DateTime.TryParse(marker.CreatedAt, null, DateTimeStyles.RoundtripKind, out var parsedCreatedAt))
                    {
                        markerCreatedAt = parsedCreatedAt.ToUniversalTime();
                    }

                    // A candidate from the sidecar or .pid file is dropped unless it is alive,
                    // started after the marker, and descends from this tab's shell.
                    // processSourceByTabId may keep the earlier source, but that source is read
                    // only while claudePid is positive.
                    if (!IsToolProcessAlive(claudePid) || !IsDescendantOf(claudePid, marker.PsPid, processMap))
                    {
                        claudePid = 0;
                    }
                    if (claudePid == 0)
                    {
                        // Fallback search of the shell's process tree. A result of 0, or a process
                        // that started before the marker, fails IsToolProcessAlive and leaves
                        // claudePid at 0.
                        int descendantPid = FindManagedDescendant(marker.PsPid, processMap, processNames);
                        if (IsToolProcessAlive(descendantPid))
                        {
                            claudePid = descendantPid;
                            processSourceByTabId[tabId] = "process-tree";
                        }
                    }

                    // The shell's parent pid is treated as its terminal pid. If that pid owns no
                    // terminal window, the marker is marked suspect and not listed.
                    if (processMap.TryGetValue(marker.PsPid, out var markerWtPid))
                    {
                        if (!wtHwnds.ContainsKey(markerWtPid))
                        {
                            UpdateMarkerSuspect(markerPath, marker, false);
                            continue;
                        }
                        if (!markersByWtPid.TryGetValue(markerWtPid, out var wtList))
                        {
                            markersByWtPid[markerWtPid] = wtList = new List<(string TabId, TabMarker Marker, int ClaudePid)>();
                        }
                        wtList.Add((tabId, marker, claudePid));
                    }
                }
                catch
                {
                }
            }
        }
        timer?.Mark("markers");

        // UIA 탭 타이틀
        var wtUiaTabs = new Dictionary<nint, Queue<(string Title, ClaudeTabState State)>>();
        // Only windows already found through Win32 enumeration are walked, so every UIA entry has
        // a desktop grouping.
        var knownWtHwnds = hwndsByDesktop.Values.SelectMany(hwnds => hwnds).ToHashSet();
        try
        {
            foreach (var window in UiaClient.FindTerminalWindows())
            {
                // A window that disappears mid-walk is skipped. Any other exception ends the whole
                // walk in the outer catch, keeping the windows gathered so far.
                try
                {
                    var windowHwnd = window.Hwnd;
                    if (!knownWtHwnds.Contains(windowHwnd))
                        continue;
                    var titles = new Queue<(string Title, ClaudeTabState State)>();
                    foreach (var title in UiaClient.GetTabTitles(window))
                    {
                        if (!string.IsNullOrWhiteSpace(title))
                        {
                            titles.Enqueue((title, GetClaudeState(title)));
                        }
                    }
                    // Windows with no non-blank titles get no entry, so later TryGetValue calls
                    // fail for them.
                    if (titles.Count > 0)
                    {
                        wtUiaTabs[windowHwnd] = titles;
                    }
                }
                catch (Exception ex) when (UiaClient.IsElementNotAvailable(ex))
                {
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Error("TerminalMonitor.GetDesktopTerminals.UIA", ex);
        }
        LogUiaScanCoverage(knownWtHwnds, wtUiaTabs, hwndsByDesktop, currentDesktopId);
        timer?.Mark("uiaWalk");

        var result = new List<DesktopTerminalInfo>();
        var orphanDeskUiaTabs = new Dictionary<Guid, int>();
        var orphanDeskUiaWindows = new Dictionary<Guid, int>();
        // Per-desktop UIA window and tab counts are taken before the owned pass takes tabs out of
        // the pool, so the orphan detector sees the full counts. For example, two windows with 3
        // and 2 tabs give 2 windows and 5 tabs.
        foreach (var (deskId, deskHwnds) in hwndsByDesktop)
        {
            int uiaTabCount = 0;
            int uiaWindowCount = 0;
            foreach (var hwnd in deskHwnds)
            {
                if (wtUiaTabs.TryGetValue(hwnd, out var windowTabs))
                {
                    uiaWindowCount++;
                    uiaTabCount += windowTabs.Count;
                }
            }
            orphanDeskUiaTabs[deskId] = uiaTabCount;
            orphanDeskUiaWindows[deskId] = uiaWindowCount;
        }
        var orphanDeskMarkers = markersByWtPid
            .SelectMany(kv => kv.Value)
            .GroupBy(m => ParseDesktopId(m.Marker.InstanceId))
            .ToDictionary(g => g.Key, g => g.Count());

        var orphanObservations = new List<OrphanSessionDetector.Observation>();
        // Window handles already bound by a Win32 title that shows agent activity, or by the
        // unique-window fallback. The HashSet.Add result lets each such window be bound only once,
        // so two markers cannot attach to the same window through these paths.
        var claimedWin32AgentActivity = new HashSet<nint>();

        // 소유 탭 (마커 기준)
        foreach (var (wtPid, wtMarkers) in markersByWtPid)
        {
            foreach (var (tabId, meta, claudePid) in wtMarkers)
            {
                var tabDesktopId = ParseDesktopId(meta.InstanceId);
                // A tab whose desktop id cannot be parsed counts as active.
                bool active = tabDesktopId == Guid.Empty || tabDesktopId == currentDesktopId;
                string deskName = tabDesktopId != Guid.Empty && desktopLabels.TryGetValue(tabDesktopId, out var label) ? label : "";

                int diagDeskWindows = 0;
                int diagDeskProcWindows = 0;
                int diagDeskUiaWindows = 0;
                int diagDeskUiaTabs = 0;
                int diagDeskMarkers = 0;
                // These counts feed only the agent scan log. Markers are counted within this
                // terminal pid's group only.
                if (meta.Kind == "agent")
                {
                    diagDeskMarkers = wtMarkers.Count(m => ParseDesktopId(m.Marker.InstanceId) == tabDesktopId);
                    if (tabDesktopId != Guid.Empty && hwndsByDesktop.TryGetValue(tabDesktopId, out var diagHwnds))
                    {
                        diagDeskWindows = diagHwnds.Count;
                        foreach (var hwnd in diagHwnds)
                        {
                            Win32Api.GetWindowThreadProcessId(hwnd, out uint hwndPid);
                            if ((int)hwndPid == wtPid)
                            {
                                diagDeskProcWindows++;
                            }
                            if (wtUiaTabs.TryGetValue(hwnd, out var diagTabs))
                            {
                                diagDeskUiaWindows++;
                                diagDeskUiaTabs += diagTabs.Count;
                            }
                        }
                    }
                }

                nint tabHwnd = IntPtr.Zero;
                Queue<(string Title, ClaudeTabState State)> uiaQ = null;
                bool titleMatched = false;
                string matchSource = "";

                // UIA 탭 타이틀 매칭
                if (!string.IsNullOrEmpty(meta.TabTitle) && tabDesktopId != Guid.Empty && hwndsByDesktop.TryGetValue(tabDesktopId, out var titleHwnds))
                {
                    foreach (var hwnd in titleHwnds)
                    {
                        if (!wtUiaTabs.TryGetValue(hwnd, out var windowTabs) || windowTabs.Count == 0)
                            continue;
                        // The matched tab moves into a private one-item queue, and the window's
                        // queue is replaced by the other tabs in their original order. For
                        // example, tabs [A, B, C] with B matched leave uiaQ = [B] and the pool =
                        // [A, C].
                        var tabs = windowTabs.ToArray();
                        int matchIndex = -1;
                        for (int i = 0; i < tabs.Length; i++)
                        {
                            if (MatchesMarkerTitle(tabs[i].Title, meta.TabTitle, meta.Repo, meta.Kind))
                            {
                                matchIndex = i;
                                break;
                            }
                        }
                        if (matchIndex < 0)
                            continue;

                        tabHwnd = hwnd;
                        titleMatched = true;
                        matchSource = "uia-title";
                        uiaQ = new Queue<(string Title, ClaudeTabState State)>();
                        uiaQ.Enqueue(tabs[matchIndex]);
                        var remaining = new Queue<(string Title, ClaudeTabState State)>();
                        for (int i = 0; i < tabs.Length; i++)
                        {
                            if (i != matchIndex)
                            {
                                remaining.Enqueue(tabs[i]);
                            }
                        }
                        wtUiaTabs[hwnd] = remaining;
                        break;
                    }
                }

                // Win32 창 타이틀 매칭
                if (!titleMatched && tabDesktopId != Guid.Empty && hwndsByDesktop.TryGetValue(tabDesktopId, out var win32Hwnds))
                {
                    foreach (var hwnd in win32Hwnds)
                    {
                        var windowTitle = Win32Api.GetWindowTitle(hwnd);
                        if (!MatchesMarkerTitle(windowTitle, meta.TabTitle, meta.Repo, meta.Kind))
                            continue;
                        bool isAgentActivity = string.Equals(meta.Kind, "agent", StringComparison.Ordinal) && GetClaudeState(windowTitle) != ClaudeTabState.None;
                        if (isAgentActivity && !claimedWin32AgentActivity.Add(hwnd))
                            continue;

                        tabHwnd = hwnd;
                        titleMatched = true;
                        matchSource = "win32-title";
                        wtUiaTabs.TryGetValue(hwnd, out uiaQ);
                        break;
                    }
                }

                // 같은 데스크톱의 유일한 WT 창
                if (!titleMatched && tabDesktopId != Guid.Empty && hwndsByDesktop.TryGetValue(tabDesktopId, out var fallbackHwnds))
                {
                    // The candidate windows are those on this desktop owned by this marker's
                    // terminal pid. The window title is read only when exactly one such window
                    // exists.
                    var processWindows = fallbackHwnds.Where(hwnd =>
                    {
                        Win32Api.GetWindowThreadProcessId(hwnd, out uint hwndOwnerPid);
                        return (int)hwndOwnerPid == wtPid;
                    }).ToList();
                    int deskMarkerCount = wtMarkers.Count(marker => ParseDesktopId(marker.Marker.InstanceId) == tabDesktopId);
                    string singleWindowTitle = processWindows.Count == 1 ? Win32Api.GetWindowTitle(processWindows[0]) : "";
                    bool windowShowsActivity = string.Equals(meta.Kind, "agent", StringComparison.Ordinal) && GetClaudeState(singleWindowTitle) != ClaudeTabState.None;
                    // Matches an agent marker whose title, after leading whitespace, starts with
                    // the literal "Codex ·" (ignoring case).
                    bool isCodexAgent = string.Equals(meta.Kind, "agent", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(meta.TabTitle) && meta.TabTitle.TrimStart().StartsWith("Codex ·", StringComparison.OrdinalIgnoreCase);
                    bool isClaudeTab = string.IsNullOrEmpty(meta.Kind) || string.Equals(meta.Kind, "claude", StringComparison.Ordinal);
                    // Short-circuit order matters: the window is recorded as claimed only after
                    // CanUseUniqueWindowFallback approves.
                    if (CanUseUniqueWindowFallback(deskMarkerCount, processWindows.Count, windowShowsActivity, isCodexAgent || isClaudeTab) && claimedWin32AgentActivity.Add(processWindows[0]))
                    {
                        tabHwnd = processWindows[0];
                        titleMatched = true;
                        matchSource = "unique-process-window";
                        // When a single UIA tab can be claimed for the window, it becomes this
                        // row's title source. Otherwise uiaQ stays null and the title comes from
                        // the sidecar or RPC branch below.
                        var singleTab = ClaimSingleUiaTabForWindow(wtUiaTabs, tabHwnd);
                        if (singleTab.HasValue)
                        {
                            uiaQ = new Queue<(string Title, ClaudeTabState State)>();
                            uiaQ.Enqueue(singleTab.Value);
                            matchSource = "unique-process-window-single-tab";
                        }
                        else
                        {
                            uiaQ = null;
                        }
                    }
                }

                // "?" marks a row with no window. The pass that fills in unlisted windows excludes
                // it before parsing the hex strings back into handles.
                string hwndHex = tabHwnd != IntPtr.Zero ? $"0x{tabHwnd.ToInt64():X}" : "?";
                var confidence = TerminalObservationConfidence.Unavailable;
                // Uses the same "tid:" form as stateKey below, so the spinner state and hysteresis
                // are keyed by the same tab id.
                string codexTitleKey = !string.IsNullOrEmpty(tabId) ? "tid:" + tabId : null;
                string titleSource = "none";
                string tabTitle;
                ClaudeTabState state;
                ClaudeTabState observedState;
                // The UIA title counts as direct evidence, so confidence is Confirmed. The last
                // argument passes whether the tab is off the current desktop.
                if (uiaQ != null && uiaQ.Count > 0)
                {
                    var uiaTitle = uiaQ.Dequeue().Title;
                    var windowTitle = tabHwnd != IntPtr.Zero ? Win32Api.GetWindowTitle(tabHwnd) : "";
                    (tabTitle, state) = ResolveDetectedTitle(meta.Kind, uiaTitle, windowTitle, null, !active);
                    state = ResolveCodexSpinnerState(meta.TabTitle, tabTitle, state, true, codexTitleKey);
                    observedState = state;
                    titleSource = "uia";
                    confidence = TerminalObservationConfidence.Confirmed;
                }
                else if (!string.IsNullOrEmpty(tabId))
                {
                    // sidecar → 탭 RPC 순으로 타이틀 조회
                    var sidecar = ReadTitleSidecar(tabsDir, tabId);
                    string detectedTitle = sidecar.HasValue ? sidecar.Value.Item1 : null;
                    bool hasSidecarEvidence = sidecar.HasValue;
                    // The label carries the whole seconds of the sidecar's TimeSpan. For example,
                    // a value of 12.7 s gives "sidecar/12s".
                    titleSource = sidecar.HasValue ? $"sidecar/{(int)sidecar.Value.Item2.TotalSeconds}s" : "";
                    if (!hasSidecarEvidence)
                    {
                        // The RPC runs only when no title sidecar exists. It is awaited inside the
                        // loop, so each such tab can add up to the 1500 ms timeout to the scan,
                        // one tab after another.
                        var rpcSw = Stopwatch.StartNew();
                        var response = await IxronexTabService.SendToTabAsync(tabId, "title", timeoutMs: 1500);
                        rpcSw.Stop();
                        timer?.Sample("rpcWait", rpcSw.ElapsedMilliseconds);
                        detectedTitle = response?.Title;
                        titleSource = response == null ? $"rpc-none/{rpcSw.ElapsedMilliseconds}ms" : $"rpc/{rpcSw.ElapsedMilliseconds}ms";
                    }

                    string claimedUiaTitle = null;
                    if (tabDesktopId != Guid.Empty && hwndsByDesktop.TryGetValue(tabDesktopId, out var rpcHwnds))
                    {
                        // Even without a direct title match, a UIA tab on the same desktop whose
                        // base title equals the detected title's base is taken from the pool, and
                        // its window binds to this row. An undetected title is compared as the
                        // base of an empty string.
                        var claimed = ClaimUiaTabByBaseTitle(wtUiaTabs, rpcHwnds, GetBaseTitle(detectedTitle ?? ""));
                        if (claimed.HasValue)
                        {
                            claimedUiaTitle = claimed.Value.Item2;
                            tabHwnd = claimed.Value.Item1;
                            hwndHex = $"0x{claimed.Value.Item1.ToInt64():X}";
                            titleMatched = true;
                            matchSource = hasSidecarEvidence ? "sidecar-title" : "rpc-title";
                        }
                    }

                    var windowTitle = tabHwnd != IntPtr.Zero ? Win32Api.GetWindowTitle(tabHwnd) : "";
                    var resolved = ResolveDetectedTitle(meta.Kind, claimedUiaTitle, windowTitle, detectedTitle, false);
                    tabTitle = resolved.Item1;
                    // && binds tighter than ||, so evidence means a matched window, or else any
                    // title sidecar.
                    bool hasEvidence = tabHwnd != IntPtr.Zero && titleMatched || hasSidecarEvidence;
                    observedState = ResolveCodexSpinnerState(meta.TabTitle, resolved.Item1, resolved.Item2, hasEvidence, codexTitleKey);
                    // Combines the observed state, the evidence and whether a tool process runs
                    // into the final state and its confidence.
                    var resolution = TerminalActivityResolver.ResolveObservation(new TerminalActivityEvidence(meta.Kind, observedState, hasEvidence, claudePid > 0));
                    state = resolution.State;
                    confidence = resolution.Confidence;
                }
                else
                {
                    tabTitle = "";
                    // With an empty tab id there is nothing to look up, so only process evidence
                    // decides the state.
                    state = ResolveActivityFromEvidence(ClaudeTabState.None, false, claudePid > 0);
                    observedState = state;
                }

                // Script rows are always reported as state None, whatever the title shows.
                if (meta.Kind == "script")
                {
                    state = ClaudeTabState.None;
                }

                DateTime? createdAt = null;
                // Unlike markerCreatedAt, this value is kept with the kind that round-trip parsing
                // gives and is not converted to UTC.
                if (!string.IsNullOrEmpty(meta.CreatedAt) && DateTime.TryParse(meta.CreatedAt, null, DateTimeStyles.RoundtripKind, out var createdValue))
                {
                    createdAt = createdValue;
                }

                string baseTitle = string.IsNullOrEmpty(tabTitle) ? meta.Repo : GetBaseTitle(tabTitle);
                // Without a tab id the key falls back to the base title, which is the same key the
                // UIA-only rows pass to GetStateAt.
                string stateKey = !string.IsNullOrEmpty(tabId) ? "tid:" + tabId : baseTitle;
                bool tabAttached = tabHwnd != IntPtr.Zero && titleMatched;

                // 재시작 직후 Unknown이면 저장된 확정 상태로 히스테리시스 시드
                bool restoredFromCache = false;
                // The cache is used only when the current state is Unknown and a validated process
                // identity exists. It seeds the last confirmed state before hysteresis runs.
                if (state == ClaudeTabState.Unknown && processIdentityByTabId.TryGetValue(tabId, out var restoreIdentity)
                    && TerminalActivityStateCache.TryRestore(tabId, meta.InstanceId, restoreIdentity, out var cached))
                {
                    SeedLastConfirmed(stateKey, cached.State, cached.ConfirmedAt);
                    restoredFromCache = true;
                }
                var stateBeforeHysteresis = state;
                // The flag tells hysteresis that a tool process is running but no window was
                // matched.
                state = ApplyHysteresis(stateKey, state, claudePid > 0 && tabHwnd == IntPtr.Zero);
                // When hysteresis replaces the state with a definite one, confidence becomes
                // Restored if the cache seeded it, otherwise Held. For example, observed Unknown
                // held as the last confirmed state gives Held.
                if (state != stateBeforeHysteresis && state != ClaudeTabState.None && state != ClaudeTabState.Unknown)
                {
                    confidence = restoredFromCache ? TerminalObservationConfidence.Restored : TerminalObservationConfidence.Held;
                }
                UpdateDesktopStateTimes(stateKey, state, createdAt);

                // The cache stores the state observed before hysteresis, so held values are never
                // written back as confirmations. Invalidation happens only when no definite state
                // was observed.
                if (observedState != ClaudeTabState.None && observedState != ClaudeTabState.Unknown && processIdentityByTabId.TryGetValue(tabId, out var confirmIdentity))
                {
                    TerminalActivityStateCache.Confirm(tabId, meta.InstanceId, confirmIdentity, observedState);
                }
                else if (ShouldInvalidatePersistedActivity(meta.Kind, observedState, tabAttached) && processIdentityByTabId.TryGetValue(tabId, out var invalidateIdentity))
                {
                    TerminalActivityStateCache.Invalidate(tabId, meta.InstanceId, invalidateIdentity);
                }

                // A live tool pid gives Running. A structured sidecar without a live tool gives
                // Exited. A tab with neither gives Unknown.
                var processState = claudePid > 0 || meta.Kind == "script"
                    ? TerminalProcessState.Running
                    : structuredProcessSeen.Contains(tabId) ? TerminalProcessState.Exited : TerminalProcessState.Unknown;
                result.Add(new DesktopTerminalInfo(hwndHex, wtPid, active, deskName,
                    tabDesktopId != Guid.Empty ? tabDesktopId.ToString("N") : "",
                    tabId, tabTitle, baseTitle, state, meta.Repo, meta.PsPid, claudePid, meta.InstanceId, true,
                    GetStateAt(stateKey, state), createdAt, meta.Kind, processState,
                    tabAttached ? TerminalUiState.Attached : TerminalUiState.Detached,
                    matchSource, confidence, meta.Role, meta.ScriptName,
                    CountRunningShells(claudePid, processMap, processNames, processStartedAt)));

                // Orphan checks need a tab id and a known desktop. The per-desktop counts are the
                // ones taken before the owned pass.
                if (!string.IsNullOrEmpty(tabId) && tabDesktopId != Guid.Empty)
                {
                    orphanObservations.Add(new OrphanSessionDetector.Observation(tabId, meta.Repo, meta.Kind, tabDesktopId.ToString("N"), deskName,
                        meta.PsPid, claudePid, baseTitle, tabAttached, active,
                        orphanDeskUiaWindows.GetValueOrDefault(tabDesktopId),
                        orphanDeskUiaTabs.GetValueOrDefault(tabDesktopId),
                        orphanDeskMarkers.GetValueOrDefault(tabDesktopId)));
                }

                if (meta.Kind == "agent")
                {
                    var diag = new AgentScanDiag(meta.Repo, tabId, meta.Kind, deskName, tabDesktopId, active, wtPid, meta.PsPid, claudePid,
                        claudePid > 0 ? processSourceByTabId.GetValueOrDefault(tabId, "process") : titleMatched ? "ui-title" : "unknown",
                        claudePid > 0 ? "running" : structuredProcessSeen.Contains(tabId) ? "exited" : "unknown",
                        hwndHex, matchSource, titleSource, uiaQ != null,
                        diagDeskWindows, diagDeskProcWindows, diagDeskUiaWindows, diagDeskUiaTabs, diagDeskMarkers,
                        observedState, state, tabTitle, stateKey);
                    LogAgentScan(in diag);
                }

                if (meta.Kind == "script")
                {
                    // An "N"-format Guid is 32 characters long, so this logs its first 8.
                    LogService.Log("TerminalMonitor", $"[script-marker] tid={tabId} kind={meta.Kind} " + $"markerTabTitle='{meta.TabTitle}' baseTitle='{baseTitle}' tabTitle='{tabTitle}' " + $"hwnd={hwndHex} desk='{deskName}'/{tabDesktopId.ToString("N").Substring(0, Math.Min(8, tabDesktopId.ToString("N").Length))} " + $"titleMatched={titleMatched} uiaQConsumed={uiaQ != null} state={state}");
                }
            }
        }

        // Runs after all owned rows are built. The tabs of removed rows stay taken out of the
        // pool, and the indexes below are built from the rows that remain.
        var orphanTabIds = OrphanSessionDetector.Evaluate(orphanObservations, DateTime.UtcNow);
        if (orphanTabIds.Count > 0)
        {
            result.RemoveAll(r => orphanTabIds.Contains(r.TabId));
        }
        timer?.Mark("ownedTabs");

        // 비소유 탭: 소유 마커와 같은 탭은 건너뜀
        var ownedKindByBaseTitle = result
            .Where(r => r.IxronexOwned && !string.IsNullOrEmpty(r.BaseTitle))
            .GroupBy(r => r.BaseTitle)
            .ToDictionary(g => g.Key, g => g.First().Kind);
        var ownedTitlesForUia = BuildOwnedBaseTitleIndex(result, false);
        var ownedTitlesForWin32 = BuildOwnedBaseTitleIndex(result, true);

        // Each helper asks the virtual desktop service again, so one unowned row causes several
        // desktop lookups.
        Guid DesktopIdOf(nint windowHandle) => vdService.GetWindowDesktopId(windowHandle);
        string DeskNameOf(nint windowHandle) => desktopLabels.TryGetValue(DesktopIdOf(windowHandle), out var name) ? name : "";
        string DeskIdOf(nint windowHandle)
        {
            var id = DesktopIdOf(windowHandle);
            return id != Guid.Empty ? id.ToString("N") : "";
        }
        bool IsOnCurrentDesktop(nint windowHandle)
        {
            var id = DesktopIdOf(windowHandle);
            return id == Guid.Empty || id == currentDesktopId;
        }

        // Only the queues are changed, not the dictionary, so iterating wtUiaTabs while dequeuing
        // is allowed. What remains are tabs that no owned row took.
        foreach (var (hwnd, remainingTabs) in wtUiaTabs)
        {
            Win32Api.GetWindowThreadProcessId(hwnd, out uint windowPid);
            string windowHex = $"0x{hwnd.ToInt64():X}";
            while (remainingTabs.Count > 0)
            {
                var (uiaTitle, uiaState) = remainingTabs.Dequeue();
                string baseTitle = GetBaseTitle(uiaTitle);
                // A true result means this tab duplicates an owned row on the same desktop, so it
                // is logged and not listed.
                if (TryConsumeOwnedTitle(ownedTitlesForUia, DeskIdOf(hwnd), baseTitle))
                {
                    ownedKindByBaseTitle.TryGetValue(baseTitle, out var markerKind);
                    LogService.Log("TerminalMonitor", $"[section6-collision] baseTitle='{baseTitle}' uiaTitle='{uiaTitle}' " + $"hwnd={windowHex} markerKind='{markerKind}' uiaState={uiaState} " + $"→ 소유 마커와 같은 탭이라 비소유 중복 추가를 건너뜀");
                }
                else
                {
                    // An empty tab id and IxronexOwned false mark a row that was only seen through UIA
                    // and has no marker.
                    result.Add(new DesktopTerminalInfo(windowHex, (int)windowPid, IsOnCurrentDesktop(hwnd), DeskNameOf(hwnd), DeskIdOf(hwnd), "", uiaTitle, baseTitle, uiaState, "", 0, 0, "", false, GetStateAt(baseTitle, uiaState), null, "", TerminalProcessState.Unknown, TerminalUiState.Attached, "uia-observed", TerminalObservationConfidence.Unavailable, "plan", "", 0));
                }
            }
        }
        timer?.Mark("unownedTabs");

        // 아직 목록에 없는 WT 창은 창 타이틀로 보충
        var listedHwnds = new HashSet<nint>(result
            .Where(r => r.WtHwndHex != "?")
            .Select(r => new IntPtr(Convert.ToInt64(r.WtHwndHex, 16))));
        // GetWindowText truncates titles longer than the buffer capacity.
        var titleBuffer = new StringBuilder(512);
        foreach (var hwnd in Win32Api.EnumWtWindows())
        {
            if (listedHwnds.Contains(hwnd))
                continue;
            titleBuffer.Clear();
            Win32Api.GetWindowText(hwnd, titleBuffer, titleBuffer.Capacity);
            string windowTitle = titleBuffer.ToString();
            Win32Api.GetWindowThreadProcessId(hwnd, out uint windowPid);
            string baseTitle = GetBaseTitle(windowTitle);
            string deskId = DeskIdOf(hwnd);
            if (TryConsumeOwnedTitle(ownedTitlesForWin32, deskId, baseTitle))
            {
                LogService.Log("TerminalMonitor", $"[section7-collision] baseTitle='{baseTitle}' windowTitle='{windowTitle}' " + $"hwnd=0x{hwnd.ToInt64():X} desk={DeskNameOf(hwnd)} → 소유 마커와 같은 탭이라 비소유 중복 추가를 건너뜀");
            }
            else
            {
                // These rows are always marked inactive, take their state from the window title
                // alone, and have no state time.
                result.Add(new DesktopTerminalInfo($"0x{hwnd.ToInt64():X}", (int)windowPid, false, DeskNameOf(hwnd), deskId, "", windowTitle, baseTitle, GetClaudeState(windowTitle), "", 0, 0, "", false, null, null, "", TerminalProcessState.Unknown, TerminalUiState.Attached, "win32-title-fallback", TerminalObservationConfidence.Unavailable, "plan", "", 0));
            }
        }

        // The reconciled list, not the raw rows, is what gets written to the identity cache and
        // returned.
        var reconciled = ReconcileDesktopAggregateActivity(result);
        TerminalIdentityCache.Upsert(reconciled);
        return reconciled;
    }
}
