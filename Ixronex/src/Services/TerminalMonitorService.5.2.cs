using System.Buffers;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Ixronex.Services;

public partial class TerminalMonitorService : IDisposable
{
    private const int TerminalTailCharacterLimit = 1500;

    internal static string CleanCapturedContent(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        // Strips ANSI escape sequences: a two-byte ESC form or a CSI sequence (ESC [ params
        // intermediates final byte), so colour and cursor codes never reach matching or display.
        var cleaned = System.Text.RegularExpressions.Regex.Replace(raw, @"\x1B(?:[@-Z\\-_]|\[[0-?]*[ -/]*[@-~])", "");
        // Collapses any line of 20 or more rule characters to one short rule, so wide separators
        // don't eat the tail budget.
        cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"(?m)^[-=_─━]{20,}\s*$", "────────");
        cleaned = cleaned.Replace("\r\n", "\n");
        // Runs of three or more newlines become one blank line; CRLF is normalised first so
        // "\r\n\r\n\r\n" also collapses.
        cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\n{3,}", "\n\n");
        cleaned = cleaned.Trim();

        // Keeps the last 1500 characters, the most recent output, not the first; a 4000-character
        // capture yields characters 2500 to 3999.
        return cleaned.Length <= TerminalTailCharacterLimit
            ? cleaned
            : cleaned[^TerminalTailCharacterLimit..];
    }

    #region Tab Diffing / Settlement

    /// <summary>
    /// Strip our Claude-state glyph prefix from a Windows Terminal tab title.
    /// </summary>
    public static string GetBaseTitle(string title)
    {
        // Null and empty titles come back unchanged, so callers comparing base titles see null or
        // empty rather than an exception.
        if (string.IsNullOrEmpty(title)) return title!;
        // Only titles whose first character is a recognised state glyph are stripped; any other
        // title is its own base title.
        if (GetClaudeState(title) == ClaudeTabState.Unknown) return title;

        // One leading glyph then whitespace.
        var rest = title[1..];
        return rest.TrimStart();
    }

    /// <summary>
    /// Build the multiset of base titles of Ixronex-owned terminals, keyed by desktop id.
    /// Each terminal is counted once; the count lets us consume exactly one
    /// title per live terminal so two sessions sharing a title stay distinct.
    /// </summary>
    public static Dictionary<string, Dictionary<string, int>> BuildOwnedBaseTitleIndex(
        IEnumerable<DesktopTerminalInfo> terminals, bool unlocatedOnly = false)
    {
        var index = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        foreach (var t in terminals)
        {
            if (!t.IxronexOwned || string.IsNullOrEmpty(t.BaseTitle)) continue;
            // "?" marks a terminal with no located window handle; with unlocatedOnly, only those
            // terminals are counted.
            if (unlocatedOnly && t.WtHwndHex != "?") continue;
            // A null desktop id is filed under "", and TryConsumeOwnedTitle looks null up the same
            // way, so the two stay in step.
            var key = t.DesktopId ?? "";
            if (!index.TryGetValue(key, out var inner))
                index[key] = inner = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Counts duplicates: two owned terminals titled "api" on one desktop store 2, so two
            // separate consumes succeed.
            inner[t.BaseTitle] = inner.GetValueOrDefault(t.BaseTitle) + 1;
        }
        return index;
    }

    public static bool TryConsumeOwnedTitle(
        Dictionary<string, Dictionary<string, int>> index, string desktopId, string? baseTitle)
    {
        if (string.IsNullOrEmpty(baseTitle) ||
            !index.TryGetValue(desktopId ?? "", out var inner) ||
            !inner.TryGetValue(baseTitle, out var count) || count <= 0)
            return false;
        // The count may fall to zero but the key stays; the count <= 0 check above then refuses
        // further consumes.
        inner[baseTitle] = count - 1;
        return true;
    }

    public static (nint Hwnd, string Title)? ClaimUiaTabByBaseTitle(
        Dictionary<nint, Queue<(string Title, ClaudeTabState State)>> uiaTabsByHwnd,
        IReadOnlyList<nint> desktopHwnds,
        string? baseTitle)
    {
        if (string.IsNullOrWhiteSpace(baseTitle)) return null;

        // Windows are tried in desktopHwnds order, so the first window with a match takes the
        // claim.
        foreach (var hwnd in desktopHwnds)
        {
            if (!uiaTabsByHwnd.TryGetValue(hwnd, out var uiaTabs) || uiaTabs.Count == 0)
                continue;

            // Queue has no remove-at, so the tabs are copied to an array and the queue is rebuilt
            // without the claimed tab, keeping the others in order.
            var tabs = uiaTabs.ToArray();
            // Matching is exact and case-sensitive on the glyph-stripped title; the first match in
            // queue order wins.
            var index = Array.FindIndex(tabs, candidate =>
                GetBaseTitle(candidate.Title) == baseTitle);
            if (index < 0)
                continue;

            var remaining = new Queue<(string Title, ClaudeTabState State)>();
            for (var i = 0; i < tabs.Length; i++)
            {
                if (i != index)
                    remaining.Enqueue(tabs[i]);
            }

            uiaTabsByHwnd[hwnd] = remaining;
            return (hwnd, tabs[index].Title);
        }

        return null;
    }

    internal static (string Title, ClaudeTabState State)? ClaimSingleUiaTabForWindow(
        Dictionary<nint, Queue<(string Title, ClaudeTabState State)>> uiaTabs,
        nint hwnd)
    {
        // Claims only when the window has exactly one unclaimed tab; with zero or several the
        // match would be ambiguous, so nothing is taken.
        if (!uiaTabs.TryGetValue(hwnd, out var queue) || queue.Count != 1)
            return null;

        return queue.Dequeue();
    }

    /// <summary>
    /// True when a live terminal's base title equals the marker's base title,
    /// or, for non-script markers, equals the marker's repo.
    /// </summary>
    public static bool MatchesMarkerTitle(string? liveTitle, string? markerTitle, string? repo, string kind = "")
    {
        // The live title's glyph is stripped so a title change between working and done still
        // matches the same marker.
        var live = GetBaseTitle(liveTitle);

        // A script's cwd is not the repo it was started from (it cd's into a
        // worktree), so the repo tie-break would be self-defeating for scripts.
        if (!string.Equals(kind, "script", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(repo)
            && string.Equals(live, repo, StringComparison.Ordinal))
        {
            return true;
        }

        // The marker title is stripped too, so a marker written while a glyph was showing still
        // matches.
        return string.Equals(live, GetBaseTitle(markerTitle), StringComparison.Ordinal);
    }

    private static string TabKey(TerminalTab t)
        => t.Title;

    /// <summary>
    /// Compares in order, by title, state, foreground and active flags; a reordering alone counts
    /// as a change.
    /// </summary>
    private static bool TabsEqual(IReadOnlyList<TerminalTab> a, IReadOnlyList<TerminalTab> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (a[i].Title != b[i].Title || a[i].ClaudeState != b[i].ClaudeState
                || a[i].IsForeground != b[i].IsForeground || a[i].IsActiveTab != b[i].IsActiveTab)
                return false;
        return true;
    }
    #endregion

    private DateTime _lastSyncAt = DateTime.MinValue;
    private DateTime _lastTabChangeAt = DateTime.MinValue;
    /// <summary>
    /// Starts true so no settled event fires before the first tab change has been seen.
    /// </summary>
    private bool _settledFired = true;
    private IReadOnlyList<TerminalTab> _lastTabs = [];

    public TerminalMonitorService(){ }

    private static readonly Dictionary<string, TailCacheEntry> s_tailCache = new();
    private static readonly object s_tailCacheLock = new();
    private static DateTime s_nextTransientCachePruneUtc = DateTime.MinValue;
    private static readonly TimeSpan TailCacheTtl = TimeSpan.FromHours(2);

    private sealed record TailCacheEntry(string Content, DateTime UsedUtc);

    // ─── State persistence ──────────────────────────────────────────
    // Persisting the state timestamps lets a refresh restore the elapsed
    // timer (e.g. "31m") instead of resetting it to 0m.
    private static readonly TimeSpan StateCacheTtl = TimeSpan.FromHours(24);

    private static readonly Dictionary<string, ClaudeTabState> s_prevStates = new();
    /// <summary>
    /// The working and done start times are reloaded from disk at type init, so elapsed timers
    /// survive a restart; other state maps start empty.
    /// </summary>
    private static readonly Dictionary<string, DateTime> s_workingSince = LoadPersistedTimes("working");
    private static readonly Dictionary<string, DateTime> s_doneSince    = LoadPersistedTimes("done");
    private static readonly Dictionary<string, DateTime> s_compactingStart = new();
    private static readonly Dictionary<string, TimeSpan> s_compactingOffset = new();
    private static readonly object s_timeLock = new();
    private static DateTime s_latestDesktopUpdatedAt = DateTime.MinValue;
    private static readonly object s_latestDesktopLock = new();
    private static readonly SemaphoreSlim s_scanGate = new(1, 1);
    private static readonly SemaphoreSlim s_desktopSwitchGate = new(1, 1);
    private static readonly Dictionary<string, (ClaudeTabState State, DateTime At)> s_lastConfirmed = new();
    private static readonly Dictionary<string, int> s_unknownCounts = new();
    private static readonly TimeSpan HysteresisWindow = TimeSpan.FromSeconds(6);
    internal static readonly TimeSpan RetainWithoutUiEvidenceWindow = TimeSpan.FromMinutes(20);
    private static readonly HashSet<string> s_retentionExpiredLogged = [];
    internal static readonly TimeSpan CodexUnknownTitleWorkingWindow = TimeSpan.FromMinutes(3);

    private sealed class CodexTitleMemory
    {
        public string? IdleStem;
        public string? UnknownTitle;
        public DateTime UnknownSince;
    }

    private static readonly Dictionary<string, CodexTitleMemory> s_codexTitles = new();
    private static readonly string s_persistDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixronex");

    /// <summary>
    /// Returns the newest of the working start, done start and last confirmed time; a key absent
    /// from all three gives DateTime.MinValue.
    /// </summary>
    internal static DateTime GetLatestStateTimestamp(string key)
        => new[]
        {
            s_workingSince.GetValueOrDefault(key),
            s_doneSince.GetValueOrDefault(key),
            s_lastConfirmed.TryGetValue(key, out var lastConfirmed) ? lastConfirmed.At : DateTime.MinValue,
        }.Max();

    /// <summary>
    /// Reads the second colon-separated field as a GUID; "x:{guid}:y" yields that guid, and a
    /// missing or malformed field yields Guid.Empty.
    /// </summary>
    internal static Guid ParseInstanceGuid(string instanceId)
    {
        if (string.IsNullOrEmpty(instanceId)) return Guid.Empty;
        var parts = instanceId.Split(':');
        return parts.Length >= 2 && Guid.TryParse(parts[1], out var id) ? id : Guid.Empty;
    }

    private static readonly JsonSerializerOptions s_jso = new() { WriteIndented = false };
    /// <summary>Done markers expire so a stale completion is not shown indefinitely.</summary>
    private static readonly TimeSpan DoneDisplayTtl = TimeSpan.FromHours(24);

    /// <summary>Keep agent-scan diagnostics low-volume while showing every state transition.</summary>
    private static readonly Dictionary<string, (string StateKey, DateTime At)> s_agentLogState = new();
    /// <summary>Last time a sustained-ongoing marker scan missed, for stale-marker telemetry rate limiting.</summary>
    private static readonly Dictionary<string, DateTime> s_agentStaleLoggedAt = new();
    private static readonly object s_agentLogLock = new();
    private static readonly TimeSpan AgentLogHeartbeat = TimeSpan.FromMinutes(2);

    /// <summary>Only treat a live ongoing marker as non-stale while the owner wrote it recently.</summary>
    private static readonly TimeSpan AgentStaleThreshold = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan AgentStaleLogInterval = TimeSpan.FromMinutes(5);

    /// <summary>The product title grace proves a launch opened for attach, not that the TUI stayed alive.</summary>
    internal static readonly TimeSpan AgentBootShellWindow = TimeSpan.FromSeconds(60);
    /// <summary>Last resort only; exact WSL shell PID/command-line proof always wins.</summary>
    private static readonly HashSet<string> s_managedProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "codex", "claude", "celldev", "cell"
    };
    /// <summary>
    /// Shell names, matched case-insensitively like the managed names above.
    /// </summary>
    private static readonly HashSet<string> s_shellProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "bash", "sh", "zsh", "cmd", "powershell", "pwsh", "wsl"
    };
    /// <summary>
    /// Removal-only grace for script markers whose tracked PID was just recycled
    /// to a different WSL process. Let a live sibling same-repo marker refresh
    /// ownership, then reindex; delete only if no live marker appears.
    /// </summary>
    private static readonly TimeSpan MarkerDeleteStaleAge = TimeSpan.FromMinutes(15);
    private static readonly JsonSerializerOptions s_markerJso = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Max age for a ghostty title sidecar to still count as "live". The
    /// wrapper rewrites the sidecar every ~0.5s while its display loop runs,
    /// so 30s is generous slack; a hung or killed WSL process stops writing
    /// and its sidecar falls out of the window on its own.
    /// </summary>
    internal static readonly TimeSpan TitleSidecarMaxAge = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Provenance probe tolerance for one marker target. Equal timestamp is the
    /// fast path; within the skew window (and for unknown valid shapes)
    /// fall back to full-title token equality, so the gate stays safe even
    /// where our glyph set is incomplete or Claude changes its suffix.
    /// </summary>
    private static readonly TimeSpan TitleSimilarityWindow = TimeSpan.FromMinutes(10);

    private readonly partial record struct AgentScanDiag(
        string Repo,
        string TabId,
        string Kind,
        string DeskName,
        Guid DeskId,
        bool DeskActive,
        int WtPid,
        int PsPid,
        int ToolPid,
        string ProcessSource,
        string ProcessState,
        string HwndHex,
        string MatchSource,
        string TitleSource,
        bool UiaConsumed,
        int DeskWindows,
        int DeskProcWindows,
        int DeskUiaWindows,
        int DeskUiaTabs,
        int DeskMarkers,
        ClaudeTabState RawState,
        ClaudeTabState FinalState,
        string TabTitle,
        string StateKey);
}
