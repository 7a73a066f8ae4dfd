using System.Windows;
using System.Windows.Controls;
using Ixronex.Models;
using Ixronex.Services;
using WButton = System.Windows.Controls.Button;
using Orientation = System.Windows.Controls.Orientation;
using RadioButton = System.Windows.Controls.RadioButton;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;

namespace Ixronex.Views.Dialogs;

/// <summary>
/// Dialog that previews the given slots for a restore, either resuming each slot's own Claude
/// conversation or starting a new one from its handoff note, and runs the checked ones through the
/// restore service, showing each slot's result as it arrives.
/// </summary>
public sealed class TerminalSlotRestoreWindow : Window
{
    private readonly TerminalSlotStore _store; private readonly TerminalSlotRestoreService _service; private readonly string[] _ids;
    private TerminalSlotStartMode _mode;
    private readonly List<Row> _rows = [];
    private readonly StackPanel _list = new(); private readonly TextBlock _status = Label("복원 환경을 확인하는 중…");
    private readonly RadioButton _resume = new() { Content = "기존 대화 이어가기 (같은 대화 ID로 재개)", Foreground = System.Windows.Media.Brushes.Gainsboro, Margin = new(0, 4, 16, 4) };
    private readonly RadioButton _handoff = new() { Content = "인계 문서로 새 대화 시작", Foreground = System.Windows.Media.Brushes.Gainsboro, Margin = new(0, 4, 0, 4) };
    private readonly WButton _start = new() { Content = "선택한 자리 복원", IsEnabled = false, Padding = new(12, 5, 12, 5) };
    private CancellationTokenSource? _run; private bool _closed; private string? _notice;

