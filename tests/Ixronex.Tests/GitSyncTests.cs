/*
 * Runs the generated sync script against temporary repos through RepoGitSyncRunner. It also checks
 * how script output is classified into an outcome, a failure kind and a failed remote, and which
 * follow-up actions GitSyncRecovery offers for each. The remaining tests check what
 * AutoCommitService commits before an idle sync and which repos IdleRepoSyncPolicy picks. Repos
 * given a second remote "ixronex" check that the script handles it and origin separately and stops
 * before pushing when they disagree.
 */
using Ixronex.Services;
using Xunit;
using static Ixronex.Tests.TestSupport.GitRepos;
using static Ixronex.Tests.TestSupport.TempGit;

namespace Ixronex.Tests;

public class GitSyncTests
{
    private static string Head(string dir, string rev = "HEAD") => Git(dir, "rev-parse", rev).Trim();

    /// <summary>
    /// Every script run goes through this helper; the shell is put on the path first because the
    /// runner needs it.
    /// </summary>
    private static Task<GitSyncRunResult> RunScript(string repo, bool automatic = false)
    {
        EnsureWindowsShellOnPath();
        return new RepoGitSyncRunner().RunAsync(repo, ExternalAppService.BuildGitSyncScript(automatic), null);
    }

    // The sync-all script, run per repo by RepoGitSyncRunner as RunRepoSyncScriptsAsync does.
    [Fact]
    public async Task Sync_script_pushes_a_repo_and_skips_a_dirty_one()
    {
        var repo = NewRepo(out var remote, withRemote: true);
        Commit(repo, "a.txt", "a");

        // Expected: an origin-only repo with one local commit ends successful, with origin pushed
        // and the ixronex phase never started.
        var pushed = await RunScript(repo);
        Assert.Equal(GitSyncOutcome.Success, pushed.Outcome);
        Assert.Equal((GitSyncRemotePhase.None, GitSyncRemotePhase.Done), (pushed.Ixronex, pushed.Origin));
        Assert.Equal(Head(repo), Head(remote!, "main"));

        File.WriteAllText(Path.Combine(repo, "dirty.txt"), "d");
        // The same repo with an untracked file is skipped rather than run, and the first follow-up
        // offered hands it to an agent.
        var dirty = await RunScript(repo);
        Assert.Equal(GitSyncOutcome.SkippedDirty, dirty.Outcome);
        Assert.Equal(GitSyncAction.ResolveWithAgent, GitSyncRecovery.ActionsFor(dirty)[0]);
    }

    // The run's summary, tallied as RunRepoSyncScriptsAsync tallies it; a missing folder is
    // skipped before any run, as RunOneRepoSyncAsync does.
    [Fact]
    public async Task Sync_summary_counts_dirty_remoteless_and_missing_repos_as_skipped()
    {
        var ahead = NewRepo(out _, withRemote: true);
        Commit(ahead, "a.txt", "a");
        var behind = NewRepo(out var behindRemote, withRemote: true);
        PushFromOtherClone(behindRemote!, "b.txt", "b");
        var dirty = NewRepo(out _, withRemote: true);
        File.WriteAllText(Path.Combine(dirty, "dirty.txt"), "d");
        var results = new List<GitSyncRunResult>();
        // Four runs: ahead, behind, dirty, and a repo with no remote.
        foreach (var repo in new[] { ahead, behind, dirty, NewRepo(out _) })
            results.Add(await RunScript(repo));
        // A missing folder never reaches the runner; its skipped result is built directly.
        results.Add(GitSyncRunResult.Skipped(GitSyncOutcome.SkippedNoPath, "로컬 경로 없음 — 건너뜀"));

        int ok = 0, skipped = 0, failed = 0;
        foreach (var outcome in results)
            if (outcome.Outcome == GitSyncOutcome.Success) ok++;
            else if (outcome.IsSkipped) skipped++;
            else failed++;
        // Example: ahead and behind succeed (2); dirty, remoteless and missing are skipped (3);
        // none fail.
        Assert.Equal((2, 3, 0), (ok, skipped, failed));
    }

