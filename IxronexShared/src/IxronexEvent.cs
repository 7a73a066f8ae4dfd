/*
 * Event record with a free-form Type string, a string-keyed Meta map and a UTC timestamp set at
 * creation.
 */
namespace Ixronex.Shared;

public record IxronexEvent
{
    public string Type { get; init; } = "";
    public string ProjectKey { get; init; } = "";
    public string Summary { get; init; } = "";
    public Dictionary<string, string> Meta { get; init; } = new();
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;
}
