/*
 * Covers the slot store and the code around it: adding and launching slots, moving slot states
 * from observed terminal tabs and process evidence, removal, the rules applied to saved slots
 * after a restart, and refusing to write a file the store cannot fully read. NewStore takes a
 * process-evidence function; tests change the captured value between calls to step a slot through
 * its states. Two further classes cover picking slots for a batch open and matching a slot to a
 * terminal window by its tab title.
 */
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;
using static Ixronex.Tests.TestSupport.SlotFixtures;

namespace Ixronex.Tests;

public class SlotStoreTests
{
    [Fact]
    public async Task Added_slot_opens_through_the_launcher_and_is_saved_by_name()
    {
        var repo = TempGit.NewDir("ixronex-slotrepo-");
        var store = NewStore(out var path);
        store.UpdateCatalog(Catalog(repo));
        // The name is given with spaces around it and stored trimmed. "." is the
        // repository-relative directory, so the launcher starts in the repository's full path.
        var slot = store.Add("proj", TerminalSlotProjection.RepoName(repo), " worker ", TerminalSlotKind.Claude, ".", Desktop, "grp");
        var backend = new LaunchBackendDouble();

        var opened = await new TerminalSlotLauncher(store, new AllTerminalStore(), backend).OpenAsync(slot.Id);

        Assert.True(opened.Activated, opened.Reason);
        // The backend sees the slot as Starting when asked to start it. After a successful open
        // the store saves it as Running with no pending launch attempt.
        Assert.Equal((TerminalSlotState.Starting, Path.GetFullPath(repo)), (backend.Started!.State, backend.Directory));
        Assert.Contains("\"State\": \"Running\"", File.ReadAllText(path));
        // A second store on the same file reads back the saved slot, which shows it was persisted.
        var reread = Assert.Single(new TerminalSlotStore(path).Current);
        Assert.Equal((slot.Id, "worker", TerminalSlotKind.Claude, TerminalSlotState.Running, (string?)null),
            (reread.Id, reread.Name, reread.Kind, reread.State, reread.LaunchAttemptId));
    }

    [Fact]
    public async Task A_launch_waits_for_proof_the_old_process_is_gone_and_records_a_failed_connection()
    {
        var repo = TempGit.NewDir("ixronex-slotrepo-");
        var evidence = SlotProcessEvidence.Unknown;
        var store = NewStore(out _, _ => evidence, null, Slot("0000000a", repo, TerminalSlotState.Missing));
        store.UpdateCatalog(Catalog(repo));
        var backend = new LaunchBackendDouble { ConnectError = "창을 찾지 못했습니다." };
        var launcher = new TerminalSlotLauncher(store, new AllTerminalStore(), backend);

        // With Unknown evidence the launcher refuses without calling the backend and leaves the
        // slot as it was.
        var refused = await launcher.OpenAsync("0000000a");
        Assert.False(refused.Activated);
        Assert.Null(backend.Started);
        Assert.Equal((TerminalSlotState.Missing, (string?)null), (store.Current[0].State, store.Current[0].LaunchAttemptId));

        evidence = SlotProcessEvidence.Dead;
        // Once the process is Dead the launch goes ahead. The backend's connect error makes the
        // slot Failed with that error and clears the pending attempt.
        var failed = await launcher.OpenAsync("0000000a");
        Assert.Equal((false, "창을 찾지 못했습니다."), (failed.Activated, failed.Reason));
        Assert.Equal((TerminalSlotState.Failed, "창을 찾지 못했습니다.", (string?)null),
            (store.Current[0].State, store.Current[0].Error, store.Current[0].LaunchAttemptId));
    }

    [Fact]
    public void A_tab_that_ends_leaves_its_slot_missing_then_interrupted_and_reopens_only_as_asked()
    {
        var repo = TempGit.NewDir("ixronex-slotrepo-");
        var evidence = SlotProcessEvidence.Unknown;
        var store = NewStore(out _, _ => evidence);
        store.UpdateCatalog(Catalog(repo));

        // Observing an unknown tab adopts it as a Running Claude slot under the tab's id; the
        // fourth argument becomes ToolPid.
        store.Observe([Tab("0000000b", repo, 900001, 900002, "✳ build")]);
        var adopted = Assert.Single(store.Current);
        Assert.Equal(("0000000b", TerminalSlotKind.Claude, TerminalSlotState.Running, 900002),
            (adopted.Id, adopted.Kind, adopted.State, adopted.ToolPid));

        // A tab missing from the scan makes its slot Missing while the evidence is Unknown. Once
        // the evidence is Dead the slot becomes Interrupted, recorded as a crash or power loss.
        store.Observe([]);
        Assert.Equal(TerminalSlotState.Missing, store.Current[0].State);
        evidence = SlotProcessEvidence.Dead;
        store.Observe([]);
        Assert.Equal((TerminalSlotState.Interrupted, TerminalSlotInterruption.CrashOrPowerLoss),
            (store.Current[0].State, store.Current[0].Interruption));

        // Reopening an interrupted slot needs the explicit flag: without it ReserveLaunch throws,
        // and with it the slot becomes Starting.
        Assert.Throws<InvalidOperationException>(() => store.ReserveLaunch("0000000b", false));
        Assert.Equal(TerminalSlotState.Starting, store.ReserveLaunch("0000000b", true).State);
    }

