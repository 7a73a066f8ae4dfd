/*
 * Defines the JSON shapes for terminal session history, with each property mapped to a short
 * camelCase key by JsonPropertyName. A TerminalSessionHistory holds header fields plus its Events
 * and Runs lists, and TerminalSessionIndexEntry repeats those header fields with plain counts in
 * place of the lists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// One item of TerminalSessionHistory.Events; nothing here converts or checks the DateTime kind, so
/// the Utc suffix is only in the C# name and the JSON key is "at".
/// </summary>
public class TerminalSessionEvent
{
    [JsonPropertyName("at")]
    public DateTime AtUtc { get; set; }

    [JsonPropertyName("eventType")]
    public string EventType { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("state")]
    public string State { get; set; } = "";
}

public class TerminalRun
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("startedAt")]
    public DateTime StartedAtUtc { get; set; }

    /// <summary>
    /// Nullable, so a run with no end time serializes as null rather than DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("endedAt")]
    public DateTime? EndedAtUtc { get; set; }

    [JsonPropertyName("startTitle")]
    public string StartTitle { get; set; } = "";

    [JsonPropertyName("endTitle")]
    public string EndTitle { get; set; } = "";

    [JsonPropertyName("endReason")]
    public string EndReason { get; set; } = "";

    [JsonPropertyName("startTrigger")]
    public string StartTrigger { get; set; } = "";

    [JsonPropertyName("tail500")]
    public string Tail500 { get; set; } = "";

    /// <summary>Run 동안 캡처된 명령어(<attempt/>, <defterm/>) 원본 문자열 리스트.</summary>
    [JsonPropertyName("commands")]
    public List<string> CapturedCommands { get; set; } = [];
}

public class TerminalSessionHistory
{
    [JsonPropertyName("psPid")]
    public int PsPid { get; set; }

    [JsonPropertyName("tabId")]
    public string TabId { get; set; } = "";

    [JsonPropertyName("instanceId")]
    public string InstanceId { get; set; } = "";

    [JsonPropertyName("desktopName")]
    public string DesktopName { get; set; } = "";

    [JsonPropertyName("repo")]
    public string Repo { get; set; } = "";

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAtUtc { get; set; }

    [JsonPropertyName("lastActivity")]
    public DateTime LastActivityUtc { get; set; }

    [JsonPropertyName("firstTitle")]
    public string FirstTitle { get; set; } = "";

    [JsonPropertyName("lastTitle")]
    public string LastTitle { get; set; } = "";

    /// <summary>
    /// Starts as "idle" on a new object, and a JSON document without the "lastState" key also
    /// leaves it "idle", because System.Text.Json keeps the initializer value for absent keys.
    /// </summary>
    [JsonPropertyName("lastState")]
    public string LastState { get; set; } = "idle";

    [JsonPropertyName("events")]
    public List<TerminalSessionEvent> Events { get; set; } = [];

    /// <summary>
    /// Starts empty so runs can be appended without a null check, but an explicit "runs": null in
    /// JSON would still set it to null.
    /// </summary>
    [JsonPropertyName("runs")]
    public List<TerminalRun> Runs { get; set; } = [];
}

/// <summary>
/// Shares no base type with TerminalSessionHistory, so a header field added to one must be added to
/// the other by hand.
/// </summary>
public class TerminalSessionIndexEntry
{
    [JsonPropertyName("psPid")]
    public int PsPid { get; set; }

    [JsonPropertyName("tabId")]
    public string TabId { get; set; } = "";

    [JsonPropertyName("instanceId")]
    public string InstanceId { get; set; } = "";

    [JsonPropertyName("desktopName")]
    public string DesktopName { get; set; } = "";

    [JsonPropertyName("repo")]
    public string Repo { get; set; } = "";

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAtUtc { get; set; }

    [JsonPropertyName("lastActivity")]
    public DateTime LastActivityUtc { get; set; }

    [JsonPropertyName("firstTitle")]
    public string FirstTitle { get; set; } = "";

    [JsonPropertyName("lastTitle")]
    public string LastTitle { get; set; } = "";

    [JsonPropertyName("lastState")]
    public string LastState { get; set; } = "idle";

    /// <summary>
    /// Nothing here ties this to an Events list; it holds whatever count the code building the
    /// entry sets.
    /// </summary>
    [JsonPropertyName("eventCount")]
    public int EventCount { get; set; }

    [JsonPropertyName("runCount")]
    public int RunCount { get; set; }
}
