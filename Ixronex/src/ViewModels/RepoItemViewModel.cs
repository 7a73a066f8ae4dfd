using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

public class RepoItemViewModel : BaseViewModel
{
    public IxronexRepo Repo { get; }
    public string Name => Repo.Name;
    public string Path => Repo.Path;

    /// <summary>로컬 경로에 폴더가 없다 — git 상태를 읽을 수 없다는 뜻.</summary>
    public bool IsLocalPathMissing => !Directory.Exists(Path);

    /// <summary>
    /// 로컬 경로가 없을 때 보이는 툴팁. 깃오키에 레포가 없다고 확인된(false) 경우에만
    /// 설치로는 풀리지 않는다는 문구를 쓰고, 있거나 미확인(null)이면 설치 안내를 쓴다.
    /// 경로가 있으면 일반 상태 툴팁을 쓴다.
    /// </summary>
    public string LocalPathStatusToolTip
    {
        get
        {
            // An existing folder always gets the normal status tooltip. The install/missing-repo
            // texts apply only when the folder is gone.
            if (!IsLocalPathMissing) return StatusToolTip;
            // Both true and null (not checked yet) give the install hint. Only a confirmed false
            // switches to the "not uploaded from the source device" text.
            return IsOnGitIxronexServer != false
                ? "로컬 레포가 없습니다. 클릭하여 설치합니다.\n" + Path
                : $"깃오키에 '{Name}' 레포가 없습니다 — 원본 기기에서 아직 올리지 않았습니다.\n"
                  + $"원본 기기 옥희에서 이 레포의 빈 동그라미(깃오키 미등록)를 눌러 올리면 여기서 받을 수 있습니다.\n"
                  + $"클릭하면 설치 창에서 다른 방법도 고를 수 있습니다.\n" + Path;
        }
    }

    // 깃오키 서버에 등록되어 있는지. null=미확인.
    private bool? _isOnGitIxronexServer;
    public bool? IsOnGitIxronexServer
    {
        get => _isOnGitIxronexServer;
        set { if (SetProperty(ref _isOnGitIxronexServer, value)) OnPropertyChanged(nameof(LocalPathStatusToolTip)); }
    }


    // 즐겨찾기
    private bool _isFavorite;
    public bool IsFavorite
    {
        get => _isFavorite;
        set { if (SetProperty(ref _isFavorite, value)) OnPropertyChanged(nameof(FavoriteGlyph)); }
    }
    public string FavoriteGlyph => IsFavorite ? "★" : "☆";

    // 선택
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    // GitIxronex 원격(ixronex) 존재 여부
    private bool _hasIxronexRemote;
    public bool HasIxronexRemote
    {
        get => _hasIxronexRemote;
        set { if (SetProperty(ref _hasIxronexRemote, value)) OnPropertyChanged(nameof(IxronexShowUnregistered)); }
    }
    /// <summary>깃오키 빈 동그라미 — 이번 세션에 확인했고 ixronex 원격이 없을 때. 로컬 폴더가 없으면 숨긴다.</summary>
    public bool IxronexShowUnregistered => IsVerifiedByCurrentSession && !Status.IxronexHasRemote && !HasIxronexRemote && !IsLocalPathMissing;
    public string? IxronexRemoteUrl { get; set; }

    // 새 앱 시작 시에는 이전에 화면에 표시 중이던 Repo 상태를 모두 무시하고 다시 검증해야 한다.
    private string? _verifiedBySessionId;
    public string? VerifiedBySessionId
    {
        get => _verifiedBySessionId;
        // A change of session id counts as a new verification boundary. Every indicator gated by
        // IsVerifiedByCurrentSession must be re-raised, or the old dots would stay on screen.
        set { if (SetProperty(ref _verifiedBySessionId, value)) InvalidateStatusDisplay(); }
    }

    // 옥희 싱크 진행 상태 (일시적, 저장 안 됨)
    private bool _isSyncing;
    public bool IsSyncing
    {
        get => _isSyncing;
        private set { if (SetProperty(ref _isSyncing, value)) { OnPropertyChanged(nameof(ShowSyncResult)); OnPropertyChanged(nameof(ShowSyncInfo)); } }
    }

    private GitSyncProgressSnapshot? _syncProgress;

    public void BeginSync()
    {
        // Clear the old result before IsSyncing turns true. Otherwise ShowSyncResult/ShowSyncInfo
        // would briefly show the previous outcome next to the new progress.
        ClearSyncResult();
        // Both remotes start as Pending with no step yet. SyncStepText therefore shows "시작" until
        // the first progress snapshot arrives.
        _syncProgress = new GitSyncProgressSnapshot(null, false, DateTime.UtcNow,
            GitSyncRemotePhase.Pending, GitSyncRemotePhase.Pending);
        IsSyncing = true;
        RaiseSyncProgressChanged();
    }

