/*
 * Holds one queued work item for RepoAgent, whose loop branches on its kind.
 */
namespace Ixronex.Services;

/// <summary>
/// FetchAndRefresh fetches before reading status; any other kind only reads status.
/// </summary>
public readonly record struct RepoCommand(RepoCommandKind Kind);
