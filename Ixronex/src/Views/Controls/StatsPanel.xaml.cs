/*
 * Code-behind for a four-card statistics panel. Clicking the header flips IsCollapsed on a
 * StatsPanelViewModel data context. Grid resizes switch each card between full and compact label
 * and value elements.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ixronex.ViewModels;

namespace Ixronex.Views.Controls;

public partial class StatsPanel : UserControl
{
    // 사이드바가 너무 좁아 레이블/숫자가 카드를 넘치기 시작하는 카드 폭(px).
    // SizeChanged에서 카드 폭 = 그리드 폭 / 4 로 계산한다.
    private const double CompactStatCardThreshold = 62;

    public StatsPanel()
    {
        InitializeComponent();
    }

    private void Header_Click(object sender, MouseButtonEventArgs e)
    {
        // Any other DataContext makes the click do nothing.
        if (DataContext is StatsPanelViewModel vm)
        {
            vm.IsCollapsed = !vm.IsCollapsed;
        }
    }

    private void StatsGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Each of the four cards gets a quarter of the grid width. Example: 240 px gives 60, below
        // 62, so compact. 260 px gives 65, so full.
        var compact = e.NewSize.Width / 4 < CompactStatCardThreshold;

        // 실행 시간: 좁을 때는 축약 값, 카드에 들어갈 때만 전체 값 표시.
        RunTimeFullValue.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        RunTimeCompactValue.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;

        SetCompactLabel(ActiveFullLabel, ActiveCompactLabel, compact);
        SetCompactLabel(TerminalsFullLabel, TerminalsCompactLabel, compact);
        SetCompactLabel(RunTimeFullLabel, RunTimeCompactLabel, compact);
        SetCompactLabel(RunsFullLabel, RunsCompactLabel, compact);
    }

    private static void SetCompactLabel(UIElement full, UIElement compact, bool useCompact)
    {
        // The full and compact elements are always set to opposite states, so exactly one of the
        // pair is shown.
        full.Visibility = useCompact ? Visibility.Collapsed : Visibility.Visible;
        compact.Visibility = useCompact ? Visibility.Visible : Visibility.Collapsed;
    }
}