    /// <summary>옥희 싱크 진행 상황을 반영한다 — 싱크 중일 때만.</summary>
    public void ApplySyncProgress(GitSyncProgressSnapshot snapshot)
    {
        // Snapshots that arrive after EndSync are dropped, so a late progress report cannot bring
        // back _syncProgress once the result is set.
        if (!IsSyncing) return;
        _syncProgress = snapshot;
        RaiseSyncProgressChanged();
    }

    /// <summary>
    /// Call this periodically from a timer. It only re-raises the step text so the elapsed seconds
    /// keep counting; the snapshot itself stays unchanged.
    /// </summary>
    public void TickSyncElapsed()
    {
        if (IsSyncing) OnPropertyChanged(nameof(SyncStepText));
    }

    public void EndSync(GitSyncRunResult result)
    {
        // IsSyncing is cleared first so that the SyncResult setter's AutoClear checks and the
        // ShowSyncResult notifications see a sync that has finished.
        IsSyncing = false;
        _syncProgress = null;
        SyncResult = result;
        RaiseSyncProgressChanged();
    }

    private void RaiseSyncProgressChanged()
    {
        OnPropertyChanged(nameof(SyncStepText));
        OnPropertyChanged(nameof(GitHubSyncGlyph));
        OnPropertyChanged(nameof(GitHubSyncColor));
        OnPropertyChanged(nameof(GitHubSyncToolTip));
        OnPropertyChanged(nameof(GitIxronexSyncGlyph));
        OnPropertyChanged(nameof(GitIxronexSyncColor));
        OnPropertyChanged(nameof(GitIxronexSyncToolTip));
    }

    /// <summary>
    /// ixronex-only 레포에서는 "origin"이 곧 GitOky다. 그 외에는 기본 라벨을 쓴다.
    /// </summary>
    public string SyncRemoteLabel(string? remote)
        => remote == "origin" && Status.IsIxronexOnlyOrigin
            ? "GitIxronex"
            : GitSyncScriptOutput.DefaultRemoteLabel(remote);

    public string SyncStepText
    {
        get
        {
            var p = _syncProgress;
            if (!IsSyncing || p == null) return "";
            // A snapshot without a Step means the sync has started but no step has been reported
            // yet.
            if (p.Step is not { } step) return "시작";
            var text = GitSyncScriptOutput.Describe(step, SyncRemoteLabel);
            if (p.InHook) text += " · 훅";
            var elapsed = DateTime.UtcNow - p.StepStartedUtc;
            // The elapsed time is shown only once a step has run for at least 3 s, for example "…
            // · 7s". Quick steps show no counter.
            if (elapsed >= TimeSpan.FromSeconds(3)) text += $" · {(int)elapsed.TotalSeconds}s";
            return text;
        }
    }

    // 원격 구분자(동그라미) — GitHub 1개 + GitIxronex 1개.
    // ixronex-only 레포는 origin이 곧 oky라 GitHub 쪽은 비우고, origin 단계를 GitIxronex 쪽에 표시한다.
    private GitSyncRemotePhase GitHubPhase => Status.IsIxronexOnlyOrigin ? GitSyncRemotePhase.None : _syncProgress?.Origin ?? GitSyncRemotePhase.None;
    /// <summary>
    /// For ixronex-only repos, the origin phase is drawn on the GitIxronex circle and GitHubPhase returns
    /// None, which gives an empty glyph. Both properties share this rule, so change them together.
    /// </summary>
    private GitSyncRemotePhase GitIxronexPhase => Status.IsIxronexOnlyOrigin ? (_syncProgress?.Origin ?? GitSyncRemotePhase.None) : _syncProgress?.Ixronex ?? GitSyncRemotePhase.None;

    public string GitHubSyncGlyph => PhaseGlyph(GitHubPhase);
    public string GitHubSyncColor => PhaseColor(GitHubPhase);
    public string GitHubSyncToolTip => PhaseToolTip("GitHub", GitHubPhase);

    public string GitIxronexSyncGlyph => PhaseGlyph(GitIxronexPhase);
    public string GitIxronexSyncColor => PhaseColor(GitIxronexPhase);
    public string GitIxronexSyncToolTip => PhaseToolTip("GitIxronex", GitIxronexPhase);

