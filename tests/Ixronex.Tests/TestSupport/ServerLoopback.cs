using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.Tests.TestSupport;

/// <summary>
/// A small HTTP server on 127.0.0.1 that one test runs in place of the product's server; the test
/// points ServerUrl at <see cref="Url"/>. Every request is recorded before the handler answers it.
/// </summary>
public sealed class ServerLoopback : IDisposable
{
    public sealed record Request(string Method, string Path, string Query, string? Authorization, string Body, NameValueCollection Headers);

    private readonly HttpListener _listener = new();
    private readonly Func<Request, HttpListenerResponse, Task> _handler;
    private readonly List<Request> _requests = new();
    // The credential store is this machine's: what it held before the test is put back afterwards.
    private readonly (string? User, string? Key) _keyBefore = CredentialService.LoadDeviceKey();
    private readonly (string? User, string? Session) _sessionBefore = CredentialService.LoadSession();

    public string Url { get; }

    public ServerLoopback(Func<Request, HttpListenerResponse, Task> handler)
    {
        _handler = handler;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public IReadOnlyList<Request> Requests
    {
        get { lock (_requests) return _requests.ToList(); }
    }

    /// <summary>Waits up to 10 s for a request that matches.</summary>
    public async Task<Request> WaitForAsync(Func<Request, bool> match)
    {
        for (var waited = 0; waited < 10_000; waited += 20)
        {
            var hit = Requests.FirstOrDefault(match);
            if (hit != null) return hit;
            await Task.Delay(20);
        }
        throw new TimeoutException("no matching request reached the loopback server");
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                var req = new Request(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, ctx.Request.Url.Query,
                    ctx.Request.Headers["Authorization"], await reader.ReadToEndAsync(), ctx.Request.Headers);
                lock (_requests) _requests.Add(req);
                try { await _handler(req, ctx.Response); }
                catch { /* the client went away */ }
                try { ctx.Response.Close(); } catch { }
            });
        }
    }

    public static async Task Reply(HttpListenerResponse resp, int status, string? json = null)
    {
        resp.StatusCode = status;
        if (json == null) return;
        var bytes = Encoding.UTF8.GetBytes(json);
        resp.ContentType = "application/json";
        resp.ContentLength64 = bytes.Length;
        await resp.OutputStream.WriteAsync(bytes);
    }

    public const string DeviceKey = "goky_dev_test";

    /// <summary>Answers the user lookup as the server does ("alice"); false for other paths.</summary>
    public static async Task<bool> Account(Request req, HttpListenerResponse resp)
    {
        if (req.Path != "/api/v1/user") return false;
        await Reply(resp, 200, "{\"username\":\"alice\"}");
        return true;
    }

    /// <summary>
    /// The service as the program starts it after a sign-in: this server and the session's scope
    /// answer in gitoky.json of its own config folder, the device key and session "s-1" in the
    /// credential store. (The key-for-session exchange itself reads instance.json, whose WPF
    /// WindowState this test host cannot load.)
    /// </summary>
    public (GitIxronexService Service, ConfigService Config) StartSignedIn(bool repoRestricted = false, bool desktopFeatures = false)
    {
        var config = new ConfigService(TempGit.NewDir("ixronex-server-"));
        config.SaveGitIxronexConfig(new GitIxronexConfig
        {
            ServerUrl = Url, Username = "alice", RepoRestricted = repoRestricted, DesktopFeatures = desktopFeatures,
        });
        CredentialService.SaveDeviceKey("alice", DeviceKey);
        CredentialService.SaveSession("alice", "s-1");
        return (new GitIxronexService(config), config);
    }

    public void Dispose()
    {
        _listener.Close();
        CredentialService.DeleteSession();
        CredentialService.DeleteDeviceKey();
        if (_keyBefore.Key != null) CredentialService.SaveDeviceKey(_keyBefore.User ?? "", _keyBefore.Key);
        if (_sessionBefore.Session != null) CredentialService.SaveSession(_sessionBefore.User ?? "", _sessionBefore.Session);
    }
}
