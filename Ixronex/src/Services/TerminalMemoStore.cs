/*
 * JSON shapes for a memo kept per terminal: a session key, a project, a note, a pin flag,
 * first-seen and updated times, and a history of title changes, each stamped with a time and a
 * state string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixronex.Services;

public class TerminalTitleEvent
{
    [JsonPropertyName("at")]
    public DateTime AtUtc { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("state")]
    public string State { get; set; } = "";
}

public class TerminalMemo
{
    [JsonPropertyName("key")]
    public string SessionKey { get; set; } = "";

    [JsonPropertyName("project")]
    public string Project { get; set; } = "";

    [JsonPropertyName("note")]
    public string CurrentNote { get; set; } = "";

    /// <summary>
    /// Starts empty, so a memo read from JSON without "history" still has a usable list.
    /// </summary>
    [JsonPropertyName("history")]
    public List<TerminalTitleEvent> TitleHistory { get; set; } = new();

    [JsonPropertyName("pinned")]
    public bool Pinned { get; set; }

    [JsonPropertyName("firstSeenAt")]
    public DateTime FirstSeenAtUtc { get; set; }

    [JsonPropertyName("updatedAt")]
    public DateTime UpdatedAtUtc { get; set; }
}
