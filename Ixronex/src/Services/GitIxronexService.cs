/*
 * Handles the desktop app's traffic with the GitIxronex server through one HttpClient whose
 * default Authorization header carries the current session token. RequestSessionInternalAsync
 * trades the stored device key for a short-lived session and caches the scope flags
 * (repo_restricted, desktop_features) and the key's expiry into the GitIxronexConfig held in _cfg.
 * ConfigureAsync, RequestScopeChangeAsync and LogoutAsync use that exchange to sign in, widen
 * scope and sign out. The generic GetAsync, PostAsync, PutAsync and PatchAsync helpers turn
 * responses into ApiResult values and refuse calls that a repository-restricted device may not
 * make. Auth changes go out through the static AuthStateChanged event, and _keyRejected records
 * whether the server last refused the key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Ixronex.Models;

namespace Ixronex.Services;

public class GitIxronexService
{
    /// <summary>
    /// Shared by every request. Its DefaultRequestHeaders.Authorization is swapped whenever a
    /// session is issued or cleared, so any request that sets no header of its own carries
    /// whichever session is current when it is sent.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ConfigService _config;
    /// <summary>
    /// Mutable cache of the server URL, username, scope flags and key expiry. ConfigureAsync
    /// replaces it as a whole, and RequestSessionInternalAsync patches it field by field; it is
    /// persisted only through _config.SaveGitIxronexConfig.
    /// </summary>
    private GitIxronexConfig _cfg;
    /// <summary>
    /// Failure text the request helpers return when IsRepositoryRestricted blocks a call; it tells
    /// the user that the device may only use allowed repositories.
    /// </summary>
    private const string RepositoryScopeMessage = "이 기기는 허용된 저장소만 사용할 수 있습니다. 권한은 devhub.example의 기기·접근 관리에서 변경하세요.";

    public GitIxronexService(ConfigService configService)
    {
        _config = configService;
        _cfg = configService.LoadGitIxronexConfig();
        _http = new HttpClient();
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The 15-second timeout applies to every call made through _http, including each poll in
        // RequestScopeChangeAsync.
        _http.Timeout = TimeSpan.FromSeconds(15);

        // 저장된 세션을 바로 쓴다(만료됐으면 첫 요청이 401을 받아 자동 재발급).
        var (_, session) = CredentialService.LoadSession();
        if (!string.IsNullOrEmpty(session))
        {
            _activeSession = session;
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", session);
        }
    }

    // 세션 토큰으로 인증하므로 "로그인됨"은 세션 한 가지로 판단한다.
    public bool IsConfigured =>
        !string.IsNullOrEmpty(_cfg.ServerUrl) && !string.IsNullOrEmpty(_activeSession);

    /// <summary>
    /// Reads the credential store on every access, so it reflects a key saved or deleted elsewhere
    /// without any cached state.
    /// </summary>
    public bool HasDeviceKey =>
        !string.IsNullOrEmpty(CredentialService.LoadDeviceKey().key);

    public string? Username => _cfg.Username;

    /// <summary>인증 상태가 바뀌면 발생한다. 로고 등 UI 갱신용.</summary>
    public static event Action? AuthStateChanged;

    /// <summary>앱 전체에서 읽는 GitIxronex 인증 상태. 연결/끊김/키 만료.</summary>
    public GitIxronexAuthState AuthState
    {
        get
        {
            // Key presence is checked first, so a missing key reports SignedOut even while
            // _keyRejected is still set.
            if (!HasDeviceKey)
                return GitIxronexAuthState.SignedOut;   // 기기 키가 없으면 '끊김'이다.
            return _keyRejected
                ? GitIxronexAuthState.Rejected          // 서버가 키를 거절했다(401/403).
                : GitIxronexAuthState.Connected;        // 자격이 있고 아직 한 번도 확인 못 했거나 정상.
        }
    }

    /// <summary>
    /// Volatile because async continuations of HTTP calls write it and UI code reads it through
    /// AuthState.
    /// </summary>
    private volatile bool _keyRejected;

    private void SetKeyRejected(bool rejected)
    {
        // Raising AuthStateChanged only on a real flip keeps repeated 401 responses from firing
        // the event again and again, and the log line likewise records only transitions.
        if (_keyRejected == rejected) return;
        _keyRejected = rejected;
        LogService.Log("auth.state", rejected ? "device key rejected by server" : "device key accepted");
        AuthStateChanged?.Invoke();
    }

    /// <summary>
    /// 이 기기에서 로그아웃한다: 서버 세션을 폐기하고 로컬 자격을 지운 뒤 git이 더는 못 쓰게 한다.
    /// 서버 폐기에 실패해도 로컬 자격은 지운다(기기를 '로그아웃한 상태'로 되돌리는 게 목적이다).
    /// 폐기 시도가 실패했으면 세션은 만료 때까지 살아 있으므로 그 사실을 함께 돌려준다.
    /// 앱 재시작 없이 UI에 즉시 반영된다.
    /// </summary>
    public async Task<(bool revoked, string? error)> LogoutAsync()
    {
        // The URL and key are captured before the local credentials are deleted: the revoke call
        // needs the key, and RejectGitCredential further down still needs the URL.
        var serverUrl = _cfg.ServerUrl;
        var deviceKey = CredentialService.LoadDeviceKey().key;
        var revoked = false;
        string? error = null;

        if (!string.IsNullOrEmpty(serverUrl) && !string.IsNullOrEmpty(deviceKey))
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/api/v1/auth/logout");
                // Revocation authenticates with the device key itself rather than the session, so
                // it works even if no session was ever issued.
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceKey);
                using var resp = await _http.SendAsync(req);
                // 401은 키가 이미 효력이 없다는 뜻이라, 폐기한 것과 결과가 같다.
                revoked = resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.Unauthorized;
                if (!revoked)
                    error = $"서버 응답 {(int)resp.StatusCode}";
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
        }
        else
        {
            // With no server URL or no stored key there is nothing to revoke on the server, so the
            // result counts as revoked and error stays null.
            revoked = true;
        }

        // Each local cleanup step has its own try/catch, so a failure to delete the key does not
        // stop the session delete or the git credential rejection.
        try { CredentialService.DeleteDeviceKey(); }
        catch (Exception ex) { LogService.Error("Logout.DeleteDeviceKey", ex); }
        try { CredentialService.DeleteSession(); }
        catch (Exception ex) { LogService.Error("Logout.DeleteSession", ex); }
        
        // Git에게 서버 도메인의 자격을 더는 제공하지 말라고 알린다.
        if (!string.IsNullOrEmpty(serverUrl))
        {
            try { GitService.RejectGitCredential(serverUrl); }
            catch (Exception ex) { LogService.Error("Logout.RejectGitCredential", ex); }
        }

        // In-memory state is cleared last. _keyRejected is reset directly instead of through
        // SetKeyRejected because the event is raised unconditionally just below.
        _activeSession = null;
        _http.DefaultRequestHeaders.Authorization = null;
        _keyRejected = false;

        LogService.Log("auth.logout", $"serverRevoked={revoked} error={error ?? "-"}");
        AuthStateChanged?.Invoke();
        return (revoked, error);
    }

    public string? ServerUrl => _cfg.ServerUrl;

    // ---- 권한 범위 바꾸기 ----

    /// <summary>
    /// 이 컴퓨터를 인식하는 값.
    /// </summary>
    public static string MachineDeviceId()
    {
        // Builds a throwaway ConfigService from null only to read the stored instance DeviceId,
        // then passes that to SharedDeviceIdentity.Get. Nothing is cached, so every call rereads
        // instance state; the value goes into session requests, scope-change requests and the
        // manage-path query.
        return SharedDeviceIdentity.Get(new ConfigService(null).LoadInstanceState().DeviceId);
    }

    /// <summary>
    /// 권한 범위를 넓혀 달라고 요청한다. 실행 환경을 알리고 화면의 주소를 브라우저로 연다.
    /// 소유자가 승인하면 새 세션을 받아 토큰을 통째로 바꾼다.
    /// 요청은 서버에 남고(감사), 승인은 소유자만 할 수 있다.
    /// </summary>
    public async Task<(bool ok, string? error)> RequestScopeChangeAsync(Action<string> openBrowser, CancellationToken ct = default)
    {
        // Falls back to a fixed default server when none is configured, whereas calls built
        // through Url throw in that case.
        var serverUrl = _cfg.ServerUrl ?? "https://devhub.example";
        var deviceKey = CredentialService.LoadDeviceKey().key;
        if (string.IsNullOrEmpty(deviceKey))
            return (false, "이 컴퓨터에 기기 키가 없습니다. 먼저 로그인하세요.");

        // Cancellation through ct, whether raised by Task.Delay or SendAsync, maps to the
        // cancelled message. An HttpClient timeout throws TaskCanceledException, which derives
        // from OperationCanceledException, so it is reported the same way. Any other exception is
        // logged and replaced with a generic message.
        try
        {
            // Step one of a device-authorization exchange: the device key authenticates a request
            // that describes this machine and asks for desktop features. The reply supplies a
            // browser page, a polling URL and a device code.
            using var start = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/api/v1/agent/device-connections");
            start.Content = new StringContent(JsonConvert.SerializeObject(new {
                client_instance_id = MachineDeviceId(),
                client_display_name = Environment.MachineName,
                client_template = "Ixronex Desktop",
                request_desktop_features = true,
            }), Encoding.UTF8, "application/json");
            start.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceKey);

            using var startResp = await _http.SendAsync(start, ct);
            var startBody = await startResp.Content.ReadAsStringAsync(ct);
            if (!startResp.IsSuccessStatusCode)
                return (false, $"요청을 보내지 못했습니다 ({(int)startResp.StatusCode}).");

            // Fields are read as loose dictionary entries. If any of the three required values is
            // missing or null, the method returns before the browser opens.
            var startData = JsonConvert.DeserializeObject<Dictionary<string, object?>>(startBody) ?? new();
            var verifyUri = startData.GetValueOrDefault("verification_uri")?.ToString();
            var credentialUri = startData.GetValueOrDefault("credential_uri")?.ToString();
            var deviceCode = startData.GetValueOrDefault("device_code")?.ToString();
            if (verifyUri is null || credentialUri is null || deviceCode is null)
                return (false, "서버 응답을 이해하지 못했습니다.");

            LogService.Log("DeviceScope", $"권한 변경 요청 시작 code={startData.GetValueOrDefault("user_code")}");
            // openBrowser is called synchronously with the verification page, and polling starts
            // only after it returns.
            openBrowser(verifyUri);

            // Polls every 3 seconds for up to 15 minutes, roughly 300 attempts. The delay comes
            // before each poll, so the first check happens 3 seconds after the browser opens.
            var deadline = DateTime.UtcNow.AddMinutes(15);
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(3), ct);

                using var claim = new HttpRequestMessage(HttpMethod.Post, credentialUri);
                // Each poll authenticates with the device code from the start response, not with
                // the device key or the session.
                claim.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceCode);
                using var claimResp = await _http.SendAsync(claim, ct);

                // 202 means the owner has not decided yet, so the loop keeps waiting.
                if (claimResp.StatusCode == System.Net.HttpStatusCode.Accepted)
                    continue;

                if ((int)claimResp.StatusCode == 200)
                {
                    // 승인되면 기기에 새 권한으로 세션을 받아 둔다.
                    var session = await RequestSessionInternalAsync(serverUrl, deviceKey);
                    LogService.Log("DeviceScope", $"승인됨 desktop={_cfg.DesktopFeatures}");
                    // AuthStateChanged fires whether or not the session request succeeded; on
                    // failure the tuple carries the session error.
                    AuthStateChanged?.Invoke();
                    return session.Success ? (true, null) : (false, session.Error);
                }

                if ((int)claimResp.StatusCode == 403)
                    return (false, "소유자가 요청을 거절했습니다.");
                if ((int)claimResp.StatusCode == 410)
                    return (false, "요청이 만료되었습니다. 다시 시도하세요.");
                // Any other status, for example 500, ends the wait at once instead of retrying.
                return (false, $"요청 상태를 확인하지 못했습니다 ({(int)claimResp.StatusCode}).");
            }
            return (false, "15분 안에 승인되지 않았습니다.");
        }
        catch (OperationCanceledException) { return (false, "취소했습니다."); }
        catch (Exception ex)
        {
            LogService.Error("RequestScopeChange", ex);
            return (false, "요청 중 오류가 났습니다.");
        }
    }

    // 세션 토큰: 기기 키로 받은 단기 인증서. 응답으로 받은 제품 범위(desktop_features)를
    // 함께 적어서, 앱 화면과 로컬 도구가 서버 재조회 없이 같은 답을 쓰게 한다.
    private string? _activeSession;
    /// <summary>
    /// The current session token; null before one is issued and after logout.
    /// </summary>
    public string? ActiveToken => _activeSession;

    /// <summary>저장소만 쓰도록 제한된 기기인가(읽기 전용).</summary>
    public bool IsRepositoryRestricted =>
        _cfg.RepoRestricted && !_cfg.DesktopFeatures;

    /// <summary>
    /// The raw repo_restricted flag. Unlike IsRepositoryRestricted it ignores DesktopFeatures, so a
    /// restricted device that was granted desktop features is scoped here but not
    /// repository-restricted. HasDesktopFeatures is exactly the negation of IsRepositoryRestricted.
    /// </summary>
    public bool IsRepoScoped => _cfg.RepoRestricted;

    /// <summary>Ixronex 제품 기능(또는 전수 권한)이 있으면 true.</summary>
    public bool HasDesktopFeatures => !_cfg.RepoRestricted || _cfg.DesktopFeatures;

    /// <summary>
    /// UTC time parsed from device_expires_at in the last session response; null when that field
    /// was absent or could not be parsed.
    /// </summary>
    public DateTime? DeviceKeyExpiresAt => _cfg.DeviceKeyExpiresAt;

    public async Task<ApiResult<GitIxronexUser>> ConfigureAsync(string serverUrl, string deviceKey)
    {
        serverUrl = serverUrl.TrimEnd('/');

        // 기기 키를 세션 토큰으로 교환하고, 세션으로 사용자 정보를 확인한다.
        var sessionResult = await RequestSessionAsync(serverUrl, deviceKey);
        // The explicit arguments send this straight to RequestSessionInternalAsync. On success,
        // _activeSession and the default header are already set, and the scope flags have been
        // written into the old _cfg.
        if (!sessionResult.Success)
            return new ApiResult<GitIxronexUser> { Success = false, Error = sessionResult.Error };

        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", _activeSession!);

        // The URL is built from the argument rather than Url() because _cfg still holds the
        // previous server at this point.
        var userResult = await GetAsync<GitIxronexUser>($"{serverUrl}/api/v1/user");

        if (!userResult.Success) return userResult;

        // The device key is stored only after the server confirms the user, so a key that fails
        // either the session or the user lookup is never saved.
        CredentialService.SaveDeviceKey(userResult.Data!.Username, deviceKey);

        // A fresh config replaces the old one but carries over the scope flags and expiry the
        // session request just wrote into _cfg. When the server URL changed,
        // RequestSessionInternalAsync skipped its own save, so this save is what persists them.
        _cfg = new GitIxronexConfig
        {
            ServerUrl    = serverUrl,
            Username     = userResult.Data!.Username,
            RepoRestricted = _cfg.RepoRestricted,
            DesktopFeatures = _cfg.DesktopFeatures,
            DeviceKeyExpiresAt = _cfg.DeviceKeyExpiresAt
        };
        _config.SaveGitIxronexConfig(_cfg);

        _keyRejected = false;
        AuthStateChanged?.Invoke();
        // Fire-and-forget with force, so the hourly limit is skipped right after sign-in; failures
        // are logged inside ReportFingerprintAsync and never surface here.
        _ = ReportFingerprintAsync(force: true);
        return userResult;
    }

    /// <summary>
    /// 새 세션을 받는다. 동시에 여러 호출이 오면 하나를 기다려 같은 답을 쓴다
    /// (불필요한 다중 발급도 막고 서버 레이트 리밋도 피한다).
    /// 갱신 중이 아닐 때도 직전 성공 후 일정 시간 안이면 다시 요청하지 않는다.
    /// </summary>
    public Task<ApiResult<string>> RequestSessionAsync(string? serverUrl = null, string? deviceKey = null)
    {
        // serverUrl/deviceKey가 명시된 경우는 자격을 바꾸는 일이라 그대로 처리하고,
        // 기본 세션 갱신만 합친다.
        if (serverUrl != null || deviceKey != null)
            return RequestSessionInternalAsync(serverUrl, deviceKey);

        // The lock guards _lastSessionRefreshUtc and _inFlightSessionRefresh together, so the
        // cooldown check, the in-flight check and starting a new refresh happen as one step.
        lock (_sessionRefreshLock)
        {
            // Example: if a refresh succeeds at t=0s, a call at t=20s gets the cached token, while
            // a call at t=31s starts a new request.
            if (!string.IsNullOrEmpty(_activeSession)
                && DateTime.UtcNow - _lastSessionRefreshUtc < SessionRefreshCooldown)
            {
                // 갓 받은 세션이다. 굳이 다시 요청하지 않는다.
                return Task.FromResult(new ApiResult<string> { Success = true, Data = _activeSession });
            }

            var inFlight = _inFlightSessionRefresh;
            if (inFlight != null && !inFlight.IsCompleted)
                return inFlight;   // 진행 중인 갱신이 있으면 그 결과를 함께 쓴다

            // The continuation records the success time and clears the in-flight slot under the
            // same lock. Callers awaiting _inFlightSessionRefresh see the result only after that
            // bookkeeping. A failed refresh leaves the timestamp unchanged, so the next call
            // retries at once.
            _inFlightSessionRefresh = RequestSessionInternalAsync(null, null)
                .ContinueWith(t =>
                {
                    lock (_sessionRefreshLock)
                    {
                        if (t.Status == TaskStatus.RanToCompletion && t.Result.Success)
                            _lastSessionRefreshUtc = DateTime.UtcNow;
                        _inFlightSessionRefresh = null;
                    }
                    return t.Result;
                }, TaskScheduler.Default);
            return _inFlightSessionRefresh;
        }
    }

    private async Task<ApiResult<string>> RequestSessionInternalAsync(string? serverUrl = null, string? deviceKey = null)
    {
        // Null arguments fall back to the stored URL and the stored device key, which is how the
        // coalesced refresh path calls it.
        serverUrl ??= _cfg.ServerUrl;
        if (string.IsNullOrEmpty(serverUrl))
            return new ApiResult<string> { Success = false, Error = "Server URL not configured" };
        if (string.IsNullOrEmpty(deviceKey))
            deviceKey = CredentialService.LoadDeviceKey().key;
        if (string.IsNullOrEmpty(deviceKey))
            return new ApiResult<string> { Success = false, Error = "No Device Key found" };

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/api/v1/auth/session");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceKey);
            // 이 부품의 기기 정체를 실어 보낸다. 서버는 다른 기기의 작업을 절대 내주지 않는다.
            req.Headers.TryAddWithoutValidation("X-GitIxronex-Device-Id", MachineDeviceId());
            // The request's own Authorization header, holding the device key, overrides the
            // default session header for this one call.
            var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // 401/403은 키가 거절됐다는 뜻이다. 네트워크 실패와 구분해 표시한다.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    SetKeyRejected(true);
                // Only 401 and 403 mark the key as rejected. Other statuses, such as 500, just
                // fail and leave AuthState as it was.
                return new ApiResult<string> { Success = false, Error = $"Session request failed: {resp.StatusCode}" };
            }

            // The indexer throws when session_token is absent, and the catch below turns that into
            // a failed result. The emptiness check covers a value that is present but null or
            // empty.
            var data = JsonConvert.DeserializeObject<Dictionary<string, object?>>(body);
            var session = data?["session_token"]?.ToString();
            if (string.IsNullOrEmpty(session))
                return new ApiResult<string> { Success = false, Error = "No session_token in response" };

            // 제품 기능·만료 시각은 캐시에 두어 토큰을 파싱하지 않아도 바로 알아볼 수 있게 한다.
            _cfg.RepoRestricted =
                (data != null && data.TryGetValue("repo_restricted", out var rv)
                 && bool.TryParse(rv?.ToString(), out var limited)) && limited;
            // Each flag is true only when its key exists and its text parses as a boolean true. A
            // missing, null or unparseable value gives false; for example 'True' gives true and
            // '1' gives false.
            _cfg.DesktopFeatures =
                (data != null && data.TryGetValue("desktop_features", out var dfv)
                 && bool.TryParse(dfv?.ToString(), out var hasDesktop)) && hasDesktop;
            // The value is parsed through its string form and stored as UTC. A missing or
            // unparseable value resets any earlier expiry to null.
            _cfg.DeviceKeyExpiresAt =
                (data != null && data.TryGetValue("device_expires_at", out var av)
                 && DateTime.TryParse(av?.ToString(), out var expiresAt))
                ? expiresAt.ToUniversalTime() : null;
            // Saved here only when the session belongs to the server already stored; when
            // switching servers, ConfigureAsync saves the flags itself.
            if (_cfg.ServerUrl == serverUrl)
            {
                _config.SaveGitIxronexConfig(_cfg);
            }

            // The session, default header and rejected flag change only after a successful parse,
            // so any earlier failure leaves the previous session in use.
            _activeSession = session;
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", session);
            SetKeyRejected(false);
            // 세션은 만료되므로 저장해 둔다. 다음 실행에 만료됐으면 그때 다시 발급받는다.
            CredentialService.SaveSession(_cfg.Username ?? "", session);
            // Logs only the token's length, never the token itself.
            LogService.Log("auth.session.issued", "length=" + session.Length);
            _ = ReportFingerprintAsync(); // 세션 발급 시에도 지문 동기화 함께 시도 (실패는 조용히)
            return new ApiResult<string> { Success = true, Data = session };
        }
        catch (Exception ex)
        {
            // Network errors and timeouts return a failure without touching _keyRejected, which
            // keeps them apart from a rejected key.
            return new ApiResult<string> { Success = false, Error = ex.Message };
        }
    }

    public async Task<bool> TryRefreshSessionAsync()
    {
        // Goes through the coalescing path, so within 30 seconds of a successful refresh this
        // returns true without contacting the server.
        var result = await RequestSessionAsync();
        return result.Success;
    }

    // 기기 지문 보고: 이 기기의 지문과 이름을 서버에 알린다.
    // 주기 호출에서는 1시간에 한 번만(force=true 제외), 저장소만 허용된 자격으로는 보내지 않는다.
    public async Task<bool> ReportFingerprintAsync(bool force = false)
    {
        // The checks run cheapest first: scope, then the hourly interval, then configuration, then
        // the fingerprint itself. Each returns false without sending anything; for example, an
        // unforced call 59 minutes after the last success is skipped.
        if (IsRepositoryRestricted)
            return false;
        if (!force && DateTime.UtcNow - _lastFingerprintReportUtc < FingerprintReportInterval)
            return false;
        if (string.IsNullOrEmpty(_cfg.ServerUrl) || string.IsNullOrEmpty(_activeSession))
            return false;

        var fingerprint = MachineFingerprintService.Get();
        if (string.IsNullOrEmpty(fingerprint))
            return false;

        try
        {
            var deviceName = Environment.MachineName ?? "";
            var bodyJson = JsonConvert.SerializeObject(new
            {
                fingerprint = fingerprint,
                device_name = deviceName,
            }, JsonSettings);
            var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

            var resp = await _http.PostAsync(Url("/api/v1/devices/fingerprint"), content);
            if (!resp.IsSuccessStatusCode)
            {
                var respBody = await resp.Content.ReadAsStringAsync();
                // Logs at most the first 200 characters of the error body.
                LogService.Log("fingerprint.report", $"status={(int)resp.StatusCode} body={respBody.Substring(0, Math.Min(200, respBody.Length))}");
                return false;
            }

            // The interval clock advances only on success, so a failed report is retried on the
            // next call rather than an hour later.
            _lastFingerprintReportUtc = DateTime.UtcNow;
            // Only the first 8 characters of the fingerprint are written to the log.
            LogService.Log("fingerprint.report", "ok prefix=" + fingerprint.Substring(0, 8) + " device=" + deviceName);
            return true;
        }
        catch (Exception ex)
        {
            LogService.Error("fingerprint.report", ex);
            return false;
        }
    }

    /// <summary>
    /// 이 기기 전체 프로젝트 스냅샷을 보낸다. 원격에는 프로젝트·저장소 이름·명령(스크립트)·링크를 보낸다.
    /// </summary>
    /// <returns>(성공 여부, 실패 사유)</returns>
    public async Task<ApiResult<object>> SyncProjectsAsync(IEnumerable<(IxronexProject Project, List<IxronexLink> Links, List<IxronexFileScript> Scripts)> enriched)
    {
        // Local repo paths are reduced to lowercase folder names; for example, 'C:\src\MyApp'
        // becomes 'myapp'. Each project's item list holds its scripts first, then its links.
        var payload = enriched.Select(e => new ProjectSyncItem
        {
            Key = ToProjectKey(e.Project.Name),
            Name = e.Project.Name,
            Icon = e.Project.Icon ?? "",
            AccentColor = e.Project.AccentColor ?? "",
            PrimaryRepo = e.Project.PrimaryRepoPath is { } pr ? Path.GetFileName(pr).ToLowerInvariant() : "",
            Repos = e.Project.RepoPaths.Select(rp => Path.GetFileName(rp).ToLowerInvariant()).ToList(),
            Items = e.Scripts.Select(s => new ProjectSyncItem.Item
            {
                Type = "script",
                Title = s.Name,
                Command = s.Cmd,
            }).Concat(e.Links.Select(l => new ProjectSyncItem.Item
            {
                Type = "link",
                Title = l.Name,
                Url = l.Url,
            })).ToList(),
        }).ToList();

        try
        {
            // System.Text.Json with _utf8JsonOptions writes names in snake case (AccentColor
            // becomes accent_color, PrimaryRepo becomes primary_repo). Empty strings are kept, so
            // every item carries command, url and path even when unused.
            var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload, _utf8JsonOptions), Encoding.UTF8, "application/json");
            // Sent through _http directly rather than PutAsync, so the IsRepositoryRestricted
            // check in the helpers does not apply to this call.
            var resp = await _http.PutAsync(Url("/api/v1/projects/sync"), content);
            if (!resp.IsSuccessStatusCode)
                return ApiResult<object>.Fail(await ExtractError(resp));
            return ApiResult<object>.Ok(null);
        }
        catch (Exception ex)
        {
            return ApiResult<object>.Fail(ex.Message);
        }
    }

    private static string ToProjectKey(string name)
    {
        // Trace for 'My_Cool App!': lowercasing gives 'my_cool app!', the replacements give
        // 'my-cool-app!', the first regex drops '!', and the dash collapse and trim leave
        // 'my-cool-app'.
        var key = name.ToLowerInvariant().Replace(' ', '-').Replace('_', '-');
        key = Regex.Replace(key, "[^a-z0-9\\-]", "");
        key = Regex.Replace(key, "-+", "-").Trim('-');
        // A name with no ASCII letters or digits, such as one written only in Hangul, ends up
        // empty and falls back to 'project'.
        return string.IsNullOrEmpty(key) ? "project" : key;
    }

    /// <summary>
    /// 서버에 저장된 이 계정의 프로젝트 설정을 받는다(다른 기기가 보낸 것 포함).
    /// 설정이 없으면 (null, DateTime.MinValue)를 돌려준다.
    /// </summary>
    public async Task<(ProjectsConfig? config, DateTime updatedAtUtc)> PullProjectsConfigAsync()
    {
        // A restricted device never pulls. This branch and every failure below return (null,
        // DateTime.MinValue), so callers cannot tell 'nothing stored' from an error; MinValue
        // compares older than any real timestamp.
        if (IsRepositoryRestricted)
            return (null, DateTime.MinValue);
        try
        {
            var resp = await _http.GetAsync(Url("/api/v1/sync/projects"));
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return (null, DateTime.MinValue);
            if (!resp.IsSuccessStatusCode)
                return (null, DateTime.MinValue);
            var body = await resp.Content.ReadAsStringAsync();
            // Read with Newtonsoft, so the envelope's JsonProperty attributes set its field names,
            // and the nested ProjectsConfig is matched through the snake-case names in
            // JsonSettings.
            var env = JsonConvert.DeserializeObject<ProjectsConfigEnvelope>(body, JsonSettings);
            if (env?.Data is null)
                return (null, DateTime.MinValue);
            return (env.Data, env.UpdatedAtUtc);
        }
        catch (Exception ex)
        {
            LogService.Log("GitIxronexService", $"PullProjectsConfigAsync error: {ex.Message}");
            return (null, DateTime.MinValue);
        }
    }

    /// <summary>
    /// Shape of the sync response: a format version, the server's last-update time and the stored
    /// config. Version defaults to 1 when absent.
    /// </summary>
    private sealed class ProjectsConfigEnvelope
    {
        [JsonProperty("version")] public int Version { get; set; } = 1;
        [JsonProperty("updated_at_utc")] public DateTime UpdatedAtUtc { get; set; }
        [JsonProperty("data")] public ProjectsConfig? Data { get; set; }
    }

    /// <summary>
    /// Wire shape for the PUT to /api/v1/projects/sync. Its names come from the snake-case policy
    /// in _utf8JsonOptions, not from attributes.
    /// </summary>
    private sealed class ProjectSyncItem
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string Icon { get; set; } = "";
        public string AccentColor { get; set; } = "";
        public string PrimaryRepo { get; set; } = "";
        public List<string> Repos { get; set; } = new();
        public List<Item> Items { get; set; } = new();

        /// <summary>
        /// One entry per script or link. A script fills Command and a link fills Url; fields left
        /// unfilled, including Path, which nothing here sets, stay empty strings.
        /// </summary>
        public sealed class Item
        {
            public string Type { get; set; } = "";
            public string Title { get; set; } = "";
            public string Command { get; set; } = "";
            public string Url { get; set; } = "";
            public string Path { get; set; } = "";
        }
    }

    /// <summary>설정을 서버에 올린다(last-write-wins). 로컬 경로는 저장소 이름으로만 보낸다.</summary>
    public async Task<bool> PushProjectsConfigAsync(ProjectsConfig config, DateTime modifiedAtUtc)
    {
        try
        {
            // 보내기 전에 깊은 복사본에서 로컬 전체 경로를 저장소 이름으로 바꾼다.
            // 원본 ProjectsConfig는 건드리지 않는다.
            var outgoingConfig = JsonConvert.DeserializeObject<ProjectsConfig>(
                JsonConvert.SerializeObject(config, JsonSettings), JsonSettings)
                ?? new ProjectsConfig();
            // Trace: with RepoPaths ['D:\work\shop\'] and a script whose RepoKey is empty and
            // whose RepoPath is 'D:\work\shop\tools', the case-insensitive prefix match sets
            // RepoKey to 'shop'. The script's RepoPath is then nulled and RepoPaths becomes
            // ['shop'].
            foreach (var p in outgoingConfig.Projects)
            {
                // The full paths are copied before RepoPaths is rewritten because the script
                // matching below needs them.
                var fullPaths = p.RepoPaths.ToList();
                foreach (var s in p.Scripts)
                {
                    // An existing RepoKey is kept; only scripts without one get a key derived from
                    // their path.
                    if (string.IsNullOrWhiteSpace(s.RepoKey) && !string.IsNullOrWhiteSpace(s.RepoPath))
                    {
                        var match = fullPaths.FirstOrDefault(rp =>
                            s.RepoPath.StartsWith(rp, StringComparison.OrdinalIgnoreCase));
                        // The first matching root in list order wins. With no match, RepoKey stays
                        // empty but RepoPath is still cleared.
                        if (match != null)
                            s.RepoKey = Path.GetFileName(match.TrimEnd('/', '\\'));
                    }
                    // Cleared for every script, so no absolute local path leaves the machine.
                    s.RepoPath = null;
                }
                // Trailing separators are trimmed first because Path.GetFileName returns an empty
                // string for a path that ends in a separator. Entries that still come out blank
                // are dropped.
                p.RepoPaths = fullPaths
                    .Select(rp => Path.GetFileName(rp.TrimEnd('/', '\\')))
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .ToList();
                // A blank primary path becomes null; otherwise it is reduced to its folder name
                // just like RepoPaths.
                p.PrimaryRepoPath = string.IsNullOrWhiteSpace(p.PrimaryRepoPath)
                    ? null
                    : Path.GetFileName(p.PrimaryRepoPath.TrimEnd('/', '\\'));
            }

            // 중첩된 분류/항목 형태는 서버 계약(스네이크 케이스)에 맞춰 보낸다(PascalCase 그대로 보내면
            // 서버가 알 수 없는 필드로 무시해 버려 항목이 전부 사라진다).
            var payload = new ProjectsConfigPushPayload(1, modifiedAtUtc, outgoingConfig);
            // The record's JsonPropertyName attributes name the top level, and the snake-case
            // policy names everything inside ProjectsConfig.
            var jsonString = System.Text.Json.JsonSerializer.Serialize(payload, _utf8JsonOptions);
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

            var resp = await _http.PutAsync(Url("/api/v1/sync/projects"), content);
            // 401 and every other non-success status both return false; the caller gets no status
            // code or message.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return false; // 401/403 대응은 별도로
            if (!resp.IsSuccessStatusCode)
                return false;

            return true;
        }
        catch (Exception ex)
        {
            LogService.Log("GitIxronexService", $"PushProjectsConfigAsync error: {ex.Message}");
            return false;
        }
    }

    // Current user info
    public Task<ApiResult<GitIxronexUser>> GetCurrentUserAsync()
        => GetAsync<GitIxronexUser>(Url("/api/v1/user"));

    // AI helpers
    public Task<ApiResult<GitIxronexIdeaTitleResponse>> GenerateIdeaTitleAsync(string text)
        => PostAsync<GitIxronexIdeaTitleResponse>(Url("/api/v1/ai/idea-title"), new { text });

    /// <summary>
    /// The AI helpers post one-field anonymous objects through PostAsync, so a
    /// repository-restricted device is refused all of them.
    /// </summary>
    public Task<ApiResult<GitIxronexCommitMessageResponse>> GenerateCommitMessageAsync(string context)
        => PostAsync<GitIxronexCommitMessageResponse>(Url("/api/v1/ai/commit-message"), new { context });

    public Task<ApiResult<GitIxronexWorkRemainingResponse>> JudgeWorkRemainingAsync(string terminal)
        => PostAsync<GitIxronexWorkRemainingResponse>(Url("/api/v1/ai/work-remaining"), new { terminal });

    /// <summary>
    /// ListReposAsync and GetRepoAsync use paths on the GetAsync allowlist, so they still work on a
    /// restricted device.
    /// </summary>
    public Task<ApiResult<List<GitIxronexRepo>>> ListReposAsync()
        => GetAsync<List<GitIxronexRepo>>(Url("/api/v1/repos"));

    public Task<ApiResult<GitIxronexRepo>> GetRepoAsync(string owner, string repo)
        => GetAsync<GitIxronexRepo>(Url($"/api/v1/repos/{owner}/{repo}"));

    /// <summary>
    /// Sent as name, description, is_private and default_branch. As a POST it is blocked on a
    /// restricted device even though repository GETs are allowed.
    /// </summary>
    public async Task<ApiResult<GitIxronexRepo>> CreateRepoAsync(string name, string description, bool isPrivate, string defaultBranch = "main")
        => await PostAsync<GitIxronexRepo>(Url("/api/v1/repos"), new { name, description, is_private = isPrivate, default_branch = defaultBranch });

    /// <summary>
    /// Uses PATCH on the repository resource, which PatchAsync refuses on a restricted device.
    /// </summary>
    public Task<ApiResult<GitIxronexRepo>> UpdateDefaultBranchAsync(string owner, string repo, string branch)
        => PatchAsync<GitIxronexRepo>(Url($"/api/v1/repos/{owner}/{repo}"), new { default_branch = branch });

    /// <summary>
    /// The feed and device-status paths are outside /api/v1/repos and /api/v1/user, so GetAsync
    /// refuses them on a restricted device.
    /// </summary>
    public Task<ApiResult<List<FeedItem>>> FetchFeedTodayAsync()
        => GetAsync<List<FeedItem>>(Url("/api/v1/feed/today"));

    public Task<ApiResult<List<DeviceStatusDto>>> GetDevicesStatusAsync()
        => GetAsync<List<DeviceStatusDto>>(Url("/api/v1/devices/status"));

    /// <summary>
    /// Asks the server for the device-management page path that points at this computer. The
    /// answer is {"path": "/settings/computers?..."}.
    /// </summary>
    public Task<ApiResult<Dictionary<string, string>>> GetComputerManagePathAsync()
        => GetAsync<Dictionary<string, string>>(Url("/api/v1/devices/manage-path?device_id=" + Uri.EscapeDataString(MachineDeviceId())));

    /// <summary>
    /// Asks the server how many new-login notices are still unread. The answer is {"count": n}.
    /// </summary>
    public Task<ApiResult<Dictionary<string, int>>> GetLoginNoticeCountAsync()
        => GetAsync<Dictionary<string, int>>(Url("/api/v1/devices/login-notices/count"));

    /// <summary>
    /// Branches and commits sit under /api/v1/repos/, so they pass the restricted-device allowlist.
    /// </summary>
    public Task<ApiResult<List<GitIxronexBranch>>> ListBranchesAsync(string owner, string repo)
        => GetAsync<List<GitIxronexBranch>>(Url($"/api/v1/repos/{owner}/{repo}/branches"));

    public Task<ApiResult<List<GitIxronexCommit>>> ListCommitsAsync(string owner, string repo, string @ref)
        => GetAsync<List<GitIxronexCommit>>(Url($"/api/v1/repos/{owner}/{repo}/commits/{@ref}"));

    // Push jobs — 다른 기기의 원격 푸시 대리 요청
    public Task<ApiResult<PushJob>> CreatePushJobAsync(string repoName, string branch, string githubUrl)
        => PostAsync<PushJob>(Url("/api/v1/push-jobs"), new { repo_name = repoName, branch, github_url = githubUrl });

    /// <summary>
    /// A 204 No Content reply means no job is waiting. It comes back as a successful result with
    /// null Data, so callers must check Data, not just Success.
    /// </summary>
    public async Task<ApiResult<PushJob>> ClaimPushJobAsync(string deviceId, string deviceName, IEnumerable<string> repoNames)
    {
        try
        {
            // repo_names carries the repoNames passed in; JsonSettings writes the enumerable as a
            // JSON array.
            var body = new { device_id = deviceId, device_name = deviceName, repo_names = repoNames };
            var content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync(Url("/api/v1/push-jobs/claim"), content);
            if (resp.StatusCode == System.Net.HttpStatusCode.NoContent)
                return ApiResult<PushJob>.Ok(null);
            if (!resp.IsSuccessStatusCode)
                return ApiResult<PushJob>.Fail(await ExtractError(resp));
            var bodyStr = await resp.Content.ReadAsStringAsync();
            var job = JsonConvert.DeserializeObject<PushJob>(bodyStr, JsonSettings);
            return ApiResult<PushJob>.Ok(job);
        }
        catch (Exception ex)
        {
            return ApiResult<PushJob>.Fail(ex.Message);
        }
    }

    public async Task<ApiResult<string>> CompletePushJobAsync(long jobId, string deviceId, bool success, string? errorMsg = null)
    {
        try
        {
            // error_message is left out of the JSON when errorMsg is null, because JsonSettings
            // ignores null values.
            var body = new { device_id = deviceId, success, error_message = errorMsg };
            var content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync(Url($"/api/v1/push-jobs/{jobId}/complete"), content);
            if (!resp.IsSuccessStatusCode)
                return ApiResult<string>.Fail(await ExtractError(resp));
            // On success Data holds the fixed text 'completed'; the response body is not read.
            return ApiResult<string>.Ok("completed");
        }
        catch (Exception ex)
        {
            return ApiResult<string>.Fail(ex.Message);
        }
    }

    /// <summary>
    /// 원격(GUI) 터미널 명령의 수행 결과를 보고한다.
    /// </summary>
    public async Task<ApiResult<string>> AckTerminalCommandAsync(string commandId, string status, string? errorCode = null, string? errorMessage = null)
    {
        try
        {
            // Null error fields become empty strings so both keys are always sent; JsonSettings
            // would otherwise drop a null.
            var body = new { status, error_code = errorCode ?? "", error_message = errorMessage ?? "" };
            var content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync(Url("/api/v1/terminals/commands/" + commandId + "/ack"), content);
            if (!resp.IsSuccessStatusCode)
                return ApiResult<string>.Fail(await ExtractError(resp));
            return ApiResult<string>.Ok("acked");
        }
        catch (Exception ex)
        {
            return ApiResult<string>.Fail(ex.Message);
        }
    }

    /// <summary>
    /// 원격 실행 결과를 보고한다(기기 키 인증).
    /// </summary>
    public async Task<ApiResult<string>> AckRemoteTerminalLaunchAsync(
        string commandId, string deviceKey, string status,
        string? tabId = null, string? sessionUrl = null,
        string? errorCode = null, string? errorMessage = null)
    {
        try
        {
            // The device key travels in the body, not the Authorization header. The default
            // session header, if one is set, is still attached by _http.
            var body = new
            {
                device_key = deviceKey,
                status,              // "succeeded" | "failed"
                tab_id = tabId ?? "",
                session_url = sessionUrl ?? "",
                error_code = errorCode ?? "",
                error_message = errorMessage ?? "",
            };
            var content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync(Url("/api/v1/remote-terminals/" + commandId + "/ack"), content);
            if (!resp.IsSuccessStatusCode)
                return ApiResult<string>.Fail(await ExtractError(resp));
            return ApiResult<string>.Ok("acked");
        }
        catch (Exception ex)
        {
            return ApiResult<string>.Fail(ex.Message);
        }
    }

    /// <summary>
    /// 기기의 대기 중인 원격 실행 목록을 가져온다(기기 키 인증).
    /// </summary>
    public Task<ApiResult<PendingRemoteLaunchList>> GetPendingRemoteLaunchesAsync(string deviceKey)
        => GetAsync<PendingRemoteLaunchList>(Url("/api/v1/remote-terminals/pending?device_key=" + Uri.EscapeDataString(deviceKey)));

    public Task<ApiResult<List<PushJob>>> ListPushJobsAsync(string? status = null, int limit = 20)
    {
        // limit defaults to 20. status is appended as a second query parameter only when
        // non-empty; for example, status 'x' gives '?limit=20&status=x'.
        var url = Url($"/api/v1/push-jobs?limit={limit}");
        if (!string.IsNullOrEmpty(status)) url += "&status=" + status;
        return GetAsync<List<PushJob>>(url);
    }

    // Agent tokens — 타 기기 원격 제어 토큰 관리
    public Task<ApiResult<List<GitIxronexAgentToken>>> ListAgentTokensAsync()
        => GetAsync<List<GitIxronexAgentToken>>(Url("/api/v1/agent-tokens"));

    /// <summary>
    /// maxRequestsPerHour defaults to 500. repoScope is omitted from the JSON when null because
    /// JsonSettings ignores nulls.
    /// </summary>
    public Task<ApiResult<GitIxronexAgentToken>> CreateAgentTokenAsync(string name, string scopeType, List<long>? repoScope, List<string> capabilities, int expiresInDays, int maxRequestsPerHour = 500)
        => PostAsync<GitIxronexAgentToken>(Url("/api/v1/agent-tokens"), new { name, scope_type = scopeType, repo_scope = repoScope, capabilities, expires_in_days = expiresInDays, max_requests_per_hour = maxRequestsPerHour });

    public async Task<ApiResult<string>> RevokeAgentTokenAsync(long tokenId)
    {
        try
        {
            var resp = await _http.DeleteAsync(Url($"/api/v1/agent-tokens/{tokenId}"));
            if (!resp.IsSuccessStatusCode)
                return ApiResult<string>.Fail(await ExtractError(resp));
            // On success Data holds the fixed text 'revoked'; the response body is not read.
            return ApiResult<string>.Ok("revoked");
        }
        catch (Exception ex)
        {
            return ApiResult<string>.Fail(ex.Message);
        }
    }

    // ----- helpers -----

    private string Url(string path)
    {
        // Inside a try block this throw becomes a failed result. In expression-bodied wrappers
        // such as GetCurrentUserAsync, Url runs before GetAsync, so the exception reaches the
        // caller directly.
        if (string.IsNullOrEmpty(_cfg.ServerUrl))
            throw new InvalidOperationException("GitIxronex not configured");
        return _cfg.ServerUrl + path;
    }

    private async Task<ApiResult<T>> GetAsync<T>(string url)
    {
        if (IsRepositoryRestricted)
        {
            // Only the absolute path is compared, so query strings do not matter. For example,
            // '/api/v1/repos/alice/app/branches' passes, while '/api/v1/feed/today' is refused.
            var path = new Uri(url).AbsolutePath;
            if (path != "/api/v1/user" &&
                path != "/api/v1/repos" &&
                !path.StartsWith("/api/v1/repos/", StringComparison.Ordinal) &&
                path != "/api/v1/agent/repos" &&
                !path.StartsWith("/api/v1/agent/repos/", StringComparison.Ordinal))
            {
                return ApiResult<T>.Fail(RepositoryScopeMessage);
            }
        }
        try
        {
            // The body is read here only on success; on failure ExtractError reads it instead.
            var resp = await _http.GetAsync(url);
            if (!resp.IsSuccessStatusCode)
                return ApiResult<T>.Fail(await ExtractError(resp));
            var body = await resp.Content.ReadAsStringAsync();
            // A JSON null body yields Ok with null Data.
            return ApiResult<T>.Ok(JsonConvert.DeserializeObject<T>(body, JsonSettings));
        }
        catch (Exception ex)
        {
            return ApiResult<T>.Fail(ex.Message);
        }
    }

    // Newtonsoft ContractResolver로 C# PascalCase 필드명을 server JSON Web (Snake)으로 변환
    // (System.Text.Json 등 다른 직렬화는 영향 없음)
    private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
    {
        ContractResolver  = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
        NullValueHandling = NullValueHandling.Ignore,
    };

    // 세션 갱신 보호값 — 직전 성공 후 이 시간 안에는 다시 발급받지 않는다.
    private static readonly TimeSpan SessionRefreshCooldown = TimeSpan.FromSeconds(30);
    // 기기 지문 보고 최소 간격: 세션 발급마다 서버에 보내지 않도록 한다.
    private static readonly TimeSpan FingerprintReportInterval = TimeSpan.FromHours(1);

    // 하나의 세션 토큰을 공유해 받는 장치. 다중 발급을 막아 서버 레이트 리밋도 피한다.
    private readonly SemaphoreSlim _sessionRefreshLock = new(1, 1);
    /// <summary>
    /// MinValue means no successful refresh yet, so the first call never hits the cooldown.
    /// </summary>
    private DateTime _lastSessionRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// Holds the shared refresh task while one is running. It is set and cleared only inside lock
    /// blocks on _sessionRefreshLock, which serves as the monitor object.
    /// </summary>
    private Task<ApiResult<string>>? _inFlightSessionRefresh;
    /// <summary>
    /// MinValue lets the first unforced fingerprint report through.
    /// </summary>
    private DateTime _lastFingerprintReportUtc = DateTime.MinValue;
    // 프로젝트 동기화용 JSON 설정(한글을 \uXXXX로 이스케이프하지 않는다).
    private static readonly JsonSerializerOptions _utf8JsonOptions = new JsonSerializerOptions
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Top-level body for PUT /api/v1/sync/projects. The JsonPropertyName attributes set these
    /// three names explicitly rather than leaving them to the naming policy.
    /// </summary>
    private sealed record ProjectsConfigPushPayload(
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("updated_at_utc")] DateTime UpdatedAtUtc,
        [property: JsonPropertyName("data")] ProjectsConfig Data);

    /// <summary>
    /// Restricted devices are refused every POST, PUT and PATCH sent through these helpers; there
    /// is no allowlist like the one in GetAsync.
    /// </summary>
    private async Task<ApiResult<T>> PostAsync<T>(string url, object body)
    {
        if (IsRepositoryRestricted)
            return ApiResult<T>.Fail(RepositoryScopeMessage);
        try
        {
            // Newtonsoft with JsonSettings: anonymous property names are already snake case, and
            // null values are left out.
            var content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync(url, content);
            if (!resp.IsSuccessStatusCode)
                return ApiResult<T>.Fail(await ExtractError(resp));
            var responseBody = await resp.Content.ReadAsStringAsync();
            return ApiResult<T>.Ok(JsonConvert.DeserializeObject<T>(responseBody, JsonSettings));
        }
        catch (Exception ex)
        {
            return ApiResult<T>.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Same flow as PostAsync, but sends PUT.
    /// </summary>
    private async Task<ApiResult<T>> PutAsync<T>(string url, object body)
    {
        if (IsRepositoryRestricted)
            return ApiResult<T>.Fail(RepositoryScopeMessage);
        try
        {
            var content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
            var resp = await _http.PutAsync(url, content);
            if (!resp.IsSuccessStatusCode)
                return ApiResult<T>.Fail(await ExtractError(resp));
            var responseBody = await resp.Content.ReadAsStringAsync();
            return ApiResult<T>.Ok(JsonConvert.DeserializeObject<T>(responseBody, JsonSettings));
        }
        catch (Exception ex)
        {
            return ApiResult<T>.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Same flow as PostAsync, but sends PATCH; UpdateDefaultBranchAsync goes through it.
    /// </summary>
    private async Task<ApiResult<T>> PatchAsync<T>(string url, object body)
    {
        if (IsRepositoryRestricted)
            return ApiResult<T>.Fail(RepositoryScopeMessage);
        try
        {
            var content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
            var resp = await _http.PatchAsync(url, content);
            if (!resp.IsSuccessStatusCode)
                return ApiResult<T>.Fail(await ExtractError(resp));
            var responseBody = await resp.Content.ReadAsStringAsync();
            return ApiResult<T>.Ok(JsonConvert.DeserializeObject<T>(responseBody, JsonSettings));
        }
        catch (Exception ex)
        {
            return ApiResult<T>.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Turns a failed response into a message. A body of {"error":"repo exists"} gives 'repo
    /// exists', while a body that is not JSON throws and falls to the catch, giving the status form
    /// such as 'HTTP 502'.
    /// </summary>
    private static async Task<string> ExtractError(HttpResponseMessage resp)
    {
        try
        {
            var body = await resp.Content.ReadAsStringAsync();
            var err  = JsonConvert.DeserializeAnonymousType(body, new { error = "" });
            return err?.error ?? $"HTTP {(int)resp.StatusCode}";
        }
        catch
        {
            return $"HTTP {(int)resp.StatusCode}";
        }
    }
}
