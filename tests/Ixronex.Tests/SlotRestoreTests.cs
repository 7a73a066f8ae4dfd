/*
 * Covers restoring interrupted slots. The preview reports, per slot, whether it can resume the old
 * conversation and whether it can start from its handoff note. Running the restore reopens the
 * slot through a launch backend double. WithRestoreAsync builds a temporary home holding one
 * transcript, a repository holding two notes, and four interrupted slots. It then points HOME at
 * that home while the test runs, so transcript lookup finds the file, and restores the old value
 * afterwards.
 */
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;
using static Ixronex.Tests.TestSupport.SlotFixtures;

namespace Ixronex.Tests;

public class SlotRestoreTests
{
    const string Sid = "11111111-2222-3333-4444-555555555555";
    const string NoTranscriptSid = "66666666-7777-8888-9999-000000000000";

    [Fact]
    public async Task Preview_offers_resume_only_with_a_transcript_and_handoff_only_with_this_slots_note()
    {
        await WithRestoreAsync(async (service, _, _) =>
        {
            // 00000031 has a transcript and its note. 00000032 has neither. 00000033 is an RC
            // slot. 00000034's old process may still be alive.
            var previews = (await service.PreviewAsync(["00000031", "00000032", "00000033", "00000034"])).ToDictionary(p => p.Slot.Id);

            Assert.Equal((true, true), (previews["00000031"].CanResume, previews["00000031"].CanHandoff));
            // The note for 00000032 names Sid rather than the slot's own session id, so it is not
            // taken as this slot's note.
            Assert.Equal(("이 PC에 대화 기록이 없습니다. 인계 문서로 시작하거나 새 대화로 열어 주세요.", "이 자리와 연결된 인계 문서를 확인하지 못했습니다."),
                (previews["00000032"].ResumeReason, previews["00000032"].HandoffReason));
            // RC slots are refused for both modes, each with a reason.
            Assert.All(new[] { previews["00000033"].ResumeReason, previews["00000033"].HandoffReason }, r => Assert.StartsWith("RC는", r));
            // Unknown process evidence blocks both modes with the same reason, even though this
            // slot has a transcript and a note.
            Assert.Equal(("이전 프로세스의 종료를 확인하지 못했습니다.", "이전 프로세스의 종료를 확인하지 못했습니다."),
                (previews["00000034"].ResumeReason, previews["00000034"].HandoffReason));
        });
    }

    [Fact]
    public async Task Resume_reopens_the_same_conversation_and_handoff_starts_a_new_one_from_the_note()
    {
        // Each mode gets a fresh fixture, because a run changes both the store and the backend.
        foreach (var mode in new[] { TerminalSlotStartMode.Resume, TerminalSlotStartMode.Handoff })
            await WithRestoreAsync(async (service, store, backend) =>
            {
                var preview = await service.PreviewAsync(["00000031"]);

                var result = Assert.Single(await service.RunAsync(preview, mode));

                Assert.True(result.Success, result.Detail);
                var slot = store.Current.Single(s => s.Id == "00000031");
                Assert.Equal(TerminalSlotState.Running, slot.State);
                // Resume keeps the slot's session id; Handoff leaves the slot without it.
                Assert.Equal(mode == TerminalSlotStartMode.Resume, slot.ClaudeSessionId == Sid);
                Assert.Equal(mode, backend.Options!.Mode);
                // Only the Handoff launch carries a prompt, and that prompt names the slot's note
                // path.
                Assert.Equal(mode == TerminalSlotStartMode.Handoff, backend.Options.Prompt?.Contains("docs/handoff/sessions/worker-00000031.md") == true);
            });
    }

    /// <summary>
    /// A restore service over four interrupted slots (Claude with transcript and note, Claude with
    /// neither, RC, Claude whose old process may live), a temp home holding the one transcript, and an
    /// inspector that reads transcripts and notes as the program's inspector does.
    /// </summary>
    static async Task WithRestoreAsync(Func<TerminalSlotRestoreService, TerminalSlotStore, LaunchBackendDouble, Task> test)
    {
        var home = TempGit.NewDir("ixronex-home-");
        var repo = TempGit.NewDir("ixronex-slotrepo-");
        Directory.CreateDirectory(Path.Combine(home, ".claude", "projects", "repo"));
        // The transcript lives under .claude/projects in the temporary home and is named by
        // session id; only Sid has one.
        File.WriteAllText(Path.Combine(home, ".claude", "projects", "repo", Sid + ".jsonl"), "{}\n");
        Directory.CreateDirectory(Path.Combine(repo, "docs", "handoff", "sessions"));
        // The front matter gives name, role, sessionId and closeId; both notes name Sid.
        static string Note(string sid) => $"---\nname: worker\nrole: session\nsessionId: {sid}\ncloseId: 20260302-090000000-0a1b2c3d\n---\n남은 일: 테스트\n";
        File.WriteAllText(Path.Combine(repo, "docs", "handoff", "sessions", "worker-00000031.md"), Note(Sid));
        File.WriteAllText(Path.Combine(repo, "docs", "handoff", "sessions", "worker-00000032.md"), Note(Sid));
        TerminalSlot S(string id, string? sid) => Slot(id, repo, TerminalSlotState.Interrupted) with
            { ClaudeSessionId = sid, HandoffPath = $"docs/handoff/sessions/worker-{id}.md" };
        // Only 00000034 reports Unknown process evidence; every other slot's old process counts as
        // Dead.
        var store = NewStore(out _, s => s.Id == "00000034" ? SlotProcessEvidence.Unknown : SlotProcessEvidence.Dead, null,
            S("00000031", Sid), S("00000032", NoTranscriptSid), S("00000033", Sid) with { Kind = TerminalSlotKind.ClaudeRc }, S("00000034", Sid));
        store.UpdateCatalog(Catalog(repo));
        var backend = new LaunchBackendDouble();
        // The factory always returns the same double, so the test can read the options of the last
        // launch.
        var service = new TerminalSlotRestoreService(store, new AllTerminalStore(), new InspectorDouble(repo), () => backend);
        // HOME is process-wide, so it is restored in finally even when the test throws.
        var oldHome = Environment.GetEnvironmentVariable("HOME");
        try
        {
            Environment.SetEnvironmentVariable("HOME", home);
            await test(service, store, backend);
        }
        finally { Environment.SetEnvironmentVariable("HOME", oldHome); }
    }

    /// <summary>The inspector's last step only: transcript by session id and the slot's own handoff note (desktops, git and agents need Windows).</summary>
    sealed class InspectorDouble(string repo) : ITerminalSlotRestoreInspector
    {
        /// <summary>
        /// For every target this reports the repo with branch main and whether a transcript exists
        /// for the slot's session id. The note comes from the program's own ReadHandoff.
        /// </summary>
        public Task<IReadOnlyDictionary<string, TerminalSlotRestoreEvidence>> ReadAsync(IReadOnlyList<(TerminalSlot Slot, string? Repo)> targets, CancellationToken token) =>
            Task.FromResult<IReadOnlyDictionary<string, TerminalSlotRestoreEvidence>>(targets.ToDictionary(t => t.Slot.Id, t =>
                new TerminalSlotRestoreEvidence(repo, "main", SessionCloseout.FindTranscript(t.Slot.ClaudeSessionId ?? "") is not null,
                    TerminalSlotRestoreInspector.ReadHandoff(t.Slot, repo))));
    }
}