    public TerminalSlotRestoreWindow(TerminalSlotStore store, TerminalSlotRestoreService service, IEnumerable<string> ids, TerminalSlotStartMode mode)
    {
        // Duplicate ids are dropped, since the service refuses a slot chosen twice. Only the two
        // restore modes exist here; anything else starts as Resume.
        _store = store; _service = service; _ids = ids.Distinct().ToArray(); _mode = mode == TerminalSlotStartMode.Handoff ? mode : TerminalSlotStartMode.Resume;
        Title = "터미널 자리 복원"; Width = 780; Height = 600; MinWidth = 560; MinHeight = 400; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30)); Foreground = System.Windows.Media.Brushes.Gainsboro;
        var root = new DockPanel { Margin = new(18) }; Content = root;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0, 12, 0, 0) }; DockPanel.SetDock(actions, System.Windows.Controls.Dock.Bottom); root.Children.Add(actions);
        // Stop takes effect between slots; a launch already under way finishes its own check.
        var stop = new WButton { Content = "남은 복원 중단", Margin = new(8, 0, 0, 0), Padding = new(10, 5, 10, 5) }; stop.Click += (_, _) => { _run?.Cancel(); _notice = "다음 자리부터 중단합니다."; UpdateStatus(); };
        var refresh = new WButton { Content = "다시 확인", Margin = new(8, 0, 0, 0), Padding = new(10, 5, 10, 5) }; refresh.Click += async (_, _) => { if (_run is null) await RefreshAsync(); };
        actions.Children.Add(_start); actions.Children.Add(stop); actions.Children.Add(refresh); _start.Click += async (_, _) => await StartAsync();
        var panel = new StackPanel(); root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(Label("이전 세션이 끝났는지, 작업 폴더·브랜치·대화 기록·인계 문서를 확인한 뒤 Claude 자리만 복원합니다. 관리 세션은 마지막에 엽니다."));
        var modes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 8, 0, 8) }; modes.Children.Add(_resume); modes.Children.Add(_handoff); panel.Children.Add(modes);
        (_mode == TerminalSlotStartMode.Handoff ? _handoff : _resume).IsChecked = true;
        _resume.Checked += (_, _) => { _mode = TerminalSlotStartMode.Resume; UpdateRows(); };
        _handoff.Checked += (_, _) => { _mode = TerminalSlotStartMode.Handoff; UpdateRows(); };
        panel.Children.Add(_list); panel.Children.Add(_status);
        Loaded += async (_, _) => await RefreshAsync(); Closed += (_, _) => _closed = true;
    }

    /// <summary>Rebuilds every row from a fresh preview; Start stays off until it succeeds.</summary>
    private async Task RefreshAsync()
    {
        _start.IsEnabled = false;
        try
        {
            var previews = await _service.PreviewAsync(_ids);
            if (_closed) return;
            _rows.Clear(); _list.Children.Clear();
            foreach (var preview in previews)
            {
                var slot = preview.Slot; var e = preview.Evidence;
                // Every row starts checked unless its name is excluded by default; UpdateRows then
                // unchecks and disables rows the current mode cannot restore.
                var select = new CheckBox { IsChecked = !SessionCloseout.IsDefaultExcluded(slot.Name), VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new(0, 2, 8, 0) };
                var status = Label("");
                var detail = new StackPanel();
                detail.Children.Add(Label($"{slot.ProjectName} / {slot.RepoKey} · {slot.Name} · {slot.Kind}"));
                detail.Children.Add(Label($"데스크탑 {e.DesktopName ?? slot.DesktopId} · 작업 폴더 {e.Directory ?? "미확인"} · 브랜치 {e.Branch ?? "미확인"}"));
                detail.Children.Add(Label($"대화 기록 {(e.HasTranscript ? "있음" : "없음")} · 인계 문서 {e.Handoff?.RelativePath ?? "없음"}"));
                detail.Children.Add(status);
                var row = new DockPanel { Margin = new(0, 8, 0, 8) }; row.Children.Add(select); row.Children.Add(detail); _list.Children.Add(row);
                _rows.Add(new(preview, select, status));
            }
            UpdateRows();
        }
        catch (Exception ex) { if (!_closed) { _notice = ex.Message; UpdateStatus(); } }
    }

    /// <summary>Applies the chosen mode: rows it cannot restore are unchecked, disabled and show why.</summary>
    private void UpdateRows()
    {
        foreach (var row in _rows)
        {
            var (can, reason) = _mode == TerminalSlotStartMode.Resume
                ? (row.Preview.CanResume, row.Preview.ResumeReason)
                : (row.Preview.CanHandoff, row.Preview.HandoffReason);
            row.Select.IsEnabled = can && _run is null;
            if (!can) row.Select.IsChecked = false;
            row.Status.Text = can ? "복원 가능" : reason ?? "복원할 수 없습니다.";
        }
        _start.IsEnabled = _store.CanWrite && _run is null && _rows.Any(r => r.Select.IsEnabled);
        UpdateStatus();
    }

    private async Task StartAsync()
    {
        if (_run is not null) return;
        var chosen = _rows.Where(r => r.Select.IsChecked == true && r.Select.IsEnabled).ToArray();
        if (chosen.Length == 0) { _notice = "복원할 자리를 선택해 주세요."; UpdateStatus(); return; }
        var list = string.Join("\n", chosen.Select(r => $"{r.Preview.Slot.ProjectName}/{r.Preview.Slot.RepoKey} · {r.Preview.Slot.Name}"));
        var how = _mode == TerminalSlotStartMode.Resume ? "기존 대화를 이어서" : "인계 문서로 새 대화를 시작해";
        if (MessageBox.Show(this, $"{chosen.Length}개 자리를 {how} 엽니다.\n\n{list}", "복원 확인", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        var mode = _mode;
        _run = new CancellationTokenSource(); _notice = null; _start.IsEnabled = false;
        foreach (var row in _rows) row.Select.IsEnabled = false;
        _resume.IsEnabled = _handoff.IsEnabled = false;
        try
        {
            // Results arrive one slot at a time; a slot skipped after a stop gets no result.
            var results = await _service.RunAsync(chosen.Select(r => r.Preview).ToArray(), mode, result => Dispatcher.Invoke(() =>
            {
                if (_rows.FirstOrDefault(r => r.Preview.Slot.Id == result.Id) is { } row)
                    row.Status.Text = (result.Success ? "✓ " : "✕ ") + result.Detail;
            }), _run.Token);
            if (!_closed) _notice = $"복원 {results.Count(r => r.Success)}/{chosen.Length} 완료. 실패한 자리는 다시 확인한 뒤 재시도하세요.";
        }
        catch (Exception ex) { if (!_closed) _notice = ex.Message; }
        finally
        {
            _run.Dispose(); _run = null;
            if (!_closed) { _resume.IsEnabled = _handoff.IsEnabled = true; UpdateStatus(); }
        }
    }

    private void UpdateStatus()
    {
        _status.Text = (_store.Error is not null ? "저장 오류: " + _store.Error + "\n" : "") + (_notice ?? "");
    }

    private static TextBlock Label(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new(0, 2, 0, 2), Foreground = System.Windows.Media.Brushes.Gainsboro };
    private sealed record Row(TerminalSlotRestorePreview Preview, CheckBox Select, TextBlock Status);
}
