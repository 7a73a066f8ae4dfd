/*
 * Decides whether the repository at a path needs an idle sync: true when the working tree has
 * changes or a remote's same-named branch is missing or off HEAD. Checks run in order from install
 * guard to per-remote tip comparison; each early false sets reason, and any exception becomes
 * false carrying its message.
 */
using LibGit2Sharp;
using System.Linq;

namespace Ixronex.Services;

/// <summary>유휴 시 저장소 동기화가 필요한지 판단한다.</summary>
public static class IdleRepoSyncPolicy
{
    public static bool NeedsSync(string path, out string reason)
    {
        reason = "";
        try
        {
            if (RepoInstallGuard.IsInstalling(path)) { reason = "설치 중"; return false; }
            using var r = new Repository(Repository.Discover(path) ?? throw new System.InvalidOperationException("Git 저장소 없음"));
            if (r.Info.CurrentOperation != CurrentOperation.None || r.Info.IsHeadDetached) { reason = "Git 작업 진행 중 또는 detached HEAD"; return false; }
            if (r.Head.Tip is null) { reason = "커밋 없음"; return false; }
            // ixronex 리모트(또는 gitoky)와 origin을 본다.
            var rIxronex = r.Network.Remotes["ixronex"] ?? r.Network.Remotes["gitoky"];
            var rOrigin = r.Network.Remotes["origin"];
            if (rIxronex is null && rOrigin is null) { reason = "원격 없음"; return false; }
            var (ok, porcelain) = GitService.GitStatusPorcelain(path);
            if (!ok) { reason = "상태 조회 실패"; return false; }
            if (!string.IsNullOrWhiteSpace(porcelain)) return true;
            // Remotes are compared as name/HEAD-branch, ixronex first; e.g. HEAD main at abc,
            // ixronex/main at abc, origin/main at def returns true on origin.
            foreach (var remote in new[] { rIxronex, rOrigin }.Where(candidate => candidate is not null)!)
            {
                var tb = r.Branches[remote.Name + "/" + r.Head.FriendlyName];
                // A missing origin branch is skipped only when an ixronex remote exists and HEAD
                // tracks a branch under it.
                if (tb is null && remote == rOrigin && rIxronex is not null &&
                    (r.Head.TrackedBranch?.CanonicalName.StartsWith("refs/remotes/" + rIxronex.Name + "/", System.StringComparison.Ordinal) ?? false))
                    continue; // origin 추적 브랜치가 없어도 HEAD가 oky를 추적하면 건너뛴다
                if (tb?.Tip is null || tb.Tip.Sha != r.Head.Tip.Sha) return true;
            }
            reason = "로컬 변경 및 원격 추적 ref 차이 없음";
            return false;
        }
        catch (System.Exception ex) { reason = "사전 확인 불가: " + ex.Message; return false; }
    }
}
