using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Ixronex.Applications;
using Ixronex.Helpers;

namespace Ixronex.Services;

/// <summary>
/// 실행 중인 터미널 창을 UIA로 탐색하며 Claude Code 탭 상태(Working/Done)를 감지합니다.
/// - 1초 폴링: 창 목록 + 탭 전환 모두 OS 이벤트 없이 UIA로 감지
/// </summary>
public partial class TerminalMonitorService : IDisposable
{
    private CancellationTokenSource? _cts;

    private const int PollIntervalMs = 1000;
    private const int AllDoneStableMs = 5000;  // 전체 탭 Done이 연속 N초 유지되면 확정
    private const int SyncCooldownMs = 30000;
    private const int SettleMs = 3000;
    private bool _hadWorking;
    private DateTime? _allDoneSince;
    private WorkSession? _currentSession;

    // ── 탭 꼬리 텍스트 캐시 ─────────────────────────────────────
    /// <summary>
    /// baseTitle → 활성 탭에서 마지막으로 읽은 꼬리 텍스트.
    /// 비활성 탭은 이 캐시에서 "뭘 물어봤나"를 가져온다.
    /// </summary>
    private sealed record TailCacheEntry(string Content, DateTime UsedUtc);
    private const int MaxTailCacheEntries = 128;
    private const int MaxStateCacheEntries = 512;

    private static IReadOnlyList<DesktopTerminalInfo>? s_latestDesktopTerminals;
    private static (string, DateTime)? s_uiaScanLogState;
    private const int MarkerDeleteSuspectThreshold = 5;
    private const int TerminalTailCharacterLimit = 1500;
    private const double TitleSimilarityThreshold = 0.7;

    public event Action<IReadOnlyList<TerminalTab>>? OnTabsChanged;
    /// <summary>탭 상태 변화가 SettleMs 동안 없으면 한 번 발화 — 관제 패널 1회 갱신용.</summary>
    public event Action? OnTerminalSettled;

    /// <summary>핸들러를 등록하고, 등록 시점의 마지막 탭 목록을 즉시 재생(replay)합니다.</summary>
    public IDisposable SubscribeTabsChanged(Action<IReadOnlyList<TerminalTab>> handler)
    {
        OnTabsChanged += handler;
        // The replay runs only when a non-empty list exists; a handler exception is logged so the
        // subscription still succeeds.
        if (_lastTabs is { Count: > 0 } last)
            try { handler(last); }
            catch (global::System.Exception ex) { LogService.Error("SubscribeTabs.Replay", ex); }
        return new Helpers.ActionDisposable(() => OnTabsChanged -= handler);
    }

    /// <summary>완료된 작업 세션 (분석용)</summary>
    public WorkSession? LastCompletedSession { get; private set; }

    public void Start()
    {
        // A second Start while running is ignored, so only one poll loop runs.
        if (_cts is { IsCancellationRequested: false }) return;

        _cts = new CancellationTokenSource();

        _ = Task.Run(() => PollLoop(_cts.Token));
        LogService.Log("TerminalMonitor", "모니터링 시작");
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>마지막으로 감지된 탭 목록 (폴링 스레드 없이 스냅샷만 반환).</summary>
    public IReadOnlyList<TerminalTab>? CurrentTabs => _lastTabs;

    public void Dispose()
    {
        Stop();
    }

    // ── 내부 폴링 ──

    private async Task PollLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var scanSw = System.Diagnostics.Stopwatch.StartNew();
                var tabs = GetTabs();
                ScanTimingStats.AddSample("poll", "getTabs", scanSw.ElapsedMilliseconds);

                // Listeners are notified only when the tab list changes; every change restarts the
                // settle timer and re-arms the one-shot settled event.
                if (!TabsEqual(_lastTabs, tabs))
                {
                    _lastTabs = tabs;
                    _lastTabChangeAt = DateTime.UtcNow;
                    _settledFired = false;

                    var notifySw = System.Diagnostics.Stopwatch.StartNew();
                    OnTabsChanged?.Invoke(tabs);
                    ScanTimingStats.AddSample("poll", "notifyWindows", notifySw.ElapsedMilliseconds);
                }

                // 전체 Done 감지 (완전한 Done 상태 확인 후에만)
                var doneSw = System.Diagnostics.Stopwatch.StartNew();
                await CheckDoneTransitions(tabs);
                ScanTimingStats.AddSample("poll", "doneCheck", doneSw.ElapsedMilliseconds);

                // ── 탭 안정화 후 패널 새로고침 (SettleMs 무변화 시 1회) ──
                if (ct.IsCancellationRequested) break;
                // The MinValue check keeps the settled event from firing before the first change
                // has been seen.
                if (!_settledFired && _lastTabChangeAt != DateTime.MinValue
                    && (DateTime.UtcNow - _lastTabChangeAt).TotalMilliseconds >= SettleMs)
                {
                    _settledFired = true;
                    LogService.Log("TerminalMonitor", "탭 안정 — 패널 새로고침 트리거");
                    OnTerminalSettled?.Invoke();
                }
            }
            catch (Exception ex) { LogService.Error("TerminalMonitor", ex); }

