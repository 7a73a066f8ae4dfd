/*
 * Drives the automatic closeout of Claude terminal slots: PreviewAsync turns each selected slot
 * into a close target by cross-checking the slot store, the live terminal list, the running-agent
 * list, the repository's git common directory and the transcript, then recording process start
 * times. SendAsync types a one-line prompt into the tool process, and CheckAsync reports per-slot
 * readiness from the handoff file, the done report, repository checks and idle state. ExitAsync
 * re-verifies the target and hands a NativeExitRuntime to TerminalSlotConsoleExit.RunAsync, which
 * exits the tool first and the shell second. Throughout, a process is identified by pid plus start
 * time, matched against the marker files kept under the tabs directory.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ixronex.Helpers;
using Ixronex.Models;

namespace Ixronex.Services;

// Triple-check: app-owned process marker, one-shot native SendInput to that
// exact live process, verified lease, active/preserved transcript, and the
// clean-worktree gate.
/// <summary>Verifies the live process, transcript, and clean repository before automatic closeout input.</summary>
public sealed class TerminalSlotCloseBackend : ITerminalSlotCloseBackend
{
    private TerminalSlotStore _store;
    private AllTerminalStore _source;
    public TerminalSlotCloseBackend(TerminalSlotStore slots, AllTerminalStore source)
    { _store = slots; _source = source; }

    /// <summary>
    /// Each slot is judged on its own: any failure except cancellation becomes a preview carrying
    /// the exception message and a null target, so one bad slot does not stop the others.
    /// </summary>
    public Task<IReadOnlyList<TerminalSlotClosePreview>> PreviewAsync(
        IReadOnlyList<TerminalSlot> selected, CancellationToken token) =>
        Task.Run<IReadOnlyList<TerminalSlotClosePreview>>(() =>
        {
            // One agent snapshot is taken and shared by every slot in this preview.
            var agents = SessionCloseout.ListRunningAgents();
            return selected.Select(slot =>
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    if (slot.Kind != TerminalSlotKind.Claude)
                        throw new InvalidOperationException("자동 문서화·종료는 Claude만 지원합니다.");
                    if (slot.State != TerminalSlotState.Running || slot.CloseOperationId != null)
                        throw new InvalidOperationException("실행 중인 세션만 선택할 수 있습니다.");
                    // SingleOrDefault throws if two owned running terminals share the tab id; that
                    // exception becomes this slot's error message.
                    var live = _source.Current.SingleOrDefault(s =>
                        s.TabId == slot.Id && s.IsRunning && s.IxronexOwned);
                    if (live == null || live.ClaudePid <= 0 || live.PsPid <= 0)
                        throw new InvalidOperationException("실행 프로세스 연결을 확인하지 못했습니다.");
                    var agent = agents.SingleOrDefault(a => a.Pid == live.ClaudePid);
                    // The session id must parse as a GUID because HasHandoff later compares it
                    // with Guid.Parse.
                    if (agent == null || string.IsNullOrWhiteSpace(agent.Name) ||
                        !Guid.TryParse(agent.SessionId, out _))
                        throw new InvalidOperationException("PID에 해당하는 실제 Claude 세션을 확인하지 못했습니다.");
                    var repo = _store.ResolveRepoPath(slot) ??
                        throw new InvalidOperationException("레포 연결을 확인해 주세요.");
                    // Comparing git common directories lets a working folder in any worktree of
                    // the repository pass, not only the root itself.
                    if (!SameRepository(repo, agent.Cwd))
                        throw new InvalidOperationException("Claude 작업 폴더가 이 레포의 worktree인지 확인하지 못했습니다.");
                    var transcript = SessionCloseout.FindTranscript(agent.SessionId) ??
                        throw new InvalidOperationException("실제 대화 기록을 찾지 못했습니다.");
                    // The start times read here, together with the pids, form the identity that
                    // every later step re-checks; a pid that has vanished throws ArgumentException
                    // and becomes an error preview.
                    using var shell = Process.GetProcessById(live.PsPid);
                    using var tool = Process.GetProcessById(live.ClaudePid);
                    var target = new TerminalSlotCloseTarget(
                        slot, repo, agent.Cwd, agent.Name, agent.SessionId, transcript,
                        !string.IsNullOrEmpty(SessionCloseout.ReadCustomTitleFromFile(transcript)),
                        live.PsPid, shell.StartTime.ToUniversalTime(),
                        live.ClaudePid, tool.StartTime.ToUniversalTime());
                    VerifyMarker(target, true);
                    return new TerminalSlotClosePreview(slot, target, null);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { return new TerminalSlotClosePreview(slot, null, e.Message); }
            }).ToArray();
        }, token);

    /// <summary>
    /// The prompt is collapsed to one line, and the callback throws if the close reservation is
    /// gone or the process identity has changed, returning null otherwise.
    /// </summary>
    public Task<string?> SendAsync(TerminalSlotCloseTarget target, string prompt, CancellationToken token) =>
        Task.Run<string?>(() => Win32Api.InjectConsoleInput(
            (uint)target.ToolPid,
            SessionCloseout.OneLine(prompt), true, token, () =>
            {
                RequireReserved(target);
                VerifyCurrent(target);
                return null;
            }), token);

    public Task<IReadOnlyDictionary<string, TerminalSlotCloseReadiness>> CheckAsync(
        IReadOnlyList<TerminalSlotCloseTarget> targets, TerminalSlotCloseTarget? reportOwner,
        string closeId, CancellationToken token) =>
        Task.Run<IReadOnlyDictionary<string, TerminalSlotCloseReadiness>>(() =>
        {
            var agents = SessionCloseout.ListRunningAgents();
            var result = new Dictionary<string, TerminalSlotCloseReadiness>();
            // Repository cleanliness is computed at most once per call, using the RepoPath of the
            // first target that gets past the handoff check, and reused for the rest; a null or
            // empty check list counts as not clean.
            bool? clean = null;
            foreach (var target in targets)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var agent = VerifyCurrent(target, agents);
                    // When a report owner is given, its identity is verified too, and its
                    // transcript rather than the target's is searched for the done report.
                    if (reportOwner != null && reportOwner != target) VerifyCurrent(reportOwner, agents);
                    if (!HasHandoff(target, closeId) || !SessionCloseout.HasDoneReportInFile(
                        (reportOwner ?? target).TranscriptPath, closeId))
                    {
                        result[target.Slot.Id] = new TerminalSlotCloseReadiness(
                            false, false, "이번 마감의 인계 문서·완료 보고 대기");
                        continue;
                    }
                    if (clean == null)
                    {
                        var checks = SessionCloseout.CheckRepo(target.RepoPath);
                        clean = checks != null && checks.Count > 0 && checks.All(c => c.Pass);
                    }
                    var terminal = _source.Current.FirstOrDefault(s => s.TabId == target.Slot.Id);
                    // Idle requires the agent status "idle" in any letter case and a matching
                    // terminal whose activity is neither Working nor Asking; a missing terminal
                    // gives false.
                    bool idle = agent.Status.Equals("idle", StringComparison.OrdinalIgnoreCase) && terminal != null
                        ? terminal.Activity != ClaudeActivity.Working && terminal.Activity != ClaudeActivity.Asking
                        : false;
                    // A background shell in the terminal keeps the slot from being ready for input
                    // even when Claude is idle.
                    bool inputReady = idle && terminal?.HasBackgroundShell != true;
                    result[target.Slot.Id] = new TerminalSlotCloseReadiness(
                        clean.Value && inputReady, true,
                        !clean.Value ? "문서화 확인 · 모든 worktree의 커밋·원격 push 확인 대기"
                        : !inputReady ? "문서화 확인 · Claude 유휴 상태 대기"
                        : "문서·완료 보고·git·세션 확인 완료");
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // The trailing true marks this readiness as coming from a failure rather than
                    // from waiting.
                    result[target.Slot.Id] = new TerminalSlotCloseReadiness(false, false, e.Message, true);
                }
            }
            return result;
        }, token);

    public async Task<string?> ExitAsync(TerminalSlotCloseTarget target, CancellationToken token)
    {
        return await Task.Run(async () =>
        {
            RequireReserved(target);
            var agent = VerifyCurrent(target);
            var terminal = _source.Current.FirstOrDefault(s => s.TabId == target.Slot.Id);
            // The same idle conditions as in CheckAsync are re-checked right before exit; if any
            // fails, a message is returned instead of an exception and the session is left
            // running.
            if (!agent.Status.Equals("idle", StringComparison.OrdinalIgnoreCase) || terminal == null ||
                terminal.Activity == ClaudeActivity.Working ||
                terminal.Activity == ClaudeActivity.Asking ||
                terminal.HasBackgroundShell)
                return "종료 직전 Claude가 작업을 재개하여 세션을 남겼습니다.";
            // The runtime owns open process handles and is disposed once RunAsync finishes.
            using var runtime = new NativeExitRuntime(target, token);
            return await TerminalSlotConsoleExit.RunAsync(runtime, token);
        }, token);
    }

    private void RequireReserved(TerminalSlotCloseTarget target)
    {
        // A missing slot record fails the same way as a missing CloseOperationId, as does a store
        // that cannot be written.
        if (!_store.CanWrite || _store.Current.FirstOrDefault(s => s.Id == target.Slot.Id)?.CloseOperationId == null)
            throw new InvalidOperationException("마감 예약을 저장·확인할 수 없어 추가 입력을 중단했습니다.");
    }

    /// <summary>
    /// Three layers must still hold: the marker files, the live terminal's shell and tool pids, and
    /// the agent's session id, name and working folder, the folder compared through PathKey without
    /// regard to case. If no terminal matches, terminal?.PsPid is null, so the pid check throws.
    /// </summary>
    private SessionCloseout.RunningAgent VerifyCurrent(
        TerminalSlotCloseTarget target, IReadOnlyList<SessionCloseout.RunningAgent>? agents = null)
    {
        VerifyMarker(target, true);
        var terminal = _source.Current.SingleOrDefault(s =>
            s.TabId == target.Slot.Id && s.IsRunning && s.IxronexOwned);
        if (terminal?.PsPid != target.ShellPid || terminal.ClaudePid != target.ToolPid)
            throw new InvalidOperationException("터미널 프로세스 연결이 바뀌었습니다.");
        var agent = (agents ?? SessionCloseout.ListRunningAgents()).SingleOrDefault(a => a.Pid == target.ToolPid);
        if (agent == null || agent.SessionId != target.SessionId || agent.Name != target.AgentName ||
            !TerminalSlotProjection.PathKey(agent.Cwd).Equals(
                TerminalSlotProjection.PathKey(target.WorkingDirectory), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("실제 Claude 세션의 이름·대화·작업 폴더가 바뀌었습니다.");
        return agent;
    }

    internal static bool SameRepository(string root, string cwd)
    {
        var expected = GitCommonDirKey(root);
        var actual = GitCommonDirKey(cwd);
        // An unresolvable root gives false, and an unresolvable cwd gives null, which Equals also
        // rejects.
        return expected != null && expected.Equals(actual, StringComparison.OrdinalIgnoreCase);
    }

    public static bool HasHandoff(TerminalSlotCloseTarget target, string closeId)
    {
        try
        {
            var text = File.ReadAllText(Path.Combine(target.WorkingDirectory, target.Handoff));
            // Strips matching single or double quotes around simple "key: value" lines, so name:
            // "a" becomes name: a before the header is parsed.
            text = Regex.Replace(text,
                """^(\w+):[ \t]*(['"])(.*?)\2[ \t]*\r?$""", "$1: $3", RegexOptions.Multiline);
            var header = SessionRestore.ParseHeader(text, target.Handoff);
            // The first "\n---" ends the header; the text after those four characters must not be
            // blank. For "closeId: x\n---\nbody" the remainder is "\nbody", which passes.
            int end = text.IndexOf("\n---", StringComparison.Ordinal);
            return header?.CloseId == closeId &&
                header.Name == target.AgentName && Guid.TryParse(header.SessionId, out var sid) &&
                sid == Guid.Parse(target.SessionId) && end >= 0 &&
                !string.IsNullOrWhiteSpace(text[(end + 4)..]);
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads three files named by the slot id: a .debug file blocks closeout outright, while the
    /// .process identity and the psPid in .json must match the target. A missing .process or .json
    /// file makes File.ReadAllText throw. With tool false, the tool pid and start time are not
    /// checked.
    /// </summary>
    private static void VerifyMarker(TerminalSlotCloseTarget target, bool tool)
    {
        var marker = Path.Combine(IxronexTabService.TabsDir, target.Slot.Id);
        if (File.Exists(marker + ".debug"))
            throw new InvalidOperationException("RC 표식이 있는 세션은 자동 마감하지 않습니다.");
        var process = TerminalMonitorService.ParseProcessIdentity(File.ReadAllText(marker + ".process"));
        using var json = JsonDocument.Parse(File.ReadAllText(marker + ".json"));
        if (process == null || process.TerminalId != target.Slot.Id ||
            process.ShellPid != target.ShellPid || !SameStart(process.ShellStartedAt, target.ShellStart) ||
            json.RootElement.GetProperty("psPid").GetInt32() != target.ShellPid ||
            tool && (process.ToolPid != target.ToolPid || !SameStart(process.ToolStartedAt, target.ToolStart)))
            throw new InvalidOperationException("터미널 표식의 프로세스 세대가 달라졌습니다.");
        // Checking the start time as well as the pid keeps a reused pid from passing as the
        // original process.
        if (!Alive(target.ShellPid, target.ShellStart) || tool && !Alive(target.ToolPid, target.ToolStart))
            throw new InvalidOperationException("대상 프로세스가 더 이상 실행 중이지 않습니다.");
    }

    /// <summary>
    /// Start times match within less than 100 ms: 50 ms apart passes, 150 ms fails. A null first
    /// value never matches; the second is expected to be UTC already.
    /// </summary>
    private static bool SameStart(DateTime? a, DateTime b) =>
        a.HasValue && Math.Abs((a.Value.ToUniversalTime() - b).TotalMilliseconds) < 100;

    private static bool Alive(int pid, DateTime start)
    {
        // Only ArgumentException, thrown for an unknown pid, maps to false; other exceptions reach
        // the caller.
        try { using var p = Process.GetProcessById(pid); return !p.HasExited && SameStart(p.StartTime, start); }
        catch (ArgumentException) { return false; }
    }

    internal static string? GitCommonDirKey(string directory)
    {
        if (!Directory.Exists(directory)) return null;
        // --git-common-dir may print a relative path such as .git, so it is combined with the
        // directory before being normalised.
        var (ok, output) = GitService.RunGit(directory, "rev-parse --git-common-dir", null, 5000, true);
        if (!ok) return null;
        return TerminalSlotProjection.PathKey(Path.GetFullPath(Path.Combine(directory, output.Trim())));
    }

    /// <summary>
    /// Reading Handle in the constructor opens native handles at once, tying these Process objects
    /// to the processes alive at construction for the whole exit sequence.
    /// </summary>
    private sealed class NativeExitRuntime : ITerminalSlotExitRuntime, IDisposable
    {
        private readonly TerminalSlotCloseTarget target;
        private readonly CancellationToken token;
        private readonly Process _shell;
        private readonly Process _tool;
        /// <summary>
        /// Set only when the shell's exit input returned null; Delay uses it to decide whether to
        /// ping the tab.
        /// </summary>
        private bool _shellExitSent;
        public NativeExitRuntime(TerminalSlotCloseTarget target, CancellationToken token)
        {
            this.target = target; this.token = token;
            _shell = Process.GetProcessById(target.ShellPid);
            _tool = Process.GetProcessById(target.ToolPid);
            _ = _shell.Handle; _ = _tool.Handle;
        }
        public bool ToolAlive => !_tool.HasExited && SameStart(_tool.StartTime, target.ToolStart);
        public bool ShellAlive => !_shell.HasExited && SameStart(_shell.StartTime, target.ShellStart);
        public string? SendToolExit() => Win32Api.InjectConsoleInput(
            (uint)target.ToolPid, "/exit", true, token, () => { VerifyMarker(target, true); return null; });
        public string? SendShellExit()
        {
            token.ThrowIfCancellationRequested();
            // When the tool is gone but the shell lives, the tab gets "shutdown-server" and is
            // waited on synchronously before "exit" is typed.
            if (!ToolAlive && ShellAlive)
                IxronexTabService.SendToTabAsync(target.Slot.Id, "shutdown-server", 1200).GetAwaiter().GetResult();
            var result = Win32Api.InjectConsoleInput(
                (uint)target.ShellPid, "exit", true, token, VerifyShellExit);
            _shellExitSent = result == null;
            return result;
        }
        /// <summary>
        /// Returns a message to cancel the shell input, or null to allow it. Unlike VerifyMarker,
        /// it skips a marker file that is absent instead of failing.
        /// </summary>
        private string? VerifyShellExit()
        {
            if (!ShellAlive) return "원래 셸 프로세스가 더 이상 살아 있지 않습니다.";
            var marker = Path.Combine(IxronexTabService.TabsDir, target.Slot.Id);
            if (File.Exists(marker + ".json"))
            {
                using var json = JsonDocument.Parse(File.ReadAllText(marker + ".json"));
                if (json.RootElement.GetProperty("psPid").GetInt32() != target.ShellPid)
                    return "다른 셸의 표식으로 바뀌었습니다.";
            }
            if (File.Exists(marker + ".process"))
            {
                var p = TerminalMonitorService.ParseProcessIdentity(File.ReadAllText(marker + ".process"));
                if (p?.TerminalId != target.Slot.Id || p.ShellPid != target.ShellPid ||
                    !SameStart(p.ShellStartedAt, target.ShellStart))
                    return "셸 표식의 실행 세대가 바뀌었습니다.";
            }
            var map = Win32Api.BuildProcessMap();
            if (!map.ContainsKey(target.ShellPid))
                return "셸 생존·자식 프로세스를 확인하지 못했습니다.";
            // Builds the descendant set of the shell and tool from map entries taken as child to
            // parent, repeating until a pass adds nothing. Example: shell 10, child 20 of 10,
            // grandchild 30 of 20 yields {10, tool, 20, 30}.
            var descendants = new HashSet<int> { target.ShellPid, target.ToolPid };
            bool grew;
            do
            {
                grew = false;
                foreach (var child in map)
                    if (descendants.Contains(child.Value) && descendants.Add(child.Key)) grew = true;
            } while (grew);
            // Any live pid in that set other than the shell, the tool itself included, keeps the
            // shell open.
            if (map.Keys.Any(pid => pid != target.ShellPid && descendants.Contains(pid)))
                return "셸 아래 다른 프로세스가 실행 중이어서 셸을 남겼습니다.";
            return null;
        }
        public async Task Delay(CancellationToken token)
        {
            // Once the shell's exit has been sent and the shell is still alive, the tab is pinged
            // before the fixed 500 ms wait.
            if (_shellExitSent && ShellAlive)
                await IxronexTabService.SendToTabAsync(target.Slot.Id, "ping", 200).WaitAsync(token);
            await Task.Delay(500, token);
        }
        public void Dispose() { _tool.Dispose(); _shell.Dispose(); }
    }
}

/// <summary>Reusable bounded postcondition polling for console input owned by Ixronex.</summary>
public static class TerminalSlotConsoleExit
{
    /// <summary>
    /// Runs in a set order: confirm both processes, send the tool's exit, poll until the tool is
    /// gone, pause once more, then send the shell's exit and poll again. Each poll is capped at 60
    /// Delay calls, about 30 seconds with the native runtime's 500 ms wait. Null means both
    /// processes ended.
    /// </summary>
    public static async Task<string?> RunAsync(ITerminalSlotExitRuntime runtime, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!runtime.ToolAlive || !runtime.ShellAlive)
            return "종료 전 프로세스 신원을 확인하지 못했습니다.";
        var result = runtime.SendToolExit();
        if (result != null) return result;
        for (int i = 0; i < 60 && runtime.ToolAlive; i++) await runtime.Delay(token);
        // If the tool outlives its polling, the shell is never touched.
        if (runtime.ToolAlive) return "Claude 종료를 확인하지 못해 셸을 남겼습니다.";
        await runtime.Delay(token);
        token.ThrowIfCancellationRequested();
        // A shell that has already exited needs no exit input.
        if (runtime.ShellAlive)
        {
            result = runtime.SendShellExit();
            if (result != null) return result;
            for (int i = 0; i < 60 && runtime.ShellAlive; i++) await runtime.Delay(token);
        }
        return runtime.ToolAlive || runtime.ShellAlive ? "Claude·셸의 실제 종료를 확인하지 못했습니다." : null;
    }
}
