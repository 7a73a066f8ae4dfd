namespace Ixronex.Models;

/// <summary>A repo on the server (read with snake_case names).</summary>
public class GitIxronexRepo
{
    public string Name { get; set; } = "";
    public string CloneUrl { get; set; } = "";
    public string DefaultBranch { get; set; } = "";
}
