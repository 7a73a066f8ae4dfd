using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Ixronex.Helpers;

namespace Ixronex.Services;

public static class LogService
{
    /// <summary>
    /// The mirror directory is set only by Initialize from the .env file and is skipped while a
    /// test directory is in use.
    /// </summary>
    public static readonly string LogDir = Path.Combine(ConfigService.AppDataPath, "logs");

    private static string? _mirrorDir;

    // 테스트 전용 오버라이드. 테스트가 실로그를 가로채지 않도록 쓰기 대상을 임시 폴더로 돌린다.
    private static string? _testDir;
    private static string CurrentDir => _testDir ?? LogDir;

    // 로그 호출이 많은 메인 스레드가 파일 I/O로 막히지 않도록 쓰기를 배치로 모은다.
    // 배치는 주기적 타이머뿐 아니라 앱 종료 시점(ProcessExit)에도 flush해 로그 유실을 막는다.
    public static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan DefaultRepeatHeartbeat = TimeSpan.FromMinutes(10);

    /// <summary>
    /// At 2000 buffered lines Log flushes on the caller's thread instead of waiting for the timer.
    /// </summary>
    private const int MaxPendingLines = 2000;
    /// <summary>
    /// Once 4000 distinct keys exist, adding a new key clears all history, so old keys lose their
    /// suppression counts.
    /// </summary>
    private const int MaxChangeKeys = 4000;

    private static readonly object Lock = new();
    /// <summary>
    /// WriteLock orders file writes and is always taken before Lock, never the other way round, so
    /// Flush and the test switch cannot deadlock.
    /// </summary>
    private static readonly object WriteLock = new();
    private static readonly List<(string DateKey, string Text)> _pending = [];
    private static bool _flushScheduled;
    private static readonly Timer FlushTimer = new(_ => Flush());
    // 주기 리스너가 매번 같은 진단 블록을 남기던 문제 완화: LogOnChange마다 키별 직전 메시지와
    // 반복 횟수를 둔다. 억제 판정·상태 갱신까지 Lock 안에서 끝내 동시 호출에도 카운트가 맞게 한다.
    // 비정상 증가에 대비해 한도 초과 시 통째로 비운다.
    private static readonly Dictionary<string, (string Message, DateTime At, int Suppressed)> _lastByKey = new();
    static LogService()
    {
        // 정상 종료 때 남은 로그를 파일에 쓴다.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
    }

    public static string TodayLogPath =>
        Path.Combine(CurrentDir, $"ixronex_{DateTime.Now:yyyy-MM-dd}.log");

    /// <summary>
    /// 로컬 디버그용 로그 폴더 미러(.env LOCAL_LOG_DIR)와 오래된 로그 정리. 시작 시 1회만 호출한다.
    /// </summary>
    public static void Initialize()
    {
        // 로그 폴더를 만들고 오래된 로그와 제목 진단 파일을 정리한다.
        try
        {
            Directory.CreateDirectory(LogDir);
            PurgeOldLogs(7);
            PurgeOldTerminalTitleAudits(14);
        }
        catch { /* 로그 설정 문제로 앱 시작 실패 금지 */ }

        string? localDir = null;
        try { localDir = ReadLocalLogDirFromDotEnv(); }
        catch { /* 로그 설정 문제로 앱 시작 실패 금지 */ }
        if (!string.IsNullOrEmpty(localDir))
        {
            try
            {
                Directory.CreateDirectory(localDir);
                _mirrorDir = localDir;
            }
            catch { /* 로그 설정 문제로 앱 시작 실패 금지 */ }
        }
    }

