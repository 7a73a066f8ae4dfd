/*
 * Polls terminal windows once a second through UI Automation, turns each tab title into a Claude
 * state, and tracks when tabs start working and when they finish. GetTabs builds the tab list. It
 * smooths undecided readings through ApplyHysteresis and records working and done start times in
 * static dictionaries guarded by s_timeLock, which are also saved to JSON files. PollLoop
 * publishes changed lists to subscribers and raises a one-shot settled event once tabs stop
 * changing. It also feeds CheckDoneTransitions, which opens a WorkSession on activity and closes
 * it after done state holds through a debounce period. Static caches for terminal tail text and
 * desktop scan results are shared with other scan paths, each under its own lock.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Ixronex.Helpers;

namespace Ixronex.Services;

/// <summary>
/// 터미널 창의 UIA 탭을 주기적으로 폴링하여 Done 이벤트를 감지하고
/// 작업 세션을 기록한다.
/// </summary>
public partial class TerminalMonitorService : IDisposable
{
    /// <summary>
    /// PollLoop waits this long between iterations, so every millisecond threshold below is in
    /// effect checked in one-second steps.
    /// </summary>
    private const int PollIntervalMs = 1000;
    /// <summary>
    /// Example: a done state first seen at t=0 starts the debounce, the polls at t=1 to t=4 are
    /// under 5000 ms, and the poll at about t=5 s closes the session, provided no working,
    /// compacting or asking tab appears in between.
    /// </summary>
    private const int AllDoneStableMs = 5000; // 전체 Done이 이 시간 유지되면 확정
    /// <summary>
    /// FinalizeCompletedSession returns early if less than this has passed since _lastSyncAt, the
    /// time of the previous completion.
    /// </summary>
    private const int SyncCooldownMs = 30000;
    private const int SettleMs = 3000; // 탭 목록 변화 없이 이만큼 지나면 패널 새로고침 트리거

    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set whenever any tab is working or compacting. The done debounce only starts while it is
    /// true, so done tabs seen without earlier activity never complete a session.
    /// </summary>
    private bool _hadWorking;
    /// <summary>
    /// Time the current done debounce began, or null when no debounce is running. Any working,
    /// compacting or asking tab clears it.
    /// </summary>
    private DateTime? _allDoneSince;
    /// <summary>
    /// Session opened on the first activity poll and closed in FinalizeCompletedSession; null
    /// between sessions.
    /// </summary>
    private WorkSession? _currentSession;

    private static (string, DateTime)? s_uiaScanLogState;
    private const int MarkerDeleteSuspectThreshold = 5;
    private const int TerminalTailCharacterLimit = 1500;
    private const double TitleSimilarityThreshold = 0.7;

    /// <summary>
    /// 탭 상태 콜백을 구독한다. 마지막으로 방출된 탭이 있으면
    /// 핸들러 등록 시점에 즉시 1회 재생한다 — 패널이 늦게 열려도
    /// 스캔 대기 없이 즉시 그릴 수 있게 한다.
    /// 재생용 마지막 탭은 _lastTabs에 보관되며, PollLoop가 탭을 방출할 때마다 갱신된다.
    /// </summary>
    public IDisposable SubscribeTabsChanged(Action<IReadOnlyList<TerminalTab>> handler)
    {
        // The handler is attached before the replay, so a list that the poll loop publishes in the
        // meantime also reaches it.
        OnTabsChanged += handler;
        // Read once into a local so that the check and the replay use the same list, even if the
        // poll loop replaces _lastTabs in between.
        var last = _lastTabs;
        if (last != null && last.Count > 0)
        {
            // The replay runs on the subscriber's thread. A throwing handler is logged, and the
            // subscription stays registered.
            try { handler(last); }
            catch (Exception ex) { LogService.Error("SubscribeTabs.Replay", ex); }
        }
        // Disposing the returned object detaches exactly this handler.
        return new ActionDisposable(() => OnTabsChanged -= handler);
    }

    /// <summary>
    /// Raised from the poll loop's background thread, and only when TabsEqual reports a difference
    /// from the previous list.
    /// </summary>
    public event Action<IReadOnlyList<TerminalTab>>? OnTabsChanged;
    /// <summary>
    /// Raised at most once per tab change, after SettleMs have passed with no further change.
    /// </summary>
    public event Action? OnTerminalSettled;
    /// <summary>전체 Done으로 종료된 마지막 세션</summary>
    public WorkSession? LastCompletedSession { get; private set; }

    public void Start()
    {
        // A running, uncanceled loop makes Start a no-op. After Stop clears _cts, a fresh loop and
        // token are created.
        if (_cts != null && !_cts.IsCancellationRequested) return;
        _cts = new CancellationTokenSource();
        // The loop runs on the thread pool and is not awaited. Its own try/catch logs errors from
        // each iteration.
        _ = Task.Run(() => PollLoop(_cts.Token));
        LogService.Log("TerminalMonitor", "모니터링 시작");
    }

    public void Stop()
    {
        // Cancels before disposing so the loop observes the token, and nulls _cts so Start can run
        // again.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    public IReadOnlyList<TerminalTab>? CurrentTabs => _lastTabs;

    /// <summary>
    /// Only stops polling; event subscribers stay attached.
    /// </summary>
    public void Dispose() => Stop();

    private async Task PollLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var getTabsSw = Stopwatch.StartNew();
                // GetTabs also updates the shared state-time dictionaries as a side effect, so
                // every poll advances state tracking, not just polls that publish.
                var tabs = GetTabs();
                ScanTimingStats.AddSample("poll", "getTabs", getTabsSw.ElapsedMilliseconds);

                // Subscribers are notified only on a difference, and the change time restarts the
                // settle timer.
                if (!TabsEqual(_lastTabs, tabs))
                {
                    _lastTabs = tabs;
                    _lastTabChangeAt = DateTime.UtcNow;
                    // Re-arms the one-shot settled event for this new change.
                    _settledFired = false;
                    var notifySw = Stopwatch.StartNew();
                    OnTabsChanged?.Invoke(tabs);
                    ScanTimingStats.AddSample("poll", "notifyWindows", notifySw.ElapsedMilliseconds);
                }
                var doneSw = Stopwatch.StartNew();
                // Runs on every poll, whether or not the tabs changed, because the done debounce
                // depends on time elapsed across polls.
                await CheckDoneTransitions(tabs);
                ScanTimingStats.AddSample("poll", "doneCheck", doneSw.ElapsedMilliseconds);

                // Skips the settled event if Stop was called during this iteration.
                if (ct.IsCancellationRequested) break;

                // _lastTabChangeAt keeps its default until the first recorded change, so nothing
                // settles before then. Example: tabs change at t=0, the polls at t=1 and t=2 are
                // under 3000 ms, and the poll at about t=3 s fires the event once.
                if (!_settledFired && _lastTabChangeAt != DateTime.MinValue
                    && (DateTime.UtcNow - _lastTabChangeAt).TotalMilliseconds >= SettleMs)
                {
                    _settledFired = true;
                    LogService.Log("TerminalMonitor", "탭 안정 — 패널 새로고침 트리거");
                    OnTerminalSettled?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, and the loop continues with the next delay.
                LogService.Error("TerminalMonitor", ex);
            }

            // The delay sits outside the try, so cancelling during it throws
            // OperationCanceledException out of the loop and ends the task.
            await Task.Delay(PollIntervalMs, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Handles activity by priority: working or compacting first, then asking, then done. Only the
    /// first matching branch runs on each poll.
    /// </summary>
    private async Task CheckDoneTransitions(IReadOnlyList<TerminalTab> tabs)
    {
        var now = DateTime.UtcNow;
        bool anyWorking = tabs.Any(t => t.IsWorking);
        bool anyCompacting = tabs.Any(t => t.IsCompacting);
        bool anyAsking = tabs.Any(t => t.IsAsking);
        // True when at least one tab reports done.
        bool allDone = tabs.Any(t => t.IsDone);

        if (anyWorking || anyCompacting)
        {
            // Working/압축 활동 발견 → debounce 리셋
            if (_allDoneSince != null)
            {
                LogService.Log("TerminalMonitor", anyCompacting ? "전체 Done 대기 취소 (Compacting 탭 감지)" : "전체 Done 대기 취소 (Working 탭 감지)");
                _allDoneSince = null;
            }
            // Arms the done-debounce path for later polls.
            _hadWorking = true;

            // 세션 추적
            if (_currentSession == null)
            {
                _currentSession = new WorkSession { StartedAt = now };
                LogService.Log("TerminalMonitor", "작업 세션 시작");
            }
            // Records the current tab list into the session on every active poll, not only when
            // the session opens.
            _currentSession.RecordTabs(tabs);
        }
        else if (anyAsking)
        {
            // 질문 대기는 자동 sync가 답변을 끊지 않게 대기 카운트만 리셋
            if (_allDoneSince != null)
            {
                LogService.Log("TerminalMonitor", "질문 대기 감지 — sync debounce 리셋");
                _allDoneSince = null;
            }
        }
        else if (_hadWorking && allDone)
        {
            // The first qualifying poll only stamps the start; the session is finalized on a later
            // poll.
            if (_allDoneSince == null)
            {
                _allDoneSince = now;
                LogService.Log("TerminalMonitor", $"전체 Done 감지 — {AllDoneStableMs / 1000}초 debounce 시작");
            }
            else if ((now - _allDoneSince.Value).TotalMilliseconds >= AllDoneStableMs)
            {
                // Both flags are cleared before finalizing. Even when FinalizeCompletedSession
                // returns early on cooldown, a new debounce therefore needs fresh working
                // activity.
                _allDoneSince = null;
                _hadWorking = false;
                FinalizeCompletedSession(tabs);
            }
        }
    }

    private void FinalizeCompletedSession(IReadOnlyList<TerminalTab> tabs)
    {
        // 쿨다운 체크
        if ((DateTime.UtcNow - _lastSyncAt).TotalMilliseconds < SyncCooldownMs)
        {
            // Within the cooldown the session is left open, nothing is logged, and _lastSyncAt is
            // not moved.
            return;
        }

        // 세션 종료 기록
        if (_currentSession != null)
        {
            // Finish stamps the end so that Duration can be read in the log below.
            _currentSession.Finish();
            // Exposes the finished session to callers; it stays until the next completion replaces
            // it.
            LastCompletedSession = _currentSession;
            LogService.Log("TerminalMonitor", $"작업 세션 종료: {_currentSession.Duration.TotalMinutes:F0}분, " +
                $"탭 이력 {_currentSession.TitleHistory.Count}개");
            // Clearing the session lets the next working poll open a fresh one.
            _currentSession = null;
        }

        // Collects the projects of done tabs, deduplicated case-insensitively, so "Api" and "api"
        // count once; tabs without a project are skipped.
        var completedProjects = tabs
            .Where(t => t.IsDone && !string.IsNullOrEmpty(t.Project))
            .Select(t => t.Project!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        LogService.Log("TerminalMonitor", $"전체 작업 완료 감지: {string.Join(", ", completedProjects)} ({tabs.Count}개 탭 모두 완료)");
        // Starts the cooldown window only after a completion has actually run.
        _lastSyncAt = DateTime.UtcNow;
    }

    // ── Git 변경 감지 ──
    public static bool HasGitChanges(string repoPath, out string summary)
    {
        var (ok, output) = GitService.GitStatusPorcelain(repoPath);
        summary = output;
        // Porcelain status prints nothing for a clean working tree, so any non-blank output counts
        // as changes. A failed status returns false, but its output is still copied into summary.
        return ok && !string.IsNullOrWhiteSpace(output);
    }

    // ── 탭별 마지막 알려진 터미널 텍스트 캐시 ──
    // 배경/순차 스캔 중 좌표 클릭 없이 '스냅샷(ReadBuffer)'만 읽어
    // 표시 텍스트에서 Claude 상태를 추론하기 위해 보관한다.
    private const int MaxTailCacheEntries = 128;
    private const int MaxStateCacheEntries = 512;

    /// <summary>탭의 마지막으로 캐시된 터미널 텍스트. 없으면 빈 문자열.</summary>
    public static string GetCachedTail(string baseTitle)
    {
        // Empty titles never touch the cache and return "".
        if (string.IsNullOrEmpty(baseTitle)) return "";
        lock (s_tailCacheLock)
        {
            if (!s_tailCache.TryGetValue(baseTitle, out var entry)) return "";
            // Reading refreshes UsedUtc to mark the entry as recently used. Because `with` does
            // not modify the stored value, the record is replaced by an updated copy.
            s_tailCache[baseTitle] = entry with { UsedUtc = DateTime.UtcNow };
            return entry.Content;
        }
    }

    // ── 데스크톱 스캔 결과 캐시 ──
    // 스캔은 탭 전환이 동반되어 시간이 걸리므로 요청마다 돌리지 않고,
    // 단일 게이트로 직렬화된 스캔 루프가 갱신한 결과를 UI(/tabs/all)가 즉시 읽는다.
    private static IReadOnlyList<DesktopTerminalInfo>? s_latestDesktopTerminals;

    /// <summary>탭 전환(스캔+딥스캔/터미널 내용)을 전역 직렬화하는 게이트.</summary>
    internal static SemaphoreSlim DesktopSwitchGate => s_desktopSwitchGate;

    /// <summary>UI가 즉시 응답할 때 쓰는 최신 스캔 결과와 갱신 시각</summary>
    public static IReadOnlyList<DesktopTerminalInfo>? GetLatestDesktopTerminals(out DateTime updatedAt)
    {
        lock (s_latestDesktopLock)
        {
            updatedAt = s_latestDesktopUpdatedAt;
            // Returns a new list, so callers can modify it without touching the shared snapshot;
            // returns null when nothing has been published yet.
            return s_latestDesktopTerminals?.ToList();
        }
    }

    /// <summary>프로세스 스폰 스캔 등 다른 경로에서 갱신한 결과를 공유</summary>
    public static void UpdateLatestDesktopTerminals(List<DesktopTerminalInfo> list)
    {
        lock (s_latestDesktopLock)
        {
            // Stores the caller's list itself, not a copy, together with the publish time.
            s_latestDesktopTerminals = list;
            s_latestDesktopUpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>단일 게이트로 직렬화된 스캔. 이미 스캔 중이면 앞선 스캔이 끝날 때까지 기다린다.
    /// 스캔 중에는 GetLatestDesktopTerminals()로 캐시된 이전 데이터를 계속 쓸 수 있다.</summary>
    public static async Task<List<DesktopTerminalInfo>> GetDesktopTerminalsSafe(IxronexTabService? tabSvc = null)
    {
        // Waits instead of skipping, so concurrent callers each run their own scan in turn.
        await s_scanGate.WaitAsync();
        try
        {
            var timer = new ScanPhaseTimer();
            var result = await GetDesktopTerminals(tabSvc, timer);
            // Phase marks split the total time into scan and publish for the timing stats.
            timer.Mark("otherWindows");
            // Publishes before releasing the gate, so the next queued scan starts only after the
            // snapshot is current.
            UpdateLatestDesktopTerminals(result);
            timer.Mark("publish");
            ScanTimingStats.Record("desktopScan", timer);
            return result;
        }
        finally { s_scanGate.Release(); }
    }

    internal static bool ShouldRetainWithoutUiEvidence(TimeSpan sinceLastConfirmed)
    {
        // Strict comparison: an age exactly equal to the window no longer retains the state.
        return sinceLastConfirmed < RetainWithoutUiEvidenceWindow;
    }

    // ── 탭 상태 시간 추적 ──
    // Working/Done 시작 시각과 이전 상태를 보관하여 '상태 지속 시간' 표시에 사용.
    private static Dictionary<string, DateTime> LoadPersistedTimes(string key)
    {
        try
        {
            // The file name is built from key; for the keys "working" and "done" it matches the
            // names that PersistTimes writes.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Ixronex", "terminal_times_" + key + ".json");
            if (!File.Exists(path)) return new Dictionary<string, DateTime>();
            var json = File.ReadAllText(path);
            var dict = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(json) ?? new Dictionary<string, DateTime>();
            // 7일 넘은 기록은 버린다
            var cutoff = DateTime.UtcNow - TimeSpan.FromDays(7);
            // Keys are copied with ToList before removal, because a dictionary cannot be modified
            // while it is being enumerated.
            foreach (var stale in dict.Keys.Where(k => dict[k] < cutoff).ToList())
                dict.Remove(stale);
            return dict;
        }
        catch
        {
            // Any read or parse failure yields an empty dictionary, so a corrupt file only resets
            // the timing data.
            return new Dictionary<string, DateTime>();
        }
    }

    private static void PersistTimes()
    {
        try
        {
            Directory.CreateDirectory(s_persistDir);
            Dictionary<string, DateTime> working, done;
            // Copies are taken under the lock and written outside it, which keeps file I/O out of
            // the section that GetTabs also holds.
            lock (s_timeLock)
            {
                working = new Dictionary<string, DateTime>(s_workingSince);
                done = new Dictionary<string, DateTime>(s_doneSince);
            }
            // Each call overwrites both files with complete snapshots.
            File.WriteAllText(Path.Combine(s_persistDir, "terminal_times_working.json"), JsonSerializer.Serialize(working, s_jso));
            File.WriteAllText(Path.Combine(s_persistDir, "terminal_times_done.json"), JsonSerializer.Serialize(done, s_jso));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Example: 50 h gives "2d 2h"; 36 h gives "36h 0m" because days only start at 2; 90 s gives
    /// "1m"; 59 s gives "59s"; negative spans clamp to "0s".
    /// </summary>
    private static string FormatDuration(TimeSpan ts)
    {
        if (ts.TotalDays >= 2) return $"{(int)ts.TotalDays}d {ts.Hours}h";
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m";
        if (ts.TotalMinutes >= 1) return $"{(int)ts.TotalMinutes}m";
        return $"{Math.Max(0, (int)ts.TotalSeconds)}s";
    }

    public static string FormatStateDisplay(ClaudeTabState state, DateTime? stateAt)
    {
        if (!stateAt.HasValue) return state.ToString();
        var elapsed = DateTime.UtcNow - stateAt.Value;
        // Clamped so that a start time later than now renders as zero rather than as a negative
        // span.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // Done and Asking show their age only within DoneDisplayTtl and then fall back to the bare
        // name, so "Done · 3m ago" later becomes "Done".
        return state switch
        {
            ClaudeTabState.Working => "Working · " + FormatDuration(elapsed),
            ClaudeTabState.Compacting => "Compacting · " + FormatDuration(elapsed),
            ClaudeTabState.Done => elapsed <= DoneDisplayTtl ? "Done · " + FormatDuration(elapsed) + " ago" : "Done",
            ClaudeTabState.Asking => elapsed <= DoneDisplayTtl ? "Asking · " + FormatDuration(elapsed) : "Asking",
            _ => state.ToString(),
        };
    }

    private static DateTime? GetStateAt(string baseTitle, ClaudeTabState state)
    {
        lock (s_timeLock)
        {
            switch (state)
            {
                case ClaudeTabState.Working:
                    return s_workingSince.TryGetValue(baseTitle, out var workingSince) ? workingSince : null;
                case ClaudeTabState.Compacting:
                    // Example: working since 10:00:00, with 40 s of finished compaction and an
                    // ongoing compaction begun at 10:05:00, read at 10:05:20, gives an offset of
                    // 60 s and a returned start of 10:01:00, so the display leaves out all
                    // compaction time.
                    if (!s_workingSince.TryGetValue(baseTitle, out var start)) return null;
                    // 압축 구간은 경과시간에서 제외한다
                    var offset = s_compactingOffset.GetValueOrDefault(baseTitle);
                    if (s_compactingStart.TryGetValue(baseTitle, out var compactStart))
                        offset += DateTime.UtcNow - compactStart;
                    return start + offset;
                case ClaudeTabState.Done:
                case ClaudeTabState.Asking:
                    // Asking shares the done timestamp, so its display counts from when work
                    // stopped.
                    return s_doneSince.TryGetValue(baseTitle, out var doneSince) ? doneSince : null;
                default:
                    return null;
            }
        }
    }

    /// <summary>이전 상태가 Working/Compacting이면 현재 작업이 이어지는 것으로 본다.</summary>
    internal static bool ContinuesCurrentWork(ClaudeTabState previousState)
    {
        return previousState is ClaudeTabState.Working or ClaudeTabState.Compacting;
    }

    private static void UpdateDesktopStateTimes(string key, ClaudeTabState state, DateTime? createdAt)
    {
        if (string.IsNullOrEmpty(key)) return;
        lock (s_timeLock)
        {
            s_prevStates.TryGetValue(key, out var prev);
            var now = DateTime.UtcNow;
            if (state is ClaudeTabState.Working or ClaudeTabState.Compacting)
            {
                bool hasStart = s_workingSince.TryGetValue(key, out var since);
                // Example: a stored start of 10:00:05 with createdAt 10:00:10 is more than 2 s
                // earlier, so the stored start belongs to an older run and is replaced.
                bool staleStart = hasStart && createdAt.HasValue && since < createdAt.Value - TimeSpan.FromSeconds(2);
                bool continues = ContinuesCurrentWork(prev);
                // A new start is taken when none exists, when the stored one is stale, or when the
                // tab was not already working. createdAt is used only if it is not in the future
                // and is under 15 s old; otherwise the start is now.
                if (!hasStart || staleStart || !continues)
                {
                    // 최근(15초 이내) 생성 시각이 있으면 그것을 시작 시각으로 쓴다
                    s_workingSince[key] = createdAt is { } created && created <= now && now - created < TimeSpan.FromSeconds(15)
                        ? created
                        : now;
                    // Starting new work drops the old done time and the compaction credit.
                    s_doneSince.Remove(key);
                    s_compactingOffset.Remove(key);
                }
            }
            else if ((state is ClaudeTabState.Done or ClaudeTabState.Asking)
                && ((prev is ClaudeTabState.Working or ClaudeTabState.Compacting) || !s_doneSince.ContainsKey(key)))
            {
                // The done time is stamped on the transition out of work, or the first time the
                // key is seen done; otherwise it is kept.
                s_doneSince[key] = now;
            }
            s_prevStates[key] = state;
        }
    }

    /// <summary>UIA 미판정(Unknown) 탭 처리.
    /// 3번 연속 Unknown이면 None으로 내린다. 그 전에는 마지막 확정 상태가 Working이고
    /// 히스테리시스 구간 안이면 Working을 유지한다.
    /// retainLastKnownWhileProcessRuns이면 유지 상한 안에서 마지막 확정 상태를 유지한다.</summary>
    private static ClaudeTabState ApplyHysteresis(string key, ClaudeTabState rawState,
        bool retainLastKnownWhileProcessRuns = false)
    {
        lock (s_timeLock)
        {
            if (rawState == ClaudeTabState.Unknown)
            {
                // Counts consecutive Unknown readings per key; any decided reading clears the
                // count below.
                var count = (s_unknownCounts.GetValueOrDefault(key)) + 1;
                s_unknownCounts[key] = count;
                if (s_lastConfirmed.TryGetValue(key, out var lastConfirmed))
                {
                    var sinceLastConfirmed = DateTime.UtcNow - lastConfirmed.At;
                    // When retention is requested and the last confirmed state is still inside the
                    // retention window, ResolveUnavailableUiState decides what to keep. An Unknown
                    // result from it falls through to the checks below.
                    if (retainLastKnownWhileProcessRuns
                        && ShouldRetainWithoutUiEvidence(sinceLastConfirmed))
                    {
                        // 유지 상한 안이면 마지막 확정 상태를 유지한다.
                        var retained = ResolveUnavailableUiState(lastConfirmed.State, true);
                        if (retained != ClaudeTabState.Unknown) return retained;
                    }
                    else if (retainLastKnownWhileProcessRuns
                        && ResolveUnavailableUiState(lastConfirmed.State, true) != ClaudeTabState.Unknown
                        && s_retentionExpiredLogged.Add(key))
                    {
                        // 상한 초과로 유지를 중단한다 — 탭별 1회만 남긴다.
                        LogService.Log("TerminalMonitor",
                            $"[retention-expired] key={key} lastConfirmed={lastConfirmed.State}@{lastConfirmed.At.ToLocalTime():HH:mm:ss} " +
                            $"heldFor={FormatAge(sinceLastConfirmed)} unknownScans={count} " +
                            $"→ 상한({RetainWithoutUiEvidenceWindow.TotalMinutes:0}분) 초과로 유지 중단. " +
                            "UI 관측 경로가 전부 막힌 탭이다");
                    }
                    // A Working state confirmed within HysteresisWindow keeps showing Working,
                    // whatever the count.
                    if (lastConfirmed.State == ClaudeTabState.Working
                        && DateTime.UtcNow - lastConfirmed.At < HysteresisWindow)
                        return ClaudeTabState.Working;
                }
                // 판정이 돌아오지 않으면 미확인으로 둔다.
                if (retainLastKnownWhileProcessRuns) return ClaudeTabState.Unknown;
                // Example: with a last confirmed state of Done, three Unknown readings in a row
                // give Unknown, Unknown, then None. With retention requested, the result stays
                // Unknown instead.
                return count >= 3 ? ClaudeTabState.None : ClaudeTabState.Unknown;
            }

            s_unknownCounts.Remove(key);
            if (rawState != ClaudeTabState.None)
            {
                // Only decided, non-None states become the fallback used on later Unknown
                // readings.
                s_lastConfirmed[key] = (rawState, DateTime.UtcNow);
                // 판정이 돌아오면 만료 기록도 초기화 — 같은 탭의 나중 만료는 새 로그 대상이다.
                s_retentionExpiredLogged.Remove(key);
                return rawState;
            }
            // 원시 None은 실제 확인된 종료가 아니다.
            // 히스테리시스 구간 안의 Working만 복원, 그 외 None 유지.
            if (s_lastConfirmed.TryGetValue(key, out var last)
                && last.State == ClaudeTabState.Working
                && DateTime.UtcNow - last.At < HysteresisWindow)
                return ClaudeTabState.Working;
            return ClaudeTabState.None;
        }
    }

    public List<TerminalTab> GetAllTabs() => GetTabs();

    public static List<TerminalTab> GetTabs()
    {
        var tabs = new List<TerminalTab>();
        try
        {
            var foreground = Win32Api.GetForegroundWindow();
            foreach (var window in UiaClient.FindTerminalWindows())
            {
                bool isForegroundWindow = window.Hwnd == foreground;
                string windowName = window.Name;
                foreach (var title in UiaClient.GetTabTitles(window))
                {
                    if (string.IsNullOrWhiteSpace(title)) continue;

                    var rawState = GetClaudeState(title);
                    var baseTitle = GetBaseTitle(title);
                    // GetTabs never requests retention, so undecided tabs drop to None after three
                    // readings unless a recent Working holds them.
                    var state = ApplyHysteresis(baseTitle, rawState);
                    string tail = "";
                    // A tab counts as active only when its window is in the foreground and the
                    // window name reduces to the same base title; this is the only case where the
                    // visible buffer is read.
                    bool isActiveTab = isForegroundWindow && baseTitle == GetBaseTitle(windowName);

                    // Done tabs are rechecked against their terminal text, and ClassifyTailState
                    // replaces the state whenever it returns a value.
                    if (state == ClaudeTabState.Done)
                    {
                        if (isActiveTab)
                        {
                            var tailSw = Stopwatch.StartNew();
                            tail = TryReadTailFromWindow(window);
                            ScanTimingStats.AddSample("poll", "tailRead", tailSw.ElapsedMilliseconds);
                            if (!string.IsNullOrEmpty(tail))
                            {
                                lock (s_tailCacheLock)
                                {
                                    // Only non-empty reads replace the cache, so a failed read
                                    // keeps the previous text for later polls.
                                    s_tailCache[baseTitle] = new TailCacheEntry(tail, DateTime.UtcNow);
                                }
                            }
                        }
                        else
                        {
                            // Background tabs reuse the last text read while they were active.
                            tail = GetCachedTail(baseTitle);
                        }
                        var tailState = ClassifyTailState(tail);
                        if (tailState.HasValue) state = tailState.Value;
                    }

                    bool persist = false;
                    bool hasState = state != ClaudeTabState.None;
                    DateTime? startedAt;
                    DateTime? doneAt;
                    lock (s_timeLock)
                    {
                        // isNew is true when no previous state is recorded for this base title; in
                        // that case prev holds the enum default.
                        bool isNew = !s_prevStates.TryGetValue(baseTitle, out var prev);
                        var now = DateTime.UtcNow;

                        // Compacting 구간 누적 — 경과시간에서 제외하기 위함
                        if (state == ClaudeTabState.Compacting)
                        {
                            // The compaction start is stamped once, and the span is added to
                            // s_compactingOffset when any other state follows. Example: compacting
                            // from 10:00:00 to 10:00:30 adds 30 s.
                            if (!s_compactingStart.ContainsKey(baseTitle))
                                s_compactingStart[baseTitle] = now;
                        }
                        else if (s_compactingStart.TryGetValue(baseTitle, out var compactStart))
                        {
                            s_compactingOffset[baseTitle] = s_compactingOffset.GetValueOrDefault(baseTitle) + (now - compactStart);
                            s_compactingStart.Remove(baseTitle);
                        }

                        // Runs only on entry into Working. A new start is needed on a first
                        // sighting, when no start exists, or on a return from Done or Asking.
                        // Coming back from Compacting keeps the existing start.
                        if (state == ClaudeTabState.Working && prev != ClaudeTabState.Working)
                        {
                            bool fromCompacting = prev == ClaudeTabState.Compacting;
                            bool startNew = isNew || !s_workingSince.ContainsKey(baseTitle)
                                || (!fromCompacting && (prev is ClaudeTabState.Done or ClaudeTabState.Asking));
                            // Merging is tried only when no start exists, so a tab returning from
                            // Done never inherits another tab's time.
                            if (startNew && (isNew || !s_workingSince.ContainsKey(baseTitle)))
                            {
                                // 제목만 바뀐 같은 세션이면 시작 시각을 이어받는다
                                var similar = FindSimilarActiveSessionLocked(baseTitle, now);
                                if (similar != null)
                                {
                                    // Copies the matched title's start and compaction credit, so a
                                    // renamed tab keeps its elapsed time.
                                    s_workingSince[baseTitle] = s_workingSince[similar];
                                    if (s_compactingOffset.TryGetValue(similar, out var similarOffset))
                                        s_compactingOffset[baseTitle] = similarOffset;
                                    startNew = false;
                                    LogService.Log("TerminalMonitor", $"세션 병합: '{similar}' ≈ '{baseTitle}'");
                                }
                            }
                            if (startNew)
                            {
                                s_workingSince[baseTitle] = now;
                                s_compactingOffset.Remove(baseTitle);
                            }
                            // Called on every entry into Working, passing the existing start when
                            // one was kept.
                            TerminalEventLogService.Instance.StartSession(baseTitle, s_workingSince.GetValueOrDefault(baseTitle, now));
                            if (hasState) persist = true;
                        }

                        if ((state is ClaudeTabState.Done or ClaudeTabState.Asking)
                            && (prev is ClaudeTabState.Working or ClaudeTabState.Compacting))
                        {
                            // The done time is stamped only on the transition out of Working or
                            // Compacting, and the matching session end is logged with its start.
                            s_doneSince[baseTitle] = now;
                            if (hasState) persist = true;
                            if (s_workingSince.TryGetValue(baseTitle, out var workStart))
                                TerminalEventLogService.Instance.FinishSession(baseTitle, workStart, now);
                        }
                        // Stored only after the transition checks, because they compare against
                        // the previous value.
                        s_prevStates[baseTitle] = state;

                        startedAt = null;
                        // The reported start is shifted forward by all compaction time, including
                        // an ongoing span, in the same way as GetStateAt.
                        if (hasState && s_workingSince.TryGetValue(baseTitle, out var since))
                        {
                            var offset = s_compactingOffset.GetValueOrDefault(baseTitle);
                            if (s_compactingStart.TryGetValue(baseTitle, out var currentCompactStart))
                                offset += now - currentCompactStart;
                            startedAt = since + offset;
                        }

                        if (hasState && (state is ClaudeTabState.Done or ClaudeTabState.Asking)
                            && s_doneSince.TryGetValue(baseTitle, out var doneSince))
                            doneAt = doneSince;
                        else
                            doneAt = null;
                    }

                    // Saving runs off the scanning thread, and only after a transition into
                    // Working or into Done or Asking.
                    if (persist) _ = Task.Run(PersistTimes);

                    if (startedAt.HasValue)
                    {
                        var age = DateTime.UtcNow - startedAt.Value;
                        // Starts older than 7 days or in the future are only logged; the tab still
                        // reports them.
                        if (age.TotalDays > 7 || age.TotalSeconds < 0)
                        {
                            LogService.Log("TerminalMonitor", $"비정상 startedAt 감지: {baseTitle} state={state} " +
                                $"startedAt={startedAt.Value:O} age={age.TotalHours:F0}h");
                        }
                    }

                    tabs.Add(new TerminalTab(windowName, title, ParseProject(title), state, tail,
                        startedAt, doneAt, isForegroundWindow, isActiveTab));
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Error("TerminalMonitor.GetTabs", ex);
        }
        // Passes the base titles seen in this scan. It runs even after an exception, using
        // whatever tabs were collected.
        PruneTransientCaches(tabs.Select(t => GetBaseTitle(t.Title)));
        return tabs;
    }
}