    [Fact]
    public async Task Sync_script_stops_before_pushing_when_origin_is_ahead_or_the_rebase_conflicts()
    {
        var repo = NewRepo(out var origin, withRemote: true);
        // The returned path is the new remote's, read below with Head.
        var ixronex = AddRemote(repo, "ixronex");
        PushFromOtherClone(origin!, "origin-only.txt", "o");
        Commit(repo, "mine.txt", "m");
        var originAhead = await RunScript(repo);
        // Origin holds a commit the ixronex remote lacks, so the run fails naming origin and
        // ixronex never gets the local head.
        Assert.Equal((GitSyncFailureKind.OriginAhead, "origin"), (originAhead.Kind, originAhead.FailedRemote));
        Assert.NotEqual(Head(repo), Head(ixronex, "main"));

        var conflict = NewRepo(out var remote, withRemote: true);
        PushFromOtherClone(remote!, "README.md", "theirs");
        Commit(conflict, "README.md", "mine");
        var mine = Head(conflict);
        // A conflicting rebase fails and is undone: head unchanged and no rebase-merge folder
        // left.
        var conflicted = await RunScript(conflict);
        Assert.Equal(GitSyncFailureKind.RebaseConflict, conflicted.Kind);
        Assert.Equal(mine, Head(conflict));
        Assert.False(Directory.Exists(Path.Combine(conflict, ".git", "rebase-merge")));
    }

    // The automatic sync script: a branch that only GitIxronex tracks is not pushed to origin.
    [Fact]
    public async Task Automatic_sync_leaves_a_GitIxronex_only_branch_off_origin()
    {
        var repo = NewRepo(out var origin, withRemote: true);
        AddRemote(repo, "ixronex");
        // The poc branch tracks ixronex only, and one more local commit waits to be pushed.
        Git(repo, "checkout", "-qb", "poc");
        Commit(repo, "poc.txt", "p");
        Git(repo, "push", "-u", "ixronex", "poc");
        Commit(repo, "poc2.txt", "p2");

        var automatic = await RunScript(repo, automatic: true);
        // The automatic run pushes to ixronex only; empty branch output shows origin never got
        // poc.
        Assert.Equal((GitSyncOutcome.Success, GitSyncRemotePhase.Done, GitSyncRemotePhase.None),
            (automatic.Outcome, automatic.Ixronex, automatic.Origin));
        Assert.Equal("", Git(origin!, "branch", "--list", "poc"));

        // The attended run tries origin too, and stops where origin lacks the branch.
        var attended = await RunScript(repo);
        // The attended run also tries origin, which has no poc, and fails there.
        Assert.Equal((GitSyncOutcome.Failed, "origin"), (attended.Outcome, attended.FailedRemote));
    }

    // Sample outputs of the script: how each ends and which follow-up the badge menu puts first.
    // (Enum names as text: the test runner here does not list rows that hold the app's enums.)
    [Theory]
    [InlineData(1, "[sync] remotes ixronex=1 origin=1|> git push ixronex HEAD:refs/heads/main|[sync] pushed ixronex|> git push origin HEAD:refs/heads/main| ! [rejected]        main -> main (fetch first)|동기화 실패: git push origin failed with exit code 1",
        "Rejected", "origin", "ResolveWithAgent")]
    [InlineData(1, "[sync] remotes ixronex=1 origin=0|> git fetch ixronex +refs/heads/main:refs/remotes/ixronex/main|fatal: Authentication failed for 'https://git.example/r.git/'|동기화 실패: git fetch ixronex failed with exit code 128",
        "Auth", "ixronex", "ReauthGitIxronex")]
    [InlineData(1, "[sync] remotes ixronex=0 origin=1|> git fetch origin +refs/heads/main:refs/remotes/origin/main|fatal: could not read Username for 'https://github.com': terminal prompts disabled|동기화 실패: git fetch origin failed with exit code 128",
        "Auth", "origin", "RunInTerminal")]
    [InlineData(1, "[sync] remotes ixronex=0 origin=1|> git push origin HEAD:refs/heads/main|remote: pre-push hook: tests failed|error: failed to push some refs|동기화 실패: git push origin failed with exit code 1",
        "Hook", "origin", "RunInTerminal")]
    [InlineData(0, "[sync] remotes ixronex=1 origin=0|> git ls-remote --heads ixronex refs/heads/main|동기화 실패: GitIxronex SHA 검증 실패: local=a, ixronex=b",
        "Verify", "ixronex", "Retry")]
    public void Script_output_gives_the_failure_and_its_recommended_action(int exitCode, string output,
        string kind, string remote, string first)
    {
        // Rows keep their output on one line, so "|" stands for line breaks. The last row exits
        // with 0 yet is still a failure, so the output is read, not only the exit code.
        var result = GitSyncScriptOutput.Classify(exitCode, output.Replace('|', '\n'));

        // Enum.Parse turns each row's names into the enums.
        Assert.Equal((GitSyncOutcome.Failed, Enum.Parse<GitSyncFailureKind>(kind), remote), (result.Outcome, result.Kind, result.FailedRemote));
        Assert.Equal(Enum.Parse<GitSyncAction>(first), GitSyncRecovery.ActionsFor(result)[0]);
    }

