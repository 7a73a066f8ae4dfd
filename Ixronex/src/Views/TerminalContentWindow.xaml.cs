/*
 * Lists the Windows Terminal tabs on a chosen virtual desktop, grouped by their host window, and
 * reads each tab's text one after another into a viewer. On load it fills the desktop picker,
 * preselects the current desktop and runs one refresh. Each refresh may switch to the picked
 * desktop, builds the tree from the visible tabs matched against that desktop's terminal list,
 * reads the tabs in order while advancing the progress bar, and then switches back. A captured
 * read is also uploaded through the context service when the tab has a tab id. The _isLoading flag
 * keeps refreshes from overlapping and silences picker changes while a refresh runs.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Ixronex.Services;
using Ixronex.Models;

namespace Ixronex.Views;

/// <summary>
/// 개발자 모드 전용 터미널 원문 조회 창.
/// 창별로 트리를 나누어 데스크톱 상태를 명확히 보여주고,
/// 화면에 보이는 탭만 순차적으로 최신 원문을 UIA로 가져온다.
/// </summary>
public partial class TerminalContentWindow : Window
{
    /// <summary>
    /// Bound tree source with one node per terminal host window, each holding its tab nodes; it is
    /// cleared and rebuilt on every refresh.
    /// </summary>
    public ObservableCollection<TerminalWindowNode> Windows { get; } = new();
    private bool _isLoading;
    /// <summary>
    /// The tab shown in the right pane. A refresh sets it to the first tab, and tree selection also
    /// sets it. The read loop compares it by reference so that only this tab's view is redrawn.
    /// </summary>
    private TerminalTabContentNode? _selected;
    private Guid _initialDesktopId;
    /// <summary>
    /// Resolved from the app's service provider. It is null when the app or the service is
    /// unavailable, and then every upload is skipped.
    /// </summary>
    private readonly Services.IxronexContextService? _context;

    public TerminalContentWindow(Window owner)
    {
        Owner = owner;
        _context = (Application.Current as Ixronex.App)?.ServiceProvider?.GetService(typeof(Services.IxronexContextService)) as Services.IxronexContextService;
        // The window is its own DataContext so XAML can bind to Windows.
        DataContext = this;
        InitializeComponent();
        // Picker choices must exist before the first refresh, because RefreshAsync reads the
        // picker's selected item to choose the target desktop.
        Loaded += async (_, _) =>
        {
            LoadDesktopChoices();
            await RefreshAsync();
        };
    }

    private void LoadDesktopChoices()
    {
        var vd = new VirtualDesktopService();
        _initialDesktopId = vd.GetCurrentDesktopId();
        // An unnamed desktop gets a 1-based label, so the third one shows as "Desktop 3". The
        // desktop whose id matches the current one is flagged IsCurrent.
        var choices = vd.GetAllDesktops()
            .Select((desktop, index) => new VirtualDesktopChoice(
                desktop.Id,
                string.IsNullOrWhiteSpace(desktop.Name) ? $"Desktop {index + 1}" : desktop.Name,
                desktop.Id == _initialDesktopId))
            .ToList();
        DesktopPicker.ItemsSource = choices;
        // Falls back to the first desktop when none matches. With an empty list the selection
        // stays null, and a refresh then targets the current desktop.
        DesktopPicker.SelectedItem = choices.FirstOrDefault(d => d.IsCurrent) ?? choices.FirstOrDefault();
    }

    private async Task RefreshAsync()
    {
        // A call made while a refresh is running is dropped rather than queued.
        if (_isLoading) return;
        _isLoading = true;
        DesktopPicker.IsEnabled = false;
        RefreshButton.IsEnabled = false;
        ReadProgress.Visibility = Visibility.Visible;
        ReadProgress.IsIndeterminate = true;
        SummaryText.Text = "현재 데스크톱의 터미널을 찾는 중…";
        Windows.Clear();
        ShowSelection(null);

        var vd = new VirtualDesktopService();
        var originalDesktopId = vd.GetCurrentDesktopId();
        var selectedDesktop = DesktopPicker.SelectedItem as VirtualDesktopChoice;
        // With no picker choice the current desktop is the target, so no switch happens.
        var targetDesktopId = selectedDesktop?.Id ?? originalDesktopId;
        var switchedDesktop = false;

        try
        {
            // Switches only when both ids are known and differ. An empty id on either side skips
            // the switch and reads whatever desktop is current.
            if (targetDesktopId != Guid.Empty && originalDesktopId != Guid.Empty && targetDesktopId != originalDesktopId)
            {
                SummaryText.Text = $"{selectedDesktop?.DisplayName}으로 이동하는 중…";
                var switched = vd.SwitchToDesktop(targetDesktopId, null);
                // The throw lands in the catch, which shows the message. switchedDesktop stays
                // false, so the finally does not switch back.
                if (!switched) throw new InvalidOperationException("선택한 가상 데스크톱으로 이동하지 못했습니다.");
                switchedDesktop = true;
                await Task.Delay(500);
            }

            // The "N" format gives 32 hex digits without hyphens, the form compared against each
            // terminal's DesktopId. An empty target id filters by DesktopActive instead.
            var currentIdText = targetDesktopId == Guid.Empty ? "" : targetDesktopId.ToString("N");
            var desktopTerminals = (await TerminalMonitorService.GetDesktopTerminalsSafe())
                .Where(t => !string.IsNullOrEmpty(currentIdText)
                    ? string.Equals(t.DesktopId, currentIdText, StringComparison.OrdinalIgnoreCase)
                    : t.DesktopActive)
                .ToList();
            // The tree is built from the visible tabs. desktopTerminals only supplies matching
            // metadata such as the tab id.
            var visible = TerminalMonitorService.GetVisibleTerminalTabsOnCurrentDesktop();
            // Grouped and ordered case-insensitively by window handle text, so the tree order is
            // stable between refreshes.
            foreach (var group in visible.GroupBy(t => t.WtHwndHex, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToList())
            {
                var first = group.First();
                var window = new TerminalWindowNode
                {
                    DisplayName = $"창 {group.Key}  (PID {first.WtPid})"
                };
                foreach (var vt in group)
                {
                    var baseTitle = TerminalMonitorService.GetBaseTitle(vt.TabTitle);
                    // Matches by window handle and base title, preferring Ixronex-owned entries;
                    // with no match a placeholder with an empty tab id is made, so its upload is
                    // later skipped.
                    var item = desktopTerminals
                        .Where(t => string.Equals(t.WtHwndHex, vt.WtHwndHex, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(t => t.IxronexOwned)
                        .FirstOrDefault(t => string.Equals(t.BaseTitle, baseTitle, StringComparison.OrdinalIgnoreCase))
                        ?? new DesktopTerminalInfo(vt.WtHwndHex, vt.WtPid, true, "", currentIdText, "", vt.TabTitle, baseTitle, ClaudeTabState.None, "", 0, 0, "", false);
                    // The visible tab's live title overrides whatever title the matched entry
                    // held.
                    item = item with { TabTitle = vt.TabTitle, BaseTitle = baseTitle };
                    window.Tabs.Add(new TerminalTabContentNode { Terminal = item });
                }
                Windows.Add(window);
            }

            var nodes = Windows.SelectMany(w => w.Tabs).ToList();
            SummaryText.Text = nodes.Count == 0
                ? $"{selectedDesktop?.DisplayName ?? "현재 데스크톱"}에 Windows Terminal 탭이 없습니다."
                : $"{selectedDesktop?.DisplayName} · {Windows.Count}개 창 · {nodes.Count}개 탭을 읽는 중…";
            ReadProgress.IsIndeterminate = false;
            ReadProgress.Minimum = 0;
            // The maximum is at least 1, so the bar has a valid range even with zero tabs.
            ReadProgress.Maximum = Math.Max(1, nodes.Count);
            ReadProgress.Value = 0;
            if (nodes.Count > 0)
            {
                _selected = nodes[0];
                ShowSelection(_selected);
            }

            var completed = 0;
            // Tabs are read one at a time, each awaited. A throw from a read or an upload stops
            // the remaining tabs, and the catch shows the message while tabs already read keep
            // their results.
            foreach (var node in nodes)
            {
                node.SetReading();
                if (ReferenceEquals(node, _selected)) ShowSelection(node);
                // An empty or whitespace tab id is passed as null, and the tab's source window
                // handle is passed with it.
                var result = await TerminalMonitorService.TryReadTerminalContentAsync(
                    node.Terminal.TabTitle,
                    string.IsNullOrWhiteSpace(node.Terminal.TabId) ? null : node.Terminal.TabId,
                    options: new TerminalReadOptions(TerminalReadOrigin.DesktopManual, DesktopInteractionPolicy.ExplicitUserRequest, "dev_terminal_content_viewer"),
                    sourceHwndHex: node.Terminal.WtHwndHex);
                node.SetResult(result);

                // 원문을 읽은 즉시 업로드도 시도한다. 영구 식별자가 있는 탭만 대상이며,
                // 실패해도 화면 조회 결과에는 영향을 주지 않는다.
                if (result.IsCaptured)
                    node.SetUploadResult(await UploadCapturedContentAsync(node, result));

                // Redraws the pane only if this tab is still selected, since the user may pick
                // another tab during the awaits.
                if (ReferenceEquals(node, _selected)) ShowSelection(node);
                ReadProgress.Value = ++completed;
            }

            SummaryText.Text = nodes.Count == 0
                ? $"{selectedDesktop?.DisplayName ?? "현재 데스크톱"}에 Windows Terminal 탭이 없습니다."
                : $"읽기 완료 · {selectedDesktop?.DisplayName} · {Windows.Count}개 창 · {nodes.Count}개 탭";
        }
        catch (Exception ex)
        {
            LogService.Error("TerminalContentWindow.Refresh", ex);
            SummaryText.Text = $"터미널 조회 실패: {ex.Message}";
        }
        finally
        {
            // Switches back only if this refresh switched and the current desktop is still the
            // target. If the user has moved to another desktop meanwhile, that choice is kept.
            if (switchedDesktop && originalDesktopId != Guid.Empty
                && vd.GetCurrentDesktopId() == targetDesktopId)
                vd.SwitchToDesktop(originalDesktopId);
            ReadProgress.Visibility = Visibility.Collapsed;
            DesktopPicker.IsEnabled = true;
            RefreshButton.IsEnabled = true;
            // Cleared last, after the controls are re-enabled, so later refresh clicks and picker
            // changes take effect again.
            _isLoading = false;
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Builds a completed capture intent from the read result and passes it to the context service.
    /// It returns false without uploading when the context or the tab id is missing.
    /// </summary>
    private async Task<bool> UploadCapturedContentAsync(TerminalTabContentNode node, TerminalReadResult result)
    {
        if (_context is null || string.IsNullOrWhiteSpace(node.Terminal.TabId))
        {
            LogService.Log("TerminalCapture", "dev read upload skipped: context or tab id unavailable");
            return false;
        }
        // The capture time is converted to UTC, and the run id becomes "dev:" followed by its
        // round-trip "O" text, which ends in Z.
        var capturedAt = result.CapturedAtUtc.ToUniversalTime();
        var intent = new TerminalCaptureIntent
        {
            TabId = node.Terminal.TabId,
            RunId = $"dev:{capturedAt:O}",
            Phase = CapturePhase.Completed,
            RequestedAtUtc = capturedAt,
            LatestStateAtUtc = capturedAt,
            State = CaptureIntentState.Captured,
            BaseTitle = node.Terminal.BaseTitle,
            CapturedContent = result.Content,
            CapturedAtUtc = capturedAt,
        };
        var uploaded = await _context.UploadAutomaticTerminalCaptureAsync(intent, result);
        LogService.Log("TerminalCapture", $"dev read upload tabId={intent.TabId} chars={result.Content.Length} uploaded={uploaded}");
        return uploaded;
    }

    /// <summary>
    /// Only updates the prompt text; nothing is read until the refresh button is pressed.
    /// </summary>
    private void DesktopPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoading) return;
        if (DesktopPicker.SelectedItem is VirtualDesktopChoice choice)
            SummaryText.Text = $"{choice.DisplayName}을 선택했습니다. 가져오기를 누르세요.";
    }

    /// <summary>
    /// Window nodes are ignored, so only tab nodes change the shown tab.
    /// </summary>
    private void TerminalTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is TerminalTabContentNode node)
        {
            _selected = node;
            ShowSelection(node);
        }
    }

    /// <summary>
    /// A null node resets the pane to a prompt. Otherwise it shows the title, handle, tab id and
    /// status, and scrolls to the end so the latest output is visible.
    /// </summary>
    private void ShowSelection(TerminalTabContentNode? node)
    {
        if (node is null)
        {
            SelectedTitle.Text = "왼쪽에서 탭을 선택하세요";
            SelectedMeta.Text = "";
            ContentText.Text = "";
            return;
        }
        SelectedTitle.Text = node.DisplayName;
        SelectedMeta.Text = $"{node.Terminal.WtHwndHex} · tab {node.Terminal.TabId} · {node.StatusDetail}";
        ContentText.Text = node.Content;
        ContentText.ScrollToEnd();
    }
}
