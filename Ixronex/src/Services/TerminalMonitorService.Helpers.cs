using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Ixronex.Services;

/// <summary>
/// Marker, sidecar, process and logging helpers that the desktop scan (GetDesktopTerminals) and
/// the tab poll (GetTabs) use.
/// </summary>
public partial class TerminalMonitorService : IDisposable
{
    /// <summary>
    /// Recorded and live process start times may differ by rounding only. A larger gap means the
    /// pid now belongs to another process.
    /// </summary>
    private static readonly TimeSpan ProcessStartTolerance = TimeSpan.FromSeconds(1);

    /// <summary>Caches are pruned at most this often; GetTabs runs every second.</summary>
    private static readonly TimeSpan TransientCachePruneInterval = TimeSpan.FromMinutes(1);

    /// <summary>An unchanged UIA coverage line is written again after this long.</summary>
    private static readonly TimeSpan UiaCoverageLogHeartbeat = TimeSpan.FromMinutes(10);

    private static readonly JsonSerializerOptions s_markerWriteJso = new() { WriteIndented = false };

    /// <summary>
    /// Reads a tab's .process sidecar ({terminalId, shellPid, shellStartedAt, toolPid,
    /// toolStartedAt, windowsTerminalPid}). Start times come back in UTC. Null when the text is
    /// not such an object or names no terminal id and shell pid.
    /// </summary>
    public static TerminalProcessIdentity? ParseProcessIdentity(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var terminalId = ReadString(root, "terminalId");
            var shellPid = ReadInt(root, "shellPid");
            if (string.IsNullOrEmpty(terminalId) || shellPid <= 0) return null;
            return new TerminalProcessIdentity(
                terminalId,
                shellPid,
                ReadUtc(root, "shellStartedAt"),
                ReadInt(root, "toolPid"),
                ReadUtc(root, "toolStartedAt"),
                ReadInt(root, "windowsTerminalPid"));
        }
        catch (JsonException)
        {
            return null;
        }

        static string ReadString(JsonElement root, string name) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

