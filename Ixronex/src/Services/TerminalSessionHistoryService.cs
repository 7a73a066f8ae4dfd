/*
 * Keeps a per-terminal history of events and runs, in memory and on disk, behind one lock that
 * every public member takes before touching the maps. Polls arrive through
 * UpdateFromDesktopTerminals, which creates or loads a record, turns title and state changes into
 * events, opens or closes runs, and then saves. Readers go through TryGetRecordLocked, which reads
 * a session file only on first request and may close a run left open on disk, so each read path
 * saves afterwards when that marked tabs dirty. Mutations add the tab to _dirtyTabs and set
 * _indexDirty. SaveLocked then writes those session files, refreshes their index entries and
 * rewrites the index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixronex.Services;

/// <summary>
/// 터미널(세션) 단위 히스토리 저장소 — v2 (분리/지연 로드).
///
/// 구조 (대용량 단일 파일을 피하기 위해 세션별 파일로 분리):
///   %LocalAppData%\Ixronex\terminal-history\index.json       — 전체 세션 요약 목록 (가벼움)
///   %LocalAppData%\Ixronex\terminal-history\sessions\{tabId}.json — 세션 1개의 events[]/runs[] 전체
///
/// 로드는 세션별 지연(lazy): 로드 시점에는 index만 읽고, 세션 본문은
/// 조회(GetByTabId/FindByBaseTitle) 시점에 해당 세션 파일만 읽는다. 여러 세션이
/// 한꺼번에 필요한 곳은 GetHistory*(Since) 호출 시점에 해당 세션들이 지연 로드된다.
///
/// 쓰기는 dirty 세션만 저장하고, 저장은 .tmp → 교체(원자적 쓰기)로 한다.
/// index는 가벼우니 세션이 저장될 때 함께 갱신한다.
///
/// 마이그레이션: 기존 단일 파일 terminal_session_history.json 이 있고 index.json 이 없으면
/// 한 번 분리한 뒤 원본을 terminal_session_history.json.bak 으로 이동.
/// </summary>
public class TerminalSessionHistoryService
{
    /// <summary>
    /// Holds index.json and the sessions folder under the user's local application data folder; the
    /// internal constructor can point both elsewhere.
    /// </summary>
    private static readonly string s_defaultBaseDir = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "Ixronex", "terminal-history");

    private static readonly string s_defaultLegacyPath = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "Ixronex", "terminal_session_history.json");

    /// <summary>
    /// Matches property names case-insensitively on read and writes indented output; the same
    /// options serve the index, the session files and the legacy file.
    /// </summary>
    private static readonly JsonSerializerOptions s_jso = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Guards _records, _index, _dirtyTabs, _indexDirty and _seenThisProcess; methods ending in
    /// Locked, and the helpers they call, expect the caller to already hold it.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _indexPath;
    private readonly string _sessionsDir;
    private readonly string _legacyPath;

    // 메모리 상태 (empty-until-loaded):
    //   _index   — tabId → 요약. 로드 시 전체(세션당 요약 한 줄 → 가벼움).
    //   _records — tabId → 전체 세션 레코드. 지연 로드된 것만 캐시에 존재.
    //   _dirtyTabs — 아직 파일에 안 쓴 변경이 있는 세션.
    private readonly Dictionary<string, TerminalSessionHistory> _records = new();
    /// <summary>
    /// Not readonly because Load and RebuildIndexFromSessionFiles replace it with a new dictionary.
    /// </summary>
    private Dictionary<string, TerminalSessionIndexEntry> _index = new();
    private readonly HashSet<string> _dirtyTabs = new();
    /// <summary>
    /// Set whenever a record's summary fields change; SaveLocked rewrites index.json only while
    /// this is true.
    /// </summary>
    private bool _indexDirty;

    // 이 프로세스 실행 중 감지(UpdateFromDesktopTerminals)된 tabId.
    // 닫힘 처리는 "이 프로세스에서 본 터미널이 폴링에서 사라졌을 때"만 한다.
    private readonly HashSet<string> _seenThisProcess = new();

    // 운영 기본값
    public TerminalSessionHistoryService() : this(s_defaultBaseDir, s_defaultLegacyPath)
    {
    }

    // 디렉토리 주입용
    internal TerminalSessionHistoryService(string baseDir, string? legacyPath = null)
    {
        _indexPath = Path.Combine(baseDir, "index.json");
        _sessionsDir = Path.Combine(baseDir, "sessions");
        _legacyPath = legacyPath ?? Path.Combine(baseDir, "terminal_session_history.json");
        // Load runs inside the constructor, so migration, pruning and orphan cleanup all finish
        // before the instance is usable.
        Load();
    }

    /// <summary>캐시에 로드된 세션 레코드 수 (지연 로드 검증용).</summary>
    internal int LoadedRecordCount { get { lock (_lock) { return _records.Count; } } }

    /// <summary>index에 등록된 세션 수 (본문 로드 여부와 무관).</summary>
    public int IndexedSessionCount { get { lock (_lock) { return _index.Count; } } }

    public IReadOnlyList<TerminalSessionHistory> GetHistory() => GetHistory(null);

    /// <summary>
    /// Sorting and the limit act on index entries, so only the top n session files are read.
    /// Entries whose file is missing or unreadable are dropped, so fewer than n records can come
    /// back, and a limit of zero or less yields an empty list.
    /// </summary>
    public IReadOnlyList<TerminalSessionHistory> GetHistory(int? limit)
    {
        lock (_lock)
        {
            // 이벤트 타임스탬프가 아니라 세션의 LastActivityUtc 기준(인덱스 값) — limit 적용 전 정렬.
            IEnumerable<TerminalSessionIndexEntry> entries = _index.Values
                .OrderByDescending(e => e.LastActivityUtc);
            if (limit is int n) entries = entries.Take(n);
            return LoadRecordsLocked(entries);
        }
    }

    public IReadOnlyList<TerminalSessionHistory> GetHistorySince(DateTime cutoffUtc)
    {
        lock (_lock)
        {
            // The cutoff is inclusive: a session whose indexed LastActivityUtc equals cutoffUtc is
            // returned.
            var entries = _index.Values
                .Where(e => e.LastActivityUtc >= cutoffUtc)
                .OrderByDescending(e => e.LastActivityUtc);
            return LoadRecordsLocked(entries);
        }
    }

    public TerminalSessionHistory? GetByTabId(string tabId)
    {
        lock (_lock)
        {
            var rec = TryGetRecordLocked(tabId);
            // Loading a session can close a stale run and mark it dirty, so that change is written
            // before returning.
            if (_dirtyTabs.Count > 0) SaveLocked();
            return rec;
        }
    }

    public TerminalSessionHistory? FindByBaseTitle(string sessionKey)
    {
        if (string.IsNullOrEmpty(sessionKey)) return null;
        lock (_lock)
        {
            // 인덱스(FirstTitle/LastTitle의 baseTitle)로 후보를 좁힌 뒤 해당 세션만 로드
            var candidates = _index.Values
                .OrderByDescending(e => e.LastActivityUtc);
            // Candidates are checked newest first, so when several sessions share a base title the
            // most recently active one with a readable file wins; a match whose file cannot be
            // loaded falls through to the next candidate.
            foreach (var entry in candidates)
            {
                if (TerminalMonitorService.GetBaseTitle(entry.LastTitle) == sessionKey ||
                    TerminalMonitorService.GetBaseTitle(entry.FirstTitle) == sessionKey)
                {
                    var rec = TryGetRecordLocked(entry.TabId);
                    if (rec != null)
                    {
                        if (_dirtyTabs.Count > 0) SaveLocked();
                        return rec;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Shared by the GetHistory overloads: it loads each listed session through the cache, saves
    /// any runs closed during loading, and returns the list sorted newest first by each record's
    /// own LastActivityUtc.
    /// </summary>
    private List<TerminalSessionHistory> LoadRecordsLocked(IEnumerable<TerminalSessionIndexEntry> entries)
    {
        var list = new List<TerminalSessionHistory>();
        foreach (var entry in entries)
        {
            var rec = TryGetRecordLocked(entry.TabId);
            if (rec != null) list.Add(rec);
        }
        // 지연 로드 중 run 복구(닫힘 처리)가 일어났다면 저장
        if (_dirtyTabs.Count > 0) SaveLocked();
        // 레코드의 LastActivityUtc 기준으로 다시 정렬
        return list.OrderByDescending(r => r.LastActivityUtc).ToList();
    }

    /// <summary>캐시 또는 세션 파일에서 레코드 획득 (지연 로드 + 닫힘 run 복구).</summary>
    private TerminalSessionHistory? TryGetRecordLocked(string tabId)
    {
        // The cache is checked before the index gate, so a tabId missing from the index, for
        // example one pruned as older than 90 days, is never read from disk even if its file still
        // exists.
        if (string.IsNullOrEmpty(tabId)) return null;
        if (_records.TryGetValue(tabId, out var cached)) return cached;
        if (!_index.ContainsKey(tabId)) return null;

        var path = SessionPath(tabId);
        if (!File.Exists(path)) return null;
        try
        {
            var rec = JsonSerializer.Deserialize<TerminalSessionHistory>(File.ReadAllText(path), s_jso);
            // A file whose body has no TabId is treated as absent; otherwise the record is cached
            // under the TabId stored in the file.
            if (rec == null || string.IsNullOrEmpty(rec.TabId)) return null;
            CloseStaleOpenRun(rec);
            _records[rec.TabId] = rec;
            return rec;
        }
        catch (System.Exception ex)
        {
            // Failures are logged and nothing is cached, so the next lookup for the same tabId
            // reads the file again.
            LogService.Error($"TerminalSessionHistoryService.LoadSession[{tabId}]", ex);
            return null;
        }
    }

    public void UpdateFromDesktopTerminals(IReadOnlyList<DesktopTerminalInfo> terminals)
    {
        lock (_lock)
        {
            UpdateFromDesktopTerminalsLocked(terminals);
        }
    }

    /// <summary>
    /// On each poll it registers or loads every owned terminal that has a TabId and records a
    /// change when its title or state differs from the stored values. It then closes runs of
    /// terminals that vanished since the previous poll and saves if anything changed.
    /// </summary>
    private void UpdateFromDesktopTerminalsLocked(IReadOnlyList<DesktopTerminalInfo> terminals)
    {
        var dirty = false;
        var now = DateTime.UtcNow;
        // 이번 폴링에서 실제로 본(라이브) 터미널
        var seenNow = new HashSet<string>();

        foreach (var t in terminals)
        {
            if (!t.IxronexOwned || string.IsNullOrEmpty(t.TabId)) continue;
            seenNow.Add(t.TabId);

            var newState = MapState(t.ClaudeState);
            var newTitle = t.BaseTitle;

            // A record created here already carries the current title and state, so the comparison
            // below finds no change on the first sighting.
            var rec = EnsureRecord(t, now, ref dirty);

            if (newTitle != rec.LastTitle || newState != rec.LastState)
            {
                var prevState = rec.LastState;
                var wasActive = IsActiveState(prevState);
                var isActive = IsActiveState(newState);

                // Runs change only when a terminal crosses between the active group (working,
                // compacting) and every other state; working to compacting only adds a
                // state_changed event. Example: idle to working opens a run with trigger
                // state_transition.
                if (!wasActive && isActive)
                {
                    // 대기/완료 → 작업 시작 : 새 실행(run) 열기
                    OpenRun(rec, now, newTitle, "state_transition");
                    dirty = true;
                }
                else if (wasActive && !isActive)
                {
                    // 작업 → 대기/완료 : 현재 실행(run) 닫기 + tail 캡처
                    if (newState == "done" || newState == "asking")
                    {
                        // A move from an active state to idle leaves the current run open; only
                        // done or asking close it here, storing the terminal's cached tail on the
                        // run.
                        var tail = TerminalMonitorService.GetCachedTail(newTitle);
                        CloseRun(rec, now, newTitle, newState, tail);
                        dirty = true;
                    }
                }

                // When only the title changed the event is title_changed; any state difference
                // gives state_changed, even if the title changed too.
                var evType = newState != prevState ? "state_changed" : "title_changed";
                rec.Events.Add(new TerminalSessionEvent
                {
                    AtUtc = now, EventType = evType, Title = newTitle, State = newState
                });

                rec.LastTitle = newTitle;
                rec.LastState = newState;
                rec.LastActivityUtc = now;
                _dirtyTabs.Add(t.TabId);
                _indexDirty = true;
                dirty = true;
            }
        }

        // 감지된 터미널 중 사라진 것 → 이 프로세스에서 본 것만 마지막 run 닫기
        var missing = _seenThisProcess.Except(seenNow).ToList();
        // A tab counts as missing only if an earlier poll in this process saw it, so sessions
        // restored from disk but never seen live are not closed here. Every missing tab leaves the
        // seen set whether or not it had an open run.
        foreach (var tabId in missing)
        {
            var rec = TryGetRecordLocked(tabId);
            if (rec != null && CurrentOpenRun(rec) != null)
            {
                var tail = TerminalMonitorService.GetCachedTail(rec.LastTitle);
                CloseRun(rec, now, rec.LastTitle, "closed", tail);
                rec.LastActivityUtc = now;
                _dirtyTabs.Add(tabId);
                _indexDirty = true;
                dirty = true;
            }
            _seenThisProcess.Remove(tabId);
        }
        // Added after the missing check so that this poll's tabs become the baseline for the next
        // poll.
        foreach (var tabId in seenNow) _seenThisProcess.Add(tabId);

        // _dirtyTabs can also be non-empty because stale runs were closed while records loaded,
        // which is why it is checked alongside the local flag.
        if (dirty || _dirtyTabs.Count > 0) SaveLocked();
    }

    /// <summary>
    /// Appends a note_added event stamped with the session's current title and state and saves at
    /// once; a tabId that is unknown or cannot be loaded is ignored.
    /// </summary>
    public void RecordNote(string tabId, string note)
    {
        lock (_lock)
        {
            var rec = TryGetRecordLocked(tabId);
            if (rec == null) return;
            rec.Events.Add(new TerminalSessionEvent
            {
                AtUtc = DateTime.UtcNow, EventType = "note_added",
                Title = rec.LastTitle, State = rec.LastState
            });
            rec.LastActivityUtc = DateTime.UtcNow;
            _dirtyTabs.Add(tabId);
            _indexDirty = true;
            SaveLocked();
        }
    }

    /// <summary>
    /// Attaches the command to the current open run, opening one with trigger injected_command when
    /// none is open. A blank or whitespace command still updates the activity time and saves, but
    /// it is not added.
    /// </summary>
    public void RecordInjectedCommand(string tabId, string command)
    {
        if (string.IsNullOrEmpty(tabId)) return;
        lock (_lock)
        {
            var rec = TryGetRecordLocked(tabId);
            if (rec == null) return;
            var now = DateTime.UtcNow;
            var run = CurrentOpenRun(rec)
                      ?? OpenRun(rec, now, rec.LastTitle, "injected_command");
            if (!string.IsNullOrWhiteSpace(command)) run.CapturedCommands.Add(command);
            rec.LastActivityUtc = now;
            _dirtyTabs.Add(tabId);
            _indexDirty = true;
            SaveLocked();
        }
    }

    /// <summary>
    /// Any value not listed here maps to idle.
    /// </summary>
    private static string MapState(ClaudeTabState s) => s switch
    {
        ClaudeTabState.Working => "working",
        ClaudeTabState.Done => "done",
        ClaudeTabState.Asking => "asking",
        ClaudeTabState.Compacting => "compacting",
        _ => "idle"
    };

    /// <summary>
    /// Only working and compacting count as active; done, asking, idle and null do not.
    /// </summary>
    private static bool IsActiveState(string? state) => state is "working" or "compacting";

    /// <summary>
    /// Scans from the newest run backwards and returns the last run without EndedAtUtc, or null
    /// when every run is closed or there are none.
    /// </summary>
    private static TerminalRun? CurrentOpenRun(TerminalSessionHistory rec)
    {
        for (int i = rec.Runs.Count - 1; i >= 0; i--)
        {
            if (rec.Runs[i].EndedAtUtc == null) return rec.Runs[i];
        }
        return null;
    }

    /// <summary>
    /// Format N gives 32 hex digits without hyphens, and the range keeps the first 8 of them.
    /// </summary>
    private static string NewRunId() => System.Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Keeps at most one run open per record: a still-open run is closed as interrupted at the new
    /// run's start time, keeping its EndTitle if already set and otherwise taking the new start
    /// title.
    /// </summary>
    private static TerminalRun OpenRun(TerminalSessionHistory rec, DateTime atUtc, string startTitle, string trigger)
    {
        // 이전 run이 마무리되지 않은 채 새 run이 열리면 interrupted로 닫는다.
        var prev = CurrentOpenRun(rec);
        if (prev != null)
        {
            prev.EndedAtUtc = atUtc;
            prev.EndTitle = string.IsNullOrEmpty(prev.EndTitle) ? startTitle : prev.EndTitle;
            prev.EndReason = "interrupted";
        }
        var run = new TerminalRun
        {
            Id = NewRunId(),
            StartedAtUtc = atUtc,
            StartTitle = startTitle,
            StartTrigger = trigger
        };
        rec.Runs.Add(run);
        return run;
    }

    private static TerminalRun? CloseRun(TerminalSessionHistory rec, DateTime atUtc,
        string endTitle, string endReason, string? tail = null)
    {
        var run = CurrentOpenRun(rec);
        // With no open run nothing is changed and null is returned.
        if (run == null) return null;
        run.EndedAtUtc = atUtc;
        run.EndTitle = endTitle;
        run.EndReason = endReason;
        // A null tail leaves any Tail500 already stored on the run in place.
        if (tail != null) run.Tail500 = tail;
        return run;
    }

    /// <summary>로드 시점 점검: 남아 있는 open run은 마지막 활동 시각으로 닫힘 처리.</summary>
    private void CloseStaleOpenRun(TerminalSessionHistory rec)
    {
        var open = CurrentOpenRun(rec);
        if (open == null) return;
        // The run ends at the session's LastActivityUtc, not at the current time.
        open.EndedAtUtc = rec.LastActivityUtc;
        open.EndTitle = string.IsNullOrEmpty(open.EndTitle) ? rec.LastTitle : open.EndTitle;
        open.EndReason = "closed";
        // Marks the tab and the index dirty so that the calling read path's SaveLocked writes the
        // closed run back.
        _dirtyTabs.Add(rec.TabId);
        _indexDirty = true;
    }

    /// <summary>
    /// Returns the cached or on-disk record when one exists. Otherwise it builds a new one whose
    /// CreatedAtUtc, opening event and initial run use the terminal's CreatedAt, falling back to
    /// the poll time.
    /// </summary>
    private TerminalSessionHistory EnsureRecord(DesktopTerminalInfo t, DateTime now, ref bool dirty)
    {
        var existing = TryGetRecordLocked(t.TabId);
        if (existing != null) return existing;

        var newState = MapState(t.ClaudeState);
        var rec = new TerminalSessionHistory
        {
            TabId = t.TabId, PsPid = t.PsPid, InstanceId = t.InstanceId,
            DesktopName = t.DesktopName, Repo = t.Repo,
            FirstTitle = t.BaseTitle, LastTitle = t.BaseTitle, LastState = newState,
            CreatedAtUtc = t.CreatedAt ?? now, LastActivityUtc = now
        };
        rec.Events.Add(new TerminalSessionEvent
        {
            AtUtc = t.CreatedAt ?? now, EventType = "terminal_opened",
            Title = t.BaseTitle, State = newState
        });
        // 이미 작업 중인 상태로 등장한 경우 run도 함께 연다
        if (IsActiveState(newState)) OpenRun(rec, t.CreatedAt ?? now, t.BaseTitle, "initial");

        // The new record goes into both the cache and the index at once, so TryGetRecordLocked
        // finds it before its first file is written.
        _records[t.TabId] = rec;
        _index[t.TabId] = BuildIndexEntry(rec);
        _dirtyTabs.Add(t.TabId);
        _indexDirty = true;
        dirty = true;
        return rec;
    }

    private string SessionPath(string tabId) => Path.Combine(_sessionsDir, tabId + ".json");

    /// <summary>
    /// Copies the summary fields plus the event and run counts; it is a snapshot, so SaveLocked
    /// rebuilds it for every dirty tab to keep the index current.
    /// </summary>
    private static TerminalSessionIndexEntry BuildIndexEntry(TerminalSessionHistory rec) =>
        new()
        {
            TabId = rec.TabId, PsPid = rec.PsPid, InstanceId = rec.InstanceId,
            DesktopName = rec.DesktopName, Repo = rec.Repo,
            FirstTitle = rec.FirstTitle, LastTitle = rec.LastTitle, LastState = rec.LastState,
            CreatedAtUtc = rec.CreatedAtUtc, LastActivityUtc = rec.LastActivityUtc,
            EventCount = rec.Events.Count, RunCount = rec.Runs.Count
        };

    // ── 저장/로드 (lock 아래서 호출됨) ────────────────────────────────────────
    //
    // 원자적 쓰기: .tmp로 완전히 쓴 뒤 기존 파일을 제거하고 이동.

    private static void AtomicWrite(string path, string content)
    {
        // The content is fully written to the .tmp file before the existing file is touched, so a
        // failed write leaves the previous file in place.
        var tmpPath = path + ".tmp";
        File.WriteAllText(tmpPath, content);
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmpPath, path);
    }

    private void WriteSessionFile(TerminalSessionHistory rec)
    {
        var json = JsonSerializer.Serialize(rec, s_jso);
        AtomicWrite(SessionPath(rec.TabId), json);
    }

    private void WriteIndexFile(IEnumerable<TerminalSessionIndexEntry> entries)
    {
        // The index is always written as a list sorted newest first by LastActivityUtc.
        var json = JsonSerializer.Serialize(
            entries.OrderByDescending(e => e.LastActivityUtc).ToList(), s_jso);
        AtomicWrite(_indexPath, json);
    }

    private void Load()
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Creating the sessions folder also creates the base folder that index.json lives in.
            Directory.CreateDirectory(_sessionsDir);

            // 마이그레이션: 기존 단일 파일만 있고 index.json 이 없는 경우
            if (File.Exists(_legacyPath) && !File.Exists(_indexPath))
            {
                // Migration runs only while index.json is absent; if it fails before writing the
                // index, the legacy file stays and migration is tried again on the next load.
                MigrateFromLegacy();
            }

            // With no index the service starts empty; existing session files are not touched on
            // this path.
            if (!File.Exists(_indexPath)) { _index.Clear(); _records.Clear(); return; }

            var list = JsonSerializer
                .Deserialize<List<TerminalSessionIndexEntry>>(File.ReadAllText(_indexPath), s_jso)
                ?? new List<TerminalSessionIndexEntry>();

            // 90일 초과 세션은 시작 시 제거 (index 기준)
            var cutoff = DateTime.UtcNow - TimeSpan.FromDays(90);
            // Drops entries without a TabId or whose last activity is not after the 90-day cutoff,
            // and keeps the first entry when a TabId appears more than once.
            _index = list
                .Where(e => !string.IsNullOrEmpty(e.TabId) && e.LastActivityUtc > cutoff)
                .GroupBy(e => e.TabId)
                .ToDictionary(g => g.Key, g => g.First());

            // Runs after pruning, so the files of sessions that fell outside the 90-day window are
            // deleted here.
            CleanupOrphanSessionFiles();
        }
        catch (System.Exception ex)
        {
            LogService.Error("TerminalSessionHistoryService.Load", ex);
            // Any failure while reading or parsing the index falls back to rebuilding it from the
            // session files, and that rebuild applies no age filter.
            RebuildIndexFromSessionFiles();
        }
        finally
        {
            LogService.Log("TerminalSessionHistoryService",
                $"index loaded sessions={_index.Count} elapsed={sw.ElapsedMilliseconds}ms (세션 본문은 지연 로드)");
        }
    }

    /// <summary>index를 읽을 수 없을 때 세션 파일들로부터 index 재구성.</summary>
    private void RebuildIndexFromSessionFiles()
    {
        // Fills only the index: record bodies are parsed here but not kept in _records, so they
        // are read again on first access. Unreadable files are skipped silently.
        _index = new Dictionary<string, TerminalSessionIndexEntry>();
        try
        {
            foreach (var path in Directory.GetFiles(_sessionsDir, "*.json"))
            {
                try
                {
                    var rec = JsonSerializer.Deserialize<TerminalSessionHistory>(File.ReadAllText(path), s_jso);
                    if (rec != null && !string.IsNullOrEmpty(rec.TabId)) _index[rec.TabId] = BuildIndexEntry(rec);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>index에 없는 세션 파일 정리.</summary>
    private void CleanupOrphanSessionFiles()
    {
        try
        {
            if (!Directory.Exists(_sessionsDir)) return;
            foreach (var path in Directory.GetFiles(_sessionsDir, "*.json"))
            {
                // The file name without .json is taken as the tabId, which matches the naming
                // SessionPath uses.
                var tabId = Path.GetFileNameWithoutExtension(path);
                if (!_index.ContainsKey(tabId))
                {
                    try { File.Delete(path); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// 기존 단일 파일(terminal_session_history.json) → index.json + sessions/{tabId}.json 분리.
    /// </summary>
    private void MigrateFromLegacy()
    {
        try
        {
            LogService.Log("TerminalSessionHistoryService",
                $"Legacy 단일 파일 발견 — 분리 구조로 마이그레이션: {_legacyPath}");

            var all = JsonSerializer.Deserialize<List<TerminalSessionHistory>>(
                          File.ReadAllText(_legacyPath), s_jso)
                      ?? new List<TerminalSessionHistory>();
            var cutoff = DateTime.UtcNow - TimeSpan.FromDays(90);
            var entries = new List<TerminalSessionIndexEntry>();
            int migrated = 0;
            foreach (var rec in all)
            {
                // Sessions without a TabId, or with no activity after the 90-day cutoff, are left
                // out, the same filter Load applies to the index.
                if (string.IsNullOrEmpty(rec.TabId) || rec.LastActivityUtc <= cutoff) continue;
                WriteSessionFile(rec);
                entries.Add(BuildIndexEntry(rec));
                migrated++;
            }
            // The index is written only after every session file, and the legacy file is moved
            // last, replacing any existing .bak.
            WriteIndexFile(entries);

            var bakPath = _legacyPath + ".bak";
            if (File.Exists(bakPath)) File.Delete(bakPath);
            File.Move(_legacyPath, bakPath);
            LogService.Log("TerminalSessionHistoryService",
                $"마이그레이션 완료 — {migrated}개 세션 (legacy → {bakPath})");
        }
        catch (System.Exception ex)
        {
            LogService.Error("TerminalSessionHistoryService.MigrateFromLegacy", ex);
        }
    }

    /// <summary>
    /// Writes each dirty tab that is in the cache and refreshes its index entry from the record; a
    /// failure for one session is logged and the rest continue. The dirty set is then cleared, and
    /// index.json is rewritten only when _indexDirty is set.
    /// </summary>
    private void SaveLocked()
    {
        try
        {
            Directory.CreateDirectory(_sessionsDir);
            foreach (var tabId in _dirtyTabs)
            {
                // Tabs marked dirty but not in the cache are skipped.
                if (!_records.TryGetValue(tabId, out var rec)) continue;
                try
                {
                    WriteSessionFile(rec);
                    _index[tabId] = BuildIndexEntry(rec);
                }
                catch (System.Exception ex)
                {
                    LogService.Error($"TerminalSessionHistoryService.SaveSession[{tabId}]", ex);
                }
            }
            _dirtyTabs.Clear();
            if (_indexDirty)
            {
                WriteIndexFile(_index.Values);
                _indexDirty = false;
            }
        }
        catch (System.Exception ex)
        {
            LogService.Error("TerminalSessionHistoryService.Save", ex);
        }
    }
}
