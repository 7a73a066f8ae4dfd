/*
 * Branch name paired with a flag that marks the repository's default branch.
 */
namespace Ixronex.Models;

public class GitIxronexBranch
{
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
}
