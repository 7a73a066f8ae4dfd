namespace Ixronex.Services;

/// <summary>One active display: its GDI device name, connector kind and friendly name.</summary>
public sealed record DisplayTarget(string GdiDeviceName, string Connector, string Name);
