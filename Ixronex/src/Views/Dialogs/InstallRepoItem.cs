/*
 * Holds one row of the install dialog: the request inputs (old path, repo name, clone URL, server
 * lookup result) plus display state that bindings follow through PropertyChanged. The constructor
 * seeds fields without raising events, then ApplyValidation copies a path validation result into
 * destination, state and flags and derives the status label, message and brush from it. When the
 * clone URL is missing because the server lookup did not find the repo, the lookup explanation
 * replaces the validation text. SetRuntimeStatus later overwrites status and colour for failures
 * that happen after validation. The two records carry the per-repo input and the async callbacks
 * the dialog asks its owner for.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Ixronex.Services;
using System.Windows.Media;

namespace Ixronex.Views.Dialogs
{
    /// <summary>
    /// 자동 설치가 계획을 세우는 데 필요한 최소 입력.
    /// OldPath 하나로 대상 경로까지 계산되므로, 그것이 곧 이 레포의 식별자다.
    /// </summary>
    public sealed record InstallRepoRequest(
        string OldPath, string RepoName, string CloneUrl,
        ServerRepoLookup Lookup = ServerRepoLookup.Found);

    /// <summary>InstallAllDialog가 외부 작업을 실행하기 위해 소유자에게 요청하는 완료된 동작 묶음.</summary>
    public sealed record InstallDialogActions(
        Func<string, System.Threading.Tasks.Task<(string RemoteUrl, string Error)>> CreateEmptyRepoAsync,
        Func<System.Threading.Tasks.Task<(System.Collections.Generic.List<Models.GitIxronexRepo> Repos, string Error)>> ReloadServerReposAsync);

    /// <summary>
    /// 설치 대화상자의 한 줄. 검증 입력과 화면 표시 상태를 함께 들고 있다.
    /// PropertyChanged로 행 안의 버튼·표시만 갱신하고 ObservableCollection 교체는 없다.
    /// </summary>
    public sealed class InstallRepoItem : INotifyPropertyChanged
    {
        public string OldPath { get; }
        public string RepoName { get; }

        private string _cloneUrl;
        public string CloneUrl
        {
            get => _cloneUrl;
            set
            {
                // The guard matters because Set would skip an unchanged value but the
                // NeedsServerGuidance notification below would still fire.
                if (_cloneUrl == value) return;
                Set(ref _cloneUrl, value);
                // NeedsServerGuidance is computed from CloneUrl and Lookup, so bindings must be
                // told to re-read it whenever either changes.
                OnPropertyChanged(nameof(NeedsServerGuidance));
            }
        }

        private ServerRepoLookup _lookup;
        /// <summary>서버 조회 결과. 대화상자 전체 실패가 아니라 이 레포에만 표시한다.</summary>
        public ServerRepoLookup Lookup
        {
            get => _lookup;
            set
            {
                if (_lookup == value) return;
                _lookup = value;
                OnPropertyChanged(nameof(Lookup));
                // Same dependency as in CloneUrl: a lookup change can switch the guidance on or
                // off.
                OnPropertyChanged(nameof(NeedsServerGuidance));
            }
        }

        /// <summary>URL이 없고 조회 결과가 "없음/실패"일 때만 원본 기기·폴더 선택 안내를 연다.</summary>
        public bool NeedsServerGuidance => Lookup != ServerRepoLookup.Found
                                           && string.IsNullOrWhiteSpace(CloneUrl);

        private string _destination = "";
        public string Destination { get => _destination; set => Set(ref _destination, value); }

        private string _status = "";
        public string Status { get => _status; set => Set(ref _status, value); }

        private string _message = "";
        /// <summary>
        /// Only ApplyValidation and SetRuntimeStatus write Message, so it always reflects the
        /// latest validation or runtime event.
        /// </summary>
        public string Message { get => _message; private set => Set(ref _message, value); }

        private Brush _statusBrush = Brushes.Gray;
        public Brush StatusBrush { get => _statusBrush; private set => Set(ref _statusBrush, value); }

        /// <summary>
        /// State and the two flags use hand-written setters because the Set helpers only take
        /// string and Brush fields.
        /// </summary>
        private InstallPathState _state;
        public InstallPathState State
        {
            get => _state;
            private set { if (_state == value) return; _state = value; OnPropertyChanged(nameof(State)); }
        }

        private bool _canProceed;
        public bool CanProceed
        {
            get => _canProceed;
            private set { if (_canProceed == value) return; _canProceed = value; OnPropertyChanged(nameof(CanProceed)); }
        }

        private bool _shouldClone;
        public bool ShouldClone
        {
            get => _shouldClone;
            private set { if (_shouldClone == value) return; _shouldClone = value; OnPropertyChanged(nameof(ShouldClone)); }
        }

        public InstallRepoItem(InstallRepoRequest request)
        {
            OldPath = request.OldPath;
            RepoName = request.RepoName;
            _cloneUrl = request.CloneUrl;
            _lookup = request.Lookup;
            // Backing fields are written directly so construction raises no events; Message stays
            // empty and the brush gray until the first ApplyValidation.
            _status = string.IsNullOrWhiteSpace(request.CloneUrl) ? "URL 필요" : "대기";
        }

        /// <summary>
        /// Overwrites every display value from one validation result, so calling it again fully
        /// replaces the earlier verdict.
        /// </summary>
        public void ApplyValidation(InstallPathValidationResult result)
        {
            Destination = result.Destination;
            State = result.State;
            CanProceed = result.CanProceed;
            ShouldClone = result.ShouldClone;

            // 서버에 없거나 조회가 실패해 주소를 모르는 레포는 검증 결과보다 왜인지가 먼저다.
            bool lookupBlocked = result.State == InstallPathState.MissingCloneUrl
                                 && Lookup != ServerRepoLookup.Found;
            // Worked case: State MissingCloneUrl with Lookup NotOnServer gives the not-on-server
            // text; MissingCloneUrl with any other non-Found lookup gives the lookup-failed text;
            // with Lookup Found the validator's own message is shown.
            Message = !lookupBlocked
                ? result.Message
                : Lookup == ServerRepoLookup.NotOnServer
                    ? "깃오키에 이 레포가 없습니다. 원본 기기에서 먼저 올려야 받을 수 있습니다."
                    : "깃오키 레포 목록을 가져오지 못해 주소를 찾지 못했습니다.";
            // States without a label here fall back to the enum name, so new states still show
            // something readable.
            Status = lookupBlocked
                ? (Lookup == ServerRepoLookup.NotOnServer ? "● 깃오키에 없음" : "● 서버 조회 실패")
                : result.State switch
                {
                    InstallPathState.Checking => "● 확인 중…",
                    InstallPathState.Installable => "● 설치 가능",
                    InstallPathState.ParentWillBeCreated => "● 폴더 생성 후 설치",
                    InstallPathState.EmptyDirectory => "● 빈 폴더에 설치 가능",
                    InstallPathState.ReuseExistingRepository => "● 기존 레포 연결 가능",
                    InstallPathState.InvalidPath => "● 잘못된 경로",
                    InstallPathState.NoWritePermission => "● 쓰기 권한 없음",
                    InstallPathState.NonEmptyDirectory => "● 비어 있지 않은 폴더",
                    InstallPathState.DifferentRepository => "● 다른 원격 저장소",
                    InstallPathState.DuplicateDestination => "● 다른 레포와 경로 중복",
                    InstallPathState.MissingCloneUrl => "● 클론 URL 필요",
                    _ => result.State.ToString()
                };
            // Order sets precedence: Checking is gray and ParentWillBeCreated is blue even when
            // CanProceed is true; the rest are green or orange-red by CanProceed alone, ignoring
            // the lookup result.
            StatusBrush = result.State == InstallPathState.Checking ? Brushes.Gray
                : result.State == InstallPathState.ParentWillBeCreated ? Brushes.DeepSkyBlue
                : result.CanProceed ? Brushes.LimeGreen
                : Brushes.OrangeRed;
        }

        /// <summary>검증 이후 발생한 clone, Git, 쓰기 실패를 행 안에만 표시한다.</summary>
        public void SetRuntimeStatus(string status, string message = null)
        {
            // The bullet prefix keeps runtime labels in the same form as the validation labels.
            Status = "● " + status;
            // Passing null keeps the previous message instead of clearing it.
            if (message != null) Message = message;
            // Colour is chosen by an ordinal substring search of the status text, so only a status
            // containing the checked word turns orange-red; anything else shows blue.
            StatusBrush = status.Contains("실패", StringComparison.Ordinal) ? Brushes.OrangeRed
                                                                             : Brushes.DeepSkyBlue;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter raises its own
        /// change without passing a string.
        /// </summary>
        private void Set(ref string field, string value, [CallerMemberName] string name = null)
        {
            if (field == value) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void Set(ref Brush field, Brush value, [CallerMemberName] string name = null)
        {
            // The static Equals also handles a null field without throwing.
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
