namespace Ixronex.Models;

/// <summary>
/// Persisted screen rectangle for a terminal window.
/// </summary>
public class SavedTerminalRect
{
    /// <summary>
    /// Screen coordinates in pixels; W and H are width and height.
    /// </summary>
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
}
