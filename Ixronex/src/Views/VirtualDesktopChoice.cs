namespace Ixronex.Views;

/// <summary>A virtual desktop offered in a picker; IsCurrent marks the desktop shown when it opened.</summary>
public sealed record VirtualDesktopChoice(Guid Id, string DisplayName, bool IsCurrent);
