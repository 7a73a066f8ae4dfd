/*
 * Prompts for a new name, prefilled and selected, and commits the trimmed text when OK is clicked
 * or Enter is pressed. Commit closes the dialog with true when the text is non-blank, and with
 * false otherwise.
 */
using System.Windows;

namespace Ixronex.Views.Dialogs
{
    public partial class RenameDialog : HandyControl.Controls.Window
    {
        public string NewName { get; private set; } = "";

        public RenameDialog(string currentName)
        {
            InitializeComponent();
            // The text is set on Loaded so that SelectAll and Focus apply to the visible box.
            Loaded += (_, _) =>
            {
                NameBox.Text = currentName;
                NameBox.SelectAll();
                NameBox.Focus();
            };
        }

        private void OkButton_Click(object sender, RoutedEventArgs e) => Commit();
        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void NameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter) Commit();
        }

        private void Commit()
        {
            NewName = NameBox.Text.Trim();
            // A blank name closes the dialog as cancelled instead of keeping it open.
            DialogResult = !string.IsNullOrEmpty(NewName);
        }
    }
}
