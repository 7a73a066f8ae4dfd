using System.Text.Json;
using System.Text.Json.Serialization;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.Tests.TestSupport;

/// <summary>Slot stores on temp files, observed tabs, and doubles of the slot seams the program defines.</summary>
public static class SlotFixtures
{
    public const string Desktop = "0f1e2d3c4b5a69788796a5b4c3d2e1f0";
    public static readonly DateTime Now = new(2026, 3, 2, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>A store on a new temp file, optionally pre-written with <paramref name="saved"/>.</summary>
    public static TerminalSlotStore NewStore(out string path, Func<TerminalSlot, SlotProcessEvidence>? process = null,
        DateTime? bootUtc = null, params TerminalSlot[] saved)
    {
        path = Path.Combine(TempGit.NewDir("ixronex-slots-"), "terminal_slots.json");
        if (saved.Length > 0) WriteSlots(path, saved);
        return new TerminalSlotStore(path, () => Now, process ?? (_ => SlotProcessEvidence.Dead), bootUtc ?? Now.AddHours(-1));
    }

    /// <summary>Writes slots the way the store saves them: version 1, enums by name.</summary>
    public static void WriteSlots(string path, params TerminalSlot[] slots) =>
        File.WriteAllText(path, JsonSerializer.Serialize(new { Version = 1, Slots = slots },
            new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } }));

    /// <summary>A Claude slot of project "proj" in <paramref name="repo"/>, ready for the launcher.</summary>
    public static TerminalSlot Slot(string id, string repo, TerminalSlotState state, string name = "worker") => new()
    {
        Id = id, ProjectName = "proj", RepoKey = TerminalSlotProjection.RepoName(repo), Name = name,
        Kind = TerminalSlotKind.Claude, WorkingDirectoryRelative = ".", DesktopId = Desktop, WindowGroup = "grp", State = state,
    };

    public static IxronexProject[] Catalog(string repo) => [new IxronexProject { Name = "proj", RepoPaths = [repo] }];

    /// <summary>A running Ixronex-owned Claude tab in <paramref name="repo"/>.</summary>
    public static TerminalSession Tab(string id, string repo, int shellPid, int toolPid, string title = "worker") => new()
    {
        TabId = id, Repo = repo, BaseTitle = title, Kind = "claude", IxronexOwned = true, DesktopId = Desktop,
        PsPid = shellPid, ClaudePid = toolPid, LastSeenUtc = Now,
    };
}

/// <summary>Launch backend that opens nothing: the tab "connects" and a restore reports the requested conversation.</summary>
public sealed class LaunchBackendDouble : ITerminalSlotLaunchBackend
{
    public TerminalSlot? Started;
    public string? Directory;
    public TerminalSlotStartOptions? Options;
    public string? ConnectError;

    public Task StartAsync(TerminalSlot slot, string repoPath, string directory, CancellationToken token)
        => StartAsync(slot, repoPath, directory, new TerminalSlotStartOptions(), token);

    public Task StartAsync(TerminalSlot slot, string repoPath, string directory, TerminalSlotStartOptions options, CancellationToken token)
    {
        (Started, Directory, Options) = (slot, directory, options);
        return Task.CompletedTask;
    }

    public Task<string?> AwaitConnectionAsync(TerminalSlot slot, AllTerminalStore source, CancellationToken token)
        => Task.FromResult(ConnectError);

    public Task<TerminalSlotLaunchVerification> VerifySessionAsync(TerminalSlot slot, AllTerminalStore source,
        TerminalSlotStartOptions options, CancellationToken token) => Task.FromResult(new TerminalSlotLaunchVerification(null, options.SessionId));
}

/// <summary>
/// Processes of one terminal: /exit ends the tool after <see cref="ToolExitDelays"/> polls (never when
/// negative); "exit" ends the shell at the next poll, or <see cref="ShellExitError"/> is returned.
/// </summary>
public sealed class ExitRuntimeDouble : ITerminalSlotExitRuntime
{
    public bool ToolAlive { get; set; } = true;
    public bool ShellAlive { get; set; } = true;
    public int ToolExitDelays = 1;
    public bool ShellEndsWithTool;
    public string? ShellExitError;
    public readonly List<string> Sent = [];
    public int Delays;

    public string? SendToolExit() { Sent.Add("/exit"); return null; }
    public string? SendShellExit() { Sent.Add("exit"); return ShellExitError; }

    public Task Delay(CancellationToken token)
    {
        Delays++;
        if (Sent.Contains("/exit") && ToolExitDelays >= 0 && --ToolExitDelays < 0)
        {
            ToolAlive = false;
            if (ShellEndsWithTool) ShellAlive = false;
        }
        if (Sent.Contains("exit") && ShellExitError is null) ShellAlive = false;
        return Task.CompletedTask;
    }
}
