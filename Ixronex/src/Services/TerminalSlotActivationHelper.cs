using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Ixronex.Helpers;

namespace Ixronex.Services;

/// <summary>
/// Lists the Windows Terminal tabs by running this executable again in helper mode
/// (<c>--terminal-activation-helper</c>), so a UI Automation call that hangs on a busy terminal can be
/// killed without touching the app. The helper reads one JSON request line and writes one JSON list of
/// candidates on stdout.
/// </summary>
public static class TerminalSlotActivationHelper
{
    /// <summary>The request line; InputTick is the requester's last-input tick, 0 when no user input asked for it.</summary>
    public sealed record Request(long InputTick);

    /// <summary>
    /// Helper-mode entry: reads the request, then writes one candidate per tab of every terminal window
    /// UI Automation sees (the window title for a window that shows no tabs) and returns 0. Any
    /// failure is written to stderr and returns 1, which the callers treat as "none found".
    /// </summary>
    public static int Run()
    {
        Console.SetIn(new StreamReader(Console.OpenStandardInput(), Encoding.UTF8));
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        try
        {
            _ = JsonSerializer.Deserialize<Request>(Console.ReadLine() ?? "") ??
                throw new IOException("창 신원 요청이 없습니다.");
            var candidates = new List<TerminalActivationCandidate>();
            foreach (var window in UiaClient.FindTerminalWindows())
            {
                List<UiaTerminalTab> tabs;
                // A window that closes during the scan is skipped, not fatal.
                try { tabs = UiaClient.GetTabs(window); }
                catch (Exception ex) when (UiaClient.IsElementNotAvailable(ex)) { continue; }
                if (tabs.Count == 0) candidates.Add(new(window.Hwnd, window.ProcessId, window.Name));
                foreach (var tab in tabs) candidates.Add(new(window.Hwnd, window.ProcessId, tab.Name));
            }
            Console.WriteLine(JsonSerializer.Serialize(candidates));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Runs the helper and reads its candidates; null when it fails or exits non-zero. A 10 s cap
    /// applies on top of the caller's token, and a helper still running is killed.
    /// </summary>
    internal static async Task<IReadOnlyList<TerminalActivationCandidate>?> ListAsync(long inputTick, CancellationToken token)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Ixronex.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        info.ArgumentList.Add("--terminal-activation-helper");
        using var process = Process.Start(info) ?? throw new IOException("창 신원 도우미를 시작하지 못했습니다.");
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            // Both pipes are drained before input is written, so the helper cannot block on a full pipe.
            var output = process.StandardOutput.ReadToEndAsync(limit.Token);
            var errors = process.StandardError.ReadToEndAsync(limit.Token);
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new Request(inputTick)));
            process.StandardInput.Close();
            await process.WaitForExitAsync(limit.Token);
            if (process.ExitCode != 0)
            {
                LogService.Log("TerminalSlots.Activation", "helper failed: " + SessionCloseout.OneLine(await errors));
                return null;
            }
            return JsonSerializer.Deserialize<List<TerminalActivationCandidate>>(await output) ?? [];
        }
        finally
        {
            if (!process.HasExited) process.Kill(true);
        }
    }
}
