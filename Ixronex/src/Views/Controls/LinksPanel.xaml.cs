/*
 * Code-behind for the Links panel. It reorders links by drag and forwards header mouse input to
 * the WorkspaceViewModel under the "Links" key. DragHandle_MouseDown records the source link and
 * start point and captures the mouse on the whole panel. OnMouseMove waits for the system drag
 * threshold, then hit-tests for the link border under the pointer and draws an accent line on its
 * top or bottom edge. OnMouseLeftButtonUp asks the view model to move the source onto the marked
 * target, and a right-click cancels the drag. The drag fields and the saved border look are shared
 * across these steps and reset when the drag ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ixronex.ViewModels;

namespace Ixronex.Views.Controls;

public partial class LinksPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Link whose handle was pressed. Non-null means a press or drag is in progress.
    /// </summary>
    private LinkItemViewModel? _dragSource;
    private System.Windows.Point _dragStartPoint;
    /// <summary>
    /// Stays false until the pointer passes the drag threshold, so a plain click on a handle never
    /// reorders.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// Border that is currently showing the drop line.
    /// </summary>
    private System.Windows.Controls.Border? _lastIndicatorBorder;
    /// <summary>
    /// Thickness and brush the indicator border had before it was restyled. ClearDropIndicator puts
    /// them back.
    /// </summary>
    private System.Windows.Thickness _origBorderThickness;
    private System.Windows.Media.Brush? _origBorderBrush;

    public LinksPanel()
    {
        InitializeComponent();
    }

    public double ContentExtentHeight => ContentScroll.ExtentHeight;

    private void ContentScroll_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        // The fade shows only while content remains below the viewport. For example,
        // ScrollableHeight 300 with offset 120 shows it, and offset 300 hides it.
        if (sender is System.Windows.Controls.ScrollViewer sv)
            ScrollFade.Visibility = sv.ScrollableHeight > sv.VerticalOffset ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private void DragHandle_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _dragStartPoint = e.GetPosition(this);
        _dragSource = (sender as FrameworkElement)?.DataContext as LinkItemViewModel;
        _isDragging = false;
        if (_dragSource != null)
        {
            // Capture is taken by the panel, not the handle, so the move and button-up overrides
            // still fire after the pointer leaves the handle.
            CaptureMouse();
            e.Handled = true;
        }
    }

    private void DragHandle_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) { }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);

        if (_dragSource == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;

        var currentPos = e.GetPosition(this);

        if (!_isDragging)
        {
            var delta = currentPos - _dragStartPoint;
            // Dragging begins once either axis reaches the system minimum. With a threshold of 4,
            // a move of (5,1) starts the drag and (3,3) does not.
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            _isDragging = true;
            Cursor = System.Windows.Input.Cursors.SizeAll;
        }

        // The nearest link Border under the pointer is the candidate target. Hovering the source
        // itself or empty space clears the indicator.
        var hitResult = System.Windows.Media.VisualTreeHelper.HitTest(this, currentPos);
        var targetBorder = FindAncestor<System.Windows.Controls.Border>(hitResult?.VisualHit,
            b => b.DataContext is LinkItemViewModel);

        if (targetBorder != null && targetBorder.DataContext is LinkItemViewModel target && target != _dragSource)
        {
            // The upper half of the target marks its top edge, and the lower half its bottom edge.
            // For example, with height 40, Y 15 means above.
            var above = e.GetPosition(targetBorder).Y < targetBorder.ActualHeight / 2;
            ShowDropIndicator(targetBorder, above);
        }
        else
        {
            ClearDropIndicator();
        }
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        if (_dragSource == null) return;

        // A move happens only if an indicator is showing. The target is read before
        // ClearDropIndicator nulls the field. MoveLink gets no above/below flag.
        if (_isDragging && _lastIndicatorBorder != null)
        {
            var target = _lastIndicatorBorder.DataContext as LinkItemViewModel;
            ClearDropIndicator();
            if (target != null && target != _dragSource && DataContext is Ixronex.ViewModels.WorkspaceViewModel vm)
                vm.MoveLink(_dragSource, target);
        }
        else
        {
            ClearDropIndicator();
        }

        // State is reset on every release, including a click that never became a drag.
        _dragSource = null;
        _isDragging = false;
        Cursor = null;
        ReleaseMouseCapture();
    }

    protected override void OnMouseRightButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        // A right-click during a press or drag cancels it without moving anything.
        if (_dragSource != null)
        {
            ClearDropIndicator();
            _dragSource = null;
            _isDragging = false;
            Cursor = null;
            ReleaseMouseCapture();
            e.Handled = true;
        }
        base.OnMouseRightButtonUp(e);
    }

    private static T? FindAncestor<T>(System.Windows.DependencyObject? d, Func<T, bool>? predicate = null) where T : System.Windows.DependencyObject
    {
        while (d != null)
        {
            // Starts at d itself and returns the first T that also passes the optional predicate.
            if (d is T t && (predicate == null || predicate(t))) return t;
            d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    private void ShowDropIndicator(System.Windows.Controls.Border border, bool above)
    {
        // On the same border, only the edge is flipped, so the originally saved look is kept.
        if (_lastIndicatorBorder == border)
        {
            border.BorderThickness = above ? new System.Windows.Thickness(0, 2, 0, 0) : new System.Windows.Thickness(0, 0, 0, 2);
            return;
        }
        // The previous border is restored before this one's values are saved. Saving must come
        // before restyling, or the originals would be lost.
        ClearDropIndicator();
        _origBorderThickness = border.BorderThickness;
        _origBorderBrush = border.BorderBrush;
        border.BorderBrush = (System.Windows.Media.Brush)FindResource("BrushAccent");
        border.BorderThickness = above ? new System.Windows.Thickness(0, 2, 0, 0) : new System.Windows.Thickness(0, 0, 0, 2);
        _lastIndicatorBorder = border;
    }

    private void ClearDropIndicator()
    {
        if (_lastIndicatorBorder != null)
        {
            _lastIndicatorBorder.BorderThickness = _origBorderThickness;
            _lastIndicatorBorder.BorderBrush = _origBorderBrush;
            _lastIndicatorBorder = null;
        }
    }

    private void Header_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var vm = DataContext as Ixronex.ViewModels.WorkspaceViewModel;
        if (vm == null) return;

        for (var dep = e.OriginalSource as System.Windows.DependencyObject; dep != null && dep != sender as System.Windows.DependencyObject; dep = System.Windows.Media.VisualTreeHelper.GetParent(dep))
        {
            // Only a click inside a Button suppresses the header action here.
            if (dep is Button) return;
        }

        // Ctrl+click or a repeated click toggles solo mode for Links. Otherwise the header-clicked
        // notification is raised.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || e.ClickCount >= 2)
        {
            vm.ToggleSoloMode("Links");
            return;
        }

        vm.RaiseSectionHeaderClicked("Links");
    }

    private void Header_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        var vm = DataContext as Ixronex.ViewModels.WorkspaceViewModel;
        if (vm == null) return;

        var mods = Keyboard.Modifiers;
        vm.RaiseSectionHeaderWheel("Links", e.Delta, mods.HasFlag(ModifierKeys.Shift), mods.HasFlag(ModifierKeys.Alt));
        // Handled so the wheel does not also scroll the panel's content.
        e.Handled = true;
    }

    private void Header_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var vm = DataContext as Ixronex.ViewModels.WorkspaceViewModel;
        if (vm != null && sender is System.Windows.FrameworkElement anchorEl)
            SectionHeaderMenu.Show(vm, "Links", anchorEl);
        // Handled even when no menu opens, so the right-click does not keep routing.
        e.Handled = true;
    }
}
