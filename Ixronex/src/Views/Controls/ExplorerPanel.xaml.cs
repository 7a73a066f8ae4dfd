/*
 * Code-behind for the Explorer panel. It sends header mouse input to the WorkspaceViewModel under
 * the "Explorer" section key, opens the selected repository folder in Windows Explorer and handles
 * clicks and scrolling in the file tree. Wheel input over the tree is raised again on the outer
 * ContentScroll, so the whole panel scrolls as one. A file can be launched with a double-click, or
 * through a right-click menu that opens it in the hosting MainWindow or in Notepad.
 */
using System.Windows.Input;
using Ixronex.ViewModels;

namespace Ixronex.Views.Controls;

public partial class ExplorerPanel : System.Windows.Controls.UserControl
{
    public ExplorerPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Full height of ContentScroll's content, including the part scrolled out of view, not just
    /// the visible viewport.
    /// </summary>
    public double ContentExtentHeight => ContentScroll.ExtentHeight;

    private void Header_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var vm = DataContext as Ixronex.ViewModels.WorkspaceViewModel;
        if (vm == null) return;

        // Walks up from the clicked element to the header. A click inside a Button or ComboBox
        // belongs to that control, so no header action runs.
        for (var dep = e.OriginalSource as System.Windows.DependencyObject; dep != null && dep != sender as System.Windows.DependencyObject; dep = System.Windows.Media.VisualTreeHelper.GetParent(dep))
        {
            if (dep is System.Windows.Controls.Button || dep is System.Windows.Controls.ComboBox)
                return;
        }

        // Ctrl+click or a repeated click toggles solo mode. A plain single click raises the
        // header-clicked notification instead.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || e.ClickCount >= 2)
        {
            vm.ToggleSoloMode("Explorer");
            return;
        }

        vm.RaiseSectionHeaderClicked("Explorer");
    }

    private void Header_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        var vm = DataContext as Ixronex.ViewModels.WorkspaceViewModel;
        if (vm == null) return;

        var mods = Keyboard.Modifiers;
        // Passes the raw wheel delta (typically +120 or -120 per notch) with the Shift and Alt
        // state. The event is marked handled so it does not also scroll the panel.
        vm.RaiseSectionHeaderWheel("Explorer", e.Delta, mods.HasFlag(ModifierKeys.Shift), mods.HasFlag(ModifierKeys.Alt));
        e.Handled = true;
    }

    private void Header_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var vm = DataContext as Ixronex.ViewModels.WorkspaceViewModel;
        if (vm != null && sender is System.Windows.FrameworkElement anchorEl)
            SectionHeaderMenu.Show(vm, "Explorer", anchorEl);
        // Handled even when no menu could be shown, so the right-click stops routing here.
        e.Handled = true;
    }

    private void OpenInExplorer_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!(DataContext is WorkspaceViewModel vm)) return;
        var repo = vm.SelectedExplorerRepo;
        if (repo == null) return;
        // The path is quoted so a folder path with spaces reaches explorer.exe as a single
        // argument.
        var psi = new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{repo.Path}\"")
        {
            UseShellExecute = true,
        };
        System.Diagnostics.Process.Start(psi);
    }

    private void RepoComboBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var cb = sender as System.Windows.Controls.ComboBox;
        if (cb == null) return;

        // A click on a ComboBoxItem in the open list is left alone, so normal item selection still
        // works.
        for (var dep = e.OriginalSource as System.Windows.DependencyObject; dep != null && dep != cb; dep = System.Windows.Media.VisualTreeHelper.GetParent(dep))
        {
            if (dep is System.Windows.Controls.ComboBoxItem)
                return;
        }

        // Any other click on the box toggles the drop-down, so the whole box behaves like a
        // button.
        cb.IsDropDownOpen = !cb.IsDropDownOpen;
        e.Handled = true;
    }

    private void FileTree_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Skips events another handler has already consumed.
        if (e.Handled) return;
        // Marking the event handled keeps the tree's own scroller from taking the wheel. A new
        // MouseWheel event with the same delta is then raised on ContentScroll.
        e.Handled = true;
        ContentScroll.RaiseEvent(new System.Windows.Input.MouseWheelEventArgs(
            e.MouseDevice,
            e.Timestamp,
            e.Delta)
        {
            RoutedEvent = System.Windows.UIElement.MouseWheelEvent,
            Source = sender
        });
    }

    private void FileTree_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The node comes from the DataContext of the clicked element. Folders and files no longer
        // on disk are left unhandled.
        if (!(e.OriginalSource is System.Windows.FrameworkElement element)) return;
        if (!(element.DataContext is FileTreeNodeViewModel node)) return;
        if (node.IsFolder) return;
        if (!System.IO.File.Exists(node.FullPath)) return;

        // UseShellExecute lets the shell open the file with its associated application.
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = node.FullPath,
            UseShellExecute = true
        };
        System.Diagnostics.Process.Start(psi);
        e.Handled = true;
    }

    private void FileTree_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var item = FindAncestor<System.Windows.Controls.TreeViewItem>(e.OriginalSource as System.Windows.DependencyObject);
        if (!(item?.DataContext is FileTreeNodeViewModel node)) return;
        if (node.IsFolder) return;

        // Selecting and focusing the item first makes the menu visibly apply to it. Folders get no
        // menu, and their event keeps routing.
        item.IsSelected = true;
        item.Focus();

        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = item
        };

        var openItem = new System.Windows.Controls.MenuItem { Header = "열기" };
        var editItem = new System.Windows.Controls.MenuItem { Header = "메모장에서 편집" };

        openItem.Click += (_, _) =>
        {
            // Does nothing when the control is not hosted in a MainWindow.
            var mainWindow = System.Windows.Window.GetWindow(this) as MainWindow;
            mainWindow?.OpenEditableFileTab(node.FullPath);
        };
        editItem.Click += (_, _) => OpenInNotepad(node.FullPath);

        menu.Items.Add(openItem);
        menu.Items.Add(editItem);
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Checks current itself before its parents. Returns null if the root is reached without
    /// finding a T.
    /// </summary>
    private static T? FindAncestor<T>(System.Windows.DependencyObject? current) where T : System.Windows.DependencyObject
    {
        while (current != null)
        {
            if (current is T result)
                return result;
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    private static void OpenInNotepad(string filePath)
    {
        // Checked at click time because the file may have been removed after the menu opened.
        if (!System.IO.File.Exists(filePath))
            return;

        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "notepad.exe",
            Arguments = '"' + filePath + '"',
            UseShellExecute = true
        };
        System.Diagnostics.Process.Start(psi);
    }
}
