namespace Ixronex.Models;

/// <summary>
/// Point-in-time view of one monitored repo: its cached state, whether a
/// refresh is running and the priority it is currently handled with.
/// </summary>
public sealed record RepoMonitorSnapshot(
    string                 Path,
    CachedRepoState        State,
    bool                   IsRefreshing,
    RepoPriority           EffectivePriority);
