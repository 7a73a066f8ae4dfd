using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ixronex.Services;

public static class DesktopBrowserLoginService
{
    /// <summary>
    /// Caps what ReadRequestLineAsync buffers per connection; a first line that fills this without
    /// a newline yields null, and the connection is answered 404.
    /// </summary>
    private const int MaxRequestBytes = 8192; // 요청 전체(첫 줄 이후 헤더 포함) ≤ 8KB → 문자열 독점 OOM 방어.

    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Success depends only on DeviceKey; every failure path sets DeviceKey to null and Error to a
    /// message for the user.
    /// </summary>
    public sealed record Result(string? DeviceKey, string? Error)
    {
        public bool Success => DeviceKey is not null;
    }

    public static async Task<Result> RunAsync(string serverUrl, string deviceId, string deviceName,
        CancellationToken ct = default, TimeSpan? timeout = null, Action<string>? openBrowser = null, HttpClient? http = null)
    {
        // why: serverUrl 끝에 슬래시가 딸려오면 로그인 URL이
        // //desktop/login?...가 되고 exchange는 //api/...가 되어 이중 슬래시 400/404.
        serverUrl = serverUrl.TrimEnd('/');

        // 24 random bytes become a 48-character lowercase hex state, which the callback must echo
        // back exactly to be accepted.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        // The linked source fires on either caller cancellation or the timeout; the catch below
        // checks ct to tell which one stopped the wait.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? DefaultTimeout);

        // Port 0 lets the OS choose a free port, read back below and sent in the login URL so the
        // browser knows where to return.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var loginUrl = $"{serverUrl}/desktop/login?port={port}&state={Uri.EscapeDataString(state)}&device={Uri.EscapeDataString(deviceName)}";
            LogService.Log("DesktopLogin", $"브라우저 로그인 시작 port={port}");

            var open = openBrowser ?? OpenInDefaultBrowser; // why: 테스트에서 기본 브라우저 금지용 주입점.

            open(loginUrl);
            string code;
            try { code = await WaitForCallbackAsync(listener, state, cts.Token); }
            catch (OperationCanceledException) { return new Result(null, ct.IsCancellationRequested ? "취소했습니다." : "시간이 지나 로그인을 마치지 못했습니다. 다시 시도해 주세요."); }
            // The exchange gets the caller's ct, not cts, so the login timeout no longer applies
            // here; only the HTTP client's own timeout does.
            return await ExchangeAsync(serverUrl, code, deviceId, deviceName, http, ct);
        }
        finally { listener.Stop(); }
    }

    private static void OpenInDefaultBrowser(string url)
    {
        // UseShellExecute makes the shell open the URL with its default handler instead of running
        // it as a program.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private static async Task<string> WaitForCallbackAsync(TcpListener listener, string state, CancellationToken ct)
    {
        while (true)
        {
            // Cancellation or timeout throws OperationCanceledException here, which RunAsync turns
            // into an error Result.
            var client = await listener.AcceptTcpClientAsync(ct);

            // Each connection is served once and then disposed, matching the Connection: close
            // header sent in RespondAsync.
            using (client)
            await using (var stream = client.GetStream())
            {
                var requestLine = await ReadRequestLineAsync(stream, ct);

                var parse = ParseCallback(requestLine, state);
                if (parse.Code is not null)
                {
                    await RespondAsync(stream, 200, "로그인 완료", "옥희데탑에 로그인했습니다. 이 탭은 닫아도 됩니다.", ct);
                    return parse.Code;
                }
                // A /callback with a bad state or an empty code gets 400 and the loop keeps
                // waiting, so a stray request does not end the login; any other path gets a bare
                // 404.
                await RespondAsync(stream, parse.IsCallback ? 400 : 404, parse.IsCallback ? "로그인 실패" : "Not found",
                    parse.IsCallback ? "요청이 올바르지 않습니다. 옥희데탑에서 다시 시도해 주세요." : "", ct);
            }
        }
    }

    internal readonly record struct CallbackParse(bool IsCallback, string? Code);
    /// <summary>
    /// Example: "GET /callback?code=abc&amp;state=S HTTP/1.1" gives path "/callback", code "abc"
    /// and state "S", returning (true, "abc") only when S equals expectedState.
    /// </summary>
    internal static CallbackParse ParseCallback(string? requestLine, string expectedState)
    {
        var invalid = new CallbackParse(false, null);
        if (string.IsNullOrEmpty(requestLine)) return invalid;
        var parts = requestLine.Split(' ');
        if (parts.Length < 2 || parts[0] != "GET") return invalid;

        var target = parts[1];
        var q = target.IndexOf('?');
        var path = q >= 0 ? target[..q] : target;
        if (path != "/callback") return invalid;

        string? code = null, rawState = null;
        if (q >= 0)
        {
            foreach (var pair in target[(q + 1)..].Split('&'))
            {
                var eq = pair.IndexOf('=');
                // Pairs with no '=' or an empty key are skipped; a repeated key keeps its last
                // value.
                if (eq > 0)
                {
                    var k = pair[..eq];
                    // '+' becomes a space before percent-decoding, following form encoding.
                    var v = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
                    if (k == "code") code = v;
                    else if (k == "state") rawState = v;
                }
            }
        }

        // FixedTimeEquals takes time that depends on length, not content; arrays of different
        // lengths return false.
        var stateOk = rawState != null && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(rawState), Encoding.UTF8.GetBytes(expectedState));
        // IsCallback stays true even when the state or code fails, so the caller replies 400
        // rather than 404.
        return new CallbackParse(true, stateOk && !string.IsNullOrEmpty(code) ? code : null);
    }

    /// <summary>
    /// Returns the first line without its trailing CR. It returns null on EOF, a full buffer, the
    /// 10-second read limit or an IOException. Outer cancellation still throws, because the catch
    /// filter excludes it.
    /// </summary>
    private static async Task<string?> ReadRequestLineAsync(NetworkStream stream, CancellationToken ct)
    {
        // why: 첫 줄(?code= 포함)은 ~100B이지만 listener는 127.0.0.1:any라 동일 PC의 아무 프로세스가 /callback으로 오인되는 입력을 보낼 수 있다 — 최대 8KB만 버퍼.
        var buf = new byte[MaxRequestBytes];
        int total = 0;
        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A per-connection limit keeps one silent client from holding the single-threaded accept
        // loop until the overall timeout.
        readCts.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            while (total < buf.Length)
            {
                var n = await stream.ReadAsync(buf.AsMemory(total), readCts.Token);
                if (n == 0) break;
                total += n;
                var lf = Array.IndexOf(buf, (byte)'\n', 0, total);
                if (lf >= 0) return Encoding.ASCII.GetString(buf, 0, lf).TrimEnd('\r');
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* 읽기 타임아웃 — 수락 루프는 계속 */ }
        catch (IOException) { /* 클라이언트가 연결 끊음 — 수락 루프는 계속 */ }
        return null;
    }

    private static async Task RespondAsync(NetworkStream stream, int status, string title, string message, CancellationToken ct)
    {
        // Title and message are HTML-encoded before being placed in the page.
        var html = $"<!doctype html><html lang=\"ko\"><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>"
                 + $"<body style=\"font-family:sans-serif;background:#0d1117;color:#e6edf3;display:flex;align-items:center;justify-content:center;height:100vh;margin:0\">"
                 + $"<div style=\"text-align:center\"><h2>{WebUtility.HtmlEncode(title)}</h2><p>{WebUtility.HtmlEncode(message)}</p></div></body></html>";
        var body = Encoding.UTF8.GetBytes(html);
        // Any status besides 200 and 400 gets the "Not Found" reason phrase.
        var reason = status switch { 200 => "OK", 400 => "Bad Request", _ => "Not Found" };
        // Content-Length uses the UTF-8 byte count, which differs from the character count for
        // Korean text.
        var header = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Type: text/html; charset=utf-8\r\n"
                   + $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        try
        {
            await stream.WriteAsync(header, ct);
            await stream.WriteAsync(body, ct);
        }
        catch (IOException) { /* 브라우저가 이미 떠났어도 무방 */ }
    }

    private static async Task<Result> ExchangeAsync(string serverUrl, string code, string deviceId, string deviceName, HttpClient? http, CancellationToken ct)
    {
        // A client is created with a 20-second timeout only when none is injected, and the finally
        // disposes only that created client.
        var client = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        try
        {
            // The request body is JSON with code, device_id and device_name fields.
            using var req = new StringContent(JsonSerializer.Serialize(new { code, device_id = deviceId, device_name = deviceName }),
                Encoding.UTF8, "application/json");
            using var resp = await client.PostAsync(serverUrl + "/api/v1/auth/desktop-token", req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                LogService.Log("DesktopLogin", $"코드 교환 실패 status={(int)resp.StatusCode}");
                // 401 maps to an expired-approval message; other failures report their numeric
                // status.
                return new Result(null, resp.StatusCode == HttpStatusCode.Unauthorized ? "승인이 만료됐습니다. 다시 시도해 주세요." : $"서버 오류 ({(int)resp.StatusCode})");
            }
            using var doc = JsonDocument.Parse(body);
            var deviceKey = doc.RootElement.TryGetProperty("device_key", out var dk) ? dk.GetString() : null;
            // A key that is missing, empty or lacks the "goky_dev_" prefix (ordinal match) is
            // treated as absent.
            if (string.IsNullOrEmpty(deviceKey) || !deviceKey.StartsWith("goky_dev_", StringComparison.Ordinal))
                return new Result(null, "서버 응답에 기기 키가 없습니다.");
            LogService.Log("DesktopLogin", "기기 키 발급 완료");
            return new Result(deviceKey, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            LogService.Log("DesktopLogin", "코드 교환 오류: " + ex.GetType().Name);
            return new Result(null, "서버에 연결하지 못했습니다.");
        }
        finally { if (http is null) client.Dispose(); }
    }
}