    private static string PhaseGlyph(GitSyncRemotePhase p) => p switch
    {
        GitSyncRemotePhase.Pending => "○",
        GitSyncRemotePhase.Active => "⟳",
        GitSyncRemotePhase.Done => "✓",
        GitSyncRemotePhase.Failed => "✕",
        GitSyncRemotePhase.NotRun => "–",
        _ => ""
    };

    private static string PhaseColor(GitSyncRemotePhase p) => p switch
    {
        GitSyncRemotePhase.Active => "#4FC1FF",
        GitSyncRemotePhase.Done => "#4EC9B0",
        GitSyncRemotePhase.Failed => "#F44747",
        _ => "#6A6A6A"
    };

    private static string PhaseToolTip(string remote, GitSyncRemotePhase p) => p switch
    {
        GitSyncRemotePhase.Pending => remote + ": 대기",
        GitSyncRemotePhase.Active => remote + ": 진행 중",
        GitSyncRemotePhase.Done => remote + ": push 완료",
        GitSyncRemotePhase.Failed => remote + ": 실패",
        GitSyncRemotePhase.NotRun => remote + ": 앞 단계 실패로 건너뜀",
        _ => ""
    };

    // 마지막 옥희 싱크 결과 (세션 한정, 저장 안 됨)
    private GitSyncRunResult? _syncResult;
    private bool _syncResultAutoClearArmed;
    public GitSyncRunResult? SyncResult
    {
        get => _syncResult;
        private set
        {
            if (!SetProperty(ref _syncResult, value)) return;
            // 상태가 어긋난 채 들어온 결과는 상태가 멀쩡해지면 지울 자격이 있다(AutoClearStaleSyncResult 참고).
            _syncResultAutoClearArmed = value != null && SyncState() == false;
            OnPropertyChanged(nameof(ShowSyncResult));
            OnPropertyChanged(nameof(ShowSyncInfo));
            OnPropertyChanged(nameof(SyncResultGlyph));
            OnPropertyChanged(nameof(SyncResultText));
            OnPropertyChanged(nameof(SyncResultColor));
            OnPropertyChanged(nameof(SyncResultToolTip));
            SyncResultChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? SyncResultChanged;

    /// <summary>결과를 직접 지정한다.</summary>
    public void SetSyncResult(GitSyncRunResult result) => SyncResult = result;

    /// <summary>결과 표시를 지운다.</summary>
    public void ClearSyncResult() => SyncResult = null;

    /// <summary>
    /// "Green + 작업 트리 깨끗 + (ixronex 원격 없음 || ixronex Green)"이면 true. 색이 아직 확인 전이면 null.
    /// </summary>
    private bool? SyncState()
    {
        var status = Status;
        // The main colour being Unknown means the status has not been read yet, so the result is
        // null ("undecided") rather than false.
        if (status.Color == GitStatusColor.Unknown) return null;
        if (status.IxronexHasRemote && status.IxronexColor == GitStatusColor.Unknown) return null; // 원격이 있는데 아직 확인 전이면 판정을 미룬다
        bool ixronexOk = !status.IxronexHasRemote || status.IxronexColor == GitStatusColor.Green;
        // The repo counts as healthy only if the main remote is Green, the tree has no uncommitted
        // changes, and the ixronex remote is either absent or Green.
        return status.Color == GitStatusColor.Green && !status.HasUncommitted && ixronexOk;
    }

    /// <summary>
    /// 성공이 아닌 결과는 상태가 멀쩡해지면 지운다 — 결과를 받은 뒤 상태가 어긋났던 적이 있거나(armed)
    /// 자동 싱크 결과일 때만.
    /// </summary>
    private void AutoClearStaleSyncResult()
    {
        if (IsSyncing || _syncResult == null || _syncResult.Outcome == GitSyncOutcome.Success) return;
        // A null SyncState means the main or ixronex colour is still Unknown. Returning here leaves
        // both the result and the armed flag unchanged until a real verdict arrives.
        if (SyncState() is not { } okCurrent) return;
        if (!okCurrent)
        {
            _syncResultAutoClearArmed = true; // 상태가 어긋남 — 다음에 멀쩡해지면 지울 자격이 생긴다
            return;
        }
        if (_syncResultAutoClearArmed || _syncResult.IsAutomatic) ClearSyncResult();
    }

    public bool ShowSyncResult => !IsSyncing && SyncResult != null;
    public bool ShowSyncInfo => IsSyncing || SyncResult != null;

    public string SyncResultGlyph => SyncResult?.Outcome switch
    {
        GitSyncOutcome.Success => "✓",
        GitSyncOutcome.Failed => "✕",
        null => "",
        _ => "–"
    };

    /// <summary>
    /// A successful result shows only the glyph. Any other outcome shows Reason, or an empty string
    /// when Reason is null.
    /// </summary>
    public string SyncResultText => SyncResult?.Outcome == GitSyncOutcome.Success ? "" : (SyncResult?.Reason ?? "");

    public string SyncResultColor => SyncResult?.Outcome switch
    {
        GitSyncOutcome.Success => "#4EC9B0",
        GitSyncOutcome.Failed => "#F44747",
        _ => "#C8A200"
    };

    public string SyncResultToolTip
    {
        get
        {
            var r = SyncResult;
            if (r == null) return "";
            // The script message is added on its own line only when it exists and differs from
            // Reason, so the same text is not printed twice.
            string head = r.ScriptMessage != null && r.ScriptMessage != r.Reason
                ? $"{r.Reason}\n{r.ScriptMessage}" : r.Reason;
            var tailLines = r.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.TrimEnd('\r')).ToList();
            // The tooltip keeps only the last 12 non-empty output lines. For 30 lines, it skips 18
            // and shows lines 19–30. Math.Max keeps the skip count at 0 when there are fewer than
            // 12 lines.
            var tail = string.Join("\n", tailLines.Skip(Math.Max(0, tailLines.Count - 12)));
            return string.IsNullOrWhiteSpace(tail) ? $"{head}\n\n(클릭하면 조치 메뉴)" : $"{head}\n\n{tail}\n\n(클릭하면 조치 메뉴)";
        }
    }

    /// <summary>
    /// 현재 표시 중인 git 상태가 이번 앱 세션에서 검증된 값인지 구분한다.
    /// </summary>
    public bool IsVerifiedByCurrentSession => _verifiedBySessionId == AppSession.CurrentSessionId;

    private void InvalidateStatusDisplay()
    {
        OnPropertyChanged(nameof(IsVerifiedByCurrentSession));
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(ShowDot));
        OnPropertyChanged(nameof(ShowArrow));
        OnPropertyChanged(nameof(ShowUpArrow));
        OnPropertyChanged(nameof(ShowDownArrow));
        OnPropertyChanged(nameof(ShowUncommittedGlyph));
        OnPropertyChanged(nameof(IxronexShowDot));
        OnPropertyChanged(nameof(IxronexShowArrow));
        OnPropertyChanged(nameof(IxronexShowUpArrow));
        OnPropertyChanged(nameof(IxronexShowDownArrow));
        OnPropertyChanged(nameof(IxronexShowUncommittedGlyph));
        OnPropertyChanged(nameof(IxronexIsLoading));
        OnPropertyChanged(nameof(IxronexShowUnregistered));
        OnPropertyChanged(nameof(ShowWorktreeBadge));
    }

