/*
 * Shows a terminal session's history through a view model and draws its timeline on a canvas in
 * code. Each segment becomes one rectangle, orange for run segments and translucent teal for idle
 * ones, and time ticks with local-time labels are drawn beneath them. The timeline is redrawn
 * whenever the view model raises TimelineChanged or the canvas resizes. Clicking a run rectangle
 * asks the view model to select that run. Escape closes the window, and the title bar is darkened
 * once the window handle exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Ixronex.Helpers;
using Ixronex.Services;
using Ixronex.ViewModels;

namespace Ixronex.Views;

public partial class TerminalHistoryWindow : Window
{
    private static readonly Brush RunBrush = new SolidColorBrush(Color.FromRgb(255, 165, 0));
    private static readonly Brush IdleBrush = new SolidColorBrush(Color.FromArgb(102, 78, 201, 176));

    public TerminalHistoryWindow(TerminalSessionHistory history, TerminalSessionHistoryService historySvc, TerminalMemoService? memoSvc = null)
    {
        InitializeComponent();
        var vm = new TerminalHistoryWindowViewModel(history, historySvc, memoSvc);
        DataContext = vm;
        vm.TimelineChanged += DrawTimeline;
        // The window handle exists only from SourceInitialized on, so the dark title bar is
        // applied there.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            Win32Api.ApplyDarkTitleBar(hwnd);
        };
    }

    private TerminalHistoryWindowViewModel Vm => (TerminalHistoryWindowViewModel)DataContext;

    private void TimelineCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawTimeline();

    /// <summary>
    /// Every redraw clears the canvas first. Nothing is drawn when there are no segments, before
    /// layout gives the canvas a size, or when the time span is zero or negative.
    /// </summary>
    private void DrawTimeline()
    {
        var canvas = TimelineCanvas;
        if (canvas is null) return;
        canvas.Children.Clear();

        var vm = Vm;
        var segments = vm.TimelineSegments;
        if (segments.Count == 0) return;

        double w = canvas.ActualWidth;
        double h = canvas.ActualHeight;
        if (w <= 0 || h <= 0) return;

        double totalMs = (vm.TimelineEnd - vm.TimelineStart).TotalMilliseconds;
        if (totalMs <= 0) return;

        const double labelH = 11;
        const double trackH = 20;
        // Centers a 20 px track plus an 11 px label band vertically. For example, h = 51 gives
        // labelY = 10 and trackY = 31; the rectangles sit at labelY and the labels at trackY.
        double labelY = (h - trackH - labelH) / 2;
        double trackY = labelY + trackH + 1;

        foreach (var seg in segments)
        {
            double x = (seg.StartUtc - vm.TimelineStart).TotalMilliseconds / totalMs * w;
            // The width runs from x to the segment's end, with a 1 px minimum so very short
            // segments stay visible. For example, a 10-minute span on 600 px puts a segment from
            // minute 2 to minute 3 at x = 120 with width 60.
            double segW = Math.Max((seg.EndUtc - vm.TimelineStart).TotalMilliseconds / totalMs * w - x, 1.0);
            var rect = new Rectangle { Width = segW, Height = trackH, Fill = seg.IsRun ? RunBrush : IdleBrush };
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, labelY);

            if (seg.IsRun)
            {
                // The run index is copied to a local so each click handler keeps its own segment's
                // index.
                int capturedIdx = seg.RunIndex;
                rect.Cursor = Cursors.Hand;
                rect.MouseLeftButtonDown += (_, _) => Vm.SelectRunByIndex(capturedIdx);
            }

            canvas.Children.Add(rect);
        }

        DrawTimeLabels(canvas, vm, w, trackY, totalMs);
    }

    private static void DrawTimeLabels(Canvas canvas, TerminalHistoryWindowViewModel vm, double w, double labelY, double totalMs)
    {
        // Allows about one label per 36 px, with at least 2; for example, 400 px allows 11.
        int maxLabels = Math.Max(2, (int)(w / 36));
        double totalMin = totalMs / 60_000.0;
        int[] steps = [1, 5, 10, 15, 30, 60, 120, 240, 480, 720, 1440];
        // Takes the smallest step, in minutes, whose label count fits. For example, a 90-minute
        // span with 11 labels allowed tries 1 → 90 and 5 → 18, then picks 10 → 9. If no step fits,
        // 1440 is used.
        int bestStep = steps.FirstOrDefault(s => totalMin / s <= maxLabels, steps[^1]);

        var start = vm.TimelineStart;
        var end = vm.TimelineEnd;
        // The first tick is the start rounded down to a multiple of the step, counted in ticks, so
        // 10-minute steps turn a 09:07 start into 09:00.
        double ticksFloor = Math.Floor((double)start.Ticks / TimeSpan.FromMinutes(bestStep).Ticks);
        var tickTime = new DateTime((long)ticksFloor * TimeSpan.FromMinutes(bestStep).Ticks, DateTimeKind.Utc);

        while (tickTime <= end)
        {
            double x = (tickTime - start).TotalMilliseconds / totalMs * w;
            // Ticks within 2 px of either edge are skipped. This includes the rounded-down first
            // tick whenever it falls before the start, since its x is then negative.
            if (x >= 2 && x <= w - 2)
            {
                var tick = new Rectangle { Width = 1, Height = 3, Fill = new SolidColorBrush(Color.FromRgb(68, 68, 68)) };
                Canvas.SetLeft(tick, x);
                Canvas.SetTop(tick, labelY - 2);
                canvas.Children.Add(tick);

                string label = bestStep < 60
                    ? tickTime.ToLocalTime().ToString("HH:mm")
                    : tickTime.ToLocalTime().ToString("HH:mm");

                var tb = new TextBlock
                {
                    Text = label,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 8,
                    Foreground = new SolidColorBrush(Color.FromRgb(68, 68, 68)),
                };
                // Measured without constraints so its width is known before it is centered on the
                // tick.
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double lx = x - tb.DesiredSize.Width / 2;
                Canvas.SetLeft(tb, lx);
                Canvas.SetTop(tb, labelY + 1);
                canvas.Children.Add(tb);
            }
            tickTime = tickTime.AddMinutes(bestStep);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