    /// <summary>
    /// 로그는 버퍼에 모았다가 1초 주기 또는 아래 순간에 일괄 저장한다:
    /// FATAL 태그, Error(예외 기록 직후), 배치 누적 상한 초과, 앱 정상 종료(ProcessExit).
    /// </summary>
    public static void Log(string tag, string message)
    {
        try
        {
            var now = DateTime.Now;
            var line = $"[{now:HH:mm:ss.fff}] [{tag}] {message}";
            bool flushNow = tag == "FATAL";

            lock (Lock)
            {
                // Each line keeps its own date key, so a batch spanning midnight splits across two
                // daily files.
                _pending.Add((now.ToString("yyyy-MM-dd"), line));
                if (_pending.Count >= MaxPendingLines)
                {
                    flushNow = true;
                }
                else if (!_flushScheduled)
                {
                    _flushScheduled = true;
                    FlushTimer.Change(FlushInterval, Timeout.InfiniteTimeSpan);
                }
            }

            if (flushNow)
                Flush();
        }
        catch { /* 로그 실패로 앱 crash 금지 */ }
    }

    /// <summary>
    /// 주기 리스너용 조건부 로그. 직전과 같은 메시지면 heartbeat(기본 10분) 전까지 생략하고
    /// 생략 횟수만 센다. 내용이 바뀌거나 heartbeat가 지나면 "(직전 내용 N회 반복 생략)"을
    /// 덧붙여 한 줄로 기록한다. key는 호출부에서 구분해 준다.
    /// 반환값은 실제 기록 여부로, 호출부가 같은 판단으로 후속 블록을 조건부로 남길 수 있다.
    /// </summary>
    public static bool LogOnChange(string tag, string key, string message, TimeSpan? heartbeat = null)
    {
        var now = DateTime.UtcNow;
        int suppressed;
        lock (Lock)
        {
            if (_lastByKey.TryGetValue(key, out var last))
            {
                // The heartbeat is measured from the last written time, not the last suppressed
                // call, so identical messages are still written once per interval.
                if (last.Message == message &&
                    now - last.At < (heartbeat ?? DefaultRepeatHeartbeat))
                {
                    _lastByKey[key] = (last.Message, last.At, last.Suppressed + 1);
                    return false;
                }
                suppressed = last.Suppressed;
            }
            else
            {
                suppressed = 0;
                if (_lastByKey.Count >= MaxChangeKeys)
                    _lastByKey.Clear();
            }
            _lastByKey[key] = (message, now, 0);
        }
        // The write happens outside Lock because Log takes Lock itself.
        Log(tag, suppressed > 0 ? $"{message} (직전 내용 {suppressed}회 반복 생략)" : message);
        return true;
    }

