/*
 * Holds one record of terminal work: sequence number, session id, base title, start and finish
 * times, and SentAt, null until assigned.
 */
using System.Text.Json;

namespace Ixronex.Services;

public sealed class TerminalWorkEntry
{
    public int Seq { get; init; }
    public string SessionId { get; init; } = "";
    public string BaseTitle { get; init; } = "";
    public DateTime WorkingStartedAt { get; init; }
    public DateTime FinishedAt { get; init; }
    public DateTime? SentAt { get; set; }
}
