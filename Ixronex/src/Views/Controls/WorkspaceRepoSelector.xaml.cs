using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ixronex.ViewModels;

namespace Ixronex.Views.Controls;

public partial class WorkspaceRepoSelector
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(WorkspaceRepoSelector));

    /// <summary>
    /// Binds two-way by default so choosing a repo in the dropdown writes back to the bound view
    /// model without Mode=TwoWay.
    /// </summary>
    public static readonly DependencyProperty SelectedRepoProperty =
        DependencyProperty.Register(
            nameof(SelectedRepo), typeof(RepoItemViewModel), typeof(WorkspaceRepoSelector),
            new FrameworkPropertyMetadata(
                defaultValue: null,
                flags: FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public RepoItemViewModel? SelectedRepo
    {
        get => (RepoItemViewModel?)GetValue(SelectedRepoProperty);
        set => SetValue(SelectedRepoProperty, value);
    }

    public WorkspaceRepoSelector()
    {
        InitializeComponent();
    }

    // Toggles dropdown on click anywhere on the element.
    private void OpenDropdown(object sender, MouseButtonEventArgs e)
    {
        // Walk up from the actual hit-test source to check whether the
        // click landed inside a ComboBoxItem. Items handle their own click;
        // letting the wrapper toggle here would race and reopen the popup.
        for (var source = e.OriginalSource as DependencyObject;
             source is not null && source != Combo;
             source = VisualTreeHelper.GetParent(source))
        {
            if (source is ComboBoxItem) return;
        }

        // Flipping the current state lets one handler both open and close the dropdown.
        Combo.IsDropDownOpen = !Combo.IsDropDownOpen;
        e.Handled = true;
    }

    // Forward wheel events to the parent element when the dropdown is
    // closed, so the user can scroll the window while resting on the
    // selector. While the popup is open we let the wheel scroll the list.
    private void ForwardWheel(object sender, MouseWheelEventArgs e)
    {
        if (Combo.IsDropDownOpen) return;

        // Marked handled so the closed ComboBox does not change its selection on wheel.
        e.Handled = true;
        if (VisualTreeHelper.GetParent(this) is UIElement parent)
        {
            // A fresh event is raised on the parent because re-raising the handled one would not
            // bubble; Source is set to this control.
            parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source      = this
            });
        }
    }
}
