using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>Chooses the slots that "open all empty slots" starts as new conversations.</summary>
public static class TerminalSlotBatchOpen
{
    /// <summary>
    /// Empty slots: never started (Idle, Empty), closed normally (Stopped) or failed as a new
    /// conversation, with a known kind and no launch or close in progress. Interrupted slots and
    /// failed restores are left to the restore window. Managers (the slot's own close manager or a
    /// manager-like name) come last so their peers are up first; otherwise slot order.
    /// </summary>
    public static IReadOnlyList<TerminalSlot> Select(IEnumerable<TerminalSlot> slots) =>
        slots.Where(s => s.LaunchAttemptId == null && s.CloseOperationId == null && s.Kind != TerminalSlotKind.UnknownAgent
                && (s.State is TerminalSlotState.Idle or TerminalSlotState.Empty or TerminalSlotState.Stopped
                    || s.State == TerminalSlotState.Failed && s.StartMode == TerminalSlotStartMode.NewConversation))
            .OrderBy(s => s.CloseManagerId == s.Id || SessionCloseout.LooksLikeManager(s.Name) ? 1 : 0)
            .ThenBy(s => s.Order)
            .ToArray();
}
