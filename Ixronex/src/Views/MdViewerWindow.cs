using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.ViewModels;

namespace Ixronex.Views;

public partial class MdViewerWindow : Window
{
    private static readonly Dictionary<string, MdViewerWindow> _openWindows =
        new(StringComparer.OrdinalIgnoreCase);

    public static void OpenOrFocus(
        string filePath, bool openInEditMode, Window owner,
        IReadOnlyList<IxronexRepo>? repos = null,
        int lineNumber = -1,
        int autoCloseDelaySecs = 1)
    {
        // The registry is keyed by path case-insensitively, so the same file opened with different
        // casing reuses one window instead of opening a second editor on it.
        if (_openWindows.TryGetValue(filePath, out var existing))
        {
            // 이미 열린 창 → 앞으로 가져오고 라인으로 이동
            existing.Activate();
            existing.Focus();
            // A line jump takes precedence over the edit flag; NavigateToLine enters edit mode
            // anyway, so both paths end in the editor.
            if (lineNumber >= 0)
                existing.NavigateToLine(lineNumber);
            else if (openInEditMode)
                existing.SwitchToEdit();
            return;
        }

        var win = new MdViewerWindow(filePath, openInEditMode, repos, autoCloseDelaySecs) { Owner = owner };
        _openWindows[filePath] = win;
        // The entry is removed only when the window closes, so a window that is never shown still
        // blocks a new one for the same path.
        win.Closed += (_, _) => _openWindows.Remove(filePath);
        if (lineNumber >= 0)
            win.Loaded += (_, _) => win.NavigateToLine(lineNumber);
        win.Show();
    }

    private IReadOnlyList<IxronexRepo> _repos = Array.Empty<IxronexRepo>();
    private readonly ExternalAppService _extApp = new();
    private readonly string _filePath;
    private bool _isEditMode;
    private bool _isDirty;
    private DispatcherTimer? _autosaveTimer;
    private DispatcherTimer? _saveStatusClearTimer;
    private DispatcherTimer? _copyCloseTimer;
    private FileSystemWatcher? _watcher;
    private readonly int _autoCloseDelaySecs;
    private bool _didInitialAirspaceFix;

    public MdViewerWindow(string filePath, bool openInEditMode = false, IReadOnlyList<IxronexRepo>? repos = null, int autoCloseDelaySecs = 1)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => Win32Api.ApplyDarkTitleBar(new WindowInteropHelper(this).Handle);
        _filePath = filePath;
        _autoCloseDelaySecs = autoCloseDelaySecs;
        if (repos != null) _repos = repos;
        Title = Path.GetFileName(filePath);
        TitleText.Text = Title;

