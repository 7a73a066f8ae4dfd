#nullable enable
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>모든 WT 창의 탭을 추적해 TerminalSession 목록을 생성하는 스토어.
///
/// 수명 주기
///  - 스캔이 한 번 못 본 Running 엔트리는 miss 를 누적하고, 연속 MissGraceCount(3) 회 놓치면
///    Completed 로 전이한다.
///  - Completed 엔트리는 종료 후 PruneAfterHours 가 지나면 제거된다.
///
/// 원칙: 서비스는 UI를 모른다 — 갱신은 SessionsChanged 이벤트로만 알린다.
/// </summary>
public class AllTerminalStore
{
    // Working "이어짐" 판정과 stateAt 신선도 판정에 쓰는 마진(2배로 비교).
    private static readonly TimeSpan SessionMargin = TimeSpan.FromMinutes(1);
    // 스캔을 놓친 엔트리를 완료 처리하기까지 허용할 연속 미검출 횟수.
    private const int MissGraceCount = 3;
    // 완료(Completed) 엔트리를 종료 시각(EndedAtUtc)으로부터 이 시간이 지나면 제거한다.
    private const int PruneAfterHours = 24;

    private readonly Dictionary<string, TrackEntry> _entries = new();
    private readonly object _lock = new();

    private readonly Func<DateTime> _utcNow;

    public ImmutableArray<TerminalSession> Current { get; private set; } = ImmutableArray<TerminalSession>.Empty;

    public AllTerminalStore() : this(() => DateTime.UtcNow) { }
    public AllTerminalStore(Func<DateTime> utcNow) => _utcNow = utcNow;

    public event Action<ImmutableArray<TerminalSession>>? SessionsChanged;

    /// <summary>값이 같아 SessionsChanged 가 발행되지 않은 갱신에서도 화면은 상주 세션의 현재
    /// 표시값(Claude 동작 중 경과 시각)을 다시 그려야 한다. 디스패처에서만 호출해야 한다.</summary>
    public void NotifyDisplayDataChanged() => SessionsChanged?.Invoke(Current);

    /// <summary>스캔 결과로 엔트리를 갱신하고 새 스냅샷을 발행한다.</summary>
    public void Update(IReadOnlyList<DesktopTerminalInfo> desktops)
    {
        // 갱신 ↔ 이벤트 구독자(Current 읽기) 사이의 안정성을 위해 방어적으로 잠근다.
        ImmutableArray<TerminalSession> snapshot;
        // All entry mutation and the Current assignment happen under the lock. The event is raised
        // after the lock is released, so handlers never run while it is held.
        lock (_lock)
        {
            var now = _utcNow();

            var seen = new HashSet<string>(desktops.Count);
            foreach (var d in desktops)
            {
                // A tab without a TabId is keyed by its title, so two such tabs with the same
                // title share one entry.
                var key = KeyOf(d);
                var activity = ToActivity(d.ClaudeState);

                seen.Add(key);

                if (_entries.TryGetValue(key, out var entry))
                {
                    var old = entry.Session;
                    // Any sighting restarts the count, so only consecutive misses lead to
                    // completion.
                    entry.MissCount = 0; // 복귀 시 miss 리셋(복귀 조건)
                    // TabId and FirstSeenUtc carry over from the old session. A Completed entry
                    // that reappears goes back to Running, and its EndedAtUtc is cleared.
                    entry.Session = old with
                    {
                        BaseTitle = d.BaseTitle,
                        DesktopId = d.DesktopId,
                        DesktopName = d.DesktopName,
                        WtHwndHex = d.WtHwndHex,
                        WtPid = d.WtPid,
                        PsPid = d.PsPid,
                        ClaudePid = d.ClaudePid,
                        Repo = d.Repo,
                        IxronexOwned = d.IxronexOwned,
                        Kind = d.Kind,
                        RunningShells = d.RunningShells,
                        Lifecycle = TerminalLifecycle.Running,
                        Activity = activity,
                        LastSeenUtc = now,
                        StartedAtUtc = ResolveStartedAt(old, entry, activity, d.StateAt, now),
                        FinishedAtUtc = ResolveFinishedAt(old, activity, d.StateAt, now),
                        EndedAtUtc = null,
                    };

                    // This runs before LastWorkingUtc is updated, so the "이어짐" check sees the
                    // previous Working time rather than now.
                    LogActivityTransition(entry, entry.Session, old.Activity, activity, now);
                    if (activity == ClaudeActivity.Working)
                        entry.LastWorkingUtc = now;
                }
                else
                {
                    _entries[key] = new TrackEntry
                    {
                        Session = BuildNew(d, activity, now),
                        LastWorkingUtc = activity == ClaudeActivity.Working ? now : null,
                    };
                }
            }

            // 스캔 누락 엔트리: miss 누적 → MissGraceCount 도달 시 Completed 로 전이.
            foreach (var (key, entry) in _entries)
            {
                // Completed entries are skipped, so their miss count stops growing and they are
                // not completed again.
                if (entry.Session.Lifecycle != TerminalLifecycle.Running) continue;
                if (seen.Contains(key)) continue;

                entry.MissCount++;
                // With a grace count of 3, an entry absent from three scans in a row completes on
                // the third scan.
                if (entry.MissCount >= MissGraceCount)
                {
                    // The transition is logged before Session is rewritten, so the log records the
                    // last real activity and the lifetime.
                    LogActivityTransition(entry, entry.Session, entry.Session.Activity, ClaudeActivity.Idle, now);
                    LogLifecycleEnd(entry.Session, now);
                    entry.Session = entry.Session with
                    {
                        Lifecycle = TerminalLifecycle.Completed,
                        Activity = ClaudeActivity.Idle,
                        EndedAtUtc = now,
                    };
                }
            }

            // 종료 후 오래된 완료 세션 제거.
            List<string>? stale = null;
            foreach (var (key, entry) in _entries)
            {
                if (entry.Session.Lifecycle == TerminalLifecycle.Running) continue;
                // Age is measured from EndedAtUtc, not LastSeenUtc. An entry ended exactly 24 h
                // ago is removed.
                if (entry.Session.EndedAtUtc is { } endedAt && (now - endedAt) >= TimeSpan.FromHours(PruneAfterHours))
                    (stale ??= new List<string>()).Add(key);
            }
            if (stale != null)
                foreach (var key in stale)
                    _entries.Remove(key);

            // 남아 있는 모든 엔트리의 세션을 스냅샷으로 만든다.
            snapshot = ImmutableCollectionsMarshal.AsImmutableArray(_entries.Values.Select(e => e.Session).ToArray());
            // ToArray builds a fresh array that nothing else holds, so wrapping it without a copy
            // keeps the snapshot unchanged.
            Current = snapshot;
        }

        SessionsChanged?.Invoke(snapshot);
    }

