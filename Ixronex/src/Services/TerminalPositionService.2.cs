/*
 * Remembers the screen rectangle of each launched WT window, keyed by slug, and persists the whole
 * set through ConfigService. RegisterLaunch starts a per-slug retry timer that searches for the
 * window handle every 500 ms, up to 10 times. Once found, the rectangle is snapshotted at once and
 * then again on every 3 s poll. A rectangle that differs from the saved one marks the set dirty
 * and restarts a 700 ms debounce timer, so close changes produce one write. FlushAll snapshots and
 * writes immediately. All timers are DispatcherTimers, so every tick runs on the dispatcher of the
 * constructing thread.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Ixronex.Helpers;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// Tracks the position and size of launched WT windows per slug. It polls them periodically and saves changes with a short debounce.
/// </summary>
public class TerminalPositionService
{
    private const int PollIntervalMs = 3000;
    private const int SaveDebounceMs = 700;
    private const int HandleRetryMs = 500;
    private const int HandleMaxRetries = 10;

    private readonly ConfigService _config;
    private readonly WindowArrangerService _arranger;
    /// <summary>
    /// Last known rectangle per slug, loaded once at construction; it also keeps entries for slugs
    /// no longer tracked, and the whole dictionary is written on each save.
    /// </summary>
    private Dictionary<string, SavedTerminalRect> _saved;
    private readonly DispatcherTimer _pollTimer;
    private readonly DispatcherTimer _saveTimer;
    /// <summary>
    /// An entry whose Handle is still zero is searching for its window through its own retry timer;
    /// the poll skips it until the handle is found.
    /// </summary>
    private readonly Dictionary<string, TrackedTerminal> _tracked = new();
    /// <summary>
    /// Set only when _saved changes and cleared by SaveToDisk, so saves with nothing new do
    /// nothing.
    /// </summary>
    private bool _dirty;

    public TerminalPositionService(ConfigService config, WindowArrangerService arranger)
    {
        _config = config;
        _arranger = arranger;
        _saved = config.LoadTerminalPositions();

        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(PollIntervalMs) };
        _pollTimer.Tick += PollPositions;
        _pollTimer.Start();

        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SaveDebounceMs) };
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            SaveToDisk();
        };
    }

    /// <summary>
    /// 해당 slug 터미널이 개별적으로 위치 복원(TerminalPosition.*)을 적용할 수 있도록 창 핸들을 등록한다.
    /// </summary>
    public void RegisterLaunch(string slug, string tabTitle, HashSet<nint> existingHandles)
    {
        // 이미 추적 중이고 핸들이 살아 있으면 덮어쓰지 않음 (핸들 손실 방지)
        if (_tracked.TryGetValue(slug, out var existing) && Win32Api.IsWindow(existing.Handle))
            return;

        // An existing entry is replaced when its window is gone or its handle is still zero, since
        // IsWindow is false for a zero handle.
        var tracked = new TrackedTerminal
        {
            Slug = slug,
            TabTitle = tabTitle,
            Handle = IntPtr.Zero,
            PendingRetries = HandleMaxRetries,
            ExistingHandles = existingHandles,
        };
        _tracked[slug] = tracked;

        // Each registration gets its own timer, captured with its entry in the closure, so several
        // slugs can search at once without shared state.
        var retry = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(HandleRetryMs) };
        tracked.RetryTimer = retry;
        retry.Tick += (_, _) => RetryFindHandle(tracked);
        retry.Start();
    }

    public void FlushAll()
    {
        SnapshotAllPositions();
        if (_dirty) SaveToDisk();
    }

    public void Stop()
    {
        _pollTimer.Stop();
        _saveTimer.Stop();
    }

    private void RetryFindHandle(TrackedTerminal t)
    {
        // Decrementing before the search means a start value of 10 gives ten attempts; if the
        // tenth, about 5 s after registration, fails, the count reaches 0 and the entry is
        // dropped.
        t.PendingRetries--;
        var (handle, _) = FindNewWtHandle(t.TabTitle, t.ExistingHandles);
        if (handle != IntPtr.Zero)
        {
            t.Handle = handle;
            t.RetryTimer?.Stop();
            t.RetryTimer = null;
            t.ExistingHandles = null; // 핸들 확보 완료 → 기존 핸들 참조 해제
            // Snapshotting here stores the first rectangle right away instead of waiting up to 3 s
            // for the next poll.
            SnapshotPosition(t);
            return;
        }
        if (t.PendingRetries <= 0)
        {
            t.RetryTimer?.Stop();
            t.RetryTimer = null;
            t.ExistingHandles = null;
            // Removing the entry lets a later RegisterLaunch for the same slug start a fresh
            // search; an earlier saved rectangle stays in _saved.
            _tracked.Remove(t.Slug);
        }
    }

    private static (IntPtr Handle, bool IsNew) FindNewWtHandle(string tabTitle, HashSet<IntPtr>? existingHandles)
    {
        var handles = Win32Api.EnumWtWindows();

        // 1) Priority: new windows (absent from existing = real new windows)
        if (existingHandles != null)
        {
            // The first visible handle absent from the pre-launch set wins, in the order
            // EnumWtWindows returns them.
            foreach (var hwnd in handles)
            {
                if (existingHandles.Contains(hwnd)) continue;
                if (Win32Api.IsWindowVisible(hwnd))
                    return (hwnd, true);
            }
        }

        // 2) Fallback: a visible window whose title contains the tab title.
        foreach (var hwnd in handles)
        {
            if (!Win32Api.IsWindowVisible(hwnd)) continue;
            var title = Win32Api.GetWindowTitle(hwnd);
            // The case-insensitive substring match also succeeds for an empty tabTitle, which
            // matches any visible window.
            if (title.Contains(tabTitle, StringComparison.OrdinalIgnoreCase))
                return (hwnd, false);
        }

        return (IntPtr.Zero, false);
    }

    private void PollPositions(object? sender, EventArgs e)
    {
        SnapshotAllPositions();
    }

    private void SnapshotAllPositions()
    {
        // Removals are collected and applied after the loop because changing a Dictionary during
        // foreach throws InvalidOperationException.
        var removed = new List<string>();
        foreach (var (slug, t) in _tracked)
        {
            if (t.Handle == IntPtr.Zero) continue;
            // A closed window drops out of tracking, but its last rectangle stays saved for that
            // slug.
            if (!Win32Api.IsWindow(t.Handle)) { removed.Add(slug); continue; }
            SnapshotPosition(t);
        }
        foreach (var slug in removed)
            _tracked.Remove(slug);
    }

    private void SnapshotPosition(TrackedTerminal t)
    {
        if (t.Handle == IntPtr.Zero) return;
        if (!Win32Api.GetWindowRect(t.Handle, out var rect)) return;
        // A minimized window's rectangle is not its restored position, so it is ignored and the
        // last saved rectangle is kept.
        if (Win32Api.IsIconic(t.Handle)) return;

        var x = rect.Left;
        var y = rect.Top;
        var w = rect.Width;
        var h = rect.Height;

        // An unchanged rectangle returns before marking dirty, so steady polling writes nothing to
        // disk.
        if (_saved.TryGetValue(t.Slug, out var prev) && prev.X == x && prev.Y == y && prev.W == w && prev.H == h)
            return;

        _saved[t.Slug] = new SavedTerminalRect { X = x, Y = y, W = w, H = h };
        _dirty = true;
        DebounceSave();
    }

    private void DebounceSave()
    {
        // Stopping before starting restarts the interval, so the write happens 700 ms after the
        // last change; the immediate snapshot after a handle is found and any change within that
        // window share one write.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void SaveToDisk()
    {
        if (!_dirty) return;
        _dirty = false;
        _config.SaveTerminalPositions(_saved);
    }

    /// <summary>
    /// Mutable per-slug state shared by the retry timer closure and the poll; ExistingHandles is
    /// needed only until the handle is found.
    /// </summary>
    private class TrackedTerminal
    {
        public string Slug = "";
        public string TabTitle = "";
        public IntPtr Handle;
        public int PendingRetries;
        public HashSet<IntPtr>? ExistingHandles;
        public System.Windows.Threading.DispatcherTimer? RetryTimer;
    }
}
