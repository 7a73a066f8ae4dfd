using System;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// Git 인증서 자동화.
///
/// 책임:
/// - 시작 시 저장된 Device Key를 OS git credential에 다시 넣어 갱신(idempotent).
/// - GitIxronex remote 작업 결과를 보고 401 발생 시 OS credential 즉시 폐기 + 진단 로그.
/// </summary>
public static class GitIxronexAuthService
{
    /// <summary>앱 시작 직후 한 번, 또는 토큰 저장 직후 호출. idempotent.
    /// 설정이 불완전하면 로그만 남기고 스킵한다.</summary>
    public static void SyncCredentialOnStartup(ConfigService config)
    {
        // Every exception is logged here, so startup never sees a throw from this method.
        try
        {
            var (username, deviceKey) = CredentialService.LoadDeviceKey();
            var gitIxronex = config.LoadGitIxronexConfig();
            // After a rejection, the stored key is not pushed back to git, and nothing is logged.
            if (gitIxronex.AuthRejected)
                return;
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(deviceKey))
            {
                LogService.Log("auth.startup.no_devicekey", $"server={gitIxronex.ServerUrl ?? "(unset)"} — Device Key 없음 (Release B OAuth 필요)");
                return;
            }
            if (string.IsNullOrEmpty(gitIxronex.ServerUrl))
            {
                LogService.Log("auth.startup.no_devicekey", $"Device Key는 있으나 ServerUrl 미설정 — Settings 미완료");
                return;
            }

            // Only a successful store updates LastAuthSyncUtc. The failure message is cut to 200
            // characters.
            var (ok, msg) = GitService.StoreGitCredential(gitIxronex.ServerUrl, username, deviceKey);
            if (ok)
            {
                gitIxronex.LastAuthSyncUtc = DateTime.UtcNow;
                config.SaveGitIxronexConfig(gitIxronex);
                LogService.Log("auth.startup.refresh", $"server={gitIxronex.ServerUrl} user={username} ok=true");
            }
            else
            {
                LogService.Log("auth.startup.refresh", $"server={gitIxronex.ServerUrl} user={username} ok=false msg={Truncate(msg, 200)}");
            }
        }
        catch (Exception ex)
        {
            LogService.Error("auth.startup.refresh", ex);
        }
    }

    /// <summary>
    /// git 명령 실행 후 호출. ok=false이고 출력에 401(또는 동등 인증 실패 시그니처)이 들어 있으면
    /// GitIxronex 대상 OS credential을 폐기한다.
    /// </summary>
    public static void RecordGitOperation(string operation, bool ok, string output, string remoteUrl)
    {
        // Matches by case-insensitive substring of the host names. Null or empty is never a
        // GitIxronex URL.
        var isGitIxronex = IsGitIxronexUrl(remoteUrl);

        string outcome = ok
            ? "success"
            : DetectFailureReason(output);
        string sig = "auth.git.operation";
        LogService.Log(sig,
            $"op={operation} target={(isGitIxronex ? "gitoky" : "other")} result={outcome}");

        // Only a 401 from a GitIxronex remote revokes the credential. "permission", "net" and
        // "fail" outcomes keep it.
        if (!ok && outcome == "401" && isGitIxronex)
        {
            LogService.Log("auth.git.401_intercepted", $"op={operation} url={remoteUrl}");
            try
            {
                var (revokeOk, revokeMsg) = GitService.RejectGitCredential(remoteUrl);
                LogService.Log("auth.git.credential_rejected", $"ok={revokeOk} msg={Truncate(revokeMsg, 120)}");
            }
            catch (Exception ex)
            {
                LogService.Error("auth.git.credential_rejected", ex);
            }
            // Raised even when revocation failed. Subscriber exceptions are swallowed so they
            // never reach the git caller.
            try { AuthFailureRaised?.Invoke(); } catch { }
        }
    }

    public static bool IsGitIxronexUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        return url.Contains("code-host.example", StringComparison.OrdinalIgnoreCase)
            || url.Contains("docs-host.example", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 표준 Git 에러 시그니처로 401 판정. HTTP Basic이 제시한 자격이 무효할 때 Git for Windows가
    /// 만들어내는 메시지를 폭넓게 잡는다.
    /// </summary>
    private static string DetectFailureReason(string output)
    {
        // Order matters. Auth signatures are checked before "403" and the network ones, so output
        // containing both "Authentication failed" and "unable to access" is classed "401".
        if (string.IsNullOrEmpty(output)) return "fail";
        if (output.Contains("Authentication failed", StringComparison.OrdinalIgnoreCase)
            || output.Contains("HTTP Basic: Access denied", StringComparison.OrdinalIgnoreCase)
            || output.Contains("could not read Username", StringComparison.OrdinalIgnoreCase)
            || output.Contains("terminal prompts disabled", StringComparison.OrdinalIgnoreCase)
            || output.Contains("401 Unauthorized", StringComparison.OrdinalIgnoreCase)
            || output.Contains("error: 401", StringComparison.OrdinalIgnoreCase))
            return "401";
        // Any "403" substring anywhere in the output counts, not only an HTTP status line.
        if (output.Contains("403", StringComparison.OrdinalIgnoreCase))
            return "permission";
        if (output.Contains("Could not resolve host", StringComparison.OrdinalIgnoreCase)
            || output.Contains("unable to access", StringComparison.OrdinalIgnoreCase)
            || output.Contains("Connection timed out", StringComparison.OrdinalIgnoreCase)
            || output.Contains("Connection refused", StringComparison.OrdinalIgnoreCase))
            return "net";
        return "fail";
    }

    private static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // For example, a 250-character message with max 200 becomes its first 200 characters plus
        // "…".
        return s.Length <= max ? s : s.Substring(0, max) + "…";
    }

    /// <summary>git 401 처리 후 발동한다.</summary>
    public static event Action AuthFailureRaised;
}
