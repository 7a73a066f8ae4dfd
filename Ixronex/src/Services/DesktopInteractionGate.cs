/*
 * Decides whether an automatic desktop switch may run now. It returns Captured, or a deferred
 * status, and always sets a reason.
 */
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.Services;

/// <summary>
/// why: 자동 화면 조작은 정책과 사용자 활동·세션 잠금 상태에 따라 허용하거나 미룬다.
/// </summary>
public static class DesktopInteractionGate
{
    public static TerminalReadStatus AuthorizeSwitch(TerminalReadOptions options, out string reason)
    {
        // 명시 요청은 활동·잠금보다 우선한다.
        if (options.Policy == DesktopInteractionPolicy.ExplicitUserRequest &&
            options.Origin is TerminalReadOrigin.AdminAction
                           or TerminalReadOrigin.UserClick)
        {
            reason = "explicit_user_request";
            return TerminalReadStatus.Captured;
        }

        // Under the idle policy, a locked session is checked before the activity service, so it
        // defers as locked even when the user is idle.
        if (options.Policy == DesktopInteractionPolicy.WhenIdleForTenMinutes)
        {
            if (UserActivityService.IsSessionLocked)
            {
                reason = "session_locked";
                return TerminalReadStatus.DeferredLocked;
            }

            // The activity service assigns reason on both outcomes; on false it is passed through
            // with DeferredBusy.
            if (UserActivityService.CanRunDisruptiveAutomaticOperation(out reason))
                return TerminalReadStatus.Captured;

            return TerminalReadStatus.DeferredBusy;
        }

        // Every other case ends here, including ExplicitUserRequest from an origin other than
        // admin or click.
        reason = "non_disruptive_only";
        return TerminalReadStatus.DeferredCloaked;
    }

}
