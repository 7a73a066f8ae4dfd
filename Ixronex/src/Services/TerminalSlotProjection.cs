/*
 * Projects saved terminal slots and live terminal sessions onto the repositories of every project,
 * producing ordered display rows. Build gathers each distinct repo path, resolves every slot to
 * the single path its project and repo name identify, then routes each eligible session by slot
 * owner, by path, or by a unique folder name. Rows for the selected project come first, then rows
 * holding terminals or slots, then the rest. Sessions with no unique repo, and slots with no
 * owner, get extra rows placed just ahead of that last tier. PathKey and RepoName normalise paths
 * for all comparisons.
 */
using Ixronex.Models;

namespace Ixronex.Services;

// Pure saved-slot-to-current-repo projection. Each slot has at most one
// Project+repo owner; matching current repo identity only controls visibility.
public static class TerminalSlotProjection
{
    public static IReadOnlyList<TerminalRepoProjection> Build(
        IReadOnlyList<IxronexProject> projects,
        IxronexProject? selected,
        IEnumerable<TerminalSession> sessions,
        IReadOnlyList<TerminalSlot>? slots = null)
    {
        slots ??= [];
        // Keys are deduplicated ignoring case, so a path listed by two projects keeps the first
        // project's name.
        var currentRepos = new List<(string Key, string Name, string Project, string Path)>();
        var currentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var project in projects)
            foreach (var path in project.RepoPaths.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                var key = PathKey(path);
                if (currentKeys.Add(key))
                    currentRepos.Add((key, RepoName(path), project.Name, path));
            }

