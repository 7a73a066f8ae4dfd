namespace Ixronex.Models;

/// <summary>
/// State of one worktree, in the order WorktreeInfo.State decides it; lists sort by this order.
/// </summary>
public enum WorktreeState
{
    Stale,
    Working,
    Cleanable,
    NeedsMerge
}
