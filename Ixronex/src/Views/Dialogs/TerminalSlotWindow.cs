using System.Windows;
using System.Windows.Controls;
using Ixronex.Models;
using Ixronex.Services;
using WButton = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;

namespace Ixronex.Views.Dialogs;

/// <summary>
/// Dialog that defines a terminal slot: name, agent kind, working folder (the repo or one of its
/// worktrees), target desktop and window group. Saving checks each value and leaves the slot in
/// <see cref="Result"/>; the caller stores it (Add for a new slot, Edit for an existing one).
/// </summary>
public sealed class TerminalSlotWindow : Window
{
    private readonly string _project, _repoKey, _repoPath; private readonly TerminalSlot? _slot;
    private readonly TextBox _name = Box(); private readonly TextBox _group = Box();
    private readonly ComboBox _kind = new() { Margin = new(0, 2, 0, 8) };
    private readonly ComboBox _folder = new() { IsEditable = true, Margin = new(0, 2, 0, 8) };
    private readonly ComboBox _desktop = new() { Margin = new(0, 2, 0, 8) };
    private readonly TextBlock _error = Label(""); private readonly TextBlock _branch = Label("");

    /// <summary>The slot as saved in the dialog; null until Save succeeds.</summary>
    public TerminalSlot? Result { get; private set; }

