/*
 * Asks for a repository folder path, typed or picked with the OS folder picker, and returns it
 * trimmed through RepoPath when the dialog closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace Ixronex.Views.Dialogs;

/// <summary>
/// 레포 폴더 경로를 입력받는 간단한 다이얼로그.
/// </summary>
public partial class AddRepoDialog : HandyControl.Controls.Window
{
    /// <summary>입력된 레포 폴더 경로 (확인 후에만 유효).</summary>
    public string RepoPath { get; private set; } = "";

    public AddRepoDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => RepoPathBox.Focus();
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Select Repository Folder",
            Multiselect = false
        };
        // A cancelled picker leaves whatever was already typed in the box.
        if (dlg.ShowDialog(this) == true)
            RepoPathBox.Text = dlg.FolderName;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Only an empty or whitespace-only entry is rejected, by turning the border orange-red and
        // keeping the dialog open.
        RepoPath = RepoPathBox.Text.Trim();
        if (string.IsNullOrEmpty(RepoPath))
        {
            RepoPathBox.BorderBrush = System.Windows.Media.Brushes.OrangeRed;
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
        // Enter routes through the OK handler, so it applies the same validation.
        if (e.Key == Key.Enter) OkButton_Click(sender, new RoutedEventArgs());
    }
}
