using System.Windows;
using System.Windows.Controls;

namespace Ixronex.Views.Controls;

public partial class WorkspacePanel : UserControl
{
    // The upper sections' height plus the fixed 178px of margins around them
    // drives the layout Grid's MinHeight, so only the *-rows flex when the
    // window is short.
    private void UpperSections_SizeChanged(object sender, SizeChangedEventArgs e)
        => WorkspaceLayout.MinHeight = e.NewSize.Height + 178;
}
