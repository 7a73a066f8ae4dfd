namespace Ixronex.Models;

/// <summary>How an arrange preset places windows.</summary>
public enum ArrangeMode
{
    Grid,
    Ratio,
    ExplicitCell
}