        // Slot ids must be unique ignoring case or ToDictionary throws. The owner is null when the
        // project and repo name match zero or several distinct paths, such as two folders named
        // "api" in one project.
        var owners = slots.ToDictionary(s => s.Id,
            s =>
            {
                var matches = projects
                    .Where(p => p.Name.Equals(s.ProjectName, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(p => p.RepoPaths)
                    .Where(p => RepoName(p).Equals(s.RepoKey, StringComparison.OrdinalIgnoreCase))
                    .Select(PathKey)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                return matches.Length == 1 ? matches[0] : null;
            },
            StringComparer.OrdinalIgnoreCase);
        // DistinctBy keeps the first eligible session for each tab id.
        var terminals = sessions.Where(IsEligible)
            .DistinctBy(s => s.TabId, StringComparer.OrdinalIgnoreCase).ToArray();
        var current = new HashSet<string>(selected?.RepoPaths.Select(PathKey) ?? [], StringComparer.OrdinalIgnoreCase);
        var groups = currentRepos.ToDictionary(r => r.Key,
            _ => new List<TerminalSession>(), StringComparer.OrdinalIgnoreCase);
        var unmatched = new Dictionary<string, List<TerminalSession>>(StringComparer.OrdinalIgnoreCase);
        // A null owner never equals a key, so ownerless slots are not attached to any repo row
        // here.
        IReadOnlyList<TerminalSlot> SavedFor(string key) => slots.Where(s => key.Equals(owners[s.Id], StringComparison.OrdinalIgnoreCase)).ToArray();
        bool SingleProject(string project, string repo) => projects
            .Where(p => p.Name.Equals(project, StringComparison.OrdinalIgnoreCase))
            .SelectMany(p => p.RepoPaths)
            .Where(p => RepoName(p).Equals(repo, StringComparison.OrdinalIgnoreCase))
            .Select(PathKey)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() == 1;
        foreach (var terminal in terminals)
        {
            // A session whose tab id matches a saved slot may only join that slot's owner row.
            // With no single owner it is skipped here and reappears with the unclaimed-slot rows
            // below.
            var known = slots.FirstOrDefault(s => s.Id.Equals(terminal.TabId, StringComparison.OrdinalIgnoreCase));
            var exact = known == null
                ? currentRepos.Where(r => PathKey(terminal.Repo) == r.Key).ToArray()
                : currentRepos.Where(r => r.Key.Equals(owners[known.Id], StringComparison.OrdinalIgnoreCase)).ToArray();
            if (known != null && exact.Length != 1) continue;
            // Name fallback: a session with repo "api" joins a row only when exactly one current
            // repo folder is named "api". Otherwise it is kept under its raw repo string.
            if (exact.Length == 0)
                exact = currentRepos.Where(r => string.Equals(r.Name, terminal.Repo, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (exact.Length == 1) groups[exact[0].Key].Add(terminal);
            else
            {
                if (!unmatched.TryGetValue(terminal.Repo, out var list))
                    unmatched[terminal.Repo] = list = [];
                list.Add(terminal);
            }
        }
        var currentOrder = (selected?.RepoPaths ?? [])
            .Select((p, i) => (Path: PathKey(p), Order: i))
            .GroupBy(p => p.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Order, StringComparer.OrdinalIgnoreCase);
        // Tier 0 is the selected project, tier 1 is rows with terminals or saved slots, and tier 2
        // is everything else, which is also the condition passed as the fifth flag.
        var result = currentRepos
            .OrderBy(r => current.Contains(r.Key) ? 0 : groups[r.Key].Count > 0 || SavedFor(r.Key).Count > 0 ? 1 : 2)
            .ThenBy(r => currentOrder.GetValueOrDefault(r.Key, int.MaxValue))
            .Select(r => new TerminalRepoProjection(r.Key, r.Name, r.Project, r.Path,
                !current.Contains(r.Key) && groups[r.Key].Count == 0 && SavedFor(r.Key).Count == 0,
                !SingleProject(r.Project, r.Name), groups[r.Key]) { Slots = SavedFor(r.Key) })
            .ToList();
        // Extra rows go before the first tier-2 row, or at the end if there is none.
        var otherIndex = result.FindIndex(r => r.IsOther);
        if (otherIndex < 0) otherIndex = result.Count;
        foreach (var group in unmatched.OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            result.Insert(otherIndex++, new(
                $"unmatched:{group.Key}",
                RepoName(group.Key),
                "",
                "",
                false,
                currentRepos.Count(r => string.Equals(r.Name, group.Key, StringComparison.OrdinalIgnoreCase)) > 1,
                group.Value));
        // Slots still unclaimed are grouped by RepoIdentity and carry the sessions skipped earlier
        // because of their tab ids.
        var claimedSlots = result.SelectMany(r => r.Slots).Select(s => s.Id).ToArray();
        foreach (var group in slots.Where(s => !claimedSlots.Contains(s.Id)).GroupBy(s => s.RepoIdentity))
            result.Insert(otherIndex++, new($"saved:{group.Key}", group.First().RepoKey, group.First().ProjectName, "",
                false, true,
                terminals.Where(t => group.Any(slot => slot.Id.Equals(t.TabId, StringComparison.OrdinalIgnoreCase))).ToArray())
            { Slots = group.ToArray() });
        return result;
    }

    /// <summary>
    /// A null Kind matches none of the listed patterns, so such sessions are excluded.
    /// </summary>
    public static bool IsEligible(TerminalSession s) =>
        s.IsRunning && s.IxronexOwned && !string.IsNullOrWhiteSpace(s.TabId) &&
        !string.IsNullOrWhiteSpace(s.Repo) &&
        s.Kind is "claude" or "rc" or "claude-rc" or "agent" or "codex" or "celldev" or "";

    /// <summary>
    /// For example, "C:/src/api/" becomes "C:\src\api", and RepoName then yields "api".
    /// </summary>
    public static string PathKey(string path) => path.Replace('/', '\\').TrimEnd('\\');
    public static string RepoName(string path) => Path.GetFileName(PathKey(path));
}

public sealed record TerminalSlotRestoreEvidence(
    string Directory,
    string Branch,
    bool HasTranscript,
    SessionRestore.HandoffEntry Handoff,
    string? Issue = null,
    string? DesktopName = null);
