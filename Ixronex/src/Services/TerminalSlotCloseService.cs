/*
 * Runs automatic close-out of Claude terminal sessions. RunAsync validates a request, rechecks
 * each session's fingerprint and sends a documentation prompt. It then polls readiness and exits
 * each session once it reports ready. Progress is recorded in the slot store through BeginClose,
 * CloseProgress, PrepareCloseExit, CompleteClose and FailClose, while the _active map lets Cancel
 * and IsActive reach a run in progress. Repo groups run concurrently, at most three at a time; in
 * manager mode only one manager per repo gets a prompt naming its peers, and it is exited only
 * after all peers are done.
 */
namespace Ixronex.Services;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Ixronex.Models;

/// <summary>옥희 AK 세션 자동 마감 진행 조정자. 진행 종류는 Claude 세션뿐이고, 문서화 확인·지시 입력·종료는 기존 옥희 API로 수행한다.</summary>
public sealed class TerminalSlotCloseService
{
    /// <summary>
    /// Holds one service per AllTerminalStore instance without keeping the store alive; the entry
    /// goes away once the store is collected.
    /// </summary>
    static readonly ConditionalWeakTable<AllTerminalStore, TerminalSlotCloseService> Services = [];

    /// <summary>
    /// GetValue creates the service on first use for a store and returns the same instance
    /// afterwards.
    /// </summary>
    public static TerminalSlotCloseService For(AllTerminalStore source)
        => Services.GetValue(source, static s => new TerminalSlotCloseService(TerminalSlotStore.Shared, new TerminalSlotCloseBackend(TerminalSlotStore.Shared, s)));

    readonly TerminalSlotStore _slots;
    readonly ITerminalSlotCloseBackend _backend;
    readonly TimeSpan _poll, _timeout;
    /// <summary>
    /// Maps a slot id to its per-target cancellation source and a group key. The key is
    /// closeId:RepoGroup in manager mode or closeId:slotId otherwise, so Cancel can widen to the
    /// whole repo group only when a manager speaks for it.
    /// </summary>
    readonly ConcurrentDictionary<string, (CancellationTokenSource Cancel, string Group)> _active = new();

    public bool IsActive(string id) => _active.ContainsKey(id);

    public TerminalSlotCloseService(TerminalSlotStore slots, ITerminalSlotCloseBackend backend,
        TimeSpan? poll = null, TimeSpan? timeout = null)
    {
        _slots = slots;
        _backend = backend;
        // Defaults are a 3-second poll interval and a 30-minute overall deadline for one RunAsync
        // call.
        _poll = poll ?? TimeSpan.FromSeconds(3);
        _timeout = timeout ?? TimeSpan.FromMinutes(30);
    }

    /// <summary>
    /// Ids not present in the current slot list are dropped silently, so the preview can hold fewer
    /// entries than were asked for.
    /// </summary>
    public Task<IReadOnlyList<TerminalSlotClosePreview>> PreviewAsync(
        IReadOnlyCollection<string> ids, CancellationToken token = default)
        => _backend.PreviewAsync(_slots.Current.Where(s => ids.Contains(s.Id)).ToArray(), token);

