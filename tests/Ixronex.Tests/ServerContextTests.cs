/*
 * Drives IxronexContextService against a loopback HTTP server and checks what it posts: heartbeats
 * with the device snapshot and stats, context snapshots and events that name repos by key, and the
 * offline notice. Bodies are read with snake_case naming to match the wire format. A 401 must call
 * OnAuthFailed only once for each Configure.
 */
using System.Text.Json;
using Ixronex.Services;
using Ixronex.Shared;
using Ixronex.Tests.TestSupport;
using Xunit;
using static Ixronex.Tests.TestSupport.ServerLoopback;

namespace Ixronex.Tests;

/// <summary>Presence: what the context service tells the server about this device.</summary>
public class ServerContextTests
{
    private static readonly JsonSerializerOptions Snake = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    [Fact]
    public async Task Heartbeat_carries_the_device_snapshot_and_the_stats_tile()
    {
        using var server = new ServerLoopback((_, resp) => Reply(resp, 200, "{}"));
        var context = new IxronexContextService();
        // The base URL has a trailing slash here and none in the next test, and both reach the
        // same paths.
        context.Configure(server.Url + "/", "tok");
        context.SetDeviceIdentity("dev-1", "desk", "1.2.3");
        context.SetInstanceInfo("abcd", "work", "Desktop 2");

        // The positional stats map to active 2, terminals 5, run_minutes 90, runs 3 and open_runs
        // 1, as asserted below, and the heartbeat awaited next carries them.
        context.UpdateStats(2, 5, 90, 3, null, null, 1);

        var beat = await server.WaitForAsync(r => r.Path == "/api/v1/context/heartbeat");
        Assert.Equal("Bearer tok", beat.Authorization);
        var body = JsonDocument.Parse(beat.Body).RootElement;
        var snapshot = body.GetProperty("snapshot").Deserialize<SnapshotDto>(Snake)!;
        Assert.Equal(("dev-1", "desk", "1.2.3", "abcd", "work", "Desktop 2"),
            (snapshot.DeviceId, snapshot.DeviceName, snapshot.AppVersion, snapshot.IxronexShortId, snapshot.WorkspaceName, snapshot.DesktopName));
        Assert.False(string.IsNullOrEmpty(snapshot.SessionId));
        // The heartbeat snapshot carries no tab list.
        Assert.Null(snapshot.Tabs);
        Assert.Equal((2, 5, 90, 3, 1), (body.GetProperty("stats").GetProperty("active").GetInt32(),
            body.GetProperty("stats").GetProperty("terminals").GetInt32(), body.GetProperty("stats").GetProperty("run_minutes").GetInt32(),
            body.GetProperty("stats").GetProperty("runs").GetInt32(), body.GetProperty("stats").GetProperty("open_runs").GetInt32()));
    }

    [Fact]
    public async Task Context_snapshot_and_events_name_repos_by_key_never_by_local_path()
    {
        using var server = new ServerLoopback((_, resp) => Reply(resp, 200, "{}"));
        var context = new IxronexContextService();
        context.Configure(server.Url, "tok");
        context.SetDeviceIdentity("dev-1", "desk", "1.2.3");
        var root = TempGit.NewDir();
        var app = Path.Combine(root, "app");
        // Only the app folder has a descriptor, which maps its local path to the key app~1a2b3c.
        context.SetRepoDescriptorProvider(() => new[] { new RepoMonitorService.RepoDescriptor("app~1a2b3c", "app", app) });

        context.UpdateContext(new[] { app, Path.Combine(root, "Tools") }, new List<string> { "fix login" }, "main", "alpha");
        context.Emit(EventTypes.SyncComplete, context.GetRepoKey(app), "synced");

        var snap = await server.WaitForAsync(r => r.Path == "/api/v1/context/snapshot");
        var snapshot = JsonSerializer.Deserialize<SnapshotDto>(snap.Body, Snake)!;
        // Tools has no descriptor and is sent as its lowercased folder name, so no local path is
        // sent.
        Assert.Equal(new[] { "app~1a2b3c", "tools" }, snapshot.ActiveRepos);
        Assert.Equal(("main", "alpha", "fix login"), (snapshot.CurrentBranch, snapshot.ActiveProject, Assert.Single(snapshot.RecentCommits)));
        Assert.DoesNotContain(root, snap.Body);
        var sent = JsonSerializer.Deserialize<IxronexEvent>((await server.WaitForAsync(r => r.Path == "/api/v1/events")).Body, Snake)!;
        // The event's repo key comes from GetRepoKey, and the device id is added to its metadata.
        Assert.Equal(("sync.complete", "app~1a2b3c", "dev-1"), (sent.Type, sent.ProjectKey, sent.Meta["device_id"]));
    }

    [Fact]
    public async Task A_401_asks_for_a_new_token_once_until_the_service_is_configured_again()
    {
        using var server = new ServerLoopback((_, resp) => Reply(resp, 401));
        var context = new IxronexContextService();
        var asked = 0;
        context.OnAuthFailed = () => Interlocked.Increment(ref asked);
        context.Configure(server.Url, "old");

        await context.SendOfflineAsync();
        await context.SendOfflineAsync();
        // A second 401 under the same token does not ask again.
        Assert.Equal(1, asked);
        context.Configure(server.Url, "new");
        await context.SendOfflineAsync();
        Assert.Equal(2, asked);
        // Requests are still sent after the failure; only the callback is held back.
        Assert.Equal("/api/v1/context/offline", server.Requests[^1].Path);
    }
}
