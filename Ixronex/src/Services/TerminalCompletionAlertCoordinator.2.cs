/*
 * Watches repeated snapshots of terminal sessions and raises CompletionConfirmed once, when no
 * Ixronex-owned running session is Working or Compacting and at least one tab from the current
 * batch shows Waiting or Finished. Observe stores the latest snapshot and adds every busy tab to a
 * batch. When the batch goes idle, Observe starts a one-shot timer. Confirm then re-examines the
 * latest snapshot twice, after the recheck delay and again after the notification delay, before it
 * reports. A busy snapshot in between cancels the candidate, all state is guarded by _gate, and a
 * generation counter discards timer callbacks from cancelled candidates.
 */
using System.Collections.Immutable;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// Owned terminal の busy → positive(Waiting/Finished) 遷移を間欠検査でデバウンスし、
/// ダブルチェック後に一度だけ完了アラートを通知する純粋ロジック。
/// Working/Compacting の出現・更新のたびに候補をリセットする。
/// </summary>
public sealed class TerminalCompletionAlertCoordinator : IDisposable
{
    /// <summary>
    /// With the defaults, an uninterrupted candidate is reported about 35 seconds after it starts:
    /// 5 s until the recheck plus 30 s until the notification.
    /// </summary>
    public static readonly TimeSpan DefaultRecheckDelay = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan DefaultNotificationDelay = TimeSpan.FromSeconds(30);

    private readonly TimeSpan _recheckDelay;
    private readonly TimeSpan _notificationDelay;
    private readonly Action<string>? _log;
    private readonly object _gate = new();
    /// <summary>
    /// Tab ids seen busy since the last confirmed completion. Cancelling a candidate does not clear
    /// this set, so the batch keeps growing until a completion is reported.
    /// </summary>
    private readonly HashSet<string> _batchTabs = new();
    /// <summary>
    /// Earliest StartedAtUtc among the sessions that were busy in this batch; it is reported as
    /// Completion.StartedAtUtc.
    /// </summary>
    private DateTime? _batchStartUtc;
    private ImmutableArray<TerminalSession> _latest = ImmutableArray<TerminalSession>.Empty;
    private Timer? _timer;
    /// <summary>
    /// Incremented for each new candidate. A timer callback whose captured token no longer matches
    /// is treated as stale.
    /// </summary>
    private long _generation;
    private bool _confirming;
    /// <summary>
    /// False while waiting for the first Confirm tick (the recheck), and true while waiting for the
    /// second tick (the notification).
    /// </summary>
    private bool _recheckPassed;
    private bool _disposed;

    public TerminalCompletionAlertCoordinator(
        TimeSpan? recheckDelay = null,
        TimeSpan? notificationDelay = null,
        Action<string>? log = null)
    {
        _recheckDelay = recheckDelay ?? DefaultRecheckDelay;
        _notificationDelay = notificationDelay ?? DefaultNotificationDelay;
        _log = log;
    }

    public event Action<Completion>? CompletionConfirmed;

    public void Observe(ImmutableArray<TerminalSession> sessions)
    {
        long token;
        lock (_gate)
        {
            if (_disposed) return;
            _latest = sessions;
            // Only running, Ixronex-owned sessions count, so busy sessions elsewhere neither join
            // the batch nor block completion.
            var busySessions = RunningOwned(sessions).Where(session => IsBusy(session.Activity)).ToList();
            foreach (var session in busySessions)
            {
                if (!string.IsNullOrEmpty(session.TabId))
                    _batchTabs.Add(session.TabId);
                if (session.StartedAtUtc is { } startedAt &&
                    (_batchStartUtc is null || startedAt < _batchStartUtc))
                    _batchStartUtc = startedAt;
            }

            // Any busy owned session drops a pending candidate, but the batch survives, so the
            // next idle period can start a new candidate.
            if (busySessions.Count > 0)
            {
                CancelCandidate("busy-resumed");
                return;
            }

            var finishedBatchCount = FinishedBatchCount(sessions);
            // While a candidate is pending, the batch must still show at least one Waiting or
            // Finished tab; the logged reason tells whether any batch tabs remain at all.
            if (_confirming && finishedBatchCount == 0)
            {
                CancelCandidate(BatchTabsPresent(sessions) ? "no-positive-finish" : "batch-missing");
                return;
            }

            if (!_confirming && _batchTabs.Count > 0 && finishedBatchCount > 0)
            {
                _confirming = true;
                _recheckPassed = false;
                // The timer captures this generation, so Confirm can reject callbacks that come
                // from a timer belonging to an earlier candidate.
                token = ++_generation;
                _timer?.Dispose();
                _timer = new Timer(_ => Confirm(token), null, _recheckDelay, Timeout.InfiniteTimeSpan);
                _log?.Invoke($"completion-candidate: batch={_batchTabs.Count} busy=0 finished={finishedBatchCount} recheck={_recheckDelay.TotalSeconds:0.#}s generation={token}");
            }
        }
    }

