using System.Text.Json.Serialization;

namespace Ixronex.Services;

/// <summary>
/// WT 탭 기동 직전 기록하는 메타.
/// </summary>
internal record IxronexTabMeta(
    [property: JsonPropertyName("repo")] string? Repo,
    [property: JsonPropertyName("psPid")] int PsPid,
    [property: JsonPropertyName("createdAt")] string? CreatedAt,
    [property: JsonPropertyName("shellReadyAt")] string? ShellReadyAt,
    [property: JsonPropertyName("instanceId")] string? InstanceId = "",
    [property: JsonPropertyName("v")] int V = 2,
    [property: JsonPropertyName("suspectCount")] int SuspectCount = 0,
    [property: JsonPropertyName("lastConfirmedUtc")] string? LastConfirmedUtc = "",
    [property: JsonPropertyName("kind")] string? Kind = "",
    [property: JsonPropertyName("role")] string? Role = "plan",
    [property: JsonPropertyName("tabTitle")] string? TabTitle = "",
    [property: JsonPropertyName("scriptName")] string? ScriptName = "",
    [property: JsonPropertyName("shellStartedAt")] string? ShellStartedAt = "",
    [property: JsonPropertyName("windowsTerminalPid")] int WindowsTerminalPid = 0);