    // 깃오키(ixronex) 원격 상태 표시
    public bool IxronexShowDot => IsVerifiedByCurrentSession && Status.IxronexHasRemote && Status.IxronexColor != GitStatusColor.Unknown
                              && !IxronexShowArrow && !IxronexShowUncommittedGlyph;
    /// <summary>
    /// An arrow is shown for Orange, or for Blue with commits to push. Blue with only uncommitted
    /// changes shows the glyph instead (see below), so the dot, the arrow and the glyph are
    /// mutually exclusive.
    /// </summary>
    public bool IxronexShowArrow => IsVerifiedByCurrentSession && Status.IxronexHasRemote && (Status.IxronexColor == GitStatusColor.Orange
                                || (Status.IxronexColor == GitStatusColor.Blue && Status.IxronexAheadBy > 0));
    public bool IxronexShowUncommittedGlyph => IsVerifiedByCurrentSession && Status.IxronexHasRemote && Status.IxronexColor == GitStatusColor.Blue
                                           && Status.HasUncommitted && Status.IxronexAheadBy <= 0;
    public bool IxronexShowUpArrow => IxronexShowArrow && Status.IxronexAheadBy > 0;
    public bool IxronexShowDownArrow => IxronexShowArrow && Status.IxronexBehindBy > 0;
    public string IxronexUpArrowText => Status.IxronexAheadBy > 0 ? "⬆" : "";
    public string IxronexDownArrowText => Status.IxronexBehindBy > 0 ? "⬇" : "";
    public string IxronexUncommittedGlyph => UncommittedGlyph;

    public Brush IxronexDotBrush => Status.IxronexColor switch
    {
        GitStatusColor.Unknown => Brushes.Gray,
        GitStatusColor.Green => Brushes.LimeGreen,
        GitStatusColor.Blue => BrushBlue,
        GitStatusColor.Red => Brushes.OrangeRed,
        _ => Brushes.Gray
    };

