/*
 * Shows and edits the app settings in a modal window, starting from a field-by-field copy of the
 * incoming AppSettings held in Result. The dialog has four panes: general, account, sync and dev
 * info. On save, Save_Click checks the numeric fields and, if a device key was typed, connects
 * through GitIxronexService before building a new Result and setting DialogResult. The account
 * pane's status is read afresh from CredentialService and ConfigService by
 * RefreshGitIxronexStatusPanel, which runs after a successful connect, browser login or
 * re-register. Sync buttons hand work to the view model's ProjectSync, and the _closed flag lets
 * Save_Click stop after an await if the window has already closed.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.ViewModels;

namespace Ixronex.Views.Dialogs
{
    public partial class SettingsDialog : HandyControl.Controls.Window
    {
        /// <summary>
        /// Holds the settings the caller reads once the dialog closes. It starts as a copy of the
        /// incoming settings, so after Cancel it still matches the input, and Save_Click replaces
        /// it only when every check passes.
        /// </summary>
        public AppSettings Result { get; private set; }

        private readonly WorkspaceViewModel _mainVm;
        private readonly GitIxronexService _gitIxronex;
        /// <summary>
        /// Set in OnClosed so that Save_Click, resuming after its await, can tell the window is
        /// gone and skip touching controls or DialogResult.
        /// </summary>
        private bool _closed;

        public SettingsDialog(AppSettings current, WorkspaceViewModel mainVm, GitIxronexService gitIxronex)
        {
            InitializeComponent();
            // Builds a separate object rather than keeping the caller's instance. OverlapPixels
            // and LastRepoAgent have no control in this dialog, so this copy is what carries them
            // through to the Result built in Save_Click.
            Result = new AppSettings
            {
                IsDarkTheme = current.IsDarkTheme,
                AutoRefreshIntervalSeconds = current.AutoRefreshIntervalSeconds,
                OverlapPixels = current.OverlapPixels,
                IxronexServerUrl = current.IxronexServerUrl,
                MdViewerAutoCloseDelaySecs = current.MdViewerAutoCloseDelaySecs,
                LastRepoAgent = current.LastRepoAgent,
                LeaveSafeSyncEnabled = current.LeaveSafeSyncEnabled,
                IdleSyncMinutes = current.IdleSyncMinutes,
            };

            _mainVm = mainVm;
            _gitIxronex = gitIxronex;

            // Index 0 means dark and 1 means light; Save_Click reads the same mapping back when it
            // sets IsDarkTheme.
            ThemeBox.SelectedIndex = current.IsDarkTheme ? 0 : 1;
            RefreshIntervalBox.Text = current.AutoRefreshIntervalSeconds.ToString();
            AutoCloseDelayBox.Text = current.MdViewerAutoCloseDelaySecs.ToString();
            LeaveSafeSyncBox.IsChecked = current.LeaveSafeSyncEnabled;
            // A stored value of zero or less is shown as 50. For example, a stored 0 appears as
            // "50", which then passes the save check that requires at least 1.
            IdleSyncMinutesBox.Text = (current.IdleSyncMinutes > 0 ? current.IdleSyncMinutes : 50).ToString();
            GitIxronexUrlBox.Text = current.IxronexServerUrl;

            // IsConfigured takes priority over HasDeviceKey. When neither is true, the status text
            // keeps whatever the XAML gave it.
            if (gitIxronex.IsConfigured)
            {
                GitIxronexStatusText.Text = "연결됨: " + gitIxronex.Username;
            }
            else if (gitIxronex.HasDeviceKey)
            {
                GitIxronexStatusText.Text = "Device Key 등록됨 (세션 미발급)";
            }

            RefreshGitIxronexStatusPanel();

            // 프로젝트 동기화 섹션
            if (mainVm.ProjectSync != null)
            {
                var last = mainVm.ProjectSync.LastSyncedAtUtc;
                var localMod = mainVm.ProjectSync.LocalModifiedAtUtc;
                // Sync times are held in UTC and shown in local time as month-day hour:minute.
                SyncLastSyncedText.Text = last.HasValue ? last.Value.ToLocalTime().ToString("MM-dd HH:mm") : "없음";
                SyncLocalModifiedText.Text = localMod.HasValue ? localMod.Value.ToLocalTime().ToString("MM-dd HH:mm") : "없음";
            }
            else
            {
                SyncPullButton.IsEnabled = false;
                SyncPushButton.IsEnabled = false;
                SyncLastSyncedText.Text = "(GitIxronex 미연결)";
            }

            // Selects the first navigation entry; pane visibility is driven by
            // Nav_SelectionChanged when the selection changes.
            NavList.SelectedIndex = 0;
        }

        private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can run while the XAML is still loading, before the pane fields are
            // assigned, so it does nothing until they exist.
            if (PaneGeneral == null) return;
            var selectedIndex = NavList.SelectedIndex;
            // Index 0 is general, 1 account, 2 sync and 3 dev. Any other index, such as -1 with
            // nothing selected, collapses all four panes.
            PaneGeneral.Visibility = selectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            PaneAccount.Visibility = selectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            PaneSync.Visibility = selectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            PaneDev.Visibility = selectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
            PaneScroll?.ScrollToTop();
        }

        /// <summary>
        /// Tests a URL and device key without saving settings. The button is disabled during
        /// ConfigureAsync; on success the git credential is stored with the username the server
        /// returned, the last-auth time is bumped and the status panel is re-read.
        /// </summary>
        private async void GitIxronexTest_Click(object sender, RoutedEventArgs e)
        {
            var url = GitIxronexUrlBox.Text.Trim();
            var deviceKey = GitIxronexTokenBox.Password.Trim();
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(deviceKey))
            {
                GitIxronexStatusText.Text = "URL과 Device Key를 입력하세요";
                GitIxronexStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x47, 0x47));
                return;
            }

            GitIxronexTestButton.IsEnabled = false;
            GitIxronexStatusText.Text = "연결 중...";
            GitIxronexStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xD4, 0xD4, 0xD4));

            var result = await _gitIxronex.ConfigureAsync(url, deviceKey);

            GitIxronexTestButton.IsEnabled = true;
            if (result.Success)
            {
                // The credential is written only after the server accepted the key, so a rejected
                // key is never stored.
                GitService.StoreGitCredential(url, result.Data.Username, deviceKey);
                GitIxronexLoginFlow.BumpLastAuthSync();
                GitIxronexStatusText.Text = "연결 성공: " + result.Data.Username;
                GitIxronexStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0));
                RefreshGitIxronexStatusPanel();
            }
            else
            {
                GitIxronexStatusText.Text = "실패: " + result.Error;
                GitIxronexStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x47, 0x47));
            }
        }

        /// <summary>
        /// One button both starts and cancels the flow. If it is already running, the click only
        /// cancels it, and the running call's finally block restores the button label.
        /// </summary>
        private async void GitIxronexBrowserLogin_Click(object sender, RoutedEventArgs e)
        {
            if (GitIxronexLoginFlow.IsRunning)
            {
                GitIxronexLoginFlow.Cancel();
                return;
            }

            GitIxronexBrowserLoginButton.Content = "취소";
            try
            {
                // Each progress stage reported by the flow is shown in the neutral colour (ok:
                // null).
                var (ok, username, msg) = await GitIxronexLoginFlow.RunAsync(
                    _gitIxronex,
                    GitIxronexUrlBox.Text,
                    stage => ShowBrowserLoginStatus(stage, ok: null));

                if (!ok)
                {
                    ShowBrowserLoginStatus(msg ?? "로그인하지 못했습니다.", ok: false);
                    return;
                }
                // After login the box shows the server URL now held by the service, or a fixed
                // default if that is null. A later Save therefore persists this URL as
                // IxronexServerUrl.
                GitIxronexUrlBox.Text = _gitIxronex.ServerUrl ?? "https://git-server.example";
                ShowBrowserLoginStatus("로그인했습니다: " + username, ok: true);
                RefreshGitIxronexStatusPanel();
            }
            finally
            {
                GitIxronexBrowserLoginButton.Content = "브라우저로 로그인";
            }
        }

        /// <summary>
        /// The ok value picks the colour: true uses the success green, false the failure red that
        /// other handlers use, and null the neutral grey used for in-progress text.
        /// </summary>
        private void ShowBrowserLoginStatus(string text, bool? ok)
        {
            GitIxronexBrowserLoginStatus.Visibility = Visibility.Visible;
            GitIxronexBrowserLoginStatus.Text = text;
            GitIxronexBrowserLoginStatus.Foreground = new SolidColorBrush(
                ok == true ? Color.FromRgb(0x4E, 0xC9, 0xB0) :
                ok == false ? Color.FromRgb(0xF4, 0x47, 0x47) :
                Color.FromRgb(0xD4, 0xD4, 0xD4));
        }

        /// <summary>
        /// Checks three fields in order and stops at the first bad one with a warning. Refresh and
        /// auto-close must be whole numbers of 0 or more; idle minutes must be 1 or more. For
        /// example, "0" is accepted for refresh but rejected for idle, and "abc" or "-3" fails
        /// both.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(RefreshIntervalBox.Text.Trim(), out var interval) || interval < 0)
            {
                MessageBox.Show("새로고침 주기는 0 이상의 정수여야 합니다.", "설정", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!int.TryParse(AutoCloseDelayBox.Text.Trim(), out var autoCloseDelay) || autoCloseDelay < 0)
            {
                MessageBox.Show("복사 후 닫힘 대기는 0 이상의 정수여야 합니다.", "설정", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!int.TryParse(IdleSyncMinutesBox.Text.Trim(), out var idleSyncMinutes) || idleSyncMinutes < 1)
            {
                MessageBox.Show("유휴 임계는 1분 이상의 정수여야 합니다.", "설정", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var url = GitIxronexUrlBox.Text.Trim();
            var deviceKey = GitIxronexTokenBox.Password.Trim();
            // With an empty key box the connection is left as it is and only the URL is saved.
            // With a key present, a URL is required and the connection must succeed before any
            // settings are saved.
            if (!string.IsNullOrEmpty(deviceKey))
            {
                if (string.IsNullOrEmpty(url))
                {
                    GitIxronexStatusText.Text = "URL을 입력하세요";
                    GitIxronexStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x47, 0x47));
                    return;
                }

                GitIxronexTestButton.IsEnabled = false;
                GitIxronexStatusText.Text = "연결 중...";
                GitIxronexStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xD4, 0xD4, 0xD4));
                var result = await _gitIxronex.ConfigureAsync(url, deviceKey);
                // The window may have closed during the await. In that case the method returns
                // without touching controls, Result or DialogResult.
                if (_closed) return;
                GitIxronexTestButton.IsEnabled = true;
                if (!result.Success)
                {
                    GitIxronexStatusText.Text = "연결 실패: " + result.Error;
                    GitIxronexStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x47, 0x47));
                    return;
                }
                GitService.StoreGitCredential(url, result.Data.Username, deviceKey);
                GitIxronexLoginFlow.BumpLastAuthSync();
                GitIxronexStatusText.Text = "연결됨: " + result.Data.Username;
                GitIxronexStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0));
            }

            // Result is built only once every check has passed; fields without a control are
            // carried over from the previous Result.
            Result = new AppSettings
            {
                IsDarkTheme = ThemeBox.SelectedIndex == 0,
                AutoRefreshIntervalSeconds = interval,
                OverlapPixels = Result.OverlapPixels,
                IxronexServerUrl = url,
                MdViewerAutoCloseDelaySecs = autoCloseDelay,
                LastRepoAgent = Result.LastRepoAgent,
                LeaveSafeSyncEnabled = LeaveSafeSyncBox.IsChecked == true,
                IdleSyncMinutes = idleSyncMinutes,
            };

            // Setting DialogResult to true closes the modal window; Cancel_Click sets it to false
            // instead and leaves Result untouched.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        protected override void OnClosed(EventArgs e)
        {
            _closed = true;
            base.OnClosed(e);
        }

        /// <summary>
        /// Reads the stored device key and saved config each time rather than relying on the
        /// service's in-memory state, so the panel reflects what is on disk after connect, login or
        /// re-register.
        /// </summary>
        private void RefreshGitIxronexStatusPanel()
        {
            var (username, deviceKey) = CredentialService.LoadDeviceKey();
            var cfg = new ConfigService().LoadGitIxronexConfig();
            var hasKey = !string.IsNullOrEmpty(deviceKey);

            // Re-register needs both a stored key and a saved server URL. This matches the
            // preconditions checked in GitIxronexReregister_Click.
            GitIxronexReregisterButton.IsEnabled = hasKey && !string.IsNullOrEmpty(cfg.ServerUrl);

            if (!hasKey)
            {
                GitIxronexConnStatusText.Text = "미연결 (Device Key 없음)";
                GitIxronexAccountText.Text = "—";
                GitIxronexLastAuthText.Text = "—";
                return;
            }

            // With no URL the label says only that a key exists. An unrestricted key shows as
            // connected. A repo-restricted key shows one of two texts, depending on whether
            // desktop features are enabled.
            var connectedLabel = string.IsNullOrEmpty(cfg.ServerUrl)
                ? "Device Key 있음 (URL 미설정)"
                : !cfg.RepoRestricted
                    ? "✓ 연결됨"
                    : cfg.DesktopFeatures
                        ? "✓ 연결됨 · 선택한 저장소 + 옥희 데탑 기능"
                        : "✓ 연결됨 · 선택한 저장소만 (계정 메뉴 → 이 컴퓨터의 레포 권한 바꾸기)";

            GitIxronexConnStatusText.Text = connectedLabel;
            if (cfg.DeviceKeyExpiresAt is { } exp)
            {
                GitIxronexConnStatusText.Text += $"\n키 만료일: {exp.ToLocalTime():yyyy-MM-dd}";
                // Flags the key when its expiry falls within 7 days from now, which includes keys
                // that have already expired. For example, an expiry 5 days ahead appends the
                // warning, while one 10 days ahead does not.
                if (exp.ToUniversalTime() <= DateTime.UtcNow.AddDays(7))
                {
                    GitIxronexConnStatusText.Text += " · 만료 임박";
                }
            }
            GitIxronexAccountText.Text = string.IsNullOrEmpty(username) ? "—" : username;
            GitIxronexLastAuthText.Text = cfg.LastAuthSyncUtc is { } last
                ? FormatRelativeTime(last)
                : "없음";
        }

        /// <summary>
        /// Picks the largest unit below its limit and truncates toward zero. A 90-minute gap is 60
        /// minutes or more, and TotalHours is 1.5, so it shows as 1 hour. From 30 days on, the
        /// absolute local date and time is shown. A time in the future gives a negative gap and
        /// falls into the first bucket.
        /// </summary>
        private static string FormatRelativeTime(DateTime utc)
        {
            var diff = DateTime.UtcNow - utc;
            if (diff.TotalMinutes < 1) return "방금 전";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}분 전";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}시간 전";
            if (diff.TotalDays < 30) return $"{(int)diff.TotalDays}일 전";
            return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>
        /// Uses the URL in the box, or else the saved config's URL, and opens its keys settings
        /// page in the default browser through the shell. Failures are logged, not shown to the
        /// user.
        /// </summary>
        private void GitIxronexManageDevices_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var url = GitIxronexUrlBox.Text.Trim();
                if (string.IsNullOrEmpty(url))
                {
                    var cfg = new ConfigService().LoadGitIxronexConfig();
                    url = cfg.ServerUrl ?? "";
                }
                if (string.IsNullOrEmpty(url))
                {
                    GitIxronexConnStatusText.Text = "서버 URL이 설정되지 않았습니다";
                    return;
                }
                // Trailing slashes are trimmed first so the path is joined with exactly one slash.
                var keysUrl = url.TrimEnd('/') + "/settings/keys";
                Process.Start(new ProcessStartInfo(keysUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.Error("GitIxronexManageDevices", ex);
            }
        }

        /// <summary>
        /// Writes the stored device key back into the git credential store without contacting the
        /// server. It needs a stored key, a username and a URL, taking the URL from the box first
        /// and the saved config second.
        /// </summary>
        private void GitIxronexReregister_Click(object sender, RoutedEventArgs e)
        {
            var (username, deviceKey) = CredentialService.LoadDeviceKey();
            var cfg = new ConfigService().LoadGitIxronexConfig();
            var url = GitIxronexUrlBox.Text.Trim();
            if (string.IsNullOrEmpty(url)) url = cfg.ServerUrl ?? "";

            if (string.IsNullOrEmpty(deviceKey) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(url))
            {
                GitIxronexConnStatusText.Text = "재등록 불가 (Device Key 또는 URL 없음)";
                return;
            }

            var (ok, msg) = GitService.StoreGitCredential(url, username, deviceKey);
            if (ok)
            {
                cfg.LastAuthSyncUtc = DateTime.UtcNow;
                // The ??= assignments fill ServerUrl and Username only when the saved config lacks
                // them, so existing values are kept.
                cfg.ServerUrl ??= url;
                cfg.Username ??= username;
                new ConfigService().SaveGitIxronexConfig(cfg);
                LogService.Log("auth.startup.refresh", $"manual reregister user={username} url={url}");
            }
            else
            {
                LogService.Log("auth.startup.refresh", $"manual reregister FAILED msg={msg}");
            }
            // The panel is re-read whether or not the store succeeded, so the last-auth time and
            // the button state stay current.
            RefreshGitIxronexStatusPanel();
        }

        /// <summary>
        /// Disables both sync buttons so a pull and a push cannot overlap. A null result is
        /// reported as no change or no server, and the text keeps the neutral colour set
        /// beforehand.
        /// </summary>
        private async void SyncPull_Click(object sender, RoutedEventArgs e)
        {
            if (_mainVm.ProjectSync == null) return;
            SyncPullButton.IsEnabled = false;
            SyncPushButton.IsEnabled = false;
            SyncStatusText.Text = "Pull 중...";
            SyncStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xD4, 0xD4, 0xD4));

            var result = await _mainVm.ProjectSync.ManualPullAsync();

            SyncPullButton.IsEnabled = true;
            SyncPushButton.IsEnabled = true;
            if (result != null)
            {
                var last = _mainVm.ProjectSync.LastSyncedAtUtc;
                SyncLastSyncedText.Text = last.HasValue ? last.Value.ToLocalTime().ToString("MM-dd HH:mm") : "-";
                SyncStatusText.Text = "Pull 완료";
                SyncStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0));
            }
            else
            {
                SyncStatusText.Text = "변경 없음 또는 서버 없음";
            }
        }

        private async void SyncPush_Click(object sender, RoutedEventArgs e)
        {
            if (_mainVm.ProjectSync == null) return;
            SyncPullButton.IsEnabled = false;
            SyncPushButton.IsEnabled = false;
            SyncStatusText.Text = "Push 중...";
            SyncStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xD4, 0xD4, 0xD4));

            // Pushes the view model's current projects config; a false return is reported as
            // failure in red.
            var payload = _mainVm.CurrentProjectsConfig;
            var ok = await _mainVm.ProjectSync.ManualPushAsync(payload);

            SyncPullButton.IsEnabled = true;
            SyncPushButton.IsEnabled = true;
            if (ok)
            {
                var last = _mainVm.ProjectSync.LastSyncedAtUtc;
                SyncLastSyncedText.Text = last.HasValue ? last.Value.ToLocalTime().ToString("MM-dd HH:mm") : "-";
                SyncStatusText.Text = "Push 완료";
                SyncStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0));
            }
            else
            {
                SyncStatusText.Text = "Push 실패";
                SyncStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x47, 0x47));
            }
        }

        /// <summary>
        /// Builds a plain-text report and copies it to the clipboard. It covers the window title,
        /// the OS, the local time, the selected project, every repo and every script group with its
        /// scripts.
        /// </summary>
        private void CopyDevInfo_Click(object sender, RoutedEventArgs e)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"=== Ixronex Dev Info ===");
            sb.AppendLine($"Version : {_mainVm.WindowTitle}");
            sb.AppendLine($"OS      : {RuntimeInformation.OSDescription}");
            sb.AppendLine($"Date    : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();

            var selectedProject = _mainVm.SelectedProject;
            sb.AppendLine($"=== 현재 프로젝트 ===");
            // The all-projects sentinel is reported the same way as having no project selected.
            sb.AppendLine((selectedProject == null || selectedProject == WorkspaceViewModel.AllProjectsSentinel) ? "(전체 / 없음)" : selectedProject.Name);
            sb.AppendLine();

            sb.AppendLine($"=== 레포 목록 ===");
            foreach (var repo in _mainVm.RepoItems)
            {
                sb.AppendLine($"  [{repo.BranchDisplay}] {repo.Name}");
                sb.AppendLine($"    Path   : {repo.Path}");
                sb.AppendLine($"    Status : {repo.StatusToolTip}");
            }
            if (_mainVm.RepoItems.Count == 0) sb.AppendLine("  (없음)");
            sb.AppendLine();

            sb.AppendLine($"=== 스크립트 목록 ===");
            foreach (var group in _mainVm.ScriptGroups)
            {
                sb.AppendLine(group.IsGlobal ? "  [Global]" : $"  [{group.Header}]  {group.RepoPath}");
                if (!string.IsNullOrEmpty(group.ParseError))
                    sb.AppendLine($"    ⚠ ParseError: {group.ParseError}");
                foreach (var script in group.Scripts)
                {
                    var shell = script.Script.Shell.ToString().ToUpperInvariant();
                    var execMode = script.Script.ExecMode.ToString();
                    var onExit = script.Script.OnExit.ToString();
                    var cwd = script.Script.RepoPath ?? "(없음)";
                    sb.AppendLine($"    • [{shell}] {script.Name}");
                    sb.AppendLine($"        CMD    : {script.Command}");
                    sb.AppendLine($"        Mode   : {execMode} / OnExit: {onExit}");
                    sb.AppendLine($"        CWD    : {cwd}");
                    if (script.IsFileMissing) sb.AppendLine($"        ⚠ 파일 없음");
                }
                // The no-scripts line is printed only when there is also no parse error, since the
                // parse-error line already accounts for an empty list.
                if (group.Scripts.Count == 0 && string.IsNullOrEmpty(group.ParseError))
                    sb.AppendLine("    (스크립트 없음)");
            }
            if (_mainVm.ScriptGroups.Count == 0) sb.AppendLine("  (없음)");

            try
            {
                Clipboard.SetText(sb.ToString());
                CopyDevInfoButton.Content = "✔ 복사됨";
                // The timer stops itself on its first tick, so the button label reverts once,
                // after 2 seconds.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                timer.Tick += (_, _) =>
                {
                    CopyDevInfoButton.Content = "📋 Dev Info 복사";
                    timer.Stop();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"클립보드 복사 실패: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
