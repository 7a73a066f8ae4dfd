/*
 * Covers the account side: sign-in from stored credentials at start, logout that clears local
 * credentials whatever the server answers, the repository-restricted scope, git 401s that raise an
 * auth-failure event only for the server's host, and the browser login round trip through a local
 * callback. The static events are detached in finally because all tests share them.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;
using static Ixronex.Tests.TestSupport.ServerLoopback;

namespace Ixronex.Tests;

/// <summary>Account side: signed-in start and logout, restricted devices, git 401s, browser login.</summary>
public class ServerSessionTests
{
    [Fact]
    public async Task Stored_credentials_sign_the_service_in_at_start_and_logout_clears_them_even_if_the_server_refuses()
    {
        // The handler captures this variable, so changing it later changes what the logout
        // endpoint answers.
        var logoutStatus = 200;
        using var server = new ServerLoopback(async (req, resp) =>
        {
            // Account answers the account endpoints and reports whether it did; logout gets
            // logoutStatus and anything else gets 404.
            if (!await Account(req, resp)) await Reply(resp, req.Path == "/api/v1/auth/logout" ? logoutStatus : 404, "{}");
        });
        var (service, config) = server.StartSignedIn();
        Assert.True(service.IsConfigured);
        Assert.Equal(GitIxronexAuthState.Connected, service.AuthState);
        Assert.Equal("alice", (await service.GetCurrentUserAsync()).Data!.Username);
        // Ordinary API calls send the session token as the bearer.
        Assert.Equal("Bearer s-1", server.Requests.Single(r => r.Path == "/api/v1/user").Authorization);
        var changes = 0;
        Action onChange = () => changes++;
        GitIxronexService.AuthStateChanged += onChange;
        try
        {
            Assert.Equal((true, (string?)null), await service.LogoutAsync());
            // Logout authenticates with the device key, not with the session token.
            Assert.Equal("Bearer " + DeviceKey, server.Requests.Single(r => r.Path == "/api/v1/auth/logout").Authorization);
            Assert.Null(CredentialService.LoadDeviceKey().key);
            Assert.Null(CredentialService.LoadSession().sessionToken);
            Assert.Equal(GitIxronexAuthState.SignedOut, service.AuthState);
            Assert.False(service.IsConfigured);
            // A new service on the same config is not configured either, so the credentials were
            // removed from storage and not only from memory.
            Assert.False(new GitIxronexService(config).IsConfigured);
            // One logout gives one state change.
            Assert.Equal(1, changes);

            logoutStatus = 500;
            (service, _) = server.StartSignedIn();
            var (revoked, error) = await service.LogoutAsync();
            Assert.False(revoked);
            // With a 500, logout reports that nothing was revoked and puts the status in its
            // error, yet it still clears the device key and signs out.
            Assert.Contains("500", error);
            Assert.Null(CredentialService.LoadDeviceKey().key);
            Assert.Equal(GitIxronexAuthState.SignedOut, service.AuthState);
        }
        finally { GitIxronexService.AuthStateChanged -= onChange; }
    }

    [Fact]
    public async Task A_repo_restricted_scope_blocks_what_the_service_blocks_and_desktop_features_lift_it()
    {
        using var server = new ServerLoopback(async (req, resp) =>
        {
            if (await Account(req, resp)) return;
            if (req.Path == "/api/v1/devices/status")
                await Reply(resp, 200, "[{\"device_name\":\"laptop\",\"tabs\":[{\"project\":\"alpha\",\"title\":\"fix\",\"state\":\"asking\",\"started_at\":\"2030-01-01T00:00:00Z\"}]}]");
            else
                await Reply(resp, 200, "[]");
        });
        var (service, _) = server.StartSignedIn(repoRestricted: true);

        Assert.True(service.IsRepositoryRestricted);
        Assert.False(service.HasDesktopFeatures);
        // The service itself refuses these three calls; the check below shows that no request
        // reached the server.
        Assert.False((await service.CreateRepoAsync("app", "", true)).Success);
        Assert.False((await service.GetDevicesStatusAsync()).Success);
        Assert.Null((await service.PullProjectsConfigAsync()).config);
        // Listing repos and reading the user are still allowed.
        Assert.True((await service.ListReposAsync()).Success);
        Assert.True((await service.GetCurrentUserAsync()).Success);
        Assert.DoesNotContain(server.Requests, r => r.Path.StartsWith("/api/v1/devices") || r.Path == "/api/v1/sync/projects"
                                                    || (r.Method == "POST" && r.Path == "/api/v1/repos"));

        // Desktop features lift the restriction, and the devices call is then sent and its reply
        // parsed.
        var (withDesktop, _) = server.StartSignedIn(repoRestricted: true, desktopFeatures: true);
        Assert.False(withDesktop.IsRepositoryRestricted);
        var devices = await withDesktop.GetDevicesStatusAsync();
        Assert.True(devices.Success, devices.Error);
        var device = Assert.Single(devices.Data!);
        var tab = Assert.Single(device.Tabs);
        Assert.Equal(("laptop", "alpha", "asking"), (device.DeviceName, tab.Project, tab.State));
    }

    [Fact]
    public void A_git_401_from_the_server_host_raises_the_auth_failure_event_and_one_from_elsewhere_does_not()
    {
        // The remotes name the server's host; git reaches them only through this loopback proxy,
        // which answers every request with 401.
        var proxy = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port, which is read back below for git's http.proxy
        // setting.
        proxy.Start();
        // Accepts one connection at a time, reads until the blank line that ends the request head,
        // answers 401 with a Basic challenge and closes the connection.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await proxy.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var buffer = new byte[8192];
                var head = "";
                while (!head.Contains("\r\n\r\n")) head += Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer));
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"git\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            }
        });
        var repo = TempGit.NewRepo(out _);
        TempGit.Git(repo, "config", "http.proxy", "http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port);
        // Both remotes go through the same 401 proxy; only the host differs.
        TempGit.Git(repo, "remote", "add", "ixronex", "http://gitserver.example/alice/app.git");
        TempGit.Git(repo, "remote", "add", "other", "http://other-host.example/alice/app.git");
        var raised = 0;
        Action onFailure = () => raised++;
        GitIxronexAuthService.AuthFailureRaised += onFailure;
        try
        {
            Assert.False(GitService.PushToRemote(repo, "other", "main").Ok);
            Assert.Equal(0, raised);
            Assert.False(GitService.PushToRemote(repo, "ixronex", "main").Ok);
            // Both pushes fail, but only the push to the server's host counts as an auth failure.
            Assert.Equal(1, raised);
        }
        finally
        {
            GitIxronexAuthService.AuthFailureRaised -= onFailure;
            proxy.Stop();
        }
    }

    [Fact]
    public async Task Browser_login_refuses_a_callback_with_the_wrong_state_and_exchanges_the_right_one()
    {
        // The server handler captures this variable; it is changed below to alter the exchange
        // response.
        var key = "goky_dev_new";
        using var server = new ServerLoopback(async (req, resp) =>
            await Reply(resp, 200, $"{{\"device_key\":\"{key}\"}}"));
        var statuses = new List<HttpStatusCode>();
        Task? browser = null;
        // Passed as openBrowser: it checks the login URL, takes the callback port and state from
        // its query, then calls the local callback twice in the background, first with a wrong
        // state and then with the right one.
        void OpenBrowser(string loginUrl)
        {
            Assert.StartsWith(server.Url + "/desktop/login?", loginUrl);
            var query = HttpUtility.ParseQueryString(new Uri(loginUrl).Query);
            var callback = $"http://127.0.0.1:{query["port"]}/callback?code=c-1&state=";
            browser = Task.Run(async () =>
            {
                using var http = new HttpClient();
                // A wrong state gets 400, and the login keeps waiting for the right callback.
                statuses.Add((await http.GetAsync(callback + "wrong")).StatusCode);
                statuses.Add((await http.GetAsync(callback + query["state"])).StatusCode);
            });
        }

        var result = await DesktopBrowserLoginService.RunAsync(server.Url + "/", "dev-1", "desk",
            timeout: TimeSpan.FromSeconds(20), openBrowser: OpenBrowser);
        // Waits for both callbacks so that statuses is complete.
        await browser!;

        Assert.Equal("goky_dev_new", result.DeviceKey);
        Assert.Equal(new[] { HttpStatusCode.BadRequest, HttpStatusCode.OK }, statuses);
        // Only the correct callback led to a code exchange; the wrong one sent nothing to the
        // server.
        var exchange = Assert.Single(server.Requests);
        Assert.Equal("/api/v1/auth/desktop-token", exchange.Path);
        Assert.Contains("\"code\":\"c-1\"", exchange.Body);
        Assert.Contains("\"device_id\":\"dev-1\"", exchange.Body);

        // A key the server did not issue as a device key is refused.
        key = "session-token";
        var refused = await DesktopBrowserLoginService.RunAsync(server.Url, "dev-1", "desk",
            timeout: TimeSpan.FromSeconds(20), openBrowser: OpenBrowser);
        // OpenBrowser set browser again during the second run, so this waits for that run's
        // callbacks.
        await browser!;
        Assert.False(refused.Success);
    }
}
