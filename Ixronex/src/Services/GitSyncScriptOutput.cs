/*
 * Interprets the output of the PowerShell sync script. StepFromLine turns echoed "> git <verb>"
 * lines into steps for GitSyncProgress. Classify replays the whole output through a fresh
 * GitSyncProgress, takes the failure-prefix message, and returns success, a skip, or a failure.
 * Failures are sorted by ClassifyFailure: the script's own message is checked first, then the
 * current step and its output. BuildFailure then combines the final remote phases from
 * GitSyncProgress.Finish with a human-readable reason. Timeout reuses BuildFailure with the live
 * progress the runner already holds.
 */
namespace Ixronex.Services;

/// <summary>
/// 동기화 스크립트(PowerShell)의 출력 해석 — 줄 컨벤션과 실패 분류를 여기서 받는다.
/// 진단은 호출부가 넘긴 전체 출력으로 한다.
/// </summary>
public static class GitSyncScriptOutput
{
    /// <summary>스크립트가 실패 원인을 알리는 줄의 머리말.</summary>
    public const string FailurePrefix = "동기화 실패: ";
    /// <summary>
    /// These hold the same text that GitSyncProgress.Feed matches as literals, so a change here
    /// must be made there too.
    /// </summary>
    public const string RemotesMarker = "[sync] remotes";
    public const string PushedMarker = "[sync] pushed";

    /// <summary>
    /// Only lines that start with "&gt; git " after leading whitespace become steps. For example, "
    /// &gt; git push origin main" gives verb "push", args "origin main" and step ("push",
    /// "origin"). Null or blank lines and unlisted verbs give null.
    /// </summary>
    public static GitSyncStep? StepFromLine(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        string trimmed = line.TrimStart();
        const string marker = "> git ";
        if (!trimmed.StartsWith(marker, StringComparison.Ordinal)) return null;

        string rest = trimmed[marker.Length..].TrimStart();
        int cut = rest.IndexOf(' ');
        string verb = cut < 0 ? rest : rest[..cut];
        // With no space after the verb, as in "> git status", cut is -1, so verb is "status" and
        // args is empty.
        string args = cut < 0 ? "" : rest[(cut + 1)..];

        return verb switch
        {
            "fetch" => new GitSyncStep("fetch", RemoteOf(args)),
            "rev-list" => new GitSyncStep("원격 비교", null),
            "rebase" => new GitSyncStep("rebase", null),
            "push" => new GitSyncStep("push", RemoteOf(args)),
            "ls-remote" => new GitSyncStep("검증", RemoteOf(args.Replace("--heads", "").TrimStart())),
            "status" => new GitSyncStep("확인", null),
            _ => null, // 그 밖의 명령 줄은 단계가 아니다
        };
    }

    /// <summary>기본 원격 표시이름. 화면 라벨은 호출부가 따로 넘길 수 있다.</summary>
    public static string DefaultRemoteLabel(string remote) => remote switch
    {
        "ixronex" => "GitIxronex",
        "origin" => "GitHub",
        _ => remote,
    };

    /// <summary>
    /// A step without a remote shows only its verb; with the default labels, ("push", "ixronex")
    /// becomes "GitIxronex push".
    /// </summary>
    public static string Describe(GitSyncStep step, Func<string, string>? remoteLabel = null)
    {
        remoteLabel ??= DefaultRemoteLabel;
        return step.Remote is null ? step.Verb : $"{remoteLabel(step.Remote)} {step.Verb}";
    }

