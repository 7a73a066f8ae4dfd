/*
 * Checks that IxronexFileService writes repo scripts and links into the repo's .ixronex folder and
 * that fresh service instances read the same data back from disk. The ScriptsChanged and
 * LinksChanged events are static and shared by every test, so each handler filters on this test's
 * repo path and is always detached in finally. A malformed file must come back as an empty list
 * plus an error string, not as an exception.
 */
using System.Collections.Concurrent;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;

namespace Ixronex.Tests;

/// <summary>
/// Repo scripts and links in a repo's .ixronex folder: what the panels write is read
/// back, and each write raises the change event that refreshes the other windows.
/// </summary>
public class PanelIxronexFileTests
{
    private readonly IxronexFileService _files = new();
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own empty temp
    /// directory.
    /// </summary>
    private readonly string _repo = TempGit.NewDir("ixronex-file-");

    /// <summary>
    /// A new service on every call, so the names come from the file on disk and not from any state
    /// that _files keeps.
    /// </summary>
    private List<string> Names() => new IxronexFileService().LoadRepoScripts(_repo).Scripts.Select(s => s.Name).ToList();

    [Fact]
    public void Script_add_reorder_and_delete_are_written_and_read_back()
    {
        var changed = new ConcurrentBag<string>();
        // The event is static and other tests may write at the same time, hence the repo filter
        // and a thread-safe bag.
        Action<string> onChanged = repo => { if (repo == _repo) changed.Add(repo); };
        IxronexFileService.ScriptsChanged += onChanged;
        try
        {
            var build = new IxronexFileScript { Name = "build", Cmd = "dotnet build", Cwd = "src", Shell = "ps" };
            var test = new IxronexFileScript { Name = "test", Cmd = "dotnet test" };
            var lint = new IxronexFileScript { Name = "lint", Cmd = "npm run lint", ExecMode = "background" };
            // A null return means the write succeeded; the ids used later are read from these same
            // objects after they were added.
            foreach (var s in new[] { build, test, lint }) Assert.Null(_files.AddScript(_repo, s));
            Assert.Equal(new[] { "build", "test", "lint" }, Names());

            // Dragging lint above build: ids not listed keep their order after the listed ones.
            Assert.Null(_files.SaveScriptOrder(_repo, new[] { lint.Id, build.Id }));
            Assert.Equal(new[] { "lint", "build", "test" }, Names());
            Assert.Null(_files.RemoveScript(_repo, test.Id));

            var (scripts, error) = new IxronexFileService().LoadRepoScripts(_repo);
            Assert.Null(error);
            Assert.Equal(new[] { "lint", "build" }, scripts.Select(s => s.Name));
            var read = scripts[1];
            // Fields round-trip unchanged, and an ExecMode that was never set reads back as null
            // rather than a default.
            Assert.Equal((build.Id, "dotnet build", "src", "ps", (string?)null), (read.Id, read.Cmd, read.Cwd, read.Shell, read.ExecMode));
            Assert.Equal("background", scripts[0].ExecMode);
            // Five writes give five events: three adds, one reorder and one remove.
            Assert.Equal(5, changed.Count);
        }
        finally { IxronexFileService.ScriptsChanged -= onChanged; }
    }

    [Fact]
    public void A_hand_written_script_without_id_keeps_a_stable_id_and_can_be_deleted()
    {
        // The scripts file is written by hand, with entries that carry no Id field.
        var folder = Directory.CreateDirectory(Path.Combine(_repo, IxronexFileService.IxronexFolder)).FullName;
        File.WriteAllText(Path.Combine(folder, IxronexFileService.ScriptsFile),
            """{ "Scripts": [ { "Name": "serve", "Cmd": "npm start" }, { "Name": "e2e", "Cmd": "npm run e2e" } ] }""");

        var id = _files.LoadRepoScripts(_repo).Scripts[0].Id;
        // A second, separate service loading the same file gives the same id, so the id is not
        // made afresh on each load and can be used to delete the entry.
        Assert.Equal(id, new IxronexFileService().LoadRepoScripts(_repo).Scripts[0].Id);

        Assert.Null(_files.RemoveScript(_repo, id));
        Assert.Equal(new[] { "e2e" }, Names());
    }

    [Fact]
    public void Broken_files_report_errors_instead_of_throwing()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_repo, IxronexFileService.IxronexFolder)).FullName;
        // Both files are cut off in the middle of an array, so JSON parsing fails.
        File.WriteAllText(Path.Combine(folder, IxronexFileService.ScriptsFile), "{ \"Scripts\": [ ");
        File.WriteAllText(Path.Combine(folder, IxronexFileService.LinksFile), "[");

        var (scripts, scriptError) = _files.LoadRepoScripts(_repo);
        var (links, linkError) = _files.LoadRepoLinks(_repo);

        Assert.Empty(scripts);
        // The error text starts with a fixed prefix for each file kind: scripts here, links below.
        Assert.StartsWith("스크립트 파싱 오류", scriptError);
        Assert.Empty(links);
        Assert.StartsWith("링크 파싱 오류", linkError);
        // A directory with no .ixronex folder gives an empty list.
        Assert.Empty(_files.LoadRepoScripts(TempGit.NewDir()).Scripts);
    }

    [Fact]
    public void Repo_links_are_written_and_read_back_with_their_repo_path_fields()
    {
        var changed = 0;
        // Interlocked is used because the static event can fire from other threads.
        Action<string> onChanged = repo => { if (repo == _repo) Interlocked.Increment(ref changed); };
        IxronexFileService.LinksChanged += onChanged;
        try
        {
            Assert.Null(_files.SaveRepoLinks(_repo, new List<IxronexLink>
            {
                new() { Name = "board", Url = "https://example.com/board" },
                new() { Name = "spec", Url = "repo://app/docs/spec.md", Kind = "repo-path", RepoKey = "app", Path = "docs/spec.md" },
            }));

            var (links, error) = new IxronexFileService().LoadRepoLinks(_repo);

            Assert.Null(error);
            Assert.Equal(new[] { "board", "spec" }, links.Select(l => l.Name));
            // A plain URL link saved without a Kind reads back with Kind null.
            Assert.Null(links[0].Kind);
            Assert.Equal(("repo-path", "app", "docs/spec.md"), (links[1].Kind, links[1].RepoKey, links[1].Path));
            // One SaveRepoLinks call writes the whole list and raises the event once.
            Assert.Equal(1, changed);
        }
        finally { IxronexFileService.LinksChanged -= onChanged; }
    }
}
