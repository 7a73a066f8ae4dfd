/*
 * Describes one push job for a repository branch, with its status, device, error and timing
 * details.
 */
using System;

namespace Ixronex.Models;

public class PushJob
{
    public long Id { get; set; }
    public string RepoName { get; set; } = "";
    /// <summary>
    /// Branch defaults to "main" when it is not set.
    /// </summary>
    public string Branch { get; set; } = "main";
    /// <summary>queued | in_progress | completed | failed</summary>
    public string Status { get; set; } = "";
    /// <summary>
    /// The device fields and ErrorMsg are nullable, so they may be absent.
    /// </summary>
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
    public string? ErrorMsg { get; set; }
    public string GithubUrl { get; set; } = "";
    public DateTime? ClaimedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
