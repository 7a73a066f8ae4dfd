namespace Ixronex.Services;

/// <summary>
/// 진행 화면 상태. 스크립트 출력을 줄 단위로 먹인다.
/// 줄을 받기 전까지는 <see cref="CurrentStep"/>이 null이고(로딩), 단계 줄을 받으면 단계가 갱신되고 대기 중이던 원격은 실행 중으로 바뀐다.
/// </summary>
public sealed class GitSyncProgress
{
    public GitSyncRemotePhase Ixronex { get; private set; } = GitSyncRemotePhase.Pending;
    public GitSyncRemotePhase Origin { get; private set; } = GitSyncRemotePhase.Pending;

    /// <summary>현재 단계. 단계 줄을 아직 받지 못했으면 null.</summary>
    public GitSyncStep? CurrentStep { get; private set; }
    public bool InHook { get; private set; }

    /// <summary>현재 단계 시작 시각(UTC). 단계 전환 때마다 갱신.</summary>
    public DateTime StepStartedUtc { get; private set; }

    /// <summary>
    /// 현재 단계에서 스크립트가 낸 줄(트림) — 실패 진단(<see cref="GitSyncScriptOutput.Classify"/>)이 이 원문으로 판정한다.
    /// 단계가 바뀌면 비워진다.
    /// </summary>
    public List<string> CurrentStepOutput { get; } = new();

    private readonly Func<DateTime> _now;
    public GitSyncProgress(Func<DateTime>? now = null) => _now = now ?? (() => DateTime.UtcNow);

    /// <returns>진행 상태가 바뀌었는가 — false면 UI를 다시 그릴 필요 없는 잡음 줄이었다.</returns>
    public bool Feed(string line)
    {
        if (line is null) return false;
        // Null lines (a redirected stream that has closed) are not output and never count as a
        // change of state.
        string t = line.Trim();

        // Matching is done on the trimmed line, so indented markers still count; the marker lines
        // are never added to CurrentStepOutput.
        if (t.StartsWith("[sync] remotes", StringComparison.Ordinal))
        {
            // 없는 원격은 영영 돌지 않으니 None으로 접는다.
            if (!t.Contains("ixronex=1", StringComparison.Ordinal)) Ixronex = GitSyncRemotePhase.None;
            if (!t.Contains("origin=1", StringComparison.Ordinal)) Origin = GitSyncRemotePhase.None;
            return true;
        }

        if (t.StartsWith("[sync] pushed", StringComparison.Ordinal))
        {
            string remote = t["[sync] pushed".Length..].Trim();
            // A pushed marker for a remote already folded to None is ignored, so None is never
            // turned into Done.
            if (remote == "ixronex" && Ixronex != GitSyncRemotePhase.None) Ixronex = GitSyncRemotePhase.Done;
            if (remote == "origin" && Origin != GitSyncRemotePhase.None) Origin = GitSyncRemotePhase.Done;
            return true;
        }

        // StepFromLine gets the untrimmed line, but it trims leading whitespace itself, so the
        // result is the same.
        var step = GitSyncScriptOutput.StepFromLine(line);
        if (step is not null)
        {
            // Starting a step resets the hook flag, the step output and the start time, so a
            // failure is always judged by the most recent step alone.
            CurrentStep = step.Value;
            StepStartedUtc = _now();
            InHook = false;
            CurrentStepOutput.Clear();
            // 새 단계가 오면 실행 중이던 원격을 Pending으로 되돌리고 새 단계의 원격을 Active로.
            if (Ixronex == GitSyncRemotePhase.Active) Ixronex = GitSyncRemotePhase.Pending;
            if (Origin == GitSyncRemotePhase.Active) Origin = GitSyncRemotePhase.Pending;
            // Only a Pending remote becomes Active, so a remote that is Done or None stays as it
            // is when a later step names it again.
            if (step.Value.Remote == "ixronex" && Ixronex == GitSyncRemotePhase.Pending) Ixronex = GitSyncRemotePhase.Active;
            if (step.Value.Remote == "origin" && Origin == GitSyncRemotePhase.Pending) Origin = GitSyncRemotePhase.Active;
            return true;
        }

        CurrentStepOutput.Add(t);
        // InHook is set only during a push step and only on its first hook-like line; later hook
        // lines return false because nothing changes.
        if (!InHook && CurrentStep?.Verb == "push" && GitSyncScriptOutput.LooksLikeHookLine(t))
        {
            InHook = true;
            return true;
        }
        return false;
    }

    /// <summary>종료 시 결과(성공/실패)에 따라 각 원격의 최종 상태를 정한다.</summary>
    public (GitSyncRemotePhase Ixronex, GitSyncRemotePhase Origin) Finish(bool success, string? failedRemote)
    {
        // On failure, only the named remote becomes Failed; a remote already Done keeps Done and
        // every other remote becomes NotRun. For example, if ixronex was pushed and origin
        // failed, the result is (Done, Failed).
        GitSyncRemotePhase Final(GitSyncRemotePhase p, string name)
        {
            if (p == GitSyncRemotePhase.None) return p;
            if (success) return GitSyncRemotePhase.Done;
            if (name == failedRemote) return GitSyncRemotePhase.Failed;
            return p == GitSyncRemotePhase.Done ? p : GitSyncRemotePhase.NotRun;
        }
        return (Final(Ixronex, "ixronex"), Final(Origin, "origin"));
    }

    public GitSyncProgressSnapshot Snapshot() =>
        new(CurrentStep, InHook, StepStartedUtc, Ixronex, Origin);
}
