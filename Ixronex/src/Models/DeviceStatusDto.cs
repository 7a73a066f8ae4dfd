namespace Ixronex.Models;

/// <summary>One device's terminal tabs, as the server reports them for the continue list.</summary>
public class DeviceStatusDto
{
    public string DeviceName { get; set; } = "";
    public List<DeviceTabDto> Tabs { get; set; } = new();
}

public class DeviceTabDto
{
    public string Project { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>"working", "asking", "done" or another state word.</summary>
    public string State { get; set; } = "";
    public string? Note { get; set; }
    public DateTime? StartedAt { get; set; }
}
