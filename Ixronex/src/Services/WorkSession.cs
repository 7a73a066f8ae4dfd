namespace Ixronex.Services;

// 세션 — 앱 실행 중 터미널 탭 작업의 집계 단위.
// TabWorkSeconds: 탭 제목별 누적 작업 시간(초).
// TitleHistory: (시각, 제목) 목록 — 제목이 언제 바뀌었는지 기록.
// StartedAt / EndedAt: 세션 시작·종료 시각.
public class WorkSession
{
    public DateTime StartedAt  { get; set; }
    public DateTime? EndedAt   { get; set; }

    public TimeSpan Duration   => (EndedAt ?? DateTime.UtcNow) - StartedAt;

    // 제목별 누적 Working 시간(초)
    public Dictionary<string, double> TabWorkSeconds { get; } = new();

    // 제목 변경 이력 — (시각, 새 제목).
    public List<(DateTime At, string Title)> TitleHistory { get; } = new();

    // 탭별 현재 구간의 시작 시각(Working 중이면 존재)
    private readonly Dictionary<string, DateTime> _workingStart = new();
    /// <summary>
    /// Holds the titles seen on the previous call; a title counts as new only if it was absent
    /// then, so a tab that closes and reappears is logged again.
    /// </summary>
    private HashSet<string> _prevTitles = new();

    // 스냅샷 수집 후 호출
    public void RecordTabs(IReadOnlyList<TerminalTab> tabs)
    {
        var now = DateTime.UtcNow;

        // 제목 변경 기록 (새로 나타난 제목)
        var titles = new HashSet<string>(tabs.Select(t => t.Title));
        foreach (var t in titles.Except(_prevTitles))
            TitleHistory.Add((now, t));

        _prevTitles = titles;

        // 탭별 Working 구간 추적
        foreach (var tab in tabs)
        {
            if (tab.IsWorking)
            {
                // A tab that keeps reporting Working keeps its first start time; repeated
                // snapshots do not restart the interval.
                if (!_workingStart.ContainsKey(tab.Title))
                    _workingStart[tab.Title] = now;
            }
            else
            {
                if (_workingStart.TryGetValue(tab.Title, out var start))
                {
                    var elapsed = (now - start).TotalSeconds;
                    // Times add up per title, so two tabs with the same title share one total and
                    // one open interval.
                    TabWorkSeconds[tab.Title] = TabWorkSeconds.GetValueOrDefault(tab.Title) + elapsed;
                    _workingStart.Remove(tab.Title);
                }
            }
        }

        // 사라진 탭(닫힌 탭)도 구간 종료
        // Copied with ToList because entries are removed while looping.
        foreach (var title in _workingStart.Keys.ToList())
        {
            if (!titles.Contains(title))
            {
                var elapsed = (now - _workingStart[title]).TotalSeconds;
                TabWorkSeconds[title] = TabWorkSeconds.GetValueOrDefault(title) + elapsed;
                _workingStart.Remove(title);
            }
        }
    }

    // 세션 종료 — 아직 Working 중인 구간 마저 기록
    public void Finish()
    {
        // Intervals still open are closed at EndedAt, e.g. started at 10:00:00, finished at
        // 10:00:30, adds 30 seconds.
        EndedAt = DateTime.UtcNow;
        foreach (var (title, start) in _workingStart)
            TabWorkSeconds[title] = TabWorkSeconds.GetValueOrDefault(title)
                                  + (EndedAt.Value - start).TotalSeconds;
        _workingStart.Clear();
    }
}
