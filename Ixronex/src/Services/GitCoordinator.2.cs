using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// 저장소별 <see cref="RepoAgent"/> 의 수명을 관리하고 상태 조회를 중계한다.
/// 조회 경로는 이 코디네이터를 거쳐 에이전트의 캐시와 진행 중인 사이클을 이용한다.
/// 설치 중인 저장소는 조회를 보류하고, 설치가 끝나면 새로고침을 건다.
/// </summary>
public sealed class GitCoordinator : IAsyncDisposable
{
    private readonly GitService _git;

    // 동시에 도는 fetch 수를 제한한다.
    private const int MaxConcurrentFetches = 3;
    /// <summary>
    /// Every agent gets this one shared semaphore, so at most three fetches run across all watched
    /// repositories, not three per repository.
    /// </summary>
    private readonly SemaphoreSlim _fetchGate = new(MaxConcurrentFetches);
    /// <summary>
    /// Keys are the paths exactly as passed to WatchRepos, compared case-insensitively; they are
    /// not normalized, which is why OnInstallFinished normalizes each key before comparing.
    /// </summary>
    private readonly ConcurrentDictionary<string, RepoAgent> _agents = new(StringComparer.OrdinalIgnoreCase);

    // 단발 조회 결과 캐시 — 감시 중이지 않은 저장소(이슈 상세 열기 등)용.
    // RepoAgent 를 만들지 않고 결과만 남긴다.
    private readonly ConcurrentDictionary<string, CachedRepoState> _oneShot =
        new(StringComparer.OrdinalIgnoreCase);

    // 한 저장소에 단발 조회가 동시에 두 번 돌지 않도록 실행 중 여부를 건다.
    private readonly ConcurrentDictionary<string, byte> _oneShotBusy =
        new(StringComparer.OrdinalIgnoreCase);

    public GitCoordinator(GitService git)
    {
        _git = git;
        RepoInstallGuard.InstallFinished += OnInstallFinished;
    }

