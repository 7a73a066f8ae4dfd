using System.Collections.Generic;

namespace Ixronex.Models;

public class AppSettings
{
    public bool IsDarkTheme { get; set; } = true;
    /// <summary>
    /// Refresh interval in seconds; the default of 300 is five minutes.
    /// </summary>
    public int AutoRefreshIntervalSeconds { get; set; } = 300;
    /// <summary>
    /// Overlap in pixels between arranged windows, defaulting to one pixel.
    /// </summary>
    public int OverlapPixels { get; set; } = 1;

    /// <summary>Configured Ixronex server URL.</summary>
    public string IxronexServerUrl { get; set; } = "https://server.example";

    /// <summary>Custom sort order for terminal project pills (project names).</summary>
    public List<string> TerminalProjectOrder { get; set; } = new();

    /// <summary>Delay before auto-closing the Repo Agent MD viewer window after opening (seconds).</summary>
    public int MdViewerAutoCloseDelaySecs { get; set; } = 1;

    /// <summary>Last selected agent in the Repo Agent panel (persisted across sessions).</summary>
    public string LastRepoAgent { get; set; } = "Claude";

    /// <summary>Run a gentle synchronization on leave.</summary>
    public bool LeaveSafeSyncEnabled { get; set; } = true;

    /// <summary>Minutes of inactivity required before an idle sync (50 = just under an hour).</summary>
    public int IdleSyncMinutes { get; set; } = 50;

    /// <summary>Master switch for deferred background auto-capture and deferral UI controls.</summary>
    public bool DeferredAutoCaptureEnabled { get; set; } = true;

    /// <summary>Enables whole-project idle capture.</summary>
    public bool IdleDisruptiveCaptureEnabled { get; set; } = true;

    /// <summary>Enables background desktop- and project-owned auto-capture.</summary>
    public bool DesktopOwnedAutoCaptureEnabled { get; set; } = true;

    /// <summary>Edited per-session close-out prompt; null means the built-in one.</summary>
    public string? SessionCloseTemplate { get; set; }

    /// <summary>Edited manager close-out prompt; null means the built-in one.</summary>
    public string? SessionCloseManagerTemplate { get; set; }
}
