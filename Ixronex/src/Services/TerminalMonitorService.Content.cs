using System.Globalization;
using Ixronex.Helpers;

namespace Ixronex.Services;

/// <summary>
/// Reading what a terminal tab shows, through UI Automation of the Windows Terminal windows.
/// </summary>
public partial class TerminalMonitorService : IDisposable
{
    /// <summary>
    /// Raw characters read from the end of the buffer. Trailing blank rows are removed by
    /// CleanCapturedContent, which keeps the last TerminalTailCharacterLimit characters.
    /// </summary>
    private const int ContentReadCharacterLimit = TerminalTailCharacterLimit * 4;

    /// <summary>Time Windows Terminal needs to put a newly selected tab's text into the tree.</summary>
    private const int TabSwitchSettleMs = 300;

    /// <summary>
    /// Windows Terminal tabs on the current virtual desktop, one entry per tab, in window order.
    /// When the desktop service is unavailable every window counts as current.
    /// </summary>
    public static List<VisibleTerminalTab> GetVisibleTerminalTabsOnCurrentDesktop()
    {
        var result = new List<VisibleTerminalTab>();
        var vd = new VirtualDesktopService();
        try
        {
            foreach (var window in UiaClient.FindTerminalWindows())
            {
                if (vd.IsAvailable && !vd.IsWindowOnCurrentDesktop(window.Hwnd)) continue;
                try
                {
                    var hwndHex = $"0x{window.Hwnd.ToInt64():X}";
                    foreach (var title in UiaClient.GetTabTitles(window))
                    {
                        if (!string.IsNullOrWhiteSpace(title))
                            result.Add(new VisibleTerminalTab(hwndHex, window.ProcessId, window.Name, title));
                    }
                }
                catch (Exception ex) when (UiaClient.IsElementNotAvailable(ex))
                {
                    // The window closed during the walk; its tabs are left out.
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Error("TerminalMonitor.GetVisibleTerminalTabs", ex);
        }
        return result;
    }

    /// <summary>
    /// Reads the text a terminal tab shows. The tab is found by base title (and, for an owned tab,
    /// by the title and window of its latest scan row), in <paramref name="sourceHwndHex"/> when
    /// given. A tab already selected in its window is read without touching the desktop. Any other
    /// tab must be selected first: DesktopInteractionGate decides whether that is allowed, and the
    /// previously selected tab is selected again afterwards. User input during the switch
    /// interrupts the read. Reads are serialized with the other tab switches (DesktopSwitchGate).
    /// </summary>
    public static async Task<TerminalReadResult> TryReadTerminalContentAsync(
        string title, string? tabId, TerminalReadOptions options, string? sourceHwndHex = null)
    {
        await s_desktopSwitchGate.WaitAsync().ConfigureAwait(false);
        TerminalReadResult result;
        try
        {
            // UI Automation runs on a thread-pool (MTA) thread, like the scans.
            result = await Task.Run(() => ReadTerminalContentCoreAsync(title, tabId, options, sourceHwndHex)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogService.Error("TerminalMonitor.TryReadTerminalContent", ex);
            result = new TerminalReadResult(TerminalReadStatus.NoMatch, "", DateTime.UtcNow, "error:" + ex.GetType().Name);
        }
        finally
        {
            s_desktopSwitchGate.Release();
        }
        // Deferred reads are retried every minute or so; an unchanged outcome is not logged again.
        LogService.LogOnChange("TerminalRead", "read:" + (tabId ?? GetBaseTitle(title ?? "")), $"origin={options.Origin} policy={options.Policy} reason={options.Reason} run={options.RunId} " +
            $"tid={tabId} title='{Truncate(GetBaseTitle(title ?? ""), 60)}' status={result.Status} why={result.Reason} chars={result.Content.Length}");
        return result;
    }

    private static async Task<TerminalReadResult> ReadTerminalContentCoreAsync(
        string title, string? tabId, TerminalReadOptions options, string? sourceHwndHex)
    {
        var titles = new HashSet<string>(StringComparer.Ordinal);
        var baseTitle = GetBaseTitle(title ?? "");
        if (!string.IsNullOrWhiteSpace(baseTitle)) titles.Add(baseTitle);

        var hintHwnd = ParseHwndHex(sourceHwndHex);
        var markerDesktop = Guid.Empty;
        if (!string.IsNullOrEmpty(tabId))
        {
            // The latest scan knows the tab's current title and window even when the caller's
            // title has gone stale.
            var row = GetLatestDesktopTerminals(out _)?
                .FirstOrDefault(t => string.Equals(t.TabId, tabId, StringComparison.OrdinalIgnoreCase));
            if (row != null && row.UiState == TerminalUiState.Attached)
            {
                if (!string.IsNullOrWhiteSpace(row.BaseTitle)) titles.Add(row.BaseTitle);
                if (hintHwnd == 0) hintHwnd = ParseHwndHex(row.WtHwndHex);
            }
            if (hintHwnd == 0 && TerminalIdentityCache.Lookup(tabId, baseTitle) is { } remembered)
                hintHwnd = remembered.Hwnd;
            if (hintHwnd == 0) markerDesktop = TryGetDesktopFromMarker(tabId);
        }
        if (titles.Count == 0)
            return new TerminalReadResult(TerminalReadStatus.NoMatch, "", DateTime.UtcNow, "no_title");

        var vd = new VirtualDesktopService();
        var matches = new List<(UiaTerminalWindow Window, UiaTerminalTab Tab, List<UiaTerminalTab> WindowTabs)>();
        foreach (var window in UiaClient.FindTerminalWindows())
        {
            if (hintHwnd != 0 && window.Hwnd != hintHwnd) continue;
            if (markerDesktop != Guid.Empty && vd.GetWindowDesktopId(window.Hwnd) != markerDesktop) continue;
            try
            {
                var windowTabs = UiaClient.GetTabs(window);
                foreach (var tab in windowTabs)
                {
                    if (titles.Contains(GetBaseTitle(tab.Name)))
                        matches.Add((window, tab, windowTabs));
                }
            }
            catch (Exception ex) when (UiaClient.IsElementNotAvailable(ex))
            {
            }
        }

        if (matches.Count == 0)
            return new TerminalReadResult(TerminalReadStatus.NoMatch, "", DateTime.UtcNow, hintHwnd != 0 ? "no_tab_in_window" : "no_tab");
        if (matches.Count > 1)
            return new TerminalReadResult(TerminalReadStatus.SkippedAmbiguous, "", DateTime.UtcNow, $"matches={matches.Count}");

        var (target, targetTab, tabs) = matches[0];
        bool onCurrentDesktop = !vd.IsAvailable || vd.IsWindowOnCurrentDesktop(target.Hwnd);

        if (targetTab.IsSelected)
        {
            var shown = CleanCapturedContent(UiaClient.ReadTail(target, ContentReadCharacterLimit));
            if (shown.Length > 0)
                return new TerminalReadResult(TerminalReadStatus.Captured, shown, DateTime.UtcNow, "selected_tab");
            return onCurrentDesktop
                ? new TerminalReadResult(TerminalReadStatus.NoMatch, "", DateTime.UtcNow, "empty_buffer")
                : new TerminalReadResult(TerminalReadStatus.DeferredCloaked, "", DateTime.UtcNow, "cloaked_window_unreadable");
        }

        var permission = DesktopInteractionGate.AuthorizeSwitch(options, out var gateReason);
        if (permission != TerminalReadStatus.Captured)
        {
            // A refusal for a window the user can see means the tab is simply not the selected
            // one; the gate's "cloaked" answer is kept for windows on other desktops.
            var status = permission == TerminalReadStatus.DeferredCloaked && onCurrentDesktop
                ? TerminalReadStatus.DeferredNotSelected
                : permission;
            return new TerminalReadResult(status, "", DateTime.UtcNow, gateReason);
        }

        var generation = UserActivityService.ActivityGeneration;
        var previouslySelected = tabs.FirstOrDefault(t => t.IsSelected);
        if (!UiaClient.SelectTab(targetTab))
            return new TerminalReadResult(TerminalReadStatus.NoMatch, "", DateTime.UtcNow, "tab_not_selectable");
        bool interrupted = false;
        try
        {
            await Task.Delay(TabSwitchSettleMs).ConfigureAwait(false);
            var content = CleanCapturedContent(UiaClient.ReadTail(target, ContentReadCharacterLimit));
            interrupted = UserActivityService.ActivityGeneration != generation;
            if (interrupted)
                return new TerminalReadResult(TerminalReadStatus.InterruptedByUser, "", DateTime.UtcNow, "user_input_during_switch");
            return content.Length > 0
                ? new TerminalReadResult(TerminalReadStatus.Captured, content, DateTime.UtcNow, "switched:" + gateReason)
                : new TerminalReadResult(TerminalReadStatus.NoMatch, "", DateTime.UtcNow, "empty_buffer");
        }
        finally
        {
            // The user's tab comes back unless the user has started working meanwhile.
            if (!interrupted && previouslySelected != null)
            {
                try { UiaClient.SelectTab(previouslySelected); }
                catch (Exception ex) when (UiaClient.IsElementNotAvailable(ex)) { }
            }
        }
    }

    /// <summary>"0x1A2B" (or "1A2B") to a window handle; 0 for "?", empty or unreadable text.</summary>
    private static nint ParseHwndHex(string? hwndHex)
    {
        if (string.IsNullOrWhiteSpace(hwndHex)) return 0;
        var hex = hwndHex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hwndHex[2..] : hwndHex;
        return long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) ? new nint(value) : 0;
    }
}
