/*
 * Capture input record that defaults to empty Text content stamped with UTC creation time.
 */
namespace Ixronex.Shared;

public record CaptureRequest
{
    public string Text { get; init; } = "";
    public CaptureType Type { get; init; } = CaptureType.Text;
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}
