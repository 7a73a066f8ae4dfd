using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Interop.UIAutomationClient;

namespace Ixronex.Helpers;

/// <summary>
/// A Windows Terminal window as seen by UI Automation.
/// </summary>
internal sealed record UiaTerminalWindow(
    nint Hwnd, string Name, int ProcessId, IUIAutomationElement Element);

/// <summary>
/// Thin cached wrapper over the UI Automation COM client for Windows Terminal's
/// accessibility tree. Conditions, cache requests, and the client object are
/// built once.
/// </summary>
internal static partial class UiaClient
{
    private const int UIA_ProcessIdPropertyId = 30002;
    private const int UIA_ControlTypePropertyId = 30003;
    private const int UIA_NamePropertyId = 30005;
    private const int UIA_ClassNamePropertyId = 30012;
    private const int UIA_NativeWindowHandlePropertyId = 30020;
    private const int UIA_IsTextPatternAvailablePropertyId = 30040;
    private const int UIA_TextPatternId = 10014;
    private const int UIA_TabItemControlTypeId = 50019;

    /// <summary>UIA error returned when a cached element's window has closed.</summary>
    public const int UIA_E_ELEMENTNOTAVAILABLE = unchecked((int)0x80040201);

    public const string TerminalWindowClass = "CASCADIA_HOSTING_WINDOW_CLASS";

    /// <summary>
    /// Lazily-initialized cached UIA state. When the first caller is not on an
    /// MTA thread, the state is created on a thread-pool (MTA) thread instead.
    /// Every field is read-only after the factory returns, so the lazy's own
    /// publication establishes happens-before for all callers.
    /// </summary>
    private static readonly System.Lazy<State> s_state = new(
        static () => Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA
            ? new State()
            : System.Threading.Tasks.Task.Run(static () => new State()).GetAwaiter().GetResult());

    private sealed class State
    {
        public readonly IUIAutomation Uia;
        public readonly IUIAutomationCondition TerminalWindowCondition;
        public readonly IUIAutomationCondition TabItemCondition;
        public readonly IUIAutomationCondition TermControlTextCondition;
        public readonly IUIAutomationCacheRequest WindowCache;
        public readonly IUIAutomationCacheRequest NameCache;

        public State()
        {
            Uia = new CUIAutomationClass();
            TerminalWindowCondition = Uia.CreatePropertyCondition(
                UIA_ClassNamePropertyId, TerminalWindowClass);
            TabItemCondition = Uia.CreatePropertyCondition(
                UIA_ControlTypePropertyId, UIA_TabItemControlTypeId);
            TermControlTextCondition = Uia.CreateAndCondition(
                Uia.CreatePropertyCondition(UIA_ClassNamePropertyId, "TermControl"),
                Uia.CreatePropertyCondition(UIA_IsTextPatternAvailablePropertyId, true));
            WindowCache = Uia.CreateCacheRequest();
            WindowCache.AddProperty(UIA_NativeWindowHandlePropertyId);
            WindowCache.AddProperty(UIA_NamePropertyId);
            WindowCache.AddProperty(UIA_ProcessIdPropertyId);
            NameCache = Uia.CreateCacheRequest();
            NameCache.AddProperty(UIA_NamePropertyId);
        }
    }

    /// <summary>
    /// Enumerates WT windows via a single cached scan of the desktop root's
    /// direct children. Windows whose accessibility element sits deeper are
    /// not detected.
    /// </summary>
    public static List<UiaTerminalWindow> FindTerminalWindows()
    {
        State s = s_state.Value;
        var result = new List<UiaTerminalWindow>();
        // Cached properties come back in the same cross-process call as the search, so reading
        // them below needs no further round trips.
        IUIAutomationElementArray all = s.Uia.GetRootElement().FindAllBuildCache(
            TreeScope.TreeScope_Children, s.TerminalWindowCondition, s.WindowCache);
        if (all is null) return result;

        // The same window handle may be reported more than once; only the first element for each
        // handle is kept.
        var seen = new HashSet<nint>();
        for (int i = 0; i < all.Length; i++)
        {
            IUIAutomationElement el = all.GetElement(i);
            nint hwnd = el.CachedNativeWindowHandle;
            // Elements without a native handle are skipped because the handle is the identity used
            // for deduplication.
            if (hwnd != 0 && seen.Add(hwnd))
                result.Add(new UiaTerminalWindow(hwnd, el.CachedName ?? "", el.CachedProcessId, el));
        }
        return result;
    }

    /// <summary>Names of all TabItem descendants in window order.</summary>
    public static List<string> GetTabTitles(UiaTerminalWindow window)
    {
        State s = s_state.Value;
        var titles = new List<string>();
        // Descendant scope walks the whole subtree, so cost grows with the number of tabs and
        // panes.
        IUIAutomationElementArray items = window.Element.FindAllBuildCache(
            TreeScope.TreeScope_Descendants, s.TabItemCondition, s.NameCache);
        if (items is null) return titles;
        for (int i = 0; i < items.Length; i++)
            titles.Add(items.GetElement(i).CachedName ?? "");
        return titles;
    }

    /// <summary>
    /// Reads up to <paramref name="maxChars"/> trailing characters of the
    /// first TermControl in the window that exposes TextPattern. Returns ""
    /// when none does.
    /// </summary>
    public static string ReadTail(UiaTerminalWindow window, int maxChars)
    {
        State s = s_state.Value;
        // No cache request here: the text pattern has to be read live, since terminal content
        // keeps changing.
        IUIAutomationElementArray termControls = window.Element.FindAll(
            TreeScope.TreeScope_Descendants, s.TermControlTextCondition);
        if (termControls is null) return "";

        for (int i = 0; i < termControls.Length; i++)
        {
            // Controls that match the condition but give no pattern are skipped and the next one
            // is tried.
            var pattern = termControls.GetElement(i).GetCurrentPattern(UIA_TextPatternId)
                as IUIAutomationTextPattern;
            if (pattern is null) continue;

            // Cloning leaves the document range untouched while the endpoints are moved.
            IUIAutomationTextRange range = pattern.DocumentRange.Clone();
            // Moving the start as far forward as possible collapses the range to the end of the
            // document.
            range.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
                TextUnit.TextUnit_Character, int.MaxValue);
            // Then stepping the start back by maxChars leaves at most that many trailing
            // characters; with a shorter buffer it stops at the document start.
            range.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
                TextUnit.TextUnit_Character, -maxChars);
            // -1 means no length limit; the range itself already bounds the text.
            return range.GetText(-1) ?? "";
        }
        return "";
    }

    /// <summary>True when the exception maps to UIA_E_ELEMENTNOTAVAILABLE (window closed mid-call).</summary>
    public static bool IsElementNotAvailable(Exception ex) =>
        ex is COMException ce && ce.HResult == UIA_E_ELEMENTNOTAVAILABLE;
}
