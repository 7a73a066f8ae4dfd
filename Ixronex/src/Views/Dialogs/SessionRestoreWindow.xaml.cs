using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Ixronex.Services;
using Ixronex.ViewModels;
using static Ixronex.Services.SessionRestore;

namespace Ixronex.Views.Dialogs
{
    /// <summary>
    /// 인계 문서(<c>docs/handoff/sessions/</c>)를 읽어 세션을 다시 여는 창.
    ///
    /// 가장 최근 마감 번호의 인계 문서를 읽어, 체크한 세션만 새 탭으로 띄웁니다.
    ///
    /// 목록:
    ///  • 각 줄은 관리·동료·세션 중 하나입니다
    ///  • 같은 이름의 세션이 이미 실행 중이면 기본 선택에서 뺍니다
    ///  • 「대화 이어가기」를 켜면 대화 기록이 남은 줄은 그 세션의 대화로 이어 듭니다 (기본은 끔 — 인계로 시작)
    ///
    /// 여는 폴더는 워크트리 경로의 <b>원본 레포</b>입니다 (<see cref="SessionRestore.ResolveWorktree"/>).
    /// </summary>
    public partial class SessionRestoreWindow : HandyControl.Controls.Window
    {
        /// <summary>탭과 탭 사이에 두는 간격.</summary>
        private static readonly TimeSpan BetweenTabs = TimeSpan.FromSeconds(2);

        /// <summary>
        /// The brushes are frozen so rows built on the worker thread in LoadAsync can take Gray as
        /// their default and share it with the UI thread.
        /// </summary>
        private static readonly Brush Gray = Frozen(157, 165, 180);
        private static readonly Brush Green = Frozen(63, 185, 80);
        private static readonly Brush Yellow = Frozen(227, 179, 65);
        private static readonly Brush Red = Frozen(248, 81, 73);

        private readonly string _repoName;
        private readonly string _repoPath;
        /// <summary>(레포 폴더, 시작 폴더, first-run 인자, resume할 선행 세션 id) → 런처가 연 탭 이름.</summary>
        private readonly Func<string, string, string, string?, string> _launch;

        /// <summary>화면에 보이는 줄 하나 — 인계 문서와 사용자의 선택·상태입니다.</summary>
        public sealed class EntryRow : BaseViewModel
        {
            public HandoffEntry Entry { get; init; } = null!;
            public string Folder { get; init; } = "";
            /// <summary>인자로 넘길 이름 — 자동 이름은 null입니다.</summary>
            public string? PassName { get; init; }
            public string RoleText { get; init; } = "";
            public string NameText { get; init; } = "";
            public string NameToolTip { get; init; } = "";
            /// <summary>이어가기 옵션과 무관한 정보(이미 열림·브랜치·워크트리) — 이어가기 표시와 합쳐 다시 만듭니다.</summary>
            public string BaseNote { get; init; } = "";
            public string NoteToolTip { get; init; } = "";
            /// <summary>대화 기록이 남아 있어 「대화 이어가기」로 켜 볼 수 있는지.</summary>
            public bool CanResume { get; init; }
            /// <summary>이 세션 이름으로 이미 돌고 있는 창이 있는지.</summary>
            public bool AlreadyOpen { get; init; }

            private bool _isSelected;
            /// <summary>true면 이 세션 이름으로 새 창을 엽니다.</summary>
            public bool IsSelected
            {
                get => _isSelected;
                set => SetProperty(ref _isSelected, value);
            }

            /// <summary>이 줄을 대화 이어가기로 띄우는지.</summary>
            public bool UseResume { get; set; }

            private string _noteText = "";
            public string NoteText { get => _noteText; set => SetProperty(ref _noteText, value); }

            private Brush _noteBrush = Gray;
            public Brush NoteBrush { get => _noteBrush; set => SetProperty(ref _noteBrush, value); }
        }

        private readonly ObservableCollection<EntryRow> _rows = new();

        /// <summary>이번에 읽은 마감 번호 — 문서가 없으면 null.</summary>
        private string? _closeId;
        private bool _busy;

