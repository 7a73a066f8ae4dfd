/*
 * Builds a WPF dialog for picking terminal slots, sending each one a documentation request and
 * then closing it. On load it starts a one-second timer and asks the close service to preview the
 * given ids. It builds one row per preview, each with a select box, a manager box and a status
 * label. Start gathers the checked rows into a request, validates it, asks the user to confirm,
 * saves the edited templates and awaits the service run. Progress is read from the slot store on
 * each timer tick rather than from the run itself. `_running` blocks a second start or refresh,
 * and `_closed` stops UI updates once the window is gone.
 */
using System.Windows;
using System.Windows.Controls;
using Ixronex.Models;
using Ixronex.Services;
using WButton = System.Windows.Controls.Button;
using Orientation = System.Windows.Controls.Orientation;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using TextBox = System.Windows.Controls.TextBox;

namespace Ixronex.Views.Dialogs;

public sealed class TerminalSlotCloseWindow : Window
{
    /// <summary>
    /// `_ids` is deduplicated in the constructor, and the same set drives preview, cancel and the
    /// progress filter. `_config` may be null, in which case templates fall back to the built-in
    /// text and are never saved.
    /// </summary>
    private readonly TerminalSlotStore _store; private readonly TerminalSlotCloseService _service;private readonly ConfigService? _config; private readonly string[] _ids;
    private readonly List<Row> _rows = [];
    private readonly StackPanel _list = new(); private readonly TextBlock _status = Label("실제 세션을 확인하는 중…");
    private readonly CheckBox _viaManager = new() { Content = "관리 세션에 요청 (레포마다 선택된 관리자 1명)", Foreground = System.Windows.Media.Brushes.Gainsboro, Margin = new(0, 10, 0, 8) };
    private readonly TextBox _eachTemplate = TemplateBox(); private readonly TextBox _managerTemplate = TemplateBox();
    private readonly WButton _start = new() { Content = "선택한 세션 문서화하고 종료", IsEnabled = false, Padding = new(12, 5, 12, 5) };
    /// <summary>
    /// `_running` is true only from confirmation until the run finishes. `_closed` is set by the
    /// Closed event. `_notice` is an extra message appended below the counters on every progress
    /// update.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) }; private bool _closed, _running; private string? _notice;
    public TerminalSlotCloseWindow(TerminalSlotStore store, TerminalSlotCloseService service, IEnumerable<string> ids, ConfigService? config = null)
    {
        _store = store;_service=service; _ids=ids.Distinct().ToArray(); _config = config;Title = "터미널 문서화·종료"; Width = 860; Height = 720; MinWidth = 600; MinHeight = 480; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30)); Foreground = System.Windows.Media.Brushes.Gainsboro;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Ixronex;component/Themes/WorkspaceStyles.xaml", UriKind.Relative) });
        var root = new DockPanel { Margin = new(18) }; Content = root;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0, 12, 0, 0) }; DockPanel.SetDock(actions, System.Windows.Controls.Dock.Bottom); root.Children.Add(actions);
        // Cancel is sent for every id in this dialog, not just the checked rows, and it does not
        // end an awaiting `StartAsync`.
        var stop = new WButton { Content = "이 범위 마감 중단", Margin = new(8, 0, 0, 0), Padding = new(10, 5, 10, 5) }; stop.Click += (_, _) => { _service.Cancel(_ids); _notice = "다음 입력부터 중단합니다. 이미 전달된 요청은 취소되지 않습니다."; UpdateProgress(); };
        // Ignored while a run is active, so rows cannot be rebuilt under a running request.
        var refresh = new WButton { Content = "대상 다시 확인", Margin = new(8, 0, 0, 0), Padding = new(10, 5, 10, 5) }; refresh.Click += async (_, _) => { if (!_running) await RefreshTargetsAsync(); };
        actions.Children.Add(_start); actions.Children.Add(stop); actions.Children.Add(refresh); _start.Click += async (_, _) => await StartAsync();
        var panel = new StackPanel(); root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(Label("대상·종류·데스크탑을 확인하고 시작하세요. Claude만 자동 마감할 수 있습니다.")); panel.Children.Add(Label("문서·완료 보고·모든 worktree의 커밋/push를 확인한 뒤 /exit → 셸 exit 순으로 종료합니다. 실패한 세션은 남깁니다."));
        panel.Children.Add(_list); panel.Children.Add(_viaManager);
        var templates = new System.Windows.Controls.TabControl { Height = 210, Margin = new(0, 4, 0, 10) };
        templates.Items.Add(new System.Windows.Controls.TabItem { Header = "각자 마감 문구", Content = _eachTemplate });
        templates.Items.Add(new System.Windows.Controls.TabItem { Header = "관리자 마감 문구", Content = _managerTemplate });
        panel.Children.Add(templates);
        // Switching mode shows the matching template tab and re-evaluates whether the manager
        // boxes can be used.
        _viaManager.Checked += (_, _) => { templates.SelectedIndex = 1; UpdateManagerChoice(); };
        _viaManager.Unchecked += (_, _) => { templates.SelectedIndex = 0; UpdateManagerChoice(); };
        // A setting only overrides the default text when it is non-null, so a missing config or an
        // unset value both give the defaults below. The `{name}`, `{handoff}` and similar
        // placeholders are left as typed here.
        var settings = config?.LoadSettings();
        _eachTemplate.Text = settings?.SessionCloseTemplate ?? "이 세션 이름은 「{name}」이다. 남은 작업과 다음에 이어갈 일을 {handoff}에 정리해(맨 위 머리말: name: {name}, role: {role}, manager: {manager}, sessionId: {sessionId}, customName: {customName}, branch, worktree, closeId: {closeId}). 그다음 커밋하고 이 레포 규칙대로 머지한 뒤 원격(GitHub·깃오키)까지 push해서 동기화해. 다 끝나면 「마감 완료」라고 답해. 세션 종료는 옥희가 한다.";
        _managerTemplate.Text = settings?.SessionCloseManagerTemplate ?? "너는 관리 세션 「{name}」이다. 이 레포의 동료 세션 {peers}도 함께 마감한다. 각 동료에게 SendMessage로 지시해: 남은 작업을 docs/handoff/sessions/<자기 세션 이름>.md에 정리하고(머리말 name, role: peer, manager: {name}, sessionId·customName: 위 목록의 자기 값, branch, worktree, closeId: {closeId}) 커밋·머지·push 동기화한 뒤 너에게 보고하라고. 너도 남은 작업과 동료 현황을 {handoff}에 정리하고(머리말 name: {name}, role: manager, sessionId: {sessionId}, customName: {customName}, closeId: {closeId}) 커밋·머지·push 동기화해. 동료 보고까지 모두 받으면 「마감 완료」라고 답해. 세션 종료는 옥희가 한다.";
        panel.Children.Add(Label("위 문구에는 커밋·머지·push 요청이 포함될 수 있습니다. 시작 전 내용을 검토하세요. 전송 시 대상 콘솔에 입력 중이던 글은 지워집니다.")); panel.Children.Add(_status);
        // The first preview happens on Loaded rather than in the constructor. The timer is stopped
        // on close so ticks don't touch the store afterwards.
        _timer.Tick += (_, _) => UpdateProgress(); Loaded += async (_, _) => { _timer.Start(); await RefreshTargetsAsync(); }; Closed += (_, _) => { _closed = true; _timer.Stop(); };
    }

    public async Task RefreshTargetsAsync()
    {
        // Start stays disabled during the preview and is enabled again only when the store is
        // writable and at least one row has a target. A failed preview leaves it disabled.
        _start.IsEnabled = false;
        try
        {
            var previews = await _service.PreviewAsync(_ids);
            // If the window closed during the await, the results are dropped instead of building
            // controls for a dead window.
            if (_closed) return;
            _rows.Clear(); _list.Children.Clear();
            foreach (var preview in previews)
            {
                var slot = preview.Slot;
                // Rows without a target cannot be selected. Rows with a target start checked
                // unless either the slot name or the agent name is excluded by default.
                var select = new CheckBox { IsEnabled = preview.Target is not null, IsChecked = preview.Target is not null && !SessionCloseout.IsDefaultExcluded(slot.Name) && !SessionCloseout.IsDefaultExcluded(preview.Target.AgentName), VerticalAlignment = System.Windows.VerticalAlignment.Top };
                // Starts checked if the slot is recorded as its own close manager or its name
                // looks like a manager. It is enabled only when manager mode was on at build time;
                // later toggles go through `UpdateManagerChoice`.
                var manager = new CheckBox { Content = "관리", Foreground = System.Windows.Media.Brushes.Gainsboro, IsEnabled = preview.Target is not null && _viaManager.IsChecked == true, IsChecked = slot.CloseManagerId == slot.Id || SessionCloseout.LooksLikeManager(slot.Name), Margin = new(10, 0, 8, 0) };
                // Keeps at most one checked manager per repo group: checking one also selects its
                // row and unchecks the others sharing that group. The lambda reads `_rows` at
                // click time, so rows added later in this loop are included.
                manager.Checked += (_, _) => { select.IsChecked = true; foreach (var other in _rows.Where(r => r.Manager != manager && r.Preview.Target?.RepoGroup == preview.Target?.RepoGroup)) other.Manager.IsChecked = false; };
                var status = Label(preview.Reason ?? "선택 가능");
                var detail = new StackPanel();
                detail.Children.Add(Label($"{slot.ProjectName} / {slot.RepoKey} · {slot.Name}" + (preview.Target is null ? "" : " → " + preview.Target.AgentName)));
                detail.Children.Add(Label($"{slot.Kind} · 데스크탑 {slot.DesktopId}\n{preview.Target?.WorkingDirectory}"));
                detail.Children.Add(status);
                var row = new DockPanel { Margin = new(0, 9, 0, 9) }; row.Children.Add(select); row.Children.Add(manager); row.Children.Add(detail); _list.Children.Add(row);
                _rows.Add(new(preview, select, manager, status));
            }
            // `UpdateProgress` runs right away so rows whose slots already carry a close phase
            // show it instead of the preview reason.
            _start.IsEnabled = _store.CanWrite && _rows.Any(r => r.Preview.Target is not null); UpdateProgress();
        }
        catch (Exception ex) { if (!_closed) { _notice = ex.Message; UpdateProgress(); } }
    }
    /// <summary>
    /// Manager boxes are locked during a run and for rows without a target, whatever the mode.
    /// </summary>
    private void UpdateManagerChoice() { foreach (var row in _rows) row.Manager.IsEnabled = !_running && row.Preview.Target is not null && _viaManager.IsChecked == true; }

    private async Task StartAsync()
    {
        if (_running) return;
        // Only checked rows that have a target are sent; the null-forgiving operator relies on
        // that filter.
        var targets = _rows.Where(r => r.Select.IsChecked == true && r.Preview.Target is not null).Select(r => r.Preview.Target!).ToArray();
        // Manager ids are collected even when manager mode is off; the request carries the mode
        // flag separately.
        var managers = _rows.Where(r => r.Select.IsChecked == true && r.Manager.IsChecked == true).Select(r => r.Preview.Slot.Id).ToHashSet();
        var request = new TerminalSlotCloseRequest(targets, managers, _viaManager.IsChecked == true, _eachTemplate.Text, _managerTemplate.Text);
        try
        {
            // Any exception from `Validate` skips the confirmation and shows up as the notice
            // through the catch below.
            TerminalSlotCloseService.Validate(request); var list = string.Join("\n", targets.Select(t => $"{t.Slot.ProjectName}/{t.Slot.RepoKey} · {t.AgentName} · {t.Slot.DesktopId}"));
            // Cancelling the dialog returns before any state changes, so nothing is saved or
            // locked.
            if (MessageBox.Show(this, $"{targets.Length}개 세션에 문서화 요청을 보내고 검증 후 정상 종료합니다.\n\n{list}\n\n선택한 마감 문구의 커밋·머지·push 요청을 검토했나요?\n대상 콘솔의 입력 중인 글이 지워집니다.", "마감 시작 확인", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            // Templates are saved only after confirmation, reloading settings first so other
            // fields keep their stored values.
            if (_config is not null) { var settings = _config.LoadSettings(); settings.SessionCloseTemplate = _eachTemplate.Text; settings.SessionCloseManagerTemplate = _managerTemplate.Text; _config.SaveSettings(settings); }
            // Rows stay disabled after the run ends; only a refresh rebuilds them as selectable.
            _notice = null; _running = true; _start.IsEnabled = false; foreach (var row in _rows) { row.Select.IsEnabled = false; row.Manager.IsEnabled = false; }
            // The await lasts for the whole close, while the timer keeps updating the view. The
            // finally block releases `_running` even on failure.
            await _service.RunAsync(request); if (!_closed) { _notice = "작업이 끝났습니다. 실패한 대상은 다시 확인 후 선택해서 재시도할 수 있습니다."; UpdateProgress(); }
        }
        catch (Exception ex) { if (!_closed) { _notice = ex.Message; UpdateProgress(); } }
        finally { _running = false; }
    }

    private void UpdateProgress()
    {
        // Current slot state comes from the store, limited to this dialog's ids. A slot that has
        // vanished simply gets no match below.
        var slots = _store.Current.Where(s => _ids.Contains(s.Id)).ToArray();
        foreach (var row in _rows)
        {
            var slot = slots.FirstOrDefault(s => s.Id == row.Preview.Slot.Id);
            // A missing slot or phase None falls back to the preview reason. Otherwise the row
            // shows the phase label and close detail.
            row.Status.Text = slot is null || slot.ClosePhase is TerminalSlotClosePhase.None ? row.Preview.Reason ?? "선택 가능" : $"{PhaseLabel(slot.ClosePhase)} · {slot.CloseDetail}";
        }
        // Picks the ordinally greatest close id as the latest run; for example, of "a1" and "b2",
        // "b2" is chosen. The counters then cover only slots from that run, or all slots if none
        // has a close id.
        var latest = slots.Select(s => s.LastCloseId).Where(s => s is not null).OrderBy(s => s, StringComparer.Ordinal).LastOrDefault();
        var visible = latest is null ? slots : slots.Where(s => s.LastCloseId == latest).ToArray();
        // A store error is appended so a failed save is visible while counts continue.
        _status.Text = $"문서화 {visible.Count(s => s.CloseDocumented)}/{visible.Length} · 종료 {visible.Count(s => s.ClosePhase == TerminalSlotClosePhase.Done)}/{visible.Length}" + (_store.Error is not null ? "\n저장 오류: " + _store.Error : "") + "\n창을 닫아도 마감은 계속됩니다. 중단은 아직 보내지 않은 입력부터 적용합니다.";
        if (_notice is not null) _status.Text += "\n" + _notice;
    }

    private static System.Windows.Controls.TextBlock Label(string text) => new() { Text = text, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new(0, 2, 0, 2), Foreground = System.Windows.Media.Brushes.Gainsboro };
    /// <summary>
    /// None and any unlisted phase fall through to the default label.
    /// </summary>
    private static string PhaseLabel(TerminalSlotClosePhase phase) => phase switch { TerminalSlotClosePhase.Documenting => "문서화 요청", TerminalSlotClosePhase.Waiting => "확인 대기", TerminalSlotClosePhase.Verifying => "검증", TerminalSlotClosePhase.Exiting => "종료 중", TerminalSlotClosePhase.Done => "완료", TerminalSlotClosePhase.Failed => "실패", TerminalSlotClosePhase.Canceled => "중단", _ => "대기" };
    /// <summary>
    /// Multi-line, wrapping editor for a close template; Enter inserts a newline rather than
    /// triggering a button.
    /// </summary>
    private static TextBox TemplateBox() => new() { AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 37, 38)), Foreground = System.Windows.Media.Brushes.Gainsboro, Padding = new(8) };
    /// <summary>
    /// Ties a preview to its row controls so progress and start can read selection and update
    /// status by slot id.
    /// </summary>
    private sealed record Row(TerminalSlotClosePreview Preview, CheckBox Select, CheckBox Manager, TextBlock Status);
}
