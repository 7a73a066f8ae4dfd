using System.Collections.Immutable;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Ixronex.Models;
using Ixronex.Shared;

namespace Ixronex.Services;

/// <summary>
/// Tells the server what this device is doing: a heartbeat with the stats tile, the working
/// context (repos, commits, branch, project), terminal tabs, events, finished work batches,
/// automatic terminal captures and the offline signal. Payloads are the shared DTOs
/// (SnapshotDto, TabSnapshot, IxronexEvent). Local paths never leave the device: repos go out by
/// their key. A 401 raises OnAuthFailed once until the token is replaced.
/// </summary>
public sealed class IxronexContextService
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SnapshotInterval = TimeSpan.FromSeconds(60);
    /// <summary>An unchanged desktop snapshot is sent again after this long, so the server never goes stale.</summary>
    private static readonly TimeSpan DesktopResendInterval = TimeSpan.FromSeconds(60);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly object _gate = new();
    /// <summary>One id per app run, so the server can tell a restart from the same run.</summary>
    private readonly string _sessionId = Guid.NewGuid().ToString("N");

    private volatile string? _serverUrl;
    private volatile string? _token;
    /// <summary>1 while a refresh started by OnAuthFailed is under way.</summary>
    private int _authRefreshing;

    private string _deviceId = "";
    private string _deviceName = "";
    private string _appVersion = "";
    private string _shortId = "";
    private string _workspaceName = "";
    private string _desktopName = "";

    private List<string> _repoPaths = new();
    private List<string> _recentCommits = new();
    private string _branch = "";
    private string _project = "";
    private ContextStats? _stats;

    private AllTerminalStore? _store;
    private Func<IReadOnlyList<RepoMonitorService.RepoDescriptor>>? _repoDescriptors;
    private DisplayTopologyService? _topology;

    private Timer? _heartbeatTimer;
    private Timer? _snapshotTimer;
    private string? _lastTerminalSignature;
    private string? _lastDesktopSignature;
    private DateTime _lastDesktopSentUtc = DateTime.MinValue;

    /// <summary>Statistics of the stats tile, sent with each heartbeat.</summary>
    private sealed record ContextStats(int Active, int Terminals, int RunMinutes, int Runs,
        DateTime? OldestRunStartedAtUtc, DateTime? LatestRunStartedAtUtc, int OpenRuns);

    private sealed record HeartbeatPayload(SnapshotDto Snapshot, ContextStats? Stats);

    private sealed record DesktopSnapshotPayload(SnapshotDto Snapshot, List<string>? Displays);

    /// <summary>Friendly device name from SetDeviceIdentity; empty until then.</summary>
    public string DeviceName => _deviceName;

    /// <summary>Raised on the first 401; again only after Configure or ResetAuthRefreshing.</summary>
    public Action? OnAuthFailed { get; set; }

    /// <summary>Sets the server and bearer token for every later request and re-arms OnAuthFailed.</summary>
    public void Configure(string? serverUrl, string? token)
    {
        _serverUrl = serverUrl?.TrimEnd('/');
        _token = token;
        Interlocked.Exchange(ref _authRefreshing, 0);
    }

    public void TriggerImmediateHeartbeat() => _ = SendHeartbeatAsync();

    /// <summary>Lets the next 401 raise OnAuthFailed again, after a refresh that gave up.</summary>
    public void ResetAuthRefreshing() => Interlocked.Exchange(ref _authRefreshing, 0);

    public void SetDeviceIdentity(string deviceId, string deviceName, string appVersion)
    {
        lock (_gate)
        {
            _deviceId = deviceId ?? "";
            _deviceName = deviceName ?? "";
            _appVersion = appVersion ?? "";
        }
    }

    /// <summary>The store whose running terminals go into the periodic context snapshot.</summary>
    public void SetAllTerminalStore(AllTerminalStore store) => _store = store;

    /// <summary>Instance fields of the snapshot: the short machine id, workspace and desktop name.</summary>
    public void SetInstanceInfo(string ixronexShortId, string workspaceName, string desktopName)
    {
        lock (_gate)
        {
            _shortId = ixronexShortId ?? "";
            _workspaceName = workspaceName ?? "";
            _desktopName = desktopName ?? "";
        }
    }

    /// <summary>The repo list that GetRepoKey maps paths through; called again on every lookup.</summary>
    public void SetRepoDescriptorProvider(Func<IReadOnlyList<RepoMonitorService.RepoDescriptor>> provider)
        => _repoDescriptors = provider;

    /// <summary>The display reader whose displays go with the desktop snapshot.</summary>
    public void SetDisplayTopology(DisplayTopologyService topology) => _topology = topology;

    /// <summary>Starts the periodic context snapshot; later calls (other windows) change nothing.</summary>
    public void StartSnapshotTimer()
    {
        lock (_gate)
            _snapshotTimer ??= new Timer(_ => _ = SendSnapshotAsync(), null, SnapshotInterval, SnapshotInterval);
    }

    /// <summary>Starts the heartbeat, first beat at once; later calls change nothing.</summary>
    public void StartHeartbeatTimer()
    {
        lock (_gate)
            _heartbeatTimer ??= new Timer(_ => _ = SendHeartbeatAsync(), null, TimeSpan.Zero, HeartbeatInterval);
    }

    /// <summary>
    /// The server key of a local repo: the key of its repo descriptor, or else its folder name in
    /// lower case, the same rule the descriptors use.
    /// </summary>
    public string GetRepoKey(string path) => RepoKey(path, RepoDescriptors());

    private static string RepoKey(string path, IReadOnlyList<RepoMonitorService.RepoDescriptor> descriptors)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var match = descriptors.FirstOrDefault(d =>
            string.Equals(d.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                trimmed, StringComparison.OrdinalIgnoreCase));
        return match?.Key ?? Path.GetFileName(trimmed).ToLowerInvariant();
    }

    /// <summary>The provider's current list; empty when none is set or it fails.</summary>
    private IReadOnlyList<RepoMonitorService.RepoDescriptor> RepoDescriptors()
    {
        try
        {
            return _repoDescriptors?.Invoke() ?? Array.Empty<RepoMonitorService.RepoDescriptor>();
        }
        catch (Exception ex)
        {
            LogService.Error("Context.RepoDescriptors", ex);
            return Array.Empty<RepoMonitorService.RepoDescriptor>();
        }
    }

    /// <summary>Stores the stats tile values; a change sends a heartbeat at once.</summary>
    public void UpdateStats(int active, int terminals, int runMinutes, int runs,
        DateTime? oldestRun, DateTime? latestRun, int openRuns)
    {
        var stats = new ContextStats(active, terminals, runMinutes, runs, oldestRun, latestRun, openRuns);
        lock (_gate)
        {
            if (stats == _stats) return;
            _stats = stats;
        }
        TriggerImmediateHeartbeat();
    }

    /// <summary>Stores the working context of the selected project and sends the snapshot.</summary>
    public void UpdateContext(IEnumerable<string> paths, List<string> commits, string branch, string project)
    {
        lock (_gate)
        {
            _repoPaths = paths.ToList();
            _recentCommits = commits.ToList();
            _branch = branch ?? "";
            _project = project ?? "";
        }
        _ = SendSnapshotAsync();
    }

    /// <summary>Sends the monitored terminal tabs when they differ from the last ones sent.</summary>
    public void SendTerminalStatus(IReadOnlyList<TerminalTab> tabs)
    {
        var list = tabs.Select(t => new TabSnapshot
        {
            Title = t.Title,
            Project = t.Project,
            State = StateWord(t.ClaudeState),
            Tail = string.IsNullOrEmpty(t.Tail) ? null : t.Tail,
            StartedAt = t.StartedAt?.ToUniversalTime().ToString("O"),
            FinishedAt = t.FinishedAt?.ToUniversalTime().ToString("O"),
        }).ToList();
        var signature = JsonSerializer.Serialize(list, Json);
        lock (_gate)
        {
            if (signature == _lastTerminalSignature) return;
            _lastTerminalSignature = signature;
        }
        _ = PostAsync("/api/v1/context/terminals", BuildSnapshot(list, withContext: false));
    }

    /// <summary>
    /// Sends every running terminal of the device with the displays; an unchanged set goes out
    /// again only after DesktopResendInterval.
    /// </summary>
    public void SendDesktopSnapshot(ImmutableArray<TerminalSession> sessions)
    {
        var tabs = SessionTabs(sessions);
        var signature = JsonSerializer.Serialize(tabs, Json);
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            if (signature == _lastDesktopSignature && now - _lastDesktopSentUtc < DesktopResendInterval) return;
            _lastDesktopSignature = signature;
            _lastDesktopSentUtc = now;
        }
        _ = PostAsync("/api/v1/context/desktop", new DesktopSnapshotPayload(BuildSnapshot(tabs, withContext: false), Displays()));
    }

    /// <summary>
    /// Sends one event (EventTypes) with the caller's meta plus this device; not awaited by callers.
    /// </summary>
    public void Emit(string type, string projectKey, string summary, Dictionary<string, string>? meta = null)
    {
        string deviceId, deviceName;
        lock (_gate) { deviceId = _deviceId; deviceName = _deviceName; }
        var eventMeta = new Dictionary<string, string>(meta ?? new Dictionary<string, string>())
        {
            ["device_id"] = deviceId,
            ["device_name"] = deviceName,
        };
        var evt = new IxronexEvent
        {
            Type = type,
            ProjectKey = projectKey ?? "",
            Summary = summary ?? "",
            Meta = eventMeta,
        };
        _ = PostAsync("/api/v1/events", evt);
    }

    /// <summary>Tells the server that this workspace has gone offline.</summary>
    public async Task SendOfflineAsync()
    {
        string deviceId, shortId;
        lock (_gate) { deviceId = _deviceId; shortId = _shortId; }
        await PostAsync("/api/v1/context/offline",
            new { DeviceId = deviceId, SessionId = _sessionId, IxronexShortId = shortId });
    }

    /// <summary>Reports a finished work batch; the server notifies the devices that asked for it.</summary>
    public async Task SendWorkFinishedAsync(WorkBatch batch)
    {
        var deviceName = string.IsNullOrEmpty(_deviceName) ? Environment.MachineName : _deviceName;
        await PostAsync("/api/v1/notifications/work-finished", new
        {
            batch.BatchId,
            DeviceName = deviceName,
            StartedAt = batch.StartedUtc,
            EndedAt = batch.EndedUtc,
            batch.ShellSeen,
            Tabs = batch.Tabs.Select(t => new { t.Title, t.Repo }).ToList(),
        });
    }

    /// <summary>
    /// Uploads the outcome of one automatic terminal read, keyed by tab and run id; the text goes
    /// only with a captured read. True when the server took it.
    /// </summary>
    public Task<bool> UploadAutomaticTerminalCaptureAsync(TerminalCaptureIntent intent, TerminalReadResult result)
    {
        string deviceId, deviceName;
        lock (_gate) { deviceId = _deviceId; deviceName = _deviceName; }
        return PostAsync("/api/v1/terminals/captures", new
        {
            intent.TabId,
            intent.RunId,
            Phase = intent.Phase.ToString().ToLowerInvariant(),
            intent.Kind,
            intent.BaseTitle,
            Status = result.Status.ToString(),
            result.Reason,
            Content = result.IsCaptured ? result.Content : null,
            CapturedAt = result.IsCaptured ? result.CapturedAtUtc.ToUniversalTime() : (DateTime?)null,
            DeviceId = deviceId,
            DeviceName = deviceName,
        });
    }

    private async Task SendHeartbeatAsync()
    {
        ContextStats? stats;
        lock (_gate) stats = _stats;
        await PostAsync("/api/v1/context/heartbeat", new HeartbeatPayload(BuildSnapshot(null, withContext: false), stats));
    }

    private async Task SendSnapshotAsync()
    {
        var store = _store;
        await PostAsync("/api/v1/context/snapshot",
            BuildSnapshot(store == null ? null : SessionTabs(store.Current), withContext: true));
    }

    /// <summary>
    /// The identity part is always filled; the context part (repos by key, commits, branch,
    /// project) only for the context snapshot. Null tabs mean "no tab data", as SnapshotDto says.
    /// </summary>
    private SnapshotDto BuildSnapshot(List<TabSnapshot>? tabs, bool withContext)
    {
        var repoKeys = new List<string>();
        if (withContext)
        {
            List<string> paths;
            lock (_gate) paths = _repoPaths.ToList();
            var descriptors = RepoDescriptors();
            repoKeys = paths.Select(p => RepoKey(p, descriptors)).Where(k => k.Length > 0).Distinct().ToList();
        }
        lock (_gate)
        {
            return new SnapshotDto
            {
                ActiveRepos = repoKeys,
                RecentCommits = withContext ? _recentCommits.ToList() : new List<string>(),
                CurrentBranch = withContext ? _branch : "",
                ActiveProject = _project,
                CapturedAt = DateTimeOffset.UtcNow,
                DeviceId = _deviceId,
                DeviceName = _deviceName,
                AppVersion = _appVersion,
                WorkspaceName = _workspaceName,
                SessionId = _sessionId,
                IxronexShortId = _shortId,
                DesktopName = _desktopName,
                Tabs = tabs,
            };
        }
    }

    private static List<TabSnapshot> SessionTabs(ImmutableArray<TerminalSession> sessions)
        => sessions.Where(s => s.IsRunning).Select(s => new TabSnapshot
        {
            Title = s.BaseTitle,
            Project = s.Repo,
            State = s.Activity.ToString().ToLowerInvariant(),
            StartedAt = s.StartedAtUtc?.ToString("O"),
            FinishedAt = s.FinishedAtUtc?.ToString("O"),
        }).ToList();

    /// <summary>A tab state as the server's state word: "working", "done", "asking"…; no state is "idle".</summary>
    private static string StateWord(ClaudeTabState state)
        => state == ClaudeTabState.None ? "idle" : state.ToString().ToLowerInvariant();

    /// <summary>Names of the active displays, or null while the last topology read was inconclusive.</summary>
    private List<string>? Displays()
    {
        var topology = _topology;
        if (topology == null || topology.LastReadInconclusive) return null;
        return topology.Current.Select(d => d.Name).ToList();
    }

    /// <summary>
    /// Posts one JSON body with the bearer token. False when unconfigured, on any failure, or on a
    /// 401, which also raises OnAuthFailed unless a refresh is already under way.
    /// </summary>
    private async Task<bool> PostAsync(string path, object body)
    {
        var serverUrl = _serverUrl;
        var token = _token;
        if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(token)) return false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, serverUrl + path)
            {
                Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json), Encoding.UTF8, "application/json"),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                LogService.LogOnChange("Context", "post.401", $"401 {path}");
                if (Interlocked.CompareExchange(ref _authRefreshing, 1, 0) == 0)
                    OnAuthFailed?.Invoke();
                return false;
            }
            if (!resp.IsSuccessStatusCode)
            {
                LogService.LogOnChange("Context", "post.status:" + path, $"{path} 응답 {(int)resp.StatusCode}");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            LogService.LogOnChange("Context", "post.error:" + path, $"{path} 실패: {ex.GetType().Name} {ex.Message}");
            return false;
        }
    }
}