        public SessionRestoreWindow(string repoName, string repoPath,
            Func<string, string, string, string?, string> launch)
        {
            InitializeComponent();
            _repoName = repoName;
            _repoPath = repoPath;
            _launch = launch;
            Title = "세션 복원 · " + repoName;
            EntryList.ItemsSource = _rows;
            Loaded += async (_, _) => await LoadAsync(pull: true);
        }

        /// <summary><paramref name="pull"/>이 true면 git pull로 인계 문서를 먼저 받아옵니다</summary>
        private async Task LoadAsync(bool pull)
        {
            // A single flag guards both loading and restoring, so a reload never clears _rows
            // while a restore is walking them.
            if (_busy)
                return;
            _busy = true;
            // Only Reload is re-enabled in finally. Restore comes back only after a read that
            // found a close id and at least one row.
            RestoreButton.IsEnabled = ReloadButton.IsEnabled = false;
            try
            {
                string pullNote = "";
                if (pull)
                {
                    StatusText.Text = "pull 중…";
                    // pull하되 실패해도 멈추지 않습니다.
                    var (ok, output) = await Task.Run(() =>
                        GitService.RunGit(_repoPath, "pull --ff-only", null, 60_000, true));
                    // With --ff-only, a pull that cannot fast-forward fails instead of merging. A
                    // failed pull still goes on with the documents already on disk.
                    pullNote = ok ? "pull 완료" : "pull 실패(지금 있는 인계 문서로 진행)";
                    LogService.Log("SessionRestore", $"pull repo={_repoName} ok={ok} out={Shorten(output)}");
                }

                StatusText.Text = "인계 문서·실행 중인 세션 읽는 중…";
                var (closeId, entries, rows) = await Task.Run(() =>
                {
                    var (id, es) = SessionRestore.PickLatest(SessionRestore.LoadAll(_repoPath));
                    // 인계 문서가 있을 때만 실행 중인 세션을 읽습니다 — 이미 열린 세션을 표시하고 기본 선택에서 빼기 위해.
                    var agents = es.Count > 0
                        ? SessionCloseout.ListRunningAgents(timeoutMs: 30_000, includeInitiator: false)
                        : new List<SessionCloseout.RunningAgent>();
                    var built = es.Select(e => BuildRow(e, es, agents)).ToList();
                    return (id, es, built);
                });

                _closeId = closeId;
                // The rows are rebuilt on the UI thread after the await because ItemsControl is
                // bound to _rows.
                _rows.Clear();
                foreach (var r in rows)
                    _rows.Add(r);
                // New rows have an empty NoteText until this runs. Running it here also keeps the
                // resume checkbox state across reloads.
                ApplyResumeOption();

                if (closeId == null)
                {
                    HeaderText.Text = "docs/handoff/sessions에 마감 번호(closeId)가 적힌 인계 문서가 없습니다. 먼저 「세션 마감…」을 하세요.";
                    StatusText.Text = pullNote;
                    return;
                }
                HeaderText.Text = $"마감 번호 {closeId}의 인계 문서 {entries.Count}개 — 체크한 세션만 새 탭으로 띄웁니다.";
                StatusText.Text = pullNote;
                RestoreButton.IsEnabled = _rows.Count > 0;
            }
            catch (Exception ex)
            {
                LogService.Error("SessionRestore.Load", ex);
                StatusText.Text = "읽기 실패: " + ex.Message;
            }
            finally
            {
                _busy = false;
                ReloadButton.IsEnabled = true;
            }
        }

