namespace Ixronex.Models;

/// <summary>
/// One repository Ixronex knows about and its Ixronex-remote relationship.
/// </summary>
public readonly record struct RepoInterest(string Path, bool HasIxronexRemote, string IxronexRemoteUrl);
