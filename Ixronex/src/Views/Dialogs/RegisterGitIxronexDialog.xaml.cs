/*
 * Asks for the remote repository name to use when registering a local folder, suggesting one
 * derived from the folder name and showing the resulting server URL and branch as the user types.
 * Register_Click lowercases and validates the name, then stores it in RepoName and closes with
 * true. IsPrivate and PushAfterRegistration read their check boxes each time they are accessed.
 */
using System.Text.RegularExpressions;
using System.Windows;

namespace Ixronex.Views.Dialogs
{
    public partial class RegisterGitIxronexDialog : HandyControl.Controls.Window
    {
        /// <summary>
        /// Allows 1 to 100 characters that start and end with a lowercase letter or digit, with
        /// dots, underscores and hyphens allowed in between. For example "a" and "my-app" match,
        /// but "-app" and "app." do not.
        /// </summary>
        private static readonly Regex ValidRepoName = new(
            @"^[a-z0-9](?:[a-z0-9._-]{0,98}[a-z0-9])?$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        public string RepoName { get; private set; } = "";
        public bool IsPrivate => PrivateCheckBox.IsChecked == true;
        public bool PushAfterRegistration => PushCheckBox.IsChecked == true;

        public RegisterGitIxronexDialog(string localName, string branch, string serverUrl, string username)
        {
            InitializeComponent();
            // The suggestion lowercases the name and replaces spaces only, so "My App" becomes
            // "my-app"; any other characters stay and may fail validation at registration.
            var normalized = localName.Trim().ToLowerInvariant().Replace(' ', '-');
            RepoNameBox.Text = normalized;
            HeaderText.Text = $"로컬 폴더 「{localName}」을(를) GitOky에 등록합니다.";
            DetailText.Text = $"{serverUrl.TrimEnd('/')}/{username}/{normalized}\n현재 브랜치: {branch}";
            RepoNameBox.TextChanged += (_, _) =>
            {
                // The preview uses the trimmed text without lowercasing, so its case can differ
                // from the name that is finally stored.
                var current = RepoNameBox.Text.Trim();
                DetailText.Text = $"{serverUrl.TrimEnd('/')}/{username}/{current}\n현재 브랜치: {branch}";
            };
            Loaded += (_, _) =>
            {
                RepoNameBox.Focus();
                RepoNameBox.SelectAll();
            };
        }

        private void Register_Click(object sender, RoutedEventArgs e)
        {
            var value = RepoNameBox.Text.Trim().ToLowerInvariant();
            // Names ending in ".git", such as "app.git", pass the pattern but are rejected here.
            if (!ValidRepoName.IsMatch(value) || value is "." or ".." || value.EndsWith(".git"))
            {
                RepoNameBox.BorderBrush = System.Windows.Media.Brushes.OrangeRed;
                RepoNameBox.Focus();
                System.Windows.MessageBox.Show(this,
                    "레포 이름을 확인해주세요. 영문 소문자나 숫자로 시작·끝나야 하며, 중간에는 점·밑줄·하이픈을 사용할 수 있습니다.",
                    "올바르지 않은 레포 이름", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            RepoName = value;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
