using System;
using System.Windows;
using System.Windows.Threading;

namespace Ixronex.Views;

/// <summary>
/// A small topmost overlay at the bottom-right of the work area that shows one toast for a few
/// seconds without taking focus. A new toast replaces the one on screen and restarts the timer.
/// </summary>
public partial class ToastOverlayWindow : Window
{
    private static readonly TimeSpan DisplayTime = TimeSpan.FromSeconds(4);
    private const double EdgeMargin = 12;

    private readonly DispatcherTimer _hideTimer;

    public ToastOverlayWindow()
    {
        InitializeComponent();
        _hideTimer = new DispatcherTimer { Interval = DisplayTime };
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            Hide();
        };
        // The size is known only after layout, so the window is placed again whenever it changes.
        SizeChanged += (_, _) => PlaceAtWorkAreaCorner();
    }

    public void ShowToast(string title, string message)
    {
        TitleText.Text = title;
        MessageText.Text = message;
        // ShowActivated is false, so showing the overlay never steals focus from the user's window.
        if (!IsVisible)
            Show();
        PlaceAtWorkAreaCorner();
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    private void PlaceAtWorkAreaCorner()
    {
        var workArea = SystemParameters.WorkArea;
        Left = workArea.Right - ActualWidth - EdgeMargin;
        Top = workArea.Bottom - ActualHeight - EdgeMargin;
    }
}
