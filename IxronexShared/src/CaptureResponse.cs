/*
 * Result record describing a stored capture and how it was classified.
 */
namespace Ixronex.Shared;

public record CaptureResponse
{
    public long Id { get; init; }
    public string Text { get; init; } = "";
    public string ProjectKey { get; init; } = "";
    public string Category { get; init; } = "";
    public List<string> Tags { get; init; } = new();
    public float Confidence { get; init; }
    public string MatchReason { get; init; } = "";
    /// <summary>
    /// With no default, an unset value is DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
}
