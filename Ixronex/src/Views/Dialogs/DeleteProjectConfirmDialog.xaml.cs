/*
 * A confirmation window that shows the project name, focuses the delete button on load, and
 * reports the choice through DialogResult: true for delete, false for cancel.
 */
using System.Windows;

namespace Ixronex.Views.Dialogs;

public partial class DeleteProjectConfirmDialog : HandyControl.Controls.Window
{
    public DeleteProjectConfirmDialog(string projectName)
    {
        InitializeComponent();
        ProjectNameText.Text = projectName;
        Loaded += (_, _) => DeleteButton.Focus();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
