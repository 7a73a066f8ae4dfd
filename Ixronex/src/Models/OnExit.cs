namespace Ixronex.Models;

/// <summary>
/// What a terminal script's tab does when the script ends: Auto closes it, pausing first when a
/// PowerShell script failed; Keep leaves it open; Close always closes it.
/// </summary>
public enum OnExit
{
    Auto,
    Keep,
    Close
}
