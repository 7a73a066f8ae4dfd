using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// Claims push jobs that other devices left on the server for repos this device holds, pushes the
/// branch to the job's GitHub URL and reports the outcome. It claims on a timer and whenever the
/// event stream announces a job.
/// </summary>
public sealed class PushJobPollerService : IDisposable
{
    /// <summary>Time between two claims when no event asks for one sooner.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);

    private readonly GitIxronexService _gitIxronex;
    private readonly Func<IReadOnlyList<(string RepoName, string RepoPath)>> _repos;
    /// <summary>One claim round at a time: a timer tick and an event never push the same repo twice.</summary>
    private readonly SemaphoreSlim _claimGate = new(1, 1);
    private Timer? _timer;

    /// <summary>Raised with the server repo name after a job was pushed.</summary>
    public event Action<string>? PushCompleted;

    public PushJobPollerService(GitIxronexService gitIxronex,
        Func<IReadOnlyList<(string RepoName, string RepoPath)>> repos)
    {
        _gitIxronex = gitIxronex;
        _repos = repos;
    }

    /// <summary>Starts polling; the first claim runs at once.</summary>
    public void Start()
    {
        _timer ??= new Timer(_ => _ = TryClaimNowAsync(), null, TimeSpan.Zero, PollInterval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Claims and runs jobs until the server has none left for this device's repos. A round that
    /// is already running makes this call return at once.
    /// </summary>
    public async Task TryClaimNowAsync()
    {
        if (!await _claimGate.WaitAsync(0)) return;
        try
        {
            var repos = _repos();
            if (repos.Count == 0) return;
            var deviceId = GitIxronexService.MachineDeviceId();
            var deviceName = Environment.MachineName;
            // A job the server hands out again in the same round (its completion was not recorded)
            // ends the round instead of being pushed over and over.
            var seen = new HashSet<long>();
            while (true)
            {
                var claim = await _gitIxronex.ClaimPushJobAsync(deviceId, deviceName, repos.Select(r => r.RepoName));
                if (!claim.Success)
                {
                    LogService.LogOnChange("PushJob", "claim", $"작업 요청 실패: {claim.Error}");
                    return;
                }
                // Success with no data is the server's 204: nothing is waiting.
                if (claim.Data is not { } job || !seen.Add(job.Id)) return;
                await RunJobAsync(job, repos, deviceId);
            }
        }
        catch (Exception ex)
        {
            LogService.Error("PushJob.Claim", ex);
        }
        finally
        {
            _claimGate.Release();
        }
    }

    private async Task RunJobAsync(PushJob job, IReadOnlyList<(string RepoName, string RepoPath)> repos, string deviceId)
    {
        var path = repos.FirstOrDefault(r =>
            string.Equals(r.RepoName, job.RepoName, StringComparison.OrdinalIgnoreCase)).RepoPath;
        bool ok;
        string message;
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
        {
            ok = false;
            message = "이 기기에 레포가 없습니다.";
        }
        else
        {
            LogService.Log("PushJob", $"push 시작 job={job.Id} repo={job.RepoName} branch={job.Branch}");
            (ok, message) = await Task.Run(() => GitService.PushToRemote(path, ResolveRemote(path, job.GithubUrl), job.Branch));
        }

        LogService.Log("PushJob", $"push {(ok ? "완료" : "실패")} job={job.Id} repo={job.RepoName}{(ok ? "" : " msg=" + message)}");
        var done = await _gitIxronex.CompletePushJobAsync(job.Id, deviceId, ok, ok ? null : message);
        if (!done.Success)
            LogService.Log("PushJob", $"완료 보고 실패 job={job.Id}: {done.Error}");
        if (ok)
            PushCompleted?.Invoke(job.RepoName);
    }

    /// <summary>
    /// The "origin" remote when it already points at the job's URL (or the job names none);
    /// otherwise the URL itself, so git pushes there without a new remote.
    /// </summary>
    private static string ResolveRemote(string repoPath, string githubUrl)
    {
        if (string.IsNullOrWhiteSpace(githubUrl)) return "origin";
        var origin = GitService.GetRemoteUrl(repoPath, "origin");
        return origin != null && NormalizeUrl(origin) == NormalizeUrl(githubUrl) ? "origin" : githubUrl;
    }

    private static string NormalizeUrl(string url)
    {
        var u = url.Trim().TrimEnd('/');
        if (u.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) u = u[..^4];
        return u.ToLowerInvariant();
    }
}