    public TerminalSlotWindow(string project, string repoKey, string repoPath, TerminalSlot? slot = null,
        TerminalSlotKind kind = TerminalSlotKind.Claude, bool openAfterSave = false)
    {
        _project = project; _repoKey = repoKey; _repoPath = repoPath; _slot = slot;
        Title = slot is null ? "터미널 자리 추가 · " + repoKey : "자리 설정 · " + slot.Name; Width = 560; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30)); Foreground = System.Windows.Media.Brushes.Gainsboro;
        var panel = new StackPanel { Margin = new(18) }; Content = panel;
        panel.Children.Add(Label($"{project} / {repoKey}\n{repoPath}"));
        panel.Children.Add(Label("이름")); panel.Children.Add(_name);
        panel.Children.Add(Label("종류")); panel.Children.Add(_kind);
        panel.Children.Add(Label("작업 폴더 (레포 기준 상대 경로, worktree 선택 가능)")); panel.Children.Add(_folder); panel.Children.Add(_branch);
        panel.Children.Add(Label("데스크탑")); panel.Children.Add(_desktop);
        panel.Children.Add(Label("창 묶음 (같은 데스크탑의 같은 묶음은 한 창의 탭으로 열립니다)")); panel.Children.Add(_group);
        _error.Foreground = System.Windows.Media.Brushes.Salmon; panel.Children.Add(_error);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0, 12, 0, 0) }; panel.Children.Add(actions);
        var save = new WButton { Content = openAfterSave ? "저장하고 새 대화 열기" : "저장", IsDefault = true, Padding = new(12, 5, 12, 5) }; save.Click += (_, _) => Save();
        var cancel = new WButton { Content = "취소", IsCancel = true, Margin = new(8, 0, 0, 0), Padding = new(10, 5, 10, 5) };
        actions.Children.Add(save); actions.Children.Add(cancel);

        // A new slot is named after the repo; an UnknownAgent slot starts with no kind chosen, so one
        // has to be picked before saving.
        _name.Text = slot?.Name ?? repoKey;
        var shownKind = slot?.Kind ?? kind;
        foreach (var k in new[] { TerminalSlotKind.Claude, TerminalSlotKind.ClaudeRc, TerminalSlotKind.Codex, TerminalSlotKind.CellDev })
        {
            var item = new ComboBoxItem { Content = k == TerminalSlotKind.ClaudeRc ? "Claude RC" : k.ToString(), Tag = k };
            _kind.Items.Add(item);
            if (k == shownKind) _kind.SelectedItem = item;
        }
        _folder.Items.Add(".");
        _folder.Text = string.IsNullOrWhiteSpace(slot?.WorkingDirectoryRelative) ? "." : slot.WorkingDirectoryRelative;
        // Desktops are listed with their names; unnamed ones get a 1-based number. A slot keeps its
        // desktop when it still exists; otherwise the current desktop is preselected.
        var desktops = new VirtualDesktopService();
        var current = desktops.GetCurrentDesktopId();
        var wanted = Guid.TryParse(slot?.DesktopId, out var saved) ? saved : current;
        foreach (var (d, i) in desktops.GetAllDesktops().Select((d, i) => (d, i)))
        {
            var item = new ComboBoxItem { Content = (d.Name ?? $"데스크탑 {i + 1}") + (d.Id == current ? " (현재)" : ""), Tag = d.Id.ToString("N") };
            _desktop.Items.Add(item);
            if (d.Id == wanted) _desktop.SelectedItem = item;
        }
        _group.Text = slot?.WindowGroup ?? TerminalSlotStore.DefaultGroup(repoKey, null);
        _folder.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => ShowBranch()));
        _folder.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(ShowBranch));
        // The worktree list comes from git, so it is read off the UI thread after the window shows.
        Loaded += async (_, _) =>
        {
            var worktrees = await Task.Run(() =>
            {
                var (ok, listing) = GitService.RunGit(_repoPath, "worktree list --porcelain", null, 15_000, true);
                return ok ? SessionCloseout.ParseWorktrees(listing).Select(w => Path.GetRelativePath(_repoPath, w.Path)).ToArray() : [];
            });
            foreach (var rel in worktrees.Where(r => r != "." && !_folder.Items.Contains(r))) _folder.Items.Add(rel);
            ShowBranch();
        };
    }

    /// <summary>Shows the branch checked out in the typed folder, read from its .git metadata.</summary>
    private void ShowBranch()
    {
        var full = FullFolder();
        _branch.Text = full is not null && Directory.Exists(full) ? "브랜치: " + (TerminalSlotGitInfo.ReadBranch(full) ?? "detached·미확인") : "폴더 없음";
    }

    private string? FullFolder()
    {
        try { return string.IsNullOrWhiteSpace(_folder.Text) ? null : Path.GetFullPath(Path.Combine(_repoPath, _folder.Text.Trim())); }
        catch { return null; }
    }

    /// <summary>
    /// Checks every field the launcher will need, then closes with the slot in Result. A typed absolute
    /// folder is stored relative to the repo. An edited slot keeps its branch unless its folder changed.
    /// </summary>
    private void Save()
    {
        var name = SessionCloseout.OneLine(_name.Text);
        var full = FullFolder();
        var group = _group.Text.Trim();
        string? error = name.Length == 0 ? "이름을 입력해 주세요."
            : _kind.SelectedItem is not ComboBoxItem { Tag: TerminalSlotKind } ? "도구 종류를 선택해 주세요."
            : full is null || !Directory.Exists(full) ? "작업 폴더 또는 worktree가 없습니다: " + (full ?? _folder.Text)
            : full.Contains(';') ? "현재 터미널 실행 경로에는 세미콜론을 사용할 수 없습니다."
            : _desktop.SelectedItem is not ComboBoxItem { Tag: string } ? "대상 데스크탑을 선택해 주세요."
            : !System.Text.RegularExpressions.Regex.IsMatch(group, @"^[\w-]{1,100}$") ? "창 묶음은 문자·숫자·밑줄·하이픈으로 지정해 주세요."
            : null;
        if (error is not null) { _error.Text = error; return; }
        var kind = (TerminalSlotKind)((ComboBoxItem)_kind.SelectedItem).Tag;
        var desktop = (string)((ComboBoxItem)_desktop.SelectedItem).Tag;
        var relative = Path.GetRelativePath(_repoPath, full!);
        Result = _slot is null
            ? new TerminalSlot { ProjectName = _project, RepoKey = _repoKey, Name = name, Kind = kind, WorkingDirectoryRelative = relative, DesktopId = desktop, WindowGroup = group }
            : _slot with
            {
                Name = name, Kind = kind, WorkingDirectoryRelative = relative, DesktopId = desktop, WindowGroup = group,
                WorktreeBranch = relative == _slot.WorkingDirectoryRelative ? _slot.WorktreeBranch : TerminalSlotGitInfo.ReadBranch(full!)
            };
        DialogResult = true;
    }

    private static TextBlock Label(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new(0, 2, 0, 2), Foreground = System.Windows.Media.Brushes.Gainsboro };
    private static TextBox Box() => new() { Margin = new(0, 2, 0, 8), Padding = new(6, 3, 6, 3), Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 37, 38)), Foreground = System.Windows.Media.Brushes.Gainsboro };
}
