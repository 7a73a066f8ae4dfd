using Ixronex.Helpers;

namespace Ixronex.Models;

/// <summary>One window's outer rectangle, as saved in a window snapshot.</summary>
public record WindowPositionEntry(nint Handle, string ProcessName, string Title, Win32Api.RECT OuterRect);