        // PowerShell writes pids as numbers; a quoted number is accepted too.
        static int ReadInt(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var value)) return 0;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
            return value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed : 0;
        }

        static DateTime? ReadUtc(JsonElement root, string name)
        {
            var text = ReadString(root, name);
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed.ToUniversalTime() : null;
        }
    }

    /// <summary>
    /// Short age for log lines: "45s", "12m05s", "3h07m", "2d04h". A negative span gives "0s".
    /// </summary>
    internal static string FormatAge(TimeSpan age)
    {
        if (age < TimeSpan.Zero) return "0s";
        if (age.TotalMinutes < 1) return $"{(int)age.TotalSeconds}s";
        if (age.TotalHours < 1) return $"{(int)age.TotalMinutes}m{age.Seconds:00}s";
        if (age.TotalDays < 1) return $"{(int)age.TotalHours}h{age.Minutes:00}m";
        return $"{(int)age.TotalDays}d{age.Hours:00}h";
    }

    /// <summary>
    /// Cuts text to its first <paramref name="max"/> characters plus "…". Null gives "".
    /// </summary>
    internal static string Truncate(string? text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Length > max ? text[..max] + "…" : text;
    }

    /// <summary>
    /// The state shown for a tab whose UI cannot be observed, from its last confirmed state.
    /// While the tool process runs, any definite state is kept; None, Unknown or a stopped process
    /// give Unknown, which means nothing can be retained.
    /// </summary>
    internal static ClaudeTabState ResolveUnavailableUiState(ClaudeTabState lastConfirmed, bool processRunning)
    {
        if (!processRunning) return ClaudeTabState.Unknown;
        return lastConfirmed is ClaudeTabState.None or ClaudeTabState.Unknown ? ClaudeTabState.Unknown : lastConfirmed;
    }

    /// <summary>
    /// Desktop id of a marker's instance id ("prefix:guid[:...]"); Guid.Empty when it has none.
    /// </summary>
    internal static Guid ParseDesktopId(string instanceId) => ParseInstanceGuid(instanceId);

    /// <summary>
    /// True when a recorded start time matches the live process at the same pid. An unknown
    /// recorded time cannot disprove the match and counts as matching.
    /// </summary>
    internal static bool ProcessStartMatches(DateTime? recordedUtc, DateTime actualUtc, TimeSpan? tolerance = null)
    {
        if (recordedUtc is not { } recorded) return true;
        return (recorded.ToUniversalTime() - actualUtc.ToUniversalTime()).Duration() <= (tolerance ?? ProcessStartTolerance);
    }

    /// <summary>
    /// The degraded "only window of this process" match is allowed only when the process has a
    /// single Windows Terminal window on the desktop, only one of its markers sits on that desktop,
    /// and the window title can speak for the tab: it shows agent activity, or the marker is a
    /// Claude or Codex tab whose state comes from its title.
    /// </summary>
    internal static bool CanUseUniqueWindowFallback(int deskMarkerCount, int processWindowCount,
        bool windowShowsActivity, bool titleDrivenMarker)
    {
        return processWindowCount == 1
            && deskMarkerCount == 1
            && (windowShowsActivity || titleDrivenMarker);
    }

    /// <summary>
    /// A detected state stands as is. Without one, a tab whose identity was confirmed is idle
    /// (None); otherwise a running managed tool leaves it Unknown, so hysteresis may hold the last
    /// state, and nothing running gives None.
    /// </summary>
    internal static ClaudeTabState ResolveActivityFromEvidence(ClaudeTabState detected, bool identityMatched, bool managedProcessRunning)
    {
        if (detected != ClaudeTabState.None) return detected;
        if (identityMatched) return ClaudeTabState.None;
        return managedProcessRunning ? ClaudeTabState.Unknown : ClaudeTabState.None;
    }

    /// <summary>
    /// A saved activity is dropped only when the tab was seen in its window and showed no activity
    /// (None). Unknown or a tab without UI presence never deletes it. Script tabs carry no
    /// activity.
    /// </summary>
    internal static bool ShouldInvalidatePersistedActivity(string kind, ClaudeTabState observedState, bool presenceConfirmed)
    {
        return presenceConfirmed
            && observedState == ClaudeTabState.None
            && !string.Equals(kind, "script", StringComparison.Ordinal);
    }

    /// <summary>
    /// Codex tabs show no Claude glyphs: their title is followed per tab (ObserveCodexTitle) and
    /// judged by GetCodexState. Other tabs, tabs without a key, and titles not proven to belong to
    /// the tab keep the given state.
    /// </summary>
    private static ClaudeTabState ResolveCodexSpinnerState(string markerTitle, string detectedTitle,
        ClaudeTabState state, bool identityMatched, string? codexTitleKey)
    {
        if (codexTitleKey is null || !identityMatched || string.IsNullOrWhiteSpace(detectedTitle)) return state;
        if (string.IsNullOrWhiteSpace(markerTitle)
            || !markerTitle.TrimStart().StartsWith("Codex ·", StringComparison.OrdinalIgnoreCase))
            return state;
        var (idleStem, unknownTitleFor) = ObserveCodexTitle(codexTitleKey, detectedTitle, DateTime.UtcNow);
        return GetCodexState(detectedTitle, markerTitle, idleStem, unknownTitleFor);
    }

    /// <summary>
    /// Seeds the hysteresis with a state restored from the activity cache. An existing
    /// confirmation that is as new or newer is kept.
    /// </summary>
    private static void SeedLastConfirmed(string key, ClaudeTabState state, DateTime confirmedAtUtc)
    {
        lock (s_timeLock)
        {
            if (s_lastConfirmed.TryGetValue(key, out var current) && current.At >= confirmedAtUtc) return;
            s_lastConfirmed[key] = (state, confirmedAtUtc);
        }
    }

    /// <summary>
    /// Deletes the tab's other files ({tabId}.*), as the shell's own cleanup would. The .launch
    /// file is kept, like ScriptCleanup keeps it.
    /// </summary>
    private static void DeleteTabSidecars(string tabsDir, string tabId)
    {
        if (string.IsNullOrEmpty(tabId) || !Directory.Exists(tabsDir)) return;
        foreach (var file in Directory.GetFiles(tabsDir, tabId + ".*"))
        {
            // The pattern also matches longer ids that start with this one; only exact names go.
            if (!string.Equals(Path.GetFileNameWithoutExtension(file), tabId, StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(Path.GetExtension(file), ".launch", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                File.Delete(file);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A marker whose shell is gone is deleted only after MarkerDeleteSuspectThreshold missed scans
    /// in a row and no confirmation for MarkerDeleteStaleAge. An unreadable confirmation time
    /// counts as old.
    /// </summary>
    private static bool ShouldDeleteMarker(TabMarker marker, IReadOnlyDictionary<int, int> processMap)
    {
        if (processMap.ContainsKey(marker.PsPid)) return false;
        if (marker.SuspectCount < MarkerDeleteSuspectThreshold) return false;
        if (!string.IsNullOrEmpty(marker.LastConfirmedUtc)
            && DateTime.TryParse(marker.LastConfirmedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastConfirmed)
            && DateTime.UtcNow - lastConfirmed.ToUniversalTime() < MarkerDeleteStaleAge)
            return false;
        return true;
    }

    /// <summary>
    /// Writes the marker back: a confirmed scan resets the suspect count and stamps
    /// lastConfirmedUtc, a missed one adds 1. Write failures are ignored, so the count may not
    /// advance on that scan.
    /// </summary>
    private static void UpdateMarkerSuspect(string markerPath, TabMarker marker, bool confirmed)
    {
        var next = confirmed
            ? marker with { SuspectCount = 0, LastConfirmedUtc = DateTime.UtcNow.ToString("O") }
            : marker with { SuspectCount = marker.SuspectCount + 1 };
        try
        {
            File.WriteAllText(markerPath, JsonSerializer.Serialize(next, s_markerWriteJso), Encoding.UTF8);
        }
        catch
        {
            return;
        }
        if (confirmed && marker.SuspectCount > 0)
        {
            LogService.Log("TerminalMonitor", $"[marker-recovered] tid={Path.GetFileNameWithoutExtension(markerPath)} kind={marker.Kind} " +
                $"repo={marker.Repo} psPid={marker.PsPid} suspect={marker.SuspectCount}→0 source=shell-alive");
        }
    }

    /// <summary>
    /// Reads {tabId}.title, which the agent watcher rewrites at least every 5 seconds. Null when
    /// the file is missing, unreadable, names another tab, has no title, or is older than
    /// TitleSidecarMaxAge (the watcher has stopped).
    /// </summary>
    internal static (string Title, TimeSpan Age)? ReadTitleSidecar(string tabsDir, string tabId)
    {
        if (string.IsNullOrEmpty(tabId)) return null;
        var path = Path.Combine(tabsDir, tabId + ".title");
        try
        {
            if (!File.Exists(path)) return null;
            var sidecar = JsonSerializer.Deserialize<TabTitleSidecar>(File.ReadAllText(path, Encoding.UTF8), s_markerJso);
            if (sidecar == null || string.IsNullOrWhiteSpace(sidecar.Title)) return null;
            if (!string.IsNullOrEmpty(sidecar.TerminalId)
                && !string.Equals(sidecar.TerminalId, tabId, StringComparison.OrdinalIgnoreCase))
                return null;
            // Without a readable "at" the file's write time stands in.
            var writtenAt = DateTime.TryParse(sidecar.At, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                ? at.ToUniversalTime()
                : File.GetLastWriteTimeUtc(path);
            var age = DateTime.UtcNow - writtenAt;
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            return age > TitleSidecarMaxAge ? null : (sidecar.Title, age);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shells (s_shellProcessNames) running under the tool process, such as commands an agent left
    /// in the background. Nested shells count once, through their outermost shell, and shells
    /// started within AgentBootShellWindow of the tool belong to its start-up and are not counted.
    /// </summary>
    private static int CountRunningShells(int toolPid, IReadOnlyDictionary<int, int> processMap,
        IReadOnlyDictionary<int, string> processNames, IReadOnlyDictionary<int, DateTime> processStartedAt)
    {
        if (toolPid <= 0) return 0;
        bool toolStartKnown = processStartedAt.TryGetValue(toolPid, out var toolStarted);
        int count = 0;
        foreach (var (pid, parentPid) in processMap)
        {
            if (pid == toolPid || !IsShellProcess(pid)) continue;
            if (IsShellProcess(parentPid)) continue;
            if (!IsDescendantOf(pid, toolPid, processMap)) continue;
            if (toolStartKnown && processStartedAt.TryGetValue(pid, out var shellStarted)
                && shellStarted - toolStarted < AgentBootShellWindow)
                continue;
            count++;
        }
        return count;

        bool IsShellProcess(int pid) =>
            processNames.TryGetValue(pid, out var name) && s_shellProcessNames.Contains(Path.GetFileNameWithoutExtension(name));
    }

    /// <summary>
    /// One line on how many Windows Terminal windows UI Automation could read, per desktop (the
    /// current one marked "*"), and which windows it missed. Repeats are written only after
    /// UiaCoverageLogHeartbeat.
    /// </summary>
    private static void LogUiaScanCoverage(HashSet<nint> knownWtHwnds,
        Dictionary<nint, Queue<(string Title, ClaudeTabState State)>> wtUiaTabs,
        Dictionary<Guid, List<nint>> hwndsByDesktop, Guid currentDesktopId)
    {
        int readWindows = knownWtHwnds.Count(wtUiaTabs.ContainsKey);
        int tabs = knownWtHwnds.Sum(h => wtUiaTabs.TryGetValue(h, out var queue) ? queue.Count : 0);
        var desks = hwndsByDesktop
            .OrderBy(kv => kv.Key != currentDesktopId)
            .ThenBy(kv => kv.Key)
            .Select(kv =>
            {
                var id = kv.Key == Guid.Empty ? "?" : kv.Key.ToString("N")[..8];
                int deskRead = kv.Value.Count(wtUiaTabs.ContainsKey);
                int deskTabs = kv.Value.Sum(h => wtUiaTabs.TryGetValue(h, out var queue) ? queue.Count : 0);
                return $"{id}{(kv.Key == currentDesktopId ? "*" : "")}={deskRead}/{kv.Value.Count}w,{deskTabs}t";
            });
        var unread = knownWtHwnds.Where(h => !wtUiaTabs.ContainsKey(h)).Select(h => $"0x{h.ToInt64():X}").OrderBy(h => h, StringComparer.Ordinal);
        var message = $"[uia-coverage] windows={readWindows}/{knownWtHwnds.Count} tabs={tabs} desks={string.Join(" ", desks)} unread={string.Join(",", unread)}";

        var now = DateTime.UtcNow;
        lock (s_agentLogLock)
        {
            if (s_uiaScanLogState is { } last && last.Item1 == message && now - last.Item2 < UiaCoverageLogHeartbeat) return;
            s_uiaScanLogState = (message, now);
        }
        LogService.Log("TerminalMonitor", message);
    }

    /// <summary>
    /// Logs one agent marker's scan decisions when they change (and every AgentLogHeartbeat
    /// otherwise). A running agent whose row has stayed detached or Unknown for AgentStaleThreshold
    /// is reported as stale, at most once per AgentStaleLogInterval.
    /// </summary>
    private static void LogAgentScan(in AgentScanDiag diag)
    {
        var deskId = diag.DeskId == Guid.Empty ? "-" : diag.DeskId.ToString("N")[..8];
        // Timings in the title source ("rpc/120ms", "sidecar/3s") and spinner glyphs would make
        // every scan look like a change, so only the source kind and the base title are compared.
        var titleSource = diag.TitleSource.Split('/')[0];
        var summary = $"proc={diag.ProcessState}/{diag.ProcessSource} hwnd={diag.HwndHex} match={diag.MatchSource} " +
            $"title={titleSource} state={diag.RawState}->{diag.FinalState}";
        var message = $"[agent-scan] tid={diag.TabId} repo={diag.Repo} desk='{diag.DeskName}'/{deskId}{(diag.DeskActive ? "*" : "")} " +
            $"wtPid={diag.WtPid} psPid={diag.PsPid} toolPid={diag.ToolPid} {summary} uiaConsumed={diag.UiaConsumed} " +
            $"deskWin={diag.DeskWindows} procWin={diag.DeskProcWindows} uiaWin={diag.DeskUiaWindows} uiaTabs={diag.DeskUiaTabs} " +
            $"markers={diag.DeskMarkers} tabTitle='{Truncate(GetBaseTitle(diag.TabTitle), 60)}' codex={PeekCodexTitleMemory(diag.StateKey)}";
        LogService.LogOnChange("TerminalMonitor", "agent-scan:" + diag.TabId, message, AgentLogHeartbeat);

        var now = DateTime.UtcNow;
        string? staleLine = null;
        lock (s_agentLogLock)
        {
            if (!s_agentLogState.TryGetValue(diag.TabId, out var previous) || previous.Item1 != summary)
            {
                s_agentLogState[diag.TabId] = (summary, now);
                s_agentStaleLoggedAt.Remove(diag.TabId);
                return;
            }
            bool suspicious = diag.ToolPid > 0 && (diag.HwndHex == "?" || diag.FinalState == ClaudeTabState.Unknown);
            if (suspicious && now - previous.Item2 >= AgentStaleThreshold
                && (!s_agentStaleLoggedAt.TryGetValue(diag.TabId, out var loggedAt) || now - loggedAt >= AgentStaleLogInterval))
            {
                s_agentStaleLoggedAt[diag.TabId] = now;
                staleLine = $"[agent-stale] tid={diag.TabId} repo={diag.Repo} unchanged for {FormatAge(now - previous.Item2)}: {summary}";
            }
        }
        if (staleLine != null) LogService.Log("TerminalMonitor", staleLine);
    }

    /// <summary>
    /// Bounds the per-title caches. Keys not in <paramref name="liveKeys"/> are dropped once their
    /// tail is older than TailCacheTtl or their last recorded activity is older than
    /// StateCacheTtl; past MaxTailCacheEntries / MaxStateCacheEntries the oldest non-live keys go
    /// first. Runs at most once per TransientCachePruneInterval.
    /// </summary>
    private static void PruneTransientCaches(IEnumerable<string> liveKeys)
    {
        var now = DateTime.UtcNow;
        lock (s_timeLock)
        {
            if (now < s_nextTransientCachePruneUtc) return;
            s_nextTransientCachePruneUtc = now + TransientCachePruneInterval;
        }
        var live = new HashSet<string>(liveKeys.Where(k => !string.IsNullOrEmpty(k)), StringComparer.Ordinal);

        lock (s_tailCacheLock)
        {
            foreach (var key in s_tailCache.Where(kv => !live.Contains(kv.Key) && now - kv.Value.UsedUtc > TailCacheTtl).Select(kv => kv.Key).ToList())
                s_tailCache.Remove(key);
            var overflow = s_tailCache.Count - MaxTailCacheEntries;
            if (overflow > 0)
            {
                foreach (var key in s_tailCache.OrderBy(kv => live.Contains(kv.Key)).ThenBy(kv => kv.Value.UsedUtc).Take(overflow).Select(kv => kv.Key).ToList())
                    s_tailCache.Remove(key);
            }
        }

        int removed = 0;
        lock (s_timeLock)
        {
            var keys = new HashSet<string>(s_prevStates.Keys, StringComparer.Ordinal);
            keys.UnionWith(s_unknownCounts.Keys);
            keys.UnionWith(s_lastConfirmed.Keys);
            keys.UnionWith(s_workingSince.Keys);
            keys.UnionWith(s_doneSince.Keys);
            keys.UnionWith(s_compactingStart.Keys);
            keys.UnionWith(s_compactingOffset.Keys);
            keys.UnionWith(s_codexTitles.Keys);
            keys.UnionWith(s_retentionExpiredLogged);
            var candidates = keys.Where(k => !live.Contains(k))
                .Select(k => (Key: k, LastActivity: GetLastActivityAt(k)))
                .ToList();
            // Keys with a known activity time expire by age. Keys that never recorded activity
            // (idle tabs) go only when the cache is over its cap.
            var stale = candidates
                .Where(c => c.LastActivity != DateTime.MinValue && now - c.LastActivity > StateCacheTtl)
                .Select(c => c.Key)
                .ToList();
            var overflow = keys.Count - stale.Count - MaxStateCacheEntries;
            if (overflow > 0)
            {
                stale.AddRange(candidates
                    .Where(c => !stale.Contains(c.Key))
                    .OrderBy(c => c.LastActivity)
                    .Take(overflow)
                    .Select(c => c.Key));
            }
            foreach (var key in stale)
            {
                s_prevStates.Remove(key);
                s_unknownCounts.Remove(key);
                s_lastConfirmed.Remove(key);
                s_workingSince.Remove(key);
                s_doneSince.Remove(key);
                s_compactingStart.Remove(key);
                s_compactingOffset.Remove(key);
                s_codexTitles.Remove(key);
                s_retentionExpiredLogged.Remove(key);
            }
            removed = stale.Count;
        }

        lock (s_agentLogLock)
        {
            foreach (var tabId in s_agentLogState.Where(kv => now - kv.Value.Item2 > StateCacheTtl).Select(kv => kv.Key).ToList())
            {
                s_agentLogState.Remove(tabId);
                s_agentStaleLoggedAt.Remove(tabId);
            }
        }

        if (removed > 0)
            LogService.Log("TerminalMonitor", $"[cache-prune] removed={removed} live={live.Count}");
    }
}
