/*
 * Builds the GitIxronex account part of a WPF menu, choosing items by the service's auth state,
 * its repo scoping and whether a browser login is running. Every entry is a MenuItem from Action
 * or AsyncAction; AsyncAction disables its item while the task runs and turns exceptions into a
 * log entry plus a generic message box. The login-notice item starts with a plain header that
 * UpdateNoticeLabelAsync may later replace with a count, cached in static fields per server and
 * user for 30 seconds. All server links are built from ServerUrl, which falls back to the login
 * flow's default address.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Ixronex.Models;

namespace Ixronex.Services
{
    internal static class GitIxronexAccountMenu
    {
        /// <summary>
        /// The notice cache is static, so all menus built in the process share one count and check
        /// time.
        /// </summary>
        private static DateTime _noticeCheckedUtc;
        private static string _noticeAccount;
        private static int? _noticeCount;

        public static string ServerUrl(GitIxronexService service)
        {
            // Trailing slashes are trimmed so appended paths such as "/settings/computers" never
            // produce a double slash.
            return string.IsNullOrWhiteSpace(service.ServerUrl) ? GitIxronexLoginFlow.DefaultServerUrl : service.ServerUrl.TrimEnd('/');
        }

        public static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the system open the URL with its default handler; failures
                // are only logged.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.Error("AccountMenu.OpenUrl", ex);
            }
        }

        public static async System.Threading.Tasks.Task OpenComputersAsync(GitIxronexService service)
        {
            // Default page, replaced only when the server returns a path starting with
            // "/settings/computers?"; any other answer, failure or exception still opens this
            // default.
            var target = ServerUrl(service) + "/settings/computers";
            try
            {
                if (service.AuthState == GitIxronexAuthState.Connected)
                {
                    var result = await service.GetComputerManagePathAsync();
                    if (result.Success && result.Data != null &&
                        result.Data.TryGetValue("path", out var path) &&
                        path.StartsWith("/settings/computers?", StringComparison.Ordinal))
                        target = ServerUrl(service) + path;
                }
            }
            catch (Exception ex)
            {
                LogService.Error("AccountMenu.ManageLink", ex);
            }
            OpenUrl(target);
        }

        public static MenuItem CreateLoginItem(GitIxronexService service, Func<Window> owner)
        {
            // While a login is running, the item cancels it instead of starting another.
            if (GitIxronexLoginFlow.IsRunning)
                return Action("브라우저에서 승인 대기 중… (취소)", GitIxronexLoginFlow.Cancel);
            return AsyncAction(service.AuthState == GitIxronexAuthState.Rejected ? "code-host.example에 다시 로그인…" : "code-host.example에 로그인…", async () =>
            {
                var result = await GitIxronexLoginFlow.RunAsync(service, ServerUrl(service));
                // An exact "취소했습니다." error means the user cancelled, so no message box is shown.
                if (!result.Success && result.Error != "취소했습니다.")
                    Show(owner(), result.Error ?? "로그인하지 못했습니다.", "GitIxronex 로그인");
            });
        }

        public static void Populate(ItemCollection items, GitIxronexService service, Func<Window> owner,
            bool includeLogin = true)
        {
            var state = service.AuthState;
            // includeLogin=false lets the caller leave out the login item; it is added when not
            // connected or while a login is running.
            if (includeLogin && (GitIxronexLoginFlow.IsRunning || state != GitIxronexAuthState.Connected))
                items.Add(CreateLoginItem(service, owner));
            // Signed-out users get nothing beyond the login item.
            if (state == GitIxronexAuthState.SignedOut)
                return;

            items.Add(AsyncAction("로그인한 컴퓨터 관리", () => OpenComputersAsync(service)));
            var notices = Action("새 로그인 알림", () =>
                OpenUrl(ServerUrl(service) + "/settings/computers#notices"));
            items.Add(notices);
            // The header is filled in later by a fire-and-forget task, and only for a connected
            // account that is not repo-scoped.
            if (state == GitIxronexAuthState.Connected && !service.IsRepoScoped)
                _ = UpdateNoticeLabelAsync(notices, service);
            // A repo-scoped connection gets two extra items: a full login and a change of repo
            // permissions.
            if (service.IsRepoScoped && !GitIxronexLoginFlow.IsRunning && state == GitIxronexAuthState.Connected)
            {
                items.Add(AsyncAction("내 모든 저장소로 로그인…", async () =>
                {
                    var result = await GitIxronexLoginFlow.RunAsync(service, ServerUrl(service));
                    if (!result.Success && result.Error != "취소했습니다.")
                        Show(owner(), result.Error ?? "로그인하지 못했습니다.", "GitIxronex 로그인");
                }));
                items.Add(AsyncAction("이 컴퓨터의 레포 권한 바꾸기…", async () =>
                {
                    var (success, error) = await service.RequestScopeChangeAsync(OpenUrl);
                    Show(owner(), success ? "이 컴퓨터의 권한을 바꿨습니다." : error ?? "권한을 바꾸지 못했습니다.", "GitIxronex");
                }));
            }
            if (state == GitIxronexAuthState.Connected)
            {
                items.Add(AsyncAction("다시 연결", async () =>
                {
                    var result = await service.RequestSessionAsync(ServerUrl(service));
                    if (!result.Success)
                        Show(owner(), result.Error ?? "연결하지 못했습니다.", "GitIxronex");
                }));
            }
            items.Add(new Separator());
            items.Add(AsyncAction("로그아웃", async () =>
            {
                var message = $"{service.Username} 계정에서 이 컴퓨터의 로그인을 해제할까요?\n\nGitIxronex 동기화와 서버 접근이 중지됩니다. 이미 내려받은 파일은 남습니다.";
                var ownerWindow = owner();
                // No is the default button, so only an explicit Yes reaches LogoutAsync.
                var choice = ownerWindow == null
                    ? MessageBox.Show(message, "로그아웃", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                    : MessageBox.Show(ownerWindow, message, "로그아웃", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                if (choice != MessageBoxResult.Yes)
                    return;
                var (success, error) = await service.LogoutAsync();
                // Shown when LogoutAsync reports failure, pointing the user to the computers page
                // on the same server.
                if (!success)
                    Show(owner(), $"이 컴퓨터의 자격은 지웠지만 서버에서 로그인 해제에 실패했습니다.\n{error}\n\n{ServerUrl(service)}/settings/computers 에서 직접 해제해 주세요.", "로그아웃");
            }));
        }

        private static async System.Threading.Tasks.Task UpdateNoticeLabelAsync(MenuItem item, GitIxronexService service)
        {
            try
            {
                var account = ServerUrl(service) + "|" + service.Username;
                // Refetches when the server-and-user key changed or more than 30 seconds passed;
                // for example, checks at 0 s and 20 s for one account reuse the first count, and
                // one at 31 s refetches.
                if (_noticeAccount != account || DateTime.UtcNow - _noticeCheckedUtc > TimeSpan.FromSeconds(30))
                {
                    _noticeAccount = account;
                    // Time and account are recorded before awaiting, so menus opened during the
                    // request reuse this slot, and the count is cleared in the meantime.
                    _noticeCheckedUtc = DateTime.UtcNow;
                    _noticeCount = null;
                    var result = await service.GetLoginNoticeCountAsync();
                    // The result is dropped if the request failed, the account stopped being
                    // connected, or another account took over the cache while waiting.
                    if (!result.Success || service.AuthState != GitIxronexAuthState.Connected || _noticeAccount != account)
                        return;
                    _noticeCount = result.Data?.GetValueOrDefault("count");
                }
                // A null or zero count leaves the plain header.
                item.Header = _noticeCount is > 0 ? $"새 로그인 알림 ({_noticeCount})" : "새 로그인 알림";
            }
            catch (Exception ex)
            {
                LogService.Error("AccountMenu.NoticeCount", ex);
            }
        }

        private static MenuItem Action(string title, Action action)
        {
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => action();
            return item;
        }

        private static MenuItem AsyncAction(string title, Func<System.Threading.Tasks.Task> action)
        {
            var item = new MenuItem { Header = title };
            // Disabling the item until the task finishes keeps it from being started twice;
            // finally re-enables it even after an error.
            item.Click += async (_, _) =>
            {
                item.IsEnabled = false;
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                    LogService.Error("AccountMenu.Action", ex);
                    Show(null, "처리 중 오류가 발생했습니다. 다시 시도해 주세요.", "GitIxronex");
                }
                finally
                {
                    item.IsEnabled = true;
                }
            };
            return item;
        }

        /// <summary>
        /// Without an owner window the message box is shown unowned.
        /// </summary>
        private static void Show(Window owner, string message, string title)
        {
            if (owner == null)
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
