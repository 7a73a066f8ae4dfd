/*
 * Exercises GitService and GitCoordinator against real temporary git repositories made by the
 * test-support helpers, most with a remote. Each test builds its repos, changes them with plain
 * git commands or with commits pushed from another clone, and then asserts what GetRepoStatus,
 * SyncRepo, PullRepo and the worktree calls report. The worktree test calls
 * InvalidateWorktreeCache before reading the status again, because it changes worktrees behind the
 * service's back.
 */
using Ixronex.Models;
using Ixronex.Services;
using Xunit;
using static Ixronex.Tests.TestSupport.GitRepos;
using static Ixronex.Tests.TestSupport.TempGit;

namespace Ixronex.Tests;

public class GitServiceTests
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so no state is carried between tests.
    /// </summary>
    private readonly GitService _git = new();

    /// <summary>
    /// Trimmed because rev-parse ends its output with a newline.
    /// </summary>
    private static string Head(string dir, string rev = "HEAD") => Git(dir, "rev-parse", rev).Trim();

    // A watched repo's agent reads its status and the coordinator reports it.
    [Fact]
    public async Task Watched_repo_status_reaches_the_coordinator_event()
    {
        // An untracked file gives the watcher a change to report.
        var repo = NewRepo(out _, withRemote: true);
        File.WriteAllText(Path.Combine(repo, "new.txt"), "x");
        // Disposed at the end of the test, which stops its watching.
        await using var coordinator = new GitCoordinator(new GitService());
        // Continuations run asynchronously so the test does not resume on the thread raising the
        // event; TrySetResult ignores any later reports.
        var reported = new TaskCompletionSource<RepoGitStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        coordinator.RepoStatusChanged += (_, status) => reported.TrySetResult(status);

        coordinator.WatchRepos([repo]);

        // The timeout fails the test instead of letting it hang when no report comes.
        var status = await reported.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("main", status.Branch);
        Assert.Equal(["new.txt"], status.ChangedFiles);
    }

    [Fact]
    public void Status_tells_clean_dirty_ahead_and_behind_apart()
    {
        var repo = NewRepo(out var remote, withRemote: true);
        var clean = _git.GetRepoStatus(repo);
        // Tuples compare several fields in one assert.
        Assert.Equal((GitStatusColor.Green, false, 0, 0), (clean.Color, clean.HasUncommitted, clean.AheadBy, clean.BehindBy));

        File.WriteAllText(Path.Combine(repo, "README.md"), "edited");
        var dirty = _git.GetRepoStatus(repo);
        // One edited tracked file makes the repo dirty with a count of 1.
        Assert.Equal((GitStatusColor.Blue, true, 1), (dirty.Color, dirty.HasUncommitted, dirty.UncommittedCount));

        Git(repo, "commit", "-qam", "local");
        var ahead = _git.GetRepoStatus(repo);
        // The commit clears the dirty state and leaves the repo one commit ahead.
        Assert.Equal((GitStatusColor.Blue, 1, true, 0), (ahead.Color, ahead.AheadBy, ahead.HasUnpushed, ahead.BehindBy));

        Git(repo, "push");
        PushFromOtherClone(remote!, "other.txt", "o");
        Git(repo, "fetch");
        var behind = _git.GetRepoStatus(repo);
        // Pushing first makes the repo even; the other clone's commit, once fetched, leaves it one
        // behind with nothing ahead.
        Assert.Equal((GitStatusColor.Orange, 0, 1, true), (behind.Color, behind.AheadBy, behind.BehindBy, behind.HasBehind));

        // A branch no remote has: every commit that is on no remote waits to be pushed.
        Git(repo, "checkout", "-qb", "feature");
        Commit(repo, "f.txt", "f");
        // Only f.txt counts, because the earlier commits already reached the remote through the
        // push on main.
        Assert.Equal(1, _git.GetRepoStatus(repo).AheadBy);
    }

    [Fact]
    public void Status_of_a_folder_git_cannot_read_is_red()
    {
        // A missing folder and a folder that is not a repo are both red; only the second is
        // checked for a message.
        var missing = _git.GetRepoStatus(Path.Combine(NewDir(), "gone"));
        var notRepo = _git.GetRepoStatus(NewDir());
        Assert.Equal(GitStatusColor.Red, missing.Color);
        Assert.Equal(GitStatusColor.Red, notRepo.Color);
        Assert.NotNull(notRepo.ErrorMessage);
    }

    // One repo synced by GitService.
    [Fact]
    public void SyncRepo_pushes_local_commits_then_finds_nothing_to_sync()
    {
        var repo = NewRepo(out var remote, withRemote: true);
        Commit(repo, "a.txt", "a");

        // The first sync pushes the new commit; the second finds the remote already equal and
        // reports nothing to sync.
        Assert.Equal(GitService.SyncResult.Success, _git.SyncRepo(repo).Result);
        Assert.Equal(Head(repo), Head(remote!, "main"));
        Assert.Equal(GitService.SyncResult.NothingToSync, _git.SyncRepo(repo).Result);
    }

    [Fact]
    public void SyncRepo_rebases_local_commits_onto_new_remote_commits()
    {
        var repo = NewRepo(out var remote, withRemote: true);
        PushFromOtherClone(remote!, "theirs.txt", "t");
        var theirs = Head(remote!, "main");
        Commit(repo, "mine.txt", "m");

        Assert.Equal(GitService.SyncResult.Success, _git.SyncRepo(repo).Result);
        // The local commit is replayed on top of the remote's, so the commit under HEAD is theirs.
        Assert.Equal(theirs, Head(repo, "HEAD~1"));
        Assert.Equal(Head(repo), Head(remote!, "main"));
    }

    [Fact]
    public void SyncRepo_hands_what_needs_judgement_to_an_agent()
    {
        // Uncommitted changes.
        var dirty = NewRepo(out _, withRemote: true);
        File.WriteAllText(Path.Combine(dirty, "README.md"), "edited");
        // Uncommitted changes alone are enough to refuse an automatic sync.
        Assert.Equal(GitService.SyncResult.NeedsClaude, _git.SyncRepo(dirty).Result);

        // A conflicting remote commit: the rebase is undone and nothing is pushed.
        var conflict = NewRepo(out var remote, withRemote: true);
        PushFromOtherClone(remote!, "README.md", "theirs");
        var theirs = Head(remote!, "main");
        Commit(conflict, "README.md", "mine");
        var mine = Head(conflict);
        Assert.Equal(GitService.SyncResult.NeedsClaude, _git.SyncRepo(conflict).Result);
        // The local head is unchanged, no rebase is left in progress, and the remote still points
        // at its own commit.
        Assert.Equal(mine, Head(conflict));
        Assert.False(Directory.Exists(Path.Combine(conflict, ".git", "rebase-merge")));
        Assert.Equal(theirs, Head(remote!, "main"));

        // GitIxronex is the base remote; origin holds a commit GitIxronex lacks.
        var twoRemotes = NewRepo(out var origin, withRemote: true);
        // Adds the second remote "ixronex", so the repo has two remotes to keep in step.
        AddRemote(twoRemotes, "ixronex");
        PushFromOtherClone(origin!, "origin-only.txt", "o");
        Assert.Equal(GitService.SyncResult.NeedsClaude, _git.SyncRepo(twoRemotes).Result);
    }

    [Fact]
    public void SyncRepo_fails_without_a_remote_or_a_folder()
    {
        // A repo with no remote and a folder that does not exist both fail.
        Assert.Equal(GitService.SyncResult.Failed, _git.SyncRepo(NewRepo(out _)).Result);
        Assert.Equal(GitService.SyncResult.Failed, _git.SyncRepo(Path.Combine(NewDir(), "gone")).Result);
    }

    // A behind repo is fast-forwarded; a diverged one is left as it is.
    [Fact]
    public void PullRepo_fast_forwards_and_never_merges()
    {
        var repo = NewRepo(out var remote, withRemote: true);
        PushFromOtherClone(remote!, "b.txt", "b");
        Git(repo, "fetch");
        // A behind repo with no local commits is fast-forwarded to the remote head.
        Assert.True(_git.PullRepo(repo).Ok);
        Assert.Equal(Head(remote!, "main"), Head(repo));

        PushFromOtherClone(remote!, "c.txt", "c");
        Commit(repo, "local.txt", "l");
        var local = Head(repo);
        // Both sides now have a new commit, so the pull refuses and the local head is left as it
        // was.
        Assert.False(_git.PullRepo(repo).Ok);
        Assert.Equal(local, Head(repo));
    }

    // The worktree states, then the clean-up as WorkspaceViewModel.CleanWorktrees runs it.
    [Fact]
    public void Worktrees_are_classified_and_the_removable_ones_cleaned()
    {
        var repo = NewRepo(out _);
        // Each worktree gets a new branch of its own in a separate temporary folder.
        string AddWorktree(string branch)
        {
            var path = Path.Combine(NewDir("ixronex-wt-"), branch);
            Git(repo, "worktree", "add", "-qb", branch, path);
            return path;
        }
        // Branched at HEAD with no commits of its own, so it is already merged.
        var merged = AddWorktree("merged");
        // Its own commit makes it unmerged.
        Commit(AddWorktree("unmerged"), "u.txt", "u");
        var working = AddWorktree("working");
        // An untracked file makes it a worktree in use.
        File.WriteAllText(Path.Combine(working, "w.txt"), "w");
        // The folder is deleted while git still lists the worktree.
        Directory.Delete(AddWorktree("stale"), recursive: true);

        var states = _git.GetRepoStatus(repo).Worktrees.ToDictionary(w => w.Branch, w => w.State);
        Assert.Equal(WorktreeState.Cleanable, states["merged"]);
        Assert.Equal(WorktreeState.NeedsMerge, states["unmerged"]);
        Assert.Equal(WorktreeState.Working, states["working"]);
        Assert.Equal(WorktreeState.Stale, states["stale"]);

        // Removing the merged worktree and pruning the stale one leaves only the unmerged and
        // working ones.
        Assert.True(GitService.RemoveWorktree(repo, merged).Ok);
        Assert.True(GitService.PruneWorktrees(repo).Ok);
        GitService.InvalidateWorktreeCache(repo);
        Assert.Equal(["unmerged", "working"], _git.GetRepoStatus(repo).Worktrees.Select(w => w.Branch).Order());
        // The worktree with changes cannot be removed.
        Assert.False(GitService.RemoveWorktree(repo, working).Ok);
    }
}