    /// <summary>TerminalSession 의 행 식별 키.
    /// TabId(런타임 ID)가 있으면 그것을 쓰고, 없으면 탭 제목(BaseTitle)을 쓴다.</summary>
    private static string KeyOf(DesktopTerminalInfo d) =>
        string.IsNullOrEmpty(d.TabId) ? d.BaseTitle : d.TabId;

    /// <summary>
    /// Any state not listed here, including new ones, maps to Idle.
    /// </summary>
    private static ClaudeActivity ToActivity(ClaudeTabState state) => state switch
    {
        ClaudeTabState.Working => ClaudeActivity.Working,
        ClaudeTabState.Done => ClaudeActivity.Done,
        ClaudeTabState.Asking => ClaudeActivity.Asking,
        ClaudeTabState.Compacting => ClaudeActivity.Compacting,
        _ => ClaudeActivity.Idle,
    };

    private static TerminalSession BuildNew(DesktopTerminalInfo d, ClaudeActivity activity, DateTime now)
    {
        // Working 이면 stateAt(없으면 스캔 시각)을 시작 시각으로, Done/Asking 이면 stateAt 을 종료 시각으로 쓴다.
        return new TerminalSession
        {
            TabId = d.TabId,
            BaseTitle = d.BaseTitle,
            DesktopId = d.DesktopId,
            DesktopName = d.DesktopName,
            WtHwndHex = d.WtHwndHex,
            WtPid = d.WtPid,
            PsPid = d.PsPid,
            ClaudePid = d.ClaudePid,
            Repo = d.Repo,
            IxronexOwned = d.IxronexOwned,
            Kind = d.Kind,
            RunningShells = d.RunningShells,
            Lifecycle = TerminalLifecycle.Running,
            Activity = activity,
            FirstSeenUtc = now,
            LastSeenUtc = now,
            StartedAtUtc = activity == ClaudeActivity.Working ? (d.StateAt ?? now) : null,
            FinishedAtUtc = activity is ClaudeActivity.Done or ClaudeActivity.Asking
                ? d.StateAt
                : null,
        };
    }

