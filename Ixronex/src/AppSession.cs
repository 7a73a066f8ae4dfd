using System;

namespace Ixronex;

/// <summary>
/// Identifies the current Ixronex session (process lifetime). Two concurrently running
/// Ixronex instances will have different ids.
/// </summary>
public static class AppSession
{
    /// <summary>
    /// "N" format gives 32 hex digits without hyphens; set once per process.
    /// </summary>
    public static readonly string CurrentSessionId = Guid.NewGuid().ToString("N");
}