    private void OnInstallFinished(string normalizedPath)
    {
        // 에이전트 키는 정규화되지 않은 경로이므로 정규화해서 비교한다.
        foreach (var kv in _agents)
        {
            if (string.Equals(RepoInstallGuard.Normalize(kv.Key), normalizedPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                kv.Value.Enqueue(RepoCommandKind.RefreshStatus);
                // Only the first agent whose normalized key matches is refreshed; a second key
                // that normalizes to the same path is not queued.
                return;
            }
        }
    }

    /// <summary>저장소 상태가 갱신될 때.</summary>
    public event Action<string, RepoGitStatus>? RepoStatusChanged;

    /// <summary>조회 사이클이 시작될 때.</summary>
    public event Action<string>? RepoRefreshStarted;

    /// <summary>감시 대상 저장소 목록을 맞춘다(새 경로는 에이전트 추가, 빠진 경로는 에이전트 종료).</summary>
    public void WatchRepos(IEnumerable<string> repoPaths)
    {
        var targetSet = new HashSet<string>(repoPaths, StringComparer.OrdinalIgnoreCase);

        // 빠지는 저장소 에이전트 종료
        foreach (var key in _agents.Keys.Where(k => !targetSet.Contains(k)).ToList())
        {
            if (_agents.TryRemove(key, out var agent))
            {
                // Disposal is started but not awaited, so the agent may still be finishing work
                // after it has left the dictionary.
                _ = agent.DisposeAsync();
            }
        }

        // 신규 등록
        foreach (var repoPath in targetSet)
        {
            // GetOrAdd can run the factory more than once under contention, but only one agent is
            // stored; the three subscriptions and the initial refresh happen inside the factory so
            // each stored agent is set up exactly once.
            _agents.GetOrAdd(repoPath, p =>
            {
                var agent = new RepoAgent(p, _git, _fetchGate);
                agent.StatusChanged += OnAgentStatusChanged;
                agent.RefreshStarted += OnAgentRefreshStarted;

                // 등록 직후 첫 상태를 채우기 위해 한 번 조회한다.
                agent.Enqueue(RepoCommandKind.RefreshStatus);
                return agent;
            });
        }
    }

    /// <summary>감시 중지: 모든 에이전트를 종료한다.</summary>
    public void StopAll()
    {
        foreach (var agent in _agents.Values)
        {
            _ = agent.DisposeAsync();
        }
        _agents.Clear();
    }

    /// <summary>로컬 상태 새로고침 1회 요청(fetch 없음).</summary>
    public void RefreshLocal(string repoPath)
    {
        if (_agents.TryGetValue(repoPath, out var agent))
        {
            agent.Enqueue(RepoCommandKind.RefreshStatus);
        }
    }

    /// <summary>fetch 후 상태 새로고침 요청.</summary>
    public void RefreshWithFetch(string repoPath)
    {
        if (_agents.TryGetValue(repoPath, out var agent))
        {
            agent.Enqueue(RepoCommandKind.FetchAndRefresh);
        }
    }

    /// <summary>
    /// 감시하지 않는 저장소 상태를 한 번만 조회한다.
    /// 이슈 상세를 여는 등 잠깐 보는 경로용 — 감시 등록은 하지 않는다.
    /// 이미 감시 중인 저장소라면 그쪽 에이전트에 조회를 요청한다.
    /// <paramref name="fetch"/> 가 참이면 fetch 후 조회한다.
    /// </summary>
    public void RefreshOnce(string repoPath, bool fetch)
    {
        if (RepoInstallGuard.IsInstalling(repoPath))
        {
            LogService.LogOnChange("RepoInstallGuard", $"once-skip:{repoPath}", $"설치 중이라 단발 조회 보류: {repoPath}");
            return;
        }

        if (_agents.TryGetValue(repoPath, out var agent))
        {
            agent.Enqueue(fetch
                ? RepoCommandKind.FetchAndRefresh
                : RepoCommandKind.RefreshStatus);
            return;
        }

        // 같은 저장소의 단발 조회가 도는 중이면 새로 걸지 않는다.
        if (!_oneShotBusy.TryAdd(repoPath, 0))
        {
            return;
        }

        Task.Run(() =>
        {
            try
            {
                if (fetch)
                {
                    // A failed fetch is only logged; the local status is still read so the caller
                    // gets something rather than nothing.
                    try { _git.FetchRepo(repoPath); }
                    catch (Exception ex) { LogService.Error($"GitCoordinator.RefreshOnce.fetch({repoPath})", ex); }
                }

                var status = _git.GetRepoStatus(repoPath);
                // The one-shot entry is marked as verified in this session and, when fetch was
                // requested, stamped with a fetch time even if the fetch itself threw.
                _oneShot[repoPath] = new CachedRepoState(
                    status,
                    true,
                    DateTime.UtcNow,
                    fetch ? DateTime.UtcNow : null);
                RepoStatusChanged?.Invoke(repoPath, status);
            }
            catch (Exception ex)
            {
                LogService.Error($"GitCoordinator.RefreshOnce({repoPath})", ex);
            }
            finally
            {
                // Cleared in finally so an exception does not leave the path permanently blocked
                // from further one-shots.
                _oneShotBusy.TryRemove(repoPath, out _);
            }
        });
    }

    /// <summary>모든 저장소 로컬 상태 새로고침.</summary>
    public void RefreshAllLocal()
    {
        foreach (var agent in _agents.Values)
        {
            agent.Enqueue(RepoCommandKind.RefreshStatus);
        }
    }

    /// <summary>모든 저장소 fetch 후 상태 새로고침.</summary>
    public void RefreshAllWithFetch()
    {
        foreach (var agent in _agents.Values)
        {
            agent.Enqueue(RepoCommandKind.FetchAndRefresh);
        }
    }

    /// <summary>
    /// 상태 조회. RepoAgent가 등록된 저장소만 대상으로 하며, 없으면 null.
    /// 조회를 요청하고 다음 상태 갱신을 기다리며, 제한 시간이 지나면 현재 캐시값을 돌려준다.
    /// </summary>
    /// <param name="fetch">참이면 fetch 후 조회한다.</param>
    /// <param name="timeoutMs">대기 제한 시간(ms).</param>
    public Task<RepoGitStatus?> GetStatusAsync(string repoPath, bool fetch = false, int timeoutMs = 30000)
    {
        if (!_agents.TryGetValue(repoPath, out var agent))
        {
            return Task.FromResult<RepoGitStatus?>(null);
        }

        // 설치 중이면 새 조회 없이 캐시를 바로 반환한다.
        if (RepoInstallGuard.IsInstalling(repoPath))
        {
            return Task.FromResult<RepoGitStatus?>(agent.CachedStatus);
        }

        // 조회를 요청하기 전에 StatusChanged 를 먼저 구독해 갱신을 놓치지 않는다.
        var tcs = new TaskCompletionSource<RepoGitStatus?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before Enqueue so that a refresh finishing very quickly still
        // completes the task instead of being missed.
        agent.StatusChanged += OnStatus;

        agent.Enqueue(fetch ? RepoCommandKind.FetchAndRefresh : RepoCommandKind.RefreshStatus);

        var timeoutCts = new CancellationTokenSource(timeoutMs);
        // If the timeout fires after OnStatus has already completed the task, TrySetResult is a
        // no-op; the removal of an already-removed handler is also harmless, so both paths can
        // race safely.
        timeoutCts.Token.Register(() =>
        {
            agent.StatusChanged -= OnStatus;
            // On timeout the caller gets whatever is cached, which may be null if the agent has
            // never finished a refresh.
            tcs.TrySetResult(agent.CachedStatus); // 타임아웃 시 현재 캐시값 반환
            timeoutCts.Dispose();
        });

        return tcs.Task;

        // Local handler so the same delegate instance can be removed; it unsubscribes itself after
        // the first update so later updates do not touch a finished task.
        void OnStatus(RepoAgent a)
        {
            a.StatusChanged -= OnStatus;
            tcs.TrySetResult(a.CachedStatus);
        }
    }

    public RepoGitStatus? GetCachedStatus(string repoPath)
    {
        return _agents.TryGetValue(repoPath, out var agent) ? agent.CachedStatus : null;
    }

    /// <summary>
    /// 상태와 그 조회 시각을 함께 돌려준다. 감시 중인 저장소는 에이전트의 캐시와 갱신 시각,
    /// 현재 세션에서 확인했는지 여부를 쓰고, 그 밖에는 단발 조회 결과를 돌려준다.
    /// </summary>
    public CachedRepoState? GetCachedState(string repoPath)
    {
        // A watched agent with no status yet falls through to the one-shot cache, so an older
        // one-shot result can be returned for a watched repository.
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

    public IReadOnlyCollection<string> WatchedRepoPaths => _agents.Keys.ToList();

    public bool IsRefreshing(string repoPath) =>
        _agents.TryGetValue(repoPath, out var a) && a.IsRefreshing;

    public DateTime? LastFetched(string repoPath) =>
        _agents.TryGetValue(repoPath, out var a) ? a.LastFetchedUtc : null;

    private void OnAgentStatusChanged(RepoAgent agent)
    {
        if (agent.CachedStatus != null)
        {
            RepoStatusChanged?.Invoke(agent.RepoPath, agent.CachedStatus);
        }
    }

    private void OnAgentRefreshStarted(RepoAgent agent) => RepoRefreshStarted?.Invoke(agent.RepoPath);

    public async ValueTask DisposeAsync()
    {
        RepoInstallGuard.InstallFinished -= OnInstallFinished;
        foreach (var agent in _agents.Values)
        {
            try
            {
                await agent.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // 정리 중 예외는 무시하고 다음 에이전트로 넘어간다.
            }
        }

        _agents.Clear();
        // Disposed only after every agent has been awaited, because each agent holds this same
        // semaphore.
        _fetchGate.Dispose();
    }
}
