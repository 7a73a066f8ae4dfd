/*
 * Serves JSON requests from local clients over a named pipe that only the current user can open.
 * Start runs an accept loop, and the loop hands each connected pipe to its own task. Each request
 * is a 4-byte length prefix followed by a UTF-8 JSON body. DispatchAsync routes the request by its
 * "method" to one handler and always replies with a {v, id, result} or {v, id, error} envelope.
 * Handlers read terminal state, project config, session history and git status, and can add repo
 * scripts, raising static events so UI code can react. One CancellationTokenSource, replaced on
 * each Start, stops the accept loop and every client loop.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// Ixronex 內部 JSON request/response Named Pipe server(bundled Ixronex-as-MCP)。
/// 
/// Pipe: \\\\.\\pipe\\ixronex-mcp
/// Frame: 4-byte little-endian length prefix + UTF-8 JSON body
/// 多 client 同時 accept(每個 NamedPipeServerStream.Create 後 spawn Task 處理)
/// 
/// Stop() / Dispose() 都安全 idempotent
/// </summary>
public sealed class IxronexPipeServer : IDisposable
{
    private const string PipeName = "ixronex-mcp";
    /// <summary>
    /// Once this many instances exist, creating another pipe throws; the accept loop's general
    /// catch logs it and retries after 2 s.
    /// </summary>
    private const int MaxInstances = 8; // 給 mcp client + cli debug + 未來世代 client 用

    /// <summary>
    /// Null while stopped; its token is shared by the accept loop and all client handlers.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _disposed;

    /// <summary>
    /// Anonymous types already use lowercase names, so camelCase changes little; WhenWritingNull
    /// drops null fields such as a missing tabId or an absent result.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    private readonly ConfigService _configSvc;
    private readonly TerminalSessionHistoryService _history;
    private readonly IxronexFileService _ixronexFileSvc;

    /// <summary>託管 callback：AddScript 成功後通知主視窗 / ConfigVm 重 reload（避免硬塞 GUI 進 background service）。</summary>
    public static event Action<string>? RepoScriptsChanged;

    /// <summary>
    /// Only stores the services; nothing listens until Start is called.
    /// </summary>
    public IxronexPipeServer(ConfigService configSvc, TerminalSessionHistoryService history, IxronexFileService ixronexFileSvc)
    {
        _configSvc = configSvc;
        _history = history;
        _ixronexFileSvc = ixronexFileSvc;
    }

    /// <summary>背景啟動 listener loop。已 Start 過則先停掉舊的再重啟。</summary>
    public void Start()
    {
        // A disposed server never restarts.
        if (_disposed) return;
        // Cancels any earlier loop so only one accept loop owns the pipe name.
        Stop();

        _cts = new CancellationTokenSource();
        // Fire-and-forget: the loop runs until the token is cancelled, and errors inside it are
        // logged there.
        _ = AcceptLoopAsync(_cts.Token);
        LogService.Log("IxronexPipeServer", "listening on \\\\.\\pipe\\" + PipeName);
    }

    public void Stop()
    {
        // Cancelling ends the pending WaitForConnectionAsync and every client's read loop, because
        // they all received this token.
        _cts?.Cancel();
        _cts = null;
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // A fresh instance each pass; after a client connects it belongs to
                // HandleClientAsync, which disposes it.
                pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    MaxInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

                await pipe.WaitForConnectionAsync(ct);
                // 不 await:讓 client 跑並行 task,loop 立刻回去 accept 下一條
                _ = HandleClientAsync(pipe, ct);
            }
            catch (OperationCanceledException)
            {
                // The pipe never connected, so nobody else will dispose it.
                pipe?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                pipe?.Dispose();
                LogService.Error("IxronexPipeServer.Accept", ex);
                // Back-off keeps a repeating failure, such as all instances being busy, from
                // spinning the loop.
                await Task.Delay(2000, ct).ConfigureAwait(false);
            }
        }

        LogService.Log("IxronexPipeServer", "stopped");
    }

    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        // Disposing here closes the client's end whether the loop ends by disconnect, bad frame or
        // exception.
        using (pipe)
        {
            try
            {
                while (pipe.IsConnected && !ct.IsCancellationRequested)
                {
                    using var doc = await ReadFrameAsync(pipe, ct);
                    // A null frame is also returned for an out-of-range length, so that case also
                    // ends the connection.
                    if (doc is null) break; // 對方關閉

                    // Handler errors become error replies inside DispatchAsync, so one bad request
                    // does not drop the client.
                    var responseJson = await DispatchAsync(doc);
                    await WriteFrameAsync(pipe, responseJson, ct);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Malformed JSON thrown by JsonDocument.Parse lands here and ends this client's
                // connection.
                LogService.Error("IxronexPipeServer.Client", ex);
            }
        }
    }

    // ---------- framing ----------

    private static async Task<JsonDocument?> ReadFrameAsync(Stream s, CancellationToken ct)
    {
        var lenBuf = new byte[4];
        if (!await ReadExactAsync(s, lenBuf, ct)) return null;
        // BitConverter uses host byte order, which matches WriteFrameAsync.
        int len = BitConverter.ToInt32(lenBuf, 0);
        // Rejects a zero, negative or over 8 MiB (8,388,608 bytes) length before allocating the
        // body.
        if (len <= 0 || len > 8 * 1024 * 1024) return null; // 8 MB sanity cap

        var body = new byte[len];
        if (!await ReadExactAsync(s, body, ct)) return null;

        return JsonDocument.Parse(body);
    }

    private static async Task WriteFrameAsync(Stream s, string json, CancellationToken ct)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        // The 4-byte prefix counts UTF-8 bytes, not characters; for example, "é" is 2 bytes.
        var lenBuf = BitConverter.GetBytes(payload.Length);
        await s.WriteAsync(lenBuf, ct);
        await s.WriteAsync(payload, ct);
        // Flushing pushes the whole frame to the client before the next read.
        await s.FlushAsync(ct);
    }

    /// <summary>
    /// Loops because ReadAsync may return fewer bytes than requested; returns false if the stream
    /// ends first, for example when a client disconnects mid-frame.
    /// </summary>
    private static async Task<bool> ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int total = 0;
        while (total < buf.Length)
        {
            int n = await s.ReadAsync(buf.AsMemory(total), ct);
            if (n == 0) return false;
            total += n;
        }
        return true;
    }

    // ---------- dispatch ----------

    private async Task<string> DispatchAsync(JsonDocument doc)
    {
        var root = doc.RootElement;
        // A missing id is echoed back as 0, and a missing method becomes "", which hits the
        // unknown-method error.
        int id = root.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
        string method = root.TryGetProperty("method", out var m) ? m.GetString() ?? "" : "";

        try
        {
            // Each handler's exception message becomes the "error" field; a null result is omitted
            // by JsonOpts.
            object? result = method switch
            {
                "Ping" => Ping(),
                "ShowMainWindow" => ShowMainWindow(root),
                "GetAllTerminals" => await GetAllTerminalsAsync(),
                "GetDesktops" => await GetDesktopsAsync(),
                "GetProjects" => GetProjects(),
                "GetRepos" => GetRepos(),
                "GetTerminalHistory" => GetTerminalHistory(root),
                "GetTerminalHistoryDetail" => GetTerminalHistoryDetail(root),
                "AddScript" => AddScript(root),
                _ => throw new InvalidOperationException($"Unknown method: {method}"),
            };

            return Serialize(new
            {
                v = 1,
                id,
                result,
            });
        }
        catch (Exception ex)
        {
            return Serialize(new
            {
                v = 1,
                id,
                error = ex.Message,
            });
        }
    }

    /// <summary>
    /// Lets a client check that the process behind the pipe is alive and whether it has restarted
    /// since the last check.
    /// </summary>
    private static object Ping()
    {
        int pid = Environment.ProcessId;
        var started = Process.GetCurrentProcess().StartTime.ToUniversalTime();
        return new { pid, startTime = started.ToString("O") };
    }

    private static object ShowMainWindow(JsonElement root)
    {
        // param { desktopId: "..." }
        string? desktopId = null;
        // The desktopId param is optional; without it subscribers receive null.
        if (root.TryGetProperty("params", out var p)
            && p.TryGetProperty("desktopId", out var d))
        {
            desktopId = d.GetString();
        }
        // Returns ok even with no subscriber, because firing the event is the whole action.
        ShowMainWindowRequested?.Invoke(desktopId);
        return new { ok = true };
    }

    /// <summary>託管 callback:Ixronex Pipe 收到 ShowMainWindow 時 fire,由 UI 端訂閱此 event 切桌面 + 拉主視窗。
    /// 用 static event 而非直接耦合 main window,因為 IxronexPipeServer 是 bg service、不該認識 UI。</summary>
    public static event Action<string?>? ShowMainWindowRequested;

    /// <summary>
    /// Returns every terminal plus the distinct desktops they sit on, all stamped with one shared
    /// asOf time.
    /// </summary>
    private async Task<object> GetAllTerminalsAsync()
    {
        // 先撈再算 now,避免 await 期間 state 已掉出 StateGrace 導致 summary 算不到 working 但 item 還在
        var infos = await TerminalMonitorService.GetDesktopTerminalsSafe();
        var now = DateTime.UtcNow;

        // Desktop name comes from the group's first terminal; desktops with no terminals do not
        // appear.
        var desktops = infos
            .GroupBy(t => t.DesktopId)
            .Select(g => new
            {
                id = g.Key,
                name = g.First().DesktopName,
            })
            .ToArray();

        var terminals = infos.Select(t =>
        {
            // Compacting counts as working for timing; WaitingQuestion counts as waiting for
            // approval.
            bool isWorking = t.ClaudeState is ClaudeTabState.Working or ClaudeTabState.Compacting;
            bool isWaitingApproval = t.ClaudeState is ClaudeTabState.WaitingApproval or ClaudeTabState.WaitingQuestion;
            // Whole seconds since StateAt, only for working tabs; for example, a tab working for
            // 90.7 s gives 90, and an idle tab gives 0.
            var elapsed = isWorking && t.StateAt is not null
                ? (int)(now - t.StateAt.Value).TotalSeconds
                : 0;

            return new
            {
                tabId = string.IsNullOrEmpty(t.TabId) ? null : t.TabId,
                desktopId = t.DesktopId,
                desktopName = t.DesktopName,
                instanceId = string.IsNullOrEmpty(t.InstanceId) ? null : t.InstanceId,
                state = t.ClaudeState.ToString(),
                stateAge = elapsed,
                stateSince = isWorking && t.StateAt is not null ? t.StateAt.Value.ToString("O") : null,
                stateApprovalSince = isWaitingApproval && t.StateAt is not null ? t.StateAt.Value.ToString("O") : null,
                lastSeenAt = now.ToString("O"),
                deltaMs = elapsed,
                repo = string.IsNullOrEmpty(t.Repo) ? null : t.Repo,
                project = ProjectFromRepo(t.Repo),
                windowTitle = t.BaseTitle,
                psPid = t.PsPid > 0 ? (int?)t.PsPid : null,
                wtPid = t.WtPid > 0 ? (int?)t.WtPid : null,
                ixronexOwned = t.IxronexOwned,
            };
        }).ToArray();

        return new
        {
            desktops,
            terminals,
            asOf = now.ToString("O"),
        };
    }

    /// <summary>
    /// Terminal count is distinct WtHwndHex values per desktop, so several tabs in one window count
    /// once; working count includes only Working, not Compacting.
    /// </summary>
    private async Task<object> GetDesktopsAsync()
    {
        var infos = await TerminalMonitorService.GetDesktopTerminalsSafe();
        return new
        {
            desktops = infos
                .GroupBy(t => t.DesktopId)
                .Select(g => new
                {
                    id = g.Key,
                    name = g.First().DesktopName,
                    terminalCount = g.Select(t => t.WtHwndHex).Distinct().Count(),
                    workingCount = g.Count(t => t.ClaudeState == ClaudeTabState.Working),
                })
                .ToArray(),
        };
    }

    /// <summary>列出 ixronex.json repos（cmux / ixronex CLI 從 repoPath basename 反查 project）。</summary>
    private object GetProjects()
    {
        // Loads config on every request, so edits to ixronex.json show up without a restart.
        var data = _configSvc.LoadProjects();
        return new
        {
            projects = data.Projects.Select(p => new
            {
                name = p.Name,
                primaryRepoPath = p.PrimaryRepoPath,
                repoPaths = p.RepoPaths.ToArray(),
            }).ToArray(),
        };
    }

    /// <summary>列出所有 repos:ixronex.json 登記的 project 其 repoPaths（去重、不分大小寫）。</summary>
    private object GetRepos()
    {
        // Case-insensitive dedupe keeps the first spelling of a path that several projects share.
        var data = _configSvc.LoadProjects();
        var repoPaths = data.Projects
            .SelectMany(p => p.RepoPaths)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new
        {
            repos = repoPaths.Select(path =>
            {
                // Trailing separators are trimmed first, so "C:\src\foo\" still yields "foo".
                var name = Path.GetFileName(path.TrimEnd('/', '\\'));
                string branch;
                string status;
                try
                {
                    branch = GitService.GetCurrentBranch(path);
                    // Git runs synchronously for each repo in turn, so the reply waits for all of
                    // them.
                    var (ok, output) = GitService.GitStatusPorcelain(path);
                    // ok=false 通常表示不是 git repo / git 跳出錯;ok=true 但 output 空 = clean
                    status = ok && string.IsNullOrWhiteSpace(output) ? "clean" : "modified";
                }
                catch
                {
                    branch = "";
                    // Any exception from either git call marks the repo unknown with an empty
                    // branch.
                    status = "unknown";
                }
                return new { name, path, branch, status };
            }).ToArray(),
        };
    }

    private object GetTerminalHistory(JsonElement root)
    {
        int limit = 50;
        if (root.TryGetProperty("params", out var p)
            && p.TryGetProperty("limit", out var l)
            && l.TryGetInt32(out var parsed))
        {
            // A non-integer limit keeps 50; integer values are clamped, so 0 becomes 1 and 1000
            // becomes 500.
            limit = Math.Clamp(parsed, 1, 500);
        }

        var rows = _history.GetHistory(limit);
        return new
        {
            entries = rows.Select(r => new
            {
                tabId = r.TabId,
                psPid = r.PsPid > 0 ? (int?)r.PsPid : null,
                instanceId = string.IsNullOrEmpty(r.InstanceId) ? null : r.InstanceId,
                desktopName = string.IsNullOrEmpty(r.DesktopName) ? null : r.DesktopName,
                repo = string.IsNullOrEmpty(r.Repo) ? null : r.Repo,
                firstTitle = r.FirstTitle,
                lastTitle = r.LastTitle,
                lastState = r.LastState,
                createdAt = r.CreatedAtUtc.ToString("O"),
                lastActivity = r.LastActivityUtc.ToString("O"),
                eventCount = r.Events.Count,
            }).ToArray(),
            asOf = DateTime.UtcNow.ToString("O"),
        };
    }

    /// <summary>
    /// Unlike the list, this passes empty strings through as-is and includes every event.
    /// </summary>
    private object GetTerminalHistoryDetail(JsonElement root)
    {
        string? tabId = null;
        if (root.TryGetProperty("params", out var p)
            && p.TryGetProperty("tabId", out var t))
        {
            tabId = t.GetString();
        }
        // A missing, null or empty tabId is rejected before any lookup.
        if (string.IsNullOrEmpty(tabId))
            throw new ArgumentException("params.tabId is required");

        // An unknown tab returns an error reply through DispatchAsync's catch.
        var row = _history.GetByTabId(tabId)
                  ?? throw new KeyNotFoundException($"Tab not found: {tabId}");

        return new
        {
            tabId = row.TabId,
            psPid = row.PsPid > 0 ? (int?)row.PsPid : null,
            instanceId = row.InstanceId,
            desktopName = row.DesktopName,
            repo = row.Repo,
            firstTitle = row.FirstTitle,
            lastTitle = row.LastTitle,
            lastState = row.LastState,
            createdAt = row.CreatedAtUtc.ToString("O"),
            lastActivity = row.LastActivityUtc.ToString("O"),
            events = row.Events.Select(e => new
            {
                at = e.AtUtc.ToString("O"),
                type = e.EventType,
                title = e.Title,
                state = e.State,
            }).ToArray(),
        };
    }

    private object AddScript(JsonElement root)
    {
        if (!root.TryGetProperty("params", out var p))
            throw new ArgumentException("params required");
        var repoPath = p.TryGetProperty("repoPath", out var rp) ? rp.GetString() ?? "" : "";
        // The directory must already exist on disk; an empty path is rejected too.
        if (string.IsNullOrEmpty(repoPath) || !Directory.Exists(repoPath))
            throw new ArgumentException($"repoPath not found: {repoPath}");
        var name = p.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
        var cmd = p.TryGetProperty("cmd", out var cm) ? cm.GetString() ?? "" : "";
        var memo = p.TryGetProperty("memo", out var me) ? me.GetString() : null;
        var shell = p.TryGetProperty("shell", out var sh) ? sh.GetString() : null;

        // Missing name or cmd become "", and a whitespace-only memo is stored as null.
        var script = new IxronexFileScript { Name = name, Cmd = cmd, Memo = string.IsNullOrWhiteSpace(memo) ? null : memo, Shell = shell };
        var err = _ixronexFileSvc.AddScript(repoPath, script);
        // The service reports failure by returning a message, which becomes the reply's error.
        if (err is not null) throw new InvalidOperationException(err);

        // ixronex.json 改寫切 RepoScriptsChanged（GUI MainVm 自動刷新）
        RepoScriptsChanged?.Invoke(repoPath);

        // Id is read from the script after the service call.
        return new { repoPath, id = script.Id, name };
    }

    /// <summary>
    /// Splits only on '/', so "org/app" gives "app", while a path using only backslashes is
    /// returned whole.
    /// </summary>
    private static string? ProjectFromRepo(string? repo)
    {
        if (string.IsNullOrEmpty(repo)) return null;
        int idx = repo.LastIndexOf('/');
        return idx >= 0 ? repo[(idx + 1)..] : repo;
    }

    private static string Serialize(object obj) => JsonSerializer.Serialize(obj, JsonOpts);

    /// <summary>
    /// Safe to call twice; after this, Start does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
