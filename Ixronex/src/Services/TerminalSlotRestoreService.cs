/*
 * Decides whether saved terminal slots can be reopened, either by resuming their earlier Claude
 * conversation or by starting a new one from a handoff document, and then launches them.
 * PreviewAsync asks the inspector for evidence about each slot: directory, branch, transcript,
 * handoff header and desktop. It combines that with slot state to give a reason each mode is
 * blocked. RunAsync reorders the reviewed previews, runs PreviewAsync again for each slot, and
 * refuses to launch if anything changed since review. The inspector does its file and git work on
 * a thread-pool task and turns per-slot check failures into an Issue message.
 */
namespace Ixronex.Services;

using Ixronex.Models;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public sealed record TerminalSlotRestorePreview(Ixronex.Models.TerminalSlot Slot, string? RepoPath, TerminalSlotRestoreEvidence Evidence, bool CanResume, bool CanHandoff, string? ResumeReason, string? HandoffReason);
public sealed record TerminalSlotRestoreResult(string Id, bool Success, string Detail);
public sealed class TerminalSlotRestoreService
{
    /// <summary>
    /// Keyed weakly by store instance, so each AllTerminalStore gets one service and the entry is
    /// released when the store is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<AllTerminalStore, TerminalSlotRestoreService> Services = new();
    private readonly TerminalSlotStore _slots; private readonly AllTerminalStore _source; private readonly ITerminalSlotRestoreInspector _inspector; private readonly Func<ITerminalSlotLaunchBackend> _backend;
    public TerminalSlotRestoreService(TerminalSlotStore slots, AllTerminalStore source, ITerminalSlotRestoreInspector inspector, Func<ITerminalSlotLaunchBackend> backend) { _slots = slots; _source = source; _inspector = inspector; _backend = backend; }
    /// <summary>
    /// The factory runs only on the first call for a given store; later calls return the cached
    /// service.
    /// </summary>
    public static TerminalSlotRestoreService For(AllTerminalStore source) => Services.GetValue(source, s => new(TerminalSlotStore.Shared, s, new TerminalSlotRestoreInspector(), () => new TerminalSlotLaunchBackend(null)));
    /// <summary>복원 대상 식별 키. 실제 변경 전 탭리스트의 응답 복원과 동일하게 외부 진입 파라미터(-Desktop/-Repo/-Resume/-Handoff*)나 프로세스/트랜스크립트 증거를 항목에 넣지 않는다. HasCustomName을 포함해 머리말·기본 empty_title 사이 의미 변경을 구분한다.</summary>
    public static string DefinitionKey(TerminalSlot s) => string.Join('\u001F', s.Id, s.RepoIdentity, s.Name, s.HasCustomName, s.Kind, s.WorkingDirectoryRelative, s.WorktreeBranch, s.DesktopId, s.WindowGroup, s.ClaudeSessionId, s.HandoffPath, s.HandoffSessionId);
    public async Task<IReadOnlyList<TerminalSlotRestorePreview>> PreviewAsync(IEnumerable<string> ids, CancellationToken token = default)
    {
        // Duplicate ids collapse and unknown ids are dropped; results follow the order of
        // _slots.Current, not the order of ids.
        var wanted = ids.ToHashSet(); var slots = _slots.Current.Where(s => wanted.Contains(s.Id)).ToArray();
        var inputs = slots.Select(s => (s, _slots.ResolveRepoPath(s))).ToArray();
        var evidence = await _inspector.ReadAsync(inputs, token);
        return inputs.Select(item =>
        {
            // A slot with no evidence entry gets an Issue message, no transcript and no handoff,
            // so both modes end up blocked.
            var s = item.s; var e = evidence.GetValueOrDefault(s.Id) ?? new(null, null, false, null, "복원 환경을 확인하지 못했습니다.", null);
            // The first matching condition wins. blocked is null only when the store is writable,
            // the kind is Claude, no operation is pending, nothing is running, the process is
            // known dead and the inspector reported no Issue.
            var blocked = !_slots.CanWrite ? _slots.Error ?? "자리 저장을 사용할 수 없습니다."
                : s.Kind != TerminalSlotKind.Claude ? (s.Kind == TerminalSlotKind.ClaudeRc ? "RC는 정확한 대화 재개를 지원하지 않습니다. 새 대화로 열기를 사용하세요." : "이 종류는 정확한 복원을 아직 지원하지 않습니다.")
                : s.LaunchAttemptId != null || s.CloseOperationId != null ? "이미 처리 중인 자리입니다."
                : s.State is TerminalSlotState.Starting or TerminalSlotState.Creating or TerminalSlotState.Attached or TerminalSlotState.Detached or TerminalSlotState.Closing || _source.Current.Any(t => t.TabId == s.Id && t.IsRunning) && !(s.State == TerminalSlotState.Stopped && _slots.ProcessEvidence(s) == SlotProcessEvidence.Dead) ? "실행 중이거나 생존 확인 중입니다. 추가 생성하지 않습니다." : _slots.ProcessEvidence(s) == SlotProcessEvidence.Dead ? e.Issue : "이전 프로세스의 종료를 확인하지 못했습니다.";
            // Resume also needs a GUID session id and a transcript file found on this machine.
            var resumeBlocked = blocked ?? (Guid.TryParse(s.ClaudeSessionId, out _) && e.HasTranscript == true ? null : "이 PC에 대화 기록이 없습니다. 인계 문서로 시작하거나 새 대화로 열어 주세요.");
            // Handoff needs only a parsed handoff header on top of the shared checks.
            var handoffBlocked = blocked ?? (e.Handoff == null ? "이 자리와 연결된 인계 문서를 확인하지 못했습니다." : null);
            return new TerminalSlotRestorePreview(s, item.Item2, e, resumeBlocked == null, handoffBlocked == null, resumeBlocked, handoffBlocked);
        }).ToArray();
    }
    /// <summary>
    /// Returns one result per attempted slot. Slots skipped after cancellation, or after the store
    /// stops being writable, get no result.
    /// </summary>
    public async Task<IReadOnlyList<TerminalSlotRestoreResult>> RunAsync(IReadOnlyList<TerminalSlotRestorePreview> reviewed, TerminalSlotStartMode mode, Action<TerminalSlotRestoreResult>? progress = null, CancellationToken token = default)
    {
        if (mode is not (TerminalSlotStartMode.Resume or TerminalSlotStartMode.Handoff)) throw new ArgumentException("복원 방식을 선택해 주세요.");
        // Two previews for the same slot would launch it twice.
        if (reviewed.Select(p => p.Slot.Id).Distinct().Count() != reviewed.Count) throw new ArgumentException("중복된 자리가 선택되었습니다.");
        var results = new List<TerminalSlotRestoreResult>();
        var restored = new List<SessionRestore.HandoffEntry>();
        // 관리 세션은 동료 인계 문서가 먼저 확인되도록 마지막에 시작하고, 나머지는 생성된 순서(Order)로 연다.
        foreach (var old in reviewed.OrderBy(p => p.Slot.CloseManagerId == p.Slot.Id || (p.Evidence.Handoff?.IsManager ?? false) || SessionCloseout.LooksLikeManager(p.Slot.Name) ? 1 : 0).ThenBy(p => p.Slot.Order))
        {
            // Cancellation ends the loop without adding a result for the current or remaining
            // slots.
            if (token.IsCancellationRequested) break;
            try
            {
                // Re-checks the slot now, because state may have changed since the user reviewed
                // the preview.
                var freshList = await PreviewAsync(new[] { old.Slot.Id }, token);
                var fresh = freshList.SingleOrDefault() ?? throw new InvalidOperationException("자리가 제거되었습니다.");
                // Any difference from the reviewed preview aborts this slot only; the loop
                // continues with the next one.
                if (DefinitionKey(fresh.Slot) != DefinitionKey(old.Slot) || fresh.Evidence.Directory != old.Evidence.Directory || fresh.Evidence.Branch != old.Evidence.Branch || fresh.Evidence.Handoff != old.Evidence.Handoff)
                    throw new InvalidOperationException("검토 이후 설정·작업 폴더·브랜치·인계 문서 머리말이 바뀌었습니다. 다시 확인해 주세요.");
                if (!(mode == TerminalSlotStartMode.Resume ? fresh.CanResume : fresh.CanHandoff)) throw new InvalidOperationException(mode == TerminalSlotStartMode.Resume ? fresh.ResumeReason : fresh.HandoffReason);
                // Resume reattaches to the stored session id; handoff always starts under a newly
                // generated id.
                var resumeId = mode == TerminalSlotStartMode.Resume ? fresh.Slot.ClaudeSessionId! : Guid.NewGuid().ToString();
                string? prompt = null;
                if (mode == TerminalSlotStartMode.Handoff && fresh.Evidence.Handoff is { } h)
                {
                    // Peers are handoff entries already launched successfully in this run that
                    // also appear in a reviewed preview with the same repo path. Because managers
                    // are ordered last, the manager sees them.
                    var peers = restored.Where(e => reviewed.Any(p => p.RepoPath == fresh.RepoPath && p.Evidence.Handoff == e)).ToArray();
                    prompt = SessionCloseout.OneLine(SessionRestore.Marker(h.CloseId ?? "handoff") + " 인계 문서 " + h.RelativePath + "를 읽고 작업 내용·남은 일을 파악해. 대화 기록을 복원한 것이 아니라 인계 문서로 시작한 새 대화다. 브랜치·폴더를 자동 변경하지 말고 차이가 있으면 먼저 알려줘. " + (h.IsManager ? "관리 세션이다. 먼저 생성 확인된 동료 인계 문서: " + string.Join(", ", peers.Select(p => p.RelativePath)) : ""));
                }
                // In handoff mode the session id comes from the document header; in resume mode it
                // keeps the slot's own value.
                var options = new TerminalSlotStartOptions(mode, resumeId, prompt, fresh.Slot) { VerifiedBranch = fresh.Evidence.Branch, HandoffSessionId = mode == TerminalSlotStartMode.Handoff ? fresh.Evidence.Handoff?.SessionId : fresh.Slot.HandoffSessionId };
                // Each slot gets a new launcher and a new backend from the factory.
                var launch = await new TerminalSlotLauncher(_slots, _source, _backend()).OpenAsync(fresh.Slot.Id, false, token, options);
                var result = new TerminalSlotRestoreResult(fresh.Slot.Id, launch.Activated, launch.Activated ? mode == TerminalSlotStartMode.Resume ? "기존 대화 ID 연결 확인 완료" : "인계 문서로 새 대화 시작 확인 완료" : launch.Reason);
                // Only successful handoff launches are offered as peers to later manager sessions.
                if (result.Success && mode == TerminalSlotStartMode.Handoff && fresh.Evidence.Handoff != null) restored.Add(fresh.Evidence.Handoff);
                results.Add(result);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { results.Add(new(old.Slot.Id, false, ex.Message)); }
            // Reports every added result, including failures. The cancel catch breaks before this
            // line, so it never re-reports an earlier result.
            progress?.Invoke(results[^1]);
            // A store that became unwritable during a launch stops the run, since later slots
            // could not be saved.
            if (!_slots.CanWrite) break;
        }
        return results;
    }
}
public sealed class TerminalSlotRestoreInspector : ITerminalSlotRestoreInspector
{
    public Task<IReadOnlyDictionary<string, TerminalSlotRestoreEvidence>> ReadAsync(IReadOnlyList<(TerminalSlot Slot, string? Repo)> targets, CancellationToken token)
    {
        // Desktops are read once on the calling thread. Unnamed ones are labelled by position: the
        // third becomes "데스크탑 3".
        var desktops = new VirtualDesktopService().GetAllDesktops().Select((d, i) => (d.Id, d.Name ?? $"데스크탑 {i + 1}")).ToDictionary(d => d.Id, d => d.Item2);
        return Task.Run<IReadOnlyDictionary<string, TerminalSlotRestoreEvidence>>(() =>
        {
            // Running agents are listed once and shared by all targets.
            var agents = SessionCloseout.ListRunningAgents();
            return targets.ToDictionary(t => t.Slot.Id, t =>
            {
                // This check sits outside the try, so cancellation propagates instead of becoming
                // an Issue.
                token.ThrowIfCancellationRequested(); string? d = null, br = null;
                // The checks run in order and the first failure becomes the Issue. A non-GUID
                // DesktopId throws in Guid.Parse and is reported the same way. A detached HEAD
                // makes symbolic-ref fail, which leaves br null and throws.
                try { if (t.Repo == null) throw new InvalidOperationException("레포 경로 연결을 먼저 확인해 주세요."); d = TerminalSlotLauncher.ResolveDirectory(t.Slot, t.Repo); if (!desktops.ContainsKey(Guid.Parse(t.Slot.DesktopId))) throw new InvalidOperationException("대상 데스크탑이 없어졌습니다. 자리 설정에서 대체 데스크탑을 선택해 주세요."); if (!TerminalSlotCloseBackend.SameRepository(t.Repo, d)) throw new InvalidOperationException("작업 폴더가 같은 레포의 worktree인지 확인하지 못했습니다. 자리 설정에서 확인해 주세요."); var (ok, output) = GitService.RunGit(d, "symbolic-ref --short HEAD", timeoutMs: 5000); br = ok ? output.Trim() : null; if (br == null || t.Slot.WorktreeBranch != null && t.Slot.WorktreeBranch != br) throw new InvalidOperationException($"브랜치 확인 필요: 저장 {t.Slot.WorktreeBranch ?? "미확인"} / 현재 {br ?? "detached·미확인"}. 자리 설정을 확인해 주세요."); if (agents.Any(a => a.SessionId.Equals(t.Slot.ClaudeSessionId, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("이 대화가 다른 터미널에서 실행 중입니다. 중복 재개하지 않습니다."); // 외부에서 실행 중인 에이전트면 중복 재개 차단 (목록 없으면 통과)
                    // The transcript counts only if the lookup returns a path that exists. A null
                    // Issue means every check passed.
                    var transcript = Guid.TryParse(t.Slot.ClaudeSessionId, out _) ? SessionCloseout.FindTranscript(t.Slot.ClaudeSessionId!) : null; return new TerminalSlotRestoreEvidence(d, br, transcript is { } p && File.Exists(p), ReadHandoff(t.Slot, d), null, desktops.GetValueOrDefault(Guid.Parse(t.Slot.DesktopId))); }
                catch (Exception ex) { return new TerminalSlotRestoreEvidence(d, br, false, null, ex.Message); }
            });
        }, token);
    }
    /// <summary>
    /// Returns null on any failure, so a bad or missing document just disables the handoff mode.
    /// </summary>
    public static SessionRestore.HandoffEntry? ReadHandoff(TerminalSlot slot, string directory)
    {
        try
        {
            // Only relative paths under docs/handoff/sessions/ with no ".." segment are read.
            // Backslashes are normalized first, so Windows-style paths pass the same test.
            var rel = slot.HandoffPath ?? ""; rel = rel.Replace('\\', '/'); if (!rel.StartsWith("docs/handoff/sessions/", StringComparison.Ordinal) || rel.Split('/').Contains("..") || Path.IsPathRooted(rel)) return null;
            // Strips matching quotes around single-line header values: `close_id: "abc"` becomes
            // `close_id: abc` before parsing.
            var text = File.ReadAllText(Path.Combine(directory, rel)); text = Regex.Replace(text, @"(?m)^(\w+):[ \t]*(['""])(.*?)\2[ \t]*\r?$", "$1: $3");
            // close is the first newline followed by "---", taken as the end of the header.
            var entry = SessionRestore.ParseHeader(text, rel); var close = text.IndexOf("\n---", StringComparison.Ordinal);
            // The entry is rejected without a close id, without a closing delimiter, or with a
            // blank body after it. When the slot has a GUID session id, the header's session id
            // must parse to the same GUID.
            return entry == null || string.IsNullOrWhiteSpace(entry.CloseId) || close < 0 || string.IsNullOrWhiteSpace(text[(close + 4)..]) || (Guid.TryParse(slot.HandoffSessionId ?? slot.ClaudeSessionId, out var id) && (!Guid.TryParse(entry.SessionId, out var hid) || hid != id)) ? null : entry;
        }
        catch { return null; }
    }
}
