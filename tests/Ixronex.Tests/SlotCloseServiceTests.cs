/*
 * Covers closing terminal slots. TerminalSlotConsoleExit sends the tool's exit command and then
 * the shell's, and TerminalSlotCloseService drives a slot store and a backend through a
 * documentation prompt, a readiness check and an exit. Running builds a store of adopted Claude
 * tabs together with their close targets. CloseBackendDouble logs each send and exit in order,
 * keeps each slot's prompt and notes the close phase the store shows at the moment of sending. The
 * double reports every target as ready at once, so each outcome depends only on the exit runtimes.
 */
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;
using static Ixronex.Tests.TestSupport.SlotFixtures;

namespace Ixronex.Tests;

public class SlotCloseServiceTests
{
    [Fact]
    public async Task Console_exit_ends_the_tool_before_the_shell_and_succeeds_only_when_both_are_gone()
    {
        // With the default runtime the tool exits and then the shell exits, so both commands go
        // out and the null result means success.
        var normal = new ExitRuntimeDouble();
        Assert.Null(await TerminalSlotConsoleExit.RunAsync(normal, default));
        Assert.Equal(["/exit", "exit"], normal.Sent);

        // When the shell ends along with the tool, the shell command is never sent.
        var shellWentWithTool = new ExitRuntimeDouble { ShellEndsWithTool = true };
        Assert.Null(await TerminalSlotConsoleExit.RunAsync(shellWentWithTool, default));
        Assert.Equal(["/exit"], shellWentWithTool.Sent);

        // ToolExitDelays = -1 keeps the tool alive. The runner polls 60 times, gives up with a
        // message, and never sends the shell command, so the shell is left running.
        var toolStays = new ExitRuntimeDouble { ToolExitDelays = -1 };
        Assert.NotNull(await TerminalSlotConsoleExit.RunAsync(toolStays, default));
        Assert.Equal(["/exit"], toolStays.Sent);
        Assert.Equal(60, toolStays.Delays);

        var shellRefuses = new ExitRuntimeDouble { ShellExitError = "셸 아래 다른 프로세스가 실행 중" };
        // A shell exit error comes back unchanged as the result.
        Assert.Equal("셸 아래 다른 프로세스가 실행 중", await TerminalSlotConsoleExit.RunAsync(shellRefuses, default));

        // With no live shell, nothing is sent and the result is a message.
        var gone = new ExitRuntimeDouble { ShellAlive = false };
        Assert.NotNull(await TerminalSlotConsoleExit.RunAsync(gone, default));
        Assert.Empty(gone.Sent);
    }

    [Fact]
    public async Task Document_and_close_records_documenting_then_done_and_a_stopped_slot()
    {
        var (store, backend, targets) = Running(("00000011", "worker"));

        // The request carries the targets, an empty set of manager ids with manager mode off, the
        // per-session template and the manager template "m".
        await new TerminalSlotCloseService(store, backend, TimeSpan.FromMilliseconds(1)).RunAsync(
            new TerminalSlotCloseRequest(targets, new HashSet<string>(), false, "{name}: {handoff}에 정리해", "m"));

        // On success the slot ends Stopped, in phase Done, with the documented flag set and its
        // operation id cleared.
        var slot = store.Current.Single();
        Assert.Equal((TerminalSlotState.Stopped, TerminalSlotClosePhase.Done, true, (string?)null),
            (slot.State, slot.ClosePhase, slot.CloseDocumented, slot.CloseOperationId));
        Assert.Equal(["send 00000011", "exit 00000011"], backend.Log);
        Assert.Contains(targets[0].Handoff, backend.Prompts["00000011"]);
        // The store already shows Documenting when the prompt goes out, so the phase is saved
        // before the send.
        Assert.Equal(TerminalSlotClosePhase.Documenting, backend.PhaseAtSend["00000011"]);
    }

    [Fact]
    public async Task A_failed_exit_leaves_the_session_running_and_recorded_as_failed()
    {
        var (store, backend, targets) = Running(("00000012", "worker"));
        backend.Runtimes["00000012"].ToolExitDelays = -1;

        await new TerminalSlotCloseService(store, backend, TimeSpan.FromMilliseconds(1)).RunAsync(
            new TerminalSlotCloseRequest(targets, new HashSet<string>(), false, "{handoff}", "m"));

        // A failed exit leaves the slot Running, in phase Failed, with the service's message as
        // detail; the operation id is still cleared.
        var slot = store.Current.Single();
        Assert.Equal((TerminalSlotState.Running, TerminalSlotClosePhase.Failed, "Claude 종료를 확인하지 못해 셸을 남겼습니다.", (string?)null),
            (slot.State, slot.ClosePhase, slot.CloseDetail, slot.CloseOperationId));
    }

