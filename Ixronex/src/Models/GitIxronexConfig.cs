using System;
namespace Ixronex.Models;

public class GitIxronexConfig
{
    /// <summary>
    /// Holds connection and device state for the git hosting server.
    /// </summary>
    public string ServerUrl { get; set; }
    public string Username  { get; set; }

    /// <summary>Cached token for offline/early-startup use. Prefer CredentialService for reads.</summary>
    [Obsolete("Use CredentialService instead")]
    public string Token     { get; set; }

    /// <summary>
    /// Restricts access to specific repositories on the server.
    /// </summary>
    public bool RepoRestricted { get; set; }

    /// <summary>Whether this device is allowed to use desktop features.</summary>
    public bool DesktopFeatures { get; set; }

    /// <summary>When the per-device API key expires.</summary>
    public DateTime? DeviceKeyExpiresAt { get; set; }

    /// <summary>Last time the auth state was synced (UTC).</summary>
    public DateTime? LastAuthSyncUtc { get; set; }
}
