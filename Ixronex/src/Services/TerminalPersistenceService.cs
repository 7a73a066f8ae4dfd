/*
 * Data shapes for persisting terminal session history as JSON, each property mapped to a fixed
 * short key through JsonPropertyName so stored keys do not depend on C# member names. A history
 * record carries header fields for one shell process plus its full lists of events and runs. The
 * index entry repeats the same header fields but holds only event and run counts in place of those
 * lists.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using Ixronex.Helpers;

namespace Ixronex.Services;

public class TerminalSessionEvent
{
    /// <summary>
    /// System.Text.Json writes the DateTime with its Kind, so a Utc value ends in Z while a Local
    /// or Unspecified value does not; the Utc suffix on the property name depends on callers
    /// setting UTC values.
    /// </summary>
    [JsonPropertyName("at")] public DateTime AtUtc { get; set; }
    [JsonPropertyName("eventType")] public string EventType { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("state")] public string State { get; set; } = "";
}

public class TerminalRun
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("startedAt")] public DateTime StartedAtUtc { get; set; }
    /// <summary>
    /// Null means the run has not ended yet and is written as a JSON null.
    /// </summary>
    [JsonPropertyName("endedAt")] public DateTime? EndedAtUtc { get; set; }
    [JsonPropertyName("startTitle")] public string StartTitle { get; set; } = "";
    [JsonPropertyName("endTitle")] public string EndTitle { get; set; } = "";
    [JsonPropertyName("endReason")] public string EndReason { get; set; } = "";
    [JsonPropertyName("startTrigger")] public string StartTrigger { get; set; } = "";
    [JsonPropertyName("tail500")] public string Tail500 { get; set; } = "";
    /// <summary>
    /// The initializer gives an empty list when the key is absent from JSON, but an explicit
    /// "commands": null in the file still sets the property to null.
    /// </summary>
    [JsonPropertyName("commands")] public List<string> CapturedCommands { get; set; } = new();
}

public class TerminalSessionHistory
{
    [JsonPropertyName("psPid")] public int PsPid { get; set; }
    [JsonPropertyName("createdAt")] public DateTime CreatedAtUtc { get; set; }
    [JsonPropertyName("lastActivity")] public DateTime LastActivityUtc { get; set; }
    [JsonPropertyName("tabId")] public string TabId { get; set; } = "";
    [JsonPropertyName("instanceId")] public string InstanceId { get; set; } = "";
    [JsonPropertyName("desktopName")] public string DesktopName { get; set; } = "";
    [JsonPropertyName("repo")] public string Repo { get; set; } = "";
    [JsonPropertyName("firstTitle")] public string FirstTitle { get; set; } = "";
    [JsonPropertyName("lastTitle")] public string LastTitle { get; set; } = "";
    /// <summary>
    /// When the key is missing from stored JSON the deserializer keeps this initializer, so older
    /// records read back as "idle".
    /// </summary>
    [JsonPropertyName("lastState")] public string LastState { get; set; } = "idle";
    [JsonPropertyName("events")] public List<TerminalSessionEvent> Events { get; set; } = new();
    [JsonPropertyName("runs")] public List<TerminalRun> Runs { get; set; } = new();
}

public class TerminalSessionIndexEntry
{
    [JsonPropertyName("psPid")] public int PsPid { get; set; }
    [JsonPropertyName("createdAt")] public DateTime CreatedAtUtc { get; set; }
    [JsonPropertyName("lastActivity")] public DateTime LastActivityUtc { get; set; }
    [JsonPropertyName("tabId")] public string TabId { get; set; } = "";
    [JsonPropertyName("instanceId")] public string InstanceId { get; set; } = "";
    [JsonPropertyName("desktopName")] public string DesktopName { get; set; } = "";
    [JsonPropertyName("repo")] public string Repo { get; set; } = "";
    [JsonPropertyName("firstTitle")] public string FirstTitle { get; set; } = "";
    [JsonPropertyName("lastTitle")] public string LastTitle { get; set; } = "";
    [JsonPropertyName("lastState")] public string LastState { get; set; } = "idle";
    /// <summary>
    /// These two counts stand in for the Events and Runs lists, keeping an index entry small no
    /// matter how long a session's history is.
    /// </summary>
    [JsonPropertyName("eventCount")] public int EventCount { get; set; }
    [JsonPropertyName("runCount")] public int RunCount { get; set; }
}
