/*
 * Turns a stream of terminal session snapshots into one completion alert per batch of work.
 * Observe adds every running, Ixronex-owned session that is Working or Compacting to the batch.
 * When no session is busy and at least one batch tab is Idle or Done, Observe starts a candidate
 * with a one-shot timer. Confirm runs on the timer thread and checks the latest snapshot twice,
 * after the recheck delay and again after the notification delay, raising CompletionConfirmed only
 * if both checks pass. A busy session, or no finished batch tab, cancels the candidate, and all
 * shared state is guarded by _gate.
 */
using System.Collections.Immutable;
using Ixronex.Models;

namespace Ixronex.Services;

public sealed class TerminalCompletionAlertCoordinator : IDisposable
{
    public static readonly TimeSpan DefaultRecheckDelay = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan DefaultNotificationDelay = TimeSpan.FromSeconds(30);

    private readonly TimeSpan _recheckDelay;
    private readonly TimeSpan _notificationDelay;
    private readonly Action<string>? _log;
    private readonly object _gate = new();
    /// <summary>
    /// Tab ids seen busy since the last confirmed completion; cancelling a candidate keeps them, so
    /// the batch grows across interruptions and is cleared only when a completion is raised.
    /// </summary>
    private readonly HashSet<string> _batchTabs = [];
    /// <summary>
    /// Most recent snapshot passed to Observe, which Confirm re-evaluates because the timer
    /// callback receives no sessions of its own.
    /// </summary>
    private ImmutableArray<TerminalSession> _latest = ImmutableArray<TerminalSession>.Empty;
    /// <summary>
    /// Earliest StartedAtUtc among busy batch sessions, or null if none of them reported one.
    /// </summary>
    private DateTime? _batchStartUtc;
    private Timer? _timer;
    /// <summary>
    /// Incremented for each new candidate; each timer callback carries the value current at
    /// creation so callbacks from an older candidate are rejected.
    /// </summary>
    private long _generation;
    private bool _confirming;
    /// <summary>
    /// False during the first timer wait (recheck), true during the second (notification).
    /// </summary>
    private bool _recheckPassed;
    private bool _disposed;

    public event Action<Completion>? CompletionConfirmed;

    public TerminalCompletionAlertCoordinator(
        TimeSpan? recheckDelay = null,
        TimeSpan? notificationDelay = null,
        Action<string>? log = null)
    {
        _recheckDelay = recheckDelay ?? DefaultRecheckDelay;
        _notificationDelay = notificationDelay ?? DefaultNotificationDelay;
        _log = log;
    }

    public void Observe(ImmutableArray<TerminalSession> sessions)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _latest = sessions;
            var busy = RunningOwned(sessions).Where(session => IsBusy(session.Activity)).ToList();
            foreach (var session in busy)
            {
                // Sessions without a tab id never join the batch, so they can never count as
                // finished later.
                if (!string.IsNullOrEmpty(session.TabId)) _batchTabs.Add(session.TabId);
                if (session.StartedAtUtc is not { } started) continue;
                if (_batchStartUtc is null || started < _batchStartUtc.Value)
                    _batchStartUtc = started;
            }

            // Any busy session cancels a pending candidate, while the batch keeps accumulating
            // until work stops.
            if (busy.Count > 0)
            {
                CancelCandidate("busy-resumed");
                return;
            }

            var finished = FinishedBatchCount(sessions);
            if (_confirming && finished == 0)
            {
                CancelCandidate(BatchTabsPresent(sessions) ? "no-positive-finish" : "batch-missing");
                return;
            }

