/*
 * Tests that a tab launched by the app can be recovered from its shell's command line and written
 * back as a marker, and that title sidecar files are honoured only while fresh and for their own
 * tab. A script from IxronexTabService is wrapped in the same PowerShell -EncodedCommand form the
 * launcher uses, then parsed back by TabMarkerRecovery.ParseCommandLine. The recovered tab is
 * serialized with process ids and a shell start time, then deserialized as IxronexTabMeta to check
 * the fields survive. HasWorkChild is checked against hand-built maps of parent ids and process
 * names.
 */
using System.Text;
using System.Text.Json;
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;

namespace Ixronex.Tests;

public class TerminalMarkerTests
{
    /// <summary>The shell's command line as ExternalAppService.LaunchInWT starts it.</summary>
    private static string LaunchCommandLine(string script) =>
        "powershell.exe -NoProfile -NoExit -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

    [Fact]
    public void Launched_claude_tab_is_recovered_from_its_command_line_into_a_marker()
    {
        // The repo name contains an apostrophe and must come back unchanged, so quoting inside the
        // generated script is exercised by the round trip.
        var script = IxronexTabService.BuildScript("ab12cd34", "O'Neil", "inst-1", "2026-01-05T09:00:00.0000000Z");

        // -EncodedCommand carries Base64 of the script's UTF-16LE bytes (hence Encoding.Unicode in
        // LaunchCommandLine). ParseCommandLine has to undo that before it can read the tab id,
        // repo, instance id, creation time and kind out of the script.
        var tab = TabMarkerRecovery.ParseCommandLine(LaunchCommandLine(script));

        Assert.NotNull(tab);
        Assert.Equal(("ab12cd34", "O'Neil", "inst-1", "2026-01-05T09:00:00.0000000Z", "claude"),
            (tab.TabId, tab.Repo, tab.InstanceId, tab.CreatedAt, tab.Kind));
        // A tab built by BuildScript is self-cleaning, unlike the agent tab in the next test.
        Assert.True(tab.SelfCleaning);

        var shellStarted = new DateTime(2026, 1, 5, 9, 0, 1, DateTimeKind.Utc);
        var path = Path.Combine(TempGit.NewDir(), tab.TabId + ".json");
        // 4242 and 77 end up as PsPid and WindowsTerminalPid. The file is written with a byte
        // order mark, and File.ReadAllText with UTF-8 strips it before deserializing.
        File.WriteAllText(path, TabMarkerRecovery.BuildMarkerJson(tab, 4242, 77, shellStarted, DateTime.Now), new UTF8Encoding(true));
        var marker = JsonSerializer.Deserialize<IxronexTabMeta>(File.ReadAllText(path, Encoding.UTF8))!;
        Assert.Equal(("O'Neil", 4242, 77, "inst-1", "claude"),
            (marker.Repo, marker.PsPid, marker.WindowsTerminalPid, marker.InstanceId, marker.Kind));
        // Parsing with RoundtripKind gives back a UTC value equal to shellStarted, so the stored
        // string keeps both the instant and its kind.
        Assert.Equal(shellStarted, DateTime.Parse(marker.ShellStartedAt!, null, System.Globalization.DateTimeStyles.RoundtripKind));
    }

    [Fact]
    public void Only_self_cleaning_tabs_need_a_work_child_and_foreign_shells_are_skipped()
    {
        // BuildScriptInit with a trailing command still parses as kind "agent", but such a tab is
        // not self-cleaning.
        var agent = TabMarkerRecovery.ParseCommandLine(LaunchCommandLine(
            IxronexTabService.BuildScriptInit("ef56ab78", "repo", "inst", "", "agent") + "codex"))!;
        Assert.Equal("agent", agent.Kind);
        Assert.False(agent.SelfCleaning);
        // The pipeline command built by ExternalAppService is recognized and counts as
        // self-cleaning.
        Assert.True(TabMarkerRecovery.ParseCommandLine(LaunchCommandLine(
            ExternalAppService.BuildPipelineCodexCommand("ef56ab79", "repo", "inst", "")))!.SelfCleaning);

        // Foreign shells yield null in three cases: no -EncodedCommand at all, a payload that does
        // not yield a tab script, or a decoded script that is not one of the tab scripts.
        Assert.Null(TabMarkerRecovery.ParseCommandLine("powershell.exe -NoExit"));
        Assert.Null(TabMarkerRecovery.ParseCommandLine("powershell.exe -EncodedCommand abc"));
        Assert.Null(TabMarkerRecovery.ParseCommandLine(LaunchCommandLine("Write-Host hi")));

        // Shell 10 sits under parent 5, and its only child, 11, is conhost, which does not count
        // as work.
        var names = new Dictionary<int, string> { [10] = "pwsh", [11] = "conhost" };
        var parents = new Dictionary<int, int> { [10] = 5, [11] = 10 };
        Assert.False(TabMarkerRecovery.HasWorkChild(10, parents, names));
        // Adding node as a child of 10 makes HasWorkChild true.
        names[12] = "node";
        parents[12] = 10;
        Assert.True(TabMarkerRecovery.HasWorkChild(10, parents, names));
    }

    [Fact]
    public void Title_sidecar_counts_only_while_fresh_and_for_its_own_tab()
    {
        var dir = TempGit.NewDir();
        // Writes the sidecar the way the existing comment describes: JSON with terminalId, title
        // and an "O"-format time, saved as UTF-8 with a BOM.
        void Write(string tabId, string terminalId, DateTime at) =>
            // As the tab's watcher writes it: Set-Content -Encoding UTF8 (with a byte order mark).
            File.WriteAllText(Path.Combine(dir, tabId + ".title"),
                JsonSerializer.Serialize(new { terminalId, title = "✳ build", at = at.ToString("O") }), new UTF8Encoding(true));

        // Two seconds old is accepted. The Age range of 1 to 10 seconds leaves room for the time
        // the test itself takes.
        Write("t1", "t1", DateTime.UtcNow.AddSeconds(-2));
        var fresh = TerminalMonitorService.ReadTitleSidecar(dir, "t1");
        Assert.Equal("✳ build", fresh?.Title);
        Assert.InRange(fresh!.Value.Age, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(10));

        // A sidecar one minute old is treated as stale and yields null.
        Write("t1", "t1", DateTime.UtcNow.AddMinutes(-1));
        Assert.Null(TerminalMonitorService.ReadTitleSidecar(dir, "t1"));
        // A sidecar whose terminalId names another tab is rejected. t3 has no sidecar file at all
        // and also yields null.
        Write("t2", "other", DateTime.UtcNow);
        Assert.Null(TerminalMonitorService.ReadTitleSidecar(dir, "t2"));
        Assert.Null(TerminalMonitorService.ReadTitleSidecar(dir, "t3"));
    }
}