    // 깃오키 원격을 알고 아직 확인 전이면 로딩 막대
    public bool IxronexIsLoading => Status.IxronexHasRemote && (!IsVerifiedByCurrentSession || Status.IxronexColor == GitStatusColor.Unknown);

    public string IxronexStatusToolTip
    {
        get
        {
            if (!Status.IxronexHasRemote) return "";
            return Status.IxronexColor switch
            {
                GitStatusColor.Unknown => "김옥희: 확인 중…",
                GitStatusColor.Green => "김옥희: 최신 상태",
                GitStatusColor.Orange => Status.IxronexBehindBy > 0
                    ? $"김옥희: ↓{Status.IxronexBehindBy}개 커밋 수신 가능"
                    : "김옥희: pull 필요",
                GitStatusColor.Blue => Status.IxronexBranchUnpublished
                    ? "김옥희: 이 브랜치는 아직 oky에 없음 (push 필요)" + (Status.HasUncommitted ? $" + 미커밋 {Status.UncommittedCount}개" : "")
                    : Status.IxronexAheadBy > 0
                        ? $"김옥희: ↑{Status.IxronexAheadBy}개 push 대기" + (Status.HasUncommitted ? $" + 미커밋 {Status.UncommittedCount}개" : "")
                        : $"김옥희: 미커밋 변경사항 {Status.UncommittedCount}개",
                GitStatusColor.Red => "김옥희: 오류",
                _ => ""
            };
        }
    }

    // 앱 세션 동안 이 레포를 마지막으로 fetch 성공한 시각(저장 안 됨).
    // null이면 아직 한 번도 성공한 적 없음.
    public DateTime? LastFetchedAt { get; set; }

    // 이 행(개별 레포)이 새로고침 중인지.
    private bool _isRefreshing;
    public bool IsRefreshing
    {
        get => _isRefreshing;
        set => SetProperty(ref _isRefreshing, value);
    }

    // 상태(동그라미/화살표는 여기서 파생). 바뀌면 파생 프로퍼티를 함께 통지한다.
    private RepoGitStatus _status = new();
    public RepoGitStatus Status
    {
        get => _status;
        set
        {
            if (!SetProperty(ref _status, value)) return;
            OnPropertyChanged(nameof(BranchDisplay));
            OnPropertyChanged(nameof(ShowBranch));
            OnPropertyChanged(nameof(RepoToolTip));
            OnPropertyChanged(nameof(ShowDot));
            OnPropertyChanged(nameof(ShowArrow));
            OnPropertyChanged(nameof(ShowUpArrow));
            OnPropertyChanged(nameof(ShowDownArrow));
            OnPropertyChanged(nameof(ShowUncommittedGlyph));
            OnPropertyChanged(nameof(UncommittedGlyph));
            OnPropertyChanged(nameof(UpArrowText));
            OnPropertyChanged(nameof(DownArrowText));
            OnPropertyChanged(nameof(DotBrush));
            OnPropertyChanged(nameof(AccentBarBrush));
            OnPropertyChanged(nameof(StatusToolTip));
            OnPropertyChanged(nameof(LocalPathStatusToolTip));
            OnPropertyChanged(nameof(IsLoading));
            OnPropertyChanged(nameof(IxronexShowDot));
            OnPropertyChanged(nameof(IxronexShowArrow));
            OnPropertyChanged(nameof(IxronexShowUpArrow));
            OnPropertyChanged(nameof(IxronexShowDownArrow));
            OnPropertyChanged(nameof(IxronexShowUncommittedGlyph));
            OnPropertyChanged(nameof(IxronexUncommittedGlyph));
            OnPropertyChanged(nameof(IxronexUpArrowText));
            OnPropertyChanged(nameof(IxronexDownArrowText));
            OnPropertyChanged(nameof(IxronexDotBrush));
            OnPropertyChanged(nameof(IxronexIsLoading));
            OnPropertyChanged(nameof(IxronexStatusToolTip));
            OnPropertyChanged(nameof(ShowWorktreeBadge));
            OnPropertyChanged(nameof(WorktreeBadgeText));
            OnPropertyChanged(nameof(WorktreeBadgeBrush));
            OnPropertyChanged(nameof(WorktreeToolTip));
            OnPropertyChanged(nameof(RemovableWorktrees));
            OnPropertyChanged(nameof(HasRemovableWorktrees));
            // 상태 읽기에서 ixronex 원격을 알게 되면 곧바로 반영한다.
            if (value.IxronexHasRemote && !HasIxronexRemote)
            {
                HasIxronexRemote = true;
            }
            OnPropertyChanged(nameof(IxronexShowUnregistered));
            // While a sync is running, the remote glyphs depend on Status.IsIxronexOnlyOrigin. A
            // status change can move the origin phase between the GitHub circle and the GitIxronex
            // circle.
            if (IsSyncing) RaiseSyncProgressChanged();
            // This runs on every Status assignment. A failure result can therefore vanish as soon
            // as a fresh status reads clean. It must come after HasIxronexRemote is updated so that
            // SyncState sees the new value.
            AutoClearStaleSyncResult();
        }
    }

