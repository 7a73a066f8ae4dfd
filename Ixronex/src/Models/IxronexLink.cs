namespace Ixronex.Models;

/// <summary>A project or repo link: a URL, or with Kind "repo-path" a path inside a repo.</summary>
public class IxronexLink
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>Null for a URL link; "repo-path" for a path inside the repo named by RepoKey.</summary>
    public string? Kind { get; set; }
    public string? RepoKey { get; set; }
    public string? Path { get; set; }

    public override string ToString() => Name;
}