    /// <summary>Working 중 StartedAt 보존 로직. 일시정지(Done/Asking/Compacting) 중과 "이어짐"
    /// 은 직전 값을 보존하고, 끊겨 있다 재개하면 새 stateAt(낡았으면 현재 시각)으로 설정한다.</summary>
    private static DateTime? ResolveStartedAt(
        TerminalSession old, TrackEntry entry, ClaudeActivity activity, DateTime? stateAt, DateTime now)
    {
        // Paused states keep the start time, so the elapsed time spans the pause.
        if (activity is ClaudeActivity.Done or ClaudeActivity.Asking or ClaudeActivity.Compacting)
            return old.StartedAtUtc;
        // Idle clears the start time. The next Working period then starts fresh unless the
        // two-minute continuation applies.
        if (activity != ClaudeActivity.Working)
            return null;

        // 마지막 Working 관측이 마진 안이면 기존 시작 시각을 이어 간다.
        if (entry.LastWorkingUtc is { } lastWorking && (now - lastWorking) <= 2 * SessionMargin
            && old.StartedAtUtc is { } carried)
            return carried;

        // The margin is compared doubled, so the limit is 2 minutes. A stateAt from 90 s ago is
        // used as is. One from 5 min ago is replaced by now, so a stale stateAt does not inflate
        // the elapsed time.
        return (stateAt is { } s && (now - s) <= 2 * SessionMargin) ? s : now;
    }

    /// <summary>세션 종료 1줄 — 마지막 상태와 총 수명 기록.</summary>
    private static void LogLifecycleEnd(TerminalSession session, DateTime now)
    {
        var repo = string.IsNullOrEmpty(session.Repo) ? "(없음)" : session.Repo;
        var kind = string.IsNullOrEmpty(session.Kind) ? "claude" : session.Kind;
        var sinceSeen = FormatSpan(now - session.LastSeenUtc);
        var lifetime = FormatSpan(now - session.FirstSeenUtc);
        LogService.Log("Terminal",
            $"[lifecycle-end] 종료 감지 {repo} [{kind}] tab={session.TabId} " +
            $"title='{session.BaseTitle}' desk='{session.DesktopName}' " +
            $"마지막상태={session.Activity} 마지막관측={session.LastSeenUtc.ToLocalTime():HH:mm:ss}(-{sinceSeen}) 수명={lifetime}");
    }

    /// <summary>작업 상태 전이 1줄 — WorkTime 채널에 시작/이어짐/일시중지를 기록한다.
    /// 원칙: 집계 숫자는 여기서 계산하지 않고 원자료만 내보낸다.</summary>
    private static void LogActivityTransition(
        TrackEntry entry, TerminalSession session, ClaudeActivity from, ClaudeActivity to, DateTime now)
    {
        if (from == to) return;
        var repo = string.IsNullOrEmpty(session.Repo) ? "(없음)" : session.Repo;
        var kind = string.IsNullOrEmpty(session.Kind) ? "claude" : session.Kind;

        if (to == ClaudeActivity.Working)
        {
            // This uses the same 2-minute test as ResolveStartedAt, so the logged "이어짐" matches
            // whether the timer was kept.
            var continued = entry.LastWorkingUtc is { } blipEnd && (now - blipEnd) <= 2 * SessionMargin;
            LogService.Log("WorkTime",
                $"시작 {repo} [{kind}] {(continued ? "이어짐(blip 건너뜀)" : "새 세션")}");
            return;
        }
        // A pause is logged only when leaving Working with a known start time.
        if (from == ClaudeActivity.Working && session.StartedAtUtc is { } startedAt)
            LogService.Log("WorkTime",
                $"일시중지 {repo} [{kind}] {to} 경과={FormatSpan(now - startedAt)}");
    }

    /// <summary>로그용 경과시간 표기. 1시간 미만은 m/s, 그 이상은 h/m.</summary>
    private static string FormatSpan(TimeSpan span) =>
        span.TotalHours >= 1 ? $"{(int)span.TotalHours}h{span.Minutes:00}m"
        : span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes}m{span.Seconds:00}s"
        : $"{(int)span.TotalSeconds}s";

    /// <summary>Done/Asking 상태의 FinishedAt 보존 — 이미 Done/Asking 이던 엔트리라면 직전 FinishedAt
    /// 을 유지하고, 새로 전환된 경우에만 stateAt 으로 갱신한다.</summary>
    private static DateTime? ResolveFinishedAt(
        TerminalSession old, ClaudeActivity activity, DateTime? stateAt, DateTime now)
    {
        if (activity is not (ClaudeActivity.Done or ClaudeActivity.Asking))
            return null;

        // Staying in Done/Asking keeps the first finish time. The fallbacks cover an entry that
        // had none.
        if (old.Activity is ClaudeActivity.Done or ClaudeActivity.Asking)
            return old.FinishedAtUtc ?? stateAt ?? now; // 직전 종료 시각 유지
        // 전환: stateAt 이 마진 안으로 신선하면 그것을, 낡았으면 현재 시각(now)을 쓴다.
        return stateAt is { } sa && (now - sa) <= 2 * SessionMargin
            ? sa
            : now;
    }

    /// <summary>세션 수명 확인을 위해 보관하는 내부 추적 엔트리.
    /// LastWorkingUtc — 마지막으로 Working 으로 관측된 시각. Working→Asking 플립 등 짧은 전이 후
    /// 도로 Working 으로 돌아오면 타이머를 보존하는 "이어짐" 판정에 쓴다.</summary>
    private sealed class TrackEntry
    {
        public TerminalSession Session { get; set; } = null!;
        public int MissCount { get; set; }
        public DateTime? LastWorkingUtc { get; set; }
    }
}

