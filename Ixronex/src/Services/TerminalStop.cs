/*
 * Declares an immutable positional record of five strings: Reason, Kind, Message, At and Id.
 */
namespace Ixronex.Services;

public sealed record TerminalStop(string Reason, string Kind, string Message, string At, string Id);
