namespace Ixronex.Models;

/// <summary>Shell a script runs in; stored as a number, in the dialog's index order.</summary>
public enum ShellType
{
    PowerShell,
    Cmd,
    Bash
}
