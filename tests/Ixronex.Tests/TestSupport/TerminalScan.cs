using System.Text;
using System.Text.Json;
using Ixronex.Services;

namespace Ixronex.Tests.TestSupport;

/// <summary>Scan rows, waits and pipe frames for the terminal tests.</summary>
public static class TerminalScan
{
    /// <summary>A tab as the desktop scan reports it.</summary>
    public static DesktopTerminalInfo Row(string tabId, ClaudeTabState state, DateTime? stateAt = null, bool owned = true, string title = "build") =>
        new("0x10", 100, true, "Desk", "d1", tabId, title, title, state, "repo", 200, 300, "inst", owned, StateAt: stateAt);

    /// <summary>Polls until <paramref name="done"/> holds; fails after five seconds.</summary>
    public static async Task WaitUntil(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Xunit.Assert.True(done(), "condition not reached in time");
    }

    /// <summary>One request over the pipe server's framing (4-byte length, UTF-8 JSON) and its reply.</summary>
    public static async Task<JsonElement> CallAsync(Stream pipe, object request)
    {
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request));
        await pipe.WriteAsync(BitConverter.GetBytes(body.Length));
        await pipe.WriteAsync(body);
        await pipe.FlushAsync();
        var length = new byte[4];
        await pipe.ReadExactlyAsync(length);
        var reply = new byte[BitConverter.ToInt32(length)];
        await pipe.ReadExactlyAsync(reply);
        return JsonDocument.Parse(reply).RootElement.Clone();
    }
}
