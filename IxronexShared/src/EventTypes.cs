/*
 * String constants that name event kinds, grouped by dotted prefix into sync, repo, build and
 * session lifecycle events.
 */
namespace Ixronex.Shared;

public static class EventTypes
{
    public const string SyncStarted = "sync.started";
    public const string SyncComplete = "sync.complete";
    public const string SyncFailed = "sync.failed";
    public const string RepoPush = "repo.push";
    public const string BuildDone = "build.done";
    public const string ClaudeStarted = "claude.session.started";
    public const string ClaudeDone = "claude.session.done";
}