    public static bool LooksLikeHookLine(string line) =>
        line.Contains("pre-push", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("hook declined", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 종료 코드와 출력으로 결과를 낸다. 윈도 PowerShell 5.1은 $ErrorActionPreference='Stop'에서
    /// 네이티브 stderr를 NativeCommandError로 승격하므로, 성공한 push/fetch까지 exit 1로 나올 수 있다 —
    /// 그래서 성공(종료 0, 실패 줄 없음)을 먼저 평가한다.
    /// </summary>
    public static GitSyncRunResult Classify(int exitCode, string output, Func<string, string>? remoteLabel = null)
    {
        output ??= "";
        var progress = new GitSyncProgress();
        string? scriptMessage = null;

        // Splitting on '\n' and trimming '\r' accepts both CRLF and LF output. If several lines
        // carry the failure prefix, the last one becomes scriptMessage.
        foreach (var rawLine in output.Split('\n'))
        {
            string line = rawLine.TrimEnd('\r');
            progress.Feed(line);
            string t = line.Trim();
            if (t.StartsWith(FailurePrefix, StringComparison.Ordinal))
                scriptMessage = t[FailurePrefix.Length..].Trim();
        }

        if (exitCode == 0 && scriptMessage is null)
        {
            var (okRemote, gitRemote) = progress.Finish(true, null);
            return new GitSyncRunResult(GitSyncOutcome.Success, "동기화 완료", output, exitCode)
            { Ixronex = okRemote, Origin = gitRemote };
        }

        // A nonzero exit without a failure line gets a reason such as "종료 코드 1". No skip text
        // matches it, so it falls through to the step-based rules in ClassifyFailure.
        string reason = scriptMessage
            ?? (exitCode == 0 ? "원인 미상" : $"종료 코드 {exitCode}");

        // Both skip results return before Finish is called, so they carry no remote phases.
        if (reason.Contains("커밋되지 않은 변경사항", StringComparison.Ordinal))
            return new GitSyncRunResult(GitSyncOutcome.SkippedDirty, "미커밋 변경 — 건너뜀", output, exitCode)
            { ScriptMessage = scriptMessage };
        if (reason.Contains("원격 'ixronex' 또는 'origin'", StringComparison.Ordinal))
            return new GitSyncRunResult(GitSyncOutcome.SkippedNoRemote, "원격 없음 — 건너뜀", output, exitCode)
            { ScriptMessage = scriptMessage };

        var (kind, failedRemote) = ClassifyFailure(reason, progress);
        return BuildFailure(progress, kind, failedRemote, reason, scriptMessage, output, exitCode, remoteLabel);
    }

    /// <summary>
    /// The failed remote is the one the current step targets, and the exit code is reported as -1.
    /// Callers must pass the same progress that was fed during the run.
    /// </summary>
    public static GitSyncRunResult Timeout(GitSyncProgress progress, string reason, string output,
        Func<string, string>? remoteLabel = null)
        => BuildFailure(progress, GitSyncFailureKind.Timeout, progress.CurrentStep?.Remote,
                        reason, null, output, -1, remoteLabel);

    private static GitSyncRunResult BuildFailure(
        GitSyncProgress progress, GitSyncFailureKind kind, string? failedRemote, string reason,
        string? scriptMessage, string output, int exitCode, Func<string, string>? remoteLabel)
    {
        var (okRemote, gitRemote) = progress.Finish(false, failedRemote);
        string human = HumanReason(kind, failedRemote, progress.CurrentStep, reason, remoteLabel ?? DefaultRemoteLabel);
        return new GitSyncRunResult(GitSyncOutcome.Failed, human, output, exitCode)
        {
            Kind = kind,
            FailedRemote = failedRemote,
            ScriptMessage = scriptMessage,
            Ixronex = okRemote,
            Origin = gitRemote,
        };
    }

    /// <summary>
    /// reason을 원인(<see cref="GitSyncFailureKind"/>)으로 가른다. 스크립트가 밝힌 원인이 없으면 현재 단계(CurrentStep)와 그 단계의 출력으로 판정한다.
    /// </summary>
    private static (GitSyncFailureKind Kind, string? FailedRemote) ClassifyFailure(string reason, GitSyncProgress progress)
    {
        // OriginAhead/Diverged는 항상 origin 쪽 실패다.
        if (reason.Contains("GitOky에 없는 커밋", StringComparison.Ordinal))
            return (GitSyncFailureKind.OriginAhead, "origin");
        // The script's explicit messages are checked before any step heuristics, so a named cause
        // always wins over what the last step's output suggests.
        if (reason.Contains("조상이 아닙니다", StringComparison.Ordinal))
            return (GitSyncFailureKind.Diverged, "origin");

        if (reason.Contains("rebase 충돌", StringComparison.Ordinal))
            return (GitSyncFailureKind.RebaseConflict, null);

        if (reason.StartsWith("GitIxronex SHA 검증 실패", StringComparison.Ordinal))
            return (GitSyncFailureKind.Verify, "ixronex");
        if (reason.StartsWith("origin SHA 검증 실패", StringComparison.Ordinal))
            return (GitSyncFailureKind.Verify, "origin");

        string? remote = progress.CurrentStep?.Remote;
        // Any failure during a rebase step counts as a conflict, whatever the output says.
        if (progress.CurrentStep?.Verb == "rebase")
            return (GitSyncFailureKind.RebaseConflict, null);

        // Only the current step's lines are searched, case-insensitively. Output from earlier
        // steps was cleared by Feed and cannot affect the kind.
        string allText = string.Join("\n", progress.CurrentStepOutput);
        bool Has(string s) => allText.Contains(s, StringComparison.OrdinalIgnoreCase);

        // The checks run in order and the first match wins. For example, push output containing
        // both "[remote rejected]" and "hook declined" is classed as RemoteRejected, not Hook.
        if (Has("[remote rejected]")) return (GitSyncFailureKind.RemoteRejected, remote);
        if (Has("[rejected]") || Has("non-fast-forward") || Has("fetch first")) return (GitSyncFailureKind.Rejected, remote);
        // InHook was set by Feed when a push step printed a pre-push or hook-declined line.
        if (progress.CurrentStep?.Verb == "push" && (progress.InHook || Has("hook declined"))) return (GitSyncFailureKind.Hook, remote);
        if (Has("Authentication failed") || Has("could not read Username") || Has("terminal prompts disabled") ||
            Has("Permission denied") || Has("error: 401") || Has("error: 403") || Has("returned error: 401") ||
            Has("returned error: 403")) return (GitSyncFailureKind.Auth, remote);
        if (Has("Could not resolve host") || Has("Failed to connect") || Has("Connection timed out") ||
            Has("Connection reset") || Has("early EOF") || Has("RPC failed") || Has("unable to access") ||
            Has("Operation timed out")) return (GitSyncFailureKind.Network, remote);

        // Unmatched failures still keep the current step's remote, so Finish marks that remote
        // Failed.
        return (GitSyncFailureKind.Other, remote);
    }

    private static string HumanReason(GitSyncFailureKind kind, string? remote, GitSyncStep? step,
                                      string original, Func<string, string> remoteLabel)
    {
        string name = remote is null ? "" : remoteLabel(remote);
        string verb = step?.Verb ?? "";

        // For a timeout on an origin push cancelled with reason "취소됨", the result is "GitHub push
        // 취소됨". For other kinds, a known remote and verb give "{label} {verb} 실패"; otherwise the
        // original reason is shown.
        return kind switch
        {
            GitSyncFailureKind.Hook => $"{name} push 거부 — pre-push 훅 실패",
            GitSyncFailureKind.Rejected => $"{name} push 거부 — 원격이 앞서 있음",
            GitSyncFailureKind.RemoteRejected => $"{name} 서버가 push 거부",
            GitSyncFailureKind.Auth => $"{name} 인증 실패",
            GitSyncFailureKind.Network => $"{name} 연결 실패 ({verb})",
            GitSyncFailureKind.Timeout => remote is null ? original : $"{name} {verb} {original}",
            GitSyncFailureKind.OriginAhead => $"{remoteLabel("origin")}에만 있는 커밋 — 병합 필요",
            GitSyncFailureKind.Diverged => $"{remoteLabel("origin")}와 갈라짐 — 병합 필요",
            GitSyncFailureKind.RebaseConflict => "rebase 충돌 — 직접 병합 필요",
            GitSyncFailureKind.Verify => $"{name} 검증 실패 — SHA 불일치",
            _ => remote is not null && verb != "" ? $"{name} {verb} 실패" : original,
        };
    }

    internal static string? RemoteOf(string args)
    {
        // "gitoky" is treated as the same remote as "ixronex". Matching is by prefix, so any
        // argument starting with one of these names counts.
        if (args.StartsWith("ixronex", StringComparison.Ordinal) || args.StartsWith("gitoky", StringComparison.Ordinal)) return "ixronex";
        if (args.StartsWith("origin", StringComparison.Ordinal)) return "origin";
        return null;
    }
}
