namespace Ixronex.Services;

/// <summary>Where and as whom project memos are synced.</summary>
public sealed record MemoConnection(string ServerUrl, string Token, string Account);

/// <summary>One earlier text of a memo, kept in its history.</summary>
public sealed class MemoRevision
{
    public string Text { get; set; } = "";
    public DateTime At { get; set; } = DateTime.UtcNow;
}
