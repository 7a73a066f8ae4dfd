/*
 * Tests AllTerminalStore, which turns successive terminal scans into TerminalSession records,
 * together with TerminalCompletionAlertCoordinator, which confirms a finished tab after a delay.
 * Joined wires the store's SessionsChanged to the coordinator. Confirmed completions collect in a
 * ConcurrentQueue, which the tests poll or wait on. The clock-driven tests pass a lambda over a
 * local DateTime to the store and move that value by hand, covering missed scans, dropping old
 * sessions and how the work start time is kept. TerminalActivityResolverTests check how one
 * observation, and then a pair of resolutions, produce a state and a confidence.
 */
using System.Collections.Concurrent;
using Ixronex.Models;
using Ixronex.Services;
using Xunit;
using static Ixronex.Tests.TestSupport.TerminalScan;

namespace Ixronex.Tests;

public class TerminalStoreTests
{
    /// <summary>
    /// recheckMs is the coordinator's first interval. The first test uses 50 ms so the alert
    /// arrives quickly; the second uses 500 ms so resumed work can land inside the window. The
    /// second interval is fixed at 50 ms.
    /// </summary>
    private static (AllTerminalStore Store, ConcurrentQueue<TerminalCompletionAlertCoordinator.Completion> Alerts) Joined(int recheckMs)
    {
        // Joined as WorkspaceViewModel.OnTerminalSessionsChanged joins them.
        var store = new AllTerminalStore();
        var coordinator = new TerminalCompletionAlertCoordinator(
            TimeSpan.FromMilliseconds(recheckMs), TimeSpan.FromMilliseconds(50));
        var alerts = new ConcurrentQueue<TerminalCompletionAlertCoordinator.Completion>();
        coordinator.CompletionConfirmed += alerts.Enqueue;
        store.SessionsChanged += coordinator.Observe;
        return (store, alerts);
    }

    [Fact]
    public async Task Working_then_done_raises_one_completion_alert()
    {
        var (store, alerts) = Joined(50);
        // A state time ten seconds in the past should become the session's StartedAtUtc and,
        // later, the alert's start time.
        var startedAt = DateTime.UtcNow.AddSeconds(-10);

        store.Update([Row("t1", ClaudeTabState.Working, startedAt)]);
        var working = Assert.Single(store.Current);
        Assert.True(working.IsActive);
        Assert.Equal(startedAt, working.StartedAtUtc);

        store.Update([Row("t1", ClaudeTabState.Done, DateTime.UtcNow)]);
        await WaitUntil(() => !alerts.IsEmpty);
        // A repeated Done scan must not produce a second alert. The 300 ms pause gives a duplicate
        // time to appear before the queue is counted.
        store.Update([Row("t1", ClaudeTabState.Done)]);
        await Task.Delay(300);

        var alert = Assert.Single(alerts);
        Assert.Equal(1, alert.Count);
        // The alert carries the start of the work it completes, not the time of the Done scan.
        Assert.Equal(startedAt, alert.StartedAtUtc);
        var done = Assert.Single(store.Current);
        Assert.Equal(ClaudeActivity.Done, done.Activity);
        Assert.NotNull(done.FinishedAtUtc);
    }

    [Fact]
    public async Task Resumed_work_cancels_the_alert_and_foreign_tabs_do_not_hold_it()
    {
        // Uses a 500 ms window so the Done-then-Working pair below falls inside it. The foreign
        // tab stays Working in every scan.
        var (store, alerts) = Joined(500);
        var foreign = Row("x", ClaudeTabState.Working, owned: false);

        store.Update([Row("t1", ClaudeTabState.Working), foreign]);
        store.Update([Row("t1", ClaudeTabState.Done), foreign]);
        // Working resumes right after Done, and the 900 ms wait, past the 500 ms window, proves
        // the pending alert was cancelled rather than delayed.
        store.Update([Row("t1", ClaudeTabState.Working), foreign]);
        await Task.Delay(900);
        Assert.Empty(alerts);

        // A Done that is not interrupted confirms, even though the foreign tab is still working.
        store.Update([Row("t1", ClaudeTabState.Done), foreign]);
        await WaitUntil(() => !alerts.IsEmpty);
        Assert.Equal(1, Assert.Single(alerts).Count);
    }

    [Fact]
    public void Tab_missed_three_scans_completes_and_is_dropped_a_day_later()
    {
        var now = new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc);
        // The store reads time only through this lambda, so assigning now below moves its clock.
        var store = new AllTerminalStore(() => now);
        store.Update([Row("t1", ClaudeTabState.Working)]);