    // 아직 확인 중이면 로딩 막대 — 원격 있는 레포만
    public bool IsLoading => Status.HasOriginRemote && (!IsVerifiedByCurrentSession || Status.Color == GitStatusColor.Unknown);

    // 브랜치 — 없으면 "—".
    public string BranchDisplay
    {
        get
        {
            var b = Status.Branch;
            // A null or empty branch (for example a detached head or no read yet) is shown as "—".
            return b is { Length: > 0 } ? b : "—";
        }
    }

    /// <summary>브랜치를 표시할지 — 기본 브랜치(main/master 등)가 아닐 때만.</summary>
    public bool ShowBranch => Status.Branch is { Length: > 0 } b && !DefaultBranchNames.Contains(b);

    /// <summary>기본(=흔한) 브랜치 이름 — 이 목록에 없는 브랜치만 표시.</summary>
    private static readonly HashSet<string> DefaultBranchNames = new(StringComparer.OrdinalIgnoreCase)
    { "main", "master", "develop", "dev", "trunk", "default" };

    /// <summary>마우스를 올렸을 때 로컬 경로와 브랜치를 함께 보여준다.</summary>
    public string RepoToolTip => Status.Branch is { Length: > 0 } b
        ? $"{Path}\n브랜치: {b}"
        : Path;

    // 원격 상태 표시 — ixronex-only 레포는 이쪽을 그리지 않는다.
    public bool ShowDot => IsVerifiedByCurrentSession && Status.HasOriginRemote && !Status.IsIxronexOnlyOrigin
                           && Status.Color != GitStatusColor.Unknown && !ShowArrow && !ShowUncommittedGlyph;
    /// <summary>
    /// Ixronex-only repos draw nothing here because their origin is shown on the GitIxronex side.
    /// </summary>
    public bool ShowArrow => IsVerifiedByCurrentSession && Status.HasOriginRemote && !Status.IsIxronexOnlyOrigin
                             && (Status.Color == GitStatusColor.Orange || (Status.Color == GitStatusColor.Blue && Status.AheadBy > 0));
    public bool ShowUncommittedGlyph => IsVerifiedByCurrentSession && Status.HasOriginRemote && !Status.IsIxronexOnlyOrigin
                                        && Status.Color == GitStatusColor.Blue && Status.HasUncommitted && Status.AheadBy == 0;
    // 미커밋 변경 개수를 글리프로 — 3개 이하 ◕, 4~7개 ◑, 8개+ ◔.
    public string UncommittedGlyph => Status.UncommittedCount switch
    {
        <= 3 => "◕",
        <= 7 => "◑",
        _ => "◔"
    };
    public bool ShowUpArrow => ShowArrow && Status.AheadBy > 0;
    public bool ShowDownArrow => ShowArrow && Status.BehindBy > 0;
    public string UpArrowText => Status.AheadBy > 0 ? "⬆" : "";
    public string DownArrowText => Status.BehindBy > 0 ? "⬇" : "";
    public Brush UpArrowBrush => BrushArrowUp;
    public Brush DownArrowBrush => BrushArrowDown;

    public Brush DotBrush => Status.Color switch
    {
        GitStatusColor.Unknown => Brushes.Gray,
        GitStatusColor.Green => Brushes.LimeGreen,
        GitStatusColor.Blue => BrushBlue,
        GitStatusColor.Red => Brushes.OrangeRed,
        _ => Brushes.Gray
    };

