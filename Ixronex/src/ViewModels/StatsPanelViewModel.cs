/*
 * Computes today's run statistics from terminal session history and republishes them for binding.
 * RefreshFromLog reads every run in the entries returned since local midnight. It counts the runs
 * that started today and sums their minutes clipped to today, with open runs counted up to now. It
 * runs at construction, whenever tabs change, and from a one-shot timer that reschedules itself
 * just after each local midnight; the last two paths then invoke OnStatsUpdated.
 */
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

/// <summary>
/// Stats panel showing today's work summary.
/// </summary>
public sealed class StatsPanelViewModel : BaseViewModel
{
    private readonly TerminalSessionHistoryService _history;
    private System.Threading.Timer? _midnightTimer;

    public StatsPanelViewModel(TerminalSessionHistoryService history)
    {
        _history = history;
        RefreshFromLog();
        ScheduleNextMidnightRefresh();
    }

    private int _activeCount;
    public int ActiveCount
    {
        get => _activeCount;
        set => SetProperty(ref _activeCount, value);
    }

    private int _terminalCount;
    public int TerminalCount
    {
        get => _terminalCount;
        set => SetProperty(ref _terminalCount, value);
    }

    private string _runTimeDisplay = "0m";
    public string RunTimeDisplay
    {
        get => _runTimeDisplay;
        private set => SetProperty(ref _runTimeDisplay, value);
    }

    private string _runTimeCompactDisplay = "0m";
    public string RunTimeCompactDisplay
    {
        get => _runTimeCompactDisplay;
        private set => SetProperty(ref _runTimeCompactDisplay, value);
    }

    private int _runsCount;
    public int RunsCount
    {
        get => _runsCount;
        private set => SetProperty(ref _runsCount, value);
    }

    /// <summary>Accumulated minutes of all today's runs.</summary>
    public int RunTimeMinutes { get; private set; }

    /// <summary>Earliest StartedAtUtc of runs started today.</summary>
    public DateTime? OldestTodayRunStartedAtUtc { get; private set; }

    /// <summary>Latest StartedAtUtc of runs started today.</summary>
    public DateTime? LatestTodayRunStartedAtUtc { get; private set; }

    /// <summary>Number of runs with a null EndedAtUtc (still in-progress).</summary>
    public int OpenRunsCount { get; private set; }

    private bool _isCollapsed;
    public bool IsCollapsed
    {
        get => _isCollapsed;
        set { if (SetProperty(ref _isCollapsed, value)) OnPropertyChanged(nameof(CollapseGlyph)); }
    }

    public string CollapseGlyph => IsCollapsed ? "▸" : "▾";

    /// <summary>Invoked when stats change.</summary>
    public System.Action? OnStatsUpdated;

    /// <summary>Re-reads the log when tabs change.</summary>
    public void OnTabsChanged(IReadOnlyList<TerminalTab> tabs)
    {
        RefreshFromLog();
        OnStatsUpdated?.Invoke();
    }

    private void RefreshFromLog()
    {
        // Local midnight is converted to UTC so it compares directly with the UTC run timestamps.
        var todayStartUtc = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Local).ToUniversalTime();
        var nowUtc = DateTime.UtcNow;

        int totalMinutes = 0;
        int count = 0;
        int openCount = 0;
        DateTime? oldest = null;
        DateTime? latest = null;

        var entries = _history.GetHistorySince(todayStartUtc);
        foreach (var entry in entries)
        {
            foreach (var run in entry.Runs)
            {
                // An open run is treated as ending now, so its minutes keep growing on each
                // refresh.
                var endUtc = run.EndedAtUtc ?? nowUtc;

                // Open runs are counted before the today filters, including one that started
                // before midnight.
                if (run.EndedAtUtc == null) openCount++;

                // Runs that ended by midnight contribute nothing.
                if (endUtc <= todayStartUtc) continue;

                if (run.StartedAtUtc >= todayStartUtc)
                {
                    count++;

                    if (oldest == null || run.StartedAtUtc < oldest.Value) oldest = run.StartedAtUtc;
                    if (latest == null || run.StartedAtUtc > latest.Value) latest = run.StartedAtUtc;
                }

                var start = run.StartedAtUtc;
                // Runs spanning midnight are clipped, e.g. a run from 23:30 yesterday to 00:45
                // today adds 45 minutes.
                var effectiveStart = start < todayStartUtc ? todayStartUtc : start;

                if (endUtc > effectiveStart)
                    totalMinutes += (int)(endUtc - effectiveStart).TotalMinutes;
            }
        }

        RunTimeMinutes = totalMinutes;
        RunTimeDisplay = FormatMinutes(totalMinutes);
        RunTimeCompactDisplay = FormatMinutesCompact(totalMinutes);
        RunsCount = count;
        OpenRunsCount = openCount;
        OldestTodayRunStartedAtUtc = oldest;
        LatestTodayRunStartedAtUtc = latest;
    }

    /// <summary>
    /// Gives hours and minutes, e.g. 135 gives "2h 15m" and 45 gives "45m"; zero or less gives
    /// "0m".
    /// </summary>
    private static string FormatMinutes(int totalMinutes)
    {
        if (totalMinutes <= 0) return "0m";
        int hours = totalMinutes / 60;
        int mins = totalMinutes % 60;
        return hours > 0 ? $"{hours}h {mins}m" : $"{mins}m";
    }

    /// <summary>
    /// Drops the minutes once an hour is reached, e.g. 135 gives "2h" and 59 gives "59m".
    /// </summary>
    private static string FormatMinutesCompact(int totalMinutes)
    {
        if (totalMinutes <= 0) return "0m";
        int hours = totalMinutes / 60;
        return hours > 0 ? $"{hours}h" : $"{totalMinutes}m";
    }

    private void ScheduleNextMidnightRefresh()
    {
        var now = DateTime.Now;
        var tomorrowMidnight = DateTime.Today.AddDays(1);
        // The extra second makes the refresh land just after midnight, when DateTime.Today has
        // already rolled over.
        var due = tomorrowMidnight - now + TimeSpan.FromSeconds(1);
        if (due <= TimeSpan.Zero) due = TimeSpan.FromMinutes(1);

        // The previous timer is disposed so only one pending refresh exists.
        _midnightTimer?.Dispose();
        // InfiniteTimeSpan as the period makes this a single firing rather than a repeating timer.
        _midnightTimer = new System.Threading.Timer(OnMidnightRefresh, null, due, System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void OnMidnightRefresh(object? _)
    {
        RefreshFromLog();
        OnStatsUpdated?.Invoke();
        ScheduleNextMidnightRefresh();
    }
}
