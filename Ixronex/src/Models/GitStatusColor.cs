namespace Ixronex.Models;

/// <summary>Sync colour of a branch against its remote.</summary>
public enum GitStatusColor
{
    /// <summary>Not checked yet.</summary>
    Unknown,
    Green,
    Blue,
    Orange,
    Red
}
