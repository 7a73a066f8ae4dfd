namespace Ixronex.Models;

/// <summary>Work state shown beside a server repo; the zero value shows no label.</summary>
public enum RepoWorkState
{
    None,
    Working,
    Syncing,
    Error
}
