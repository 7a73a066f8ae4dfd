/*
 * Starts an in-process IxronexPipeServer on a temporary config and exchanges JSON requests with it
 * over a NamedPipeClientStream. Each request carries an id, a method name and optional params. A
 * reply echoes the id and carries either a result or an error. CallAsync, from TerminalScan,
 * writes one request and reads one reply on a connection that stays open. The second test relies
 * on that to show an error reply leaves the connection usable for further calls.
 */
using System.IO.Pipes;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;
using static Ixronex.Tests.TestSupport.TerminalScan;

namespace Ixronex.Tests;

/// <summary>
/// Over the real pipe "ixronex-mcp" (the server has no other name). ShowMainWindow with a desktop id
/// is StartHandoffTests' test.
/// </summary>
public class TerminalPipeTests
{
    /// <summary>
    /// Each server gets a history service on a new directory and a new file service. Start is
    /// called before returning, so tests can connect at once.
    /// </summary>
    private static IxronexPipeServer StartServer(ConfigService config)
    {
        var server = new IxronexPipeServer(config, new TerminalSessionHistoryService(TempGit.NewDir()), new IxronexFileService());
        server.Start();
        return server;
    }

    /// <summary>
    /// Connects on the local machine (".") with asynchronous I/O. ConnectAsync(5000) throws a
    /// TimeoutException if no server accepts within five seconds.
    /// </summary>
    private static async Task<NamedPipeClientStream> ConnectAsync()
    {
        var pipe = new NamedPipeClientStream(".", "ixronex-mcp", PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        return pipe;
    }

    [Fact]
    public async Task Pipe_answers_ping_projects_and_add_script()
    {
        var config = new ConfigService(TempGit.NewDir());
        var repo = TempGit.NewDir();
        // The project alpha uses the temp repo as both its primary and its only repo path. It is
        // saved before the server starts, so GetProjects can return it.
        config.SaveProjects(new ProjectsConfig { Projects = { new IxronexProject { Name = "alpha", PrimaryRepoPath = repo, RepoPaths = { repo } } } });
        using var server = StartServer(config);
        var changed = new List<string>();
        // The handler is kept in a local so the finally block removes the same delegate.
        // RepoScriptsChanged is static, so a leftover subscription would outlive this test.
        Action<string> onChanged = changed.Add;
        IxronexPipeServer.RepoScriptsChanged += onChanged;
        try
        {
            Assert.True(await IxronexPipeClient.PingAsync(5000));

            await using var pipe = await ConnectAsync();
            var projects = await CallAsync(pipe, new { id = 2, method = "GetProjects" });
            var project = Assert.Single(projects.GetProperty("result").GetProperty("projects").EnumerateArray());
            Assert.Equal(("alpha", repo), (project.GetProperty("name").GetString(), project.GetProperty("primaryRepoPath").GetString()));

            // @params is needed because params is a C# keyword; the serialized property is named
            // "params". A memo of only whitespace is stored as null, as the assertion below shows.
            var added = await CallAsync(pipe, new { id = 3, method = "AddScript", @params = new { repoPath = repo, name = "test", cmd = "dotnet test", memo = " " } });
            Assert.Equal(3, added.GetProperty("id").GetInt32());
            var script = Assert.Single(new IxronexFileService().LoadRepoScripts(repo).Scripts);
            Assert.Equal(("test", "dotnet test", null), (script.Name, script.Cmd, script.Memo));
            // The reply's result id is the id the new script received in the repo's scripts file.
            Assert.Equal(script.Id, added.GetProperty("result").GetProperty("id").GetString());
            // The static event fired exactly once, with the repo path.
            Assert.Equal([repo], changed);
        }
        finally
        {
            IxronexPipeServer.RepoScriptsChanged -= onChanged;
        }
    }

    [Fact]
    public async Task Bad_request_gets_an_error_reply_and_the_connection_goes_on()
    {
        using var server = StartServer(new ConfigService(TempGit.NewDir()));
        await using var pipe = await ConnectAsync();

        // An unknown method gets an error string naming it and no result property at all.
        var unknown = await CallAsync(pipe, new { id = 4, method = "Nope" });
        Assert.Equal("Unknown method: Nope", unknown.GetProperty("error").GetString());
        Assert.False(unknown.TryGetProperty("result", out _));
        // A repoPath that does not exist is rejected with an error quoting the path.
        var missing = await CallAsync(pipe, new { id = 5, method = "AddScript", @params = new { repoPath = "/no/such/dir", name = "x" } });
        Assert.Equal("repoPath not found: /no/such/dir", missing.GetProperty("error").GetString());

        // Ping still answers on the same connection after two errors. Its pid is this test process
        // because the server runs in-process.
        var ping = await CallAsync(pipe, new { id = 6, method = "Ping" });
        Assert.Equal(Environment.ProcessId, ping.GetProperty("result").GetProperty("pid").GetInt32());
    }
}
