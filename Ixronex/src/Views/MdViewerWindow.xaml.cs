using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Helpers;

namespace Ixronex.Views;

public partial class MdViewerWindow : Window
{
    /// <summary>
    /// One window per file, keyed by full path and ignoring case.
    /// </summary>
    private static readonly Dictionary<string, MdViewerWindow> _openWindows = new(StringComparer.OrdinalIgnoreCase);

    public static void OpenOrFocus(
        string filePath,
        bool openInEditMode,
        Window owner,
        IReadOnlyList<IxronexRepo>? repos = null,
        int lineNumber = -1,
        int autoCloseDelaySecs = 1)
    {
        // Normalised so relative and absolute forms of a path map to the same key.
        filePath = Path.GetFullPath(filePath);
        if (_openWindows.TryGetValue(filePath, out var existing))
        {
            var vd = new VirtualDesktopService();
            var hwnd = new WindowInteropHelper(existing).Handle;
            // A window on another virtual desktop is moved here first. If the move fails, nothing
            // is activated.
            if (!vd.IsWindowOnCurrentDesktop(hwnd) && !vd.TryMoveWindowToDesktop(hwnd, vd.GetCurrentDesktopId()))
            {
                MessageBox.Show("문서 창을 현재 데스크탑으로 옮기지 못했습니다.", "Ixronex");
                return;
            }

            if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Normal;
            existing.Activate();
            existing.Focus();
            // A line target wins over edit mode; NavigateToLine switches to edit itself.
            if (lineNumber >= 0) existing.NavigateToLine(lineNumber);
            else if (openInEditMode) existing.SwitchToEdit();
            return;
        }

        var startupTimer = System.Diagnostics.Stopwatch.StartNew();
        var win = new MdViewerWindow(filePath, openInEditMode, repos, autoCloseDelaySecs);
        // Center on the screen rather than on the owner window.
        win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _openWindows[filePath] = win;
        // If OnClosing cancels the close, Closed never fires and the entry stays.
        win.Closed += (_, _) => _openWindows.Remove(filePath);
        if (lineNumber >= 0)
            win.Loaded += (_, _) => win.NavigateToLine(lineNumber);
        win.Show();
        LogService.Log("Startup", $"document window create: {startupTimer.ElapsedMilliseconds}ms");
    }

    // True when any open document window holds edits that are not yet saved
    // (restart / app-exit handling checks this).
    public static bool HasUnsavedDocuments => _openWindows.Values.Any(w => w._isDirty);

    // Flush/write recovery copies for all open document editors. Returns false
    // if any unsaved editor cannot be durably preserved; callers must stop.
    public static bool PreserveAll()
    {
        bool allPreserved = true;
        foreach (var win in _openWindows.Values.ToArray())
        {
            // A recovery copy is written only when the flush failed. The loop continues past
            // failures, so every window gets an attempt.
            win.FlushSave();
            if (win._isDirty && !win.SaveRecovery())
                allPreserved = false;
        }
        return allPreserved;
    }

    private readonly string _filePath;
    private bool _isEditMode;
    private bool _isDirty;
    private bool _loadingEditor;
    private bool _closed;
    private DispatcherTimer? _autosaveTimer;
    private DispatcherTimer? _saveStatusClearTimer;
    private DispatcherTimer? _copyCloseTimer;
    private FileSystemWatcher? _watcher;
    private readonly int _autoCloseDelaySecs;
    private bool _didInitialAirspaceFix;

    private IReadOnlyList<IxronexRepo> _repos = Array.Empty<IxronexRepo>();
    private readonly ExternalAppService _extApp = new();

    public MdViewerWindow(
        string filePath,
        bool openInEditMode = false,
        IReadOnlyList<IxronexRepo>? repos = null,
        int autoCloseDelaySecs = 1)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => Win32Api.ApplyDarkTitleBar(
            new WindowInteropHelper(this).Handle);
        _filePath = filePath;
        _autoCloseDelaySecs = autoCloseDelaySecs;
        if (repos != null) _repos = repos;
        Title = Path.GetFileName(filePath);
        TitleText.Text = Title;

