namespace Ixronex.Services;

/// <summary>
/// 설치 경로 검증 결과.
/// </summary>
/// <param name="State">검증 상태.</param>
/// <param name="Destination">정규화된 대상 경로(빈 문자열 가능).</param>
/// <param name="Message">오류/정보 메시지(없으면 빈 문자열).</param>
/// <param name="CanProceed">설치 진행 가능 여부.</param>
/// <param name="ShouldClone">설치를 <c>git clone</c>으로 진행해야 하는가.</param>
public sealed record InstallPathValidationResult(
    InstallPathState State,
    string Destination,
    string Message,
    bool CanProceed,
    bool ShouldClone);
