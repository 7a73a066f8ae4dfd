/*
 * Covers the SessionCloseout helpers and the handoff path of a close target. They fill prompt
 * templates, make time-ordered close ids and file names from session names, find a done report
 * written after a given close id in a transcript, and check every worktree of a repository for
 * uncommitted or unpushed work. The git checks run on real temporary repositories made by TempGit.
 */
using System.Globalization;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;

namespace Ixronex.Tests;

public class SlotCloseoutTests
{
    const string Sid = "11111111-2222-3333-4444-555555555555";

    [Fact]
    public void Close_prompt_fills_every_placeholder_on_one_line()
    {
        // Worked example: the newline in the template becomes a space. {handoff} comes from the
        // name "api fix" as api-fix.md, and the true flag prints as yes. Peer p2 has a null
        // session id, which prints as the unknown marker, and it is missing from the flag array,
        // which prints as no.
        var prompt = SessionCloseout.BuildPrompt(
            "「{name}」 {role}/{manager} → {handoff}\nid={sessionId} custom={customName} {closeId} peers={peers}",
            "api fix", "C1", "manager", "api fix", ["p1", "p2"], Sid, [Sid, null], true, [true]);

        Assert.Equal("「api fix」 manager/api fix → docs/handoff/sessions/api-fix.md id=" + Sid + " custom=yes C1 peers="
            + "「p1」(sessionId: " + Sid + ", customName: yes), 「p2」(sessionId: 모름, customName: no)", prompt);
        // With no peer lists, {peers} takes the fifth argument's text. This template has no
        // {closeId}, so the id is appended as " (closeId: C2)".
        Assert.Equal("끝 peers=없음 (closeId: C2)", SessionCloseout.BuildPrompt("끝 peers={peers}", "n", "C2", "session", "없음"));
    }

    [Fact]
    public void Close_ids_sort_by_time_and_stay_apart_within_one_millisecond()
    {
        var at = new DateTime(2026, 3, 2, 9, 5, 7, 123);
        // A close id is the given time's digits to the millisecond, then eight hex digits. Two ids
        // made at the same instant differ, and an id one millisecond later sorts after by ordinal
        // comparison.
        var first = SessionCloseout.NewCloseId(at);

        Assert.Matches(@"^20260302-090507123-[0-9a-f]{8}$", first);
        Assert.NotEqual(first, SessionCloseout.NewCloseId(at));
        Assert.True(string.CompareOrdinal(first, SessionCloseout.NewCloseId(at.AddMilliseconds(1))) < 0);
    }

    [Fact]
    public void Handoff_paths_use_a_safe_file_name_and_a_slot_keeps_its_own()
    {
        // Characters not allowed in file names and runs of whitespace become a single dash, and
        // dashes, dots and spaces at either end are stripped. A name left empty becomes "session".
        Assert.Equal("my-session", SessionCloseout.SafeFileName(" my:session?*. "));
        Assert.Equal("a-b-c", SessionCloseout.SafeFileName("a\tb  c"));
        Assert.Equal("session", SessionCloseout.SafeFileName(" ... "));
        Assert.Equal("docs/handoff/sessions/x-y.md", SessionCloseout.HandoffPath("x/y"));

        var slot = SlotFixtures.Slot("0000000f", "/r", TerminalSlotState.Running);
        var target = new TerminalSlotCloseTarget(slot, "/r", "/r", new string('n', 70), Sid, "t.jsonl", false, 1, DateTime.UtcNow, 2, DateTime.UtcNow);
        // A 70-character agent name is cut to 64 characters and the slot id is appended, so each
        // slot gets its own handoff file.
        Assert.Equal("docs/handoff/sessions/" + new string('n', 64) + "-0000000f.md", target.Handoff);

        var request = new TerminalSlotCloseRequest([target], new HashSet<string>(), false, "{handoff}에 정리해", "m");
        // The service fills {handoff} from the target's own path, not from the path
        // SessionCloseout would derive from the agent name.
        var prompt = TerminalSlotCloseService.BuildPrompt(request, [target], target, "C3");
        Assert.StartsWith(target.Handoff + "에 정리해", prompt);
        Assert.DoesNotContain(SessionCloseout.HandoffPath(target.AgentName), prompt);
    }

    [Fact]
    public void Done_report_counts_only_after_this_close_prompt()
    {
        var path = Path.Combine(TempGit.NewDir("ixronex-transcript-"), "s.jsonl");
        // Builds one JSONL line with a role and a single text block. The triple-dollar raw string
        // lets the JSON braces stand literally.
        static string Line(string role, string text) =>
            $$$"""{"type":"{{{role}}}","message":{"content":[{"type":"text","text":"{{{text}}}"}]}}""";
        File.WriteAllLines(path, [Line("user", "마감 closeId: OLD"), Line("assistant", "마감 완료"), Line("user", "마감 closeId: NEW"), Line("assistant", "작업 중")]);

        // Only an assistant done report after the user line naming this close id counts. OLD has
        // one after it; NEW has none until another line is appended.
        Assert.True(SessionCloseout.HasDoneReportInFile(path, "OLD"));
        Assert.False(SessionCloseout.HasDoneReportInFile(path, "NEW"));
        File.AppendAllLines(path, [Line("assistant", "정리했습니다. 마감 완료")]);
        Assert.True(SessionCloseout.HasDoneReportInFile(path, "NEW"));
    }

    [Fact]
    public void Worktree_check_passes_only_when_every_worktree_is_committed_and_pushed()
    {
        // A repository with a remote plus a second worktree on a new branch; both start with
        // nothing to commit or push.
        var repo = TempGit.NewRepo(out _, withRemote: true);
        var worktree = repo + "-wt";
        TempGit.Git(repo, "worktree", "add", worktree, "-b", "feature");

        var clean = SessionCloseout.CheckRepo(repo);
        Assert.Equal(["main", "feature"], clean.Select(c => c.Branch));
        Assert.All(clean, c => Assert.True(c.Pass, SessionCloseout.Describe(c)));

        // An untracked file in the main worktree and an unpushed commit on the feature branch make
        // each worktree fail for its own reason.
        File.WriteAllText(Path.Combine(repo, "draft.txt"), "x");
        TempGit.Commit(worktree, "f.txt", "y");
        var dirty = SessionCloseout.CheckRepo(repo);
        Assert.Equal(["커밋 안 한 변경 1개", "push 안 한 커밋 1개"], dirty.Select(SessionCloseout.Describe));
        Assert.DoesNotContain(dirty, c => c.Pass);

        // A directory that is not a repository yields a single failing result that carries an
        // error.
        var broken = Assert.Single(SessionCloseout.CheckRepo(TempGit.NewDir("ixronex-norepo-")));
        Assert.False(broken.Pass);
        Assert.NotNull(broken.Error);
    }
}
