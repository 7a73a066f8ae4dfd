/*
 * Opens text files as tabs that pair a WebView2 preview, rendered by MarkdownRenderer, with an
 * overlaid TextBox editor, and routes search, quick-open and line-navigation requests either to
 * those tabs or to an external editor. OpenMarkdownTab keeps each tab's state (edit mode, dirty
 * flag, debounce timer) in locals captured by its closures and local functions. It also stores
 * toggle, navigate and force-save actions in dictionaries keyed by file path, so
 * OpenMarkdownTabAtLine and ForceActiveMdSave can reach a tab later. Edits are written one second
 * after typing pauses, with a hashed draft file under the application data folder as the fallback
 * when the write fails. A FileSystemWatcher per tab mirrors outside changes into both views, and
 * closing a tab flushes pending text before its hooks, grid, WebView2 and watcher are removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.ViewModels;
using Ixronex.Views;

namespace Ixronex;

public partial class MainWindow : HandyControl.Controls.Window
{
    // Open or focus a markdown file in a new tab (regular Window mode only)
    public void OpenMarkdownTab(string filePath, bool openInEditMode = false)
    {
        // A missing file is ignored silently, in both compact and tab mode.
        if (!File.Exists(filePath)) return;

        // In compact mode no tab is built; the viewer window gets every repo and -1 in the
        // position where OpenMarkdownTabAtLine passes a real line number.
        if (_compactMode)
        {
            var allIxronexRepos = _vm.RepoItems.Select(r => r.Repo).ToList();
            MdViewerWindow.OpenOrFocus(filePath, openInEditMode, this, allIxronexRepos, -1, _vm.MdViewerAutoCloseDelaySecs);
            return;
        }

        var tabTitle = Path.GetFileName(filePath);

        // Focus existing tab if already open
        foreach (TabItem existing in MainTabControl.Items)
        {
            // Tags are compared ignoring case, so "C:\Docs\A.md" and "c:\docs\a.md" focus the same
            // tab instead of opening a second one.
            if (existing.Tag is string tag &&
                string.Equals(tag, filePath, StringComparison.OrdinalIgnoreCase))
            {
                MainTabControl.SelectedItem = existing;
                // Requesting edit mode on an already open tab runs its stored toggle action, which
                // flips whichever mode the tab is currently in.
                if (openInEditMode && _tabToggleEditActions.TryGetValue(filePath, out var editAction))
                    editAction();
                return;
            }
        }

        // --- Build preview WebView2 ---
        var webView = new WebView2
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment   = System.Windows.VerticalAlignment.Stretch,
            DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 30, 30, 30),
        };

        // --- Build editor TextBox ---
        var editor = new TextBox
        {
            AcceptsReturn               = true,
            AcceptsTab                  = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
            FontFamily                  = new System.Windows.Media.FontFamily("Consolas, Courier New"),
            FontSize                    = 13,
            Background                  = new System.Windows.Media.SolidColorBrush(
                                            System.Windows.Media.Color.FromRgb(30, 30, 30)),
            Foreground                  = System.Windows.Media.Brushes.White,
            CaretBrush                  = System.Windows.Media.Brushes.White,
            BorderThickness             = new System.Windows.Thickness(0),
            Padding                     = new System.Windows.Thickness(12),
            Visibility                  = System.Windows.Visibility.Collapsed,
            TextWrapping                = System.Windows.TextWrapping.Wrap,
            VerticalContentAlignment    = VerticalAlignment.Top,
        };

        // --- Content grid (WebView2 + editor — overlaid, visibility toggled) ---
        var contentGrid = new Grid();
        // The editor is added after the WebView2 so it sits on top in the same grid cell;
        // _EnableEditMode and _DisableEditMode keep exactly one of the two visible.
        contentGrid.Children.Add(webView);
        contentGrid.Children.Add(editor);

        // The Tag holds the full path, which the focus loops, ForceActiveMdSave and the per-path
        // dictionaries use to identify this tab.
        var tabItem = new TabItem { Tag = filePath };

        // Computed once at open, so the path copied from the menu reflects the project selected
        // when the tab was created.
        var relativePath       = ComputeRelativePath(filePath);
        var capturedPath       = filePath;
        // GetDraftPath also creates the drafts folder, so opening a tab ensures that folder
        // exists.
        var draftPath          = GetDraftPath(capturedPath);
        // These locals are the tab's entire state; every closure below shares them, so a change
        // made in one handler is seen by the save, watcher, key and close code.
        bool isDirty           = false;
        TextBlock? dirtyDot    = null;
        bool isEditMode        = false;
        MenuItem? miToggleEdit = null;
        // Debounce timer: each keystroke restarts it, so the file is written one second after
        // typing pauses. Keys at 0.0 s, 0.4 s and 0.9 s lead to one save near 1.9 s.
        var autosaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        autosaveTimer.Tick += (_, _) =>
        {
            // Stopped first so the save runs once instead of repeating every second.
            autosaveTimer.Stop();
            _FlushAutosave();
        };

        // Register actions keyed by capturedPath so Ctrl+E always finds the latest tab state
        _tabToggleEditActions[capturedPath] = () =>
        {
            // Same toggle as the menu item and the key handler, stored so code outside this method
            // can switch the mode.
            if (isEditMode) _DisableEditMode();
            else _EnableEditMode();
        };
        _tabNavigateToLineActions[capturedPath] = (lineNum) =>
        {
            // Navigation always ends in the editor, since the preview has no caret.
            if (!isEditMode) _EnableEditMode();
            // The caret goes to the start of the logical line, while ScrollToLine takes a
            // zero-based index, hence lineNum - 1, clamped to 0 for line numbers of 0 or below.
            var idx = LogicalLineToCharIndex(editor.Text, lineNum);
            editor.Focus();
            editor.CaretIndex = idx;
            editor.ScrollToLine(Math.Max(0, lineNum - 1));
        };
        _tabForceSaveActions[capturedPath] = () =>
        {
            // Stopping the timer first keeps a pending tick from writing the same text again right
            // afterwards.
            autosaveTimer.Stop();
            _FlushAutosave();
        };

        // --- Track dirty state: TextBox → draft auto-save ---
        editor.TextChanged += (_, _) =>
        {
            // Every assignment to Text raises this, including the reloads in _EnableEditMode and
            // the watcher, so those paths reset isDirty and stop the timer right after assigning.
            isDirty = true;
            if (dirtyDot != null) dirtyDot.Visibility = Visibility.Visible;
            autosaveTimer.Stop();
            autosaveTimer.Start();
        };

        // --- Save/Autosave key routing: prevent WPF window from grabbing Ctrl+S when editor is focused ---
        editor.PreviewKeyDown += (_, args) =>
        {
            // In preview mode the hidden editor does not intercept keys.
            if (!isEditMode) return;
            bool ctrl  = (args.KeyboardDevice.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
            bool shift = (args.KeyboardDevice.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0;
            if (ctrl && !shift && args.Key == System.Windows.Input.Key.S)
            {
                args.Handled = true;
                autosaveTimer.Stop();
                _FlushAutosave();
            }
        };

        // The menu starts empty; _OnEditorContextMenuOpened fills it each time it opens.
        var editorContextMenu = new ContextMenu();
        editorContextMenu.Opened += (_, _) => _OnEditorContextMenuOpened(editorContextMenu, editor);
        editor.ContextMenu = editorContextMenu;

        // --- TabItem header: yellow dot (dirty) + title + close button ---
        var headerPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        dirtyDot = new TextBlock
        {
            Text        = "● ",
            Foreground  = new System.Windows.Media.SolidColorBrush(
                              System.Windows.Media.Color.FromRgb(229, 192, 123)),
            FontSize    = 9,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Visibility  = System.Windows.Visibility.Collapsed,
        };
        headerPanel.Children.Add(dirtyDot);
        headerPanel.Children.Add(new TextBlock
        {
            Text        = tabTitle,
            Foreground  = System.Windows.Media.Brushes.LightGray,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        var closeBtn = new Button
        {
            Content         = " ✕",
            Background      = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new System.Windows.Thickness(0),
            Foreground      = System.Windows.Media.Brushes.LightGray,
            Cursor          = System.Windows.Input.Cursors.Hand,
            Padding         = new System.Windows.Thickness(4, 0, 0, 0),
            FontSize        = 11,
        };
        // Registered before the watcher-disposal handler added further down, so on close pending
        // text is flushed before the watcher is dropped.
        closeBtn.Click += _OnCloseBtnClick;
        headerPanel.Children.Add(closeBtn);
        tabItem.Header = headerPanel;

        // Preview ↔ Edit is controlled via the tab right-click menu (single menu, no duplicates)
        var tabContextMenu = new ContextMenu();
        // The gesture text is display only; the keys themselves are handled in the content grid's
        // PreviewKeyDown.
        miToggleEdit = new MenuItem { Header = "편집 / 미리보기 전환", InputGestureText = "Ctrl+E / F2" };
        var miCopyPath     = new MenuItem { Header = "경로 복사" };
        var miCopyFullPath = new MenuItem { Header = "전체 경로 복사" };
        var miCopyContent  = new MenuItem { Header = "내용 복사" };
        var miCopyAndClose = new MenuItem { Header = "내용복사하고 닫기" };
        var miClose        = new MenuItem { Header = "닫기" };
        miToggleEdit.Click += (_, _) =>
        {
            if (isEditMode) _DisableEditMode();
            else _EnableEditMode();
        };
        // relativePath falls back to the full path when no project root matches.
        miCopyPath.Click     += (_, _) => Clipboard.SetText(relativePath);
        miCopyFullPath.Click += (_, _) => Clipboard.SetText(capturedPath);
        miCopyContent.Click  += (_, _) => Clipboard.SetText(editor.Text);
        miCopyAndClose.Click += (_, _) =>
        {
            Clipboard.SetText(editor.Text);
            // Raising Click on the close button runs every close handler, so copy-and-close and
            // plain close share one save and cleanup path.
            closeBtn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        };
        miClose.Click += (_, _) =>
            closeBtn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        tabContextMenu.Items.Add(miToggleEdit);
        tabContextMenu.Items.Add(new Separator());
        tabContextMenu.Items.Add(miCopyPath);
        tabContextMenu.Items.Add(miCopyFullPath);
        tabContextMenu.Items.Add(miCopyContent);
        tabContextMenu.Items.Add(new Separator());
        tabContextMenu.Items.Add(miCopyAndClose);
        tabContextMenu.Items.Add(miClose);
        tabItem.ContextMenu = tabContextMenu;

        // --- WebView2 keyboard handler: Ctrl+S / F5 / Ctrl+E / F2 ---
        // WPF UIElement.PreviewKeyDown captures all keys before WebView2 JS can see them.
        // Routes handling directly here instead of falling through to the main window.
        contentGrid.PreviewKeyDown += (_, args) =>
        {
            // PreviewKeyDown tunnels from the grid down to its children, so these keys are seen
            // here before the editor or the WebView2 content gets them.
            var mods  = args.KeyboardDevice.Modifiers;
            bool ctrl  = (mods & System.Windows.Input.ModifierKeys.Control) != 0;
            bool shift = (mods & System.Windows.Input.ModifierKeys.Shift)   != 0;

            // Ctrl+S is swallowed in both modes, so it never reaches the main window; in preview
            // nothing is written. With Shift held, the key passes through.
            if (ctrl && !shift && args.Key == System.Windows.Input.Key.S)
            {
                args.Handled = true;
                if (isEditMode)
                {
                    autosaveTimer.Stop();
                    _FlushAutosave();
                }
                return;
            }

            if (args.Key == System.Windows.Input.Key.F5)
            {
                args.Handled = true;
                // F5 rereads the file only in preview with no pending edits; in any other state
                // the key is still swallowed and nothing happens.
                if (!isEditMode && !isDirty && File.Exists(capturedPath))
                {
                    var content = File.ReadAllText(capturedPath);
                    webView.NavigateToString(Services.MarkdownRenderer.ToHtml(content));
                }
                return;
            }

            // Ctrl+E (without Shift) and F2 both toggle; F2 is accepted with any modifiers held.
            if ((ctrl && !shift && args.Key == System.Windows.Input.Key.E) || args.Key == System.Windows.Input.Key.F2)
            {
                args.Handled = true;
                if (isEditMode) _DisableEditMode();
                else _EnableEditMode();
            }
        };

        // When a shared content host exists, the grid goes there collapsed and is tracked in
        // _docContentGrids, and UpdateDocContentVisibility decides which grid shows; otherwise the
        // grid is the tab's own content.
        if (ResolveDocContentHost() is { } host)
        {
            contentGrid.Visibility = Visibility.Collapsed;
            host.Children.Add(contentGrid);
            _docContentGrids[filePath] = contentGrid;
        }
        else
        {
            tabItem.Content = contentGrid;
        }
        // Added and selected before UpdateDocContentVisibility runs, so that call sees the new tab
        // as the selected one.
        MainTabControl.Items.Add(tabItem);
        MainTabControl.SelectedItem = tabItem;
        UpdateDocContentVisibility();

        // Edit mode is entered only after the tab is in the control; focus is posted again at
        // Loaded priority so it lands once the editor has been laid out.
        if (openInEditMode)
        {
            _EnableEditMode();
            Dispatcher.BeginInvoke(new Action(() => editor.Focus()), DispatcherPriority.Loaded);
        }

        // Render markdown once WebView2 environment is ready
        webView.EnsureCoreWebView2Async().ContinueWith(_ =>
        {
            // The continuation runs off the UI thread whether or not initialization succeeded, so
            // the file is read there and only the navigation is marshalled with Dispatcher.Invoke.
            var raw  = File.Exists(capturedPath) ? File.ReadAllText(capturedPath) : "(파일을 읽을 수 없습니다)";
            var html = Services.MarkdownRenderer.ToHtml(raw);
            Dispatcher.Invoke(() => webView.NavigateToString(html));
        });

        // File watcher — updates both the WebView2 and the TextBox 1:1
        {
            // Watches the file's folder filtered to its exact name, reacting only to size and
            // last-write changes through the Changed event.
            var mdWatcher = new FileSystemWatcher(Path.GetDirectoryName(capturedPath)!, Path.GetFileName(capturedPath))
            {
                NotifyFilter        = NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            // Watcher events arrive on a worker thread, so the read and every UI update run on the
            // UI thread via Dispatcher.Invoke.
            FileSystemEventHandler mdHandler = (_, _) => Dispatcher.Invoke(() =>
            {
                string raw;
                try { raw = File.Exists(capturedPath) ? File.ReadAllText(capturedPath) : "(파일을 읽을 수 없습니다)"; }
                catch (IOException) { return; /* file still being written; a later Changed event rereads it */ }
                // Keep TextBox in sync regardless of visibility, but never over unsaved edits. The
                // reload itself is not an edit, as in _EnableEditMode.
                if (isEditMode && isDirty) return;
                // Saves from this tab also fire the watcher; the text then equals the file, so the
                // editor is left alone and its caret does not jump.
                if (editor.Text != raw)
                {
                    editor.Text = raw;
                    autosaveTimer.Stop();
                    isDirty = false;
                    if (dirtyDot != null) dirtyDot.Visibility = Visibility.Collapsed;
                }

                // Only refresh WebView2 when not in edit mode
                if (!isEditMode)
                {
                    try { webView.NavigateToString(Services.MarkdownRenderer.ToHtml(raw)); }
                    catch { /* WebView2 may not be initialized yet */ }
                }
            });
            mdWatcher.Changed += mdHandler;
            // Stored by path so _DisposeMdWatcher can find and stop it when the tab closes.
            _mdWatchers[capturedPath] = mdWatcher;
        }

        closeBtn.Click += (_, _) => _DisposeMdWatcher(capturedPath);

        // Shows the editor with the file's current text; the load itself is not an edit.
        void _EnableEditMode()
        {
            // The guard makes a repeated call a no-op, so entering edit mode twice keeps the
            // current editor text.
            if (isEditMode) return;
            isEditMode = true;
            // A file that has vanished gives an empty editor instead of an error.
            var raw = File.Exists(capturedPath) ? File.ReadAllText(capturedPath) : "";
            if (editor.Text != raw)
                editor.Text = raw;
            autosaveTimer.Stop();
            // Assigning Text above marked the tab dirty through TextChanged and started the timer;
            // both are undone here so loading the file does not count as an edit.
            isDirty = false;
            if (dirtyDot != null) dirtyDot.Visibility = Visibility.Collapsed;
            webView.Visibility = Visibility.Collapsed;
            editor.Visibility  = Visibility.Visible;
            editor.Focus();
        }

        // Saves, then returns to the preview rendered from the editor's text. A failed save keeps
        // the editor up, so unsaved text is never hidden.
        void _DisableEditMode()
        {
            if (!isEditMode) return;
            autosaveTimer.Stop();
            // After the flush, a failed write leaves isDirty true, and the return below keeps the
            // editor shown.
            _FlushAutosave();
            if (isDirty) return;
            isEditMode = false;
            editor.Visibility  = Visibility.Collapsed;
            webView.Visibility = Visibility.Visible;
            // The preview is rendered from the editor text, which matches what was just saved,
            // without rereading the file.
            try { webView.NavigateToString(Services.MarkdownRenderer.ToHtml(editor.Text)); }
            catch { /* WebView2 may not be initialized yet */ }
        }

        // Writes pending edits to the file. On failure the text goes to the draft file instead and
        // stays dirty, so the next flush retries.
        void _FlushAutosave()
        {
            // With nothing pending there is no write, so Ctrl+S or closing a clean tab does
            // nothing here.
            if (!isDirty) return;
            // Outside edit mode the editor only mirrors the file (watcher), so nothing is written.
            if (!isEditMode)
            {
                isDirty = false;
                if (dirtyDot != null) dirtyDot.Visibility = Visibility.Collapsed;
                return;
            }
            try
            {
                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                File.WriteAllText(capturedPath, editor.Text, Encoding.UTF8);
                // A successful save makes the draft obsolete; if deleting it fails, the save still
                // counts as done.
                try { if (File.Exists(draftPath)) File.Delete(draftPath); } catch { /* offered again later */ }
                isDirty = false;
                if (dirtyDot != null) dirtyDot.Visibility = Visibility.Collapsed;
                _ShowMdSaveStatus("✔ Saved " + tabTitle);
            }
            catch (Exception ex)
            {
                // isDirty stays true here, so the next keystroke, flush or close tries the real
                // file again.
                LogService.Error("MdTab.Save", ex);
                bool recovered;
                try
                {
                    File.WriteAllText(draftPath, editor.Text, Encoding.UTF8);
                    recovered = true;
                }
                catch { recovered = false; }
                // The message says whether the draft write worked; neither starts with the check
                // mark, so both stay on screen.
                _ShowMdSaveStatus(recovered
                    ? "⚠ 저장 실패 · 복구 파일에 보존됨: " + tabTitle
                    : "⚠ 문서·복구 파일 저장 실패: " + tabTitle);
            }
        }

        // Success messages clear after three seconds; error messages stay until the next save.
        void _ShowMdSaveStatus(string status)
        {
            // One view-model property shows the status for all tabs, so the latest save from any
            // tab replaces it.
            _vm.MdSaveStatus = status;
            // Stopping the previous clear timer keeps an earlier success from wiping out this
            // newer message.
            _mdSaveStatusClearTimer?.Stop();
            if (!status.StartsWith("✔")) return;
            var clearTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            clearTimer.Tick += (_, _) =>
            {
                clearTimer.Stop();
                // Cleared only if no other message replaced it during the three seconds.
                if (_vm.MdSaveStatus == status)
                    _vm.MdSaveStatus = "";
            };
            _mdSaveStatusClearTimer = clearTimer;
            clearTimer.Start();
        }

        // Saves what is pending, then removes the tab, its hooks, its content grid and its WebView2.
        void _OnCloseBtnClick(object sender, RoutedEventArgs e)
        {
            // The tab closes even when the write fails; the text then survives only if the draft
            // write succeeded.
            autosaveTimer.Stop();
            _FlushAutosave();
            _tabToggleEditActions.Remove(capturedPath);
            _tabNavigateToLineActions.Remove(capturedPath);
            _tabForceSaveActions.Remove(capturedPath);
            // Only grids placed in the shared host are removed from it; a grid used as tab content
            // leaves with the tab item.
            if (_docContentGrids.Remove(capturedPath))
                ResolveDocContentHost()?.Children.Remove(contentGrid);
            try { webView.Dispose(); } catch { /* best-effort */ }
            MainTabControl.Items.Remove(tabItem);
            UpdateDocContentVisibility();
        }

        // Rebuilt on every open, so the send items follow the current selection.
        void _OnEditorContextMenuOpened(ContextMenu menu, TextBox box)
        {
            // Cleared and refilled on every open, so the items match the current selection.
            menu.Items.Clear();
            var repos = _vm.RepoItems.Select(r => r.Repo).ToList();
            // The service is looked up at open time; without it, a selection or any repo, only the
            // edit commands appear.
            var extApp = (System.Windows.Application.Current as App)
                             ?.ServiceProvider?.GetService(typeof(ExternalAppService)) as ExternalAppService;
            if (box.SelectionLength > 0 && repos.Count > 0 && extApp != null)
            {
                var sendRoot = new MenuItem { Header = "클로드로 보내기" };
                foreach (var repo in repos)
                {
                    var item = new MenuItem { Header = repo.Name };
                    item.Click += (_, _) =>
                    {
                        // The selection is read when the item is clicked, not when the menu
                        // opened; whitespace-only selections are ignored.
                        var text = box.SelectedText;
                        if (string.IsNullOrWhiteSpace(text)) return;
                        // Removing the sent text is an edit, so it is autosaved like any other.
                        box.SelectedText = "";
                        extApp.DispatchToClaudeInWT(repo.Path, text);
                    };
                    sendRoot.Items.Add(item);
                }
                menu.Items.Add(sendRoot);
                menu.Items.Add(new Separator());
            }
            // Each command targets the box explicitly because a context menu lies outside the
            // editor's focus scope.
            menu.Items.Add(new MenuItem { Header = "잘라내기 (Ctrl+X)", Command = ApplicationCommands.Cut, CommandTarget = box });
            menu.Items.Add(new MenuItem { Header = "복사 (Ctrl+C)", Command = ApplicationCommands.Copy, CommandTarget = box });
            menu.Items.Add(new MenuItem { Header = "붙여넣기 (Ctrl+V)", Command = ApplicationCommands.Paste, CommandTarget = box });
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = "전체 선택 (Ctrl+A)", Command = ApplicationCommands.SelectAll, CommandTarget = box });
        }

        // Stops and drops the file watcher of a closed tab.
        void _DisposeMdWatcher(string path)
        {
            // Remove returns false for a path with no watcher, so a repeated close does no harm.
            if (!_mdWatchers.Remove(path, out var watcher)) return;
            try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { /* best-effort */ }
        }
    }

    /// <summary>
    /// Opens any file that passes the text check in the markdown tab directly in edit mode, so
    /// plain text files get the same editor, autosave and watcher.
    /// </summary>
    public void OpenEditableFileTab(string filePath)
    {
        if (!File.Exists(filePath)) return;
        if (!IsLikelyTextFile(filePath))
        {
            MessageBox.Show(
                "바이너리 파일은 내부 편집기로 열 수 없습니다.\n기본 앱 또는 메모장을 이용해 주세요.",
                "Ixronex", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        OpenMarkdownTab(filePath, openInEditMode: true);
    }

    // Returns true if the file appears to be plain text (no null bytes in the first 4 KB)
    private static bool IsLikelyTextFile(string filePath)
    {
        try
        {
            using var fs = File.OpenRead(filePath);
            // The buffer holds at most 4096 bytes; a 10-byte file gets a 10-byte buffer.
            var buf  = new byte[Math.Min(4096, fs.Length)];
            int read = fs.Read(buf, 0, buf.Length);
            // An empty file counts as text.
            if (read == 0) return true;
            // UTF-16 BOM → definitely text
            if (read >= 2 && ((buf[0] == 0xFF && buf[1] == 0xFE) || (buf[0] == 0xFE && buf[1] == 0xFF))) return true;
            // The BOM test comes first because UTF-16 text of ASCII characters contains zero
            // bytes; UTF-16 without a BOM is therefore reported as binary.
            for (int i = 0; i < read; i++)
                if (buf[i] == 0x00) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Maps a path to a fixed draft name: SHA-256 of the path's UTF-8 bytes, hex encoded, keeping
    /// the first 16 hex characters (64 bits). The same path string always yields the same name, and
    /// strings differing only in case yield different names.
    /// </summary>
    internal static string GetDraftPath(string filePath)
    {
        var draftsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Ixronex", "drafts");
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(draftsDir);
        var hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(filePath)))[..16];
        return Path.Combine(draftsDir, hash + ".draft");
    }

    private async Task ShowUniversalSearchAsync()
    {
        // The service may be null; every callback below uses it with ?., so without it
        // non-markdown results simply do not open.
        var extApp = (System.Windows.Application.Current as App)
                         ?.ServiceProvider
                         ?.GetService(typeof(ExternalAppService)) as ExternalAppService;

        await new UniversalSearchWindow
        {
            OpenFile = (filePath, line) =>
            {
                var ext = Path.GetExtension(filePath).ToLowerInvariant();
                // These three extensions open in a preview tab; the line number is not used for
                // them.
                if (ext is ".md" or ".txt" or ".markdown")
                {
                    OpenMarkdownTab(filePath);
                    return;
                }
                // Open non-markdown file at the exact line; code --goto makes wrapping irrelevant
                if (line > 0)
                {
                    // Starts the `code` command through the shell with --goto path:line; if it
                    // cannot start, OpenInVSCode opens the file without a line.
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName        = "code",
                            Arguments       = $"--goto \"{filePath}:{line}\"",
                            UseShellExecute = true,
                        });
                    }
                    catch { extApp?.OpenInVSCode(filePath); }
                }
                else
                {
                    extApp?.OpenInVSCode(filePath);
                }
            },
            RunScript = payload =>
            {
                // Only script view-model payloads run; any other payload is ignored.
                if (payload is ScriptItemViewModel item) _vm.RunScriptCommand.Execute(item);
            },
            OpenUrl = url =>
            {
                extApp?.OpenUrl(url);
            },
            SwitchProject = name =>
            {
                // Projects match by exact name, skipping the all-projects entry; an unknown name
                // leaves the selection unchanged.
                var project = _vm.Projects.FirstOrDefault(p => p.Name == name && p != WorkspaceViewModel.AllProjectsSentinel);
                if (project is not null)
                    _vm.SelectedProject = project;
            },
        }.LoadAsync(_vm, this);
    }

    // ---------------------------------------------------------------- Quick Open (VS Code style)

    private async Task ShowQuickOpenAsync()
    {
        var project = _vm.SelectedProject;
        // With no project or the all-projects entry selected, Quick Open gets an empty root list.
        var rootPaths = project != null && project != WorkspaceViewModel.AllProjectsSentinel
            ? project.RepoPaths
            : new List<string>();

        await new QuickOpenWindow
        {
            FileChosen = filePath =>
            {
                var ext = Path.GetExtension(filePath).ToLowerInvariant();
                // Markdown-like files open in a preview tab; everything else goes to OpenInVSCode
                // when the service is available.
                if (ext is ".md" or ".txt" or ".markdown") { OpenMarkdownTab(filePath); return; }
                var svc = (System.Windows.Application.Current as App)
                              ?.ServiceProvider?.GetService(typeof(ExternalAppService)) as ExternalAppService;
                svc?.OpenInVSCode(filePath);
            },
        }.LoadAsync(rootPaths, this);
    }

    // ---------------------------------------------------------------- 탭 기반 확장 (/ & Ctrl+Shift+M)

    public void OpenSearchTab()
    {
        // The search tab is single-instance: found by its fixed tag with ordinal comparison and
        // focused instead of duplicated.
        var existing = MainTabControl.Items.OfType<TabItem>()
            .FirstOrDefault(t => kSearchTabTag.Equals(t.Tag as string, StringComparison.Ordinal));
        if (existing is not null)
        {
            MainTabControl.SelectedItem = existing;
            (existing.Content as Views.Controls.SearchPanel)?.FocusInput();
            return;
        }

        var panel = new Views.Controls.SearchPanel();
        panel.Setup(_vm);
        // Results chosen in the panel are opened through OpenSearchResult.
        panel.OpenFileAtLine = OpenSearchResult;

        // Header: "Search" + x 버튼 (프로젝트 메모 등 다른 확장 탭과 동일한 형식)
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        header.Children.Add(new TextBlock
        {
            Text              = "Search",
            Foreground        = System.Windows.Media.Brushes.LightGray,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        var btnClose = new System.Windows.Controls.Button
        {
            Content         = " ✕",
            Background      = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new System.Windows.Thickness(0),
            Foreground      = System.Windows.Media.Brushes.LightGray,
            Cursor          = System.Windows.Input.Cursors.Hand,
            Padding         = new System.Windows.Thickness(4, 0, 0, 0),
            FontSize        = 11,
        };
        header.Children.Add(btnClose);

        var tabItem = new TabItem
        {
            Tag     = kSearchTabTag,
            Header  = header,
            Content = panel,
        };
        // Closing only removes the tab, so reopening builds a new panel.
        btnClose.Click += (_, _) => MainTabControl.Items.Remove(tabItem);

        MainTabControl.Items.Add(tabItem);
        MainTabControl.SelectedItem = tabItem;
        panel.FocusInput();
    }

    /// <summary>
    /// Markdown-like files open in a preview tab without using the line; for other files nothing
    /// opens at all when ExternalAppService is unavailable, not even the `code` launch.
    /// </summary>
    private void OpenSearchResult(string filePath, int line)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (ext is ".md" or ".txt" or ".markdown")
        {
            OpenMarkdownTab(filePath, false);
            return;
        }
        var extApp = (System.Windows.Application.Current as App)
                         ?.ServiceProvider?.GetService(typeof(ExternalAppService)) as ExternalAppService;
        if (extApp is null) return;
        if (line > 0)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName        = "code",
                    Arguments       = $"--goto \"{filePath}:{line}\"",
                    UseShellExecute = true,
                });
            }
            catch { extApp.OpenInVSCode(filePath); }
        }
        else
        {
            extApp.OpenInVSCode(filePath);
        }
    }

    /// <summary>
    /// Each call creates a new non-modal window owned by this one, so several can be open at once,
    /// all bound to the same _vm.ProjectMemo.
    /// </summary>
    public void OpenQuickNoteWindow()
    {
        var panel = new Views.Controls.ProjectMemoPanel
        {
            DataContext  = _vm.ProjectMemo,
            Margin       = new System.Windows.Thickness(18),
        };

        var window = new System.Windows.Window
        {
            Title   = "프로젝트 메모",
            Content = panel,
            Width   = 760,
            Height  = 620,
            MinWidth  = 380,
            MinHeight = 360,
            Owner   = this,
            Background = new System.Windows.Media.SolidColorBrush(
                             System.Windows.Media.Color.FromRgb(30, 30, 30)),
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
        };
        panel.Expanded = true;
        window.Show();
    }

    private void QuickNoteButton_Click(object sender, RoutedEventArgs e) => OpenQuickNoteWindow();

    /// <summary>
    /// Uses the same compact-mode and existing-tab logic as OpenMarkdownTab, but carries the line
    /// number into each path.
    /// </summary>
    public void OpenMarkdownTabAtLine(string filePath, int lineNumber)
    {
        if (!File.Exists(filePath)) return;
        if (_compactMode)
        {
            var allIxronexRepos = _vm.RepoItems.Select(r => r.Repo).ToList();
            MdViewerWindow.OpenOrFocus(filePath, true, this, allIxronexRepos,
                        lineNumber, _vm.MdViewerAutoCloseDelaySecs);
            return;
        }
        // Focus existing tab and navigate
        foreach (TabItem existing in MainTabControl.Items)
        {
            if (existing.Tag is string tag &&
                string.Equals(tag, filePath, StringComparison.OrdinalIgnoreCase))
            {
                MainTabControl.SelectedItem = existing;
                // The tab's navigate action switches it to edit mode first if it is in preview.
                if (_tabNavigateToLineActions.TryGetValue(filePath, out var navAction))
                    navAction(lineNumber);
                return;
            }
        }

        // Not open yet — open in edit mode, then navigate once rendered
        OpenMarkdownTab(filePath, openInEditMode: true);
        // Posted at Loaded priority so the caret move and scroll run after the new tab's editor
        // has been laid out.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_tabNavigateToLineActions.TryGetValue(filePath, out var navAction))
                navAction(lineNumber);
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Saves only the selected tab; tabs without a stored save action, such as the search tab, are
    /// skipped.
    /// </summary>
    private void ForceActiveMdSave()
    {
        var activeTab = MainTabControl.SelectedItem as TabItem;
        if (activeTab?.Tag is not string tabKey) return;
        if (_tabForceSaveActions.TryGetValue(tabKey, out var saveAction))
            saveAction();
    }

    // Returns the character index of the start of the given 1-based logical line
    internal static int LogicalLineToCharIndex(string text, int logicalLine)
    {
        if (logicalLine <= 0 || string.IsNullOrEmpty(text)) return 0;
        int charIdx = 0;
        for (int i = 0; i < logicalLine - 1; i++)
        {
            int next = text.IndexOf('\n', charIdx);
            if (next < 0) return text.Length;
            charIdx = next + 1;
        }
        return charIdx;
    }

    // Strips project root prefix to get project-relative path; falls back to full path.
    private string ComputeRelativePath(string filePath)
    {
        // With no project selected, the path comes back unchanged.
        if (_vm.SelectedProject is null) return filePath;
        // The all-projects entry means the roots of every real project, in project order.
        IEnumerable<string> roots = _vm.SelectedProject != WorkspaceViewModel.AllProjectsSentinel
            ? _vm.SelectedProject.RepoPaths
            : _vm.Projects
                .Where(p => p != WorkspaceViewModel.AllProjectsSentinel)
                .SelectMany(p => p.RepoPaths);
        foreach (var root in roots)
        {
            // The first root that prefixes the path, ignoring case, wins: root C:\repo and file
            // C:\repo\docs\a.md give docs\a.md once leading separators are trimmed.
            if (filePath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return filePath[root.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        return filePath;
    }
}
