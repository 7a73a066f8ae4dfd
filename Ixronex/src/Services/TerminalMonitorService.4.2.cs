using System.Text.Json;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Ixronex.Helpers;
using Ixronex.Interop;
using Ixronex.Logging;
using Ixronex.Shared.Desktop;

namespace Ixronex.Services;

public partial class TerminalMonitorService : IDisposable
{
    /// <summary>
    /// Rebuilds the row-stable representative row for each real Desktop-owned
    /// WT HWND. Shell tabs such as tmux can present Agent-looking ownables,
    /// so those decoys stay isolated and cannot masquerade as the desktop row.
    /// Neighbouring Desktops are deliberately outside this partition.
    /// </summary>
    public static List<DesktopTerminalInfo> ReconcileDesktopAggregateActivity(
        IReadOnlyList<DesktopTerminalInfo> terminals)
    {
        // The copy is edited in place, so rows outside every desktop group, and groups that find
        // no match, pass through unchanged.
        var result = terminals.ToList();
        foreach (var desktopGroup in terminals
            .Where(t => !string.IsNullOrEmpty(t.DesktopId))
            .GroupBy(t => t.DesktopId))
        {
            // Only Ixronex-owned rows that are running, have no UI state and are not yet Confirmed can
            // take an observed activity. This list is sorted by TabId so the pairing with observed
            // rows below is repeatable from one read to the next.
            var owned = desktopGroup
                .Where(t => t.IxronexOwned &&
                            t.Kind is "agent" or "claude" or "" &&
                            t.ProcessState == TerminalProcessState.Running &&
                            t.UiState == TerminalUiState.None &&
                            t.ObservationConfidence != TerminalObservationConfidence.Confirmed)
                .OrderBy(t => t.TabId, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Runtime presence, not the current butler state, qualifies an
            // observed WT activity source. A running idle Claude/Codex has
            // TerminalMonitor state None and may briefly lack either the
            // cwd or host-marker proof needed by ownership indexing.
            // Ordinary/decoy WT panes have neither runtime kind nor an AI tmux
            // session id, so they cannot masquerade as owned-activity sources.
            var observed = desktopGroup
                .Where(t => !t.IxronexOwned && t.UiState == TerminalUiState.Attached && IsRuntimeAgentObservation(t))
                .OrderByDescending(t => t.ClaudeState == ClaudeTabState.Working)
                .ThenBy(t => t.WtHwndHex, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // An aggregate needs at least one row on each side. Otherwise the group is left
            // exactly as read.
            if (owned.Count == 0 || observed.Count == 0) continue;

            // When the counts are equal, every observed row is paired in order. When they differ,
            // only Working observations are used, and never more of them than there are owned
            // rows.
            var alignedCounts = owned.Count == observed.Count;
            var source = alignedCounts
                // Tmux/decoy panes can match marker ownership without being
                // butlers. Keep ordinary UIA title matching only for exact
                // cardinality; otherwise attach exactly the aggregate's own
                // number of observed WorkingDots, preserving the distinction
                // between one AI tab among non-AI decoys and N AI tabs.
                ? observed
                : observed.Where(t => t.ClaudeState == ClaudeTabState.Working).Take(owned.Count).ToList();
            // Rows are paired by position, owned[i] with source[i]. In both branches source.Count
            // is at most owned.Count, so owned[i] is always in range.
            for (var i = 0; i < source.Count; i++)
            {
                // Indices in result do not follow the group order, so the owned row is found again
                // by TabId.
                var index = result.FindIndex(t => t.IxronexOwned &&
                                                  string.Equals(t.TabId, owned[i].TabId, StringComparison.OrdinalIgnoreCase));
                if (index < 0) continue;
                // The owned side keeps its own confidence. The observed side counts as Confirmed.
                var resolved = TerminalActivityResolver.ResolveAggregate(
                    new TerminalActivityResolution(owned[i].ClaudeState, owned[i].ObservationConfidence),
                    new TerminalActivityResolution(source[i].ClaudeState, TerminalObservationConfidence.Confirmed));
                var state = resolved.State;

                // StateAt keeps the owned timestamp when the state did not change. It takes the
                // observation's timestamp when it did. "preserved" marks the case where the owned
                // state won against an observation that disagreed.
                result[index] = owned[i] with
                {
                    ClaudeState = state,
                    StateAt = state == owned[i].ClaudeState ? owned[i].StateAt : source[i].StateAt,
                    MatchSource = state == owned[i].ClaudeState && state != source[i].ClaudeState
                        ? "desktop-aggregate-preserved"
                        : "desktop-aggregate",
                    ObservationConfidence = resolved.Confidence
                };
            }
            // In the unaligned case, only the observations actually used are consumed. Unused
            // observed rows stay in the list as their own rows.
            var observedHwnds = (alignedCounts ? observed : source)
                .Select(t => t.WtHwndHex)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Consumed observed rows are removed so the same WT window is not listed twice, once
            // as the owned row and once as the raw observation.
            result.RemoveAll(t => !t.IxronexOwned &&
                                  string.Equals(t.DesktopId, desktopGroup.Key, StringComparison.OrdinalIgnoreCase) &&
                                  observedHwnds.Contains(t.WtHwndHex));
        }
        return result;
    }

    /// <summary>
    /// For this public helper the owned state always counts as Retained and the observed state as
    /// Confirmed.
    /// </summary>
    public static ClaudeTabState ResolveAggregateActivityState(
        ClaudeTabState ownedState,
        ClaudeTabState observedState) =>
        TerminalActivityResolver.ResolveAggregate(
            new TerminalActivityResolution(
                ownedState,
                TerminalObservationConfidence.Retained),
            new TerminalActivityResolution(
                observedState,
                TerminalObservationConfidence.Confirmed))
        .State;

    private static bool IsRuntimeAgentObservation(DesktopTerminalInfo terminal)
    {
        // Any detected spinner or done state counts as runtime evidence.
        if (terminal.ClaudeState != ClaudeTabState.None)
            return true;
        // A bare GUID title also qualifies, even with no state.
        return Guid.TryParse(terminal.BaseTitle, out _);
    }

    private static string TryReadTailFromWindow(UiaTerminalWindow wt)
    {
        // Any UIA failure gives an empty tail. Callers treat that as "no tail evidence".
        try { return UiaClient.ReadTail(wt, TerminalTailCharacterLimit); }
        catch { }
        return "";
    }

    // s_timeLock 必须已持有
    private static string? FindSimilarActiveSessionLocked(string newTitle, DateTime now)
    {
        // Tokens are a set, so a repeated word counts once. If the new title has no token of two
        // or more characters, no match is possible.
        var newTokens = TokenizeTitle(newTitle);
        if (newTokens.Count == 0) return null;

        string? best = null;
        var bestScore = 0.0;
        foreach (var (oldTitle, _) in s_workingSince)
        {
            // Only a different title qualifies. It must be in both the working and the done maps,
            // with its done time inside TitleSimilarityWindow.
            if (oldTitle == newTitle) continue;
            if (!s_doneSince.TryGetValue(oldTitle, out var doneTime)) continue;
            if (now - doneTime > TitleSimilarityWindow) continue;

            var oldTokens = TokenizeTitle(oldTitle);
            if (oldTokens.Count == 0) continue;
            var common = newTokens.Intersect(oldTokens).Count();
            // The overlap is divided by the larger token count. For example, "fix login bug"
            // against "fix login page" shares 2 of 3 tokens, giving 0.67. The strict > keeps the
            // first title found when scores tie.
            var score = (double)common / Math.Max(newTokens.Count, oldTokens.Count);
            if (score >= TitleSimilarityThreshold && score > bestScore)
            {
                bestScore = score;
                best = oldTitle;
            }
        }
        return best;
    }

    private static HashSet<string> TokenizeTitle(string title)
    {
        // Single-character pieces are dropped and case is folded, so "Fix · A-b" gives only
        // {"fix"}.
        return title.Split([' ', '·', '-', '_', '/', '.', ':'], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.ToLowerInvariant())
            .Where(t => t.Length >= 2)
            .ToHashSet();
    }

    private static bool IsAskingTail(string tail)
        => !string.IsNullOrEmpty(tail) &&
           (tail.Contains("Enter to select") || tail.Contains("Enter to confirm"));

    /// <summary>
    /// Leaving out the leading letter makes these matches cover words such as "Compacting" and
    /// "auto-compaction", as well as the phrase "compressing context".
    /// </summary>
    private static bool IsCompactingTail(string tail)
        => !string.IsNullOrEmpty(tail) &&
           (tail.Contains("ompacting", StringComparison.OrdinalIgnoreCase) ||
            tail.Contains("ompaction", StringComparison.OrdinalIgnoreCase) ||
            tail.Contains("ompressing context", StringComparison.OrdinalIgnoreCase));

    private static ClaudeTabState? ClassifyTailState(string tail)
    {
        // Compacting is checked before Asking, so a tail showing both reports Compacting. Null
        // means the tail adds no evidence.
        if (string.IsNullOrEmpty(tail)) return null;
        if (IsCompactingTail(tail)) return ClaudeTabState.Compacting;
        if (IsAskingTail(tail)) return ClaudeTabState.Asking;
        return null;
    }

    public static ClaudeTabState GetClaudeState(string title)
    {
        if (string.IsNullOrEmpty(title)) return ClaudeTabState.None;
        var c = title[0];
        // Only the first character counts. The half-circle glyphs or any Braille pattern
        // (U+2800–U+28FF) mean Working, ✳ means Done, and anything else, including a leading
        // space, means None.
        if (c == '◐' || c == '◑' || (c >= '⠀' && c <= '⣿')) return ClaudeTabState.Working;
        if (c == '✳') return ClaudeTabState.Done;
        return ClaudeTabState.None;
    }

    /// <summary>
    /// Codex does not expose neither a status prefix, a cwd nor an API, so its OSC title
    /// (ReadyTitle, activatable by IxroNexLogAI) is all there is. The maintainer's experience is that
    /// it is the exact inverse of Claude: Codex replaces the title ONLY while it is working and
    /// goes back to the plain idle title (the session title he set, or the 36-hex dev session)
    /// once it is idle. Codex writes no explicit “done” title, so it decays to idle through one
    /// second read observation with the same runtime evidence — one spinner frame, or a title
    /// never seen before. The current title remains the running-state evidence.
    ///
    /// Two guards keep an idle window from strobing. A genuine non-empty idle title is the
    /// stable window captured at butler creation, so punctuation and movable paths cannot make an
    /// idle state look like a task. A default/session/shell title that becomes the window's own
    /// settled stable title is no longer considered a task. The remaining reconnect-window and
    /// other non-empty non-decor titles are unknown and need the independent marker-title and
    /// dwell evidence before the caller decays them to idle.
    /// The one concession to hindsight: mid-rename, the outgoing title can still be the previous
    /// windowTitle — the marker (tab-&lt;id&gt;.json tabTitle) has then already been rewritten to the
    /// new name and decides the tie.
    /// </summary>
    public static ClaudeTabState GetCodexState(string title, string? markerTitle = null, string? knownIdleStem = null,
        TimeSpan? sameTitleFor = null)
    {
        if (string.IsNullOrWhiteSpace(title)) return ClaudeTabState.None;

        // A spinner coincidence in an OSC title is still Claude evidence. Only a
        // non-Claude title, including one OSC title observed making no progress
        // for 15s, is decorative enough to leave Codex Working.
        var spinnerState = GetClaudeState(title);
        // A Done-prefixed title therefore returns Done here, not None.
        if (spinnerState != ClaudeTabState.None) return spinnerState;

        var trimmed = title.Trim();
        if (Guid.TryParse(trimmed, out _)) return ClaudeTabState.None; // default tab title, e.g. 019dfdc9-…
        // A removal-read project grouping title. Real task titles are dot-free
        // room names (飞书机器人, 桌面列表修复排查). Do not lose a Working state
        // on one read, but a Working butler replacing itself with this grouping
        // still settles through the normal Working->None dwell. First-ever
        // observation creates no dwell and remains pure Idle.
        if (trimmed.Contains('·')) return ClaudeTabState.None;
        if (!string.IsNullOrWhiteSpace(markerTitle) &&
            string.Equals(trimmed, markerTitle.Trim(), StringComparison.OrdinalIgnoreCase))
            return ClaudeTabState.None; // already an mtime-verified sibling send or a grouping title
        if (!string.IsNullOrWhiteSpace(knownIdleStem) &&
            string.Equals(trimmed, knownIdleStem.Trim(), StringComparison.Ordinal))
            return ClaudeTabState.None; // stable unbolded idle title captured for a normal pane
        // This deliberately treats every other bare word as Working — Codex tab titles are call
        // it a task name, a status word or a shell name (“zsh”) — despite it being a guess.
        // The `?` idle suffix is the shell's own convention, not Codex's, and box-drawing glyphs
        // such as Codex's own thread borders are decorative and do not start a work cycle.
        if (sameTitleFor.HasValue && sameTitleFor.GetValueOrDefault() >= CodexUnknownTitleWorkingWindow)
            return ClaudeTabState.None; // idle/unchanged is pure Idle; active title progress stays Working

        return ClaudeTabState.Working;
    }

    /// <summary>
    /// Records one read for a stable butler key. A currently classified
    /// title returns the last stable idle stem and no age; a non-empty
    /// non-Claude title reports the age since its first observation.
    /// </summary>
    private static (string? IdleStem, TimeSpan? UnknownFor) ObserveCodexTitle(
        string tabKey, string title, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(tabKey) || string.IsNullOrWhiteSpace(title))
            return (null, null);

        var trimmed = title.Trim();
        lock (s_timeLock)
        {
            // Memory is created the first time a key is seen and lives in s_codexTitles under
            // s_timeLock.
            if (!s_codexTitles.TryGetValue(tabKey, out var mem))
                s_codexTitles[tabKey] = mem = new CodexTitleMemory();

            // A title carrying a Claude state clears the unknown-title tracking. It returns no
            // age, so GetCodexState cannot decay it.
            if (GetClaudeState(trimmed) != ClaudeTabState.None)
            {
                // Only genuine idle titles are stem candidates. Remove the
                // markdown-decorated busy title (`**…**`) with the same shell
                // policy used for persisted names.
                var stemCandidate = GetBaseTitle(trimmed);
                // An empty stem candidate does not overwrite a stem recorded earlier.
                if (!string.IsNullOrWhiteSpace(stemCandidate))
                    mem.IdleStem = stemCandidate;
                mem.UnknownTitle = null;
                return (mem.IdleStem, null);
            }

            // The clock restarts only when the trimmed text changes, compared case-sensitively.
            // Repeating the same title keeps building its age.
            if (!string.Equals(mem.UnknownTitle, trimmed, StringComparison.Ordinal))
            {
                mem.UnknownTitle = trimmed;
                mem.UnknownSince = nowUtc;
            }

            // On the first read of a new title the age is zero.
            return (mem.IdleStem, nowUtc - mem.UnknownSince);
        }
    }

    /// <summary>Log-only peek; does not touch the memory.</summary>
    private static string PeekCodexTitleMemory(string key)
    {
        lock (s_timeLock)
        {
            if (!s_codexTitles.TryGetValue(key, out var mem)) return "-";
            var stem = string.IsNullOrEmpty(mem.IdleStem) ? "?" : $"'{Truncate(mem.IdleStem, 24)}'";
            var unknown = mem.UnknownTitle is null ? "-" : FormatAge(DateTime.UtcNow - mem.UnknownSince);
            return $"stem={stem}/unknownFor={unknown}";
        }
    }

    /// <summary>
    /// The seam TerminalMonitor decides a tab's title through. UIA always comes first — it reads
    /// the tab the user is looking at — and every RPC title is fallback only (see the class note,
    /// and OSC 9;9 never becomes a title at all). The window-title fallback is agent-only: a plain
    /// shell tab keeps no title rather than inheriting an app's branding (the 〆 bug).
    /// </summary>
    public static (string BaseTitle, ClaudeTabState State) ResolveDetectedTitle(
        string kind, string? uiaTitle, string windowTitle, string? rpcTitle,
        bool preferAgentWindowActivity = false)
    {
        // A refreshed agent HWND is the tab the owned marker names. Its OSC title is authoritative
        // and beats a historical session title or the receiving tab's stale UIA name.
        if (preferAgentWindowActivity && string.Equals(kind, "agent", StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(windowTitle))
        {
            // With the preference on, an agent window caption that shows a state wins over UIA. A
            // caption with no state falls through to the normal order.
            var firstState = GetClaudeState(windowTitle);
            if (firstState != ClaudeTabState.None) return (windowTitle, firstState);
        }

        // A non-blank UIA title is returned even when it shows no state.
        if (!string.IsNullOrWhiteSpace(uiaTitle))
            return (uiaTitle, GetClaudeState(uiaTitle));
        // An agent tab whose UIA title was missed (the read races WT during a spinner change, or
        // the tab is scrolled out of the accessibility tree) must read exactly like a UIA-titled
        // agent tab. The window caption always carries the same spinner glyph, and RPC jobs (a
        // 36-hex default or `waiting for message`) must not stand above it.
        if (string.Equals(kind, "agent", StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(windowTitle))
        {
            var state = GetClaudeState(windowTitle);
            if (state != ClaudeTabState.None) return (windowTitle, state);
        }
        // A null RPC title becomes empty, which gives state None.
        var t = rpcTitle ?? "";
        return (t, GetClaudeState(t));
    }

    /// <summary>
    /// Project suffix of an Ixronex-managed tab title. The spinner is a cue, not the title, so it is
    /// stripped first (spike rev2): a spinner on a plain shell tab must not manufacture "X·".
    /// </summary>
    public static string ParseProject(string title)
    {
        // Only the single leading glyph is removed before the first '·' is looked up.
        var core = GetClaudeState(title) is not ClaudeTabState.None ? title[1..].TrimStart() : title;
        var dot = core.IndexOf('·');
        // A '·' at the very end, or no '·' at all, gives "".
        return dot >= 0 && dot + 1 < core.Length ? core[(dot + 1)..].Trim() : "";
    }

    private static Guid TryGetDesktopFromMarker(string tabId)
    {
        try
        {
            var path = Path.Combine(Path.GetTempPath(), "ixronex-tabs", $"{tabId}.json");
            if (!File.Exists(path)) return Guid.Empty;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty("instanceId", out var instEl)) return Guid.Empty;
            // The desktop GUID is taken from the second ':'-separated part of instanceId.
            // Guid.Empty stands for "unknown" on every failure path.
            var inst = (instEl.GetString() ?? "").Split(':');
            return inst.Length >= 2 && Guid.TryParse(inst[1], out var desktopId) ? desktopId : Guid.Empty;
        }
        catch { return Guid.Empty; }
    }

    private static string TryGetMarkerTabTitle(string tabId)
    {
        try
        {
            var path = Path.Combine(Path.GetTempPath(), "ixronex-tabs", $"{tabId}.json");
            // A missing file, missing property or parse error all give "".
            if (!File.Exists(path)) return "";
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("tabTitle", out var tt) ? tt.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    private static long TryGetMarkerCreatedAtMs(string tabId)
    {
        try
        {
            var path = Path.Combine(Path.GetTempPath(), "ixronex-tabs", $"{tabId}.json");
            if (!File.Exists(path)) return 0;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Only markers of kind "agent" that have a parseable createdAt give a time. Every
            // other case gives 0.
            if (!doc.RootElement.TryGetProperty("kind", out var kind) || kind.GetString() != "agent")
                return 0;
            if (!doc.RootElement.TryGetProperty("createdAt", out var created))
                return 0;
            return DateTimeOffset.TryParse(created.GetString(), null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var dto)
                ? dto.ToUnixTimeMilliseconds()
                : 0;
        }
        catch { return 0; }
    }
}
