/*
 * Tracks which repos each open window cares about, and passes the union of all windows' repos to
 * the GitCoordinator as its watch set while re-raising the coordinator's status events.
 * Server-side repo names are mapped to local paths through two lookup tables: one built from
 * registered windows' remote URLs, and one built in the background from every repo in
 * projects.json. Push events and launch requests are resolved through these tables. Start uses the
 * SSE stream plus a push-job poller when GitIxronex is configured, unrestricted and has a token;
 * otherwise it runs a 600-second local refresh timer, and a dropped SSE connection switches to a
 * 60-second timer until it reconnects. The registry and both maps are guarded by _lock, and
 * coordinator calls are made after the lock is released.
 */
using System.IO;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// 리네임된 RepoMonitor 진입점. 창별 RepoInterest 등록 + Coordinator 중계 + SSE/poller 제어.
/// </summary>
public sealed class RepoMonitorService : IDisposable
{
    private readonly GitCoordinator _coordinator;
    private readonly GitIxronexService _gitIxronex;
    private readonly ConfigService _config;

    /// <summary>
    /// _sse and _poller are set only by StartInternal and cleared by StopInternal;
    /// _fallbackPollTimer exists only while fallback polling runs; _started makes a second Start
    /// call a no-op until Restart clears it.
    /// </summary>
    private SseNotificationService? _sse;
    private PushJobPollerService? _poller;
    private Timer? _fallbackPollTimer;
    private bool _started;

    public event Action<string, RepoGitStatus>? RepoStatusChanged;
    public event Action<string>? RepoRefreshStarted;
    public event Action<bool>? SseConnectionChanged;
    public event Action<SseTerminalCommandEvent>? TerminalCommandRequested;
    public event Action<SseTerminalCreateEvent>? TerminalCreateRequested;
    public event Action<SseWorkFinishedEvent>? WorkFinishedReceived;

    // MARK: - Session launch path resolution