        Preview.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0xFF, 0x1E, 0x1E, 0x1E);

        // WebView2 HwndHost airspace 보정은 최초 로드 완료 시 1회만 수행한다.
        // 이후 등록하면, 로드 도중 재진입한 LoadPreview() 의 NavigateToString()
        // 호출이 NavigationStarting 을 유발해 핸들러가 Visible↔Collapsed 를
        // BeginInvoke 로 무한 핑퐁시키는 재귀 루프가 생긴다 (Ctrl+E 가 수 초간
        // 무반응이 되던 원인). 이후에도 수행하면 내용 스왑 완료(BeginInvoke)
        // → NavigationCompleted → 스왑 재개시 → … 가 되먹여지는 연쇄도 생겨
        // Visible 게이트로 일부 차단하고 있었으나, 근본적으로는 최초 1회로 닫는다.
        Preview.NavigationCompleted += (_, _) =>
        {
            // Later navigations, including file-watcher reloads and leaving edit mode, must not
            // repeat the visibility toggle, or each toggle can trigger another navigation.
            if (_didInitialAirspaceFix)
                return;                // 최초는 커밋된 레이아웃에서 1회만 수행
            _didInitialAirspaceFix = true;
            // Loaded priority runs the toggle after layout has been committed, so the hosted
            // window has a real size when it is re-shown.
            Dispatcher.BeginInvoke(RefreshPreviewAirspace, DispatcherPriority.Loaded);
        };

        _autosaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _autosaveTimer.Tick += (_, _) =>
        {
            // The timer is one-shot: typing restarts it, and it stops before saving so a slow
            // write does not fire a second save.
            _autosaveTimer.Stop();
            SaveToFile();
        };

        Loaded += OnLoaded;
        Closing += OnClosing;

        // Losing focus forces a save, so edits are on disk when the user switches to another app
        // that reads the file.
        Deactivated += (_, _) => FlushSave();
        PreviewKeyDown += OnWindowKeyDown;

        // 창이 다른 모니터로 이동하면 WebView2 HwndHost 의 airspace 가 어긋나
        // 빈 화면이 뜰 수 있어, DPI/모니터 변경 시 보정한다.
        DpiChanged += (_, _) => RefreshPreviewAirspace();

        if (openInEditMode)
            Loaded += (_, _) => SwitchToEdit();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        SetupWatcher();
        LoadPreview();
        SetupEditorContextMenu();
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The pending edit is written before the watcher is disposed and the timers stop, so
        // closing never drops an unsaved edit.
        FlushSave();
        _watcher?.Dispose();
        _watcher = null;
        _autosaveTimer?.Stop();
        _saveStatusClearTimer?.Stop();
        _copyCloseTimer?.Stop();

        // WebView2 은 HwndHost 라서 윈도우 파괴 시 자식 핸들 처리가 앱 종료를 막을 수 있다.
        // 로드 중단 후 네이티브 리소스를 명시적으로 정리해 종료 경로를 단순화한다.
        try { Preview.CoreWebView2?.Stop(); } catch { /* ignore */ }
        try { Preview.Dispose(); } catch { /* ignore */ }
    }

    // ── Load / Preview ─────────────────────────────────────────────────────────

    private void LoadPreview()
    {
        Preview.EnsureCoreWebView2Async()
            .ContinueWith(_ => Dispatcher.Invoke(() =>
            {
                // 기존 파일 내용을 먼저 읽어둠 (draft 복구 여부 관계없이 항상 원본 유지)
                var originalMd = SafeReadFile(_filePath);

                // 미저장 draft 확인
                var draftPath = MainWindow.GetDraftPath(_filePath);
                // A draft is offered only when it is newer than the file; an older draft is
                // deleted without asking, because the file already has later content.
                if (File.Exists(draftPath) &&
                    File.GetLastWriteTime(draftPath) > File.GetLastWriteTime(_filePath))
                {
                    var answer = MessageBox.Show(
                        $"'{Title}'에 저장되지 않은 편집 내용이 있습니다.\n복구하시겠습니까?",
                        "편집 내용 복구",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                    var recoveryFailed = false;

                    if (answer == MessageBoxResult.Yes)
                    {
                        // draft 를 파일에 기록: disk == editor 상태 → dirty 계산이 정확해짐
                        try
                        {
                            var draft = File.ReadAllText(draftPath);
                            // Writing the draft into the file keeps disk and editor equal, so the
                            // dirty flag stays meaningful after recovery.
                            File.WriteAllText(_filePath, draft, Encoding.UTF8);
                            originalMd = draft;   // 미리보기에도 복구된 내용 표시
                            // 이미 편집 모드면 Editor 에도 복구된 내용 반영
                            if (_isEditMode) Editor.Text = originalMd;
                        }
                        catch { recoveryFailed = true; }
                    }

                    // The draft is deleted whether the user accepts or declines, so the prompt is
                    // shown only once per draft; it is kept if writing the recovered text failed.
                    if (!recoveryFailed)
                        try { File.Delete(draftPath); } catch { /* ignore */ }
                }

                // edit 모드로 열린 경우 Editor 채우기는 SwitchToEdit 이 담당
                if (!_isEditMode) NavigatePreview(originalMd);
            }));
    }

    /// <summary>미리보기 네비게이션. md 가 null 이면 디스크 파일을 읽는다.</summary>
    private void NavigatePreview(string? md = null)
    {
        md ??= SafeReadFile(_filePath);
        var html = MainWindow.BuildMarkdownHtml(md, _filePath);
        Preview.NavigateToString(html);
    }

    /// <summary>
    /// WebView2 HwndHost 의 airspace 스냅샷을 보정해 빈 미리보기 창을 채운다.
    /// Visible → Collapsed → Visible 토글만 수행한다.
    /// Reload() 는 사용자 페이지 컨텍스트를 재생성해 NavigateToString 문서와의
    /// entry-chain race 로 WebViewLoadFailed(HRESULT 0x8007139F) 를 유발하므로
    /// 호출하지 않는다 (2026-02-08 실측). 첫 프레임은 BeginInvoke 단계별로
    /// 미뤄(컷아웃 투명 순간 제거) 깜빡임을 최소화한다.
    /// </summary>
    private void RefreshPreviewAirspace()
    {
        // The toggle is skipped in edit mode, and when the preview is hidden, so it can never show
        // the preview over the editor.
        if (_isEditMode || Preview.Visibility != Visibility.Visible)
            return;

        Preview.Visibility = Visibility.Collapsed;
        // 위임 호출 전에 편집 모드로 전환됐으면 Preview 를 다시 보이지 않아
        // 두 창이 동시에 표시되는 레이스를 막는다.
        Dispatcher.BeginInvoke(() =>
        {
            if (!_isEditMode)
                Preview.Visibility = Visibility.Visible;
        }, DispatcherPriority.Loaded);
    }

    // ── View / Edit mode ───────────────────────────────────────────────────────

    public void SwitchToEdit()
    {
        // A second call would reread the file and discard unsaved editor text, so re-entry does
        // nothing.
        if (_isEditMode) return;
        Editor.Text           = SafeReadFile(_filePath);
        _isEditMode = true;
        Preview.Visibility    = Visibility.Collapsed;
        Editor.Visibility     = Visibility.Visible;
        Editor.Focus();

        // The watcher is off while editing, so autosaves to this file do not trigger preview
        // reloads.
        if (_watcher != null) _watcher.EnableRaisingEvents = false;
        ToggleEditBtn.Content = "미리보기";
    }

    public void NavigateToLine(int lineNumber)
    {
        SwitchToEdit();
        Dispatcher.BeginInvoke((Action)(() =>
        {
            Editor.Focus();
            // The caret is placed by logical line and the scroll uses the wrapped display line;
            // with TextWrapping on these differ. A result of -1 means no layout yet, so the view
            // falls back to the end.
            int charIndex = MainWindow.LogicalLineToCharIndex(Editor.Text, lineNumber);
            Editor.CaretIndex = charIndex;
            int displayLine = Editor.GetLineIndexFromCharacterIndex(charIndex);
            if (displayLine >= 0) Editor.ScrollToLine(displayLine);
            else Editor.ScrollToEnd();
        }), DispatcherPriority.Loaded);
    }

    private void CommitAndPreview()
    {
        if (!_isEditMode) return;
        _autosaveTimer?.Stop();
        // The save runs while _isEditMode is still true, because SaveToFile does nothing outside
        // edit mode.
        SaveToFile();

        _isEditMode = false;
        // The preview is rendered from the editor text, not reread from disk, so it is correct
        // even if the save failed.
        NavigatePreview(Editor.Text);

        Editor.Visibility        = Visibility.Collapsed;
        Preview.Visibility = Visibility.Visible;

        if (_watcher != null) _watcher.EnableRaisingEvents = true;
        ToggleEditBtn.Content = "편집";
    }

    // ── Event handlers ─────────────────────────────────────────────────────────

    private void ToggleEditBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_isEditMode) CommitAndPreview();
        else             SwitchToEdit();
    }

    private void CopyPathAndCloseBtn_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(_filePath); } catch { /* ignore */ }
        CopyPathAndCloseBtn.IsEnabled = false;
        SaveStatusText.Text = "3초 뒤에 창이 닫힙니다.";

        _copyCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // Each click makes a new timer; the button is disabled first, so one click schedules only
        // one close.
        _copyCloseTimer.Tick += (_, _) => { _copyCloseTimer.Stop(); Close(); };
        _copyCloseTimer.Start();
    }

    private void CopyAndCloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // In edit mode the unsaved editor text is copied, not the file contents.
        var content = _isEditMode ? Editor.Text : SafeReadFile(_filePath);
        try { Clipboard.SetText(content); } catch { /* ignore */ }

        CopyAndCloseBtn.IsEnabled  = false;
        SaveStatusText.Text = $"{_autoCloseDelaySecs}초 뒤에 창이 닫힙니다.";

        _copyCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_autoCloseDelaySecs) };
        _copyCloseTimer.Tick += (_, _) => { _copyCloseTimer.Stop(); Close(); };
        _copyCloseTimer.Start();
    }

    private void SaveToFile()
    {
        if (!_isEditMode) return;
        try
        {
            File.WriteAllText(_filePath, Editor.Text, Encoding.UTF8);

            var draftPath = MainWindow.GetDraftPath(_filePath);
            // After a successful write the draft is stale, so it is removed to avoid a recovery
            // prompt on the next open.
            try { if (File.Exists(draftPath)) File.Delete(draftPath); }
            catch { /* ignore */ }

            SetDirty(false);
            SetSaveStatus("✔ Saved");
        }
        catch
        {
            SetSaveStatus("⚠ Save failed");
        }
    }

    private void FlushSave()
    {
        if (!_isEditMode || !_isDirty) return;
        _autosaveTimer?.Stop();
        SaveToFile();
    }

    private void SetDirty(bool dirty)
    {
        _isDirty = dirty;
        DirtyDot.Visibility = dirty ? Visibility.Visible : Visibility.Collapsed;
        Title = dirty ? "● " + Path.GetFileName(_filePath) : Path.GetFileName(_filePath);
    }

    private void SetSaveStatus(string status)
    {
        SaveStatusText.Text = status;
        // Only success messages clear after 3 s; a failure stays visible until the next save.
        if (status.StartsWith("✔"))
        {
            _saveStatusClearTimer?.Stop();
            _saveStatusClearTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _saveStatusClearTimer.Tick += (_, _) =>
            {
                _saveStatusClearTimer.Stop();
                // If a newer status replaced the text within the 3 s, that status is left in
                // place.
                if (SaveStatusText.Text.StartsWith("✔")) SaveStatusText.Text = "";
            };
            _saveStatusClearTimer.Start();
        }
    }

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Setting Editor.Text while out of edit mode (during recovery or on entering edit mode)
        // fires this too; the check stops it from marking the file dirty.
        if (!_isEditMode) return;
        SetDirty(true);
        _autosaveTimer?.Stop();
        _autosaveTimer?.Start();
    }

    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+S → 즉시 저장
        if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            _autosaveTimer?.Stop();
            SaveToFile();
            e.Handled = true;
        }
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+E 또는 F2 → 편집/미리보기 전환
        if ((e.Key == Key.E && Keyboard.Modifiers == ModifierKeys.Control) ||
            (e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None))
        {
            if (_isEditMode) CommitAndPreview();
            else             SwitchToEdit();
            e.Handled = true;
        }
    }

    // ── File watcher ───────────────────────────────────────────────────────────

    private void SetupWatcher()
    {
        var dir  = Path.GetDirectoryName(_filePath);
        var name = Path.GetFileName(_filePath);
        // For a root or empty path there is no directory to watch, and the window runs without
        // live reload.
        if (dir is null || name is null) return;

        _watcher = new FileSystemWatcher(dir, name)
        {
            NotifyFilter          = NotifyFilters.LastWrite | NotifyFilters.Size,
            EnableRaisingEvents   = true
        };
        // The watcher raises events on a worker thread, so work is marshalled to the UI thread.
        // Background priority lets a burst of change events be processed after input.
        _watcher.Changed += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (!_isEditMode) NavigatePreview();
        }, DispatcherPriority.Background);
    }

    // ── Editor context menu ────────────────────────────────────────────────────

    private void SetupEditorContextMenu()
    {
        var cm = new ContextMenu();
        // The menu is rebuilt on every open, because its entries depend on the current selection.
        cm.Opened += (_, _) => RebuildEditorContextMenu(cm);
        Editor.ContextMenu = cm;
    }

    private void RebuildEditorContextMenu(ContextMenu cm)
    {
        cm.Items.Clear();

        if (Editor.SelectionLength > 0 && _repos.Count > 0)
        {
            var sendMenu = new MenuItem { Header = "클로드로 보내기" };
            foreach (var r in _repos)
            {
                // Each repository is copied into its own local, so every click handler keeps the
                // repository it was built for.
                var repoCapture = r;
                var mi = new MenuItem { Header = r.Name };
                mi.Click += (_, _) =>
                {
                    var text = Editor.SelectedText;
                    if (string.IsNullOrWhiteSpace(text)) return;
                    // The selection is removed from the note before it is sent, so "send" moves
                    // the text rather than copying it.
                    Editor.SelectedText = "";
                    _extApp.DispatchToClaudeInWT(repoCapture.Path, text);
                };
                sendMenu.Items.Add(mi);
            }
            cm.Items.Add(sendMenu);
            cm.Items.Add(new Separator());
        }

        cm.Items.Add(new MenuItem { Header = "잘라내기 (Ctrl+X)",  Command = ApplicationCommands.Cut,       CommandTarget = Editor });
        cm.Items.Add(new MenuItem { Header = "복사 (Ctrl+C)",      Command = ApplicationCommands.Copy,      CommandTarget = Editor });
        cm.Items.Add(new MenuItem { Header = "붙여넣기 (Ctrl+V)",  Command = ApplicationCommands.Paste,     CommandTarget = Editor });
        cm.Items.Add(new Separator());
        cm.Items.Add(new MenuItem { Header = "전체 선택 (Ctrl+A)", Command = ApplicationCommands.SelectAll, CommandTarget = Editor });
    }

    // ── Helpers ────────────────────────────────────────────────────────────────

    private static string SafeReadFile(string path)
    {
        // A missing or locked file reads as an empty string, so callers never receive null.
        try { return File.ReadAllText(path, Encoding.UTF8); }
        catch { return ""; }
    }
}
