/*
 * Immutable record grouping terminal sessions under one repository, flagging other or ambiguous
 * groups, with slots defaulting to an empty list.
 */
namespace Ixronex.Services;

public sealed record TerminalRepoProjection(string Key, string Name, string Project, string Path,
    bool IsOther, bool IsAmbiguous, System.Collections.Generic.IReadOnlyList<Ixronex.Models.TerminalSession> Terminals)
{
    public System.Collections.Generic.IReadOnlyList<Ixronex.Models.TerminalSlot> Slots { get; init; } = System.Array.Empty<Ixronex.Models.TerminalSlot>();
}