        /// <summary>한 인계 문서를 화면 줄과 그 목적지 폴더로 바꿉니다. 실행(<see cref="Restore_Click"/>)이 같은 것을 씁니다.</summary>
        private EntryRow BuildRow(HandoffEntry e, IReadOnlyList<HandoffEntry> all,
            IReadOnlyList<SessionCloseout.RunningAgent> agents)
        {
            var transcript = e.SessionId != null ? SessionCloseout.FindTranscript(e.SessionId) : null;
            var customTitle = transcript != null ? SessionCloseout.ReadCustomTitleFromFile(transcript) : null;
            var passName = SessionRestore.NameToPass(e, customTitle);
            // 시작 폴더는 인계 문서가 적은 워크트리 경로의 <b>원본 레포</b>입니다 (<see cref="SessionRestore.ResolveWorktree"/>).
            var folder = SessionRestore.ResolveWorktree(e.Worktree) ?? _repoPath;
            // The match ignores case. The initiating session is left out of the agent list, so it
            // never counts as already open.
            var already = agents.Any(a => a.Name.Equals(e.Name, StringComparison.OrdinalIgnoreCase));

            // 워크트리가 사라졌으면 레포(원본)에서 엽니다 — 실행이 실제로 열 폴더와 같은 규칙입니다.
            string? where = SessionRestore.ResolveWorktree(e.Worktree, _ => true);

            var parts = new List<string>();
            if (already) parts.Add("이미 열림");
            if (!string.IsNullOrEmpty(e.Branch)) parts.Add(e.Branch!);
            // The note shows "워크트리" when the start folder is not the repo. It shows "워크트리 없음" when
            // only the all-accepting resolve gave a path outside the repo.
            if (!SamePath(folder, _repoPath)) parts.Add("워크트리");
            else if (where != null && !SamePath(where, _repoPath)) parts.Add("워크트리 없음 → 레포 폴더");

            return new EntryRow
            {
                Entry = e,
                Folder = folder,
                PassName = passName,
                RoleText = e.IsManager ? "관리" : e.Role.Equals("peer", StringComparison.OrdinalIgnoreCase) ? "동료" : "세션",
                NameText = passName != null ? "-n " + passName : "(새 자동 이름)",
                NameToolTip = passName != null
                    ? "사용자가 붙인 이름이라 그대로 옮깁니다"
                    : "자동 이름이라 넘기지 않습니다 — 새 세션이 새 자동 이름을 받습니다",
                BaseNote = string.Join(" · ", parts),
                NoteToolTip = "시작 폴더: " + folder + (already ? "\n같은 이름의 세션이 이미 실행 중이라 기본 선택에서 뺐습니다" : ""),
                CanResume = transcript != null,
                AlreadyOpen = already,
                IsSelected = !already && !SessionCloseout.IsDefaultExcluded(e.Name),
            };
        }

        /// <summary>「대화 이어가기」 체크가 바뀌면 각 줄의 표시와 이후 실행 방식을 그 자리에서 바꿉니다.</summary>
        private void Resume_Changed(object sender, RoutedEventArgs e)
        {
            ApplyResumeOption();
        }

        /// <summary>
        /// 「대화 이어가기」 체크에 맞추어 각 줄의 실행 방식(<see cref="EntryRow.UseResume"/>)과 화면 문구(<see cref="EntryRow.NoteText"/>)를 맞춥니다.
        /// 체크 이벤트뿐 아니라 목록을 다시 읽을 때도 씁니다.
        /// </summary>
        private void ApplyResumeOption()
        {
            var resume = ResumeBox.IsChecked == true;
            foreach (var r in _rows)
            {
                // Resume needs both the checkbox and a transcript. Rows without a transcript start
                // fresh even when the checkbox is on.
                r.UseResume = resume && r.CanResume;
                string resumeNote = resume
                    ? r.CanResume ? "대화 이어가기" : "기록 없음 → 새 세션"
                    : "";
                // Empty parts are dropped so no stray separator appears. Example: an empty
                // BaseNote plus resume gives just "대화 이어가기".
                r.NoteText = string.Join(" · ", new[] { r.BaseNote, resumeNote }.Where(s => s.Length > 0));
                // This also replaces the green "띄움" mark on rows already launched when the
                // checkbox is toggled.
                r.NoteBrush = r.AlreadyOpen ? Yellow : Gray;
            }
        }

