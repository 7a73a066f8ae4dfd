using Ixronex.Models;
using System.IO;
using System.Threading.Channels;

namespace Ixronex.Services;

/// <summary>
/// Owns one repository: watches its .git metadata, serialises refresh and fetch work through a
/// single-reader queue, and publishes each result stamped with the current session id.
/// </summary>
public sealed class RepoAgent : IAsyncDisposable
{
    private readonly GitService _git;
    /// <summary>
    /// Shared across agents, so it caps how many fetches run at once over all repositories; only
    /// the fetch step waits on it, never the status read.
    /// </summary>
    private readonly SemaphoreSlim _fetchGate;

    /// <summary>
    /// Unbounded with a single reader, so commands run strictly one at a time in arrival order and
    /// writers never block.
    /// </summary>
    private readonly Channel<RepoCommand> _queue = Channel.CreateUnbounded<RepoCommand>(
        new UnboundedChannelOptions { SingleReader = true });

    private readonly CancellationTokenSource _stopCts = new();
    private readonly Task _loopTask;

    private FileSystemWatcher? _gitTopWatcher;
    private FileSystemWatcher? _refsWatcher;
    private FileSystemWatcher? _worktreesWatcher;

    private readonly object _debounceLock = new();
    private CancellationTokenSource? _debounceCts;

    /// <summary>
    /// Set to 1 while a command of that kind is queued but not yet taken; cleared by the loop when
    /// it dequeues one.
    /// </summary>
    private int _refreshPending;
    private int _fetchPending;

    public string RepoPath { get; }

    public RepoGitStatus? CachedStatus { get; private set; }
    public DateTime LastRefreshedUtc { get; private set; }
    public DateTime? LastFetchedUtc { get; private set; }
    public bool IsRefreshing { get; private set; }
    public string? VerifiedSessionId { get; private set; }

    /// <summary>Raised after a refresh completes and the result has been stamped with the current <see cref="AppSession"/> id.</summary>
    public event Action<RepoAgent>? StatusChanged;
    public event Action<RepoAgent>? RefreshStarted;

    public RepoAgent(string repoPath, GitService git, SemaphoreSlim fetchGate)
    {
        RepoPath = repoPath;
        _git = git;
        _fetchGate = fetchGate;
        // The loop starts before the watchers exist, so the first file event always finds a live
        // reader.
        _loopTask = Task.Run(ProcessLoopAsync);
        InitWatchers();
    }

    /// <summary>
    /// Queues a command unless one of the same kind is already waiting to be taken, so a burst of
    /// requests runs once. After disposal the write fails and the command is dropped.
    /// </summary>
    public void Enqueue(RepoCommandKind kind)
    {
        ref int pending = ref kind == RepoCommandKind.FetchAndRefresh ? ref _fetchPending : ref _refreshPending;
        if (Interlocked.Exchange(ref pending, 1) == 1) return;
        if (!_queue.Writer.TryWrite(new RepoCommand(kind)))
            Interlocked.Exchange(ref pending, 0);
    }

    private void InitWatchers()
    {
        string gitDir = Path.Combine(RepoPath, ".git");
        if (!Directory.Exists(gitDir))
            return;

        // .git/ top level — HEAD and other top-level files; not recursive.
        try
        {
            _gitTopWatcher = new FileSystemWatcher(gitDir)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                              | NotifyFilters.Size    | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            _gitTopWatcher.Changed += OnFsEvent;
            _gitTopWatcher.Created += OnFsEvent;
            _gitTopWatcher.Deleted += OnFsEvent;
        }
        catch (Exception ex) { LogService.Error($"RepoAgent.Watcher({RepoPath}/.git)", ex); }

        // .git/refs/ — recursive; covers refs/heads/<branch> and refs/remotes/<remote>/HEAD.
        string refsDir = Path.Combine(gitDir, "refs");
        if (Directory.Exists(refsDir))
        {
            try
            {
                _refsWatcher = new FileSystemWatcher(refsDir)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true,
                };
                _refsWatcher.Changed += OnFsEvent;
                _refsWatcher.Created += OnFsEvent;
                _refsWatcher.Deleted += OnFsEvent;
            }
            catch (Exception ex) { LogService.Error($"RepoAgent.Watcher({RepoPath}/.git/refs)", ex); }
        }

