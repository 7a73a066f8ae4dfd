namespace Ixronex.Models;

/// <summary>Whether a script opens a terminal tab (the default) or runs hidden.</summary>
public enum ExecMode
{
    Terminal,
    Background
}