    [Fact]
    public void An_unobserved_slot_keeps_stopped_and_a_fresh_start_and_otherwise_follows_process_evidence()
    {
        // Calls the transition function directly, with both observation flags false and the
        // fixture's Now as the current time.
        TerminalSlotState Observe(TerminalSlotState state, SlotProcessEvidence process, DateTime? seen = null, DateTime? requested = null) =>
            TerminalSlotTransitions.Observe(new TerminalSlot { State = state, LastObservedUtc = seen, StartRequestedUtc = requested }, false, false, process, Now);

        Assert.Equal(TerminalSlotState.Stopped, Observe(TerminalSlotState.Stopped, SlotProcessEvidence.Unknown));
        // A Starting slot whose process is dead stays Starting 20 seconds after the request and is
        // Failed at 40, so the grace period ends between the two.
        Assert.Equal(TerminalSlotState.Starting, Observe(TerminalSlotState.Starting, SlotProcessEvidence.Dead, requested: Now.AddSeconds(-20)));
        Assert.Equal(TerminalSlotState.Failed, Observe(TerminalSlotState.Starting, SlotProcessEvidence.Dead, requested: Now.AddSeconds(-40)));
        // A dead Running slot that was never observed becomes Failed; one observed before becomes
        // Interrupted.
        Assert.Equal(TerminalSlotState.Failed, Observe(TerminalSlotState.Running, SlotProcessEvidence.Dead));
        Assert.Equal(TerminalSlotState.Interrupted, Observe(TerminalSlotState.Running, SlotProcessEvidence.Dead, seen: Now));
    }

    [Fact]
    public void Remove_deletes_only_a_dead_slot_and_a_detached_live_tab_stays_out()
    {
        var repo = TempGit.NewDir("ixronex-slotrepo-");
        // 0000000c's process is alive, and 0000000d is a saved Stopped slot whose process is dead.
        var store = NewStore(out var path, s => s.Id == "0000000c" ? SlotProcessEvidence.Alive : SlotProcessEvidence.Dead,
            null, Slot("0000000d", repo, TerminalSlotState.Stopped));
        store.UpdateCatalog(Catalog(repo));
        var live = Tab("0000000c", repo, 900003, 900004);
        store.Observe([live]);

        // Removing a live slot throws unless detachLive is set. The detached id is saved, so
        // observing the same tab again does not adopt it back.
        Assert.Throws<InvalidOperationException>(() => store.Remove("0000000c"));
        store.Remove("0000000c", detachLive: true);
        store.Remove("0000000d");
        store.Observe([live]);

        Assert.Empty(store.Current);
        Assert.Contains("0000000c", new TerminalSlotStore(path).DetachedIds);
    }

    [Fact]
    public void After_a_restart_saved_slots_follow_the_reboot_crash_and_stale_work_rules()
    {
        var repo = TempGit.NewDir("ixronex-slotrepo-");
        var boot = Now.AddHours(-1);
        var closedAt = boot.AddMinutes(20);
        TerminalSlot S(string id, TerminalSlotState state) => Slot(id, repo, state) with { LastObservedUtc = boot.AddMinutes(10) };
        // Boot is one hour before Now and windows closed 20 minutes after boot. Every slot was
        // last seen ten minutes after boot unless overridden.
        var store = NewStore(out _, null, boot,
            S("00000001", TerminalSlotState.Running) with { LastObservedUtc = boot.AddDays(-1) },
            S("00000002", TerminalSlotState.Interrupted) with { Interruption = TerminalSlotInterruption.WindowClosed, InterruptedAtUtc = closedAt },
            S("00000003", TerminalSlotState.Interrupted) with { Interruption = TerminalSlotInterruption.WindowClosed, InterruptedAtUtc = closedAt.AddSeconds(7) },
            S("00000004", TerminalSlotState.Interrupted) with { Interruption = TerminalSlotInterruption.WindowClosed, InterruptedAtUtc = closedAt.AddMinutes(5) },
            S("00000005", TerminalSlotState.Closing) with { CloseOperationId = "earlier-run", ClosePhase = TerminalSlotClosePhase.Exiting },
            S("00000006", TerminalSlotState.Starting) with { LaunchAttemptId = "earlier-run", StartRequestedUtc = Now.AddMinutes(-1) });

        store.UpdateCatalog(Catalog(repo));
        var byId = store.Current.ToDictionary(s => s.Id);

        // This Running slot was last seen a day before boot, so its exit is recorded as unknown.
        Assert.Equal(TerminalSlotInterruption.LostExitUnknown, byId["00000001"].Interruption);
        // Windows closed at the same moment or seven seconds apart are taken as a crash; one
        // closed five minutes later stays WindowClosed.
        Assert.Equal(TerminalSlotInterruption.Crash, byId["00000002"].Interruption);
        Assert.Equal(TerminalSlotInterruption.Crash, byId["00000003"].Interruption);
        Assert.Equal(TerminalSlotInterruption.WindowClosed, byId["00000004"].Interruption);
        // A close and a launch left pending by an earlier run are failed and their ids dropped:
        // the closing slot becomes Interrupted and the starting slot becomes Failed.
        Assert.Equal((TerminalSlotState.Interrupted, TerminalSlotClosePhase.Failed, (string?)null),
            (byId["00000005"].State, byId["00000005"].ClosePhase, byId["00000005"].CloseOperationId));
        Assert.Equal((TerminalSlotState.Failed, (string?)null), (byId["00000006"].State, byId["00000006"].LaunchAttemptId));
    }

