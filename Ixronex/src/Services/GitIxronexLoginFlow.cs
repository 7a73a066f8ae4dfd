/*
 * Runs the browser-based device login one attempt at a time, tracked by a static
 * CancellationTokenSource whose presence is IsRunning. RunningChanged fires when an attempt starts
 * and when it ends. RunAsync gets a device key from the browser login, configures the service with
 * it, stores the git credential for the normalized server URL, then records the sync time in
 * config. The file also declares the JSON shapes for a list of pending remote launches.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixronex.Models;

namespace Ixronex.Services
{
    /// <summary>
    /// 기본 브라우저 로그인 흐름. 여러 진입점이 같은 서버와 같은 Device Key 저장 경로를 쓰도록
    /// UI 밖으로 뺀 흐름.
    /// </summary>
    public static class GitIxronexLoginFlow
    {
        public const string DefaultServerUrl = "https://code-host.example";

        private static CancellationTokenSource _cts;
        public static bool IsRunning => _cts != null;
        public static event Action RunningChanged;
        public static void Cancel() => _cts?.Cancel();

        public static async Task<(bool Success, string Username, string Error)>
            RunAsync(GitIxronexService gitIxronex, string serverUrl, Action<string> progress = null)
        {
            // A second call while one is running fails at once instead of waiting.
            if (_cts != null)
                return (false, null, "이미 로그인이 진행 중입니다.");
            // Blank input uses the default server; otherwise spaces and trailing slashes are
            // removed so the credential and configuration use one form of the URL.
            var url = string.IsNullOrWhiteSpace(serverUrl) ? DefaultServerUrl : serverUrl.Trim().TrimEnd('/');
            var state = new ConfigService().LoadInstanceState();
            _cts = new CancellationTokenSource();
            RunningChanged?.Invoke();
            try
            {
                progress?.Invoke("브라우저에서 계정을 확인하고 '이 컴퓨터에 로그인'을 눌러 주세요…");
                // The device id comes from SharedDeviceIdentity, given the id stored in the
                // instance state.
                var deviceId = SharedDeviceIdentity.Get(state.DeviceId);
                var result = await DesktopBrowserLoginService.RunAsync(
                    url, deviceId, Environment.MachineName, _cts.Token);
                if (!result.Success)
                    return (false, null, result.Error ?? "로그인하지 못했습니다.");
                progress?.Invoke("연결 중…");
                var configured = await gitIxronex.ConfigureAsync(url, result.DeviceKey);
                if (!configured.Success)
                    return (false, null, "기기 키는 받았지만 연결하지 못했습니다: " + configured.Error);
                // The credential is stored under the normalized URL with the username returned by
                // ConfigureAsync.
                GitService.StoreGitCredential(url, configured.Data.Username, result.DeviceKey);
                BumpLastAuthSync();
                return (true, configured.Data.Username, null);
            }
            catch (Exception ex)
            {
                LogService.Error("GitIxronexBrowserLogin", ex);
                return (false, null, "로그인 중 오류가 났습니다.");
            }
            finally
            {
                // Cleared on every outcome so a later login can start, and listeners are told it
                // ended.
                _cts.Dispose();
                _cts = null;
                RunningChanged?.Invoke();
            }
        }

        public static void BumpLastAuthSync()
        {
            try
            {
                // Loads, stamps and saves the config; any error is only logged.
                var config = new ConfigService();
                var gitIxronex = config.LoadGitIxronexConfig();
                gitIxronex.LastAuthSyncUtc = DateTime.UtcNow;
                config.SaveGitIxronexConfig(gitIxronex);
            }
            catch (Exception ex)
            {
                LogService.Error("BumpLastAuthSync", ex);
            }
        }
    }

    public sealed class PendingRemoteLaunchList
    {
        [Newtonsoft.Json.JsonProperty("launches")]
        public System.Collections.Generic.List<PendingRemoteLaunch> Launches { get; set; } = new();
    }

    public sealed class PendingRemoteLaunch
    {
        [Newtonsoft.Json.JsonProperty("command_id")]
        public string CommandId { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("target_device_key")]
        public string TargetDeviceKey { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("repo_key")]
        public string RepoKey { get; set; } = "";
        /// <summary>
        /// Stays a raw string and defaults to null, unlike the other fields, which default to "".
        /// </summary>
        [Newtonsoft.Json.JsonProperty("expires_at")]
        public string ExpiresAt { get; set; }
    }
}