    public void Cancel(IReadOnlyCollection<string> ids)
    {
        // Only ids that are still active contribute a group. Ids that already finished or are
        // unknown cancel nothing.
        var groups = _active.Where(kv => ids.Contains(kv.Key)).Select(kv => kv.Value.Group)
            .ToHashSet();
        foreach (var value in _active.Values.Where(v => groups.Contains(v.Group)))
            try { value.Cancel.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>마감 실행. 반환 Task는 요청된 종료까지의 진행과 재확인을 포함한다.</summary>
    public async Task RunAsync(TerminalSlotCloseRequest request, CancellationToken token = default)
    {
        Validate(request);
        // Nothing is reserved until every fingerprint matches. A slot that vanished from the store
        // yields a null current and fails the comparison too.
        var preview = await PreviewAsync(request.Targets.Select(t => t.Slot.Id).ToArray(), token);
        foreach (var old in request.Targets)
        {
            var current = preview.SingleOrDefault(t => t.Slot.Id == old.Slot.Id);
            if (current?.Target?.Fingerprint != old.Fingerprint)
                throw new InvalidOperationException($"선택 이후 세션 신원이 바뀌었습니다. 다시 확인해 주세요: {old.Slot.Name}");
        }

        // Built from the local timestamp to milliseconds plus the first 8 hex digits of a new
        // Guid. It tags every store update and the prompt, so a later run cannot be confused with
        // this one.
        var closeId = DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8];
        // The deadline fires on caller cancellation or after _timeout. Each per-target source
        // below is linked to it, so either one cancels every target, while Cancel can stop single
        // targets.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(_timeout);
        var cancel = request.Targets.ToDictionary(t => t.Slot.Id,
            _ => CancellationTokenSource.CreateLinkedTokenSource(deadline.Token));
        // The finally block may touch store state only after BeginClose succeeded; if BeginClose
        // throws, no target was ever reserved.
        var reserved = false;
        // Caps concurrent repo groups at three; further groups wait on the deadline token.
        using var repoGate = new SemaphoreSlim(3);
        try
        {
            _slots.BeginClose(request.Targets, closeId, request.ViaManager ? request.Managers : null);
            reserved = true;
            foreach (var target in request.Targets)
                _active[target.Slot.Id] = (cancel[target.Slot.Id],
                    request.ViaManager ? closeId + ":" + target.RepoGroup : closeId + ":" + target.Slot.Id);
            // 레포별 작업은 서로 독립이다. 레포 하나의 문서화 대기나 오류가 다른 레포를 멈추지 않음.
            await Task.WhenAll(request.Targets.GroupBy(t => t.RepoGroup).Select(async group =>
            {
                // WaitAsync can throw on cancellation before acquiring, so Release runs only if
                // the wait succeeded.
                var entered = false;
                try
                {
                    await repoGate.WaitAsync(deadline.Token);
                    entered = true;
                    await FinishRepoAsync(group.ToArray());
                }
                catch (Exception e)
                {
                    // Only targets still active are marked, so ones already completed or failed
                    // keep their recorded phase.
                    foreach (var target in group.Where(t => _active.ContainsKey(t.Slot.Id)))
                        Fail(target, e is OperationCanceledException
                            ? TerminalSlotClosePhase.Canceled
                            : TerminalSlotClosePhase.Failed,
                            e is OperationCanceledException
                                ? "마감 중단 — 이미 전달된 요청은 취소되지 않습니다."
                                : e.Message);
                }
                finally
                {
                    if (entered) repoGate.Release();
                }
            }));
        }
        finally
        {
            foreach (var target in request.Targets)
            {
                // Whatever is still in _active here neither completed nor failed. TryRemove claims
                // it so that FailClose runs once per leftover target, and any store error is
                // logged without hiding the others.
                if (reserved && _active.TryRemove(target.Slot.Id, out _))
                {
                    try
                    {
                        _slots.FailClose(target.Slot.Id, closeId,
                            TerminalSlotClosePhase.Failed, "마감 작업이 종료되어 세션을 남겼습니다.");
                    }
                    catch (Exception e)
                    {
                        LogService.Error("TerminalSlots.Close", e);
                    }
                }
                // Disposed for every target, even when not reserved, since all sources were
                // created before BeginClose.
                cancel[target.Slot.Id].Dispose();
            }
        }

        async Task FinishRepoAsync(IReadOnlyList<TerminalSlotCloseTarget> targets)
        {
            // Validate guarantees exactly one manager per repo group, so Single does not throw
            // here.
            var manager = request.ViaManager
                ? targets.Single(t => request.Managers.Contains(t.Slot.Id))
                : null;
            // 각 입력마다 보내는 입력을 따로 런타임 준비 안에 넣는다. 첫 터미널이
            // 느려도 나머지 관리자를 굶기지 않기 위해 클릭 전체가 아니라 입력 하나씩 포기한다.
            foreach (var target in manager is null ? targets : [manager])
            {
                var requestCancel = cancel[target.Slot.Id].Token;
                // A target cancelled before its turn is skipped here and is dropped with Canceled
                // by the first polling pass.
                if (requestCancel.IsCancellationRequested) continue;
                try
                {
                    var sendError = await _backend.SendAsync(target,
                        BuildPrompt(request, targets, target, closeId), requestCancel);
                    // The backend reports an error as a string; it is turned into an exception so
                    // the catch below treats it like a thrown failure.
                    if (sendError is not null) throw new InvalidOperationException(sendError);
                }
                catch (Exception e)
                {
                    // 이 입력만 실패 처리. 런타임 준비가 한 번 실패해도 같은 대상을 아래 폴링의
                    // 재전송 경로로 넘기면 1회 기회가 영구히 소진될 수 있어 완전히 끝낸다.
                    foreach (var failed in manager is null ? new[] { target } : targets)
                        Fail(failed, e is OperationCanceledException
                            ? TerminalSlotClosePhase.Canceled : TerminalSlotClosePhase.Failed, e.Message);
                    // In manager mode a failed send fails the whole group, because no peer will
                    // receive instructions without the manager.
                    continue;
                }
            }

            // Only targets that survived sending are polled.
            var pendingTargets = targets.Where(t => _active.ContainsKey(t.Slot.Id)).ToList();
            while (pendingTargets.Count > 0)
            {
                foreach (var target in pendingTargets.Where(t => cancel[t.Slot.Id].IsCancellationRequested).ToArray())
                {
                    Fail(target, TerminalSlotClosePhase.Canceled,
                        "중단됨 — 이미 보낸 문서화 요청은 취소되지 않습니다.");
                    pendingTargets.Remove(target);
                }
                if (pendingTargets.Count == 0) break;
                // Readiness is checked with the shared deadline token, not per-target tokens, so
                // one cancelled target does not abort the check for the others.
                var checks = await _backend.CheckAsync(pendingTargets, manager,
                    closeId, deadline.Token);
                var ready = new List<TerminalSlotCloseTarget>();
                foreach (var target in pendingTargets.ToArray())
                {
                    // A missing result counts as not ready and not fatal, so the target keeps
                    // waiting until the next poll or the deadline.
                    var status = checks.GetValueOrDefault(target.Slot.Id)
                        ?? new TerminalSlotCloseReadiness(false, false, "확인 결과 없음", false);
                    if (status.Fatal)
                    {
                        Fail(target, TerminalSlotClosePhase.Failed, status.Detail);
                        pendingTargets.Remove(target);
                        continue;
                    }
                    _slots.CloseProgress(target.Slot.Id, closeId,
                        status.Ready ? TerminalSlotClosePhase.Ready : TerminalSlotClosePhase.Waiting,
                        status.Detail, status.Documented);
                    // The manager is excluded here; it exits only through the peer check below.
                    if (status.Ready && target != manager) ready.Add(target);
                }
                await Task.WhenAll(ready.Select(ExitAsync));
                // Drops targets that exited or failed during ExitAsync; targets that failed the
                // recheck stay active and are polled again.
                pendingTargets.RemoveAll(t => !_active.ContainsKey(t.Slot.Id));

                if (manager is not null && pendingTargets.Contains(manager))
                {
                    // Single throws if a peer slot left the store, which reaches the group catch
                    // and fails the remaining targets.
                    var peers = targets.Where(t => t != manager)
                        .Select(t => _slots.Current.Single(s => s.Id == t.Slot.Id)).ToArray();
                    // Any failed or cancelled peer means the manager's job cannot finish, so it is
                    // failed and left open rather than exited.
                    if (peers.Any(s => s.ClosePhase is TerminalSlotClosePhase.Failed
                        or TerminalSlotClosePhase.Canceled))
                    {
                        Fail(manager, TerminalSlotClosePhase.Failed, "동료 마감이 끝나지 않아 관리 세션을 남겼습니다.");
                        pendingTargets.Remove(manager);
                    }
                    else if (peers.All(s => s.ClosePhase == TerminalSlotClosePhase.Done))
                    {
                        // With no peers, All is true on an empty set, so a lone manager exits as
                        // soon as it reports ready.
                        var managerReady = checks.GetValueOrDefault(manager.Slot.Id);
                        if (managerReady?.Ready == true)
                        {
                            await ExitAsync(manager);
                            if (!_active.ContainsKey(manager.Slot.Id))
                                pendingTargets.Remove(manager);
                        }
                    }
                }
                // A deadline hit during the delay throws OperationCanceledException, which the
                // group catch records as Canceled.
                if (pendingTargets.Count > 0) await Task.Delay(_poll, deadline.Token);
            }
        }

        async Task ExitAsync(TerminalSlotCloseTarget target)
        {
            // Skips targets already failed or completed by another path.
            if (!_active.ContainsKey(target.Slot.Id)) return;
            var ct = cancel[target.Slot.Id].Token;
            try
            {
                ct.ThrowIfCancellationRequested();
                var manager = request.ViaManager
                    ? request.Targets.Single(t => t.RepoGroup == target.RepoGroup && request.Managers.Contains(t.Slot.Id))
                    : null;
                // A fresh check right before exiting, so a session that stopped being ready since
                // the poll is not closed.
                var final = (await _backend.CheckAsync([target], manager, closeId, ct))
                    .GetValueOrDefault(target.Slot.Id);
                // Not ready stays Waiting and remains active; the polling loop retries it.
                if (final?.Ready != true)
                {
                    _slots.CloseProgress(target.Slot.Id, closeId, TerminalSlotClosePhase.Waiting,
                        final?.Detail ?? "재확인 대기", final?.Documented ?? false);
                    return;
                }
                _slots.PrepareCloseExit(target.Slot.Id, closeId);
                var error = await _backend.ExitAsync(target, ct);
                if (error is not null) { Fail(target, TerminalSlotClosePhase.Failed, error); return; }
                // The slot leaves _active only after the store records completion.
                _slots.CompleteClose(target.Slot.Id, closeId);
                _active.TryRemove(target.Slot.Id, out _);
            }
            catch (Exception e)
            {
                Fail(target, e is OperationCanceledException
                    ? TerminalSlotClosePhase.Canceled : TerminalSlotClosePhase.Failed,
                    e is OperationCanceledException
                        ? "종료 중단 — 이미 보낸 입력은 되돌리지 않습니다." : e.Message);
            }
        }

        void Fail(TerminalSlotCloseTarget target, TerminalSlotClosePhase phase, string message)
        {
            // The finally removes the target from _active even if the store update throws; that
            // exception still reaches the caller.
            try { _slots.FailClose(target.Slot.Id, closeId, phase, message); }
            finally { _active.TryRemove(target.Slot.Id, out _); }
        }
    }

    public static void Validate(TerminalSlotCloseRequest request)
    {
        // Rejects an empty request and duplicate slot ids. For example, three targets sharing two
        // ids give a distinct count of 2 against 3.
        if (request.Targets.Count == 0 || request.Targets.Select(t => t.Slot.Id).Distinct().Count() != request.Targets.Count)
            throw new InvalidOperationException("마감할 서로 다른 자리를 선택해 주세요.");
        if (request.Targets.Any(t => t.Slot.Kind != TerminalSlotKind.Claude))
            throw new InvalidOperationException("자동 마감은 Claude만 지원합니다.");
        // Both templates must be filled in, although a run uses only one of them.
        if (string.IsNullOrWhiteSpace(request.EachTemplate) || string.IsNullOrWhiteSpace(request.ManagerTemplate))
            throw new InvalidOperationException("마감 문구를 입력해 주세요.");
        if (request.ViaManager)
            foreach (var group in request.Targets.GroupBy(t => t.RepoGroup))
            {
                // In manager mode each repo group needs exactly one selected manager; none or two
                // both fail.
                var managers = group.Count(t => request.Managers.Contains(t.Slot.Id));
                if (managers != 1) throw new InvalidOperationException("레포마다 선택된 관리 세션 하나를 지정해 주세요.");
                // Agent names must differ ignoring case within a group. For example, Alpha and
                // alpha together are rejected, since the manager prompt addresses peers by name.
                var names = group.Select(t => t.AgentName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                if (names != group.Count()) throw new InvalidOperationException("동명 세션은 각자 마감 방식으로 처리해 주세요.");
            }
    }

    public static string BuildPrompt(TerminalSlotCloseRequest request,
        IReadOnlyList<TerminalSlotCloseTarget> group, TerminalSlotCloseTarget target, string closeId)
    {
        var viaManager = request.ViaManager;
        // Peers are listed only in manager mode; an individually closed session is told about
        // itself alone.
        var peers = viaManager ? group.Where(t => t != target).ToArray() : [];
        // The default handoff path for the agent is replaced with the target's own Handoff. The
        // generic session-name path is replaced with text pointing to the per-target list appended
        // below.
        var prompt = SessionCloseout.BuildPrompt(viaManager ? request.ManagerTemplate : request.EachTemplate,
            target.AgentName, closeId, viaManager ? "manager" : "session", viaManager ? target.AgentName : "없음",
            peers.Select(t => t.AgentName).ToArray(), target.SessionId,
            peers.Select(t => t.SessionId).ToArray(), target.CustomName,
            peers.Select(t => t.CustomName).ToArray())
            .Replace(SessionCloseout.HandoffPath(target.AgentName), target.Handoff, StringComparison.Ordinal)
            .Replace("docs/handoff/sessions/<자기 세션 이름>.md", "아래 대상별로 지정한 인계 경로",
                StringComparison.Ordinal);
        // Lists the whole group in manager mode or only the target otherwise, joined with " / ".
        // Each entry gives handoff path, session id, custom-name flag, role, manager and working
        // folder.
        var paths = string.Join(" / ", (viaManager ? group : new[] { target }).Select(t =>
            $"「{t.AgentName}」: {t.Handoff}, sessionId: {t.SessionId}, " +
            $"customName: {(t.CustomName ? "yes" : "no")}, " +
            $"role: {(viaManager ? (t == target ? "manager" : "peer") : "session")}, " +
            $"manager: {(viaManager ? target.AgentName : "없음")}, 작업 폴더: {t.WorkingDirectory}"));
        // Adds the closeId, required front-matter fields and the reply phrase the session must
        // give. It also states that ending the session is left to the app.
        return SessionCloseout.OneLine(prompt +
            " 반드시 이 인계 경로를 사용하고 YAML 머리말 name, sessionId, customName, closeId: " + closeId +
            " 및 branch, worktree를 기록해. 대상별 경로: " + paths +
            (viaManager ? " 선택한 동료에게만 같은 마감 번호와 각 경로를 전달해." : "") +
            " 작업 내용·남은 일·재개 방법을 본문에 기록하고 끝나면 「마감 완료」라고 답해. 세션 종료는 옥희가 한다.");
    }
}
