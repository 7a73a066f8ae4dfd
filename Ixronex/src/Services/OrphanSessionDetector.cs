using System.Diagnostics;

namespace Ixronex.Services;

/// <summary>
/// Finds owned sessions whose Windows Terminal tab is gone while their shell (and tool) still run:
/// "windowless sessions". A tab is a candidate when no window claims it although UI Automation
/// could read its desktop and that desktop shows fewer tabs than it has markers. A candidate is
/// confirmed after it has stayed one for ConfirmAfter; confirmed tabs are left out of the scan
/// and listed in Current, from where the user may end their processes.
/// </summary>
public static class OrphanSessionDetector
{
    /// <summary>One owned row of a desktop scan, with the counts of its desktop.</summary>
    public sealed record Observation(
        string TabId,
        string Repo,
        string Kind,
        string DesktopId,
        string DesktopName,
        int PsPid,
        int ClaudePid,
        string Title,
        bool UiAttached,
        bool DesktopActive,
        int DeskUiaWindows,
        int DeskUiaTabs,
        int DeskMarkers);

    /// <summary>A confirmed windowless session; SinceUtc is when it was first seen without a window.</summary>
    public sealed record Orphan(
        string TabId,
        string Repo,
        string DesktopName,
        string Title,
        int PsPid,
        int ClaudePid,
        DateTime SinceUtc);

    /// <summary>A candidate has to stay windowless this long before it counts.</summary>
    internal static readonly TimeSpan ConfirmAfter = TimeSpan.FromMinutes(2);

    private static readonly object s_lock = new();
    private static readonly Dictionary<string, DateTime> s_candidateSince = new(StringComparer.OrdinalIgnoreCase);
    private static IReadOnlyList<Orphan> s_current = [];

    /// <summary>The orphans confirmed by the latest evaluation.</summary>
    public static IReadOnlyList<Orphan> Current
    {
        get { lock (s_lock) return s_current; }
    }

    /// <summary>True when the observation looks like a tab whose window is gone.</summary>
    internal static bool IsCandidate(Observation o) =>
        !o.UiAttached
        && o.PsPid > 0
        && o.DeskUiaWindows > 0
        && o.DeskUiaTabs < o.DeskMarkers;

    /// <summary>
    /// Updates the candidates from one scan and returns the tab ids confirmed as orphans. Tabs
    /// missing from the scan or no longer candidates start over.
    /// </summary>
    public static HashSet<string> Evaluate(List<Observation> observations, DateTime nowUtc)
    {
        var confirmed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var orphans = new List<Orphan>();
        var logLines = new List<string>();
        lock (s_lock)
        {
            var candidates = observations.Where(IsCandidate)
                .GroupBy(o => o.TabId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var gone in s_candidateSince.Keys.Where(id => !candidates.ContainsKey(id)).ToList())
            {
                s_candidateSince.Remove(gone);
                if (s_current.Any(o => string.Equals(o.TabId, gone, StringComparison.OrdinalIgnoreCase)))
                    logLines.Add($"[orphan-cleared] tid={gone}");
            }
            foreach (var (tabId, o) in candidates)
            {
                if (!s_candidateSince.TryGetValue(tabId, out var since))
                    s_candidateSince[tabId] = since = nowUtc;
                if (nowUtc - since < ConfirmAfter) continue;
                confirmed.Add(tabId);
                orphans.Add(new Orphan(tabId, o.Repo, o.DesktopName, o.Title, o.PsPid, o.ClaudePid, since));
                if (!s_current.Any(c => string.Equals(c.TabId, tabId, StringComparison.OrdinalIgnoreCase)))
                {
                    logLines.Add($"[orphan-detected] tid={tabId} kind={o.Kind} repo={o.Repo} desk='{o.DesktopName}' psPid={o.PsPid} " +
                        $"toolPid={o.ClaudePid} title='{o.Title}' deskUiaWindows={o.DeskUiaWindows} deskUiaTabs={o.DeskUiaTabs} " +
                        $"deskMarkers={o.DeskMarkers} since={since.ToLocalTime():HH:mm:ss}");
                }
            }
            s_current = orphans;
        }
        foreach (var line in logLines) LogService.Log("TerminalMonitor", line);
        return confirmed;
    }

    /// <summary>
    /// Ends the process tree of each orphan's shell, then its tool if that still runs. A process
    /// that started after the orphan was detected has reused the pid and is left alone (counted as
    /// failed). A process already gone counts as ended. Each outcome is logged as [orphan-kill].
    /// </summary>
    public static Task<(int Killed, int Failed)> KillAsync(IReadOnlyList<Orphan> orphans) => Task.Run(() =>
    {
        int killed = 0, failed = 0;
        foreach (var orphan in orphans)
        {
            var error = EndProcessTree(orphan.PsPid, orphan.SinceUtc);
            if (error == null && orphan.ClaudePid > 0)
                error = EndProcessTree(orphan.ClaudePid, orphan.SinceUtc);
            if (error == null) killed++; else failed++;
            LogService.Log("TerminalMonitor", $"[orphan-kill] tid={orphan.TabId} repo={orphan.Repo} psPid={orphan.PsPid} " +
                $"toolPid={orphan.ClaudePid} result={(error == null ? "ok" : "failed: " + error)}");
        }
        return (killed, failed);
    });

    /// <summary>Null when the process is ended or already gone; otherwise why it was not.</summary>
    private static string? EndProcessTree(int pid, DateTime orphanSinceUtc)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            if (process.StartTime.ToUniversalTime() > orphanSinceUtc)
                return "pid reused by a newer process";
            process.Kill(entireProcessTree: true);
            return null;
        }
        catch (ArgumentException)
        {
            // No process with this pid: it has already exited.
            return null;
        }
        catch (InvalidOperationException)
        {
            // The process exited between lookup and kill.
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}
