/*
 * Code-behind for the sync log console, which operates on the SyncLogViewModel in its DataContext.
 * It auto-scrolls when lines change, copies all lines as text, clears them, and hides the panel
 * through the view model.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Ixronex.ViewModels;

namespace Ixronex.Views.Controls;

/// <summary>
/// Sync 로그 미니 콘솔 — 한 줄 로그를 출력하며 Copy/Clear/Close를 제공한다.
/// </summary>
public partial class SyncLogPanel : UserControl
{
    /// <summary>
    /// Null whenever the DataContext is not a SyncLogViewModel, and every handler then does
    /// nothing.
    /// </summary>
    private SyncLogViewModel? Vm => DataContext as SyncLogViewModel;

    public SyncLogPanel()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            // The collection subscription happens only if the view model is already the
            // DataContext when Loaded fires.
            if (Vm is not null)
            {
                Vm.Lines.CollectionChanged += (_, _) => ScrollToEnd();
            }
        };
    }

    private void ScrollToEnd()
    {
        // 유저가 하단 근처에 있을 때만 자동 스크롤 (스크롤 위 중이면 방해 금지)
        if (LogScroll.VerticalOffset >= LogScroll.ScrollableHeight - 20)
        {
            LogScroll.ScrollToEnd();
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || vm.Lines.Count == 0) return;

        var sb = new StringBuilder();
        foreach (var line in vm.Lines)
        {
            // Info lines are copied as plain text, while all other kinds get a `RepoName │ `
            // prefix, giving one line per entry.
            if (line.Kind == SyncLogKind.Info)
            {
                sb.AppendLine(line.Text);
            }
            else
            {
                sb.AppendLine($"{line.RepoName} │ {line.Text}");
            }
        }

        Clipboard.SetText(sb.ToString());
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        Vm?.Lines.Clear();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Only the view model flag changes here; the panel relies on binding to IsVisible to
        // disappear.
        if (Vm is not null) Vm.IsVisible = false;
    }
}