/// <summary>업데이트 적용 가드 — 적용은 유휴·무작업 구간에만 허용한다.</summary>
public static class UpdateApplyGate
{
    /// <summary>null 이면 적용 허용, 아니면 차단 사유(상태바 툴팁용).</summary>
    public static string? BlockReason(
        bool hasPendingUpdate, TimeSpan idle, int idleMinutes,
        int workingTerminals, bool syncInFlight, bool syncPendingThisQuietPeriod,
        bool shuttingDown, bool versionSkipped)
    {
        // The checks run in order, and the first match is the reason shown. So a missing update or
        // shutdown hides every later cause.
        if (!hasPendingUpdate) return "받아 둔 업데이트 없음";
        if (shuttingDown) return "종료 중";
        if (versionSkipped) return "이 버전은 반복 실패로 건너뜀";
        if (workingTerminals > 0) return $"터미널 작업 중({workingTerminals}개)";
        // The comparison uses the full TimeSpan, while the message truncates. For example, 4m59s
        // idle against 5 shows "4m < 5m".
        if (idle < TimeSpan.FromMinutes(idleMinutes)) return $"유휴 부족 {(int)idle.TotalMinutes}m < {idleMinutes}m";
        if (syncInFlight) return "유휴 동기화 진행 중";
        if (syncPendingThisQuietPeriod) return "유휴 동기화가 먼저 돌아야 함";
        return null;
    }
}

/// <summary>자동 업데이트 적용 시도 이력 — 적용 후 기동 실패(크래시 루프) 방어.
/// 버전당 30분 내 3회(기본) 실패하면 그 버전을 건너뛴다. 기동이 안정되면
/// 현재 버전과 같은 기록을 비운다 — 성공했는데 기록이 남아 차단되는 일을 막는다.</summary>
public static class UpdateApplyHistory
{
    /// <summary>건너뜀 판정에 세는 최근 창 — 이 시간 안의 같은 버전 시도만 센다.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(30);
    public const int MaxFailedAttempts = 3;

    public readonly record struct Attempt(string Version, DateTime Utc);

    /// <summary>최근 Window 안의 같은 버전 시도가 max 건 이상이면 건너뜀.</summary>
    public static bool ShouldSkip(
        IEnumerable<Attempt> attempts, string version, DateTime nowUtc,
        TimeSpan? window = null, int max = MaxFailedAttempts)
    {
        var cutoff = nowUtc - (window ?? Window);
        // The cutoff is inclusive. Versions match after trimming and ignoring case.
        return attempts.Count(a => SameVersion(a.Version, version) && a.Utc >= cutoff) >= max;
    }

    /// <summary>안정 기동 확인 — 기록 정리:
    ///   (a) 현재 적용된 버전과 같은 기록 — 성공한 적용의 잔재
    ///   (b) 24시간 넘게 묵은 기록 — 건너뜀 상태가 영구화되지 않음
    /// 위 둘 외에는 모두 보존.</summary>
    public static List<Attempt> ConfirmApplied(
        IEnumerable<Attempt> attempts, string? currentVersion, DateTime nowUtc)
    {
        // Records older than one day are always dropped. A null currentVersion keeps every recent
        // record.
        var keepAfter = nowUtc - TimeSpan.FromDays(1);
        return attempts
            .Where(a => a.Utc >= keepAfter)
            .Where(a => currentVersion == null || !SameVersion(a.Version, currentVersion))
            .ToList();
    }

    /// <summary>파일 직렬화 — 한 줄 `version|utc-ISO(왕복 포맷)`.</summary>
    public static List<Attempt> Parse(IEnumerable<string> lines)
    {
        var list = new List<Attempt>();
        foreach (var line in lines)
        {
            var p = line.Split('|');
            // A line with other than one '|', a blank version or an unparsable time is dropped
            // silently.
            if (p.Length == 2 && !string.IsNullOrWhiteSpace(p[0])
                && DateTime.TryParse(p[1], System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var utc))
                list.Add(new Attempt(p[0].Trim(), utc.ToUniversalTime()));
        }
        return list;
    }

    public static IEnumerable<string> Format(IEnumerable<Attempt> attempts) =>
        attempts.Select(a => $"{a.Version}|{a.Utc.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture)}");

    private static bool SameVersion(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