            // A new candidate needs a non-empty batch and at least one finished batch tab; an
            // already pending candidate is left running, not restarted.
            if (_confirming || _batchTabs.Count == 0 || finished == 0) return;
            _confirming = true;
            _recheckPassed = false;
            _generation++;
            var token = _generation;
            _timer?.Dispose();
            // With the defaults, a candidate started at time t is rechecked at t+5s and, if still
            // quiet, notified at t+35s.
            _timer = new Timer(_ => Confirm(token), null, _recheckDelay, Timeout.InfiniteTimeSpan);
            _log?.Invoke($"completion-candidate: batch={_batchTabs.Count} busy=0 finished={finished} " +
                         $"recheck={_recheckDelay.TotalSeconds:0.#}s generation={token}");
        }
    }

    private void Confirm(long token)
    {
        Completion? completion = null;
        lock (_gate)
        {
            if (_disposed) return;
            // A callback queued before a cancellation, or before a newer candidate began, finds
            // _confirming false or a different generation and does nothing.
            if (!_confirming || token != _generation)
            {
                _log?.Invoke($"completion-stale-callback: generation={token}");
                return;
            }

            var busy = RunningOwned(_latest).Any(session => IsBusy(session.Activity));
            var finished = FinishedBatchCount(_latest);
            if (busy || finished == 0)
            {
                CancelCandidate(busy ? "busy-resumed" :
                    BatchTabsPresent(_latest) ? "no-positive-finish" : "batch-missing");
                return;
            }

            if (!_recheckPassed)
            {
                _recheckPassed = true;
                // The first firing only reschedules the same timer for the notification wait; the
                // second firing raises the alert.
                _timer!.Change(_notificationDelay, Timeout.InfiniteTimeSpan);
                _log?.Invoke($"completion-recheck-passed: batch={_batchTabs.Count} " +
                             $"notify-in={_notificationDelay.TotalSeconds:0.#}s generation={token}");
                return;
            }

            // Clearing the batch here means the next alert needs sessions to become busy again
            // first.
            _confirming = false;
            completion = new Completion(_batchTabs.Count, _batchStartUtc);
            _log?.Invoke($"completion-confirmed: batch={completion.Count} generation={token}");
            _batchTabs.Clear();
            _batchStartUtc = null;
        }

        // Raised after the lock is released so handlers run without holding _gate; completion is
        // non-null here because every other path returned earlier.
        CompletionConfirmed?.Invoke(completion);
    }

    private void CancelCandidate(string reason)
    {
        // Returns at once when no candidate is pending, so a run of busy snapshots logs a single
        // cancellation.
        if (!_confirming) return;
        _confirming = false;
        _recheckPassed = false;
        // The timer is only paused and the generation kept, so an already queued callback is
        // rejected by the _confirming check in Confirm.
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        _log?.Invoke($"completion-cancelled: reason={reason} generation={_generation}");
    }

    private int FinishedBatchCount(ImmutableArray<TerminalSession> sessions)
        => RunningOwned(sessions).Count(session => _batchTabs.Contains(session.TabId) && IsFinished(session.Activity));

    private bool BatchTabsPresent(ImmutableArray<TerminalSession> sessions)
        => RunningOwned(sessions).Any(session => _batchTabs.Contains(session.TabId));

    private static IEnumerable<TerminalSession> RunningOwned(ImmutableArray<TerminalSession> sessions)
        => sessions.Where(session => session.IxronexOwned && session.Lifecycle == TerminalLifecycle.Running);

    private static bool IsBusy(ClaudeActivity activity) =>
        activity is ClaudeActivity.Working or ClaudeActivity.Compacting;

    private static bool IsFinished(ClaudeActivity activity) =>
        activity is ClaudeActivity.Idle or ClaudeActivity.Done;

    public void Dispose()
    {
        lock (_gate)
        {
            // A second call returns at once; after disposal, Observe and any pending Confirm
            // callback return immediately.
            if (_disposed) return;
            _disposed = true;
            _confirming = false;
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>
    /// Count is the number of distinct batch tab ids, including tabs no longer present;
    /// StartedAtUtc is the earliest busy start seen.
    /// </summary>
    public sealed record Completion(int Count, DateTime? StartedAtUtc);
}
