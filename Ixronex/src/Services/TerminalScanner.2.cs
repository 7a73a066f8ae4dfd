/*
 * Runs a background loop that every 2 s fetches desktop terminal info, pushes it into the store,
 * caches it as the latest snapshot and raises OnScanned, timing the store update and the
 * notification separately. Start launches the loop only when no uncancelled token exists, and Stop
 * cancels it. Subscribe adds a handler and replays the cached snapshot at once, so a new
 * subscriber does not wait for the next scan. OnScanned fires on the loop's thread-pool thread, so
 * handlers must marshal to their own thread.
 */
using System.Diagnostics;
using Ixronex.Helpers;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// 별도 스레드(Task.Run)에서 세션을 주기적으로 스캔해 WTManager 호스팅 창 등에 이벤트를 전달한다.
/// </summary>
public sealed class TerminalScanner : IDisposable
{
    private const int ScanIntervalMs = 2000;

    private readonly AllTerminalStore _store;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Replaced whole under the lock; readers copy the reference inside the lock and use the list
    /// outside it.
    /// </summary>
    private IReadOnlyList<DesktopTerminalInfo>? _lastScan;
    private readonly object _lastScanLock = new();

    public event Action<IReadOnlyList<DesktopTerminalInfo>>? OnScanned;

    /// <summary>
    /// UI 창용 구독: 핸들러 등록 후 마지막 스캔 결과가 있으면 **동일 스레드에서 한 번** 호출해
    /// 즉시 그리드를 채운 뒤 이후 OnScanned로 갱신한다. 반환값은 구독 해제.
    /// </summary>
    public IDisposable Subscribe(Action<IReadOnlyList<DesktopTerminalInfo>> handler)
    {
        OnScanned += handler;
        IReadOnlyList<DesktopTerminalInfo>? snap;
        lock (_lastScanLock)
        {
            snap = _lastScan;
        }

        // A null or empty snapshot is not replayed, and an exception from the replayed call is
        // logged without undoing the subscription.
        if (snap is { Count: > 0 })
        {
            try
            {
                handler(snap);
            }
            catch (Exception ex)
            {
                LogService.Error("TerminalScanner.Replay", ex);
            }
        }

        return new ActionDisposable(() => OnScanned -= handler);
    }

    private void UpdateStore(IReadOnlyList<DesktopTerminalInfo> desktops)
    {
        var sw = Stopwatch.StartNew();
        _store.Update(desktops);
        ScanTimingStats.AddSample("scanner", "storeUpdate", sw.ElapsedMilliseconds);
    }

    private void NotifyScanned(IReadOnlyList<DesktopTerminalInfo> desktops)
    {
        var sw = Stopwatch.StartNew();
        OnScanned?.Invoke(desktops);
        ScanTimingStats.AddSample("scanner", "notifyWindows", sw.ElapsedMilliseconds);
    }

    public TerminalScanner(AllTerminalStore store)
    {
        _store = store;
    }

    public void Start()
    {
        // Stop nulls _cts, so Start after Stop builds a new token and loop.
        if (_cts is { IsCancellationRequested: false })
            return;
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => ScanLoop(_cts.Token));
        LogService.Log("TerminalScanner", "스캐너 시작");
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose() => Stop();

    private async Task ScanLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var desktops = await TerminalMonitorService.GetDesktopTerminalsSafe(null);

                UpdateStore(desktops);

                lock (_lastScanLock)
                    _lastScan = desktops;

                // Handlers run after the store and cache are updated; an exception from any step,
                // including a handler, is logged and the loop still waits and scans again.
                NotifyScanned(desktops);
            }
            catch (Exception ex)
            {
                LogService.Error("TerminalScanner", ex);
            }

            try
            {
                // Cancelling during the delay ends the loop at once through the caught exception
                // instead of waiting out the 2 s.
                await Task.Delay(ScanIntervalMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
