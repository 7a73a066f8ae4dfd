using System.Windows.Threading;
using Ixronex.Helpers;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// 터미널창 위치를 주기적으로 스냅샷해 저장하는 서비스.
/// TerminalShellWindow와는 무관하게 WT HWND를 직접 추적한다.
///
/// 저장 흐름:
///   1. TerminalShellWindow.Navigate() → RegisterLaunch(slug, tabTitle)
///   2. 3초 간격으로 SnapshotAllPositions 실행
///   3. 창 핸들을 찾으면 현재 좌표 스냅샷 (SnapshotPosition)
///   4. config.Json의 TerminalPositions에 영속화 (700ms debounce)
/// </summary>
public class TerminalPositionService
{
    private const int PollIntervalMs = 3000;
    private const int SaveDebounceMs = 700;

    /// <summary>HWND 찾기 재시도 간격(ms). IxronexMonitor 생성 완료까진 수 초 걸릴 수 있음.</summary>
    private const int HandleRetryMs = 500;

    /// <summary>최대 재시도 횟수 (HandleRetryMs × HandleMaxRetries = 타임아웃)</summary>
    private const int HandleMaxRetries = 10;

    private readonly ConfigService _config;
    private readonly WindowArrangerService _arranger;
    private Dictionary<string, SavedTerminalRect> _saved;
    /// <summary>
    /// DispatcherTimer ticks on the dispatcher of the thread that creates it, so every dictionary
    /// here is touched only on that thread and needs no lock. Construct this service on the UI
    /// thread.
    /// </summary>
    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromMilliseconds(PollIntervalMs) };
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(SaveDebounceMs) };
    private bool _dirty;

    // ── 추적 중인 launch 목록 ──
    private readonly Dictionary<string, TrackedTerminal> _tracked = [];

    public TerminalPositionService(ConfigService config, WindowArrangerService arranger)
    {
        _config = config;
        _arranger = arranger;
        _saved = config.LoadTerminalPositions();
        _pollTimer.Tick += PollPositions;
        _pollTimer.Start();
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            SaveToDisk();
        };
    }

    // ──────────────────────────────────────────────
    //  공개 API
    // ──────────────────────────────────────────────

    // HWND 미릭득 상태로 등록해 두고 짧은 간격으로 재시도.
    // 찾으면 위치 스냅샷 후 추적 유지. HandleMaxRetries 초과 시 조용히 포기.
    // 이미 추적 중인 slug가 있으면 기존 항목을 유지해 중복 등록을 방지.
    // existingHandles: 호출 전(Navigate 시작 전) 캡처된 WT 창 핸들 집합 — 새 창만 감지하는 데 사용.
    public void RegisterLaunch(string slug, string tabTitle, HashSet<IntPtr>? existingHandles)
    {
        // Only an entry whose window is still alive is kept. A pending entry with a zero handle,
        // or one whose window has closed, is replaced.
        if (_tracked.TryGetValue(slug, out var prev) && Win32Api.IsWindow(prev.Handle))
        {
            // 살아있는 터미널 → 덮어쓰지 않음 (스크롤 점프 방지)
            return;
        }

        var entry = new TrackedTerminal
        {
            Slug = slug,
            TabTitle = tabTitle,
            Handle = IntPtr.Zero,
            PendingRetries = HandleMaxRetries,
            ExistingHandles = existingHandles,
        };
        _tracked[slug] = entry;

        // Each launch gets its own timer: 10 tries at 500 ms means it gives up after about 5
        // seconds.
        var retryTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(HandleRetryMs) };
        entry.RetryTimer = retryTimer;
        retryTimer.Tick += (_, _) => RetryFindHandle(entry);
        retryTimer.Start();
    }

    // 앱 종료 시 최종 스냅샷 — WT 창이 아직 살아 있을 때만 실행됨
    public void FlushAll()
    {
        SnapshotAllPositions();
        if (_dirty) SaveToDisk();
    }

    public void Stop()
    {
        // This stops neither the per-launch retry timers nor a pending write. Call FlushAll first
        // to keep unsaved positions.
        _pollTimer.Stop();
        _saveTimer.Stop();
    }

    // ──────────────────────────────────────────────
    //  HWND 찾기 (비동기 재시도)
    // ──────────────────────────────────────────────

    private void RetryFindHandle(TrackedTerminal t)
    {
        // Decrementing before the search makes exactly HandleMaxRetries searches run.
        t.PendingRetries--;
        var (hwnd, isNew) = FindNewWtHandle(t.TabTitle, t.ExistingHandles);

        if (hwnd != IntPtr.Zero)
        {
            t.Handle = hwnd;
            t.RetryTimer?.Stop();
            t.RetryTimer = null;
            // The pre-launch set is only needed for the search, so drop it once a handle is found.
            t.ExistingHandles = null;
            SnapshotPosition(t);
        }
        else if (t.PendingRetries <= 0)
        {
            // 타임아웃: 핸들을 못 찾은 항목은 조용히 제거
            t.RetryTimer?.Stop();
            t.RetryTimer = null;
            t.ExistingHandles = null;
            _tracked.Remove(t.Slug);
        }
    }

    // Navigate() 호출 전에 캡처한 existingHandles와 대조해 이 터미널이 만든 HWND를 찾는다.
    // existingHandles가 null이면 title 매칭으로만 찾으므로 공유 탭에서 다른 탭 창을 잡을 수 있다.
    private static (IntPtr handle, bool isNew) FindNewWtHandle(string tabTitle, HashSet<IntPtr>? existingHandles)
    {
        var all = Win32Api.EnumWtWindows();

        // 이 터미널이 생성한 창 중 보이는 창만 찾기
        if (existingHandles != null)
        {
            foreach (var hwnd in all)
            {
                if (existingHandles.Contains(hwnd)) continue;
                if (Win32Api.IsWindowVisible(hwnd))
                    return (hwnd, true);
            }
        }

        // fallback: 동적 타이틀에 탭 이름이 포함된 보이는 창
        foreach (var hwnd in all)
        {
            // This is also reached when existingHandles is set but no new visible window has
            // appeared yet, so a title match can win before the new window shows.
            if (Win32Api.IsWindowVisible(hwnd) && Win32Api.GetWindowTitle(hwnd).Contains(tabTitle, StringComparison.OrdinalIgnoreCase))
                return (hwnd, false);
        }

        return (IntPtr.Zero, false);
    }

    // ──────────────────────────────────────────────
    //  위치 스냅샷 & 저장
    // ──────────────────────────────────────────────

    private void PollPositions(object? sender, EventArgs e) => SnapshotAllPositions();

    private void SnapshotAllPositions()
    {
        var deadKeys = new List<string>();
        foreach (var (slug, t) in _tracked)
        {
            if (t.Handle == IntPtr.Zero) continue; // 아직 핸들 못 찾음 (재시도 중)
            if (!Win32Api.IsWindow(t.Handle)) { deadKeys.Add(slug); continue; }
            SnapshotPosition(t);
        }
        // Removal waits until after the loop because changing a Dictionary while enumerating it
        // throws.
        foreach (var k in deadKeys) _tracked.Remove(k);
    }

    private void SnapshotPosition(TrackedTerminal t)
    {
        if (t.Handle == IntPtr.Zero) return;
        if (!Win32Api.GetWindowRect(t.Handle, out var r)) return;
        // Minimized windows are skipped so the last normal rect stays saved.
        if (Win32Api.IsIconic(t.Handle)) return; // 최소화 상태는 저장 안 함

        int x = r.Left, y = r.Top, w = r.Width, h = r.Height;

        // An unchanged rect returns here, so the 3-second poll neither marks the data dirty nor
        // restarts the debounce.
        if (_saved.TryGetValue(t.Slug, out var prev) &&
            prev.X == x && prev.Y == y && prev.W == w && prev.H == h)
            return;

        _saved[t.Slug] = new SavedTerminalRect { X = x, Y = y, W = w, H = h };
        _dirty = true;
        DebounceSave();
    }

    private void DebounceSave()
    {
        // Restarting the timer pushes the write to 700 ms after the last change.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void SaveToDisk()
    {
        // FlushAll may save before a pending debounce tick fires. This check turns that later tick
        // into a no-op.
        if (!_dirty) return;
        _dirty = false;
        _config.SaveTerminalPositions(_saved);
    }

    // ──────────────────────────────────────────────
    //  내부 구조체
    // ──────────────────────────────────────────────

    private class TrackedTerminal
    {
        public string Slug = "";
        public string TabTitle = "";
        public IntPtr Handle;
        public int PendingRetries;
        // Navigate() 직전에 캡처한 이 터미널 전용 HWND 집합 — 다른 탭 창 오매칭 방지용
        public HashSet<IntPtr>? ExistingHandles;
        public DispatcherTimer? RetryTimer;
    }
}