    [Fact]
    public void Recovery_offers_the_full_output_and_no_git_action_for_a_repo_without_a_folder()
    {
        var noFolder = GitSyncRunResult.Skipped(GitSyncOutcome.SkippedNoPath, "로컬 경로 없음 — 건너뜀");
        var failed = GitSyncScriptOutput.Classify(1, "동기화 실패: 무엇인가");

        // A repo without a folder gets only Clear; a failure of unknown kind gets the full list in
        // this order, Retry first.
        Assert.Equal([GitSyncAction.Clear], GitSyncRecovery.ActionsFor(noFolder));
        Assert.Equal([GitSyncAction.Retry, GitSyncAction.RunInTerminal, GitSyncAction.ResolveWithAgent, GitSyncAction.ShowOutput, GitSyncAction.Clear],
            GitSyncRecovery.ActionsFor(failed));
    }

    // The idle sync's auto-commit before the script runs.
    [Fact]
    public async Task Auto_commit_commits_changes_but_not_build_output_nor_too_many_files()
    {
        var repo = NewRepo(out _);
        var service = new AutoCommitService(null, () => []);
        // A clean repo gives nothing to commit.
        Assert.Equal(AutoCommitService.Outcome.NothingToCommit, (await service.CommitIfDirtyAsync(repo, "r")).Outcome);

        File.WriteAllText(Path.Combine(repo, "README.md"), "changed");
        Directory.CreateDirectory(Path.Combine(repo, "node_modules"));
        File.WriteAllText(Path.Combine(repo, "node_modules", "x.js"), "x");
        // Only README.md is committed; node_modules is left out, and the subject names the file.
        var committed = await service.CommitIfDirtyAsync(repo, "r");
        Assert.Equal((AutoCommitService.Outcome.Committed, "chore: README.md 수정"), (committed.Outcome, committed.Subject));
        Assert.Equal("README.md", Git(repo, "show", "--name-only", "--format=", "HEAD").Trim());

        // Writes MaxStagedFiles + 1 files, one over the limit.
        for (int i = 0; i <= AutoCommitService.MaxStagedFiles; i++)
            File.WriteAllText(Path.Combine(repo, $"f{i}.txt"), "f");
        Assert.Equal(AutoCommitService.Outcome.SkippedTooMany, (await service.CommitIfDirtyAsync(repo, "r")).Outcome);
        // Skipping leaves nothing staged.
        Assert.Equal("", Git(repo, "diff", "--cached", "--name-only"));
    }

    // Which repos the idle sync takes.
    [Fact]
    public void Idle_sync_takes_repos_with_changes_or_commits_a_remote_lacks()
    {
        // Discards the reason for the cases that only need the answer.
        bool Needs(string path) => IdleRepoSyncPolicy.NeedsSync(path, out _);

        // A repo without a remote is not taken, and its reason string is checked.
        Assert.False(IdleRepoSyncPolicy.NeedsSync(NewRepo(out _), out var reason));
        Assert.Equal("원격 없음", reason);
        Assert.False(Needs(NewDir()));

        var repo = NewRepo(out _, withRemote: true);
        // A clean repo in step with its remote is not taken.
        Assert.False(Needs(repo));
        File.WriteAllText(Path.Combine(repo, "new.txt"), "n");
        // An untracked file makes it needed, and so does a commit the remote lacks.
        Assert.True(Needs(repo));
        Git(repo, "add", "-A");
        Git(repo, "commit", "-qm", "local");
        Assert.True(Needs(repo));
        Git(repo, "checkout", "-q", "--detach");
        // A detached HEAD is not taken, even with that commit unpushed.
        Assert.False(Needs(repo));

        // A branch that tracks GitIxronex and is in step with it: origin's missing copy does not count.
        var poc = NewRepo(out _, withRemote: true);
        AddRemote(poc, "ixronex");
        Git(poc, "checkout", "-qb", "poc");
        Git(poc, "push", "-u", "ixronex", "poc");
        // In step with ixronex, so the branch's absence on origin does not make it needed.
        Assert.False(Needs(poc));
    }
}