    [Fact]
    public void A_file_with_an_unknown_name_makes_the_store_read_only_and_is_kept()
    {
        var path = Path.Combine(TempGit.NewDir("ixronex-slots-"), "terminal_slots.json");
        // "Gemini" is not a slot kind the store knows, so loading this file fails.
        const string saved = """{"Version":1,"Slots":[{"Id":"0000000e","ProjectName":"p","RepoKey":"r","Name":"n","Kind":"Gemini"}]}""";
        File.WriteAllText(path, saved);
        var store = new TerminalSlotStore(path);

        Assert.False(store.CanWrite);
        Assert.NotNull(store.Error);
        // Writes throw IOException, and the file keeps its exact original text.
        Assert.Throws<IOException>(() => store.Add("p", "r", "n", TerminalSlotKind.Claude, ".", Desktop, "grp"));
        Assert.Equal(saved, File.ReadAllText(path));
    }
}

public class SlotBatchOpenTests
{
    [Fact]
    public void Batch_open_takes_empty_slots_by_order_with_managers_last()
    {
        TerminalSlot S(string id, int order, TerminalSlotState state, string name = "worker") =>
            SlotFixtures.Slot(id, "/r", state, name) with { Order = order };
        var slots = new[]
        {
            S("00000001", 0, TerminalSlotState.Idle, "관리 세션"),
            S("00000002", 3, TerminalSlotState.Idle),
            S("00000003", 1, TerminalSlotState.Stopped),
            S("00000004", 2, TerminalSlotState.Failed),
            S("00000005", 4, TerminalSlotState.Empty) with { CloseManagerId = "00000005" },
            S("00000006", 5, TerminalSlotState.Failed) with { StartMode = TerminalSlotStartMode.Resume },
            S("00000007", 6, TerminalSlotState.Interrupted),
            S("00000008", 7, TerminalSlotState.Running),
            S("00000009", 8, TerminalSlotState.Idle) with { Kind = TerminalSlotKind.UnknownAgent },
            S("0000000a", 9, TerminalSlotState.Idle) with { LaunchAttemptId = "a" },
            S("0000000b", 10, TerminalSlotState.Stopped) with { CloseOperationId = "c" },
        };

        // Stopped, Failed and Idle slots come by order, then the managers. 00000001 has order 0
        // yet comes after order 3, so its name marks it as a manager; 00000005 is one through its
        // own CloseManagerId. Left out: the Failed slot in Resume mode, the Interrupted and
        // Running slots, the unknown agent kind, and the slots with a pending launch or close.
        Assert.Equal(["00000003", "00000004", "00000002", "00000001", "00000005"],
            TerminalSlotBatchOpen.Select(slots).Select(s => s.Id));
    }
}

public class SlotActivationTests
{
    [Fact]
    public void Activation_picks_the_one_window_whose_tab_carries_the_title()
    {
        // Each candidate is a window handle, a second number and a tab title. Window 0x20 has two
        // tabs, and windows 0x30 and 0x40 both show "dup".
        TerminalActivationCandidate[] candidates =
        [
            new(0x10, 100, "✳ build"), new(0x20, 200, "build"), new(0x20, 200, "other"),
            new(0x30, 300, "dup"), new(0x40, 300, "dup"),
        ];

        // Only 0x20 has a tab titled exactly "build", so it is picked.
        Assert.Equal(0x20, TerminalSlotActivation.Match(candidates, "build", "build", "", 0)?.Hwnd);
        // The fifth argument 100 matches 0x10's second number, and that window is chosen although
        // its title has a different leading mark.
        Assert.Equal(0x10, TerminalSlotActivation.Match(candidates, "⠋ build", "build", "", 100)?.Hwnd);
        // With two windows showing the title and no handle hint, the result is null rather than a
        // guess.
        Assert.Null(TerminalSlotActivation.Match(candidates, "dup", "", "", 0));
        // The handle hint given as hex text breaks the tie.
        Assert.Equal(0x40, TerminalSlotActivation.Match(candidates, "dup", "", "0x40", 0)?.Hwnd);
        // A handle hint alone is not enough when no tab carries the title.
        Assert.Null(TerminalSlotActivation.Match(candidates, "gone", "gone", "0x10", 0));
    }
}
