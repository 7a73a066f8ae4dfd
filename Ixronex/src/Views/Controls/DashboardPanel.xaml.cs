/*
 * Code-behind for a dashboard of project cards arranged in groups, which turns mouse input into
 * calls on the WorkspaceViewModel held in DataContext. Clicking a card switches to that card's
 * project. Pressing a card's drag handle records the start point and the card, and a move drag
 * begins once the pointer passes the system drag threshold. Dropping on a group or on another card
 * asks the workspace to move the project, and a button prompts for a name and adds a new group.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ixronex.ViewModels;
using Ixronex.Views.Dialogs;

namespace Ixronex.Views.Controls;

public partial class DashboardPanel : UserControl
{
    /// <summary>
    /// Card captured when its drag handle is pressed; it is reset to null after each drag, so later
    /// mouse moves need a fresh press before they can start another drag.
    /// </summary>
    private HomeProjectCardViewModel? _dragSource;
    /// <summary>
    /// Pointer position relative to this control at the moment of the press, compared with later
    /// positions to detect a drag.
    /// </summary>
    private Point _dragStart;

    public DashboardPanel() => InitializeComponent();

    private void ProjectCardsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox lb && lb.SelectedItem is HomeProjectCardViewModel card)
        {
            // Selection changes made while the left button is up do not switch projects; the
            // selection is cleared in every case so that clicking the same card again still raises
            // a change.
            if (Mouse.LeftButton == MouseButtonState.Pressed
                && DataContext is WorkspaceViewModel workspace)
            {
                workspace.SwitchToProjectCommand.Execute(card.Project);
            }
            lb.SelectedItem = null;
        }
    }

    private void ProjectCardsList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A positive Delta, from turning the wheel away from the user, lowers the outer viewer's
        // offset and scrolls toward the top; marking the event handled keeps the list from
        // consuming the wheel itself.
        HomeScrollViewer.ScrollToVerticalOffset(HomeScrollViewer.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    private void ProjectDragHandle_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
        _dragSource = (sender as FrameworkElement)?.DataContext as HomeProjectCardViewModel;
        // Marked handled so the press is not processed further along its route.
        e.Handled = true;
    }

    private void ProjectDragHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragSource == null || e.LeftButton != MouseButtonState.Pressed) return;
        var diff = e.GetPosition(this) - _dragStart;
        // The drag starts only when either axis reaches its system minimum; with a threshold of 4,
        // moving 2 across and 3 down still returns here.
        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // DoDragDrop returns only after the drop or cancel, and the card is then cleared.
        DragDrop.DoDragDrop(sender as DependencyObject, _dragSource, DragDropEffects.Move);
        _dragSource = null;
    }

    private static void AcceptProjectDrag(DragEventArgs e)
    {
        // Only payloads carrying a project card are accepted as a move; anything else shows no
        // effect.
        e.Effects = e.Data.GetDataPresent(typeof(HomeProjectCardViewModel))
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void ProjectGroup_DragOver(object sender, DragEventArgs e) => AcceptProjectDrag(e);

    private void ProjectCard_DragOver(object sender, DragEventArgs e) => AcceptProjectDrag(e);

    private void ProjectGroup_Drop(object sender, DragEventArgs e)
    {
        if (DataContext is not WorkspaceViewModel workspace
            || sender is not FrameworkElement { DataContext: HomeProjectGroupViewModel group }
            || e.Data.GetData(typeof(HomeProjectCardViewModel)) is not HomeProjectCardViewModel source)
        {
            return;
        }

        // No target card is given, only the group's name, so the project goes into that group.
        workspace.MoveProjectOnHome(source.Project, null, group.Name);
        e.Handled = true;
    }

    private void ProjectCard_Drop(object sender, DragEventArgs e)
    {
        if (DataContext is not WorkspaceViewModel workspace
            || sender is not FrameworkElement { DataContext: HomeProjectCardViewModel target }
            || e.Data.GetData(typeof(HomeProjectCardViewModel)) is not HomeProjectCardViewModel source)
        {
            return;
        }

        // Dropping a card on itself is consumed without moving anything.
        if (source == target)
        {
            e.Handled = true;
            return;
        }

        // The dragged project takes the target card's group, or the fixed fallback name when that
        // group is blank.
        workspace.MoveProjectOnHome(
            source.Project,
            target.Project,
            string.IsNullOrWhiteSpace(target.Project.Group) ? "기타" : target.Project.Group);
        e.Handled = true;
    }

    private void AddProjectGroup_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WorkspaceViewModel workspace) return;

        var dialog = new RenameDialog("")
        {
            Owner = Window.GetWindow(this),
            Title = "새 분류"
        };

        // An error box appears only when the dialog is confirmed and the workspace rejects the
        // name; cancelling the dialog does nothing.
        if (dialog.ShowDialog() == true && !workspace.AddProjectGroup(dialog.NewName))
        {
            HandyControl.Controls.MessageBox.Show(
                "이미 존재하거나 사용할 수 없는 분류 이름입니다.",
                "분류 추가",
                MessageBoxButton.OK,
                MessageBoxImage.None);
        }
    }
}
