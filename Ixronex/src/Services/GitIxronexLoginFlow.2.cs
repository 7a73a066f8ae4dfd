/*
 * Runs one browser sign-in that issues a device key, configures the service with it and stores it
 * as a git credential. The static _cts marks a run in progress and lets Cancel stop it.
 * RunningChanged fires once when _cts is set and again after it is cleared. A call made while a
 * run is active returns an error instead of starting. Failures come back in the tuple rather than
 * as exceptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// GitIxronex 로그인 UI ↔ <see cref="DesktopBrowserLoginService"/> 간 흐름 — DeviceKey 발급과 중복 실행 방지.
/// </summary>
public static class GitIxronexLoginFlow
{
    /// <summary>기본 GitIxronex 서버 주소.</summary>
    public const string DefaultServerUrl = "https://gitserver.example";

    /// <summary>
    /// Non-null only between the start of a run and its finally block, and IsRunning reads exactly
    /// that.
    /// </summary>
    private static CancellationTokenSource? _cts;

    /// <summary>브라우저 로그인 진행 중 여부.</summary>
    public static bool IsRunning => _cts != null;

    /// <summary>로그인 진행이 시작되거나 끝났을 때.</summary>
    public static event Action? RunningChanged;

    /// <summary>
    /// Does nothing when no run is active; otherwise cancels the token handed to the browser login.
    /// </summary>
    public static void Cancel()
    {
        _cts?.Cancel();
    }

    /// <summary>
    /// 브라우저 OAuth → DeviceKey 발급 → <see cref="GitIxronexService.ConfigureAsync"/> → git 자격 증명 저장.
    /// </summary>
    public static async Task<(bool success, string? username, string? error)> RunAsync(
        GitIxronexService gitIxronex,
        string serverUrl,
        Action<string>? progress = null)
    {
        if (_cts != null)
            return (false, null, "이미 로그인이 진행 중입니다.");

        var url = string.IsNullOrWhiteSpace(serverUrl)
            ? DefaultServerUrl
            : serverUrl.Trim().TrimEnd('/');
        var config = new ConfigService();
        var state = config.LoadInstanceState();
        _cts = new CancellationTokenSource();
        RunningChanged?.Invoke();
        try
        {
            progress?.Invoke("브라우저에서 허용할 저장소를 선택하고 '선택한 권한으로 연결'을 눌러 주세요…");

            var deviceKey = SharedDeviceIdentity.Get(state.DeviceId);
            var result = await DesktopBrowserLoginService.RunAsync(
                url,
                deviceKey,
                Environment.MachineName,
                _cts.Token);

            if (!result.Success)
                return (false, null, result.Error ?? "로그인하지 못했습니다.");

            progress?.Invoke("연결 중…");

            var configure = await gitIxronex.ConfigureAsync(url, result.DeviceKey);
            if (!configure.Success)
                return (false, null, "기기 키는 받았지만 연결하지 못했습니다: " + configure.Error);

            // The username stored here comes from the configure result, not from the browser login
            // result.
            GitService.StoreGitCredential(url, configure.Data!.Username, result.DeviceKey);
            BumpLastAuthSync();
            return (true, configure.Data.Username, null);
        }
        catch (Exception ex)
        {
            LogService.Error("GitIxronexBrowserLogin", ex);
            return (false, null, "로그인 중 오류가 났습니다.");
        }
        finally
        {
            // _cts is cleared before RunningChanged fires, so handlers that read IsRunning see
            // false.
            _cts.Dispose();
            _cts = null;
            RunningChanged?.Invoke();
        }
    }

    /// <summary>
    /// Stamps LastAuthSyncUtc with the current UTC time; any error is logged and not rethrown.
    /// </summary>
    public static void BumpLastAuthSync()
    {
        try
        {
            var config = new ConfigService();
            var cfg = config.LoadGitIxronexConfig();
            cfg.LastAuthSyncUtc = DateTime.UtcNow;
            config.SaveGitIxronexConfig(cfg);
        }
        catch (Exception ex)
        {
            LogService.Error("BumpLastAuthSync", ex);
        }
    }
}
