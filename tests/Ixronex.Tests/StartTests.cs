using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;

namespace Ixronex.Tests;

/// <summary>A second start hands off to the running instance over the pipe.</summary>
public class StartHandoffTests
{
    [Fact]
    public async Task Second_instance_reaches_the_running_one_and_names_its_desktop()
    {
        var dir = TempGit.NewDir("ixronex-pipe-");
        using var server = new IxronexPipeServer(new ConfigService(dir),
            new TerminalSessionHistoryService(Path.Combine(dir, "history")), new IxronexFileService());
        var requests = new List<string?>();
        Action<string?> onShow = id => { lock (requests) requests.Add(id); };
        IxronexPipeServer.ShowMainWindowRequested += onShow;
        try
        {
            server.Start();

            Assert.True(await IxronexPipeClient.PingAsync(5000));
            // App.TryHandoffToExistingInstanceAsync sends the desktop in "N" form, or none when it
            // cannot read it; App.OnShowMainWindowRequested gets exactly that.
            Assert.True(await IxronexPipeClient.ShowMainWindowAsync("0f8fad5bd9cb469fa16570867728950e", 5000));
            Assert.True(await IxronexPipeClient.ShowMainWindowAsync(null, 5000));
            lock (requests) Assert.Equal(new[] { "0f8fad5bd9cb469fa16570867728950e", null }, requests);
        }
        finally
        {
            IxronexPipeServer.ShowMainWindowRequested -= onShow;
            server.Stop();
        }
    }
}

/// <summary>The start-up scrub of an inherited Claude Code session and the goky bundle update.</summary>
public class StartEnvScrubTests
{
    [Fact]
    public void Inherited_session_markers_are_removed_and_other_variables_stay()
    {
        var oldConfigDir = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
        try
        {
            Environment.SetEnvironmentVariable("CLAUDECODE", "1");
            Environment.SetEnvironmentVariable("CLAUDE_CODE_ENTRYPOINT", "cli");
            Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", "/keep");

            var removed = InheritedClaudeSessionEnv.Scrub();

            Assert.Contains("CLAUDECODE", removed);
            Assert.Contains("CLAUDE_CODE_ENTRYPOINT", removed);
            Assert.Null(Environment.GetEnvironmentVariable("CLAUDECODE"));
            Assert.Null(Environment.GetEnvironmentVariable("CLAUDE_CODE_ENTRYPOINT"));
            Assert.Equal("/keep", Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", oldConfigDir);
        }
    }

    [Fact]
    public void A_marker_the_user_set_on_purpose_and_a_Windows_PowerShell_module_path_are_kept()
    {
        Assert.Equal(new[] { "CLAUDE_CODE_SSE_PORT" }, InheritedClaudeSessionEnv.SelectToRemove(
            ["CLAUDE_PID", "CLAUDE_CODE_SSE_PORT", "PATH"], new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "claude_pid" }));

        // One PowerShell 7 segment means the whole value came from a pwsh 7 parent: the registry
        // values replace it. A Windows PowerShell-only value is left alone.
        var fromPwsh = @"C:\Users\u\Documents\PowerShell\Modules;C:\Program Files\WindowsPowerShell\Modules";
        Assert.Equal("U;M", InheritedClaudeSessionEnv.SelectPsModulePath(fromPwsh, "U", "M", out var changed));
        Assert.True(changed);
        var plain = @"C:\Program Files\WindowsPowerShell\Modules";
        Assert.Equal(plain, InheritedClaudeSessionEnv.SelectPsModulePath(plain, "U", "M", out changed));
        Assert.False(changed);
    }

    [Fact]
    public void A_newer_bundled_goky_replaces_the_installed_one_by_the_version_it_prints()
    {
        var bundled = GokyBundleInstaller.ParseVersionOutput("goky v2026.10.2 x64");
        Assert.True(GokyBundleInstaller.ShouldReplace(bundled, GokyBundleInstaller.ParseVersionOutput("goky v2026.10.1 x64"), true));
        Assert.False(GokyBundleInstaller.ShouldReplace(bundled, GokyBundleInstaller.ParseVersionOutput("goky v2026.10.2 x64"), true));
    }
}

