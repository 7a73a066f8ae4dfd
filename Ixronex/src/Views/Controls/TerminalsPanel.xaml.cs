/*
 * Shows a note popover for each terminal row, where the user writes a free-text note per session
 * and sees that session's last few title-state changes. The panel also opens a session history
 * window and offers a header menu that ends sessions whose window has closed. Hovering drives the
 * popover through three shared fields: `_hoveredVm` marks the open row, `_isPlaceholder` marks
 * hint text, and `_closeDelay` defers closing. Leaving a row or the card starts the timer,
 * entering either one stops it, and the tick closes the popover and saves the note. A window hook
 * makes clicks on the popover leave the main window active.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Ixronex.Services;
using Ixronex.ViewModels;

namespace Ixronex.Views.Controls;

public partial class TerminalsPanel : UserControl
{
    /// <summary>
    /// Both brushes are static and shared; the colour tells the user whether the box holds hint
    /// text or a real note.
    /// </summary>
    private static readonly Brush s_placeholderFg = new SolidColorBrush(Color.FromRgb(0x42, 0x42, 0x42));
    private static readonly Brush s_noteFg        = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8));

    /// <summary>
    /// Row whose note is open, or null while the popover is closed; CloseNote saves into it and
    /// clears it.
    /// </summary>
    private TerminalTabViewModel? _hoveredVm;
    /// <summary>
    /// True while the box shows the hint text; CloseNote skips saving then, so the hint is never
    /// stored as a note.
    /// </summary>
    private bool _isPlaceholder;
    private const string kPlaceholder = "지금 무슨 작업인지 적어보세요\n다음 작업, 막힌 점, 기억할 내용…";

    /// <summary>
    /// Source currently hooked, kept so the hook can be removed before rehooking or on close.
    /// </summary>
    private HwndSource? _popupHwndSource;

    /// <summary>
    /// The 180 ms grace period lets the pointer cross from a row to the card; a MouseEnter on
    /// either one stops it.
    /// </summary>
    private readonly DispatcherTimer _closeDelay = new()
        { Interval = TimeSpan.FromMilliseconds(180) };

    public TerminalsPanel()
    {
        InitializeComponent();
        // The tick stops the timer first, so each Start leads to at most one close.
        _closeDelay.Tick += (_, _) => { _closeDelay.Stop(); CloseNote(save: true); };
    }

    // ── 창 없는 세션 정리 ───────────────────────────────────
    private void TerminalsHeader_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement header)
            return;

        // The list is captured when the menu opens, and the click handler kills this same list.
        var orphans = OrphanSessionDetector.Current;
        var menu = new ContextMenu { PlacementTarget = header };

        // With no orphans the menu shows only a single disabled entry.
        if (orphans.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "창 없는 세션 없음", IsEnabled = false });
        }
        else
        {
            var item = new MenuItem
            {
                Header  = $"🧹 창 없는 세션 정리 ({orphans.Count})",
                ToolTip = string.Join("\n",
                    orphans.Select(o => $"{o.DesktopName} · {o.Repo} · {o.Title} (PID {o.PsPid}, {o.SinceUtc.ToLocalTime():MM-dd HH:mm}부터)")),
            };
            // The confirmation defaults to No, and only an explicit Yes goes on to kill processes.
            item.Click += async (_, _) =>
            {
                string list = string.Join("\n",
                    orphans.Select(o => $"• {o.DesktopName} · {o.Repo} · {o.Title}"));

                var answer = MessageBox.Show(Window.GetWindow(this),
                    "창이 닫혔는데 프로세스만 남아 있는 세션입니다.\n\n" + list + "\n\n프로세스를 종료할까요? (되돌릴 수 없습니다)",
                    "창 없는 세션 정리",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes)
                    return;

                // Full success shows nothing; a second box appears only when at least one kill
                // failed.
                var (killed, failed) = await OrphanSessionDetector.KillAsync(orphans);
                if (failed > 0)
                    MessageBox.Show(Window.GetWindow(this), $"{killed}개 종료, {failed}개 실패 — 로그의 [orphan-kill]을 확인하세요.",
                        "창 없는 세션 정리", MessageBoxButton.OK, MessageBoxImage.Warning);
            };
            menu.Items.Add(item);
        }

        // The menu is opened by hand, and marking the event handled keeps another context menu
        // from also appearing.
        menu.IsOpen = true;
        e.Handled = true;
    }

    // ── Terminal row hover handling ──────────────────────────────────

    private void TerminalRow_MouseEnter(object sender, MouseEventArgs e)
    {
        // Stopping a pending close lets the pointer come back from the card, or move between rows,
        // without the popover shutting.
        _closeDelay.Stop();

        var vm = (sender as FrameworkElement)?.DataContext as TerminalTabViewModel;
        if (vm is null) return;

        // Moved to a different row — save and reset
        if (_hoveredVm is not null && !ReferenceEquals(_hoveredVm, vm))
            CloseNote(save: true);

        // Re-entering the row whose popover is still open (for example, card then back to the row)
        // keeps the current edits.
        if (ReferenceEquals(_hoveredVm, vm))
            return;

        _hoveredVm = vm;
        OpenNote(sender as UIElement, vm);
    }

    /// <summary>
    /// Leaving only starts the grace timer, so the pointer can reach the card.
    /// </summary>
    private void TerminalRow_MouseLeave(object sender, MouseEventArgs e) => _closeDelay.Start();

    // ── NoteCard hover handling ──────────────────────────────────────

    private void NoteCard_MouseEnter(object sender, MouseEventArgs e) => _closeDelay.Stop();
    private void NoteCard_MouseLeave(object sender, MouseEventArgs e) => _closeDelay.Start();

    /// <summary>
    /// The popover window refuses mouse activation, so keyboard focus is set explicitly here.
    /// </summary>
    private void NoteCard_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        NoteCardTextBox.Focus();
        Keyboard.Focus(NoteCardTextBox);
    }

    // ── Popup WS_EX_NOACTIVATE ───────────────────────────────────────

    private void NotePopup_Opened(object sender, EventArgs e)
    {
        // Defer until the popup's HwndSource has been created
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // The old hook is removed first so reopening never adds a second hook.
            _popupHwndSource?.RemoveHook(PopupWndProc);
            _popupHwndSource = PresentationSource.FromVisual(NoteCard) as HwndSource;
            _popupHwndSource?.AddHook(PopupWndProc);
        });
    }

    private void NotePopup_Closed(object sender, EventArgs e)
    {
        // Dropping the source here keeps a later Opened from unhooking a window that is already
        // gone.
        _popupHwndSource?.RemoveHook(PopupWndProc);
        _popupHwndSource = null;
    }

    /// <summary>
    /// Answering WM_MOUSEACTIVATE with MA_NOACTIVATE stops clicks from activating the popover's
    /// window. Every other message passes through unhandled.
    /// </summary>
    private static IntPtr PopupWndProc(
        IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_MOUSEACTIVATE = 0x0021;
        const int MA_NOACTIVATE    = 1;

        if (msg == WM_MOUSEACTIVATE)
        {
            handled = true;
            return MA_NOACTIVATE;
        }

        return IntPtr.Zero;
    }

    // ── Textarea focus/placeholder ───────────────────────────────────

    private void NoteCardTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // The box is cleared only when it shows the hint, so real text is never wiped on focus.
        if (!_isPlaceholder) return;
        _isPlaceholder = false;
        NoteCardTextBox.Text = "";
        NoteCardTextBox.Foreground = s_noteFg;
    }

    private void NoteCardTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Whitespace-only text counts as empty and turns back into the hint, after which CloseNote
        // does not save it.
        if (!string.IsNullOrWhiteSpace(NoteCardTextBox.Text)) return;
        _isPlaceholder = true;
        NoteCardTextBox.Text = kPlaceholder;
        NoteCardTextBox.Foreground = s_placeholderFg;
    }

    private void NoteCardTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes and saves at once; the timer is stopped so no pending tick is left
        // running.
        if (e.Key == Key.Escape)
        {
            _closeDelay.Stop();
            CloseNote(save: true);
        }
    }

    // ── Open / Close popover ─────────────────────────────────────────

    private void OpenNote(UIElement? target, TerminalTabViewModel vm)
    {
        // An empty or null note starts the box in hint mode.
        bool hasNote = !string.IsNullOrEmpty(vm.NoteText);
        _isPlaceholder = !hasNote;
        NoteCardTextBox.Text       = hasNote ? vm.NoteText : kPlaceholder;
        NoteCardTextBox.Foreground = hasNote ? s_noteFg : s_placeholderFg;

        // A missing memo service or session gives null, and RenderHistory then hides the section.
        var session = GetMemoService()?.GetSession(vm.SessionKey);
        RenderHistory(session?.TitleHistory);

        NotePopup.PlacementTarget = target;
        NotePopup.IsOpen = true;
    }

    private void CloseNote(bool save)
    {
        // This guard makes repeated closes harmless, for example a tick arriving after Escape has
        // already closed the popover.
        if (!NotePopup.IsOpen) return;

        if (save && _hoveredVm is not null && !_isPlaceholder)
        {
            // The trimmed text is saved through the dashboard and copied onto the view model, so
            // the next open shows it.
            var text = NoteCardTextBox.Text.Trim();
            GetDashboard()?.SaveNote(_hoveredVm.SessionKey, text);
            _hoveredVm.NoteText = text;
        }

        NotePopup.IsOpen = false;
        // Clearing this lets the next MouseEnter on the same row open the popover again.
        _hoveredVm = null;
    }

    private void RenderHistory(IReadOnlyList<TerminalTitleEvent>? history)
    {
        HistoryItems.Children.Clear();

        // Keeps the last five events in their original order, oldest first.
        var recent = history?.TakeLast(5).ToList();
        if (recent is null || recent.Count == 0)
        {
            HistorySection.Visibility = Visibility.Collapsed;
            return;
        }

        HistorySection.Visibility = Visibility.Visible;

        foreach (var ev in recent)
        {
            // Any unrecognised state falls back to a grey dot and the Idle label.
            Color dotColor = ev.State switch
            {
                "working" => Color.FromRgb(0xFF, 0xA5, 0x00),
                "done"    => Color.FromRgb(0x4E, 0xC9, 0xB0),
                "asking"  => Color.FromRgb(0xFF, 0xCC, 0x00),
                _         => Color.FromRgb(0x3A, 0x3A, 0x3A),
            };
            string label = ev.State switch
            {
                "working" => "Working",
                "done"    => "Done",
                "asking"  => "Asking",
                _         => "Idle",
            };
            // A title longer than 36 characters is cut to 33 plus an ellipsis, so a 40-character
            // title becomes 34 characters.
            string baseTitle = TerminalMonitorService.GetBaseTitle(ev.Title);
            if (baseTitle.Length > 36)
                baseTitle = baseTitle[..33] + "…";

            var dot = new System.Windows.Controls.TextBlock
            {
                Text       = "•  ",
                Foreground = new System.Windows.Media.SolidColorBrush(dotColor),
                FontSize   = 10,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            };
            // The label is left-aligned in 7 columns, the length of "Working", so titles line up
            // in the monospaced font.
            var text = new System.Windows.Controls.TextBlock
            {
                Text         = $"{label,-7}  {baseTitle}",
                Foreground   = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0x4A, 0x4A, 0x4A)),
                FontSize     = 10,
                FontFamily   = new System.Windows.Media.FontFamily("Consolas"),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            };
            var row = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin      = new Thickness(0, 1, 0, 1),
            };
            row.Children.Add(dot);
            row.Children.Add(text);
            HistoryItems.Children.Add(row);
        }
    }

    private void TerminalHistory_Click(object sender, RoutedEventArgs e)
    {
        // Walks from the menu item to the row's view model; any mismatch along the way silently
        // does nothing.
        if (sender is not MenuItem mi) return;
        if (mi.Parent is not ContextMenu ctx) return;
        if (ctx.PlacementTarget is not FrameworkElement fe) return;
        if (fe.DataContext is not TerminalTabViewModel vm) return;
        OpenTerminalHistory(vm.SessionKey);
    }

    // ── Session history window ──────────────────────────────

    private void TerminalRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a second click counts, so a single click still reaches the row's own handling.
        if (e.ClickCount != 2 || sender is not FrameworkElement fe) return;
        if (fe.DataContext is not TerminalTabViewModel vm) return;

        // The double-click that opens the viewer must not also fire the click-to-focus
        // action on the terminal row, nor leave a note popover dangling.
        _closeDelay.Stop();
        CloseNote(save: true);
        OpenTerminalHistory(vm.SessionKey);
        e.Handled = true;
    }

    private void NoteDetailLink_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The view model is captured before CloseNote clears `_hoveredVm`.
        var vm = _hoveredVm;
        CloseNote(save: true);
        if (vm is not null)
            OpenTerminalHistory(vm.SessionKey);
        e.Handled = true;
    }

    private void OpenTerminalHistory(string sessionKey)
    {
        var dashboard = GetDashboard();
        var service = dashboard?.HistoryService;
        if (service is null) return;

        // The session key is looked up as a base title; if nothing matches, no window opens.
        var session = service.FindByBaseTitle(sessionKey);
        if (session is null) return;

        // `dashboard` is non-null here because `service` came from it; the window is owned by this
        // control's window and shown modelessly.
        var window = new TerminalHistoryWindow(session, service, dashboard!.MemoService!)
            { Owner = Window.GetWindow(this) };
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Both return null unless DataContext is a WorkspaceViewModel, and callers treat null as
    /// nothing to do.
    /// </summary>
    private DashboardViewModel? GetDashboard()  => (DataContext as WorkspaceViewModel)?.Dashboard;
    private TerminalMemoService? GetMemoService() => GetDashboard()?.MemoService;
}
