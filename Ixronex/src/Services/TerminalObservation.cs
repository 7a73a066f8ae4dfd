namespace Ixronex.Services;

/// <summary>How sure a terminal row's state is: read now, kept from earlier, or none.</summary>
public enum TerminalObservationConfidence
{
    Unavailable,
    Confirmed,
    Retained,
    Restored,
    Held
}

/// <summary>Whether a terminal's shell process still runs.</summary>
public enum TerminalProcessState
{
    Unknown,
    Running,
    Exited
}

/// <summary>Whether a terminal's tab is shown in a Windows Terminal window.</summary>
public enum TerminalUiState
{
    Unknown,
    None,
    Attached,
    Detached
}