    /// <summary>
    /// Ixronex repo 이름(예: "Ixronex")으로 실행 경로를 조회.
    /// 우선순위: 1) projects.json RepoPaths (repoName == Key 매칭),
    /// 2) Start 시 등록된 GitCoordinator watched repos,
    /// 3) 수동 스캔 폴백.
    /// </summary>
    public string? ResolveRepoPathForLaunch(string repoName)
    {
        // A blank name cannot match any path, so it returns null before projects.json is read.
        if (string.IsNullOrWhiteSpace(repoName)) return null;

        // 1) RepoDescriptor Key 매칭 (서버 이름 "Ixronex"가 projects.json path 파일명과 매칭)
        try
        {
            // Step 1 compares against descriptor keys, and a key gets a "~hash" suffix when
            // several paths share a file name, so a plain name matches here only when its file
            // name is unique across projects.json.
            var cfg = _config.LoadProjects();
            var match = BuildRepoDescriptors(cfg).FirstOrDefault(d =>
                string.Equals(d.Key, repoName, StringComparison.OrdinalIgnoreCase));
            if (match is not null && Directory.Exists(match.Path))
                return match.Path;
        }
        catch { /* ignore */ }

        // 2) GitCoordinator watched repos (remote URL 기반 또는 dirname)
        var local = ResolveLocalPath(repoName);
        // Step 2 checks the live name map, then the configured name map, then the watched paths by
        // directory name.
        if (!string.IsNullOrEmpty(local)) return local;

        // 3) 수동 스캔 폴백: projects.json RepoPaths 전체에서 파일명 매칭
        try
        {
            // Unlike step 1, this returns the first matching path in config order even when names
            // collide: with "C:\a\Ixronex" and "D:\b\Ixronex" both present, step 1 sees only
            // suffixed keys, so this step returns "C:\a\Ixronex".
            var cfg = _config.LoadProjects();
            return cfg.Projects
                .SelectMany(p => p.RepoPaths)
                .Where(p => !string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
                .FirstOrDefault(p =>
                    string.Equals(Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                        repoName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // A failure while loading or scanning the config is reported as "no path" instead of
            // being thrown to the caller.
            return null;
        }
    }

    /// <summary>
    /// projects.json 전체에서 감시 descriptor 목록을 빌드.
    /// 대소문자 무시 중복 제거 후, 파일명 충돌 시에만 해시 접미사 부여.
    /// UI와 런타임이 동일 결과를 보도록 공개 정적 메서드로 노출.
    /// </summary>
    public static List<RepoDescriptor> BuildRepoDescriptors(ProjectsConfig cfg)
    {
        // Trailing separators are removed before the case-insensitive Distinct, so "C:\r\" and
        // "c:\R" collapse into one entry; paths that no longer exist are dropped after that.
        var allPaths = cfg.Projects
            .SelectMany(p => p.RepoPaths)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists)
            .ToList();

        // Groups are keyed by the lower-cased final directory name, so two repos whose folders
        // differ only by case still collide and both get suffixes.
        var groups = allPaths.GroupBy(p => Path.GetFileName(p).ToLowerInvariant(), StringComparer.Ordinal);
        var result = new List<RepoDescriptor>();
        foreach (var group in groups)
        {
            // A path whose file name is empty cannot form a key and is skipped.
            if (string.IsNullOrEmpty(group.Key)) continue;
            var items = group.ToList();
            foreach (var path in items)
            {
                // A single "D:\x\Repo" gets key "repo"; two folders named Repo each get "repo~"
                // plus six hex characters from their own path hash, which keeps the keys distinct
                // and stable between runs. DisplayName keeps the folder's original casing.
                var key = items.Count == 1 ? group.Key : group.Key + "~" + PathHash6(path);
                result.Add(new RepoDescriptor(key, Path.GetFileName(path), path));
            }
        }
        // The ordinal sort on Key gives the UI and the runtime the same order for the same config.
        return result.OrderBy(d => d.Key, StringComparer.Ordinal).ToList();
    }

    private static string PathHash6(string path)
    {
        // The path is lower-cased before hashing, so a change in path casing keeps the same
        // suffix; six hex characters give 24 bits.
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
        return Convert.ToHexString(bytes)[..6].ToLowerInvariant();
    }

    /// <summary>감시 시작 대상이 되는 레포 한 건 (runtime 경로와 UI 표시 경로가 공유).</summary>
    public sealed record RepoDescriptor(string Key, string DisplayName, string Path);

    /// <summary>
    /// Set by the SSE connection callback and reset to false by StopInternal.
    /// </summary>
    public bool IsSseConnected { get; private set; }

    // MARK: - Window interest registry

    private readonly object _lock = new();
    /// <summary>
    /// Window id maps to that window's repo list and its currently visible paths.
    /// </summary>
    private readonly Dictionary<string, WindowInterest> _interests = new(StringComparer.Ordinal);
    /// <summary>
    /// Both maps translate a server repo name into a local path, case-insensitively. This one comes
    /// from registered windows; the configured map comes from projects.json and is only consulted
    /// when this one has no entry.
    /// </summary>
    private readonly Dictionary<string, string> _ixronexNameToPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _configuredIxronexNameToPath = new(StringComparer.OrdinalIgnoreCase);

    public RepoMonitorService(GitCoordinator coordinator, GitIxronexService gitIxronex, ConfigService config)
    {
        _coordinator = coordinator;
        _gitIxronex = gitIxronex;
        _config = config;

        // These forwarding handlers stay attached for the object's lifetime.
        _coordinator.RepoStatusChanged += (path, status) => RepoStatusChanged?.Invoke(path, status);
        _coordinator.RepoRefreshStarted += path => RepoRefreshStarted?.Invoke(path);
        // ProjectsChanged is static, so Dispose must remove this handler, or the event keeps this
        // instance reachable.
        ConfigService.ProjectsChanged += OnProjectsChangedRebuildMap;
    }

    private void OnProjectsChangedRebuildMap()
    {
        // 오프-스레드: GetRemoteUrl(LibGit2) 호출이 ProjectsChanged 구독자(Load/UI)를 차단 방지
        _ = Task.Run(RebuildConfiguredNameMap);
    }

    // MARK: - Interest

    /// <summary>창이 열리거나 레포 목록이 바뀔 때 호출. 레포 집합 = floor.</summary>
    public void RegisterInterest(string windowId, IReadOnlyList<RepoInterest> repos)
    {
        HashSet<string> newPaths;
        // The window's repo list is replaced, but its visible set is carried over, so
        // re-registering does not reset scroll visibility.
        lock (_lock)
        {
            var prevPaths = _interests.TryGetValue(windowId, out var prev)
                ? prev.Repos.Select(r => r.Path).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>();
            _interests[windowId] = new WindowInterest(repos, prev?.VisiblePaths ?? new());
            RebuildIxronexNameMap_Locked();
            // Only paths missing from this window's previous list count as new. For example,
            // registering [A, B] after [A] yields {B}, and re-registering the same list yields
            // nothing to fetch.
            newPaths = repos.Select(r => r.Path).Where(p => !prevPaths.Contains(p)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        // Called outside the lock because ReconcileAgents takes _lock itself before calling the
        // coordinator.
        ReconcileAgents();

        if (newPaths.Count > 0)
            ScheduleNewRepoFetches(newPaths.ToList());
    }

    /// <summary>스크롤/포커스 변경 시 호출 — 특정 레포를 Visible 레인에 올림.</summary>
    public void UpdateVisibleRepos(string windowId, IReadOnlyList<string> visibleRepoPaths)
    {
        List<string> toFetch;
        lock (_lock)
        {
            // Visibility updates for a window that has not registered are ignored.
            if (!_interests.TryGetValue(windowId, out var interest)) return;
            var newVisible = new HashSet<string>(visibleRepoPaths, StringComparer.OrdinalIgnoreCase);
            // Only paths that just became visible are fetched, and EnqueueFetchIfStale still skips
            // any fetched in the last 30 seconds.
            toFetch = visibleRepoPaths.Where(p => !interest.VisiblePaths.Contains(p)).ToList();
            _interests[windowId] = interest with { VisiblePaths = newVisible };
        }

        foreach (var path in toFetch)
            EnqueueFetchIfStale(path, maxAgeSeconds: 30);
    }

    public void UnregisterWindow(string windowId)
    {
        lock (_lock)
        {
            // Dropping the window shrinks the union, and ReconcileAgents then passes the smaller
            // set to WatchRepos.
            _interests.Remove(windowId);
            RebuildIxronexNameMap_Locked();
        }
        ReconcileAgents();
    }

    public CachedRepoState? GetCachedState(string repoPath) => _coordinator.GetCachedState(repoPath);
    public DateTime? LastFetched(string repoPath) => _coordinator.LastFetched(repoPath);
    public bool IsRefreshing(string repoPath) => _coordinator.IsRefreshing(repoPath);

    public IReadOnlyList<RepoMonitorSnapshot> GetCurrentSnapshots()
    {
        // One snapshot per watched path; each GetEffectivePriority call takes _lock separately.
        return _coordinator.WatchedRepoPaths.Select(path => new RepoMonitorSnapshot(
            Path: path,
            State: _coordinator.GetCachedState(path),
            IsRefreshing: _coordinator.IsRefreshing(path),
            EffectivePriority: GetEffectivePriority(path)
        )).ToList();
    }

    public void RequestImmediateFetch(string repoPath) => _coordinator.RefreshWithFetch(repoPath);
    public void RefreshAllLocal() => _coordinator.RefreshAllLocal();
    public void RefreshAllWithFetch() => _coordinator.RefreshAllWithFetch();
    public void RefreshWithFetch(string path) => _coordinator.RefreshWithFetch(path);
    public void RefreshLocal(string path) => _coordinator.RefreshLocal(path);
    public Task<RepoGitStatus> GetStatusAsync(string repoPath, bool fetch = false, int timeoutMs = 30_000)
        => _coordinator.GetStatusAsync(repoPath, fetch, timeoutMs);
    /// <summary>
    /// Reads one repo's local status now, blocking: a watched repo through its agent, any other
    /// repo straight from git.
    /// </summary>
    public RepoGitStatus GetStatus(string repoPath)
        => _coordinator.GetStatusAsync(repoPath).GetAwaiter().GetResult() ?? new GitService().GetRepoStatus(repoPath);

    // MARK: - Start / Stop

    public void Start()
    {
        // The configured-name map is rebuilt on a worker thread, so lookups right after Start may
        // fall through to the live map or the dirname match.
        if (_started) return;
        _started = true;
        _ = Task.Run(RebuildConfiguredNameMap);
        StartInternal();
    }

    public void Restart()
    {
        // Services are torn down first and _started is cleared, so Start rebuilds them from the
        // current GitIxronex settings.
        StopInternal();
        _started = false;
        Start();
    }

    private void StartInternal()
    {
        // SSE needs configuration, no repository restriction and a non-empty token; failing any of
        // these selects fallback polling.
        if (_gitIxronex.IsConfigured && !_gitIxronex.IsRepositoryRestricted
            && !string.IsNullOrEmpty(_gitIxronex.ActiveToken))
        {
            _sse = new SseNotificationService(_gitIxronex);
            _sse.SetAuth(_gitIxronex.ActiveToken);
            _sse.OnRepoPush += OnSseRepoPush;
            _sse.OnPushJob += OnSsePushJob;
            _sse.OnTerminalCommand += evt => TerminalCommandRequested?.Invoke(evt);
            _sse.OnTerminalCreate += evt => TerminalCreateRequested?.Invoke(evt);
            _sse.OnWorkFinished += evt => WorkFinishedReceived?.Invoke(evt);
            _sse.OnConnectionStateChanged += OnSseConnectionChanged;
            _sse.Start();

            // The poller is given the GetIxronexRepos method rather than a list, so each call
            // returns a copy of the live map at that moment.
            _poller = new PushJobPollerService(_gitIxronex, GetIxronexRepos);
            _poller.PushCompleted += OnPushCompleted;
            _poller.Start();

            LogService.Log("RepoMonitor", "SSE + Poller 시작");
        }
        else
        {
            StartFallbackPolling(600);
            LogService.Log("RepoMonitor", _gitIxronex.IsRepositoryRestricted
                ? "레포 제한 기기 — 폴백 폴링(600s) 시작"
                : "GitIxronex 미구성 — 폴백 폴링(600s) 시작");
        }
    }

    private void StopInternal()
    {
        // Each service is stopped, disposed and nulled, so a repeated StopInternal or Dispose call
        // does nothing more.
        _sse?.Stop();
        _sse?.Dispose();
        _sse = null;
        _poller?.Stop();
        _poller?.Dispose();
        _poller = null;
        StopFallbackPolling();

        // The false notification is raised only on a real transition, so subscribers do not see a
        // duplicate disconnect.
        if (IsSseConnected)
        {
            IsSseConnected = false;
            SseConnectionChanged?.Invoke(false);
        }
    }

    public void Dispose()
    {
        ConfigService.ProjectsChanged -= OnProjectsChangedRebuildMap;
        StopInternal();
    }

    // MARK: - SSE / Poller handlers

    private void OnSseRepoPush(SseRepoPushEvent evt)
    {
        // Names that resolve to no local path are logged and dropped.
        var localPath = ResolveLocalPath(evt.RepoName);
        if (localPath is null)
        {
            LogService.Log("RepoMonitor", $"SSE repo_push: '{evt.RepoName}' 로컬 경로 없음 — 무시");
            return;
        }

        // Watched repos get a normal fetch; a repo found only through the configured map or config
        // gets a one-off refresh instead.
        if (_coordinator.WatchedRepoPaths.Contains(localPath, StringComparer.OrdinalIgnoreCase))
        {
            LogService.Log("RepoMonitor", $"SSE repo_push → fetch: {evt.RepoName} ({evt.Branch})");
            _coordinator.RefreshWithFetch(localPath);
        }
        else
        {
            LogService.Log("RepoMonitor", $"SSE repo_push → 1회성 갱신(미감시 레포): {evt.RepoName} ({evt.Branch})");
            _coordinator.RefreshOnce(localPath, true);
        }
    }

    private void OnSsePushJob(SsePushJobEvent evt)
    {
        // A push-job event asks the poller to claim right away; after StopInternal _poller is null
        // and this does nothing.
        _ = _poller?.TryClaimNowAsync();
    }

    private void OnSseConnectionChanged(bool connected)
    {
        IsSseConnected = connected;
        SseConnectionChanged?.Invoke(connected);

        // This only runs in SSE mode; in token-less mode the 600-second timer from StartInternal
        // stays in place.
        if (!connected)
        {
            LogService.Log("RepoMonitor", "SSE 연결 끊김 — 폴백 폴링 시작 (60초)");
            StartFallbackPolling(60);
        }
        else
        {
            LogService.Log("RepoMonitor", "SSE 연결됨 — 폴백 폴링 중지");
            StopFallbackPolling();
        }
    }

    private void OnPushCompleted(string repoName)
    {
        LogService.Log("RepoMonitor", $"GitHub push 완료: {repoName} — 로컬 상태 갱신");
        // Every watched repo is refreshed locally, not just the named one.
        _coordinator.RefreshAllLocal();
    }

    // MARK: - Fallback polling

    private void StartFallbackPolling(int intervalSeconds)
    {
        // Stopping first means changing the interval never leaves two timers running.
        StopFallbackPolling();
        // The first tick comes after one full interval, not immediately.
        _fallbackPollTimer = new Timer(
            _ => _coordinator.RefreshAllLocal(),
            null,
            TimeSpan.FromSeconds(intervalSeconds),
            TimeSpan.FromSeconds(intervalSeconds));
    }

    private void StopFallbackPolling()
    {
        _fallbackPollTimer?.Dispose();
        _fallbackPollTimer = null;
    }

    // MARK: - Private helpers

    private void ReconcileAgents()
    {
        HashSet<string> allPaths;
        lock (_lock)
        {
            // The union is case-insensitive, so a repo listed by two windows with different casing
            // is watched once.
            allPaths = _interests.Values
                .SelectMany(w => w.Repos.Select(r => r.Path))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        _coordinator.WatchRepos(allPaths);
    }

    private void ScheduleNewRepoFetches(List<string> paths)
    {
        _ = Task.Run(async () =>
        {
            // New repos wait 5 seconds before their first fetch check.
            await Task.Delay(5_000);
            foreach (var path in paths)
                EnqueueFetchIfStale(path, maxAgeSeconds: 30);
        });
    }

    private void EnqueueFetchIfStale(string path, int maxAgeSeconds)
    {
        var last = _coordinator.LastFetched(path);
        // Last fetched 20 s ago with a 30 s limit is skipped; a repo that was never fetched (null)
        // is always fetched.
        if (last.HasValue && (DateTime.UtcNow - last.Value).TotalSeconds < maxAgeSeconds) return;
        _coordinator.RefreshWithFetch(path);
    }

    private RepoPriority GetEffectivePriority(string repoPath)
    {
        var best = RepoPriority.Background;
        lock (_lock)
        {
            // Being visible in any window returns Visible at once; being listed in a window
            // without being visible gives OpenWindow; otherwise the repo stays Background.
            foreach (var w in _interests.Values)
            {
                if (w.VisiblePaths.Contains(repoPath)) return RepoPriority.Visible;
                if (w.Repos.Any(r => r.Path.Equals(repoPath, StringComparison.OrdinalIgnoreCase)))
                    best = RepoPriority.OpenWindow;
            }
        }
        return best;
    }

    private string? ResolveLocalPath(string sseRepoName)
    {
        lock (_lock)
        {
            // Order: live window map, configured map, then the directory-name match against
            // watched paths.
            if (_ixronexNameToPath.TryGetValue(sseRepoName, out var live))
                return live;
            if (_configuredIxronexNameToPath.TryGetValue(sseRepoName, out var configured))
                return configured;
        }
        var match = _coordinator.WatchedRepoPaths.FirstOrDefault(p =>
            Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                .Equals(sseRepoName, StringComparison.OrdinalIgnoreCase));
        // Only the dirname fallback is logged, since the two maps are the preferred route.
        if (match is not null)
            LogService.Log("RepoMonitorService", $"SSE '{sseRepoName}' — dirname 폴백 사용 (ixronex remote URL 등록 권장)");
        return match;
    }

    /// <summary>
    /// projects.json 전체 레포(창 등록 불필요)에서 서버 이름 → 경로 맵 빌드.
    /// LibGit2 호출이 감시/UI 스레드를 블로킹하지 않도록 Task.Run으로 실행.
    /// </summary>
    private void RebuildConfiguredNameMap()
    {
        // The map is built outside the lock and copied in at the end, so readers never see a
        // half-built map; if an exception stops the loop, the entries gathered so far are still
        // installed.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var allPaths = _config.LoadProjects().Projects
                .SelectMany(p => p.RepoPaths)
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var repoPath in allPaths)
            {
                // Blank or missing directories are skipped, since remote lookups need an existing
                // repo.
                if (string.IsNullOrWhiteSpace(repoPath) || !Directory.Exists(repoPath)) continue;

                // The remote lookup order is "ixronex", then "gitoky", then an "origin" whose URL
                // contains the service host; a repo with none of these is left out of the map.
                var remoteUrl = GitService.GetRemoteUrl(repoPath, "ixronex");
                if (string.IsNullOrEmpty(remoteUrl))
                    remoteUrl = GitService.GetRemoteUrl(repoPath, "gitoky");
                if (string.IsNullOrEmpty(remoteUrl))
                {
                    var originUrl = GitService.GetRemoteUrl(repoPath, "origin");
                    if (originUrl is not null && originUrl.Contains("gitoky.example", StringComparison.OrdinalIgnoreCase))
                        remoteUrl = originUrl;
                }

                if (string.IsNullOrEmpty(remoteUrl)) continue;
                var serverName = ExtractServerRepoName(remoteUrl);
                // When several paths report the same server name, the last one processed wins.
                if (!string.IsNullOrEmpty(serverName)) map[serverName] = repoPath;
            }
        }
        catch (Exception ex)
        {
            LogService.Error("RepoMonitor.RebuildConfiguredNameMap", ex);
        }

        lock (_lock)
        {
            _configuredIxronexNameToPath.Clear();
            foreach (var kv in map)
                _configuredIxronexNameToPath[kv.Key] = kv.Value;
        }
    }

    private void RebuildIxronexNameMap_Locked()
    {
        // The caller must hold _lock; the map is rebuilt from scratch on every call, and when two
        // windows list the same server name, only one path is kept.
        _ixronexNameToPath.Clear();
        foreach (var interest in _interests.Values)
        {
            foreach (var repo in interest.Repos)
            {
                if (!repo.HasIxronexRemote || string.IsNullOrEmpty(repo.IxronexRemoteUrl)) continue;
                var serverName = ExtractServerRepoName(repo.IxronexRemoteUrl);
                if (!string.IsNullOrEmpty(serverName))
                    _ixronexNameToPath[serverName] = repo.Path;
            }
        }
    }

    private IReadOnlyList<(string RepoName, string RepoPath)> GetIxronexRepos()
    {
        lock (_lock)
        {
            // A copied list is returned so the poller can enumerate it without holding _lock.
            return _ixronexNameToPath.Select(kv => (kv.Key, kv.Value)).ToList();
        }
    }

    private static string ExtractServerRepoName(string url)
    {
        var lastSegment = url.TrimEnd('/').Split('/', ':').Last();
        return lastSegment.EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            ? lastSegment[..^4]
            : lastSegment;
    }
}
