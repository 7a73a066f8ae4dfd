using System.Diagnostics;
using Ixronex.Helpers;

namespace Ixronex.Services;

/// <summary>
/// 터미널 스캔 전용 백그라운드 서비스.
/// 2초 간격으로 GetDesktopTerminalsSafe()를 실행하여 AllTerminalStore를 갱신한다.
/// GameView.StartView는 스토어 Updated 이벤트만 구독하면 되므로 스캐닝 비용과 분리된다.
/// </summary>
public sealed class TerminalScanner(
    AllTerminalStore store) : IDisposable
{
    private const int ScanIntervalMs = 2_000;

    private CancellationTokenSource? _cts;

    // 구독자가 늦게 붙어도 마지막 스캔 결과를 즉시 받을 수 있도록 캐시한다.
    // (스캐너가 GameView 생성보다 먼저 또는 나중에 시작될 수 있기 때문)
    private IReadOnlyList<DesktopTerminalInfo>? _lastScan;
    private readonly object _lastScanLock = new();

    /// <summary>
    /// 스캔 완료 이벤트 — 새로 스캔된 DesktopTerminalInfo 목록을 전달한다.
    /// GameView와 무관한 구독자도 연결할 수 있어 결합도를 최소화한다.
    /// </summary>
    public event Action<IReadOnlyList<DesktopTerminalInfo>>? OnScanned;

    public void Start()
    {
        if (_cts is { IsCancellationRequested: false })
            return;

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _ = Task.Run(() => ScanLoop(token));
        LogService.Log("TerminalScanner", "스캐너 시작");
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// 스캔 이벤트 구독. 구독 시점에 마지막 스캔 결과가 있으면 즉시 한 번 전달한다.
    /// GameView.StartView 가 스캐너 Register 이전에 호출되어 이벤트를 놓치는 경우를 방지한다.
    /// </summary>
    public IDisposable Subscribe(Action<IReadOnlyList<DesktopTerminalInfo>> handler)
    {
        // The handler is attached before the cache is read, so a scan finishing in between is not
        // lost. The handler may then see the same list twice.
        OnScanned += handler;

        IReadOnlyList<DesktopTerminalInfo>? replay;
        lock (_lastScanLock) { replay = _lastScan; }
        if (replay != null && replay.Count > 0)
        {
            // Replay runs on the caller's thread, while scan notifications come from the thread
            // pool, so handlers must cope with both.
            try { handler(replay); }
            catch (Exception ex) { LogService.Error("TerminalScanner.Replay", ex); }
        }

        return new ActionDisposable(() => OnScanned -= handler);
    }

    private void UpdateStore(IReadOnlyList<DesktopTerminalInfo> desktops)
    {
        var sw = Stopwatch.StartNew();
        store.Update(desktops);
        ScanTimingStats.AddSample("scanner", "storeUpdate", sw.ElapsedMilliseconds);
    }

    private void NotifyScanned(IReadOnlyList<DesktopTerminalInfo> desktops)
    {
        var sw = Stopwatch.StartNew();
        // A throwing handler stops the handlers after it. The exception reaches the loop's catch
        // and is logged.
        OnScanned?.Invoke(desktops);
        ScanTimingStats.AddSample("scanner", "notifyWindows", sw.ElapsedMilliseconds);
    }

    private async Task ScanLoop(CancellationToken ct)
    {
        while (ct.IsCancellationRequested == false)
        {
            try
            {
                var desktops = await TerminalMonitorService.GetDesktopTerminalsSafe(null);

                // The store is updated before caching and notifying, so subscribers never receive
                // a list newer than the store.
                UpdateStore(desktops);

                lock (_lastScanLock) { _lastScan = desktops; }

                NotifyScanned(desktops);
            }
            catch (Exception ex)
            {
                LogService.Error("TerminalScanner", ex);
            }

            try
            {
                // The delay starts after a scan finishes, so each cycle takes the scan time plus 2
                // seconds.
                await Task.Delay(ScanIntervalMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
