/*
 * Lets the user reorder workspace projects by dragging cards in a list. The list is bound to a
 * snapshot of the view model's projects without the all-projects sentinel. Mouse down on a card's
 * handle records the project and start point, mouse move starts a drag past a small threshold, and
 * a drop on another card asks the view model to move the source onto the target and rebinds a
 * fresh snapshot.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HandyControl.Controls;
using Microsoft.Win32;
using Ixronex.Models;
using Ixronex.ViewModels;

namespace Ixronex.Views.Dialogs;

public partial class ProjectOrderDialog : HandyControl.Controls.Window
{
    private readonly WorkspaceViewModel _vm;
    private IxronexProject _dragSource;
    private Point _dragStartPoint;

    public ProjectOrderDialog(WorkspaceViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        // ToList makes a copy, so later reordering in the view model only shows after the list is
        // rebound.
        ProjectList.ItemsSource = vm.Projects.Where(p => p != WorkspaceViewModel.AllProjectsSentinel).ToList();
    }

    // ⠿ 핸들(TextBlock)에서 드래그 시작
    private void DragHandle_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragStartPoint = e.GetPosition(null);
        // The handle's DataContext is the row's project; anything else leaves the drag source
        // null, and mouse move then does nothing.
        _dragSource = (sender as FrameworkElement)?.DataContext as IxronexProject;
        e.Handled = false; // 버블링 허용 → 선택은 유지
    }

    private void DragHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragSource == null || e.LeftButton != MouseButtonState.Pressed) return;
        var diff = e.GetPosition(null) - _dragStartPoint;
        // Drag starts only once either axis moves at least 4 pixels: a move of (3, 3) is ignored,
        // (5, 0) starts the drag.
        if (Math.Abs(diff.X) < 4 && Math.Abs(diff.Y) < 4) return;
        DragDrop.DoDragDrop(sender as DependencyObject ?? this, _dragSource, DragDropEffects.Move);
        // DoDragDrop returns after the drag ends, so clearing here stops further moves from
        // restarting a drag without a new mouse down.
        _dragSource = null;
    }

    // 항목 카드에서 DragOver/Drop 수신 (AllowDrop은 XAML Style에서 설정됨)
    private void ProjectItem_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(typeof(IxronexProject)) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void ProjectItem_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(IxronexProject))) return;
        var target = (sender as FrameworkElement)?.DataContext as IxronexProject;
        var source = e.Data.GetData(typeof(IxronexProject)) as IxronexProject;
        // Drops onto a non-project or onto the dragged card itself are ignored.
        if (target == null || source == null || target == source) return;
        // The list is rebound after the move because it holds a snapshot copy.
        _vm.MoveProjectDirect(source, target);
        // 목록 새로고침
        ProjectList.ItemsSource = _vm.Projects.Where(p => p != WorkspaceViewModel.AllProjectsSentinel).ToList();
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();
}
