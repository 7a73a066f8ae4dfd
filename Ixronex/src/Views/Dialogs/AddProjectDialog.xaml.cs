/*
 * Asks for a single project name. OK or Enter trims the text and closes with DialogResult true
 * only when something remains; otherwise the box turns orange-red and the dialog stays open.
 * Cancel closes with false.
 */
using System.Windows;
using System.Windows.Input;

namespace Ixronex.Views.Dialogs;

/// <summary>
/// 프로젝트 이름만 입력받는 1-step 다이얼로그.
/// </summary>
public partial class AddProjectDialog : HandyControl.Controls.Window
{
    public string ProjectName { get; private set; } = "";

    public AddProjectDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => ProjectNameBox.Focus();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        ProjectName = ProjectNameBox.Text.Trim();
        if (string.IsNullOrEmpty(ProjectName))
        {
            // 비어있으면 추가 안 함 — 사용자 입장에서 단순 실수 방지
            ProjectNameBox.BorderBrush = System.Windows.Media.Brushes.OrangeRed;
            return;
        }
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter reuses the OK handler with a fresh event args, so the same trim-and-validate rule
        // applies.
        if (e.Key == Key.Enter) OkButton_Click(sender, new RoutedEventArgs());
    }
}
