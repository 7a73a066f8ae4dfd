/*
 * Keeps the projects configuration in step with the server by comparing three timestamps: the
 * server's update time, the local modification time and the last successful sync time, the last
 * two kept in instance state. At startup it chooses between pulling, pushing and doing nothing. A
 * local change is stamped at once and pushed after a 3 s debounce, and the manual methods force
 * either direction. Every pulled config goes through MergeLocalRepoPaths so machine-specific
 * repository paths survive, and UpdateInstanceState's returned state is cached in _instanceState.
 */
using Ixronex.Models;
using System.IO;

namespace Ixronex.Services;

public class ProjectSyncService
{
    private readonly ConfigService _config;
    private readonly GitIxronexService _gitIxronex;
    /// <summary>
    /// The pending debounced push; each change cancels it and replaces it with a new one.
    /// </summary>
    private CancellationTokenSource? _pushCts;
    private InstanceState _instanceState;

    public DateTime? LastSyncedAtUtc => _instanceState.ProjectsSyncedAtUtc;
    public DateTime? LocalModifiedAtUtc => _instanceState.ProjectsModifiedAtUtc;

    public ProjectSyncService(ConfigService config, GitIxronexService gitIxronex)
    {
        _config = config;
        _gitIxronex = gitIxronex;
        _instanceState = config.LoadInstanceState();
    }

    /// Called on load. Applies the server copy when it is newer than the
    /// local change; otherwise pushes local changes made since the last sync.
    public async Task<ProjectsConfig?> StartupSyncAsync()
    {
        if (!_gitIxronex.IsConfigured) return null;
        try
        {
            var (remote, serverUpdatedAt) = await _gitIxronex.PullProjectsConfigAsync();
            // Missing timestamps count as MinValue, so a device that has never recorded a local
            // change never pushes at startup.
            var localModifiedAt = _instanceState.ProjectsModifiedAtUtc ?? DateTime.MinValue;
            var lastSyncedAt = _instanceState.ProjectsSyncedAtUtc ?? DateTime.MinValue;
            LogService.Log("ProjectSync",
                $"Startup: server={serverUpdatedAt:u} localModified={localModifiedAt:u} lastSynced={lastSyncedAt:u}");

            if (remote == null)
            {
                if (localModifiedAt > DateTime.MinValue)
                {
                    LogService.Log("ProjectSync", "Server has no config. Pushing local.");
                    await PushInternalAsync(_config.LoadProjects(), localModifiedAt);
                }
                return null;
            }

            remote = MergeLocalRepoPaths(remote, _config.LoadProjects());
            // The server wins only when it is strictly newer. Storing its time as the local
            // modification time makes the two equal on the next startup, so nothing happens then.
            if (serverUpdatedAt > localModifiedAt)
            {
                LogService.Log("ProjectSync", "Server newer than local. Pull applied.");
                _config.SaveProjects(remote);
                _instanceState = _config.UpdateInstanceState(state =>
                {
                    state.ProjectsModifiedAtUtc = serverUpdatedAt;
                    state.ProjectsSyncedAtUtc = DateTime.UtcNow;
                });
                return remote;
            }

            // Example: modified at 10:05 and last synced at 10:00 means an unsent change exists,
            // so it is pushed.
            if (localModifiedAt > lastSyncedAt)
            {
                LogService.Log("ProjectSync", "Local newer than last sync. Pushing.");
                await PushInternalAsync(_config.LoadProjects(), localModifiedAt);
            }
            else
            {
                LogService.Log("ProjectSync", "No sync needed.");
            }

            return null;
        }
        catch (Exception ex)
        {
            LogService.Log("ProjectSync", "StartupSync error: " + ex.Message);
        }
        return null;
    }

