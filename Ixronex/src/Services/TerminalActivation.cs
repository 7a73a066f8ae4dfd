namespace Ixronex.Services;

/// <summary>A Windows Terminal window the activation helper found (its stdout is a JSON list of these).</summary>
public sealed record TerminalActivationCandidate(long Hwnd, int Pid, string Title);

public sealed record TerminalActivationResult(bool Activated, string Reason);
