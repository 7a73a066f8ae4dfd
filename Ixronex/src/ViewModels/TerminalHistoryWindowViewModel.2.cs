/*
 * Presents one terminal session's history for a window. It exposes display strings derived from a
 * TerminalSessionHistory, a run list in reverse of stored order, and a timeline of run and idle
 * segments. The constructor builds the timeline and runs once and loads the note. RefreshCommand
 * re-fetches the history by tab id, rebuilds both, and re-announces the derived properties. The
 * note stays keyed by the base title computed at construction.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows.Media;
using Ixronex.Helpers;
using Ixronex.Services;

namespace Ixronex.ViewModels;

public class TerminalHistoryWindowViewModel : BaseViewModel
{
    private TerminalSessionHistory _history;
    private readonly TerminalSessionHistoryService _historySvc;
    private readonly TerminalMemoService? _memoSvc;
    private readonly string _sessionKey;
    private string _noteText = "";
    private TerminalRunViewModel? _selectedRun;

    public string TabId => _history.TabId;
    public string LastState => _history.LastState;
    public string LastTitle => TerminalMonitorService.GetBaseTitle(_history.LastTitle);
    public string DesktopName => _history.DesktopName;
    /// <summary>
    /// Trailing separators are trimmed first because Path.GetFileName returns an empty string for a
    /// path ending in one; "C:\src\app\" gives "app".
    /// </summary>
    public string RepoName => string.IsNullOrEmpty(_history.Repo) ? "(없음)" : Path.GetFileName(_history.Repo.TrimEnd('\\', '/'));
    public string StateGlyph => LastState switch { "working" or "compacting" => "⚙", "done" => "✓", "asking" => "⏸", _ => "·" };
    /// <summary>
    /// Any state other than the four listed falls to gray, and each read creates a new brush.
    /// </summary>
    public Brush StateBrush => LastState switch
    {
        "working" or "compacting" => new SolidColorBrush(Color.FromRgb(0xFF, 0xA5, 0x00)),
        "done"                    => new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0)),
        "asking"                  => new SolidColorBrush(Color.FromRgb(0xCE, 0x91, 0x78)),
        _                         => new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
    };

    /// <summary>
    /// Starts empty and stays empty when CreatedAtUtc is unset; the setter raises no change
    /// notification.
    /// </summary>
    public IReadOnlyList<TimelineSegment> TimelineSegments { get; private set; } = Array.Empty<TimelineSegment>();

    /// <summary>
    /// Raised by BuildTimeline after the segments and bounds are replaced, since TimelineSegments
    /// itself is not observable.
    /// </summary>
    public event Action? TimelineChanged;
    public DateTime TimelineStart { get; private set; }
    public DateTime TimelineEnd   { get; private set; }
    public string RunCountDisplay => $"Runs {_history.Runs.Count}";
    public string CreatedDisplay
    {
        get
        {
            // Created 90 minutes ago gives TotalMinutes 90, which is not under 60, and TotalHours
            // 1.5, so the result is "1시간 전 시작"; from 24 hours on, the local month and day are
            // shown.
            var age = DateTime.UtcNow - _history.CreatedAtUtc;
            if (age.TotalMinutes < 1)  return "방금 시작";
            if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes}분 전 시작";
            if (age.TotalHours   < 24) return $"{(int)age.TotalHours}시간 전 시작";
            return $"{_history.CreatedAtUtc.ToLocalTime():MM-dd} 시작";
        }
    }
    public string TotalWorkDisplay
    {
        get
        {
            // Only finished runs count. Runs of 45 and 50 minutes give 95, shown as "1h 35m 작업"; a
            // total under one minute shows nothing.
            var totalMin = _history.Runs.Where(r => r.EndedAtUtc != null).Sum(r => (r.EndedAtUtc!.Value - r.StartedAtUtc).TotalMinutes);
            if (totalMin < 1) return "";
            if (totalMin < 60) return $"{(int)totalMin}m 작업";
            return $"{(int)(totalMin / 60)}h {(int)(totalMin % 60):D2}m 작업";
        }
    }

    public ObservableCollection<TerminalRunViewModel> Runs { get; } = new();

    public void SelectRunByIndex(int index)
    {
        // Matches on Index, the 1-based position in the stored run order; an unknown index leaves
        // the selection unchanged.
        var run = Runs.FirstOrDefault(r => r.Index == index);
        if (run != null) SelectedRun = run;
    }
    public TerminalRunViewModel? SelectedRun
    {
        get => _selectedRun;
        set => SetProperty(ref _selectedRun, value);
    }

    public string NoteText
    {
        get => _noteText;
        // The memo service is written only when the value actually changes.
        set { if (SetProperty(ref _noteText, value)) _memoSvc?.SetNote(_sessionKey, value); }
    }

    public RelayCommand CopyRunDetailCommand { get; }
    public RelayCommand RefreshCommand { get; }

    public TerminalHistoryWindowViewModel(
        TerminalSessionHistory history,
        TerminalSessionHistoryService historySvc,
        TerminalMemoService? memoSvc = null)
    {
        _history    = history;
        _historySvc = historySvc;
        _memoSvc    = memoSvc;
        // Computed once, so a later refresh that changes the title does not move the note to a new
        // key.
        _sessionKey = TerminalMonitorService.GetBaseTitle(history.LastTitle);
        BuildTimeline();
        LoadRuns();
        // Assigning the field skips the setter, so loading the note does not write it back.
        _noteText = memoSvc?.GetNote(_sessionKey) ?? "";

        CopyRunDetailCommand = new RelayCommand(_ =>
        {
            if (_selectedRun == null) return;
            var sb = new StringBuilder();
            sb.AppendLine($"[Run {_selectedRun.Index}]  {_selectedRun.StartTimeDisplay}–{_selectedRun.EndTimeDisplay}  {_selectedRun.DurationDisplay}  [{_selectedRun.EndReasonDisplay}]");
            sb.AppendLine($"시작: {_selectedRun.StartTitleFull}");
            if (!string.IsNullOrEmpty(_selectedRun.EndTitleFull)) sb.AppendLine($"종료: {_selectedRun.EndTitleFull}");
            if (_selectedRun.HasCommands)
            {
                sb.AppendLine("── 주입 명령 ────────");
                foreach (var c in _selectedRun.CapturedCommands) sb.AppendLine($"  {c}");
            }
            if (_selectedRun.HasTail)
            {
                sb.AppendLine("── Tail ─────────────");
                sb.Append(_selectedRun.Tail500);
            }
            System.Windows.Clipboard.SetText(sb.ToString());
        });

        RefreshCommand = new RelayCommand(_ =>
        {
            // When the tab is not found, the old history is kept, but the timeline is still
            // rebuilt against the current time.
            var updated = _historySvc.GetByTabId(_history.TabId);
            if (updated != null) _history = updated;
            BuildTimeline();
            LoadRuns();
            // The timeline rebuild is signalled separately through TimelineChanged.
            OnPropertyChanged(nameof(LastState));
            OnPropertyChanged(nameof(LastTitle));
            OnPropertyChanged(nameof(StateGlyph));
            OnPropertyChanged(nameof(StateBrush));
            OnPropertyChanged(nameof(RunCountDisplay));
            OnPropertyChanged(nameof(TotalWorkDisplay));
            OnPropertyChanged(nameof(CreatedDisplay));
        });
    }

    private void LoadRuns()
    {
        // Remembers the selected run's Id so the selection survives the rebuild. If that run is
        // gone, the first entry is selected.
        var prevId = _selectedRun?.Run.Id;
        Runs.Clear();
        var sorted = _history.Runs;
        // Walks backwards while labelling each run with its stored position; three runs appear as
        // 3, 2, 1.
        for (int i = sorted.Count - 1; i >= 0; i--)
            Runs.Add(new TerminalRunViewModel(sorted[i], i + 1));
        SelectedRun = prevId == null
            ? Runs.FirstOrDefault()
            : Runs.FirstOrDefault(r => r.Run.Id == prevId) ?? Runs.FirstOrDefault();
    }

    private void BuildTimeline()
    {
        var now = DateTime.UtcNow;
        var segs = new List<TimelineSegment>();
        // Sorted by start time, so RunIndex here can differ from the labels in LoadRuns if the
        // stored order is not chronological.
        var sortedRuns = _history.Runs.OrderBy(r => r.StartedAtUtc).ToList();
        var timelineStart = _history.CreatedAtUtc;
        // An unset creation time clears the segments without touching the bounds or raising
        // TimelineChanged.
        if (timelineStart == default) { TimelineSegments = Array.Empty<TimelineSegment>(); return; }

        for (int i = 0; i < sortedRuns.Count; i++)
        {
            var r        = sortedRuns[i];
            var runEnd   = r.EndedAtUtc ?? now;
            // An unfinished previous run counts as ending now.
            var prevEnd  = i == 0 ? timelineStart : (sortedRuns[i - 1].EndedAtUtc ?? now);

            // A gap segment is added only for a positive gap, so overlapping runs produce none;
            // RunIndex 0 marks idle.
            if (r.StartedAtUtc > prevEnd)
                segs.Add(new TimelineSegment(prevEnd, r.StartedAtUtc, IsRun: false, RunIndex: 0));
            segs.Add(new TimelineSegment(r.StartedAtUtc, runEnd, IsRun: true, RunIndex: i + 1));
        }
        if (sortedRuns.Count > 0)
        {
            // A last run that ended at 10:00 with now at 10:30 adds idle 10:00–10:30. An open run
            // adds nothing.
            var latestEnd = sortedRuns[sortedRuns.Count - 1].EndedAtUtc ?? now;
            if (latestEnd < now)
                segs.Add(new TimelineSegment(latestEnd, now, IsRun: false, RunIndex: 0));
        }
        else
            segs.Add(new TimelineSegment(timelineStart, now, IsRun: false, RunIndex: 0));

        TimelineStart = timelineStart;
        TimelineEnd   = now;
        TimelineSegments = segs;
        TimelineChanged?.Invoke();
    }
}