    [Fact]
    public async Task Via_manager_only_the_manager_is_asked_and_it_exits_after_its_peers_or_stays_when_one_fails()
    {
        // The same scenario runs twice: first every peer exits, then the worker peer refuses to
        // exit.
        foreach (var peerFails in new[] { false, true })
        {
            var (store, backend, targets) = Running(("00000021", "worker"), ("00000022", "관리"));
            if (peerFails) backend.Runtimes["00000021"].ToolExitDelays = -1;

            // 00000022 is the only manager. Its template receives {peers} and {handoff}, so it
            // names the first target's handoff.
            await new TerminalSlotCloseService(store, backend, TimeSpan.FromMilliseconds(1)).RunAsync(
                new TerminalSlotCloseRequest(targets, new HashSet<string> { "00000022" }, true, "e", "{peers} {handoff}"));

            var manager = store.Current.Single(s => s.Id == "00000022");
            // Only the manager receives a prompt. Peers are exited first, and the manager is
            // exited last and only when every peer has gone.
            Assert.Equal(peerFails
                    ? ["send 00000022", "exit 00000021"]
                    : ["send 00000022", "exit 00000021", "exit 00000022"], backend.Log);
            Assert.Contains(targets[0].Handoff, backend.Prompts["00000022"]);
            Assert.Equal(peerFails ? TerminalSlotClosePhase.Failed : TerminalSlotClosePhase.Done, manager.ClosePhase);
            // The manager id is recorded on the manager's own slot in both runs.
            Assert.Equal("00000022", manager.CloseManagerId);
        }
    }

    /// <summary>Running Claude slots adopted from observed tabs, and a backend whose targets are those tabs.</summary>
    static (TerminalSlotStore, CloseBackendDouble, TerminalSlotCloseTarget[]) Running(params (string Id, string Name)[] tabs)
    {
        var repo = TempGit.NewDir("ixronex-slotrepo-");
        // The evidence lambda captures this variable, which is assigned only after the store is
        // built. Until then every slot reads Alive; afterwards a slot is Dead only when both its
        // tool and its shell have ended.
        CloseBackendDouble? backend = null;
        var store = NewStore(out _, s => backend is not null && backend.Runtimes.TryGetValue(s.Id, out var r) && !r.ToolAlive && !r.ShellAlive
            ? SlotProcessEvidence.Dead : SlotProcessEvidence.Alive);
        store.UpdateCatalog(Catalog(repo));
        // Arguments are evaluated left to right, so pid + 1 sees the bumped value: the first tab
        // gets 910002 and 910003, the second 910004 and 910005. The fourth argument becomes
        // ToolPid.
        var pid = 910000;
        store.Observe(tabs.Select(t => Tab(t.Id, repo, pid += 2, pid + 1, t.Name)).ToArray());
        var targets = store.Current.Select(s => new TerminalSlotCloseTarget(s, repo, repo, s.Name,
            Guid.NewGuid().ToString(), "t.jsonl", false, s.ShellPid, Now, s.ToolPid, Now)).ToArray();
        backend = new CloseBackendDouble(store, targets);
        return (store, backend, targets);
    }

    /// <summary>Backend whose sessions document at once and whose processes end through the console exit.</summary>
    sealed class CloseBackendDouble(TerminalSlotStore store, IReadOnlyList<TerminalSlotCloseTarget> targets) : ITerminalSlotCloseBackend
    {
        /// <summary>
        /// One runtime per target, keyed by slot id. Each starts with default behaviour so a test
        /// can change one before running.
        /// </summary>
        public readonly Dictionary<string, ExitRuntimeDouble> Runtimes = targets.ToDictionary(t => t.Slot.Id, _ => new ExitRuntimeDouble());
        public readonly List<string> Log = [];
        public readonly Dictionary<string, string> Prompts = [];
        public readonly Dictionary<string, TerminalSlotClosePhase> PhaseAtSend = [];

        public Task<IReadOnlyList<TerminalSlotClosePreview>> PreviewAsync(IReadOnlyList<TerminalSlot> slots, CancellationToken token) =>
            Task.FromResult<IReadOnlyList<TerminalSlotClosePreview>>(
                slots.Select(s => new TerminalSlotClosePreview(s, targets.Single(t => t.Slot.Id == s.Id), null!)).ToArray());

        public Task<string?> SendAsync(TerminalSlotCloseTarget target, string prompt, CancellationToken token)
        {
            Log.Add("send " + target.Slot.Id);
            Prompts[target.Slot.Id] = prompt;
            // Reads the phase from the store at send time, which shows what the service saved
            // before sending.
            PhaseAtSend[target.Slot.Id] = store.Current.Single(s => s.Id == target.Slot.Id).ClosePhase;
            return Task.FromResult<string?>(null);
        }

        /// <summary>
        /// Every checked target is reported with both flags true, so the service always goes on to
        /// exit.
        /// </summary>
        public Task<IReadOnlyDictionary<string, TerminalSlotCloseReadiness>> CheckAsync(IReadOnlyList<TerminalSlotCloseTarget> checking,
            TerminalSlotCloseTarget? reportOwner, string closeId, CancellationToken token) =>
            Task.FromResult<IReadOnlyDictionary<string, TerminalSlotCloseReadiness>>(
                checking.ToDictionary(t => t.Slot.Id, _ => new TerminalSlotCloseReadiness(true, true, "문서·완료 보고 확인")));

        public Task<string?> ExitAsync(TerminalSlotCloseTarget target, CancellationToken token)
        {
            Log.Add("exit " + target.Slot.Id);
            // Exits through the real console exit runner on this slot's runtime, so the runtime's
            // settings decide success.
            return TerminalSlotConsoleExit.RunAsync(Runtimes[target.Slot.Id], token);
        }
    }
}
