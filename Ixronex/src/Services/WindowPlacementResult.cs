namespace Ixronex.Services;

/// <summary>Result of placing one window.</summary>
public enum WindowPlacementResult
{
    Applied,
    AlreadyAligned,
    Failed
}
