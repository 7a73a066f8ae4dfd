/*
 * Checks that FileTreeNodeViewModel reads a folder only when it is expanded, folders first and
 * build and VCS folders left out, and that RepoPathRecoveryService lists candidate parent folders
 * and finds a moved clone among them.
 */
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Ixronex.ViewModels;
using Xunit;

namespace Ixronex.Tests;

/// <summary>Explorer tree and the recovery of moved repo clones at start-up.</summary>
public class PanelExplorerTests
{
    [Fact]
    public void Folder_reads_its_entries_only_when_expanded_folders_first_and_skips_build_and_vcs_folders()
    {
        var dir = TempGit.NewDir("ixronex-tree-");
        // The node exists before its entries; since reading waits for expansion, it still sees
        // them.
        var folder = new FileTreeNodeViewModel(dir, isDirectory: true);
        foreach (var sub in new[] { "src", "Docs", ".git", "node_modules", "bin" })
            Directory.CreateDirectory(Path.Combine(dir, sub));
        File.WriteAllText(Path.Combine(dir, "b.txt"), "");
        File.WriteAllText(Path.Combine(dir, "A.md"), "");

        // Not read yet: only the placeholder that gives the row its expander.
        Assert.Equal("", Assert.Single(folder.Children).FullPath);

        folder.IsExpanded = true;

        // Folders come before files, each sorted ignoring case, and .git, node_modules and bin are
        // left out.
        Assert.Equal(new[] { "Docs", "src", "A.md", "b.txt" }, folder.Children.Select(c => c.Name));
        Assert.Equal(new[] { true, true, false, false }, folder.Children.Select(c => c.IsFolder));
        var src = folder.Children[1];
        Assert.Equal(Path.Combine(dir, "src"), src.FullPath);
        // An unexpanded child holds just the placeholder; expanding the empty src leaves nothing.
        Assert.Single(src.Children);
        src.IsExpanded = true;
        Assert.Empty(src.Children);
    }

    [Fact]
    public void Moved_clone_is_found_beside_the_projects_other_repos_or_one_level_under_the_repo_root()
    {
        var root = TempGit.NewDir("ixronex-roots-");
        // Makes a folder under root and runs git init in it.
        string Repo(params string[] parts)
        {
            var path = Path.Combine(new[] { root }.Concat(parts).ToArray());
            Directory.CreateDirectory(path);
            TempGit.Git(path, "init", "-q");
            return path;
        }
        var app = Repo("work", "app");
        var web = Repo("clients", "web");
        var api = Repo("archive", "api");
        // A plain folder with the repo's name is not a clone.
        Directory.CreateDirectory(Path.Combine(root, "work", "web"));

        // Repo paths of the project (app and a missing one), the repo root, then other known repos
        // (app and api).
        var candidates = RepoPathRecoveryService.BuildCandidateParents(
            new[] { app, Path.Combine(root, "gone", "x") }, root, new[] { app, api });

        // The parents of app and api plus the root, each listed once; the missing path's parent
        // adds nothing.
        Assert.Equal(new[] { Path.Combine(root, "work"), root, Path.Combine(root, "archive") }, candidates);
        // work/web is a plain folder and is passed over; web is found one level under the root in
        // clients.
        Assert.Equal(web, RepoPathRecoveryService.FindClone("web", candidates, null, null));
        Assert.Equal(api, RepoPathRecoveryService.FindClone("api", candidates, null, null));
        // A name with no clone anywhere gives null.
        Assert.Null(RepoPathRecoveryService.FindClone("lost", candidates, null, null));
    }
}
