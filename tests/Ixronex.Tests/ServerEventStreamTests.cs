/*
 * Checks the server's event stream and the work it starts: RepoMonitorService passes on stream
 * events and reconnects, SseNotificationService parses frames, push jobs are claimed and
 * completed, and RemoteCommandService and RemoteLaunchService acknowledge commands and launches. A
 * loopback server plays the server side, and every wait has a time limit, so a missing event fails
 * the test instead of hanging it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;
using static Ixronex.Tests.TestSupport.ServerLoopback;

namespace Ixronex.Tests;

/// <summary>The server's event stream and what it starts: push jobs, remote terminal commands and launches.</summary>
public class ServerEventStreamTests
{
    /// <summary>
    /// xUnit runs the constructor before each test; the retry delay is static, so shortening it
    /// lets a dropped stream reconnect within the test's time limit.
    /// </summary>
    public ServerEventStreamTests() => SseNotificationService.InitialRetryDelay = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Writes the events as one chunked text/event-stream body and flushes so the client sees them
    /// at once, then waits for hold before returning; a zero hold lets the stream end right away.
    /// </summary>
    private static async Task Stream(HttpListenerResponse resp, string events, TimeSpan hold)
    {
        resp.ContentType = "text/event-stream";
        resp.SendChunked = true;
        await resp.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(events));
        await resp.OutputStream.FlushAsync();
        await Task.Delay(hold);
    }

    private static async Task<T> Within<T>(Task<T> task) =>
        await task.WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task Repo_monitor_relays_stream_events_and_reconnects_after_the_stream_drops()
    {
        var streams = 0;
        using var server = new ServerLoopback(async (req, resp) =>
        {
            if (req.Path != "/api/v1/events/stream") { await Reply(resp, 204); return; }
            // The first connection sends a comment and two commands and then ends; the
            // reconnection sends work_finished and stays open, so the monitor ends up connected.
            if (Interlocked.Increment(ref streams) == 1)
                await Stream(resp, ": hello\n\n" +
                    "event: terminal_command\ndata: {\"command_id\":\"c-1\",\"target_device_key\":\"k\",\"tab_id\":\"t-1\",\"command\":\"git status\"}\n\n" +
                    "event: terminal_create\ndata: {\"command_id\":\"l-1\",\"target_device_key\":\"k\",\"repo_key\":\"app\",\"expires_at\":\"2030-01-01T00:00:00Z\"}\n\n",
                    TimeSpan.Zero);
            else
                await Stream(resp, "event: work_finished\ndata: {\"target_device_name\":\"desk\",\"title\":\"done\",\"body\":\"3 tabs\"}\n\n",
                    TimeSpan.FromSeconds(10));
        });
        var (service, config) = server.StartSignedIn();
        var monitor = new RepoMonitorService(new GitCoordinator(new GitService()), service, config);
        var states = new ConcurrentQueue<bool>();
        var reconnected = new TaskCompletionSource();
        var command = new TaskCompletionSource<SseTerminalCommandEvent>();
        var create = new TaskCompletionSource<SseTerminalCreateEvent>();
        var finished = new TaskCompletionSource<SseWorkFinishedEvent>();
        monitor.SseConnectionChanged += connected =>
        {
            states.Enqueue(connected);
            // Three changes mean connected, dropped and connected again.
            if (states.Count == 3) reconnected.TrySetResult();
        };
        monitor.TerminalCommandRequested += e => command.TrySetResult(e);
        monitor.TerminalCreateRequested += e => create.TrySetResult(e);
        monitor.WorkFinishedReceived += e => finished.TrySetResult(e);
        try
        {
            monitor.Start();

            // No expiry field was sent, so the last value is null.
            Assert.Equal(new SseTerminalCommandEvent("c-1", "k", "t-1", "git status", null), await Within(command.Task));
            Assert.Equal(new SseTerminalCreateEvent("l-1", "k", "app", "2030-01-01T00:00:00Z"), await Within(create.Task));
            Assert.Equal(new SseWorkFinishedEvent("desk", "done", "3 tabs"), await Within(finished.Task));
            await reconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(new[] { true, false, true }, states.ToArray());
            Assert.True(monitor.IsSseConnected);
            // Both the first request and the reconnecting one carry the session token.
            Assert.All(server.Requests.Where(r => r.Path == "/api/v1/events/stream"), r => Assert.Equal("Bearer s-1", r.Authorization));
        }
        finally { monitor.Dispose(); }
    }

    [Fact]
    public async Task Stream_frames_parse_into_events_past_comments_unknown_names_and_bad_payloads()
    {
        using var server = new ServerLoopback(async (req, resp) =>
        {
            // Only the session token is served; anything else gets 401, so the stream must
            // authenticate with it.
            if (req.Authorization != "Bearer s-1") { await Reply(resp, 401); return; }
            // The frames are a repo_push whose JSON spans two data lines that must be joined, a
            // comment, a push_job with invalid JSON, an unknown event name, and a push_job with
            // CRLF line ends and no space after the colon.
            await Stream(resp,
                "event: repo_push\ndata: {\"repo_name\":\"app\",\ndata: \"branch\":\"main\",\"pusher\":\"bob\",\"pushed_at\":\"2030-01-01T09:00:00+09:00\"}\n\n" +
                ": keep-alive\n\nevent: push_job\ndata: {not json}\n\n" +
                "event: greeting\ndata: {}\n\n" +
                "event: push_job\r\ndata:{\"repo_name\":\"app\",\"branch\":\"main\",\"job_id\":42}\r\n\r\n",
                TimeSpan.FromSeconds(10));
        });
        var (service, _) = server.StartSignedIn();
        using var sse = new SseNotificationService(service);
        var push = new TaskCompletionSource<SseRepoPushEvent>();
        var jobs = new ConcurrentQueue<SsePushJobEvent>();
        var job = new TaskCompletionSource();
        sse.OnRepoPush += e => push.TrySetResult(e);
        sse.OnPushJob += e => { jobs.Enqueue(e); job.TrySetResult(); };
        // The token is set before Start, so the first connection already carries it.
        sse.SetAuth(service.ActiveToken);
        sse.Start();

        // 09:00 at a +09:00 offset is the same instant as midnight UTC.
        Assert.Equal(new SseRepoPushEvent("app", "main", "bob", new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero)),
            await Within(push.Task));
        await job.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Exactly one job arrives: the payload that failed to parse raised nothing, and parsing
        // carried on after it.
        Assert.Equal(new SsePushJobEvent("app", "main", 42), Assert.Single(jobs));
    }

    [Fact]
    public async Task A_push_job_claim_reads_the_job_or_none_and_the_outcome_is_reported()
    {
        var claims = 0;
        using var server = new ServerLoopback(async (req, resp) =>
        {
            // Only the claim endpoint is scripted: the first claim gets job 7, and later claims
            // get 204 No Content.
            if (req.Path != "/api/v1/push-jobs/claim") await Reply(resp, 200, "{}");
            else if (Interlocked.Increment(ref claims) == 1)
                await Reply(resp, 200, "{\"id\":7,\"repo_name\":\"app\",\"branch\":\"dev\",\"status\":\"in_progress\",\"github_url\":\"https://github.example/alice/app.git\"}");
            else
                await Reply(resp, 204);
        });
        var (service, _) = server.StartSignedIn();

        var claimed = await service.ClaimPushJobAsync("dev-1", "desk", new[] { "app" });
        var none = await service.ClaimPushJobAsync("dev-1", "desk", new[] { "app" });
        var done = await service.CompletePushJobAsync(7, "dev-1", false, "이 기기에 레포가 없습니다.");

        Assert.True(claimed.Success, claimed.Error);
        Assert.Equal((7L, "app", "dev", "https://github.example/alice/app.git"),
            (claimed.Data!.Id, claimed.Data.RepoName, claimed.Data.Branch, claimed.Data.GithubUrl));
        Assert.True(none.Success);
        // A 204 counts as success with no job, not as an error.
        Assert.Null(none.Data);
        Assert.True(done.Success, done.Error);
        var claim = server.Requests.First(r => r.Path == "/api/v1/push-jobs/claim");
        Assert.Contains("\"device_id\":\"dev-1\"", claim.Body);
        // The claim body, in snake_case, names the device and the repos it offers to push.
        Assert.Contains("\"repo_names\":[\"app\"]", claim.Body);
        var report = server.Requests.Single(r => r.Path == "/api/v1/push-jobs/7/complete");
        Assert.Contains("\"success\":false", report.Body);
        // The completion report for job 7 carries the failure flag and the error message.
        Assert.Contains("\"error_message\":\"이 기기에 레포가 없습니다.\"", report.Body);
    }

    [Fact]
    public async Task Remote_commands_for_this_device_are_acknowledged_once_with_their_outcome()
    {
        using var server = new ServerLoopback((_, resp) => Reply(resp, 200, "{}"));
        var (service, _) = server.StartSignedIn();
        var commands = new RemoteCommandService(service, new AllTerminalStore());

        // The command is addressed to another device's key, so it is dropped without an ack.
        await commands.HandleAsync(new SseTerminalCommandEvent("c-else", "goky_dev_else", "t-1", "ls", null));
        // DeviceKey is this device's key; the expiry has passed, so the command is acknowledged as
        // expired.
        await commands.HandleAsync(new SseTerminalCommandEvent("c-old", DeviceKey, "t-1", "ls", "2000-01-01T00:00:00Z"));
        // An empty target key is taken to mean this device; the tab does not exist, so the command
        // fails with tab_not_found.
        await commands.HandleAsync(new SseTerminalCommandEvent("c-1", "", "t-missing", "ls", null));
        // The same command id a second time is not acknowledged again.
        await commands.HandleAsync(new SseTerminalCommandEvent("c-1", "", "t-missing", "ls", null));

        var acks = server.Requests.Where(r => r.Path.StartsWith("/api/v1/terminals/commands/")).ToList();
        Assert.Equal(new[] { "/api/v1/terminals/commands/c-old/ack", "/api/v1/terminals/commands/c-1/ack" }, acks.Select(r => r.Path));
        Assert.Contains("\"error_code\":\"expired\"", acks[0].Body);
        Assert.Contains("\"error_code\":\"tab_not_found\"", acks[1].Body);
        Assert.All(acks, a => Assert.Contains("\"status\":\"failed\"", a.Body));
    }

    [Fact]
    public async Task Pending_remote_launches_are_fetched_with_the_device_key_and_acknowledged_with_it()
    {
        using var server = new ServerLoopback(async (req, resp) =>
        {
            if (req.Path == "/api/v1/remote-terminals/pending")
                await Reply(resp, 200, "{\"launches\":[" +
                    $"{{\"command_id\":\"l-old\",\"target_device_key\":\"{DeviceKey}\",\"repo_key\":\"app\",\"expires_at\":\"2000-01-01T00:00:00Z\"}}," +
                    "{\"command_id\":\"l-else\",\"target_device_key\":\"goky_dev_else\",\"repo_key\":\"app\"}," +
                    "{\"command_id\":\"l-gone\",\"target_device_key\":\"\",\"repo_key\":\"nowhere\"}]}");
            else
                await Reply(resp, 200, "{}");
        });
        var (service, config) = server.StartSignedIn();
        var launches = new RemoteLaunchService(service, new RepoMonitorService(new GitCoordinator(new GitService()), service, config),
            new ExternalAppService());

        await launches.PumpPendingAsync();

        Assert.Equal("?device_key=" + DeviceKey, server.Requests.Single(r => r.Path == "/api/v1/remote-terminals/pending").Query);
        var acks = server.Requests.Where(r => r.Path.EndsWith("/ack")).ToList();
        // l-else targets another device and gets no ack; l-old has expired; l-gone names a repo
        // key this device does not have.
        Assert.Equal(new[] { "/api/v1/remote-terminals/l-old/ack", "/api/v1/remote-terminals/l-gone/ack" }, acks.Select(r => r.Path));
        Assert.Contains("\"error_code\":\"expired\"", acks[0].Body);
        Assert.Contains("\"error_code\":\"repo_not_found\"", acks[1].Body);
        // Each ack repeats the device key that the pending query used.
        Assert.All(acks, a => Assert.Contains($"\"device_key\":\"{DeviceKey}\"", a.Body));
    }
}
