/*
 * Covers the capture intent queue. It turns tab states seen in AllTerminalStore into capture
 * intents, processes them with retries and expiry, and persists them to intents.json so a new
 * queue reloads them. NewQueue builds a queue over a given directory. Intent builds entries whose
 * base title matches no real tab, so a read finds nothing and the entry defers.
 */
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;
using static Ixronex.Tests.TestSupport.TerminalScan;

namespace Ixronex.Tests;

public class TerminalCaptureQueueTests
{
    private static TerminalCaptureIntentQueue NewQueue(AllTerminalStore store, string dir) =>
        new(store, new IxronexContextService(), new ConfigService(dir), Path.Combine(dir, "intents.json"));

    private static TerminalCaptureIntent Intent(string tabId, CapturePhase phase, CaptureIntentState state, DateTime requestedAt, string runId = "r1") =>
        new() { TabId = tabId, RunId = runId, Phase = phase, State = state, RequestedAtUtc = requestedAt, LatestStateAtUtc = requestedAt, BaseTitle = "no such tab " + tabId };

    [Fact]
    public async Task Owned_working_session_queues_a_capture_that_defers_after_a_failed_read()
    {
        var dir = TempGit.NewDir();
        var store = new AllTerminalStore();
        using var queue = NewQueue(store, dir);
        await queue.StartAsync(default);
        var startedAt = DateTime.UtcNow.AddSeconds(-10);

        // After the first update the queue is still empty; an intent appears only after the same
        // Working state is seen a second time.
        store.Update([Row("t1", ClaudeTabState.Working, startedAt, title: "no such tab t1")]);
        Assert.Empty(queue.Snapshot);
        store.Update([Row("t1", ClaudeTabState.Working, startedAt, title: "no such tab t1")]);

        // The app also calls ProcessAsync from its timers; a pass still running swallows a trigger.
        await WaitUntil(() =>
        {
            if (queue.Snapshot is [{ AttemptCount: 1 }]) return true;
            _ = queue.ProcessAsync();
            return false;
        });
        var intent = Assert.Single(queue.Snapshot);
        Assert.Equal((CapturePhase.Started, CaptureIntentState.Deferred), (intent.Phase, intent.State));
        // The run id is derived from the tab id and the Working start time, so repeated updates
        // for one run map to a single intent.
        Assert.Equal(TerminalCaptureIntentQueue.DeriveRunId("t1", startedAt), intent.RunId);
        // After the failed read the next attempt falls about a minute later; the 40 to 70 second
        // range allows for timing.
        Assert.InRange(intent.NextAttemptAtUtc!.Value, DateTime.UtcNow.AddSeconds(40), DateTime.UtcNow.AddSeconds(70));
    }

    [Fact]
    public async Task Day_old_deferred_and_twice_failed_captures_expire_and_week_old_finished_ones_go()
    {
        var now = DateTime.UtcNow;
        using var queue = NewQueue(new AllTerminalStore(), TempGit.NewDir());
        // Deferred for more than 24 hours, this one expires without an attempt, even though its
        // next attempt time is still ahead.
        queue.Enqueue(Intent("old", CapturePhase.Started, CaptureIntentState.Deferred, now.AddHours(-25)) with { NextAttemptAtUtc = now.AddHours(1) });
        // One earlier attempt plus this pass's failed read makes two, and the entry expires.
        queue.Enqueue(Intent("retry", CapturePhase.Completed, CaptureIntentState.Deferred, now) with { AttemptCount = 1 });
        // An uploaded intent older than a week is removed from the queue.
        queue.Enqueue(Intent("sent", CapturePhase.Completed, CaptureIntentState.Uploaded, now.AddDays(-8)));

        await queue.ProcessAsync();

        var items = queue.Snapshot.ToDictionary(x => x.TabId);
        Assert.Equal(["old", "retry"], items.Keys.Order());
        Assert.Equal((CaptureIntentState.Expired, 0), (items["old"].State, items["old"].AttemptCount));
        Assert.Equal((CaptureIntentState.Expired, 2), (items["retry"].State, items["retry"].AttemptCount));
    }

    [Fact]
    public async Task Deferred_capture_waits_for_its_next_attempt_time()
    {
        var now = DateTime.UtcNow;
        using var queue = NewQueue(new AllTerminalStore(), TempGit.NewDir());
        queue.Enqueue(Intent("later", CapturePhase.Started, CaptureIntentState.Deferred, now) with { NextAttemptAtUtc = now.AddMinutes(5) });

        // Its next attempt is five minutes ahead, so the pass leaves it untouched.
        await queue.ProcessAsync();

        var intent = Assert.Single(queue.Snapshot);
        Assert.Equal((CaptureIntentState.Deferred, 0), (intent.State, intent.AttemptCount));
        // Delay for each deferral reason: busy waits 30 seconds, not selected 1 minute, and locked
        // 5 minutes.
        Assert.Equal(now.AddSeconds(30), TerminalCaptureIntentQueue.NextDeferredAttempt(TerminalReadStatus.DeferredBusy, now));
        Assert.Equal(now.AddMinutes(5), TerminalCaptureIntentQueue.NextDeferredAttempt(TerminalReadStatus.DeferredLocked, now));
        Assert.Equal(now.AddMinutes(1), TerminalCaptureIntentQueue.NextDeferredAttempt(TerminalReadStatus.DeferredNotSelected, now));
    }

    [Fact]
    public void Completed_capture_replaces_the_pending_started_one_and_the_queue_survives_a_restart()
    {
        var dir = TempGit.NewDir();
        var now = DateTime.UtcNow;
        // Disposing the queue leaves its entries in intents.json for the next queue on the same
        // directory.
        using (var queue = NewQueue(new AllTerminalStore(), dir))
        {
            queue.Enqueue(Intent("t1", CapturePhase.Started, CaptureIntentState.Deferred, now));
            // Completed replaces t1's pending Started intent, and the later Completed updates its
            // state time to five seconds later.
            queue.Enqueue(Intent("t1", CapturePhase.Completed, CaptureIntentState.Deferred, now));
            queue.Enqueue(Intent("t1", CapturePhase.Completed, CaptureIntentState.Deferred, now.AddSeconds(5)));
            queue.Enqueue(Intent("t2", CapturePhase.Started, CaptureIntentState.Running, now));
        }

        var reloaded = NewQueue(new AllTerminalStore(), dir).Snapshot.ToDictionary(x => x.TabId);
        Assert.Equal(CapturePhase.Completed, reloaded["t1"].Phase);
        Assert.Equal(now.AddSeconds(5), reloaded["t1"].LatestStateAtUtc);
        // An intent saved as Running comes back Deferred after the reload.
        Assert.Equal(CaptureIntentState.Deferred, reloaded["t2"].State);
        Assert.Equal(2, reloaded.Count);
    }
}
