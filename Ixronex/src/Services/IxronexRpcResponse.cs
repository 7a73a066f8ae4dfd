/*
 * Maps a JSON RPC reply with lowercase keys onto typed properties through System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace Ixronex.Services;

/// <summary>
/// A missing "ok" key reads as false, and the other absent keys stay null.
/// </summary>
public record IxronexRpcResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("pong")] bool? Pong,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("error")] string? Error);