    /// Records a local change and pushes it after a short debounce.
    public void NotifyProjectsChanged(ProjectsConfig config, DateTime modifiedAtUtc)
    {
        // The modification time is stored before the delay. If the push never runs, localModified
        // stays after lastSynced and the next startup pushes instead.
        _instanceState = _config.UpdateInstanceState(state =>
        {
            state.ProjectsModifiedAtUtc = modifiedAtUtc;
        });
        // Cancelling the earlier token means only the last change in a 3 s burst is pushed. The
        // task captures its own token, not the field that later calls replace.
        _pushCts?.Cancel();
        _pushCts = new CancellationTokenSource();
        var cts = _pushCts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(3000, cts.Token);
                await PushInternalAsync(config, modifiedAtUtc);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                LogService.Log("ProjectSync", "Debounce push error: " + ex.Message);
            }
        });
    }

    /// Forces the server copy over the local one.
    public async Task<ProjectsConfig?> ManualPullAsync()
    {
        if (!_gitIxronex.IsConfigured) return null;
        var (remote, serverUpdatedAt) = await _gitIxronex.PullProjectsConfigAsync();
        if (remote == null) return null;
        remote = MergeLocalRepoPaths(remote, _config.LoadProjects());
        LogService.Log("ProjectSync", $"Manual pull: server={serverUpdatedAt:u}");
        _config.SaveProjects(remote);
        _instanceState = _config.UpdateInstanceState(state =>
        {
            state.ProjectsModifiedAtUtc = serverUpdatedAt;
            state.ProjectsSyncedAtUtc = DateTime.UtcNow;
        });
        return remote;
    }

    /// Remote config comes from the server; RepoPaths values are local filesystem
    /// paths and do not transfer between machines. Keep the receiving machine's
    /// local path when the remote checkout name matches the local project.
    private static ProjectsConfig MergeLocalRepoPaths(ProjectsConfig remote, ProjectsConfig local)
    {
        // Each remote path is replaced by the local path with the same final folder name, compared
        // case-insensitively. For example, remote ".../src/app" and local "D:\work\app" both have
        // the key "app", so the local path is used. Remote paths with no match stay unchanged, and
        // projects with no same-named local project are left alone.
        foreach (var remoteProject in remote.Projects)
        {
            var localProject = local.Projects.FirstOrDefault(p =>
                string.Equals(p.Name, remoteProject.Name, StringComparison.OrdinalIgnoreCase));
            if (localProject == null) continue;

            var remotePrimaryKey = RepoKey(remoteProject.PrimaryRepoPath);
            remoteProject.RepoPaths = remoteProject.RepoPaths
                .Select(remotePath =>
                {
                    var key = RepoKey(remotePath);
                    return localProject.RepoPaths.FirstOrDefault(p =>
                        string.Equals(RepoKey(p), key, StringComparison.OrdinalIgnoreCase)) ?? remotePath;
                })
                .ToList();
            // The primary path is chosen again by key from the merged list, falling back to the
            // first path, or null if there are none.
            remoteProject.PrimaryRepoPath = remoteProject.RepoPaths.FirstOrDefault(p =>
                string.Equals(RepoKey(p), remotePrimaryKey, StringComparison.OrdinalIgnoreCase))
                ?? remoteProject.RepoPaths.FirstOrDefault();
        }
        return remote;
    }

    /// <summary>
    /// Trailing separators are trimmed first, so "C:\x\app\" gives "app"; a blank path gives an
    /// empty key.
    /// </summary>
    private static string RepoKey(string path) =>
        string.IsNullOrWhiteSpace(path) ? "" : Path.GetFileName(path.TrimEnd('/', '\\'));

    /// Forces the local copy over the server one.
    public async Task<bool> ManualPushAsync(ProjectsConfig config)
    {
        if (!_gitIxronex.IsConfigured) return false;
        // A forced push is stamped with the current time, which makes it newer than any other
        // device's last local change.
        var now = DateTime.UtcNow;
        LogService.Log("ProjectSync", "Manual force push.");
        return await PushInternalAsync(config, now);
    }

    private async Task<bool> PushInternalAsync(ProjectsConfig config, DateTime modifiedAtUtc)
    {
        if (!_gitIxronex.IsConfigured) return false;
        var ok = await _gitIxronex.PushProjectsConfigAsync(config, modifiedAtUtc);
        if (ok)
        {
            _instanceState = _config.UpdateInstanceState(state =>
            {
                state.ProjectsSyncedAtUtc = DateTime.UtcNow;
            });
            LogService.Log("ProjectSync", $"Push succeeded at {DateTime.UtcNow:u}");
        }
        else
        {
            // A failed push leaves the sync time unchanged, so the next startup still sees an
            // unsent local change.
            LogService.Log("ProjectSync", "Push failed (will retry on next change or startup).");
        }
        return ok;
    }
}