            // The delay uses the token, so Stop ends the wait at once; the cancellation exception
            // leaves the loop, which runs as a fire-and-forget task.
            await Task.Delay(PollIntervalMs, ct).ConfigureAwait(false);
        }
    }

    // ── 전체 Done 감지 → 세션 종료 ───────────────

    private async Task CheckDoneTransitions(IReadOnlyList<TerminalTab> tabs)
    {
        var now = DateTime.UtcNow;
        bool anyWorking   = tabs.Any(t => t.IsWorking);
        bool anyCompacting = tabs.Any(t => t.IsCompacting);
        bool anyAsking    = tabs.Any(t => t.IsAsking);
        bool anyDone      = tabs.Any(t => t.IsDone);

        // Working 또는 Compacting 탭이 하나라도 있으면 debounce 취소 (아직 진행 중)
        if (anyWorking || anyCompacting)
        {
            if (_allDoneSince != null)
            {
                LogService.Log("TerminalMonitor",
                    anyCompacting ? "전체 Done 대기 취소 (Compacting 탭 감지)"
                                  : "전체 Done 대기 취소 (Working 탭 감지)");
                _allDoneSince = null;
            }
            _hadWorking = true;

            // 세션 시작 (아직 없으면)
            if (_currentSession == null)
            {
                _currentSession = new WorkSession { StartedAt = now };
                LogService.Log("TerminalMonitor", "작업 세션 시작");
            }

            // 세션 동안 활동한 탭 기록
            _currentSession.RecordTabs(tabs);
        }
        else if (anyAsking)
        {
            // Asking(상대방 질문 대기) = 세션 일시정지.
            // debounce는 리셋(Ixronex sync 금지), _currentSession은 유지.
            // 사용자가 답변하면 상태가 Working으로 돌아와 세션이 계속됨.
            // → 질문/권한 요청이 세션 한 개의 일부로 묶이는 효과.
            if (_allDoneSince != null)
            {
                LogService.Log("TerminalMonitor", $"질문 대기 감지 — sync debounce 리셋");
                _allDoneSince = null;
            }
            // _currentSession은 유지 — 일시정지, 종료 아님
        }
        else if (_hadWorking && anyDone)
        {
            // 전체 Done 안정화 타이머
            if (_allDoneSince == null)
            {
                _allDoneSince = now;
                LogService.Log("TerminalMonitor", $"전체 Done 감지 — {AllDoneStableMs/1000}초 debounce 시작");
            }
            else if ((now - _allDoneSince.Value).TotalMilliseconds >= AllDoneStableMs)
            {
                // 5초 debounce 통과 — 클로징 게이트 없이 _hadWorking 여부만 확인
                _allDoneSince = null;
                // The work flag is cleared before the cooldown check, so a finalize skipped by
                // cooldown is dropped, not retried.
                _hadWorking = false;

                FinalizeCompletedSession(tabs);
            }
        }
    }

    private void FinalizeCompletedSession(IReadOnlyList<TerminalTab> tabs)
    {
        // Cooldown 확인 (너무 빈번한 sync만 방지)
        if ((DateTime.UtcNow - _lastSyncAt).TotalMilliseconds < SyncCooldownMs) return;

        // ── 세션 종료 + 분석 저장 ──────────────────────────────
        if (_currentSession != null)
        {
            _currentSession.Finish();
            LastCompletedSession = _currentSession;

            LogService.Log("TerminalMonitor",
                $"작업 세션 종료: {_currentSession.Duration.TotalMinutes:F0}분, " +
                $"탭 이력 {_currentSession.TitleHistory.Count}개");

            _currentSession = null;
        }

        // ── Sync — 전체 Done 상태 확인 후 ───────────────────────
        var projects = tabs.Where(t => t.IsDone && !string.IsNullOrEmpty(t.Project))
                          .Select(t => t.Project!)
                          .Distinct(StringComparer.OrdinalIgnoreCase)
                          .ToList();

        LogService.Log("TerminalMonitor",
            $"전체 작업 완료 감지: {string.Join(", ", projects)} ({tabs.Count}개 탭 모두 완료)");

        _lastSyncAt = DateTime.UtcNow;
    }

    /// <summary>프로젝트 폴더에 git 변경사항이 있는지 확인</summary>
    public static bool HasGitChanges(string repoPath, out string summary)
    {
        // GitService.GitStatusPorcelain() 공통 구현 경유.
        var (ok, output) = GitService.GitStatusPorcelain(repoPath);
        summary = output;
        return ok && !string.IsNullOrWhiteSpace(output);
    }

    /// <summary>캐시에서 꼬리 텍스트 반환. 히트 시 사용 시각을 갱신해 eviction이 LRU로 동작한다.</summary>
    public static string GetCachedTail(string baseTitle)
    {
        if (string.IsNullOrEmpty(baseTitle)) return "";
        lock (s_tailCacheLock)
        {
            if (!s_tailCache.TryGetValue(baseTitle, out var entry)) return "";
            // The record is replaced with a new use time on every hit, so eviction by UsedUtc
            // keeps the most recently read tails.
            s_tailCache[baseTitle] = entry with { UsedUtc = DateTime.UtcNow };
            return entry.Content;
        }
    }

    /// <summary>
    /// 캐시된 최신 데스크톱 터미널 목록의 복사본을 조회합니다 (캐치업 등 블로킹 스캔 대체).
    /// updatedAt으로 스캔 신선도를 판단하며, 캐시가 없으면 null을 반환합니다.
    /// </summary>
    public static IReadOnlyList<DesktopTerminalInfo>? GetLatestDesktopTerminals(out DateTime updatedAt)
    {
        lock (s_latestDesktopLock)
        {
            updatedAt = s_latestDesktopUpdatedAt;
            // A copy is returned so callers can enumerate it while the poller publishes a new
            // list.
            return s_latestDesktopTerminals?.ToList();
        }
    }

    /// <summary>스캔 완료 후 최신 데스크톱 터미널 목록 갱신 (폴러/Sync 경로 모두 공유).</summary>
    public static void UpdateLatestDesktopTerminals(List<DesktopTerminalInfo> list)
    {
        lock (s_latestDesktopLock)
        {
            s_latestDesktopTerminals = list;
            s_latestDesktopUpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// GetDesktopTerminals 공용 진입점 — 폴러와 Sync 경로가 이것만 호출해 상호 블로킹 없이
    /// 항상 최신 상태를 갱신. SemaphoreSlim(1)으로 UIA 스캔을 한 번에 1개만 실행.
    /// </summary>
    public static async Task<List<DesktopTerminalInfo>> GetDesktopTerminalsSafe(IxronexTabService? tabSvc = null)
    {
        // Only one UIA scan runs at a time; the finally block releases the gate even if the scan
        // throws.
        await s_scanGate.WaitAsync();
        try
        {
            var timer = new ScanPhaseTimer();
            var list = await GetDesktopTerminals(tabSvc, timer);
            // "다른 앱 창" 스캔 구간 표시.
            timer.Mark("otherWindows");
            UpdateLatestDesktopTerminals(list);
            timer.Mark("publish");
            ScanTimingStats.Record("desktopScan", timer);
            return list;
        }
        finally
        {
            s_scanGate.Release();
        }
    }

    /// <summary>직전 스캔 신호가 실패해도 마지막 상태를 내보내도 되는가.
    /// 마지막 확정 관측이 이 구간 이내이면 true.
    /// 이 시간이 지나면 내린다 — 오래된 증거는 더는 현재 상태가 아니다.</summary>
    internal static bool ShouldRetainWithoutUiEvidence(TimeSpan sinceLastConfirmed)
        => sinceLastConfirmed < RetainWithoutUiEvidenceWindow;

    // ── 시간 추적 (재시작 후에도 유지) ─────────────────────────
    /// <summary>디스크에서 이전 시간 기록 복원 (7일 지난 항목은 제외)</summary>
    private static Dictionary<string, DateTime> LoadPersistedTimes(string key)
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Ixronex", $"terminal_times_{key}.json");
            if (!File.Exists(path)) return new();
            var json = File.ReadAllText(path);
            var dict = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(json) ?? new();
            var cutoff = DateTime.UtcNow.AddDays(-7);
            // The keys are copied to a list first, because removing from a dictionary while
            // enumerating its keys throws.
            foreach (var k in dict.Keys.Where(k => dict[k] < cutoff).ToList())
                dict.Remove(k);
            return dict;
        }
        catch { return new(); }
    }

    /// <summary>시간 기록을 디스크에 저장</summary>
    private static void PersistTimes()
    {
        try
        {
            Directory.CreateDirectory(s_persistDir);
            Dictionary<string, DateTime> workSnap, doneSnap;
            lock (s_timeLock)
            {
                // The maps are copied under the lock and serialized outside it, so disk writes
                // never hold s_timeLock.
                workSnap = new(s_workingSince);
                doneSnap = new(s_doneSince);
            }
            File.WriteAllText(Path.Combine(s_persistDir, "terminal_times_working.json"),
                JsonSerializer.Serialize(workSnap, s_jso));
            File.WriteAllText(Path.Combine(s_persistDir, "terminal_times_done.json"),
                JsonSerializer.Serialize(doneSnap, s_jso));
        }
        catch { }
    }

    private static string FormatDuration(TimeSpan ts)
    {
        // Durations step between units. For example, 50 hours shows "2d 2h", 90 minutes shows "1h
        // 30m", and 59 seconds shows "59s".
        if (ts.TotalDays >= 2)  return $"{(int)ts.TotalDays}d {ts.Hours}h";
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m";
        if (ts.TotalMinutes >= 1) return $"{(int)ts.TotalMinutes}m";
        return $"{Math.Max(0, (int)ts.TotalSeconds)}s";
    }

    /// <summary>
    /// 상태 + 지속시간 라벨 생성. 표시부가 증거에서 다시 조립하지 않도록 단일 출처.
    /// Working → "Working · 12m", Compacting → "Compacting · 5s",
    /// Done → "Done · 3m ago" (TTL 지나면 그냥 "Done"), Asking → "Asking · n분" (TTL 지나면 "Asking").
    /// </summary>
    public static string FormatStateDisplay(ClaudeTabState state, DateTime? stateAt)
    {
        if (stateAt == null) return state.ToString();
        var age = DateTime.UtcNow - stateAt.Value;
        // A negative age, possible after a clock change, is shown as zero instead of a negative
        // count.
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        return state switch
        {
            ClaudeTabState.Working    => $"Working · {FormatDuration(age)}",
            ClaudeTabState.Compacting => $"Compacting · {FormatDuration(age)}",
            ClaudeTabState.Done       => age <= DoneDisplayTtl
                ? $"Done · {FormatDuration(age)} ago" : "Done",
            // Asking(질문 대기) — 사용자 답변/abort는 화면에 찍히지 않아 이게 없으면
            //                     "Asking"이 영영 굳는다. Done과 같은 TTL로 바랜다
            ClaudeTabState.Asking     => age <= DoneDisplayTtl
                ? $"Asking · {FormatDuration(age)}" : "Asking",
            _ => state.ToString(),
        };
    }

    /// <summary>
    /// baseTitle 기준으로 Working/Done 감지 타임스탬프 반환 (지속 시간 표시).
    /// Compacting 구간은 working 시작 시각을 밀어 경과시간에서 빠진다.
    /// </summary>
    private static DateTime? GetStateAt(string baseTitle, ClaudeTabState state)
    {
        lock (s_timeLock)
        {
            switch (state)
            {
                case ClaudeTabState.Working:
                    return s_workingSince.TryGetValue(baseTitle, out var ws) ? ws : null;
                case ClaudeTabState.Compacting:
                    if (!s_workingSince.TryGetValue(baseTitle, out var wsCmp)) return null;
                    var compactOffset = s_compactingOffset.GetValueOrDefault(baseTitle);
                    // While compaction is still running, its elapsed time is added to the
                    // accumulated offset so the Working clock appears frozen. For example, a start
                    // of 10:00, a 2-minute past offset and 30 seconds of current compaction give
                    // 10:02:30.
                    if (s_compactingStart.TryGetValue(baseTitle, out var cs))
                        compactOffset += DateTime.UtcNow - cs;
                    return wsCmp + compactOffset;
                case ClaudeTabState.Done:
                case ClaudeTabState.Asking:
                    return s_doneSince.TryGetValue(baseTitle, out var ds) ? ds : null;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// 이전 관측 상태가 같은 작업의 연장인가.
    /// Working 절 안의 Compacting만 작업 연장이고, done/None 뒤의 Compacting은 새 작업이다.
    /// 새 작업 경계를 놓치면 이전 시각의 reset이 앱 수명 동안 sticky 캐시에 남는다.
    /// </summary>
    internal static bool ContinuesCurrentWork(ClaudeTabState previousState)
        => previousState is ClaudeTabState.Working or ClaudeTabState.Compacting;

    private static void UpdateDesktopStateTimes(string key, ClaudeTabState state, DateTime? createdAt)
    {
        if (string.IsNullOrEmpty(key)) return;
        lock (s_timeLock)
        {
            s_prevStates.TryGetValue(key, out var prevState);
            var now = DateTime.UtcNow;
            if (state is ClaudeTabState.Working or ClaudeTabState.Compacting)
            {
                bool hasTrackedWorkStart = s_workingSince.TryGetValue(key, out var trackedWorkStart);
                // A tracked start more than 2 seconds older than the tab's creation time belongs
                // to a job this tab replaced, so the start is re-taken even when the previous
                // state looked continuous.
                bool replacementJob = hasTrackedWorkStart && createdAt.HasValue
                                      && trackedWorkStart < createdAt.Value - TimeSpan.FromSeconds(2);
                // Any previous state other than Working or Compacting (including none recorded
                // yet) marks a new job, so a stale start from an earlier job is not kept.
                bool newJobBoundary = !ContinuesCurrentWork(prevState);
                if (!hasTrackedWorkStart || replacementJob || newJobBoundary)
                {
                    // The creation time is used only when it is not in the future and less than 15
                    // seconds old; otherwise the start is "now". For example, a tab created 40
                    // seconds ago starts its timer at the current scan, not 40 seconds back.
                    s_workingSince[key] = createdAt is { } created && created <= now
                        && now - created < TimeSpan.FromSeconds(15)
                        ? created : now;
                    s_doneSince.Remove(key);
                    s_compactingOffset.Remove(key);
                }
            }
            else if (state is ClaudeTabState.Done or ClaudeTabState.Asking)
            {
                bool finishedWork = prevState == ClaudeTabState.Working
                                    || prevState == ClaudeTabState.Compacting;
                // A Done/Asking time is restamped only when work just finished; repeated Done
                // scans keep the first stamp so "ago" keeps growing.
                if (finishedWork || !s_doneSince.ContainsKey(key))
                    s_doneSince[key] = now;
            }
            s_prevStates[key] = state;
        }
    }

    private static ClaudeTabState ApplyHysteresis(string key, ClaudeTabState rawState,
        bool retainLastKnownWhileProcessRuns = false)   // 명명 유지 — 의미는 "UI 신호 부재 시 정책"
    {
        lock (s_timeLock)
        {
            // Unknown means this scan could not read the tab. It never resets the confirmed state;
            // it counts misses and falls back to held or None results below.
            if (rawState == ClaudeTabState.Unknown)
            {
                int count = s_unknownCounts.GetValueOrDefault(key) + 1;
                s_unknownCounts[key] = count;
                if (s_lastConfirmed.TryGetValue(key, out var last))
                {
                    var heldFor = DateTime.UtcNow - last.seenAt;
                    // Retention applies only while the last confirmed observation is inside the
                    // retain window; past it the held state is dropped and the expiry is logged
                    // once per key.
                    if (retainLastKnownWhileProcessRuns && ShouldRetainWithoutUiEvidence(heldFor))
                    {
                        // 창/탭이 아직 살아 있다 — 마지막으로 확정 관측한 상태를 유지.
                        // 관측 경로가 전부 막힌 상태로 윈도우 임계를 넘기면 더는 유지하지 않는다.
                        var retained = ResolveUnavailableUiState(last.state, true);
                        if (retained != ClaudeTabState.Unknown)
                            return retained;   // 무기한 유지 아님 — 유지 구간 이내에서만
                    }
                    else if (retainLastKnownWhileProcessRuns
                             && ResolveUnavailableUiState(last.state, true) != ClaudeTabState.Unknown)
                    {
                        // 정책상 유지되어야 하나 상한을 넘겨 덜어 낸다 — 넘길 때 한 줄만.
                        // UI 관측 경로가 이 시간 내내 전부 막힌 탭이다
                        if (s_retentionExpiredLogged.Add(key))
                            LogService.Log("TerminalMonitor",
                                $"[retention-expired] key={key} lastConfirmed={last.state}@{last.seenAt.ToLocalTime():HH:mm:ss} "
                                + $"heldFor={FormatAge(heldFor)} unknownScans={count} → 상한({RetainWithoutUiEvidenceWindow.TotalMinutes:0}분) "
                                + $"초과로 유지 중단. UI 관측 경로가 전부 막힌 탭이다");
                    }
                    // 최근 확정된 Working은 일시적 UIA 실패로 해제하지 않습니다.
                    if (last.state == ClaudeTabState.Working
                        && DateTime.UtcNow - last.seenAt < HysteresisWindow)
                        return ClaudeTabState.Working;
                }
                // With retention enabled, misses never decay to None; the tab stays Unknown until
                // a real signal returns.
                if (retainLastKnownWhileProcessRuns)
                    return ClaudeTabState.Unknown;
                // Without retention, three Unknown scans in a row are needed before reporting
                // None, so one or two failed reads do not end a tab's state.
                return count >= 3
                    ? ClaudeTabState.None : ClaudeTabState.Unknown;
            }

            // Any real reading, None included, resets the consecutive-miss count.
            s_unknownCounts.Remove(key);
            if (rawState != ClaudeTabState.None)
            {
                s_lastConfirmed[key] = (rawState, DateTime.UtcNow);
                s_retentionExpiredLogged.Remove(key); // 다시 살아났으니 다음 단절을 다시 알린다
                return rawState;
            }

            // A None reading right after a confirmed Working is held as Working within the
            // hysteresis window, so a brief gap in the title signal does not split one job into
            // two.
            if (s_lastConfirmed.TryGetValue(key, out var confirmed) &&
                confirmed.state == ClaudeTabState.Working &&
                DateTime.UtcNow - confirmed.seenAt < HysteresisWindow)
            {
                return ClaudeTabState.Working;
            }

            // 확인된 지속 신호가 지워진 경우에만 None으로 전이합니다.
            return ClaudeTabState.None;
        }
    }

    public List<TerminalTab> GetAllTabs() => GetTabs();

    // ── 공개 UIA 메서드 ─────────────────────────────────────────────

    public static List<TerminalTab> GetTabs()
    {
        var tabs = new List<TerminalTab>();
        try
        {
            var fgHwnd = Win32Api.GetForegroundWindow();

            foreach (var w in UiaClient.FindTerminalWindows())
            {
                bool isFg = w.Hwnd == fgHwnd;
                var windowTitle = w.Name;
                var tabTitles = UiaClient.GetTabTitles(w);

                foreach (var t in tabTitles)
                {
                    if (string.IsNullOrWhiteSpace(t)) continue;
                    var state = GetClaudeState(t);
                    var key = GetBaseTitle(t);
                    var state2 = ApplyHysteresis(key, state);
                    // 탭(세션)별 마지막 응답 꼬리 텍스트.
                    // Done(응답 완료) 상태에서만 캡처 — 비용 최소화, "뭘 물어봤나" 표시.
                    string tail = "";
                    // 이 탭이 현재 포커스된 창의 선택 탭인지
                    bool isTabActive = isFg && GetBaseTitle(t) == GetBaseTitle(windowTitle);
                    // The tail is read only for Done tabs, and only the focused, selected tab is
                    // read from the window, because a UIA text read is costly; other tabs reuse
                    // the last cached text.
                    if (state2 is ClaudeTabState.Done)
                    {
                        // 활성 탭만 창에서 직접 읽고, 나머지 탭은 캐시를 쓴다.
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        if (isTabActive)
                        {
                            tail = TryReadTailFromWindow(w);
                            ScanTimingStats.AddSample("poll", "tailRead", sw.ElapsedMilliseconds);
                            if (!string.IsNullOrEmpty(tail))
                                lock (s_tailCacheLock) s_tailCache[key] = new TailCacheEntry(tail, DateTime.UtcNow);
                        }
                        else
                        {
                            tail = GetCachedTail(key);
                        }
                        // 꼬리 기반 재판별 — 판별 결과가 있으면 상태를 덮어쓴다.
                        var reclassified = ClassifyTailState(tail);
                        // The tail text can override the title-based Done, for example to Asking,
                        // when the classifier finds a result.
                        if (reclassified != null) state2 = reclassified.Value;
                    }

                    // ── 시간 추적: working 진입/done 진입 감지 → 타임스탬프 기록 ──
                    bool needPersist = false;
                    bool hasState = state2 != ClaudeTabState.None;
                    DateTime? startedAt;
                    DateTime? doneAt;
                    lock (s_timeLock)
                    {
                        var hadPrev = s_prevStates.TryGetValue(key, out var prevState);
                        var now = DateTime.UtcNow;

                        // ── Compacting 구간 처리 ─────────────────────────────
                        if (state2 == ClaudeTabState.Compacting)
                        {
                            // 침묵 컴팩팅 구간 진입 — 재개 시 오프셋으로 환산해 경과시간에서 제외
                            if (!s_compactingStart.ContainsKey(key))
                                s_compactingStart[key] = now;
                        }
                        else if (s_compactingStart.TryGetValue(key, out var compactStart))
                        {
                            // 에이전트 컴팩팅 구간 종료 — 컴팩팅 동안 흐른 시간을
                            // working 시각에서 빼 누적 (타이머가 리셋되지 않도록)
                            s_compactingOffset[key] = s_compactingOffset.GetValueOrDefault(key)
                                                      + (now - compactStart);
                            s_compactingStart.Remove(key);
                        }

                        if (state2 == ClaudeTabState.Working)
                        {
                            if (!hadPrev || prevState != ClaudeTabState.Working)
                            {
                                // 에이전트가 작업 도중 컴팩팅하는 구간은 working 시각을 리셋하지 않는다.
                                bool continuesCompacting = prevState == ClaudeTabState.Compacting;
                                // No previous state or no tracked start means the scan missed the
                                // job's beginning, for example after a restart or a title change,
                                // so a similar live session is tried before stamping "now".
                                bool boundaryMiss = !hadPrev || !s_workingSince.ContainsKey(key);
                                // Done/Asking 뒤의 Working은 새 작업 — 시작 시각을 다시 잡는다.
                                bool resetStart = boundaryMiss
                                    || (!continuesCompacting && prevState is ClaudeTabState.Done or ClaudeTabState.Asking);
                                if (resetStart && boundaryMiss)
                                {
                                    // Merging copies the similar session's start and offset, so a
                                    // retitled tab keeps its running timer instead of restarting
                                    // at zero.
                                    var merged = FindSimilarActiveSessionLocked(key, now);
                                    if (merged != null)
                                    {
                                        s_workingSince[key] = s_workingSince[merged];
                                        if (s_compactingOffset.TryGetValue(merged, out var off))
                                            s_compactingOffset[key] = off;
                                        resetStart = false;
                                        LogService.Log("TerminalMonitor",
                                            $"세션 병합: '{merged}' ≈ '{key}'");
                                    }
                                }
                                if (resetStart)
                                {
                                    s_workingSince[key] = now;
                                    s_compactingOffset.Remove(key);
                                }
                                TerminalEventLogService.Instance.StartSession(key,
                                    s_workingSince.GetValueOrDefault(key, now));
                                if (hasState) needPersist = true;
                            }
                        }
                        else if (state2 is ClaudeTabState.Done or ClaudeTabState.Asking)
                        {
                            // The done time is stamped only on the transition out of work; Done or
                            // Asking with no prior work keeps whatever time was already stored.
                            if (hadPrev && prevState is ClaudeTabState.Working or ClaudeTabState.Compacting)
                            {
                                s_doneSince[key] = now;
                                if (hasState) needPersist = true;
                                // 세션 종료 이벤트 기록
                                if (s_workingSince.TryGetValue(key, out var ws))
                                    TerminalEventLogService.Instance.FinishSession(key, ws, now);
                            }
                        }
                        // The previous state must be stored after both branches have read it;
                        // updating it earlier would hide the transition they test.
                        s_prevStates[key] = state2;

                        // working 시작 시각 (컴팩팅 구간만큼 밀어 경과시간에서 제외)
                        startedAt = null;
                        if (hasState && s_workingSince.TryGetValue(key, out var workStart))
                        {
                            var offset = s_compactingOffset.GetValueOrDefault(key);
                            if (s_compactingStart.TryGetValue(key, out var csNow))
                                offset += now - csNow;
                            startedAt = workStart + offset;
                        }

                        doneAt = null;
                        if (hasState && state2 is ClaudeTabState.Done or ClaudeTabState.Asking
                            && s_doneSince.TryGetValue(key, out var ds))
                            doneAt = ds;
                    }
                    // The file write runs off the polling thread; PersistTimes copies the maps
                    // under the lock itself, so the work started here does not race the maps.
                    if (needPersist) Task.Run(PersistTimes);

                    // ── startedAt 이상치 검증 ──────────────────────────────────
                    if (startedAt != null)
                    {
                        var age = DateTime.UtcNow - startedAt.Value;
                        // Only logged, never corrected: a start older than 7 days or in the future
                        // points at a bad timestamp, and the tab is still listed.
                        if (age.TotalDays > 7 || age.TotalSeconds < 0)
                            LogService.Log("TerminalMonitor",
                                $"비정상 startedAt 감지: {key} state={state2} " +
                                $"startedAt={startedAt.Value:O} age={age.TotalHours:F0}h");
                    }

                    tabs.Add(new TerminalTab(windowTitle, t,
                        ParseProject(t), state2, tail,
                        startedAt, doneAt,
                        isFg,
                        isTabActive));
                }
            }
        }
        catch (Exception ex) { LogService.Error("TerminalMonitor.GetTabs", ex); }

        // ── 캐시/상태 맵 정리 ──────────────────────────────────────
        // 탭 제거(닫기 등) 시 구 키가 캐시에 영구 잔존하지 않도록 살아 있는 탭 기준으로 제거.
        PruneTransientCaches(tabs.Select(t => GetBaseTitle(t.Title)));

        return tabs;
    }
}