        /// <summary>
        /// 체크한 인계 문서를 새 탭으로 띄웁니다. 여러 개면 순서대로, 사이에 짧은 틈을 두고 띄웁니다.
        /// 동료를 띄운 뒤에 오는 관리 세션은 <see cref="ManagerDelay"/>만큼 기다렸다가 띄웁니다.
        /// 인계 본문은 <see cref="SessionRestore.BuildPrompt"/>가 만듭니다.
        /// </summary>
        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _closeId == null)
                return;
            var chosen = _rows.Where(r => r.IsSelected).ToList();
            if (chosen.Count == 0)
            {
                StatusText.Text = "복원할 세션을 체크하세요.";
                return;
            }
            var restored = chosen.Select(r => r.Entry).ToList();
            // Maps each ordered entry back to the row it came from. Order must return only entries
            // taken from `restored`, or First throws.
            var ordered = SessionRestore.Order(restored).Select(en => chosen.First(r => r.Entry == en)).ToList();
            _busy = true;
            RestoreButton.IsEnabled = ReloadButton.IsEnabled = false;
            int done = 0;
            try
            {
                bool sawPeer = false;
                foreach (var r in ordered)
                {
                    // The manager waits ManagerDelay only when at least one peer was launched
                    // before it in this run. A manager that comes first or alone gets no extra
                    // wait. Example: two peers then the manager open at 0 s, 2 s and 12 s.
                    if (r.Entry.IsManager && sawPeer)
                    {
                        StatusText.Text = $"동료 {done}개를 띄웠습니다 — 관리 세션은 {ManagerDelay.TotalSeconds:0}초 뒤에…";
                        await Task.Delay(ManagerDelay);
                    }
                    else if (done > 0)
                        await Task.Delay(BetweenTabs);

                    // 이어가기로 띄우는 줄은 인계 본문 대신 이어가기 안내를 보냅니다.
                    var prompt = r.UseResume
                        ? SessionRestore.BuildResumePrompt(r.Entry, _closeId)
                        : SessionRestore.BuildPrompt(r.Entry, _closeId, restored);
                    // A resumed row passes no -n name. Instead it hands the old session id to the
                    // launcher. A fresh row passes null as the session id.
                    var args = SessionRestore.BuildFirstRunArgs(r.UseResume ? null : r.PassName, prompt);
                    var tab = _launch(_repoPath, r.Folder, args, r.UseResume ? r.Entry.SessionId : null);
                    LogService.Log("SessionRestore",
                        $"launch repo={_repoName} closeId={_closeId} name={r.Entry.Name} pass={r.PassName ?? "-"} " +
                        $"role={r.Entry.Role} resume={r.UseResume} folder={r.Folder} tab={tab}");
                    r.NoteText = "띄움";
                    r.NoteBrush = Green;
                    // Unchecking a launched row stops a second Restore click from opening it
                    // again. If a launch throws, the rows not yet reached stay checked for a
                    // retry.
                    r.IsSelected = false;
                    done++;
                    if (!r.Entry.IsManager)
                        sawPeer = true;
                }
                StatusText.Text = $"{done}개 세션을 띄웠습니다.";
            }
            catch (Exception ex)
            {
                LogService.Error("SessionRestore.Launch", ex);
                StatusText.Text = $"{done}개 띄운 뒤 실패: {ex.Message}";
            }
            finally
            {
                _busy = false;
                ReloadButton.IsEnabled = true;
                // After a full run every row is unchecked, so Restore stays disabled until a row
                // is checked or the list is reloaded.
                RestoreButton.IsEnabled = _rows.Any(r => r.IsSelected);
            }
        }

        /// <summary>동료를 띄운 뒤 관리 세션을 띄우기 전에 기다리는 시간.</summary>
        private static readonly TimeSpan ManagerDelay = TimeSpan.FromSeconds(10);

        private async void Reload_Click(object sender, RoutedEventArgs e)
        {
            await LoadAsync(pull: true);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Full paths with the trailing separator trimmed and case ignored, so "C:\a\" and "c:\A"
        /// are equal. An invalid path throws here and is caught by LoadAsync.
        /// </summary>
        private static bool SamePath(string a, string b)
            => string.Equals(
                Path.GetFullPath(a).TrimEnd('\\', '/'),
                Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);

        private static string Shorten(string s)
        {
            // Newlines become spaces so the git output stays on one log line. Example: a 250-char
            // output is logged as 200 chars plus "…".
            s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ');
            return s.Length <= 200 ? s : s.Substring(0, 200) + "…";
        }

        /// <summary>얼려 공유하는 브러시 — 줄마다 새로 만들지 않습니다.</summary>
        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
