/*
 * Keeps one memo per project in a case-insensitive dictionary, saves them as a snake_case JSON
 * file and reconciles them with a server over HTTP. Edit, Restore and Resolve change a memo and
 * work out Dirty by comparing Text with BaseText, then schedule a save. With deferWrites, a 500 ms
 * debounce timer calls SaveInBackground, which hands serialized snapshots to a single background
 * writer; sequence numbers let WriteFile skip stale ones. A dispatcher timer runs SyncAsync, which
 * GETs each active or dirty project, merges the result through ApplyRemote and PUTs unsent text
 * with the version it last saw. Only the write queue and the file write are locked; everything
 * else expects the dispatcher thread.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;

namespace Ixronex.Services;

/// <summary>
/// Text is the current edit and BaseText the last text known to match the server at Version. Dirty
/// means Text differs from BaseText, and OtherText holds a differing server copy that is waiting to
/// be resolved. Status is not serialized, so it goes back to its default on load.
/// </summary>
public sealed class ProjectMemo
{
    public int Version { get; set; }
    public bool Dirty { get; set; }
    public string? OtherText { get; set; }
    public int Caret { get; set; }
    public double Scroll { get; set; }
    public string Text { get; set; } = "";
    public string BaseText { get; set; } = "";
    public List<MemoRevision> History { get; set; } = new();
    public double Height { get; set; } = 260;
    [JsonIgnore]
    public string Status { get; set; } = "기기에 저장됨";
}

/// Server-mirrored project memo. This store is the disk-safe editing buffer
/// under %LOCALAPPDATA%\Ixronex\project_memos.json: edits persist locally at once
/// and a background loop reconciles with the server whenever it is reachable.
/// A differing server copy that arrives while local edits are pending is kept
/// aside as OtherText until the user resolves it.
public sealed class ProjectMemoService
{
    /// <summary>
    /// For returns one process-wide instance built with deferWrites. Only the first call's server
    /// is used; server arguments on later calls are ignored.
    /// </summary>
    private static ProjectMemoService? _shared;
    public static ProjectMemoService For(GitIxronexService server)
        => _shared ??= new ProjectMemoService(server, deferWrites: true);
    /// True while this device's memo cache cannot be written.
    public bool HasStorageError => _diskFailed;
    /// The file exists but could not be read — writing would destroy it, so
    /// nothing overwrites the cache until it is recovered by hand.
    public bool RecoveryRequired { get; }
    public event Action? Changed;

    /// <summary>
    /// Returns null when no usable account is available, and SyncAsync then skips the server
    /// entirely.
    /// </summary>
    private readonly Func<MemoConnection?> _connection;
    private readonly string _path;
    private readonly HttpClient _http;
    private readonly Dictionary<string, ProjectMemo> _notes;
    /// <summary>
    /// Counts Activate calls per project, so nested Activate/Deactivate pairs keep a project polled
    /// until its last Deactivate.
    /// </summary>
    private readonly Dictionary<string, int> _active = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _queueLock = new();
    private readonly object _fileLock = new();
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    internal static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(500);
    private readonly bool _deferWrites;
    private DispatcherTimer? _saveTimer;
    private bool _unsaved;
    /// <summary>
    /// Snapshot increments _snapshotSeq and WriteFile records the last sequence it wrote in
    /// _writtenSeq. An older snapshot that arrives late therefore cannot overwrite a newer file
    /// that Persist has already written.
    /// </summary>
    private long _snapshotSeq, _writtenSeq;
    /// <summary>
    /// Holds only the most recent pending snapshot; a newer one replaces any snapshot still
    /// waiting, so intermediate states are never written.
    /// </summary>
    private (byte[] Data, long Seq)? _queued;
    private bool _writerRunning;
    private bool _syncing;
    /// <summary>
    /// _editedAt delays sync until 600 ms after the last keystroke, _lastPoll spaces idle polls 15
    /// s apart, and _retryAfter sets a 15 s backoff after a failure.
    /// </summary>
    private DateTime _editedAt, _lastPoll, _retryAfter;
    /// <summary>
    /// Volatile because the background writer sets it while the dispatcher timer reads it.
    /// </summary>
    private volatile bool _diskFailed;
    private readonly DispatcherTimer? _timer;
    /// <summary>
    /// The lowercased "server/account" origin the cache belongs to; once it is set, syncing with
    /// any other account is refused.
    /// </summary>
    private string? _account;

    public ProjectMemoService(GitIxronexService? server = null, string? path = null,
        HttpMessageHandler? handler = null, Func<MemoConnection?>? connection = null,
        bool deferWrites = false)
    {
        _deferWrites = deferWrites;
        if (deferWrites)
            // The exit snapshot is bounded: typed text reaches disk as soon as
            // editing pauses (SaveDelay), and the one write in flight is
            // allowed a few seconds.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try
                {
                    // If changes are still unsaved, a fresh snapshot is written synchronously; its
                    // higher sequence number makes any queued older write a no-op. Otherwise the
                    // exit handler only waits up to 3 s for the writer to drain.
                    if (_unsaved && !RecoveryRequired) WriteFile(Snapshot());
                    else WaitForBackgroundWrites(TimeSpan.FromSeconds(3));
                }
                catch (Exception ex) { LogService.Error("ProjectMemo.Exit", ex); }
            };
        // The 8 s timeout bounds each request, so a stalled server cannot keep _syncing set
        // indefinitely.
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(8);
        _connection = connection ?? (() =>
            server == null || !server.IsConfigured ||
            string.IsNullOrEmpty(server.ActiveToken) || string.IsNullOrEmpty(server.Username)
                ? null
                : new MemoConnection(server.ServerUrl, server.ActiveToken!, server.Username));
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixronex", "project_memos.json");
        // The dictionary is case-insensitive, so "App" and "app" share one memo. Loaded entries
        // are copied into it one by one rather than keeping the deserialized dictionary's
        // comparer.
        _notes = new(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(_path))
        {
            try
            {
                // A file whose JSON is the literal null is treated as unreadable.
                var store = JsonSerializer.Deserialize<LocalStore>(File.ReadAllText(_path), Json)
                    ?? throw new InvalidDataException("메모 저장 파일을 읽을 수 없습니다.");
                _account = store.Account;
                foreach (var n in store.Notes) _notes[n.Key] = n.Value;
            }
            // A blank cache holds nothing worth keeping: set it aside and sync
            // from the server instead of halting the client.
            catch (Exception ex) when (IsBlankFile(_path))
            {
                // The damaged file is renamed with a local-time suffix. If the rename fails,
                // RecoveryRequired blocks every later write to the path.
                var aside = _path + ".damaged-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                try { File.Move(_path, aside); }
                catch (Exception moveEx) { RecoveryRequired = true; LogService.Error("ProjectMemo.Load", moveEx); }
                LogService.Log("ProjectMemo.Load", $"blank store set aside → {Path.GetFileName(aside)} ({ex.Message})");
            }
            catch (Exception ex)
            {
                RecoveryRequired = true;
                LogService.Error("ProjectMemo.Load", ex);
            }
        }

        if (server != null)
        {
            // The 700 ms poll exists only when a server was passed in; an instance without one
            // never syncs on its own.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            _timer.Tick += async (_, _) =>
            {
                if (_syncing || DateTime.UtcNow < _retryAfter) return;
                if (DateTime.UtcNow - _editedAt < TimeSpan.FromMilliseconds(600)) return;
                // A write failure is the one thing the user must see, so it may
                // not be masked by the poll throttle below.
                if (_diskFailed)
                {
                    Persist(); Changed?.Invoke();
                }
                // Idle polls are spaced at least 15 s apart, except when some note has unsent
                // edits and no pending conflict. Such a note syncs on the first tick after 600 ms
                // without typing.
                if (DateTime.UtcNow - _lastPoll < TimeSpan.FromSeconds(15) &&
                    !_notes.Values.Any(n => n.Dirty && n.OtherText is null)) return;
                await SyncAsync();
            };
            _timer.Start();
        }
    }

    public ProjectMemo Get(string project)
    {
        // The first access creates an empty memo in memory; it reaches disk only with the next
        // save.
        if (!_notes.TryGetValue(project, out var note)) _notes[project] = note = new ProjectMemo();
        return note;
    }
    public void Activate(string project)
    {
        // Clearing the throttle and the backoff makes the next tick sync this project at once,
        // subject only to the 600 ms edit pause.
        _active[project] = _active.GetValueOrDefault(project) + 1;
        _lastPoll = DateTime.MinValue;
        _retryAfter = DateTime.MinValue;
    }
    public void Deactivate(string project)
    {
        // When the count is 1 or missing the key is removed, so an unmatched Deactivate is
        // harmless.
        if (_active.GetValueOrDefault(project) > 1) _active[project]--;
        else _active.Remove(project);
    }
    public void Edit(string project, string text)
    {
        // Edits are dropped while recovery is required, so the unreadable file is never
        // overwritten.
        if (RecoveryRequired) return;
        var note = Get(project);
        if (note.Text == text) return;
        // The pre-edit text is checkpointed only when the last revision is older than 10 s, so a
        // burst of typing yields one revision. For example, keystrokes from 0 to 8 s add one
        // entry, and a keystroke at 25 s adds a second.
        if (note.History.Count == 0 || DateTime.UtcNow - note.History[^1].At > TimeSpan.FromSeconds(10))
            Remember(note, note.Text);
        note.Text = text;
        note.Dirty = text != note.BaseText;
        note.Status = "기기에 저장됨 · 동기화 대기";
        _editedAt = DateTime.UtcNow;
        // Typing clears any sync backoff so the new text is pushed promptly.
        _retryAfter = DateTime.MinValue;
        SaveSoon();
        Changed?.Invoke();
    }
    /// <summary>
    /// Skips text equal to the newest revision and keeps at most 50 revisions, dropping the oldest
    /// first.
    /// </summary>
    private static void Remember(ProjectMemo note, string text)
    {
        if (note.History.LastOrDefault()?.Text == text) return;
        note.History.Add(new MemoRevision { Text = text });
        if (note.History.Count > 50) note.History.RemoveAt(0);
    }
    public void Restore(string project, string text)
    {
        // The current text is saved to history unconditionally rather than through Edit's 10 s
        // rule, so a restore can itself be undone.
        Remember(Get(project), Get(project).Text);
        Edit(project, text);
    }
    public void Resolve(string project, bool useOther)
    {
        var note = Get(project);
        if (note.OtherText is null) return;
        // The side that is discarded goes into history. When the local text is kept, BaseText
        // already equals the server copy, so Dirty stays true and the next sync pushes the local
        // text.
        Remember(note, useOther ? note.Text : note.OtherText);
        if (useOther) note.Text = note.OtherText;
        note.OtherText = null;
        note.Dirty = note.Text != note.BaseText;
        note.Status = note.Dirty ? "기기에 저장됨 · 동기화 대기" : "동기화됨";
        SaveSoon(); Changed?.Invoke();
    }

    /// <summary>
    /// There are three cases: identical text just adopts the server version; a dirty note keeps its
    /// text; a clean note takes the server text. Example: with BaseText "a", dirty Text "ab" and
    /// server text "ac", OtherText and BaseText become "ac" while Text stays "ab". If the server
    /// still says "a", only Version changes.
    /// </summary>
    public void ApplyRemote(string project, int version, string text)
    {
        var note = Get(project);
        // This tuple snapshot detects real changes: the method saves only when data changed, but
        // raises Changed when only Status changed too.
        var before = (note.Text, note.BaseText, note.Version, note.Dirty, note.OtherText, note.History.Count);
        var oldStatus = note.Status;
        // A differing server copy that replaces an earlier unresolved one is kept in history.
        if (note.OtherText is not null && note.OtherText != text) Remember(note, note.OtherText);
        if (note.Text == text)
        {
            note.Version = version; note.BaseText = text; note.Dirty = false; note.OtherText = null;
        }
        else if (note.Dirty)
        {
            note.Version = version;
            // Moving BaseText to the server text keeps Dirty true, so local edits stay pending
            // against the new version.
            if (text != note.BaseText) { note.OtherText = text; note.BaseText = text; }
        }
        else
        {
            Remember(note, note.Text); note.Text = text; note.BaseText = text; note.Version = version; note.OtherText = null;
        }
        note.Status = note.OtherText is not null ? "다른 기기의 수정본이 있습니다" : note.Dirty ? "동기화 대기" : "동기화됨";
        var changed = before != (note.Text, note.BaseText, note.Version, note.Dirty, note.OtherText, note.History.Count);
        if (changed) SaveSoon();
        if (changed || oldStatus != note.Status) Changed?.Invoke();
    }

    /// Writes the store now. A local file deleted while the app keeps running
    /// is recreated by the next save.
    public bool Persist()
    {
        if (RecoveryRequired) return false;
        // The debounce timer is stopped because this snapshot already includes every pending
        // change.
        _saveTimer?.Stop();
        var ok = WriteFile(Snapshot());
        // On failure every note shows the failure status; while _diskFailed is set, the sync timer
        // calls Persist again on each tick.
        if (!ok) foreach (var note in _notes.Values) note.Status = "기기 저장 실패 · 다시 시도 중";
        return ok;
    }
    private void SaveSoon()
    {
        // Without deferWrites, every change is written synchronously.
        if (!_deferWrites) { Persist(); return; }
        _unsaved = true;
        if (_saveTimer == null)
        {
            _saveTimer = new DispatcherTimer { Interval = SaveDelay };
            _saveTimer.Tick += (_, _) =>
            {
                _saveTimer.Stop();
                if (_unsaved) SaveInBackground();
            };
        }
        // Restarting the timer means the save happens 500 ms after the last change, not the first.
        _saveTimer.Stop();
        _saveTimer.Start();
    }
    public void SaveInBackground()
    {
        if (RecoveryRequired) return;
        if (!_deferWrites) { Persist(); return; }
        _saveTimer?.Stop();
        // The snapshot is serialized on the calling thread because _notes is not synchronized;
        // only the finished bytes cross to the writer task.
        var snapshot = Snapshot();
        lock (_queueLock)
        {
            _queued = snapshot;
            // If a writer is already looping, it picks up this snapshot, so at most one writer
            // task runs at a time.
            if (_writerRunning) return;
            _writerRunning = true;
        }
        _ = Task.Run(() =>
        {
            while (true)
            {
                (byte[] Data, long Seq) next;
                lock (_queueLock)
                {
                    // The writer clears _writerRunning under the same lock that queues work, so a
                    // snapshot queued at that moment is never left without a writer.
                    if (_queued is not { } latest) { _writerRunning = false; break; }
                    next = latest;
                    _queued = null;
                }
                WriteFile(next);
            }
        });
    }
    /// <summary>
    /// Checks every 5 ms; returns true once the writer is idle and false if the timeout passes
    /// first.
    /// </summary>
    internal bool WaitForBackgroundWrites(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            lock (_queueLock)
                if (!_writerRunning) return true;
            Thread.Sleep(5);
        }
        return false;
    }
    private (byte[] Data, long Seq) Snapshot()
    {
        // Clearing _unsaved here means any snapshot, whether for Persist or the background writer,
        // counts as the pending save.
        _unsaved = false;
        var data = JsonSerializer.SerializeToUtf8Bytes(new LocalStore { Account = _account, Notes = _notes }, Json);
        return (data, ++_snapshotSeq);
    }
    private bool WriteFile((byte[] Data, long Seq) snapshot)
    {
        lock (_fileLock)
        {
            if (snapshot.Seq <= _writtenSeq) return true;     // a concurrent caller already wrote it
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                // The data is written and flushed to a .tmp file, then moved over the real file,
                // so the store path is only replaced by a complete file.
                var tmp = _path + ".tmp";
                using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(snapshot.Data);
                    stream.Flush(flushToDisk: true);
                }
                File.Move(tmp, _path, true);
                _writtenSeq = snapshot.Seq;
                _diskFailed = false;
                return true;
            }
            catch (Exception ex)
            {
                _diskFailed = true;
                LogService.Error("ProjectMemo.Save", ex);
                return false;
            }
        }
    }
    /// Empty, or only whitespace left behind by an interrupted local write.
    /// That must never become the project's memo.
    private static bool IsBlankFile(string path)
    {
        // Bytes 0, tab, LF, CR and space count as blank, and an empty file also counts. A read
        // failure returns false, so the load falls through to RecoveryRequired.
        try { return File.ReadAllBytes(path).All(b => b is 0 or 9 or 10 or 13 or 32); }
        catch { return false; }
    }

    public async Task SyncAsync()
    {
        // This guard is a plain flag and relies on all callers running on the dispatcher thread.
        if (_syncing || RecoveryRequired) return;
        _syncing = true;
        _lastPoll = DateTime.UtcNow;
        try
        {
            var connection = _connection();
            if (connection is null)
            {
                foreach (var note in _notes.Values) note.Status = "기기에 저장됨 · 계정 연결 후 동기화";
                _retryAfter = DateTime.UtcNow.AddSeconds(15);
                return;
            }
            var origin = connection.ServerUrl.TrimEnd('/').ToLowerInvariant() + "/" + connection.Account.ToLowerInvariant();
            if (_account is not null && _account != origin)
            {
                foreach (var note in _notes.Values) note.Status = "메모를 작성한 계정으로 연결하면 동기화됩니다";
                _retryAfter = DateTime.UtcNow.AddSeconds(15);
                return;
            }
            // The first successful connection binds the cache to that origin and persists the
            // binding immediately.
            if (_account != origin) { _account = origin; Persist(); }
            // Syncs the active projects plus every dirty one, de-duplicated case-insensitively.
            // ToArray fixes the list because the awaits below can let _active change.
            foreach (var project in _active.Keys.Concat(_notes.Where(p => p.Value.Dirty).Select(p => p.Key))
                         .Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
            {
                var note = Get(project);
                var url = $"{connection.ServerUrl.TrimEnd('/')}/api/v1/sync/memo?project={Uri.EscapeDataString(project)}";
                try
                {
                    using var get = Request(HttpMethod.Get, url, connection.Token);
                    using var response = await _http.SendAsync(get);
                    // A 404 is taken to mean the server lacks the memo endpoint, so the project is
                    // retried after the backoff.
                    if (response.StatusCode == HttpStatusCode.NotFound) { note.Status = "기기에 저장됨 · 서버 업데이트 후 동기화"; _retryAfter = DateTime.UtcNow.AddSeconds(15); continue; }
                    response.EnsureSuccessStatusCode();
                    var remote = await response.Content.ReadFromJsonAsync<RemoteMemo>(Json) ?? throw new InvalidDataException();
                    ApplyRemote(project, remote.Version, remote.Text);
                    // Pushes only unsent local edits that have no unresolved conflict.
                    if (!note.Dirty || note.OtherText is not null) continue;
                    // The text is captured before the await because the user may keep typing.
                    // After the acknowledgement, Dirty is recomputed against whatever Text has
                    // become.
                    var sentText = note.Text;
                    using var put = Request(HttpMethod.Put, url, connection.Token);
                    // Sends the version last seen; on a 409 conflict the server's copy is merged
                    // through ApplyRemote, which normally sets it aside as OtherText.
                    put.Content = JsonContent.Create(new RemoteMemo { Version = note.Version, Text = sentText }, options: Json);
                    using var saved = await _http.SendAsync(put);
                    if (saved.StatusCode == HttpStatusCode.Conflict)
                    {
                        var authoritative = await saved.Content.ReadFromJsonAsync<RemoteMemo>(Json) ?? throw new InvalidDataException();
                        ApplyRemote(project, authoritative.Version, authoritative.Text);
                        continue;
                    }
                    saved.EnsureSuccessStatusCode();
                    var acknowledged = await saved.Content.ReadFromJsonAsync<RemoteMemo>(Json) ?? throw new InvalidDataException();
                    note.Version = acknowledged.Version; note.BaseText = sentText; note.Dirty = note.Text != sentText;
                    note.Status = note.Dirty ? "기기에 저장됨 · 동기화 대기" : "동기화됨";
                    SaveSoon();
                }
                catch (Exception ex)
                {
                    // A failure marks only this project offline and sets the backoff; the loop
                    // still tries the remaining projects.
                    note.Status = "오프라인 · 기기에 저장됨";
                    _retryAfter = DateTime.UtcNow.AddSeconds(15);
                    LogService.Log("ProjectMemo.Sync", ex.Message);
                }
            }
        }
        finally
        {
            _syncing = false;
            // The 15 s poll spacing counts from the end of the sync, not its start.
            _lastPoll = DateTime.UtcNow;
            Changed?.Invoke();
        }
    }
    private static HttpRequestMessage Request(HttpMethod method, string url, string token) =>
        new(method, url) { Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token) } };

    /// <summary>
    /// The on-disk file shape: the bound account origin plus the memos by project.
    /// </summary>
    private sealed class LocalStore
    {
        public string? Account { get; set; }
        public Dictionary<string, ProjectMemo> Notes { get; set; } = new();
    }
    /// <summary>
    /// The wire format for GET and PUT, serialized as snake_case version and text.
    /// </summary>
    private sealed class RemoteMemo { public int Version { get; set; } public string Text { get; set; } = ""; }
}