    private void Confirm(long token)
    {
        Completion? completion = null;
        lock (_gate)
        {
            if (_disposed) return;
            if (!_confirming || token != _generation)
            {
                _log?.Invoke($"completion-stale-callback: generation={token}");
                return;
            }

            // Uses the snapshot stored by the most recent Observe, not the snapshot that started
            // the candidate.
            var busy = RunningOwned(_latest).Any(session => IsBusy(session.Activity));
            var finishedBatchCount = FinishedBatchCount(_latest);
            if (busy || finishedBatchCount == 0)
            {
                CancelCandidate(busy ? "busy-resumed" : BatchTabsPresent(_latest) ? "no-positive-finish" : "batch-missing");
                return;
            }

            // First tick: the snapshot still qualifies, so the same timer is reused for the
            // notification delay. The generation is unchanged, so the next tick passes the stale
            // check.
            if (!_recheckPassed)
            {
                _recheckPassed = true;
                _timer!.Change(_notificationDelay, Timeout.InfiniteTimeSpan);
                _log?.Invoke($"completion-recheck-passed: batch={_batchTabs.Count} notify-in={_notificationDelay.TotalSeconds:0.#}s generation={token}");
                return;
            }

            // Second tick: report the completion and start an empty batch for the next round.
            _confirming = false;
            completion = new Completion(_batchTabs.Count, _batchStartUtc);
            _log?.Invoke($"completion-confirmed: batch={completion.Count} generation={token}");
            _batchTabs.Clear();
            _batchStartUtc = null;
        }
        // Raised after leaving _gate, so handler code does not run while the coordinator's state
        // is locked.
        CompletionConfirmed?.Invoke(completion);
    }

    private void CancelCandidate(string reason)
    {
        // Does nothing when no candidate is pending, so repeated busy snapshots log nothing. The
        // timer is only stopped here; the next candidate disposes it and creates a new one.
        if (!_confirming) return;
        _confirming = false;
        _recheckPassed = false;
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        _log?.Invoke($"completion-cancelled: reason={reason} generation={_generation}");
    }

    /// <summary>
    /// Counts the running owned sessions that belong to the batch and show Waiting or Finished.
    /// </summary>
    private int FinishedBatchCount(ImmutableArray<TerminalSession> sessions) =>
        RunningOwned(sessions).Count(s => _batchTabs.Contains(s.TabId) && IsFinished(s.Activity));

    private bool BatchTabsPresent(ImmutableArray<TerminalSession> sessions) =>
        RunningOwned(sessions).Any(s => _batchTabs.Contains(s.TabId));

    private static IEnumerable<TerminalSession> RunningOwned(
        ImmutableArray<TerminalSession> sessions) =>
        sessions.Where(s => s.IxronexOwned && s.Lifecycle == TerminalLifecycle.Running);

    private static bool IsBusy(ClaudeActivity activity) =>
        activity is ClaudeActivity.Working or ClaudeActivity.Compacting;

    private static bool IsFinished(ClaudeActivity activity) =>
        activity is ClaudeActivity.Waiting or ClaudeActivity.Finished;

    public sealed record Completion(int Count, DateTime? StartedAtUtc);

    /// <summary>
    /// After this, Observe and Confirm return at once because _disposed is set, and the batch
    /// contents are simply abandoned.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _confirming = false;
            _timer?.Dispose();
            _timer = null;
        }
    }
}
