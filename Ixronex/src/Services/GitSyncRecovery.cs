namespace Ixronex.Services;

public static class GitSyncRecovery
{
    /// <summary>
    /// 표시할 조치 후보와 순서. 추천 조치가 있으면 맨 앞에 온다.
    /// </summary>
    public static IReadOnlyList<GitSyncAction> ActionsFor(GitSyncRunResult result)
    {
        var all = new List<GitSyncAction>();
        // Duplicates are dropped, so the recommended action appears only once, at the front, even
        // if the same action is added again later.
        void Add(GitSyncAction a, bool when = true) { if (when && !all.Contains(a)) all.Add(a); }

        var rec = Recommend(result);
        if (rec is not null) Add(rec.Value);

        bool hasPath = result.Outcome != GitSyncOutcome.SkippedNoPath;
        bool hasRemote = result.Outcome != GitSyncOutcome.SkippedNoRemote;
        // Retry and running in a terminal are offered only when there is both a path and a remote
        // to sync.
        Add(GitSyncAction.Retry, hasPath && hasRemote);
        Add(GitSyncAction.RunInTerminal, hasPath && hasRemote);
        Add(GitSyncAction.ResolveWithAgent, hasPath);
        Add(GitSyncAction.ShowOutput, !string.IsNullOrWhiteSpace(result.Output));
        // Clear is always offered last.
        Add(GitSyncAction.Clear);

        return all;
    }

    /// <summary>
    /// 실패 원인에 따른 추천 다음 조치. null = 추천 없음.
    /// </summary>
    public static GitSyncAction? Recommend(GitSyncRunResult result)
    {
        if (result.Outcome == GitSyncOutcome.SkippedDirty)
            return GitSyncAction.ResolveWithAgent; // 미커밋 변경은 앱이 풀면 안 되는 일

        // Success and the other skipped outcomes get no recommendation.
        if (result.Outcome != GitSyncOutcome.Failed) return null;

        return result.Kind switch
        {
            GitSyncFailureKind.Hook => GitSyncAction.RunInTerminal,          // 훅 로그는 터미널에서 직접 봐야 읽힌다
            GitSyncFailureKind.Rejected => GitSyncAction.ResolveWithAgent,
            GitSyncFailureKind.OriginAhead => GitSyncAction.ResolveWithAgent,
            GitSyncFailureKind.Diverged => GitSyncAction.ResolveWithAgent,
            GitSyncFailureKind.RebaseConflict => GitSyncAction.ResolveWithAgent,
            GitSyncFailureKind.Verify => GitSyncAction.Retry,
            GitSyncFailureKind.Auth => result.FailedRemote == "ixronex" ? GitSyncAction.ReauthGitIxronex : GitSyncAction.RunInTerminal,
            _ => GitSyncAction.Retry,
        };
    }
}
