namespace Ixronex.ViewModels;

/// <summary>
/// Event args for a mouse wheel gesture over a section, with Ctrl/Shift modifier flags.
/// </summary>
public sealed class SectionWheelEventArgs : EventArgs
{
    public string SectionId { get; }
    public int Delta { get; }
    public bool Ctrl { get; }
    public bool Shift { get; }

    /// <summary>
    /// Delta is kept as passed; the sign gives the wheel direction and Ctrl and Shift let handlers
    /// pick zoom or horizontal scroll.
    /// </summary>
    public SectionWheelEventArgs(string sectionId, int delta, bool ctrl, bool shift)
    {
        SectionId = sectionId;
        Delta = delta;
        Ctrl = ctrl;
        Shift = shift;
    }
}