        // Match the window chrome and the in-page body background so the
        // WebView2 host can never show as a lighter block.
        Preview.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 30, 30, 30);

        // A freshly-created WebView2 HWND can be added to the visual tree before
        // its composition-hosting airspace is connected. Its NavigationCompleted
        // event is the first point where the controller is actually showing this
        // document, so toggle the host once to materialize it cleanly.
        Preview.NavigationCompleted += (_, _) =>
        {
            if (_didInitialAirspaceFix)
                return;

            _didInitialAirspaceFix = true;
            Dispatcher.BeginInvoke(new Action(RefreshPreviewAirspace),
                DispatcherPriority.Loaded);
        };

        _autosaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
        // Each edit restarts this timer, so a save happens one second after the last keystroke.
        _autosaveTimer.Tick += (_, _) => { _autosaveTimer.Stop(); SaveToFile(); };

        Loaded += OnLoaded;
        Closing += OnClosing;
        // Pending edits are written as soon as focus leaves the window.
        Deactivated += (_, _) => FlushSave();
        PreviewKeyDown += OnWindowKeyDown;
        // Cross-monitor / DPI changes reveal and force-repaint the WebView2 host;
        // re-run the airspace fix so it picks the new backing surface.
        DpiChanged += (_, _) => RefreshPreviewAirspace();

        // Registered after OnLoaded, so a recovered draft has already set edit mode and
        // SwitchToEdit returns early instead of reloading the file over it.
        if (openInEditMode)
            Loaded += (_, _) => SwitchToEdit();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        RecoverDraft();
        SetupWatcher();
        if (_isEditMode && _watcher != null)
            _watcher.EnableRaisingEvents = false;
        // LoadPreview checks edit mode after its await, so a recovered draft is not hidden behind
        // the preview.
        LoadPreview();
        SetupEditorContextMenu();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        FlushSave();
        // Closing is blocked only when edits are unsaved and the recovery copy also fails. During
        // an explicit app shutdown the window closes anyway.
        if (_isDirty && !SaveRecovery())
        {
            if (Application.Current is not App { IsExplicitShutdown: true })
            {
                MessageBox.Show(
                    "문서와 복구 파일을 저장하지 못했습니다. 저장 위치를 확인해 주세요.",
                    "저장 실패");
                e.Cancel = true;
                return;
            }
        }
        _closed = true;
        _watcher?.Dispose();
        _watcher = null;
        _autosaveTimer?.Stop();
        _saveStatusClearTimer?.Stop();
        _copyCloseTimer?.Stop();

        try { Preview.CoreWebView2?.Stop(); } catch { }
        try { Preview.Dispose(); } catch { }
    }

    // ── WebView2 preview ───────────────────────────────────────────────────────

    private async void LoadPreview()
    {
        try
        {
            await Preview.EnsureCoreWebView2Async();
            // The window may have closed or entered edit mode during the await.
            if (!_closed && !_isEditMode)
                NavigatePreview(SafeReadFile(_filePath));
        }
        catch (Exception ex)
        {
            if (!_closed) LogService.Error("Document.Preview", ex);
        }
    }

    private void NavigatePreview(string? md = null)
    {
        md ??= SafeReadFile(_filePath);
        var html = MainWindow.BuildMarkdownHtml(md, _filePath);
        Preview.NavigateToString(html);
    }

    /// <summary>
    /// Collapse the preview host, then re-show it on the next dispatcher pass
    /// so the hosted surface is refreshed.
    /// </summary>
    private void RefreshPreviewAirspace()
    {
        // Nothing to refresh while the editor is showing. The inner check repeats because edit
        // mode may start between the two passes.
        if (_isEditMode || Preview.Visibility != Visibility.Visible)
            return;
        Preview.Visibility = Visibility.Collapsed;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_isEditMode) Preview.Visibility = Visibility.Visible;
        }), DispatcherPriority.Loaded);
    }

    public void SwitchToEdit()
    {
        if (_isEditMode) return;
        string text;
        try { text = File.ReadAllText(_filePath, Encoding.UTF8); }
        catch (FileNotFoundException) { text = ""; }
        catch (Exception ex)
        {
            LogService.Error("Document.Edit", ex);
            SetSaveStatus("⚠ 파일을 읽지 못했습니다");
            return;
        }
        _isEditMode = true;
        // Suppresses TextChanged so loading the file's text does not mark it dirty or start
        // autosave.
        _loadingEditor = true;
        Editor.Text = text;
        _loadingEditor = false;
        Preview.Visibility = Visibility.Collapsed;
        Editor.Visibility = Visibility.Visible;
        Editor.Focus();
        // Off while editing, so this window's own autosave writes do not trigger a reload.
        if (_watcher != null) _watcher.EnableRaisingEvents = false;
        ToggleEditBtn.Content = "미리보기";
    }

    public void NavigateToLine(int lineNumber)
    {
        SwitchToEdit();
        // Runs at Loaded priority so the editor has laid out its text. A negative line index falls
        // back to scrolling to the end.
        Dispatcher.BeginInvoke(() =>
        {
            Editor.Focus();
            int charIdx = MainWindow.LogicalLineToCharIndex(Editor.Text, lineNumber);
            Editor.CaretIndex = charIdx;
            int tbLine = Editor.GetLineIndexFromCharacterIndex(charIdx);
            if (tbLine >= 0) Editor.ScrollToLine(tbLine);
            else Editor.ScrollToEnd();
        }, DispatcherPriority.Loaded);
    }

    private void CommitAndPreview()
    {
        if (!_isEditMode) return;
        _autosaveTimer?.Stop();
        SaveToFile();
        // A failed save leaves the text dirty, so the editor stays visible rather than hiding
        // unsaved text.
        if (_isDirty) return;

        _isEditMode = false;
        // Editor already holds the current text, so the preview renders from
        // memory instead of re-reading the file.
        NavigatePreview(Editor.Text);
        Editor.Visibility = Visibility.Collapsed;
        Preview.Visibility = Visibility.Visible;
        if (_watcher != null) _watcher.EnableRaisingEvents = true;
        ToggleEditBtn.Content = "편집";
    }

    private void ToggleEditBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_isEditMode) CommitAndPreview();
        else SwitchToEdit();
    }

    private void CopyPathAndCloseBtn_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(_filePath); } catch { }
        CopyPathAndCloseBtn.IsEnabled = false;
        SaveStatusText.Text = $"3초 뒤에 창이 닫힙니다.";
        // The path copy always waits 3 seconds; the content copy uses the configured delay.
        // Clipboard errors are ignored and the window still closes.
        _copyCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _copyCloseTimer.Tick += (_, _) => { _copyCloseTimer.Stop(); Close(); };
        _copyCloseTimer.Start();
    }

    private void CopyAndCloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // In edit mode this copies the editor's possibly unsaved text. Otherwise it reads the
        // file, which gives an empty string on failure.
        var text = _isEditMode ? Editor.Text : SafeReadFile(_filePath);
        try { Clipboard.SetText(text); } catch { }
        CopyAndCloseBtn.IsEnabled = false;
        SaveStatusText.Text = $"{_autoCloseDelaySecs}초 뒤에 창이 닫힙니다.";
        _copyCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_autoCloseDelaySecs) };
        _copyCloseTimer.Tick += (_, _) => { _copyCloseTimer.Stop(); Close(); };
        _copyCloseTimer.Start();
    }

    private void SaveToFile()
    {
        if (!_isEditMode || !_isDirty) return;
        try
        {
            File.WriteAllText(_filePath, Editor.Text, Encoding.UTF8);

            var draftPath = MainWindow.GetDraftPath(_filePath);
            // Removing the draft keeps an already-saved version from being offered for recovery.
            // If the delete fails, the draft is offered again later.
            try { if (File.Exists(draftPath)) File.Delete(draftPath); } catch { }

            SetDirty(false);
            SetSaveStatus("✔ Saved");
        }
        catch
        {
            // The text stays dirty, so the next save retries.
            bool recovered = SaveRecovery();
            SetSaveStatus(recovered
                ? "⚠ 저장 실패 · 복구 파일에 보존됨"
                : "⚠ 문서·복구 파일 저장 실패");
        }
    }

    private bool SaveRecovery()
    {
        try
        {
            var draftPath = MainWindow.GetDraftPath(_filePath);
            // Writing to a temporary file and then moving it replaces the draft in one step, so an
            // interrupted write leaves the previous draft intact.
            File.WriteAllText(draftPath + ".tmp", Editor.Text,
                System.Text.Encoding.UTF8);
            File.Move(draftPath + ".tmp", draftPath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            LogService.Error("Document.Recovery", ex);
            return false;
        }
    }

    private void RecoverDraft()
    {
        // Offer to restore a recovery file left behind by an earlier session.
        var draftPath = MainWindow.GetDraftPath(_filePath);
        if (!File.Exists(draftPath))
            return;

        if (MessageBox.Show(
            $"'{Title}'의 저장되지 않은 내용을 복구하시겠습니까?",
            "편집 내용 복구",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // Declining keeps the draft on disk, so it is offered again on the next open.
            return;
        }

        try
        {
            var draft = File.ReadAllText(draftPath);
            // Enters edit mode by hand because SwitchToEdit would replace the draft with the
            // file's text.
            _isEditMode = true;
            _loadingEditor = true;
            Editor.Text = draft;
            _loadingEditor = false;
            Preview.Visibility = Visibility.Collapsed;
            Editor.Visibility = Visibility.Visible;
            ToggleEditBtn.Content = "미리보기";
            // Marking dirty makes SaveToFile write the draft into the file at once; on success the
            // draft is deleted, on failure it is rewritten.
            SetDirty(true);
            SaveToFile();
        }
        catch (Exception ex)
        {
            LogService.Error("Document.Recovery", ex);
        }
        finally
        {
            // Resets the flag even if assigning the text throws.
            _loadingEditor = false;
        }
    }

    private void FlushSave()
    {
        if (!_isEditMode) return;
        _autosaveTimer?.Stop();
        SaveToFile();
    }

    // Dirty state is observational only — never writes to disk, never prunes.
    private void SetDirty(bool dirty)
    {
        _isDirty = dirty;
        DirtyDot.Visibility = dirty ? Visibility.Visible : Visibility.Collapsed;
        Title = dirty ? $"● {Path.GetFileName(_filePath)}" : Path.GetFileName(_filePath);
    }

    private void SetSaveStatus(string status)
    {
        SaveStatusText.Text = status;
        if (!status.StartsWith("✔")) return; // error statuses persist until next save
        _saveStatusClearTimer?.Stop();
        _saveStatusClearTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _saveStatusClearTimer.Tick += (_, _) =>
        {
            _saveStatusClearTimer.Stop();
            // Clears only if no error status has replaced the success message in the meantime.
            if (SaveStatusText.Text.StartsWith("✔"))
                SaveStatusText.Text = "";
        };
        _saveStatusClearTimer.Start();
    }

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_isEditMode || _loadingEditor) return;
        SetDirty(true);
        _autosaveTimer?.Stop();
        _autosaveTimer?.Start();
    }

    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // A bitmask test, so Ctrl+S also matches with Shift or Alt held. Ctrl+E below needs Ctrl
        // alone.
        if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            _autosaveTimer?.Stop();
            SaveToFile();
            e.Handled = true;
        }
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // && binds tighter than ||: exactly Ctrl+E, or F2 with no modifiers.
        if (e.Key == Key.E && Keyboard.Modifiers == ModifierKeys.Control ||
            e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None)
        {
            if (_isEditMode) CommitAndPreview();
            else SwitchToEdit();
            e.Handled = true;
        }
    }

    private void SetupWatcher()
    {
        var dir = Path.GetDirectoryName(_filePath);
        var name = Path.GetFileName(_filePath);
        if (dir == null || name == null) return;
        // Watch this file for size or last-write changes.
        _watcher = new FileSystemWatcher(dir, name)
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
            EnableRaisingEvents = true
        };
        // Watcher events arrive off the UI thread. They are ignored after close or while editing.
        _watcher.Changed += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Background,
            new Action(() => { if (!_closed && !_isEditMode) NavigatePreview(); }));
    }

    private void SetupEditorContextMenu()
    {
        var cm = new ContextMenu();
        // Rebuilt on every open so the send items reflect the current selection.
        cm.Opened += (_, _) => RebuildEditorContextMenu(cm);
        Editor.ContextMenu = cm;
    }

    private void RebuildEditorContextMenu(ContextMenu cm)
    {
        cm.Items.Clear();

        if (Editor.SelectionLength > 0 && _repos.Count > 0)
        {
            var sendRoot = new MenuItem { Header = "클로드로 보내기" };
            foreach (var repo in _repos)
            {
                var item = new MenuItem { Header = repo.Name };
                item.Click += (_, _) =>
                {
                    var text = Editor.SelectedText;
                    if (string.IsNullOrWhiteSpace(text)) return;
                    // Removing the sent text is an edit, so it marks the document dirty and is
                    // autosaved.
                    Editor.SelectedText = "";
                    _extApp.DispatchToClaudeInWT(repo.Path, text);
                };
                sendRoot.Items.Add(item);
            }
            cm.Items.Add(sendRoot);
            cm.Items.Add(new Separator());
        }

        cm.Items.Add(new MenuItem
        {
            Header = "잘라내기 (Ctrl+X)",
            Command = ApplicationCommands.Cut,
            CommandTarget = Editor,
        });
        cm.Items.Add(new MenuItem
        {
            Header = "복사 (Ctrl+C)",
            Command = ApplicationCommands.Copy,
            CommandTarget = Editor,
        });
        cm.Items.Add(new MenuItem
        {
            Header = "붙여넣기 (Ctrl+V)",
            Command = ApplicationCommands.Paste,
            CommandTarget = Editor,
        });
        cm.Items.Add(new Separator());
        cm.Items.Add(new MenuItem
        {
            Header = "전체 선택 (Ctrl+A)",
            Command = ApplicationCommands.SelectAll,
            CommandTarget = Editor,
        });
    }

    // ── Helpers ────────────────────────────────────────────────────────────────

    private static string SafeReadFile(string path)
    {
        // Any read failure yields an empty string, so callers show or copy nothing rather than
        // throw.
        try { return File.ReadAllText(path, Encoding.UTF8); }
        catch { return ""; }
    }

}
