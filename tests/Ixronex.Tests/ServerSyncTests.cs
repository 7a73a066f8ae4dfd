/*
 * Runs two signed-in clients against an in-process loopback server that stores the body of a PUT
 * to the projects sync endpoint and returns it for any other method. Device A pushes a projects
 * config that holds absolute repository paths. The uploaded body must contain no local directory,
 * and the caller's object must keep its full paths. Device B then pulls the config and sees each
 * repository reduced to its folder name, the script's repository turned into a key, and the push
 * timestamp. Every request must carry the same bearer token.
 */
using Ixronex.Models;
using Ixronex.Tests.TestSupport;
using Xunit;
using static Ixronex.Tests.TestSupport.ServerLoopback;

namespace Ixronex.Tests;

/// <summary>Projects config sync between two devices through the server.</summary>
public class ServerSyncTests
{
    [Fact]
    public async Task Projects_pushed_by_one_device_are_pulled_by_another_with_repos_by_name_only()
    {
        // Shared by the handler and the assertions. It stays null until a PUT arrives, so a pull
        // before any push gets a 404 and reports no config.
        string? stored = null;
        using var server = new ServerLoopback(async (req, resp) =>
        {
            if (req.Path != "/api/v1/sync/projects") await Reply(resp, 404);
            else if (req.Method == "PUT") { stored = req.Body; await Reply(resp, 200, "{}"); }
            else await Reply(resp, stored == null ? 404 : 200, stored);
        });
        var (deviceA, _) = server.StartSignedIn();
        var (deviceB, _) = server.StartSignedIn();
        Assert.Null((await deviceB.PullProjectsConfigAsync()).config);

        var dirA = TempGit.NewDir();
        var repoA = Path.Combine(dirA, "src", "app");
        var projects = new ProjectsConfig
        {
            ProjectGroups = { "work" },
            Projects =
            {
                new IxronexProject
                {
                    Name = "alpha", RepoPaths = { repoA }, PrimaryRepoPath = repoA,
                    Scripts = { new IxronexScript { Name = "build", Command = "make", RepoPath = Path.Combine(repoA, "tools") } },
                },
            },
        };
        var modified = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        Assert.True(await deviceA.PushProjectsConfigAsync(projects, modified));
        Assert.DoesNotContain(dirA, stored);
        Assert.Equal(repoA, projects.Projects[0].RepoPaths[0]);

        var (pulled, updatedAt) = await deviceB.PullProjectsConfigAsync();

        Assert.Equal(modified, updatedAt);
        Assert.Equal(new[] { "work" }, pulled!.ProjectGroups);
        var project = Assert.Single(pulled.Projects);
        Assert.Equal(("alpha", "app", "app"), (project.Name, Assert.Single(project.RepoPaths), project.PrimaryRepoPath));
        var script = Assert.Single(project.Scripts);
        // The script's path under the tools subfolder is not kept: only the repository key "app"
        // comes back, and RepoPath is null.
        Assert.Equal(("build", "make", "app", (string?)null), (script.Name, script.Command, script.RepoKey, script.RepoPath));
        Assert.All(server.Requests, r => Assert.Equal("Bearer s-1", r.Authorization));
    }
}
