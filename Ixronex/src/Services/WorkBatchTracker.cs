using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Ixronex.Models;


namespace Ixronex.Services;

// 🍒 한 묶음 추적기: 터미널 단위로 조용함을 본다 🦋
// 키는 TabId — 비어 있으면 "t:" + 제목으로 잡는다
//   · Running인 세션만 '일하는 중'으로 본다
//   · Working/Compacting이거나 실행 중 셸(RunningShells>0)이 있으면 busy
public sealed record WorkBatchTab(string Title, string Repo);

public sealed record WorkBatch(
    string BatchId,
    DateTime StartedUtc,
    DateTime EndedUtc,
    bool ShellSeen,
    IReadOnlyList<WorkBatchTab> Tabs);

public sealed class WorkBatchTracker
{
    public static readonly TimeSpan QuietWindow = TimeSpan.FromMinutes(3);

    readonly Dictionary<string, WorkBatchTab> _tabs = new(StringComparer.Ordinal);
    DateTime? _startedUtc;
    DateTime _lastBusyUtc;
    bool _shellSeen;

    public bool InBatch => _startedUtc != null;

    // 🦋 'busy'는 그 자체로 '일하는 중'의 신호다: 실행 중인 터미널에
    // working/compacting이나 실행 중 셸이 붙어 있으면 조용하지 않다.
    internal static bool IsBusy(TerminalSession s) =>
        s.Lifecycle == TerminalLifecycle.Running &&
        (s.Activity is ClaudeActivity.Working or ClaudeActivity.Compacting || s.RunningShells > 0);

    // nowUtc/deviceName 주입 — 테스트에서 시간을 통제하려고
    // 🦋 조용함이 QuietWindow를 넘으면 끝난 묶음을 WorkBatch로 돌려주고 비운다 (아니면 null)
    public WorkBatch? Observe(IEnumerable<TerminalSession> sessions, DateTime nowUtc, string deviceName)
    {
        var busy = sessions.Where(IsBusy).ToList();
        if (busy.Count > 0)
        {
            // Only the first busy tick sets the start; later ones keep it.
            _startedUtc ??= nowUtc;
            _lastBusyUtc = nowUtc;
            foreach (var s in busy)
            {
                if (s.RunningShells > 0) _shellSeen = true;
                // Sessions without a TabId fall back to "t:" plus title, so two untitled-id tabs
                // with the same title merge into one entry.
                var key = string.IsNullOrEmpty(s.TabId) ? "t:" + s.BaseTitle : s.TabId;
                // Later ticks overwrite the entry, so the batch keeps each tab's latest title and
                // repo.
                _tabs[key] = new WorkBatchTab(s.BaseTitle, s.Repo);
            }
            return null;
        }

        // Any busy session above returns early, so reaching here means nothing is busy; with no
        // open batch or less than QuietWindow since the last busy tick, keep waiting.
        if (_startedUtc == null || nowUtc - _lastBusyUtc < QuietWindow) return null;

        var started = _startedUtc.Value;
        // Second precision in the id, e.g. "desk:20250101093000"; two batches from one device
        // starting in the same second would share an id.
        var id = $"{deviceName}:{started:yyyyMMddHHmmss}";
        // EndedUtc is the last busy moment, not nowUtc, so the three quiet minutes are not counted
        // in the batch length.
        var batch = new WorkBatch(id, started, _lastBusyUtc, _shellSeen,
            _tabs.Values.ToList());
        // Reset before returning so the next busy tick starts a fresh batch; _lastBusyUtc is left
        // as is and is overwritten then.
        _startedUtc = null;
        _shellSeen = false;
        _tabs.Clear();
        return batch;
    }

}

// 🍦 묶음이 끝나면 한 번 보낸다 — 다른 기기가 보낸 알림은 이 기기 이름이 맞을 때 토스트
public sealed class WorkFinishedNotifier : IHostedService, IDisposable
{
    readonly AllTerminalStore _store;
    readonly IxronexContextService _context;
    readonly RepoMonitorService _repoMonitor;
    Timer? _timer;
    readonly WorkBatchTracker _tracker = new();
    readonly object _gate = new();
    // 마지막으로 본 세션 스냅샷 — 세션 변화가 없어도 조용해진 묶음을 닫으려고
    // 30초 타이머가 이 스냅샷으로 다시 평가한다
    System.Collections.Immutable.ImmutableArray<TerminalSession> _last = System.Collections.Immutable.ImmutableArray<TerminalSession>.Empty;

    public WorkFinishedNotifier(AllTerminalStore store, IxronexContextService context,
        RepoMonitorService repoMonitor)
    {
        _store = store;
        _context = context;
        _repoMonitor = repoMonitor;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _store.SessionsChanged += OnSessionsChanged;
        _repoMonitor.WorkFinishedReceived += OnWorkFinishedElsewhere;
        _timer = new Timer(_ => Evaluate(null), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _store.SessionsChanged -= OnSessionsChanged;
        _repoMonitor.WorkFinishedReceived -= OnWorkFinishedElsewhere;
        _timer?.Dispose();
    }

    void OnSessionsChanged(System.Collections.Immutable.ImmutableArray<TerminalSession> sessions) => Evaluate(sessions);

    // sessions == null일 땐 마지막 스냅샷으로 평가
    void Evaluate(System.Collections.Immutable.ImmutableArray<TerminalSession>? sessions)
    {
        WorkBatch? batch;
        lock (_gate)
        {
            // A null argument means a timer tick, which re-evaluates the stored snapshot so a
            // batch can close without any session change.
            if (sessions != null) _last = sessions.Value;
            var deviceName = string.IsNullOrEmpty(_context.DeviceName) ? Environment.MachineName : _context.DeviceName;
            // Observe runs under the lock because the timer thread and session events can call in
            // at the same time.
            batch = _tracker.Observe(_last, DateTime.UtcNow, deviceName);
        }
        if (batch == null) return;
        LogService.Log("WorkNotify", $"묶음 끝남 batch={batch.BatchId} 길이={batch.EndedUtc - batch.StartedUtc:hh\\:mm\\:ss} " +
            $"tabs={batch.Tabs.Count} shell={batch.ShellSeen}");
        // The send is started outside the lock and not awaited.
        _context.SendWorkFinishedAsync(batch);
    }

    // 다른 기기가 보낸 알림 — 이름이 맞으면 토스트
    void OnWorkFinishedElsewhere(SseWorkFinishedEvent evt)
    {
        var deviceName = string.IsNullOrEmpty(_context.DeviceName) ? Environment.MachineName : _context.DeviceName;
        // Device names compare case-insensitively, with the machine name used when no device name
        // is set.
        if (!string.Equals(evt.TargetDeviceName, deviceName, StringComparison.OrdinalIgnoreCase)) return;
        ToastService.Show(evt.Title, evt.Body);
    }
}
