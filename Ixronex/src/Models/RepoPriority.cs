namespace Ixronex.Models;

/// <summary>How closely a repo is watched: higher values are polled more often.</summary>
public enum RepoPriority
{
    Background,
    OpenWindow,
    Visible
}
