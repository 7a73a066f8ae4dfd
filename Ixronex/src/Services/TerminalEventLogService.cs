/*
 * Keeps a per-process log of finished terminal work sessions, saved as JSON under the local
 * application data folder. StartSession assigns a session id for each base title and working start
 * time, and FinishSession appends one entry per id. MarkSent stamps entries, so GetPending returns
 * only the ones not yet sent. A single shared instance loads the file when it is created, dropping
 * entries older than seven days, and each change is written back on a background task. All
 * in-memory state is guarded by _lock.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ixronex.Services;

/// <summary>
/// 1セッション分の処理ログ。送信待ちのうちに上書きされても記録は残る。
/// </summary>
public sealed class TerminalWorkEntry
{
    public int Seq { get; init; }
    public string SessionId { get; init; } = "";
    public string BaseTitle { get; init; } = "";
    public DateTime WorkingStartedAt { get; init; }
    public DateTime FinishedAt { get; init; }
    /// <summary>
    /// Null until MarkSent sets it; GetPending selects on this field.
    /// </summary>
    public DateTime? SentAt { get; set; }
}

/// <summary>
/// ターミナルの処理ログ機構。
/// Finished（処理完了）を境界イベントとして記録し、送信済みかどうかを管理する。
/// 同じターミナルの連続セッションは1行に見えても、セッションIDで区別する。
/// </summary>
public sealed class TerminalEventLogService
{
    public static readonly TerminalEventLogService Instance = new();

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Ixronex", "terminal_work_log.json");

    private static readonly JsonSerializerOptions Jso = new() { WriteIndented = false };

    private readonly List<TerminalWorkEntry> _log;
    /// <summary>
    /// Continues from the highest Seq loaded from disk, so numbering keeps rising across restarts.
    /// </summary>
    private int _nextSeq;
    /// <summary>
    /// Current session for each base title. A newer start time for the same title replaces the
    /// previous entry, and FinishSession leaves the entry in place.
    /// </summary>
    private readonly Dictionary<string, (string SessionId, DateTime WorkingStartedAt)> _active = new();
    private readonly object _lock = new();

    private TerminalEventLogService()
    {
        _log = Load();
        _nextSeq = _log.Count > 0 ? _log.Max(e => e.Seq) : 0;
    }

    /// <summary>
    /// セッションを開始し、そのセッションIDを返す。
    /// 同じタブで同じ開始時刻なら同じIDを返す。
    /// 別セッションでは workingStartedAt が異なるため別IDが生成される。
    /// </summary>
    public string StartSession(string baseTitle, DateTime workingStartedAt)
    {
        lock (_lock)
        {
            // 既にactiveで同じ開始タイムスタンプなら同じセッション
            if (_active.TryGetValue(baseTitle, out var existing) &&
                existing.WorkingStartedAt == workingStartedAt)
            {
                return existing.SessionId;
            }

            // MakeSessionId is deterministic, so the same title and timestamp always produce the
            // same id, even after the active entry has been replaced.
            var sessionId = MakeSessionId(baseTitle, workingStartedAt);
            _active[baseTitle] = (sessionId, workingStartedAt);
            return sessionId;
        }
    }

    /// <summary>
    /// セッションを完了としてログに記録する。
    /// ログ上の同一性はセッションIDで判定する。
    /// </summary>
    public string FinishSession(string baseTitle, DateTime workingStartedAt, DateTime finishedAt)
    {
        lock (_lock)
        {
            // activeから取得するか、なければ計算する
            var sessionId = _active.TryGetValue(baseTitle, out var active)
                ? active.SessionId
                : MakeSessionId(baseTitle, workingStartedAt);

            // 同じセッションが既に登録済みならスキップ（通常は起きない）
            if (_log.Any(e => e.SessionId == sessionId))
                return sessionId;

            _log.Add(new TerminalWorkEntry
            {
                Seq = ++_nextSeq,
                SessionId = sessionId,
                BaseTitle = baseTitle,
                WorkingStartedAt = workingStartedAt,
                FinishedAt = finishedAt,
            });

            // Save runs on the thread pool and copies the list under _lock itself, so the file I/O
            // happens outside this lock.
            _ = Task.Run(Save);
            return sessionId;
        }
    }

    /// <summary>現在activeなセッションのIDを返す。</summary>
    public string? GetSessionId(string baseTitle)
    {
        lock (_lock)
        {
            return _active.TryGetValue(baseTitle, out var entry) ? entry.SessionId : null;
        }
    }

    /// <summary>指定セッションを「送信済み」にする。</summary>
    public void MarkSent(string sessionId)
    {
        lock (_lock)
        {
            // Only the newest entry with this id is stamped, and an entry that is already marked
            // keeps its first SentAt.
            var entry = _log.LastOrDefault(e => e.SessionId == sessionId);
            if (entry != null && entry.SentAt == null)
            {
                entry.SentAt = DateTime.UtcNow;
                _ = Task.Run(Save);
            }
        }
    }

    /// <summary>「送信済み」マークのないエントリを返す。</summary>
    public List<TerminalWorkEntry> GetPending()
    {
        lock (_lock)
        {
            // Returns a new list, but the entries in it are the live objects, so a later MarkSent
            // is visible through them.
            return _log.Where(e => e.SentAt == null).ToList();
        }
    }

    /// <summary>ログ全件を返す。</summary>
    public List<TerminalWorkEntry> GetAll()
    {
        lock (_lock)
        {
            return _log.ToList();
        }
    }

    private void Save()
    {
        try
        {
            List<TerminalWorkEntry> snapshot;
            lock (_lock)
            {
                snapshot = _log.ToList();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The whole list is rewritten each time, and any I/O or serialization failure is
            // swallowed.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(snapshot, Jso));
        }
        catch
        {
            // ログ記録はベストエフォート
        }
    }

    private static List<TerminalWorkEntry> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new();
            var json = File.ReadAllText(FilePath);
            var list = JsonSerializer.Deserialize<List<TerminalWorkEntry>>(json);
            if (list == null) list = new();

            // 7日より古いログを除去
            var cutoff = DateTime.UtcNow - TimeSpan.FromDays(7);
            // Age is measured by comparing FinishedAt with the current UTC time. For example, an
            // entry finished eight days ago is dropped here and is not written back by the next
            // Save. A missing or unreadable file gives an empty log.
            return [.. list.Where(e => e.FinishedAt >= cutoff)];
        }
        catch
        {
            return new();
        }
    }

    private static string MakeSessionId(string baseTitle, DateTime workingStartedAt)
    {
        var input = $"{baseTitle}:{workingStartedAt:O}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // Hashes the title and the round-trip formatted start time, then keeps the first 12 hex
        // digits in lower case, which gives a 12-character id.
        return Convert.ToHexString(hash)[..12].ToLower();
    }
}
