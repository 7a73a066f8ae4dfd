/*
 * Works out what each terminal tab is doing from its title's leading glyph, the visible text at
 * the end of its screen, and the tab marker JSON files, and merges desktop-level window
 * observations into the rows this app owns. Codex titles carry no glyph, so ObserveCodexTitle
 * keeps per-tab memory in s_codexTitles under s_timeLock, and GetCodexState uses that memory to
 * tell idle from working. Titles are resolved through ResolveDetectedTitle, then ParseProject and
 * the marker readers. Every marker reader returns an empty value instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Ixronex.Helpers;
using Ixronex.Shared;

namespace Ixronex.Services;

public partial class TerminalMonitorService : IDisposable
{
    /// <summary>
    /// Groups rows by desktop and, on each desktop, pairs owned agent rows that are not yet
    /// confirmed with non-owned attached windows showing agent activity, matching them by position
    /// after sorting. Paired owned rows get the aggregated state and confidence, and the compared
    /// windows are removed. Rows without a DesktopId pass through unchanged.
    /// </summary>
    public static List<DesktopTerminalInfo> ReconcileDesktopAggregateActivity(
        IReadOnlyList<DesktopTerminalInfo> terminals)
    {
        // Works on a copy, so replacing and removing rows never changes the caller's list.
        var reconciled = terminals.ToList();
        foreach (var desktopGroup in terminals
            .Where(t => !string.IsNullOrEmpty(t.DesktopId))
            .GroupBy(t => t.DesktopId!))
        {
            // Sorting by TabId makes the pairing with observed windows repeatable from one call to
            // the next.
            var owned = desktopGroup
                .Where(t => t.IxronexOwned
                    && t.Kind is "claude" or "agent" or ""
                    && t.ProcessState == TerminalProcessState.Running
                    && t.UiState == TerminalUiState.Attached
                    && t.ObservationConfidence != TerminalObservationConfidence.Confirmed)
                .OrderBy(t => t.TabId, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Working windows sort first so that, when the counts differ, the Working ones are the
            // ones taken for comparison.
            var observed = desktopGroup
                .Where(t => !t.IxronexOwned
                    && t.UiState == TerminalUiState.Attached
                    && IsRuntimeAgentObservation(t))
                .OrderByDescending(t => t.ClaudeState == ClaudeTabState.Working)
                .ThenBy(t => t.WtHwndHex, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A desktop needs at least one row of each kind before there is anything to reconcile.
            if (owned.Count == 0 || observed.Count == 0) continue;

            // When the counts differ, compare only Working observations, at most
            // one per owned row.
            var countAligned = owned.Count == observed.Count;
            // Example: 2 owned rows and 3 observed windows with one Working gives a single
            // comparison, which updates only the owned row whose TabId sorts first. With 2 and 2,
            // both pairs are compared even when they are idle.
            var comparable = countAligned
                ? observed
                : observed.Where(t => t.ClaudeState == ClaudeTabState.Working).Take(owned.Count).ToList();

            for (var i = 0; i < comparable.Count; i++)
            {
                // Looks up the row's position in the working copy so the replacement lands in the
                // caller's original order.
                var ownedIndex = reconciled.FindIndex(t =>
                    t.IxronexOwned && string.Equals(t.TabId, owned[i].TabId, StringComparison.OrdinalIgnoreCase));
                if (ownedIndex < 0) continue;

                // The observed window counts as Confirmed, while the owned row keeps its own
                // confidence, so the resolver can weigh direct evidence against retained state.
                var resolved = TerminalActivityResolver.ResolveAggregate(
                    new TerminalActivityResolution(owned[i].ClaudeState,
                        owned[i].ObservationConfidence),
                    new TerminalActivityResolution(comparable[i].ClaudeState,
                        TerminalObservationConfidence.Confirmed));
                var state = resolved.State;
                // StateAt keeps the owned timestamp when the state is unchanged and takes the
                // window's timestamp when the state moved. "desktop-aggregate-preserved" marks an
                // owned state that was kept against a different observation.
                reconciled[ownedIndex] = owned[i] with
                {
                    ClaudeState = state,
                    StateAt = state == owned[i].ClaudeState ? owned[i].StateAt : comparable[i].StateAt,
                    MatchSource = state == owned[i].ClaudeState && state != comparable[i].ClaudeState
                        ? "desktop-aggregate-preserved" : "desktop-aggregate",
                    ObservationConfidence = resolved.Confidence
                };
            }

            // A compared observed window on the same desktop is evidence for the
            // owned row, not an extra worker, so it is dropped from the list.
            var observedHwnds = comparable.Select(t => t.WtHwndHex)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only windows that were compared are dropped. Observed windows left out when the
            // counts differ stay in the list as separate entries.
            reconciled.RemoveAll(t =>
                !t.IxronexOwned
                && string.Equals(t.DesktopId, desktopGroup.Key, StringComparison.OrdinalIgnoreCase)
                && observedHwnds.Contains(t.WtHwndHex));
        }
        return reconciled;
    }

    /// <summary>
    /// Resolves a single pair with the owned side treated as Retained and the observed side as
    /// Confirmed, and returns only the resulting state.
    /// </summary>
    public static ClaudeTabState ResolveAggregateActivityState(
        ClaudeTabState ownedState, ClaudeTabState observedState)
    {
        return TerminalActivityResolver.ResolveAggregate(
            new TerminalActivityResolution(ownedState, TerminalObservationConfidence.Retained),
            new TerminalActivityResolution(observedState, TerminalObservationConfidence.Confirmed)).State;
    }

    /// <summary>
    /// A window counts as agent activity when its title maps to a state, or when its base title
    /// parses as a GUID.
    /// </summary>
    private static bool IsRuntimeAgentObservation(DesktopTerminalInfo terminal) =>
        terminal.ClaudeState != ClaudeTabState.None
        || Guid.TryParse(terminal.BaseTitle, out _);

    private static string TryReadTailFromWindow(UiaTerminalWindow wt)
    {
        // Any UIA failure gives an empty tail, which ClassifyTailState treats as no evidence.
        try { return UiaClient.ReadTail(wt, TerminalTailCharacterLimit); } catch { }
        return "";
    }

    /// <summary>Searches s_workingSince/s_doneSince for a title similar to <paramref name="newTitle"/> whose
    /// done event is recent enough to merge.  Returns the matching old title, or null when no candidate
    /// matches the similarity + window criteria.  Caller must already hold s_timeLock.</summary>
    private static string FindSimilarActiveSessionLocked(string newTitle, DateTime now)
    {
        var newTokens = TokenizeTitle(newTitle);
        if (newTokens.Count == 0) return null;
        string best = null;
        double bestScore = 0;
        foreach (var kvp in s_workingSince)
        {
            var candidate = kvp.Key;
            if (candidate == newTitle) continue;
            // Only sessions that have both a working time and a done time can be merged.
            if (!s_doneSince.TryGetValue(candidate, out var doneAt)) continue;
            if ((now - doneAt) > TitleSimilarityWindow) continue;
            var candidateTokens = TokenizeTitle(candidate);
            if (candidateTokens.Count == 0) continue;
            // Overlap is shared tokens divided by the larger token set. For example, {fix,
            // ixronex, app} against {fix, ixronex} gives 2/3.
            var overlap = (double)candidateTokens.Intersect(newTokens).Count() / Math.Max(newTokens.Count, candidateTokens.Count);
            // The strict greater-than means that, on a tie, the first candidate enumerated is
            // kept.
            if (overlap >= TitleSimilarityThreshold && overlap > bestScore)
            {
                best = candidate;
                bestScore = overlap;
            }
        }
        return best;
    }

    /// <summary>
    /// Splits on the listed separators, lowercases, and drops tokens shorter than two characters.
    /// For example, "Fix · ixronex-app" gives {fix, ixronex, app}.
    /// </summary>
    private static HashSet<string> TokenizeTitle(string title)
        => title
            .Split(new[] { ' ', '·', '-', '_', '/', '.', ':' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.ToLowerInvariant())
            .Where(t => t.Length >= 2)
            .ToHashSet();

    /// <summary>
    /// These phrases are matched case-sensitively.
    /// </summary>
    private static bool IsAskingTail(string tail)
        => !string.IsNullOrEmpty(tail) &&
           (tail.Contains("Enter to select") || tail.Contains("Enter to confirm"));

    /// <summary>
    /// Matched with case ignored. Any one of the three phrases is enough.
    /// </summary>
    private static bool IsCompactingTail(string tail)
        => !string.IsNullOrEmpty(tail)
           && (tail.Contains("ompacting", StringComparison.OrdinalIgnoreCase)
               || tail.Contains("ompaction", StringComparison.OrdinalIgnoreCase)
               || tail.Contains("ompressing context", StringComparison.OrdinalIgnoreCase));

    private static ClaudeTabState? ClassifyTailState(string tail)
    {
        if (string.IsNullOrEmpty(tail)) return null;
        // Compacting is checked before asking, so a tail containing both reads as Compacting.
        if (IsCompactingTail(tail)) return ClaudeTabState.Compacting;
        if (IsAskingTail(tail)) return ClaudeTabState.Asking;
        return null;
    }

    /// <summary>
    /// Only the first character is inspected, so a glyph later in the title is ignored.
    /// </summary>
    public static ClaudeTabState GetClaudeState(string title)
    {
        if (string.IsNullOrEmpty(title)) return ClaudeTabState.None;
        var c = title[0];
        if (c == '◐' || c == '◑') return ClaudeTabState.Working; // tide
        // This range is the Unicode Braille Patterns block, U+2800 to U+28FF.
        if (c >= '⠀' && c <= '⣿') return ClaudeTabState.Working; // braille
        if (c == '✳') return ClaudeTabState.Done;                // eight-star
        return ClaudeTabState.None;
    }

    public static ClaudeTabState GetCodexState(
        string title,
        string? markerTitle = null,
        string? knownIdleStem = null,
        TimeSpan? sameTitleFor = null)
    {
        if (string.IsNullOrWhiteSpace(title)) return ClaudeTabState.None;
        // Prefer Claude's explicit icons when a runtime clearly shows them.
        var rendererState = GetClaudeState(title);
        // A leading glyph decides the result before any of the Codex heuristics run.
        if (rendererState != ClaudeTabState.None) return rendererState;

        var trimmed = title.Trim();
        // Bare GUID titles and titles containing '·' are never read as Codex activity.
        if (Guid.TryParse(trimmed, out _)) return ClaudeTabState.None;
        if (trimmed.Contains('·')) return ClaudeTabState.None;

        // A title equal to the marker's title or the known idle stem counts as idle.
        if (!string.IsNullOrWhiteSpace(markerTitle)
            && string.Equals(trimmed, markerTitle.Trim(), StringComparison.OrdinalIgnoreCase))
            return ClaudeTabState.None;
        if (!string.IsNullOrWhiteSpace(knownIdleStem)
            && string.Equals(trimmed, knownIdleStem.Trim(), StringComparison.Ordinal))
            return ClaudeTabState.None;
        // An unrecognized title that has stayed the same for at least
        // CodexUnknownTitleWorkingWindow is treated as idle. For example, if the window is 30s, a
        // title unchanged for 45s gives None, while one unchanged for 5s falls through to Working.
        if (sameTitleFor.HasValue && sameTitleFor.Value >= CodexUnknownTitleWorkingWindow)
            return ClaudeTabState.None;

        // Any other non-empty, unrecognized title counts as Working.
        return ClaudeTabState.Working;
    }

    /// <summary>
    /// Returns the tab's remembered idle stem and how long the current unrecognized title has
    /// stayed the same. Both are null for an empty key or a blank title.
    /// </summary>
    private static (string? KnownIdleStem, TimeSpan? UnknownTitleFor) ObserveCodexTitle(
        string tabKey, string title, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(tabKey) || string.IsNullOrWhiteSpace(title)) return (null, null);
        var normalized = title.Trim();
        lock (s_timeLock)
        {
            if (!s_codexTitles.TryGetValue(tabKey, out var memory))
                s_codexTitles[tabKey] = memory = new CodexTitleMemory();
            // A title with a glyph records its base title as the idle stem and ends any run of
            // unrecognized titles.
            if (GetClaudeState(normalized) != ClaudeTabState.None)
            {
                var renderedBaseTitle = GetBaseTitle(normalized);
                if (!string.IsNullOrWhiteSpace(renderedBaseTitle))
                    memory.IdleStem = renderedBaseTitle;
                memory.UnknownTitle = null;
                // A rendered title remembers its stem and ends any unknown-title run.
                return (memory.IdleStem, null);
            }
            // A new unrecognized title restarts the clock, and a repeat keeps it running. For
            // example, "build" seen at t and again at t+10s returns 10s.
            if (!string.Equals(memory.UnknownTitle, normalized, StringComparison.Ordinal))
            {
                memory.UnknownTitle = normalized;
                memory.UnknownSince = nowUtc;
            }
            return (memory.IdleStem, nowUtc - memory.UnknownSince);
        }
    }

    /// <summary>
    /// Builds a short diagnostic string for the tab's title memory. It gives "-" when the tab has
    /// no memory.
    /// </summary>
    private static string PeekCodexTitleMemory(string key)
    {
        lock (s_timeLock)
        {
            if (!s_codexTitles.TryGetValue(key, out var memory)) return "-";
            var stem = string.IsNullOrEmpty(memory.IdleStem) ? "?" : "'" + Truncate(memory.IdleStem, 24) + "'";
            var unknown = memory.UnknownTitle == null ? "-" : FormatAge(DateTime.UtcNow - memory.UnknownSince);
            return $"stem={stem}/unknownFor={unknown}";
        }
    }

    /// <summary>
    /// Tries sources in order: an agent window title with a glyph, but only when
    /// preferAgentWindowActivity is set; then the UIA title; then an agent window title with a
    /// glyph; then the RPC title.
    /// </summary>
    public static (string Title, ClaudeTabState State) ResolveDetectedTitle(
        string kind,
        string? uiaTitle,
        string? windowTitle,
        string? rpcTitle,
        bool preferAgentWindowActivity = false)
    {
        // When requested, an agent window's rendered activity title wins over
        // the UIA title.
        if (preferAgentWindowActivity
            && string.Equals(kind, "agent", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(windowTitle))
        {
            var rendererState = GetClaudeState(windowTitle);
            if (rendererState != ClaudeTabState.None)
                return (windowTitle, rendererState);
        }
        // A non-blank UIA title wins even when it shows no glyph, so a later window title is never
        // consulted.
        if (!string.IsNullOrWhiteSpace(uiaTitle))
            return (uiaTitle, GetClaudeState(uiaTitle));

        if (string.Equals(kind, "agent", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(windowTitle))
        {
            var rendererState = GetClaudeState(windowTitle);
            if (rendererState != ClaudeTabState.None)
                return (windowTitle, rendererState);
        }

        // A null RPC title becomes "", which maps to None.
        var fallback = rpcTitle ?? "";
        return (fallback, GetClaudeState(fallback));
    }

    /// <summary>
    /// For example, "✳ Fix bug · ixronex" gives "ixronex". The result is "" when there is no '·' or it is
    /// the last character.
    /// </summary>
    public static string ParseProject(string title)
    {
        // The glyph is removed first so that a leading state character never ends up in the
        // project name.
        var stripped = GetClaudeState(title) != ClaudeTabState.None ? title[1..].TrimStart() : title;
        var dotIdx = stripped.IndexOf('·');
        if (dotIdx < 0 || dotIdx + 1 >= stripped.Length) return "";
        return stripped[(dotIdx + 1)..].Trim();
    }

    /// <summary>
    /// Reads the marker's instanceId, which must contain ':', and parses the text between the first
    /// and second colon as the desktop GUID. A missing file, a missing property, bad JSON or an
    /// unparsable GUID all give Guid.Empty.
    /// </summary>
    private static Guid TryGetDesktopFromMarker(string tabId)
    {
        try
        {
            var markerPath = Path.Combine(IxronexTabService.TabsDir, tabId + ".json");
            if (!File.Exists(markerPath)) return Guid.Empty;
            using var doc = JsonDocument.Parse(File.ReadAllText(markerPath));
            if (!doc.RootElement.TryGetProperty("instanceId", out var iid)) return Guid.Empty;
            var parts = (iid.GetString() ?? "").Split(':');
            if (parts.Length < 2) return Guid.Empty;
            return Guid.TryParse(parts[1], out var g) ? g : Guid.Empty;
        }
        catch { return Guid.Empty; }
    }

    /// <summary>
    /// Returns the marker's tabTitle. A missing file, a missing property, a null value or any read
    /// error gives "".
    /// </summary>
    private static string TryGetMarkerTabTitle(string tabId)
    {
        try
        {
            var markerPath = Path.Combine(IxronexTabService.TabsDir, tabId + ".json");
            if (!File.Exists(markerPath)) return "";
            using var doc = JsonDocument.Parse(File.ReadAllText(markerPath));
            return doc.RootElement.TryGetProperty("tabTitle", out var t) ? t.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns the marker's createdAt as Unix milliseconds, but only for markers whose kind is
    /// "agent". Every other case, including a parse failure, gives 0.
    /// </summary>
    private static long TryGetMarkerCreatedAtMs(string tabId)
    {
        try
        {
            var markerPath = Path.Combine(IxronexTabService.TabsDir, tabId + ".json");
            if (!File.Exists(markerPath)) return 0;
            using var doc = JsonDocument.Parse(File.ReadAllText(markerPath));
            if (!doc.RootElement.TryGetProperty("kind", out var kind) || kind.GetString() != "agent") return 0;
            if (!doc.RootElement.TryGetProperty("createdAt", out var createdAt)) return 0;
            return DateTimeOffset.TryParse(createdAt.GetString(), null, DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed.ToUnixTimeMilliseconds()
                : 0;
        }
        catch { return 0; }
    }
}