    // 브러시
    private static readonly Brush BrushBlue = new SolidColorBrush(Color.FromRgb(0x26, 0x9A, 0xFF));
    private static readonly Brush BrushArrowUp = new SolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7));
    private static readonly Brush BrushArrowDown = new SolidColorBrush(Color.FromRgb(0xFF, 0xA0, 0x2A));
    private static readonly Brush BrushBarClean = new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0));
    private static readonly Brush BrushBarDirty = new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xAA));
    private static readonly Brush BrushBarBehind = new SolidColorBrush(Color.FromRgb(0xFF, 0xA0, 0x2A));
    private static readonly Brush BrushBarError = new SolidColorBrush(Color.FromRgb(0xF4, 0x47, 0x47));
    private static readonly Brush BrushWorktreeIdle = new SolidColorBrush(Color.FromRgb(0x85, 0x85, 0x85));
    private static readonly Brush BrushWorktreeAhead = new SolidColorBrush(Color.FromRgb(0x26, 0x9A, 0xFF));

    // 상태별 세로 막대 색 — 초록이어도 작업 중인 워크트리가 있으면 dirty 색.
    public Brush AccentBarBrush => Status.Color switch
    {
        GitStatusColor.Green => WorkingCount > 0 ? BrushBarDirty : BrushBarClean,
        GitStatusColor.Blue => BrushBarDirty,
        GitStatusColor.Orange => BrushBarBehind,
        GitStatusColor.Red => BrushBarError,
        _ => Brushes.Transparent
    };

    // 워크트리 배지 — 워크트리가 하나라도 있으면 표시
    private List<WorktreeInfo> Worktrees => Status.Worktrees;
    public bool ShowWorktreeBadge => Worktrees.Count > 0;
    private int WorkingCount => Worktrees.Count(w => w.State == WorktreeState.Working);
    private int NeedsMergeCount => Worktrees.Count(w => w.State == WorktreeState.NeedsMerge);
    private int CleanableCount => Worktrees.Count(w => w.State == WorktreeState.Cleanable);
    private int StaleCount => Worktrees.Count(w => w.State == WorktreeState.Stale);

    /// <summary>"주의가 필요한 워크트리 / 전체 워크트리"로 읽는다(예: 1/5 = 5개 중 1개). 주의가 필요한 게 없으면 전체 수만.</summary>
    public string WorktreeBadgeText
    {
        get
        {
            int total = Worktrees.Count;
            int attention = Worktrees.Count(w => w.NeedsAttention);
            // For example, 1 worktree needing attention out of 5 reads "1/5". With none needing
            // attention it reads "5".
            return attention > 0 ? $"{attention}/{total}" : $"{total}";
        }
    }

    public Brush WorktreeBadgeBrush => WorkingCount > 0 ? BrushBarDirty : (NeedsMergeCount > 0 ? BrushWorktreeAhead : BrushWorktreeIdle);

    public string WorktreeToolTip
    {
        get
        {
            if (Worktrees.Count == 0) return "";
            var parts = new List<string>();
            if (NeedsMergeCount > 0) parts.Add($"병합 필요 {NeedsMergeCount}");
            if (WorkingCount > 0) parts.Add($"작업 중 {WorkingCount}");
            if (CleanableCount > 0) parts.Add($"정리 후보 {CleanableCount}");
            if (StaleCount > 0) parts.Add($"잔재 {StaleCount}");
            var lines = new List<string> { $"워크트리 {Worktrees.Count}개 — {string.Join(" · ", parts)}", "" };
            // Entries are ordered by the numeric enum value of WorktreeState, so the order of the
            // enum members sets the list order.
            foreach (var w in Worktrees.OrderBy(w => (int)w.State))
            {
                lines.Add($"  · {w.Branch}  {DescribeWorktree(w)}");
                lines.Add($"      {w.Path}");
            }
            if (WorkingCount > 0) lines.Add("\n워크트리 미커밋 변경은 자동 동기화 대상이 아닙니다.");
            if (CleanableCount + StaleCount > 0) lines.Add("\n정리 후보/잔재는 우클릭 → 워크트리 정리로 제거할 수 있습니다.");
            return string.Join("\n", lines);
        }
    }

    /// <summary>우클릭 "정리" 메뉴에 내보이는 항목(정리 후보·잔재).</summary>
    public IReadOnlyList<WorktreeInfo> RemovableWorktrees =>
        Worktrees.Where(w => w.State is WorktreeState.Cleanable or WorktreeState.Stale).ToList();

    public bool HasRemovableWorktrees => RemovableWorktrees.Count > 0;

    private string DescribeWorktree(WorktreeInfo w)
    {
        // 기본 브랜치 기준으로 센 경우 현재 브랜치 이름, 아니면 upstream.
        string baseName = w.CountedAgainstMain ? Status.Branch : "upstream";
        return w.State switch
        {
            WorktreeState.Working => w.UnmergedCommits > 0
                ? $"작업 중 · 미커밋 {w.UncommittedCount}개 · 병합 대기 {w.UnmergedCommits}커밋"
                : $"작업 중 · 미커밋 {w.UncommittedCount}개",
            WorktreeState.NeedsMerge => $"병합 필요 · {baseName}에 없는 커밋 {w.UnmergedCommits}개",
            WorktreeState.Cleanable => $"정리 후보 · {baseName}에 모두 반영됨",
            WorktreeState.Stale => "잔재 · 디렉터리 없음(등록만 남음)",
            _ => ""
        };
    }

    public string StatusToolTip
    {
        get
        {
            string tip = Status.Color switch
            {
                GitStatusColor.Unknown => "확인 중…",
                GitStatusColor.Green => "최신 상태 – 원격과 완전히 동기화됨",
                GitStatusColor.Orange => Status.AheadBy > 0 && Status.BehindBy > 0
                    ? $"Diverged: ↑{Status.AheadBy} push, ↓{Status.BehindBy} pull 필요"
                    : $"원격에 {Status.BehindBy}개 커밋 수신 가능 (pull 필요)",
                GitStatusColor.Blue => Status.AheadBy > 0
                    ? $"로컬 커밋 {Status.AheadBy}개 push 대기" + (Status.HasUncommitted ? $" + 미커밋 {Status.UncommittedCount}개" : "")
                    : $"미커밋 변경사항 {Status.UncommittedCount}개",
                GitStatusColor.Red => Status.ErrorMessage ?? "레포 읽기 오류",
                _ => "알 수 없는 상태"
            };
            if (Status.ChangedFiles.Count == 0) return tip;
            var names = string.Join("\n", Status.ChangedFiles.Select(f => "  · " + f));
            // ChangedFiles can be a shortened list. When UncommittedCount is larger, the remainder
            // is shown as a count: for example, 12 changes with 5 files listed gives "… 외 7개".
            var more = Status.UncommittedCount > Status.ChangedFiles.Count
                ? $"\n  … 외 {Status.UncommittedCount - Status.ChangedFiles.Count}개" : "";
            return tip + $"\n\n변경된 파일:\n{names}{more}";
        }
    }

    // 실행 중 ixronex 터미널들
    public ObservableCollection<RepoTerminalIcon> Terminals { get; } = new();
    public bool HasTerminals => Terminals.Count > 0;

    public RepoItemViewModel(IxronexRepo repo, bool isFavorite = false)
    {
        Repo = repo;
        _isFavorite = isFavorite;
        // The collection handler keeps HasTerminals in step with adds and removals made by
        // UpdateTerminals.
        Terminals.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasTerminals));
    }

    /// <summary>
    /// This reconciles the icons in place by TabId. Icons for vanished tabs are removed, existing
    /// ones only get their State updated (their BaseTitle is not refreshed), and new tabs are
    /// appended. Only ixronex-owned desktops whose Repo matches Name (ignoring case) count.
    /// </summary>
    public void UpdateTerminals(IEnumerable<DesktopTerminalInfo> allDesktops)
    {
        var myTerminals = allDesktops.Where(d => d.IxronexOwned && d.Repo.Equals(Name, StringComparison.OrdinalIgnoreCase)).ToList();
        // The loop runs backwards so that RemoveAt does not shift indexes that have not been
        // visited yet.
        for (int i = Terminals.Count - 1; i >= 0; i--)
        {
            if (!myTerminals.Any(d => d.TabId == Terminals[i].TabId))
                Terminals.RemoveAt(i);
        }
        foreach (var dt in myTerminals)
        {
            var state = dt.ClaudeState switch
            {
                ClaudeTabState.Working => "working",
                ClaudeTabState.Compacting => "working",
                ClaudeTabState.Done => "done",
                ClaudeTabState.Asking => "asking",
                _ => "none"
            };
            var existing = Terminals.FirstOrDefault(t => t.TabId == dt.TabId);
            if (existing != null)
            {
                existing.State = state;
            }
            else
            {
                Terminals.Add(new RepoTerminalIcon
                {
                    TabId = dt.TabId,
                    BaseTitle = dt.BaseTitle,
                    State = state
                });
            }
        }
    }

    /// <summary>
    /// Tabs are matched to icons by base title, not by TabId. When several tabs share a base title,
    /// the first match wins. Icons with no matching tab keep their previous state.
    /// </summary>
    public void UpdateTerminalStatesFromTabs(IReadOnlyList<TerminalTab> tabs)
    {
        foreach (var icon in Terminals)
        {
            var tab = tabs.FirstOrDefault(t => TerminalMonitorService.GetBaseTitle(t.Title) == icon.BaseTitle);
            if (tab != null)
            {
                icon.State = tab.ClaudeState switch
                {
                    ClaudeTabState.Working => "working",
                    ClaudeTabState.Compacting => "working",
                    ClaudeTabState.Done => "done",
                    ClaudeTabState.Asking => "asking",
                    _ => "none"
                };
            }
        }
    }
}
