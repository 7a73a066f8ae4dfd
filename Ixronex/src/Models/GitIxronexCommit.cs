namespace Ixronex.Models;

/// <summary>A commit in the server's commit list; no caller reads its fields yet.</summary>
public class GitIxronexCommit
{
}