        // .git/worktrees/ — recursive. If the directory does not exist yet, the watcher is
        // created later from OnFsEvent once an event for it arrives.
        EnsureWorktreesWatcher();
    }

    /// <summary>
    /// Creates the recursive watcher on the worktrees metadata directory once that directory exists.
    /// Does nothing if the watcher is already running or the directory is missing.
    /// </summary>
    private void EnsureWorktreesWatcher()
    {
        // Events from several watchers can arrive on pool threads together; this check is not
        // locked, so two racing calls could each build a watcher.
        if (_worktreesWatcher != null) return;
        string worktreesDir = Path.Combine(RepoPath, ".git", "worktrees");
        if (!Directory.Exists(worktreesDir)) return;

        try
        {
            var w = new FileSystemWatcher(worktreesDir)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            w.Changed += OnFsEvent;
            w.Created += OnFsEvent;
            w.Deleted += OnFsEvent;
            _worktreesWatcher = w;
        }
        catch (Exception ex) { LogService.Error($"RepoAgent.Watcher({RepoPath}/.git/worktrees)", ex); }
    }

    private void OnFsEvent(object sender, FileSystemEventArgs e)
    {
        // Ignore lock files — git writes them briefly and the data file kicks off its own event.
        string name = e.Name ?? "";
        // Name is relative to the watched directory, so "refs/heads/main.lock" under the refs
        // watcher is skipped too.
        if (name.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)) return;

        // An event for .git/worktrees seen by the top-level watcher: start the worktrees watcher
        // if the directory has just appeared.
        if (name.StartsWith("worktrees", StringComparison.OrdinalIgnoreCase))
            EnsureWorktreesWatcher();

        TriggerDebouncedRefresh();
    }

    private void TriggerDebouncedRefresh()
    {
        CancellationTokenSource cts;
        lock (_debounceLock)
        {
            // Each new event cancels the previous timer, so a burst only refreshes once, 300 ms
            // after its last event.
            _debounceCts?.Cancel();
            cts = new CancellationTokenSource();
            _debounceCts = cts;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // The delay token is the local copy, so a later replacement of the shared source
                // cannot cancel a timer it does not own.
                await Task.Delay(300, cts.Token);
                Enqueue(RepoCommandKind.RefreshStatus);
            }
            catch (OperationCanceledException) { }
        });
    }

    private async Task ProcessLoopAsync()
    {
        try
        {
            await foreach (var cmd in _queue.Reader.ReadAllAsync(_stopCts.Token))
            {
                // Clear the pending flag for this kind so another command of the same kind
                // can be queued.
                if (cmd.Kind == RepoCommandKind.FetchAndRefresh)
                    Interlocked.Exchange(ref _fetchPending, 0);
                else
                    Interlocked.Exchange(ref _refreshPending, 0);

                try { await ExecuteAsync(cmd); }
                catch (Exception ex) { LogService.Error($"RepoAgent.Execute({RepoPath})", ex); }
            }
        }
        catch (OperationCanceledException) { /* graceful shutdown */ }
    }

    private async Task ExecuteAsync(RepoCommand cmd)
    {
        IsRefreshing = true;
        // Clearing the stamp marks the cached status as unverified until this run emits, including
        // while a fetch waits on the gate.
        VerifiedSessionId = null;
        RefreshStarted?.Invoke(this);
        try
        {
            if (cmd.Kind == RepoCommandKind.FetchAndRefresh)
            {
                // Cancellation here exits through the OperationCanceledException branch before
                // Release, so the gate is released only once acquired.
                await _fetchGate.WaitAsync(_stopCts.Token);
                try
                {
                    var fetchSw = System.Diagnostics.Stopwatch.StartNew();
                    await Task.Run(() => _git.FetchRepo(RepoPath), _stopCts.Token);
                    ScanTimingStats.AddSample("git", "fetch", fetchSw.ElapsedMilliseconds);
                    LastFetchedUtc = DateTime.UtcNow;
                }
                finally
                {
                    _fetchGate.Release();
                }
            }

            var statusSw = System.Diagnostics.Stopwatch.StartNew();
            RepoGitStatus status = await Task.Run(
                () => _git.GetRepoStatus(RepoPath), _stopCts.Token);
            ScanTimingStats.AddSample("git", "status", statusSw.ElapsedMilliseconds);
            // A fetch failure skips this status read and falls to the error branch, replacing the
            // last status with a Red one.
            CachedStatus = status;
            EmitVerified();
        }
        catch (OperationCanceledException)
        {
            // Stop in progress — skip the StatusChanged emit.
        }
        catch (Exception ex)
        {
            LogService.Error($"RepoAgent.Execute({RepoPath})", ex);
            // Don't keep stale color lying around — emit a Red status with the error so the UI can show it.
            CachedStatus = new RepoGitStatus
            {
                Color = GitStatusColor.Red,
                ErrorMessage = ex.Message,
            };
            EmitVerified();
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>Stamp the current SessionId on the cached result, then fire <see cref="StatusChanged"/> so the UI can render it.</summary>
    private void EmitVerified()
    {
        LastRefreshedUtc = DateTime.UtcNow;
        VerifiedSessionId = AppSession.CurrentSessionId;
        StatusChanged?.Invoke(this);
    }

    public async ValueTask DisposeAsync()
    {
        _gitTopWatcher?.Dispose();
        _refsWatcher?.Dispose();
        _worktreesWatcher?.Dispose();
        // Cancels a pending debounce so no refresh is queued after the queue is completed.
        lock (_debounceLock) { _debounceCts?.Cancel(); }
        _stopCts.Cancel();
        // Completing the writer lets the loop end even if cancellation is observed late; later
        // Enqueue calls then fail to write.
        _queue.Writer.TryComplete();
        // Any exception from the loop is swallowed so disposal always reaches disposing the token
        // source.
        try { await _loopTask.ConfigureAwait(false); } catch { }
        _stopCts.Dispose();
    }
}