/// <summary>When a downloaded update may be applied, and the skip of a version that keeps failing.</summary>
public class StartUpdateTests
{
    [Theory]
    [InlineData(60.0, 0, false, false, false, false, null)]
    [InlineData(50.0, 0, false, false, false, false, null)]
    [InlineData(49.9, 0, false, false, false, false, "유휴 부족 49m < 50m")]
    [InlineData(10.0, 2, false, false, false, false, "터미널 작업 중(2개)")]
    [InlineData(60.0, 0, true, true, false, false, "유휴 동기화 진행 중")]
    [InlineData(60.0, 0, false, true, false, false, "유휴 동기화가 먼저 돌아야 함")]
    [InlineData(10.0, 2, true, true, false, true, "이 버전은 반복 실패로 건너뜀")]
    [InlineData(10.0, 2, true, true, true, true, "종료 중")]
    public void The_apply_gate_waits_for_an_idle_quiet_app(double idleMinutes, int working, bool syncInFlight,
        bool syncPending, bool shuttingDown, bool skipped, string? expected)
    {
        // App.MaybeApplyUpdate asks only with an update in hand and the 50-minute default idle.
        Assert.Equal(expected, UpdateApplyGate.BlockReason(true, TimeSpan.FromMinutes(idleMinutes), 50,
            working, syncInFlight, syncPending, shuttingDown, skipped));
    }

    [Fact]
    public void A_version_that_failed_three_times_within_half_an_hour_is_skipped_until_it_takes()
    {
        var path = Path.Combine(ConfigService.AppDataPath, "update_apply_history.txt");
        var saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
        var now = DateTime.UtcNow;
        List<UpdateApplyHistory.Attempt> attempts =
        [
            new("2.1.0", now.AddMinutes(-25)), new("2.1.0", now.AddMinutes(-10)), new("2.1.0", now.AddMinutes(-1)),
            new("2.0.9", now.AddMinutes(-2)), new("2.0.9", now.AddMinutes(-1)),
            new("2.0.8", now.AddMinutes(-45)), new("2.0.8", now.AddMinutes(-3)), new("2.0.8", now.AddMinutes(-2)),
        ];
        try
        {
            Directory.CreateDirectory(ConfigService.AppDataPath);
            // The file as AppUpdateService.TryApply leaves it, plus a line it cannot read.
            File.WriteAllLines(path, UpdateApplyHistory.Format(attempts).Append("2.0.9|not a time"));
            var updates = new AppUpdateService();

            Assert.True(updates.IsSkipped("2.1.0"));
            Assert.False(updates.IsSkipped("2.0.9"));   // two failures only
            Assert.False(updates.IsSkipped("2.0.8"));   // one of the three is older than the window

            // Once 2.1.0 starts, the next start's confirmation clears its failures.
            Assert.DoesNotContain(UpdateApplyHistory.ConfirmApplied(attempts, "2.1.0", now), a => a.Version == "2.1.0");
            File.Delete(path);
            Assert.False(updates.IsSkipped("2.1.0"));
        }
        finally
        {
            if (saved is null) File.Delete(path);
            else File.WriteAllBytes(path, saved);
        }
    }
}

/// <summary>The app asks its own "--terminal-activation-helper" mode for the terminal tabs.</summary>
public class StartHelperModeTests
{
    [Fact]
    public async Task The_activation_helper_gets_one_request_line_and_answers_with_candidates_or_fails()
    {
        // The helper's own side (Program.Main and UI Automation) needs Windows; here a script
        // stands in for Ixronex.exe and checks what TerminalSlotActivationHelper.ListAsync sends.
        // On Windows the real Ixronex.exe sits in this folder, so the test does not run there.
        if (OperatingSystem.IsWindows()) return;
        var exe = Path.Combine(AppContext.BaseDirectory, "Ixronex.exe");
        File.WriteAllText(exe, """
            #!/bin/sh
            [ "$#" = 1 ] && [ "$1" = "--terminal-activation-helper" ] || exit 2
            read -r request
            [ "$request" = '{"InputTick":42}' ] || { echo "bad request: $request" >&2; exit 1; }
            echo '[{"Hwnd":4660,"Pid":77,"Title":"app: claude"}]'
            """.Replace("\r", ""));
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var found = await TerminalSlotActivationHelper.ListAsync(42, CancellationToken.None);
            Assert.Equal(new TerminalActivationCandidate(4660, 77, "app: claude"), Assert.Single(found!));

            Assert.Null(await TerminalSlotActivationHelper.ListAsync(7, CancellationToken.None));
        }
        finally
        {
            File.Delete(exe);
        }
    }
}
