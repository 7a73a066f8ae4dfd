/*
 * Acts as the client side of a length-prefixed JSON-RPC exchange over the local named pipe
 * "ixronex-mcp". Each public call opens its own connection, sends one request with id 1, reads one
 * response frame, and returns true only if the response has a "result" property. Any exception,
 * including cancellation when the timeout expires, yields false. A frame is a 4-byte length in
 * machine byte order, as produced by BitConverter, followed by that many bytes of UTF-8 JSON.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Ixronex.Services;

/// <summary>
/// Ixronex 인스턴스가 이미 실행 중인지 named pipe로 확인하기 위한 경량 클라이언트.
/// </summary>
internal static class IxronexPipeClient
{
    private const string PipeName = "ixronex-mcp";

    public static async Task<bool> PingAsync(int timeoutMs = 1500)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // One token bounds the connect attempt and the whole request/response round trip, so
            // the total wait stays near timeoutMs.
            using var cts = new CancellationTokenSource(timeoutMs);
            await pipe.ConnectAsync(timeoutMs, cts.Token);
            var resp = await CallAsync(pipe, "Ping", null, cts.Token);
            return resp.TryGetProperty("result", out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 실행 중인 인스턴스에 메인 창 표시를 요청한다. 응답에 result가 없거나 실패하면 false.
    /// </summary>
    public static async Task<bool> ShowMainWindowAsync(string? requestedDesktopId, int timeoutMs = 3000)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            using var cts = new CancellationTokenSource(timeoutMs);
            await pipe.ConnectAsync(timeoutMs, cts.Token);
            // A params object is sent only when a desktop id is given; otherwise CallAsync
            // substitutes an empty object.
            var resp = await CallAsync(pipe, "ShowMainWindow", requestedDesktopId != null ? new { desktopId = requestedDesktopId } : null, cts.Token);
            return resp.TryGetProperty("result", out _);
        }
        catch
        {
            return false;
        }
    }

    private static async Task<JsonElement> CallAsync(NamedPipeClientStream pipe, string method, object? parameters, CancellationToken ct)
    {
        var req = JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method, @params = parameters ?? new { } });
        await WriteFrameAsync(pipe, req, ct);
        using var doc = await ReadFrameAsync(pipe, ct);
        // Clone keeps the element valid after the JsonDocument is disposed. A missing frame yields
        // a default element, and TryGetProperty throws on it, which the callers' catch turns into
        // false.
        return doc?.RootElement.Clone() ?? default;
    }

    private static async Task WriteFrameAsync(Stream s, string json, CancellationToken ct)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        var len = BitConverter.GetBytes(payload.Length);
        await s.WriteAsync(len, ct);
        await s.WriteAsync(payload, ct);
        await s.FlushAsync(ct);
    }

    private static async Task<JsonDocument?> ReadFrameAsync(Stream s, CancellationToken ct)
    {
        var lenBuf = new byte[4];
        if (!await ReadExactAsync(s, lenBuf, ct)) return null;
        int len = BitConverter.ToInt32(lenBuf, 0);
        // Lengths of zero, negative values, or more than 8 MiB (8,388,608 bytes) are rejected
        // before any buffer is allocated.
        if (len <= 0 || len > 8 * 1024 * 1024) return null;
        var body = new byte[len];
        if (!await ReadExactAsync(s, body, ct)) return null;
        return JsonDocument.Parse(body);
    }

    private static async Task<bool> ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int total = 0;
        while (total < buf.Length)
        {
            // A single read may return fewer bytes than requested, so this loops. A return of 0
            // means the peer closed the pipe before the buffer was filled.
            int n = await s.ReadAsync(buf.AsMemory(total), ct);
            if (n == 0) return false;
            total += n;
        }
        return true;
    }
}
