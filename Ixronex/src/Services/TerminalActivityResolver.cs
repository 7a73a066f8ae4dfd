/*
 * Combines terminal evidence into a tab state with a confidence level. ResolveObservation turns
 * one observation into a resolution, and ResolveAggregate then merges that observed result with
 * the owned one.
 */
namespace Ixronex.Services;

public readonly record struct TerminalActivityEvidence(
    string Kind,
    ClaudeTabState DetectedState,
    bool HasAuthoritativeUiEvidence,
    bool ProcessAlive);

public readonly record struct TerminalActivityResolution(
    ClaudeTabState State,
    TerminalObservationConfidence Confidence);

/// <summary>Oky의 단일 사용자 판정 종합 계층.</summary>
public static class TerminalActivityResolver
{
    /// <summary>자식 관찰 실패가 마지막 확정 값을 완료로 악화하지 않도록 상태를 신뢰성 있게 종합한다.</summary>
    public static TerminalActivityResolution ResolveObservation(TerminalActivityEvidence evidence)
    {
        // The match is ordinal and case-sensitive, so any kind other than exactly "agent" has its
        // detected state taken as confirmed.
        if (!string.Equals(evidence.Kind, "agent", StringComparison.Ordinal))
        {
            return new(evidence.DetectedState, TerminalObservationConfidence.Confirmed);
        }

        if (evidence.DetectedState != ClaudeTabState.None)
        {
            return new(evidence.DetectedState, TerminalObservationConfidence.Confirmed);
        }
        // An agent reporting None without UI evidence cannot be told apart from a failed
        // observation, so it becomes Unknown rather than None.
        if (!evidence.HasAuthoritativeUiEvidence)
        {
            return new(ClaudeTabState.Unknown, TerminalObservationConfidence.Unavailable);
        }
        return new(ClaudeTabState.None, TerminalObservationConfidence.Confirmed);
    }

    /// <summary>관찰된 None이 확정된 작업 상태를 악화하지 않도록 최신 관찰을 보수적으로 합성한다.</summary>
    public static TerminalActivityResolution ResolveAggregate(
        TerminalActivityResolution owned,
        TerminalActivityResolution observed)
    {
        // Only None yields to a busy owned state: owned Working plus observed None stays Working,
        // while an observed Unknown still replaces it.
        if (observed.State == ClaudeTabState.None &&
            owned.State is ClaudeTabState.Working or ClaudeTabState.Unanswered or
            ClaudeTabState.PlanPending or ClaudeTabState.AuthRequired)
        {
            return owned;
        }
        return observed;
    }
}
