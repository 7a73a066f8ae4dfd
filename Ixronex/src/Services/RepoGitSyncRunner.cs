using System.Diagnostics;
using System.Text;

namespace Ixronex.Services;

/// <summary>
/// 레포 동기화 스크립트(PowerShell) 프로세스 실행.
/// </summary>
public sealed class RepoGitSyncRunner
{
    /// <summary>
    /// 레포 한 개당 스크립트 전체 시간 상한. 한 레포가 멈춰도(인증 프롬프트·네트워크 끊김) 영원히 기다리지 않는다.
    /// </summary>
    public static readonly TimeSpan PerRepoTimeout = TimeSpan.FromMinutes(3);

    /// <remarks>
    /// BOM 없는 UTF-8로 파이프 출력을 읽는다.
    /// </remarks>
    private static readonly Encoding PipeEncoding = new UTF8Encoding(false);

    /// <summary>
    /// 스크립트를 임시 파일로 써서 레포 폴더에서 실행하고 출력을 해석한다.
    /// </summary>
    /// <returns>
    /// 결과 — 실행 실패·타임아웃·취소·비정상 종료는 각각의 결과로 돌아온다.
    /// </returns>
    public async Task<GitSyncRunResult> RunAsync(
        string repoPath,
        string script,
        Action<GitSyncProgressSnapshot>? onProgress,
        CancellationToken ct = default,
        Func<string, string>? remoteLabel = null)
    {
        string scriptPath = Path.Combine(Path.GetTempPath(), $"ixronex-git-sync-{Guid.NewGuid():N}.ps1");
        // The script is written with a BOM so that Windows PowerShell reads it as UTF-8 and not in
        // the system code page.
        File.WriteAllText(scriptPath, script, new UTF8Encoding(true));

        var output = new StringBuilder();
        var progress = new GitSyncProgress();
        var gate = new object(); // 출력 이벤트는 스레드 풀, 종료 대기는 호출자 — 공유 상태 잠금

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + scriptPath + "\"",
                WorkingDirectory = repoPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = PipeEncoding,
                StandardErrorEncoding = PipeEncoding,
            };

            // 자격 증명 프롬프트에 멈추지 않게 한다(타임아웃까지 기다리는 대신 즉시 실패).
            startInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";

            using var proc = new Process { StartInfo = startInfo, EnableRaisingEvents = true };

            // stdout and stderr go to the same handler, so lines from both are stored in arrival
            // order and both drive the progress.
            void OnData(object? _, DataReceivedEventArgs e) => Feed(e.Data);

            void Feed(string? data)
            {
                if (data is null) return;
                GitSyncProgressSnapshot? snapshot = null;
                lock (gate)
                {
                    output.AppendLine(data);
                    // A snapshot is taken only when Feed reports a change, so noise lines do not
                    // trigger UI updates.
                    if (progress.Feed(data)) snapshot = progress.Snapshot();
                }
                // 콜백은 잠금 밖 — UI 전달이 잠금을 붙잡지 않게
                if (snapshot is not null) onProgress?.Invoke(snapshot);
            }

            proc.OutputDataReceived += OnData;
            proc.ErrorDataReceived += OnData;

            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // The linked source fires on caller cancellation or on the per-repo limit; ct tells
            // the two apart below.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(PerRepoTimeout);

            try
            {
                await proc.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The whole process tree is killed so that git children started by PowerShell do
                // not outlive the timeout. Errors from a process that has already exited are
                // ignored.
                try { proc.Kill(entireProcessTree: true); } catch { }
                string reason = ct.IsCancellationRequested ? "취소됨" : $"시간 초과 ({PerRepoTimeout.TotalMinutes:0}분)";
                // The timeout result is built under the lock because the output handlers may still
                // be writing to progress.
                lock (gate) return GitSyncScriptOutput.Timeout(progress, reason, output.ToString(), remoteLabel);
            }

            // 출력 리더가 남은 줄을 마저 밀어내도록 한 번 더 기다린다.
            proc.WaitForExit();

            string captured;
            lock (gate) captured = output.ToString();
            // The live progress is not passed on; Classify rebuilds the state from the captured
            // text.
            return GitSyncScriptOutput.Classify(proc.ExitCode, captured, remoteLabel);
        }
        catch (Exception ex)
        {
            string captured;
            lock (gate) captured = output.ToString();
            return new GitSyncRunResult(GitSyncOutcome.Failed, "실행 실패: " + ex.Message, captured, -1)
            { Kind = GitSyncFailureKind.Other };
        }
        finally
        {
            // The temporary script is removed on every path, including failures to start; a failed
            // delete is ignored.
            try { File.Delete(scriptPath); } catch { }
        }
    }
}
