using System.Collections.Generic;

namespace Ixronex.Models;

/// <summary>
/// Mutable git status of one repo plus its worktrees; the Ixronex* members track sync against Ixronex
/// master separately from origin.
/// </summary>
public class RepoGitStatus
{
    /// <summary>
    /// Empty string rather than null when no branch has been read yet.
    /// </summary>
    public string Branch { get; set; } = "";
    /// <summary>
    /// True when the repo has a real remote URL configured.
    /// Use IxronexHasRemote to detect the Ixronex ref independently.
    /// </summary>
    public bool HasOriginRemote { get; set; }
    /// <summary>
    /// Sync colour against origin; IxronexColor holds the colour against Ixronex master.
    /// </summary>
    public GitStatusColor Color { get; set; }
    public bool HasUncommitted { get; set; }
    /// <summary>
    /// Kept next to ChangedFiles; nothing here forces the count to equal the list length.
    /// </summary>
    public int UncommittedCount { get; set; }
    public List<string> ChangedFiles { get; set; } = new();
    public bool HasUnpushed { get; set; }
    /// <summary>
    /// AheadBy and BehindBy are commit counts; HasUnpushed and HasBehind are set on their own and
    /// are not computed from them.
    /// </summary>
    public int AheadBy { get; set; }
    public bool HasBehind { get; set; }
    public int BehindBy { get; set; }
    /// <summary>
    /// Null when the status was read without error.
    /// </summary>
    public string? ErrorMessage { get; set; }
    public List<WorktreeInfo> Worktrees { get; set; } = new();

    // ---- Ixronex remote ----

    /// <summary>Sync state of the branch against Ixronex master.</summary>
    public GitStatusColor IxronexColor { get; set; }

    /// <summary>True when an Ixronex remote ref exists for this branch.</summary>
    public bool IxronexHasRemote { get; set; }

    /// <summary>Local commits not yet merged into Ixronex master.</summary>
    public int IxronexAheadBy { get; set; }

    /// <summary>Ixronex master commits the local branch hasn't pulled in yet.</summary>
    public int IxronexBehindBy { get; set; }

    /// <summary>Local branch is not merged into Ixronex master and has commits
    /// that haven't been pushed to Ixronex.</summary>
    public bool IxronexBranchUnpublished { get; set; }

    /// <summary>True when the ONLY remote configured is Ixronex's own remote,
    /// i.e. <c>origin</c> doesn't exist.</summary>
    public bool IsIxronexOnlyOrigin { get; set; }
}