        // The first two empty scans leave t1 running. The third missed scan ends it as Completed
        // and Idle, with EndedAtUtc set to the current clock.
        store.Update([]);
        store.Update([]);
        Assert.True(Assert.Single(store.Current).IsRunning);
        store.Update([]);
        var ended = Assert.Single(store.Current);
        Assert.Equal(TerminalLifecycle.Completed, ended.Lifecycle);
        Assert.Equal(ClaudeActivity.Idle, ended.Activity);
        Assert.Equal(now, ended.EndedAtUtc);

        // Twenty-four hours after it ended, the next scan drops the session entirely.
        now = now.AddHours(24);
        store.Update([]);
        Assert.Empty(store.Current);
    }

    [Fact]
    public void Work_start_survives_a_short_pause_but_not_idle_or_a_stale_state_time()
    {
        var t0 = new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc);
        var now = t0;
        var store = new AllTerminalStore(() => now);
        // Scan feeds a single t1 row with the given state and state time and returns the only
        // session.
        TerminalSession Scan(ClaudeTabState state, DateTime? stateAt)
        {
            store.Update([Row("t1", state, stateAt)]);
            return Assert.Single(store.Current);
        }

        // The first Working scan starts the work at the row's state time, t0 minus 30 s, not at
        // the clock.
        Assert.Equal(t0.AddSeconds(-30), Scan(ClaudeTabState.Working, t0.AddSeconds(-30)).StartedAtUtc);
        now = t0.AddSeconds(30);
        // Asking at t0 plus 30 s keeps the start and sets FinishedAtUtc to the current clock.
        var asking = Scan(ClaudeTabState.Asking, now);
        Assert.Equal(t0.AddSeconds(-30), asking.StartedAtUtc);
        Assert.Equal(now, asking.FinishedAtUtc);
        now = t0.AddSeconds(60);
        // Working again 30 s later keeps the original start, so a short pause does not restart the
        // work.
        Assert.Equal(t0.AddSeconds(-30), Scan(ClaudeTabState.Working, now).StartedAtUtc);

        now = t0.AddSeconds(90);
        // A scan with None and no state time clears the start.
        Assert.Null(Scan(ClaudeTabState.None, null).StartedAtUtc);
        now = t0.AddMinutes(10);
        // After that idle scan, Working with a state time five minutes old starts at the clock
        // rather than at that stale time.
        Assert.Equal(now, Scan(ClaudeTabState.Working, now.AddMinutes(-5)).StartedAtUtc);
    }
}

public class TerminalActivityResolverTests
{
    [Fact]
    public void Agent_without_ui_evidence_is_unknown_not_idle()
    {
        // This agent row observes None with the third argument false, and the resolver reports
        // Unknown with Unavailable confidence instead of trusting None.
        var blind = TerminalActivityResolver.ResolveObservation(new("agent", ClaudeTabState.None, false, true));
        Assert.Equal(new TerminalActivityResolution(ClaudeTabState.Unknown, TerminalObservationConfidence.Unavailable), blind);

        // The same agent row with the third argument true keeps None as Confirmed.
        var seen = TerminalActivityResolver.ResolveObservation(new("agent", ClaudeTabState.None, true, true));
        Assert.Equal(new TerminalActivityResolution(ClaudeTabState.None, TerminalObservationConfidence.Confirmed), seen);

        // A script row with both flags false also keeps None as Confirmed, so the Unknown result
        // above comes from the flags, not from None itself.
        var script = TerminalActivityResolver.ResolveObservation(new("script", ClaudeTabState.None, false, false));
        Assert.Equal(new TerminalActivityResolution(ClaudeTabState.None, TerminalObservationConfidence.Confirmed), script);
    }

    [Fact]
    public void Observed_none_never_downgrades_owned_work_but_other_states_replace_it()
    {
        var none = new TerminalActivityResolution(ClaudeTabState.None, TerminalObservationConfidence.Confirmed);
        var done = new TerminalActivityResolution(ClaudeTabState.Done, TerminalObservationConfidence.Confirmed);
        var working = new TerminalActivityResolution(ClaudeTabState.Working, TerminalObservationConfidence.Restored);
        var plan = new TerminalActivityResolution(ClaudeTabState.PlanPending, TerminalObservationConfidence.Restored);

        // ResolveAggregate takes the earlier resolution first. A confirmed None does not replace
        // Working or PlanPending, even when those are only Restored.
        Assert.Equal(working, TerminalActivityResolver.ResolveAggregate(working, none));
        Assert.Equal(plan, TerminalActivityResolver.ResolveAggregate(plan, none));
        // A confirmed Done does replace Working. None then replaces Done, so only the working
        // states are held against None.
        Assert.Equal(done, TerminalActivityResolver.ResolveAggregate(working, done));
        Assert.Equal(none, TerminalActivityResolver.ResolveAggregate(done, none));
    }
}
