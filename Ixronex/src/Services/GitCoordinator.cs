/*
 * Keeps one RepoAgent per watched repository path, all sharing a gate that allows at most three
 * fetches at once. Agent events are forwarded outward as RepoStatusChanged and RepoRefreshStarted.
 * WatchRepos brings the agent set in line with the given paths: dropped paths are removed and
 * disposed without awaiting, and new ones get an agent wired to the forwarding handlers plus an
 * initial status refresh. Refresh requests go onto the matching agent's queue and do nothing for
 * unwatched paths, except RefreshOnce, which runs a one-off query on the thread pool and keeps its
 * result in a separate cache that GetCachedState falls back to.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// 레포별 <see cref="RepoAgent"/> 풀과 동시 fetch 세마포어(3)를 관리한다.
/// 상태는 RepoStatusChanged 이벤트로 흘러나간다.
/// </summary>
public sealed class GitCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Every agent receives this limit through _fetchGate, so it caps fetches across all
    /// repositories together, not per repository.
    /// </summary>
    private const int MaxConcurrentFetches = 3;

    private readonly GitService _git;
    /// <summary>
    /// Shared by all agents; DisposeAsync awaits every agent before disposing it.
    /// </summary>
    private readonly SemaphoreSlim _fetchGate = new(MaxConcurrentFetches);
    private readonly ConcurrentDictionary<string, RepoAgent> _agents =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Results of RefreshOnce for paths that have no agent; WatchRepos never touches this map, so
    /// one-shot results survive changes to the watched set.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedRepoState> _oneShot =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a concurrent set (the byte value is ignored): TryAdd succeeding marks a path as
    /// having a one-shot query in flight.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _oneShotBusy =
        new(StringComparer.OrdinalIgnoreCase);

    public event Action<string, RepoGitStatus> RepoStatusChanged;
    public event Action<string> RepoRefreshStarted;

    public GitCoordinator(GitService git)
    {
        _git = git;
        RepoInstallGuard.InstallFinished += OnInstallFinished;
    }

    private void OnInstallFinished(string normalizedPath)
    {
        foreach (var kvp in _agents)
        {
            // Dictionary keys are raw paths while the event carries a normalized one, so each key
            // is normalized before comparing; only the first match is refreshed.
            if (string.Equals(RepoInstallGuard.Normalize(kvp.Key), normalizedPath, StringComparison.OrdinalIgnoreCase))
            {
                kvp.Value.Enqueue(RepoCommandKind.RefreshStatus);
                break;
            }
        }
    }

    /// <summary>감시 대상 레포 목록을 갱신하고 에이전트를 정리/추가한다.</summary>
    public void WatchRepos(IEnumerable<string> repoPaths)
    {
        // Case-insensitive like the dictionary, so paths differing only in case collapse to one
        // agent.
        var targetSet = new HashSet<string>(repoPaths, StringComparer.OrdinalIgnoreCase);

        // ToList takes a snapshot of the keys to drop before any removal; each removed agent is
        // disposed fire-and-forget.
        foreach (var key in _agents.Keys.Where(k => !targetSet.Contains(k)).ToList())
        {
            if (_agents.TryRemove(key, out var agent))
                _ = agent.DisposeAsync();
        }

        foreach (var path in targetSet)
        {
            // Paths that already have an agent keep it untouched, so calling WatchRepos again does
            // not queue another refresh for them.
            _agents.GetOrAdd(path, p =>
            {
                var agent = new RepoAgent(p, _git, _fetchGate);
                agent.StatusChanged += OnAgentStatusChanged;
                agent.RefreshStarted += OnAgentRefreshStarted;
                // The initial refresh fills CachedStatus without waiting for a caller to ask.
                agent.Enqueue(RepoCommandKind.RefreshStatus);
                return agent;
            });
        }
    }

    /// <summary>앱 종료 시 모든 에이전트를 DisposeAsync로 비동기 정리한다.</summary>
    public void StopAll()
    {
        foreach (var kvp in _agents)
            _ = kvp.Value.DisposeAsync();
        // The map is cleared right after disposal is started, without waiting for any agent to
        // finish.
        _agents.Clear();
    }

    public void RefreshLocal(string repoPath)
    {
        if (_agents.TryGetValue(repoPath, out var agent))
            agent.Enqueue(RepoCommandKind.RefreshStatus);
    }

    public void RefreshWithFetch(string repoPath)
    {
        if (_agents.TryGetValue(repoPath, out var agent))
            agent.Enqueue(RepoCommandKind.FetchAndRefresh);
    }

    /// <summary>
    /// 단발 상태 조회. watched 집합과 독립적으로 동작한다.
    /// watched 에이전트가 있으면 그 큐에 enqueue하고, 없으면 임시 Task에서
    /// 상태를 once 캐시에 저장한다. 조회 중 상태 변경은 RepoStatusChanged로 통지한다.
    /// WatchRepos()가 단발 결과를 매번 리셋하지 않도록 분리됐다.
    /// </summary>
    public void RefreshOnce(string repoPath, bool fetch)
    {
        // During an install the query is skipped and only logged, for watched and unwatched paths
        // alike.
        if (RepoInstallGuard.IsInstalling(repoPath))
        {
            LogService.LogOnChange("RepoInstallGuard", "once-skip:" + repoPath, "설치 중이라 단발 조회 보류: " + repoPath);
            return;
        }

        // For a watched path the result arrives through the agent's StatusChanged and
        // RepoStatusChanged, and _oneShot is not written.
        if (_agents.TryGetValue(repoPath, out var agent))
        {
            agent.Enqueue(fetch ? RepoCommandKind.FetchAndRefresh : RepoCommandKind.RefreshStatus);
            return;
        }

        // A call made while the same path is busy is dropped along with its fetch flag; for
        // example, fetch=true arriving during a running fetch=false query performs no fetch.
        if (!_oneShotBusy.TryAdd(repoPath, 0))
            return; // 이미 동일 레포 단발 조회가 진행 중.

        _ = Task.Run(() =>
        {
            try
            {
                if (fetch)
                {
                    // A failed fetch is only logged, so the local status is still read and
                    // reported.
                    try { _git.FetchRepo(repoPath); }
                    catch (Exception ex) { LogService.Error("GitCoordinator.RefreshOnce.fetch(" + repoPath + ")", ex); }
                }
                var status = _git.GetRepoStatus(repoPath);
                // Stored as verified, with the fetch time set only when a fetch was attempted.
                _oneShot[repoPath] = new CachedRepoState(
                    status,
                    true,
                    DateTime.UtcNow,
                    fetch ? DateTime.UtcNow : null);
                RepoStatusChanged?.Invoke(repoPath, status);
            }
            catch (Exception ex)
            {
                LogService.Error("GitCoordinator.RefreshOnce(" + repoPath + ")", ex);
            }
            finally
            {
                // Released in finally so a failed query does not block later one-shot queries for
                // this path.
                _oneShotBusy.TryRemove(repoPath, out _);
            }
        });
    }

    public void RefreshAllLocal()
    {
        foreach (var agent in _agents.Values)
            agent.Enqueue(RepoCommandKind.RefreshStatus);
    }

    public void RefreshAllWithFetch()
    {
        foreach (var agent in _agents.Values)
            agent.Enqueue(RepoCommandKind.FetchAndRefresh);
    }

    /// <summary>특정 레포의 상태를 비동기로 기다린다(타임아웃 후 null). fetch=true면 fetch 후 상태.</summary>
    public Task<RepoGitStatus> GetStatusAsync(string repoPath, bool fetch = false, int timeoutMs = 30000)
    {
        // An unwatched path yields null at once; during an install the current cache is returned
        // without queueing anything.
        if (!_agents.TryGetValue(repoPath, out var agent))
            return Task.FromResult<RepoGitStatus>(null);
        if (RepoInstallGuard.IsInstalling(repoPath))
            return Task.FromResult(agent.CachedStatus);

        // RunContinuationsAsynchronously keeps the awaiting code from running inside the agent's
        // event call.
        var tcs = new TaskCompletionSource<RepoGitStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Completes on the first StatusChanged after subscribing and unsubscribes itself.
        void Handler(RepoAgent a)
        {
            a.StatusChanged -= Handler;
            tcs.TrySetResult(a.CachedStatus);
        }
        agent.StatusChanged += Handler;
        agent.Enqueue(fetch ? RepoCommandKind.FetchAndRefresh : RepoCommandKind.RefreshStatus);

        // After timeoutMs (default 30000) the task completes with whatever is cached, possibly
        // null, instead of faulting; TrySetResult makes the later of the two completions a no-op.
        var timeoutCts = new CancellationTokenSource(timeoutMs);
        timeoutCts.Token.Register(() =>
        {
            agent.StatusChanged -= Handler;
            tcs.TrySetResult(agent.CachedStatus);
            timeoutCts.Dispose();
        });
        return tcs.Task;
    }

    public RepoGitStatus GetCachedStatus(string repoPath)
    {
        return _agents.TryGetValue(repoPath, out var agent) ? agent.CachedStatus : null;
    }

    public CachedRepoState GetCachedState(string repoPath)
    {
        // An agent with no status yet falls through to the one-shot cache.
        if (_agents.TryGetValue(repoPath, out var agent) && agent.CachedStatus != null)
        {
            return new CachedRepoState(
                agent.CachedStatus,
                agent.VerifiedSessionId == AppSession.CurrentSessionId,
                agent.LastRefreshedUtc,
                agent.LastFetchedUtc);
        }

        return _oneShot.TryGetValue(repoPath, out var oneShot) ? oneShot : null;
    }

    /// <summary>
    /// Returns a copied list, so later WatchRepos calls do not change it.
    /// </summary>
    public IReadOnlyCollection<string> WatchedRepoPaths => _agents.Keys.ToList();

    public bool IsRefreshing(string repoPath)
    {
        return _agents.TryGetValue(repoPath, out var agent) && agent.IsRefreshing;
    }

    public DateTime? LastFetched(string repoPath)
    {
        return _agents.TryGetValue(repoPath, out var agent) ? agent.LastFetchedUtc : null;
    }

    private void OnAgentStatusChanged(RepoAgent agent)
    {
        // Changes that leave no cached status are not forwarded.
        if (agent.CachedStatus != null)
            RepoStatusChanged?.Invoke(agent.RepoPath, agent.CachedStatus);
    }

    private void OnAgentRefreshStarted(RepoAgent agent)
    {
        RepoRefreshStarted?.Invoke(agent.RepoPath);
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribes from the static install event first so it stops reaching this instance.
        RepoInstallGuard.InstallFinished -= OnInstallFinished;
        foreach (var agent in _agents.Values)
        {
            // Each agent is awaited in turn and its exceptions are swallowed, so one failure does
            // not stop the rest.
            try { await agent.DisposeAsync().ConfigureAwait(false); }
            catch { }
        }
        _agents.Clear();
        _fetchGate.Dispose();
    }
}
