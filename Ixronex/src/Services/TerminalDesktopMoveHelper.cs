/*
 * Moves a Windows Terminal window to another virtual desktop through a child process. MoveAsync
 * starts the application's own executable with a helper flag, writes one JSON Request line to its
 * standard input and reads one JSON Result from its output within ten seconds. Run is the child
 * side: it checks the window owner, the OS build and the native library's hash, then maps the
 * target desktop id to an index. It then calls the native move and polls until the window reports
 * the new desktop. A crash inside the native calls ends only the child and shows up as a non-zero
 * exit code.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ixronex.Helpers;

namespace Ixronex.Services;

public static class TerminalDesktopMoveHelper
{
    /// <summary>
    /// The window handle travels as a long and Run turns it back into nint.
    /// </summary>
    public sealed record Request(long Hwnd, int Pid, Guid Target);
    public sealed record Result(bool Moved, string? Reason = null);

    [DllImport("VirtualDesktopAccessor.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetDesktopCount();

    [DllImport("VirtualDesktopAccessor.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetCurrentDesktopNumber();

    [DllImport("VirtualDesktopAccessor.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int MoveWindowToDesktopNumber(nint hwnd, int number);

    public static async Task<Result> MoveAsync(nint hwnd, int pid, Guid target, CancellationToken token)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Ixronex.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        start.ArgumentList.Add("--terminal-desktop-move-helper");
        using var process = Process.Start(start) ??
                            throw new IOException("데스크탑 이동 도우미를 시작하지 못했습니다.");
        // Cancels on the caller's token or after ten seconds, whichever comes first.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            // Both pipes are read before the request is written so the child cannot stall on a
            // full output or error pipe.
            var output = process.StandardOutput.ReadToEndAsync(limit.Token);
            var errors = process.StandardError.ReadToEndAsync(limit.Token);
            await process.StandardInput.WriteLineAsync(
                JsonSerializer.Serialize(new Request(hwnd.ToInt64(), pid, target)));
            // Closing standard input ends the stream the child reads with ReadLine.
            process.StandardInput.Close();
            // On timeout or cancellation this throws OperationCanceledException to the caller,
            // after the finally block has killed the child.
            await process.WaitForExitAsync(limit.Token);
            // Run always returns 0, so a non-zero code means the child ended some other way, such
            // as a crash.
            if (process.ExitCode != 0)
                return new Result(false, "이 Windows 빌드에서 이동 도우미가 실패했습니다.");
            await errors;
            return JsonSerializer.Deserialize<Result>(await output) ??
                   new Result(false, "이동 결과를 확인하지 못했습니다.");
        }
        finally
        {
            // Kill(true) ends the child together with any processes it started.
            if (!process.HasExited) process.Kill(true);
        }
    }

    public static int Run()
    {
        Console.SetIn(new StreamReader(Console.OpenStandardInput(), Encoding.UTF8));
        // Output is written without a byte order mark ahead of the JSON, and AutoFlush pushes the
        // result line out before the process exits.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        try
        {
            var request = JsonSerializer.Deserialize<Request>(Console.ReadLine() ?? "") ??
                          throw new IOException("이동 요청이 없습니다.");
            nint hwnd = new(request.Hwnd);
            // The handle must still belong to the requested process and that process must be
            // WindowsTerminal, otherwise the move is refused.
            Win32Api.GetWindowThreadProcessId(hwnd, out uint owner);
            using var wt = Process.GetProcessById(request.Pid);
            if (owner != (uint)request.Pid ||
                !wt.ProcessName.Equals("WindowsTerminal", StringComparison.OrdinalIgnoreCase))
                throw new IOException("WT 창 신원이 바뀌었습니다.");
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 26100))
                throw new IOException("외부 창 이동은 Windows 11 24H2 이상에서 지원합니다.");

            var dll = Path.Combine(AppContext.BaseDirectory, "VirtualDesktopAccessor.dll");
            const string expected = "8740C572A1C000E3B87FFEB1E4C397EAE9AF3BD4A2ABDC3BCFFACAB4493F8FF5";
            // The hash is checked before the first P/Invoke call, which is when the library gets
            // loaded.
            if (Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dll))) != expected)
                throw new IOException("이동 라이브러리 무결성 확인 실패");

            // 이동 순간의 실제 IVirtualDesktopManager 순서와 현재 데스크탑을 확인한다.
            var desktops = new VirtualDesktopService();
            var ids = desktops.GetAllDesktops();
            // Both positions come from the managed desktop list, while the library addresses
            // desktops by number, so count and current desktop must match before index is passed
            // on.
            int index = ids.FindIndex(d => d.Id == request.Target);
            int current = ids.FindIndex(d => d.Id == desktops.GetCurrentDesktopId());
            if (index < 0 || current < 0 || GetDesktopCount() != ids.Count ||
                GetCurrentDesktopNumber() != current)
                throw new IOException("실제 데스크탑 순서를 확인하지 못했습니다.");

            int moveResult = MoveWindowToDesktopNumber(hwnd, index);
            // Polls up to 20 times at 100 ms, about two seconds, until the window reports the
            // target desktop.
            for (int i = 0; i < 20 && desktops.GetWindowDesktopId(hwnd) != request.Target; i++)
                Thread.Sleep(100);

            // Success needs both a native result other than -1 and the window actually sitting on
            // the target desktop.
            bool moved = moveResult != -1 && desktops.GetWindowDesktopId(hwnd) == request.Target;
            Console.WriteLine(JsonSerializer.Serialize(
                new Result(moved, moveResult == -1 ? "Windows 내부 창 이동 실패" : null)));
        }
        catch (Exception ex)
        {
            // Every failure, including the checks above, becomes a Result whose Reason is the
            // exception message, and the exit code stays 0.
            Console.WriteLine(JsonSerializer.Serialize(new Result(false, ex.Message)));
        }
        return 0;
    }
}
