namespace Ixronex.Models;

// Slot enums are saved by name (TerminalSlotStore writes them with JsonStringEnumConverter).

/// <summary>Which agent a terminal slot runs.</summary>
public enum TerminalSlotKind
{
    Claude,
    ClaudeRc,
    Codex,
    CellDev,
    UnknownAgent
}

/// <summary>Lifecycle of a terminal slot; a new slot starts Idle.</summary>
public enum TerminalSlotState
{
    Idle,
    Empty,
    Creating,
    Opening,
    Starting,
    Running,
    Attached,
    Detached,
    Closing,
    Stopped,
    Missing,
    Interrupted,
    Failed,
    Orphaned,
    Unknown
}

/// <summary>How a slot's agent is started; anything but NewConversation is a restore.</summary>
public enum TerminalSlotStartMode
{
    NewConversation,
    Resume,
    Handoff
}

/// <summary>Progress of a slot's document-and-close request.</summary>
public enum TerminalSlotClosePhase
{
    None,
    Documenting,
    Waiting,
    Ready,
    Verifying,
    Exiting,
    Done,
    Failed,
    Canceled
}

/// <summary>Why a slot's session ended without being closed through Ixronex.</summary>
public enum TerminalSlotInterruption
{
    None,
    WindowClosed,
    Crash,
    CrashOrPowerLoss,
    LostExitUnknown,
    Reboot,
    CloseFailed,
    RestartFailed
}

/// <summary>What is known of a slot's recorded processes.</summary>
public enum SlotProcessEvidence
{
    Unknown,
    Alive,
    Dead
}
