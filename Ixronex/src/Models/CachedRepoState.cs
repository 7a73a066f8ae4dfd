using System;

namespace Ixronex.Models;

/// <summary>
/// One repo's cached git status + freshness metadata.
/// </summary>
public sealed record CachedRepoState(
    RepoGitStatus          Status,
    bool                   IsVerifiedByCurrentSession,
    DateTime               LastCheckedUtc,
    DateTime?              LastFetchedUtc);
