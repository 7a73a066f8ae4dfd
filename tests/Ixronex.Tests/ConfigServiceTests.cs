/*
 * Checks that ConfigService round-trips the project list, the project groups and the default
 * project name through its folder.
 */
using Ixronex.Models;
using Ixronex.Services;
using Xunit;

namespace Ixronex.Tests;

public class ConfigServiceTests
{
    [Fact]
    public void Projects_saved_are_read_back()
    {
        // A fresh temporary folder, so no earlier config can be read back.
        var dir = Directory.CreateTempSubdirectory("ixronex-config-").FullName;
        var config = new ConfigService(dir);
        config.SaveProjects(new ProjectsConfig
        {
            Projects = { new IxronexProject { Name = "alpha" } },
            ProjectGroups = { "work" },
            DefaultProjectName = "alpha"
        });

        // A second instance on the same folder, so the values must come back from what the first
        // one wrote there.
        var loaded = new ConfigService(dir).LoadProjects();

        Assert.Equal("alpha", Assert.Single(loaded.Projects).Name);
        Assert.Equal(new[] { "work" }, loaded.ProjectGroups);
        Assert.Equal("alpha", loaded.DefaultProjectName);
    }
}
