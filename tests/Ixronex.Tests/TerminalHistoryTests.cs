/*
 * Tests that terminal session history records desktop terminal scans in a directory and restores
 * them in a new instance. Each test feeds successive scans through UpdateFromDesktopTerminals. It
 * then builds a second service on the same directory, so every assertion reads what was written to
 * disk rather than what is held in memory. Rows made with owned: false are fed alongside the
 * others, and the Single assertions show they never enter the history. The cases are a finished
 * run, a tab that vanishes, a run left open until reload, and an index.json that no longer parses.
 */
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;
using static Ixronex.Tests.TestSupport.TerminalScan;

namespace Ixronex.Tests;

public class TerminalHistoryTests
{
    [Fact]
    public void Working_then_done_is_saved_as_a_run_and_read_back()
    {
        // Each test gets its own directory from TempGit.NewDir, and every service instance in the
        // test is pointed at it.
        var dir = TempGit.NewDir();
        var history = new TerminalSessionHistoryService(dir);

        // First scan: t1 is working, and x is a foreign tab (owned: false) that also works but
        // never becomes a session.
        history.UpdateFromDesktopTerminals([Row("t1", ClaudeTabState.Working), Row("x", ClaudeTabState.Working, owned: false)]);
        // The second scan moves t1 to Done and retitles it "built". This Working-to-Done pair is
        // what the assertions read back as one finished run.
        history.UpdateFromDesktopTerminals([Row("t1", ClaudeTabState.Done, title: "built"), Row("x", ClaudeTabState.Done, owned: false)]);

        // A fresh instance on the same directory, so everything below comes from what the first
        // instance wrote.
        var reread = new TerminalSessionHistoryService(dir);
        var session = Assert.Single(reread.GetHistory(10));
        // FirstTitle "build" comes from Row's default title, since the first scan passed none;
        // LastTitle comes from the second scan.
        Assert.Equal(("t1", "build", "built", "done"), (session.TabId, session.FirstTitle, session.LastTitle, session.LastState));
        // Only two events are recorded: the first sighting and one state change. The title change
        // in the same scan adds no event of its own.
        Assert.Equal(["terminal_opened", "state_changed"], session.Events.Select(e => e.EventType));
        var run = Assert.Single(session.Runs);
        Assert.Equal(("build", "built", "done"), (run.StartTitle, run.EndTitle, run.EndReason));
        Assert.NotNull(run.EndedAtUtc);
        // Both lookups return the very same object; FindByBaseTitle matches on the last title,
        // "built".
        Assert.Same(reread.GetByTabId("t1"), reread.FindByBaseTitle("built"));
    }

    [Fact]
    public void Vanished_tab_closes_its_run_and_a_run_left_open_is_closed_on_load()
    {
        var dir = TempGit.NewDir();
        var history = new TerminalSessionHistoryService(dir);
        // "gone" appears only in the first scan, so the second scan ends its run with reason
        // "closed". "open" keeps working, so its run stays open with a null EndedAtUtc.
        history.UpdateFromDesktopTerminals([Row("gone", ClaudeTabState.Working), Row("open", ClaudeTabState.Working)]);
        history.UpdateFromDesktopTerminals([Row("open", ClaudeTabState.Working)]);
        Assert.Equal("closed", Assert.Single(history.GetByTabId("gone")!.Runs).EndReason);
        Assert.Null(Assert.Single(history.GetByTabId("open")!.Runs).EndedAtUtc);

        // Loading closes the run that was left open. Its end time is the session's
        // LastActivityUtc, not the time of the load.
        var reread = new TerminalSessionHistoryService(dir).GetByTabId("open")!;
        var run = Assert.Single(reread.Runs);
        Assert.Equal(("closed", reread.LastActivityUtc), (run.EndReason, run.EndedAtUtc));
    }

    [Fact]
    public void An_unreadable_index_is_rebuilt_from_the_session_files_so_none_is_lost()
    {
        var dir = TempGit.NewDir();
        // t1 is recorded, then index.json in the directory is overwritten with text that is not
        // valid JSON.
        new TerminalSessionHistoryService(dir).UpdateFromDesktopTerminals([Row("t1", ClaudeTabState.Working)]);
        File.WriteAllText(Path.Combine(dir, "index.json"), "{ not json");

        new TerminalSessionHistoryService(dir).UpdateFromDesktopTerminals([Row("t2", ClaudeTabState.Working)]);

        // t1, recorded before the index broke, survives next to t2. Order() sorts the ids so the
        // check does not depend on the order GetHistory returns.
        Assert.Equal(["t1", "t2"], new TerminalSessionHistoryService(dir).GetHistory(10).Select(s => s.TabId).Order());
    }
}
