using System.Collections.Generic;

namespace Ixronex.Models;

/// <summary>projects.json: the projects, their home-screen groups and the project opened first.</summary>
public class ProjectsConfig
{
    public List<IxronexProject> Projects { get; set; } = new();
    public List<string> ProjectGroups { get; set; } = new();
    /// <summary>Null means no default project; the first project is used.</summary>
    public string? DefaultProjectName { get; set; }
}
