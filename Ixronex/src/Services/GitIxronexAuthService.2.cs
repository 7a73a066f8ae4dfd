using System;
using Ixronex.Models;

namespace Ixronex.Services;

public static class GitIxronexAuthService
{
    /// <summary>
    /// GitOky에 대한 git 호출이 인증 실패(401)로 판정되었을 때 발화.
    /// </summary>
    public static event Action? AuthFailureRaised;

    /// <summary>앱 시작 시 1회 호출: 저장된 Device Key를 git 자격 증명으로 다시 등록한다.</summary>
    public static void SyncCredentialOnStartup(ConfigService config)
    {
        try
        {
            var (username, deviceKey) = CredentialService.LoadDeviceKey();
            var cfg = config.LoadGitIxronexConfig();

            // Both the username and key must be present; either one missing skips registration
            // entirely without touching the config.
            if (string.IsNullOrEmpty(deviceKey) || string.IsNullOrEmpty(username))
            {
                LogService.Log(
                    "auth.startup.no_devicekey",
                    $"server={cfg.ServerUrl ?? "(unset)"} — Device Key 없음 (Release B OAuth 필요)");
                return;
            }

            if (string.IsNullOrEmpty(cfg.ServerUrl))
            {
                LogService.Log("auth.startup.no_devicekey", "Device Key는 있으나 ServerUrl 미설정 — Settings 미완료");
                return;
            }

            var (ok, message) = GitService.StoreGitCredential(cfg.ServerUrl, username, deviceKey);
            if (ok)
            {
                // The sync time is saved only when storing the credential succeeded.
                cfg.LastAuthSyncUtc = DateTime.UtcNow;
                config.SaveGitIxronexConfig(cfg);
                LogService.Log("auth.startup.refresh", $"server={cfg.ServerUrl} user={username} ok=true");
            }
            else
            {
                LogService.Log("auth.startup.refresh",
                    $"server={cfg.ServerUrl} user={username} ok=false msg={Truncate(message, 200)}");
            }
        }
        catch (Exception ex)
        {
            LogService.Error("auth.startup.refresh", ex);
        }
    }

    /// <summary>
    /// git 작업 결과를 기록한다. GitIxronex 호스트에서 인증 실패(401)면 저장된 자격을 제거하고 <see cref="AuthFailureRaised"/>을 발화.
    /// </summary>
    public static void RecordGitOperation(string operation, bool ok, string output, string? remoteUrl)
    {
        var targetGitIxronex = IsGitIxronexUrl(remoteUrl);
        var result = ok ? "success" : DetectFailureReason(output);
        LogService.Log("auth.git.operation",
            $"op={operation} target={(targetGitIxronex ? "gitoky" : "other")} result={result}");
        // Credentials are rejected only for the GitIxronex host; a 401 from any other remote is logged
        // but leaves stored credentials alone.
        if (!ok && result == "401" && targetGitIxronex)
        {
            LogService.Log("auth.git.401_intercepted", $"op={operation} url={remoteUrl}");
            try
            {
                var (rejectOk, rejectMsg) = GitService.RejectGitCredential(remoteUrl!);
                LogService.Log("auth.git.credential_rejected", $"ok={rejectOk} msg={Truncate(rejectMsg, 120)}");
            }
            catch (Exception ex)
            {
                LogService.Error("auth.git.credential_rejected", ex);
            }
            // Handler exceptions are swallowed so a failing subscriber cannot break the git
            // operation that reported the failure.
            try { AuthFailureRaised?.Invoke(); }
            catch { /* handler exception 격리 */ }
        }
    }

    public static bool IsGitIxronexUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        // A plain substring match, so any URL containing either host name anywhere counts as
        // GitIxronex.
        return url.Contains("gitserver.example", StringComparison.OrdinalIgnoreCase)
            || url.Contains("docsplatform.example", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// git 출력에서 실패 원인을 분류한다: 인증(401)·네트워크(net)·기타(fail).
    /// </summary>
    private static string DetectFailureReason(string? output)
    {
        if (string.IsNullOrEmpty(output)) return "fail";
        // 403, disabled terminal prompts and a missing username are all classed as "401" here, so
        // any of them triggers credential removal for GitIxronex remotes.
        if (output.Contains("Authentication failed", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("HTTP Basic: Access denied", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("could not read Username", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("terminal prompts disabled", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("403 Forbidden", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("401 Unauthorized", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("error: 401", StringComparison.OrdinalIgnoreCase))
            return "401";
        if (output.Contains("Could not resolve host", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("unable to access", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("Connection timed out", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("Connection refused", StringComparison.OrdinalIgnoreCase))
            return "net";
        return "fail";
    }

    private static string Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Example: a 250-character message with max 200 becomes its first 200 characters followed
        // by "…", 201 characters in all.
        return s.Length > max ? s[..max] + "…" : s;
    }
}
