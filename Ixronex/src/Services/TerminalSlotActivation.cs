using System.Globalization;
using Ixronex.Helpers;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>Brings a live slot's terminal to the front: its desktop, its window, then its tab.</summary>
public static class TerminalSlotActivation
{
    /// <summary>
    /// Goes to the tab of a running session. The store's current record is used, so a tab that ended
    /// since the click is refused. The session's desktop is switched to first, because the tab list
    /// only covers windows on the current desktop; the tab is then found by its live title (the
    /// recorded title when the tab does not answer), its window restored and brought forward, and the
    /// tab selected.
    /// </summary>
    public static async Task<TerminalActivationResult> ActivateAsync(TerminalSession session, AllTerminalStore source, CancellationToken token)
    {
        var live = source.Current.FirstOrDefault(s => s.TabId == session.TabId && s.IsRunning);
        if (live is null) return new(false, "터미널이 더 이상 실행 중이지 않습니다.");
        try
        {
            UserActivityService.MarkDesktopAction("terminal_slot_activate");
            var desktops = new VirtualDesktopService();
            if (Guid.TryParse(live.DesktopId, out var desktop) && desktop != Guid.Empty && desktops.GetCurrentDesktopId() != desktop)
            {
                if (!desktops.SwitchToDesktop(desktop, null)) return new(false, "터미널이 있는 데스크탑으로 이동하지 못했습니다.");
                // Gives the shell time to finish the switch before the windows are listed.
                await Task.Delay(500, token);
            }
            var response = await IxronexTabService.SendToTabAsync(live.TabId, "title", 1200).WaitAsync(token);
            var title = response?.Ok == true && !string.IsNullOrWhiteSpace(response.Title) ? response.Title : live.BaseTitle;
            var candidates = await TerminalSlotActivationHelper.ListAsync(UserActivityService.ReadLastInputTick() ?? 0, token);
            var match = Match(candidates ?? [], title, live.BaseTitle, live.WtHwndHex, live.WtPid);
            if (match is null) return new(false, "터미널 창을 찾지 못했습니다. 창이 닫혔거나 같은 제목의 탭이 여럿입니다.");
            var hwnd = new nint(match.Hwnd);
            if (Win32Api.IsIconic(hwnd)) Win32Api.ShowWindow(hwnd, Win32Api.SW_RESTORE);
            Win32Api.SetForegroundWindow(hwnd);
            // UI Automation runs off the UI thread.
            var selected = await Task.Run(() => SelectTab(hwnd, match.Title), token);
            if (!IsUncloaked(hwnd) || Win32Api.GetForegroundWindow() != hwnd)
                return new(false, "터미널 창을 앞으로 가져오지 못했습니다.");
            return new(true, selected ? "" : "창은 앞으로 가져왔지만 탭을 선택하지 못했습니다.");
        }
        // Only the helper's own time limit lands here; the caller's cancellation propagates.
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new(false, "터미널 창 확인이 제한 시간을 넘었습니다.");
        }
    }

    /// <summary>True when the window exists and DWM does not cloak it (a cloaked window sits on another desktop).</summary>
    public static bool IsUncloaked(nint hwnd) => Win32Api.IsWindow(hwnd) && !Win32Api.IsWindowCloaked(hwnd);

    /// <summary>
    /// The candidate tab of one window whose title is <paramref name="title"/>; when none has that exact
    /// title, the ones whose base title (state glyph stripped) is <paramref name="baseTitle"/>. With
    /// <paramref name="pid"/> above 0 only that Windows Terminal process counts. Among matches in
    /// several windows, the window <paramref name="hwndHex"/> names wins; otherwise the match must be in
    /// exactly one window, or null is returned. Empty strings and 0 turn a rule off.
    /// </summary>
    public static TerminalActivationCandidate? Match(IReadOnlyList<TerminalActivationCandidate> candidates,
        string title, string baseTitle, string hwndHex, long pid)
    {
        var pool = candidates.Where(c => pid <= 0 || c.Pid == pid).ToArray();
        var matches = string.IsNullOrWhiteSpace(title) ? [] : pool.Where(c => c.Title == title).ToArray();
        if (matches.Length == 0 && !string.IsNullOrWhiteSpace(baseTitle))
            matches = pool.Where(c => TerminalMonitorService.GetBaseTitle(c.Title) == baseTitle).ToArray();
        var known = ParseHwnd(hwndHex);
        if (known != 0 && matches.FirstOrDefault(c => c.Hwnd == known) is { } same) return same;
        return matches.Select(c => c.Hwnd).Distinct().Count() == 1 ? matches[0] : null;
    }

    /// <summary>A window handle written in hex, with or without "0x"; 0 when empty or unreadable.</summary>
    private static long ParseHwnd(string hex)
    {
        var digits = hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hex[2..] : hex;
        return long.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    /// <summary>
    /// Selects the tab named <paramref name="title"/> in the window. A window that shows no tabs has
    /// nothing to select and counts as done; several tabs of that name, or none, give false.
    /// </summary>
    private static bool SelectTab(nint hwnd, string title)
    {
        try
        {
            var window = UiaClient.FindTerminalWindows().FirstOrDefault(w => w.Hwnd == hwnd);
            if (window is null) return false;
            var tabs = UiaClient.GetTabs(window);
            if (tabs.Count == 0) return true;
            var named = tabs.Where(t => t.Name == title).ToArray();
            if (named.Length != 1) return false;
            return named[0].IsSelected || UiaClient.SelectTab(named[0]);
        }
        catch (Exception ex)
        {
            LogService.Error("TerminalSlots.Activation", ex);
            return false;
        }
    }
}
