/*
 * Shapes for pending remote launch requests that Newtonsoft.Json maps to snake_case JSON keys,
 * with an empty list and empty strings as defaults.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// 대기 중인 원격 실행 요청 목록.
/// </summary>
public sealed class PendingRemoteLaunchList
{
    [JsonProperty("launches")]
    public List<PendingRemoteLaunch> Launches { get; set; } = new();
}

public sealed class PendingRemoteLaunch
{
    [JsonProperty("command_id")]
    public string CommandId { get; set; } = "";

    [JsonProperty("target_device_key")]
    public string TargetDeviceKey { get; set; } = "";

    [JsonProperty("repo_key")]
    public string RepoKey { get; set; } = "";

    /// <summary>
    /// Kept as the raw string from JSON and may be null.
    /// </summary>
    [JsonProperty("expires_at")]
    public string? ExpiresAt { get; set; }
}