    public static void Error(string tag, Exception ex)
    {
        Log(tag, $"ERROR: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        // Flushes right away so the exception survives even if the process dies next.
        Flush();
    }

    public static void Flush()
    {
        lock (WriteLock)
        {
            List<(string DateKey, string Text)> batch;
            lock (Lock)
            {
                // The flag is cleared before the empty check so the next Log rearms the timer even
                // after an empty flush.
                _flushScheduled = false;
                if (_pending.Count == 0)
                    return;
                batch = new List<(string DateKey, string Text)>(_pending);
                _pending.Clear();
            }

            var dir = CurrentDir;
            var mirror = _testDir == null ? _mirrorDir : null; // 테스트는 미러로(실로컬 폴더 포함) 새지 않게 한다.
            foreach (var group in batch.GroupBy(b => b.DateKey))
            {
                var sb = new StringBuilder();
                foreach (var (_, text) in group)
                    sb.Append(text).Append(Environment.NewLine);
                var content = sb.ToString();
                AppendWithRetry(Path.Combine(dir, $"ixronex_{group.Key}.log"), content);

                if (mirror != null)
                    AppendWithRetry(Path.Combine(mirror, $"ixronex_{group.Key}.log"), content);
            }
        }
    }

    internal static void UseDirectoryForTests(string? dir)
    {
        // Pending lines are flushed first so they land in the directory that was current when they
        // were logged.
        Flush();
        lock (WriteLock)
        lock (Lock)
        {
            _testDir = dir;
        }
    }

    /// <summary>
    /// 진단 전용 로그 파일(runtime_{일자}.log)에 배치를 거치지 않고 동기식으로 즉시 1줄 적는다.
    /// 자식 프로세스가 죽는 찰나의 근거가 버퍼에서 사라지지 않도록 호출 즉시 파일에 직접 쓴다.
    /// 로그 실패로 앱 crash 금지.
    /// </summary>
    public static void Diagnostic(string tag, string message)
    {
        try
        {
            var now = DateTime.Now;
            var line = $"[{now:HH:mm:ss.fff}] [{tag}] {message}";
            lock (WriteLock)
            {
                AppendWithRetry(Path.Combine(CurrentDir, $"runtime_{now:yyyy-MM-dd}.log"),
                    line + Environment.NewLine);
            }
        }
        catch { /* 로그 실패로 앱 crash 금지 */ }
    }

    public static void TerminalTitleAudit(
        string tabId,
        string runId,
        string phase,
        string kind,
        string tabTitle,
        DateTime? capturedAtUtc,
        string? terminalContent,
        int attempt,
        TerminalTitleGenerationResult generation)
    {
        try
        {
            var timestamp = DateTimeOffset.Now;
            var record = new
            {
                ts = timestamp.ToString("O"),
                tabId,
                runId,
                phase,
                kind,
                tabTitle,
                capturedAtUtc,
                attempt,
                terminalContent,
                promptVersion = LlmSummaryService.PromptVersion,
                promptInstruction = LlmSummaryService.PromptInstruction,
                preparedContext = generation.PreparedContext,
                rawModelOutput = generation.RawOutput,
                extractedTitle = generation.ExtractedTitle,
                fallbackTitle = generation.FallbackTitle,
                finalTitle = generation.Title,
                stderr = generation.Stderr,
                exitCode = generation.ExitCode,
                durationMs = generation.DurationMs,
                outcome = generation.Outcome,
                error = generation.Error
            };
            var line = System.Text.Json.JsonSerializer.Serialize(record);
            lock (WriteLock)
            {
                AppendWithRetry(
                    Path.Combine(CurrentDir, $"terminal-titles_{timestamp:yyyy-MM-dd}.jsonl"),
                    line + Environment.NewLine);
            }
        }
        catch { /* 제목 진단 기록 실패가 UI와 제목 갱신을 막지 않도록 무시 */ }
    }

    private static string? ReadLocalLogDirFromDotEnv()
    {
        // Walks up at most six directories from the app folder; the first .env found decides, even
        // if it has no LOCAL_LOG_DIR.
        var dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        for (int i = 0; i < 6; i++)
        {
            var path = Path.Combine(dir, ".env");
            if (File.Exists(path))
            {
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith('#') || !line.Contains('=')) continue;
                    var idx = line.IndexOf('=');
                    var key = line[..idx].Trim();
                    if (key != "LOCAL_LOG_DIR") continue;
                    return line[(idx + 1)..].Trim();
                }
                return null;
            }
            var parent = Directory.GetParent(dir);
            if (parent is null) break;
            dir = parent.FullName;
        }
        return null;
    }

    private static void AppendWithRetry(string path, string text)
    {
        // Up to three attempts, 20 ms apart, for IOException such as a sharing conflict; any other
        // error or a third failure drops the text.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // 로그 폴더가 외부 정리나 초기화 실패로 사라진 경우에도 자가 복구한다.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, text);
                break;
            }
            catch (IOException) when (attempt < 2)
            {
                Thread.Sleep(20);
            }
            catch { /* 로그 쓰기 실패로 앱 crash 금지 */ break; }
        }
    }

    private static void PurgeOldLogs(int days)
    {
        var cutoff = DateTime.Now.AddDays(-days);
        // Age is judged by last write time, not the date in the name; runtime_*.log files are not
        // purged here.
        foreach (var f in Directory.GetFiles(LogDir, "ixronex_*.log"))
        {
            try
            {
                if (File.GetLastWriteTime(f) < cutoff)
                    File.Delete(f);
            }
            catch { /* 정리 실패 무시 */ }
        }
    }

    private static void PurgeOldTerminalTitleAudits(int days)
    {
        var cutoff = DateTime.Now.AddDays(-days);
        foreach (var f in Directory.GetFiles(LogDir, "terminal-titles_*.jsonl"))
        {
            try
            {
                if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
            }
            catch { /* 정리 실패 무시 */ }
        }
    }
}
