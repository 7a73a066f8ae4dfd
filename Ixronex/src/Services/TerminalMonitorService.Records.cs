/*
 * Declares the nested data shapes the terminal monitor works with: a per-marker diagnostic record
 * struct that captures one scan's reconciliation outcome, and two records whose properties map to
 * camelCase JSON keys through JsonPropertyName. The diagnostic struct holds the process IDs,
 * window and UI Automation counts for the desk, and both the raw and final tab state, so one value
 * describes how a marker was resolved.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using Ixronex.Helpers;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// Monitors Windows Terminal tabs for Ixronex shell scripts and maps them to Claude Code instances.
/// </summary>
public partial class TerminalMonitorService : IDisposable
{
    // One scan's reconciliation decisions for ONE marker.
    private readonly record struct AgentScanDiag(
        string Repo, string TabId, string Kind,
        string DeskName, Guid DeskId, bool DeskActive,
        int WtPid, int PsPid, int ToolPid,
        string ProcessSource, string ProcessState,
        string HwndHex, string MatchSource, string TitleSource,
        bool UiaConsumed,
        int DeskWindows, int DeskProcWindows, int DeskUiaWindows, int DeskUiaTabs, int DeskMarkers,
        ClaudeTabState RawState, ClaudeTabState FinalState,
        string TabTitle, string StateKey);

    /// <summary>
    /// Marker payload read or written as JSON. With System.Text.Json, a key missing from the input
    /// takes the constructor default, so a marker without "v" gets V = 1 and one without "role"
    /// gets "plan". Timestamps stay strings, so their format is never checked during
    /// deserialization.
    /// </summary>
    private record TabMarker(
        [property: System.Text.Json.Serialization.JsonPropertyName("repo")] string Repo = "",
        [property: System.Text.Json.Serialization.JsonPropertyName("psPid")] int PsPid = 0,
        [property: System.Text.Json.Serialization.JsonPropertyName("createdAt")] string CreatedAt = "",
        [property: System.Text.Json.Serialization.JsonPropertyName("shellReadyAt")] string ShellReadyAt = "",
        [property: System.Text.Json.Serialization.JsonPropertyName("instanceId")] string InstanceId = "",
        [property: System.Text.Json.Serialization.JsonPropertyName("v")] int V = 1,
        [property: System.Text.Json.Serialization.JsonPropertyName("suspectCount")] int SuspectCount = 0,
        [property: System.Text.Json.Serialization.JsonPropertyName("lastConfirmedUtc")] string LastConfirmedUtc = "",
        [property: System.Text.Json.Serialization.JsonPropertyName("kind")] string Kind = "",
        [property: System.Text.Json.Serialization.JsonPropertyName("role")] string Role = "plan",
        [property: System.Text.Json.Serialization.JsonPropertyName("tabTitle")] string TabTitle = "",
        [property: System.Text.Json.Serialization.JsonPropertyName("scriptName")] string ScriptName = "",
        [property: System.Text.Json.Serialization.JsonPropertyName("shellStartedAt")] string ShellStartedAt = "",
        [property: System.Text.Json.Serialization.JsonPropertyName("windowsTerminalPid")] int WindowsTerminalPid = 0);

    /// <summary>
    /// Small JSON record pairing a terminal ID with a title and an "at" timestamp string. Every
    /// field defaults to an empty string when its key is missing.
    /// </summary>
    private record TabTitleSidecar(
        [property: System.Text.Json.Serialization.JsonPropertyName("terminalId")] string TerminalId = "",
        [property: System.Text.Json.Serialization.JsonPropertyName("title")] string Title = "",
        [property: System.Text.Json.Serialization.JsonPropertyName("at")] string At = "");
}
