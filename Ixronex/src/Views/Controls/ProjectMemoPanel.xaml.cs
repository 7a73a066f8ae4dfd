/*
 * Links a memo editor TextBox to a ProjectMemoViewModel in both directions: view-model Text
 * changes are written into the Editor, and user edits are pushed back to Vm.Text, with flags so
 * neither direction echoes into the other. Caret and scroll are stored on the current ProjectMemo
 * and restored on Loaded, on DataContext changes and on note switches, deferred through the
 * dispatcher. Keyboard focus changes capture and reapply IME state, and losing focus or unloading
 * queues a background save. A menu button and a conflict handler build small owned windows for an
 * expanded panel, revision history, file import and export, sync and conflict choice.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Ixronex.Services;
using Ixronex.ViewModels;
using Clipboard = System.Windows.Clipboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Keyboard = System.Windows.Input.Keyboard;
using KeyboardFocusChangedEventArgs = System.Windows.Input.KeyboardFocusChangedEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using MessageBox = System.Windows.MessageBox;

namespace Ixronex.Views.Controls;

public partial class ProjectMemoPanel
{
    /// <summary>
    /// The view model whose PropertyChanged is currently hooked; kept apart from DataContext so the
    /// previous one can still be unhooked after the context changes.
    /// </summary>
    private ProjectMemoViewModel? _subscribed;
    /// <summary>
    /// The note that the Editor's caret and scroll belong to; comparing it by reference with
    /// Vm.Note detects a switch to another project's note.
    /// </summary>
    private ProjectMemo? _note;
    /// <summary>
    /// _restoring blocks SavePosition while a deferred restore is pending, _applying marks
    /// programmatic Editor.Text writes so Editor_TextChanged ignores them, and _pushing marks user
    /// edits being written to Vm.Text so VmChanged does not feed them back.
    /// </summary>
    private bool _restoring, _applying, _pushing;
    /// <summary>
    /// Set on the panel built by OpenExpandedMemo, which makes its menu leave out the expand item.
    /// </summary>
    public bool Expanded { get; set; }

    public ProjectMemoPanel()
    {
        InitializeComponent();
        // Loaded and DataContextChanged can both fire for the same view model; the reference check
        // in Subscribe keeps the handler from being attached twice.
        Loaded += (_, _) => { Subscribe(); RestorePosition(); };
        Unloaded += (_, _) =>
        {
            // Unloading stores the position, queues a save, then unhooks and clears _subscribed so
            // a later Loaded subscribes again.
            SavePosition();
            Vm?.Store.SaveInBackground();
            if (_subscribed != null) _subscribed.PropertyChanged -= VmChanged;
            _subscribed = null;
        };
        DataContextChanged += (_, _) => { Subscribe(); RestorePosition(); };
    }

    private ProjectMemoViewModel? Vm => DataContext as ProjectMemoViewModel;

    private void Subscribe()
    {
        if (ReferenceEquals(_subscribed, Vm)) return;
        if (_subscribed != null) _subscribed.PropertyChanged -= VmChanged;
        _subscribed = Vm;
        if (_subscribed != null) _subscribed.PropertyChanged += VmChanged;
    }

    private void VmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A label or Note notification only restores position when the note object really changed;
        // a Text change maps the caret only when it belongs to the same note, and is skipped
        // entirely when it came from this panel's own push.
        if (e.PropertyName is nameof(ProjectMemoViewModel.ProjectLabel) or nameof(ProjectMemoViewModel.Note)
            && !ReferenceEquals(_note, Vm?.Note)) RestorePosition();
        if (e.PropertyName == nameof(ProjectMemoViewModel.Text) && !_pushing)
            ShowText(ReferenceEquals(_note, Vm?.Note));
    }

    // Do not set TextBox.Text again for a local edit. The textbox already owns
    // the correct content, and recreating it would reset IME state.
    private void ShowText(bool mapCaret)
    {
        var next = Vm?.Text ?? "";
        var old = Editor.Text;
        // Equal text returns before touching Editor, so caret, selection and scroll are left
        // alone.
        if (old == next) return;
        var caretStart = Editor.SelectionStart;
        var caretEnd = caretStart + Editor.SelectionLength;
        var scroll = Editor.VerticalOffset;
        // Without this flag the assignment below would raise TextChanged and write the same text
        // back to the view model.
        _applying = true;
        try
        {
            Editor.Text = next;
            if (mapCaret)
            {
                // Both selection ends are mapped separately; end is kept no smaller than start so
                // the selection length never goes negative.
                var start = MapIndex(old, next, caretStart);
                var end = Math.Max(start, MapIndex(old, next, caretEnd));
                Editor.Select(start, Math.Max(0, end - start));
                Editor.ScrollToVerticalOffset(scroll);
            }
        }
        finally { _applying = false; }
    }

    // Map a caret position across an external (sync) change via the common prefix/suffix.
    internal static int MapIndex(string oldText, string newText, int index)
    {
        // Example: old "abcdef", new "abXYdef", index 4. The prefix is 2 and the suffix is 3, so 4
        // is past the change and maps to 7 - (6 - 4) = 5, still just before 'e'.
        index = Math.Clamp(index, 0, oldText.Length);
        var prefix = 0;
        var max = Math.Min(oldText.Length, newText.Length);
        while (prefix < max && oldText[prefix] == newText[prefix]) prefix++;
        var suffix = 0;
        // Limiting the suffix to max - prefix stops it overlapping the prefix, e.g. "aa" to "aaa"
        // gives prefix 2 and suffix 0.
        while (suffix < max - prefix
            && oldText[oldText.Length - suffix - 1] == newText[newText.Length - suffix - 1]) suffix++;
        if (index <= prefix) return index;
        if (index >= oldText.Length - suffix) return newText.Length - (oldText.Length - index);
        // A caret inside the replaced span moves to the end of the new span; for "abcdef" to
        // "abZZZf" with index 3 that is 6 - 1 = 5.
        return Math.Clamp(newText.Length - suffix, prefix, newText.Length);
    }

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignores writes made by ShowText and edits made with no view model attached.
        if (_applying || Vm == null) return;
        var next = Editor.Text;
        if (Vm.Text == next) return;
        _pushing = true;
        try { Vm.Text = next; }
        finally { _pushing = false; }
    }

    private System.Windows.Input.ImeConversionModeValues? _imeMode;
    private System.Windows.Input.InputMethodState? _imeState;

    private void Editor_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        try
        {
            // Reading IME state can throw; a failure clears both values so focus return restores
            // nothing.
            _imeMode = System.Windows.Input.InputMethod.Current.ImeConversionMode;
            _imeState = System.Windows.Input.InputMethod.Current.ImeState;
        }
        catch
        {
            _imeMode = null;
            _imeState = null;
        }
    }

    // Restore the Korean conversion state when focus returns to the editor.
    private void Editor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_imeMode is not { } mode || _imeState is not { } state) return;
        // Runs later at Input priority and first checks that the Editor still has focus, since
        // focus may have moved on by then.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (!Editor.IsKeyboardFocused) return;
            try
            {
                if (System.Windows.Input.InputMethod.Current.ImeState != state)
                    System.Windows.Input.InputMethod.Current.ImeState = state;
                if (System.Windows.Input.InputMethod.Current.ImeConversionMode != mode)
                    System.Windows.Input.InputMethod.Current.ImeConversionMode = mode;
            }
            catch (Exception ex)
            {
                Ixronex.Services.LogService.Log("ProjectMemo.Ime", ex.Message);
            }
        }));
    }

    // Restore the caret and scroll only for the project note that actually
    // changed. Repository membership updates must not scroll focused text.
    private void RestorePosition()
    {
        _restoring = true;
        // Only a different note object clears the undo stack; a repeat call for the same note
        // keeps it.
        var clearUndo = !ReferenceEquals(_note, Vm?.Note);
        _note = Vm?.Note;
        // No caret mapping here, because the caret comes from the note's stored position in the
        // deferred step.
        ShowText(mapCaret: false);
        // Captured so the deferred callback can tell whether a newer RestorePosition has replaced
        // _note meanwhile.
        var note = _note;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (!ReferenceEquals(note, _note)) { _restoring = false; return; }
            if (clearUndo)
            {
                // A TextBox undo stack cannot move from one project to another.
                Editor.IsUndoEnabled = false;
                Editor.IsUndoEnabled = true;
            }
            // The stored caret is clamped because the note's text may now be shorter than when the
            // caret was saved.
            Editor.CaretIndex = Math.Clamp(note?.Caret ?? 0, 0, Editor.Text.Length);
            Editor.ScrollToVerticalOffset(note?.Scroll ?? 0);
            _restoring = false;
        }));
    }

    private void SavePosition()
    {
        // Skipping during a restore or a programmatic write keeps transient caret moves from
        // overwriting the stored position.
        if (_restoring || _applying || _note == null) return;
        _note.Caret = Editor.CaretIndex;
        _note.Scroll = Editor.VerticalOffset;
    }

    /// <summary>
    /// Every caret or selection change records the position in memory only; persisting happens via
    /// Store.SaveInBackground on focus loss and unload.
    /// </summary>
    private void Editor_SelectionChanged(object sender, RoutedEventArgs e) => SavePosition();

    private void Editor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        SavePosition();
        Vm?.Store.SaveInBackground();
    }

    // TextBox scrolls per line; scroll plain wheel movement by pixels instead.
    private void Editor_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // With any modifier key held, the TextBox keeps its own wheel handling.
        if (Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None) return;
        if (Editor.ExtentHeight <= Editor.ViewportHeight) return;
        // A standard notch of 120 moves the view 40 pixels, clamped at the top; Handled stops the
        // TextBox's line-based scroll.
        Editor.ScrollToVerticalOffset(Math.Max(0, Editor.VerticalOffset - e.Delta / 3.0));
        SavePosition();
        e.Handled = true;
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on each click, and the local Item function adds entries in call
        // order, each with the shared dropdown text style.
        var menu = new ContextMenu();
        if (!Expanded) Item("확대", OpenExpandedMemo);
        // Copy is skipped for empty text; FileAction turns any exception into a warning box.
        Item("전체 복사", () => FileAction(() => { if (Vm?.Text.Length > 0) Clipboard.SetText(Vm.Text); }));
        Item("수정 이력", ShowHistory);
        Item("텍스트 내보내기…", () =>
        {
            var dialog = new SaveFileDialog { Filter = "텍스트 파일|*.txt", FileName = "프로젝트 메모.txt" };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
                FileAction(() => File.WriteAllText(dialog.FileName, Vm?.Text ?? ""));
        });
        Item("TODO.md 내용 가져오기…", () =>
        {
            var dialog = new OpenFileDialog { Filter = "Markdown|*.md|모든 파일|*.*", FileName = "TODO.md" };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true && Vm != null)
                FileAction(() =>
                {
                    var incoming = File.ReadAllText(dialog.FileName);
                    // The imported file is appended after a blank line, e.g. "A" plus "\n\n" plus
                    // the file; the 250000 limit applies to the merged result, and exceeding it
                    // throws before Vm.Text is changed.
                    var merged = string.IsNullOrEmpty(Vm.Text) ? incoming : Vm.Text + "\n\n" + incoming;
                    if (merged.Length > 250000)
                        throw new InvalidDataException("메모는 25만 자까지 가져올 수 있습니다.");
                    Vm.Text = merged;
                });
        });
        // The returned sync task is not awaited here.
        Item("지금 동기화", () => Vm?.Store.SyncAsync());
        menu.PlacementTarget = (Button)sender;
        menu.IsOpen = true;

        void Item(string label, Action action)
        {
            var item = new MenuItem { Header = new TextBlock { Text = label, Style = (Style)FindResource("WorkspaceDropdownText") } };
            item.Click += delegate { action(); };
            menu.Items.Add(item);
        }
    }

    private void OpenExpandedMemo()
    {
        SavePosition();
        // The expanded panel shares this view model, so edits in either window reach the other
        // through Vm.Text and VmChanged.
        var panel = new ProjectMemoPanel { DataContext = Vm, Expanded = true, Margin = new Thickness(18) };
        CreateWindow("프로젝트 메모", panel).Show();
    }

    private void FileAction(Action action)
    {
        try { action(); }
        catch (Exception exception)
        {
            MessageBox.Show(Window.GetWindow(this), exception.Message, "메모 파일", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Windows are owned by and centred on this panel's window; used for the expanded memo, history
    /// and conflict dialogs.
    /// </summary>
    private Window CreateWindow(string title, object content) => new()
    {
        Title = title,
        Content = content,
        Width = 760,
        Height = 620,
        MinWidth = 380,
        MinHeight = 360,
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
        Owner = Window.GetWindow(this),
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
    };

    private TextBox ReadOnlyText(string text) => new()
    {
        Text = text,
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Background = new SolidColorBrush(Color.FromRgb(32, 32, 35)),
        Foreground = System.Windows.Media.Brushes.Gainsboro,
        BorderThickness = new Thickness(0),
        Padding = new Thickness(4, 3, 4, 3),
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
        FontSize = (double)FindResource("WorkspaceBodyFontSize"),
    };

    private void ShowHistory()
    {
        var vm = Vm;
        var note = vm?.Note;
        if (note == null) return;
        // The key is read once so Restore targets the note that was open when the dialog was
        // built.
        var memoKey = vm!.MemoKey;
        // Reversed copy of History; combo entries and revisions share indices, with the last
        // History entry at index 0.
        var revisions = note.History.AsEnumerable().Reverse().ToList();
        var root = new DockPanel { Margin = new Thickness(14) };
        var combo = new ComboBox { ItemsSource = revisions.Select(r => r.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")).ToList(), Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(combo, Dock.Top);
        root.Children.Add(combo);
        var restore = new Button { Content = "이 내용 복원", Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(10, 6, 10, 6), IsEnabled = revisions.Count > 0 };
        DockPanel.SetDock(restore, Dock.Bottom);
        root.Children.Add(restore);
        var preview = ReadOnlyText(revisions.Count == 0 ? "아직 수정 이력이 없습니다." : revisions[0].Text);
        root.Children.Add(preview);
        combo.SelectionChanged += delegate { if (combo.SelectedIndex >= 0) preview.Text = revisions[combo.SelectedIndex].Text; };
        // Selecting index 0 raises SelectionChanged, which fills the preview; with no revisions
        // the restore button stays disabled.
        combo.SelectedIndex = revisions.Count > 0 ? 0 : -1;
        var window = CreateWindow(vm!.ProjectLabel + " · 수정 이력", root);
        restore.Click += delegate
        {
            if (combo.SelectedIndex < 0) return;
            // Restore is given the captured key and the selected revision text, then the dialog
            // closes.
            vm.Store.Restore(memoKey, revisions[combo.SelectedIndex].Text);
            window.Close();
        };
        window.ShowDialog();
    }

    private void Conflict_Click(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        var note = vm?.Note;
        // The dialog only opens when the note holds text from another device.
        if (note?.OtherText == null) return;
        var root = new DockPanel { Margin = new Thickness(14) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var keep = new Button { Content = "현재 메모 유지", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(6) };
        var use = new Button { Content = "다른 기기 수정본 사용", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(6) };
        buttons.Children.Add(keep);
        buttons.Children.Add(use);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(ReadOnlyText(note.OtherText));
        var window = CreateWindow(vm!.ProjectLabel + " · 다른 기기의 수정본", root);
        // The keep button calls Resolve(false) and the other Resolve(true); both then close the
        // modal window.
        keep.Click += delegate { vm.Resolve(false); window.Close(); };
        use.Click += delegate { vm.Resolve(true); window.Close(); };
        window.ShowDialog();
    }
}
