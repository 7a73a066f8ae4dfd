/*
 * Immutable record of one title generation run: nullable title plus context, outputs, fallback,
 * process results, timing and outcome.
 */
namespace Ixronex.Services
{
    public sealed record TerminalTitleGenerationResult(
        string? Title,
        string PreparedContext,
        string RawOutput,
        string ExtractedTitle,
        string FallbackTitle,
        string Stderr,
        int? ExitCode,
        long DurationMs,
        string Outcome,
        string Error);
}
