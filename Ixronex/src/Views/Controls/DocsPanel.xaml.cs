/*
 * Code-behind for a documents section that lists markdown files. Header clicks, wheel turns and
 * right-clicks go to the WorkspaceViewModel as "Docs" section events, and a search mode swaps the
 * title for a search box. The search state consists of the visibility of four elements plus the
 * view model's DocSearchText, which is cleared on close. Menu items on a file toggle its favorite
 * state or copy its path. Clicking a file opens it through MainWindow, and the add action creates
 * an empty file in the selected project's repo, refreshes the list and then opens the file.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ixronex.ViewModels;
using Ixronex.Views.Dialogs;

namespace Ixronex.Views.Controls;

public partial class DocsPanel : UserControl
{
    public DocsPanel() => InitializeComponent();

    /// <summary>
    /// Full height of the scrolled content rather than the visible viewport.
    /// </summary>
    public double ContentExtentHeight => ContentScroll.ExtentHeight;

    private void ContentScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;
        // The fade shows while content remains below the view; with ScrollableHeight 300 and
        // offset 120 it is visible, and at offset 300 it collapses.
        ScrollFade.Visibility = sv.ScrollableHeight > sv.VerticalOffset
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Header_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not WorkspaceViewModel vm) return;

        // Walks up the visual tree from the clicked element toward the header, so that clicks on
        // buttons, text boxes or the search area are left to those controls.
        for (var current = e.OriginalSource as DependencyObject;
             current != null && current != sender as DependencyObject;
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is Button or TextBox || current == DocSearchArea)
                return;
        }

        // On a double-click the first release has ClickCount 1 and already raises a header click;
        // the second release then toggles solo mode.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) || e.ClickCount >= 2)
            vm.ToggleSoloMode("Docs");
        else
            vm.RaiseSectionHeaderClicked("Docs");
    }

    private void Header_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (DataContext is not WorkspaceViewModel vm) return;
        var modifiers = Keyboard.Modifiers;
        // Both the wheel delta and the Ctrl and Shift states go to the view model; the event is
        // marked handled so nothing else scrolls.
        vm.RaiseSectionHeaderWheel("Docs", e.Delta,
            modifiers.HasFlag(ModifierKeys.Control),
            modifiers.HasFlag(ModifierKeys.Shift));
        e.Handled = true;
    }

    private void Header_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is WorkspaceViewModel vm &&
            sender is FrameworkElement el)
        {
            SectionHeaderMenu.Show(vm, "Docs", el,
                new Control[]
                {
                    new MenuItem
                    {
                        Header = "↻ 문서 목록 새로고침",
                        Command = vm.RefreshDocsCommand
                    }
                });
        }
        // Handled even when there is no view model, so no other context menu opens from the
        // header.
        e.Handled = true;
    }

    public void OpenSearch()
    {
        DocsTitleText.Visibility = Visibility.Collapsed;
        DocSearchArea.Visibility = Visibility.Visible;
        DocSearchOpenButton.Visibility = Visibility.Collapsed;
        DocSearchCloseButton.Visibility = Visibility.Visible;
        // Selecting all text lets typing replace the previous query at once.
        DocSearchBox.Focus();
        DocSearchBox.SelectAll();
    }

    private void CloseSearch()
    {
        // Resets the query in the view model as well as hiding the search box.
        if (DataContext is WorkspaceViewModel vm)
            vm.DocSearchText = "";
        DocSearchArea.Visibility = Visibility.Collapsed;
        DocSearchCloseButton.Visibility = Visibility.Collapsed;
        DocsTitleText.Visibility = Visibility.Visible;
        DocSearchOpenButton.Visibility = Visibility.Visible;
    }

    private void DocSearchOpen_Click(object sender, RoutedEventArgs e) => OpenSearch();

    private void DocSearchClose_Click(object sender, RoutedEventArgs e) => CloseSearch();

    private void DocSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        CloseSearch();
        e.Handled = true;
    }

    private void DocSearchBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // While a search is running, losing focus leaves the box open.
        if (DataContext is WorkspaceViewModel vm && !vm.IsDocSearching)
            CloseSearch();
    }

    private void AddFavoriteDoc_Click(object sender, RoutedEventArgs e)
    {
        // Add and remove both run the same toggle command, so the result depends on the file's
        // current favorite state in the view model.
        if (sender is MenuItem mi && mi.DataContext is MdFileItem item)
            (DataContext as WorkspaceViewModel)?.ToggleFavoriteDocCommand.Execute(item);
    }

    private void RemoveFavoriteDoc_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.DataContext is MdFileItem item)
            (DataContext as WorkspaceViewModel)?.ToggleFavoriteDocCommand.Execute(item);
    }

    private void CopyRelativePath_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi &&
            mi.DataContext is MdFileItem item &&
            !string.IsNullOrEmpty(item.RepoBasePath))
        {
            // Requires a repo base path; a file without one copies nothing.
            Clipboard.SetText(Path.GetRelativePath(item.RepoBasePath, item.FilePath));
        }
    }

    private void CopyAbsolutePath_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi &&
            mi.DataContext is MdFileItem item)
            Clipboard.SetText(item.FilePath);
    }

    private void MdItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not MdFileItem item) return;
        (Window.GetWindow(this) as MainWindow)?.OpenMarkdownWindow(item.FilePath, false);
    }

    private void AddMdFile_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WorkspaceViewModel vm) return;

        string? repoPath = null;
        // The all-projects sentinel has no single repo, so it leaves repoPath null; otherwise the
        // primary repo is used, falling back to the first listed repo.
        if (vm.SelectedProject is { } p && p != WorkspaceViewModel.AllProjectsSentinel)
            repoPath = p.PrimaryRepoPath ?? p.RepoPaths.FirstOrDefault();

        if (string.IsNullOrEmpty(repoPath) || !Directory.Exists(repoPath))
        {
            MessageBox.Show(
                "저장할 프로젝트 경로가 없습니다.\n프로젝트를 선택하고 레포를 추가하세요.",
                "새 MD 파일", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dlg = new RenameDialog("") { Title = "새 MD 파일", Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;

        var fileName = dlg.NewName.Trim();
        if (string.IsNullOrEmpty(fileName)) return;
        // The extension check ignores case, so "notes" becomes "notes.md" while "Readme.MD" is
        // kept as typed.
        if (!fileName.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            fileName += ".md";

        var newPath = Path.Combine(repoPath, fileName);
        if (File.Exists(newPath))
        {
            MessageBox.Show($"'{fileName}' 파일이 이미 존재합니다.",
                "새 MD 파일", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Any failure to write, such as a missing permission, is shown in a box and stops the flow
        // before the refresh.
        try { File.WriteAllText(newPath, "", System.Text.Encoding.UTF8); }
        catch (Exception ex)
        {
            MessageBox.Show($"파일 생성 실패: {ex.Message}",
                "새 MD 파일", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Refreshes before opening so that the list already contains the new file.
        vm.RefreshDocsPublic();

        if (Window.GetWindow(this) is not MainWindow mainWindow) return;
        mainWindow.OpenMarkdownWindow(newPath, false);
    }
}
