namespace Ixronex.Models;

/// <summary>One monitor of the topology seen when grid state was saved.</summary>
public class MonitorSnapshot
{
    public string DeviceName { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public int Left { get; set; }
    public int Top { get; set; }
    public uint Dpi { get; set; }
    public bool IsPrimary { get; set; }
}
