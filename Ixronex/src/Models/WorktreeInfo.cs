using System.Collections.Generic;

namespace Ixronex.Models;

public class WorktreeInfo
{
    public string Path { get; set; } = "";
    /// <summary>
    /// Empty string rather than null when the branch is unknown.
    /// </summary>
    public string Branch { get; set; } = "";
    public int UncommittedCount { get; set; }
    public List<string> ChangedFiles { get; set; } = new();

    /// <summary>ベース分岐からのコミット数 (ahead)。</summary>
    public int UnmergedCommits { get; set; }

    /// <summary>main より先にあるコミット数。</summary>
    public int MainAhead { get; set; }

    /// <summary>main より後にあるコミット数。</summary>
    public int MainBehind { get; set; }

    /// <summary>main 基準で比較できたかどうか。</summary>
    public bool CountedAgainstMain { get; set; }

    /// <summary>main branch name。State 計算には使わない。</summary>
    public string MainBranch { get; set; } = "";

    /// <summary>
    /// Set for worktrees git reports as prunable; overrides every other field in State.
    /// </summary>
    public bool IsPrunable { get; set; }

    /// <summary>優先度順に判定:
    /// 1) Prunable &gt; 2) Working (uncommitted) &gt; 3) Cleanable (UnmergedCommits=0) &gt; 4) NeedsMerge</summary>
    public WorktreeState State
    {
        get
        {
            // Order matters: a prunable worktree reads Stale even with uncommitted changes, and
            // uncommitted changes win over any commit count.
            if (IsPrunable)       return WorktreeState.Stale;
            if (UncommittedCount > 0) return WorktreeState.Working;
            // Zero or below counts as Cleanable, so a negative count from a failed comparison
            // never yields NeedsMerge.
            if (UnmergedCommits <= 0) return WorktreeState.Cleanable;
            return WorktreeState.NeedsMerge;
        }
    }

    /// <summary>人間による判定が必要な状態か。
    /// Uncommitted 変更 or Prunable。</summary>
    public bool NeedsAttention => State is WorktreeState.Stale or WorktreeState.Working;

    /// <summary>未コミット変更があるかどうか (UncommittedCount &gt; 0)。</summary>
    public bool IsDirty => UncommittedCount > 0;
}
