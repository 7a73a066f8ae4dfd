using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>Reaches the live terminals that a document-and-close pass works on.</summary>
public interface ITerminalSlotCloseBackend
{
    /// <summary>Reads each slot's live terminal and says which can be closed and why.</summary>
    Task<IReadOnlyList<TerminalSlotClosePreview>> PreviewAsync(IReadOnlyList<TerminalSlot> slots, CancellationToken token);

    /// <summary>Types the prompt into the target's agent; null on success, else the error.</summary>
    Task<string?> SendAsync(TerminalSlotCloseTarget target, string prompt, CancellationToken token);

    /// <summary>Reads, per slot id, whether each target has documented its work for this close.</summary>
    Task<IReadOnlyDictionary<string, TerminalSlotCloseReadiness>> CheckAsync(
        IReadOnlyList<TerminalSlotCloseTarget> targets, TerminalSlotCloseTarget? reportOwner, string closeId, CancellationToken token);

    /// <summary>Ends the target's agent and shell; null on success, else the error.</summary>
    Task<string?> ExitAsync(TerminalSlotCloseTarget target, CancellationToken token);
}

/// <summary>The processes of one terminal being exited, and the keystrokes that end them.</summary>
public interface ITerminalSlotExitRuntime
{
    bool ToolAlive { get; }
    bool ShellAlive { get; }
    /// <summary>Asks the agent to exit; null when sent, else the error.</summary>
    string? SendToolExit();
    /// <summary>Asks the shell to exit; null when sent, else the error.</summary>
    string? SendShellExit();
    /// <summary>Waits one polling step.</summary>
    Task Delay(CancellationToken token);
}

/// <summary>Reads what a restore can rely on for each slot: transcripts, handoff files, live processes.</summary>
public interface ITerminalSlotRestoreInspector
{
    Task<IReadOnlyDictionary<string, TerminalSlotRestoreEvidence>> ReadAsync(
        IReadOnlyList<(TerminalSlot Slot, string? Repo)> targets, CancellationToken token);
}
