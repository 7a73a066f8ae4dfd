/*
 * Presents one terminal session's recorded history in a window: header text derived from the
 * session record, a list of runs shown newest first, a timeline of run and idle segments, and a
 * per-session note. The constructor builds the timeline, then the run list, then loads the note,
 * keyed by the base of the last title. The refresh command swaps in a fresh record looked up by
 * tab id, rebuilds both views and raises change notices for the header values that depend on the
 * record. The timeline is published through TimelineSegments plus the TimelineChanged event rather
 * than through property notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

public class TerminalHistoryWindowViewModel : BaseViewModel
{
    /// <summary>
    /// The refresh command replaces this record, so every header property reads through this field
    /// instead of caching values.
    /// </summary>
    private TerminalSessionHistory    _history;   // 갱신 가능
    private readonly TerminalSessionHistoryService _historySvc;
    private readonly TerminalMemoService? _memoSvc;
    /// <summary>
    /// Computed once from the constructor's record; refresh does not recompute it, so the note
    /// stays on the same key even if the last title later changes.
    /// </summary>
    private readonly string _sessionKey;
    private TerminalRunViewModel? _selectedRun;

    // ── Header ────────────────────────────────────────────────────────────────

    public string TabId       => _history.TabId;
    public string LastState   => _history.LastState;
    public string LastTitle   => TerminalMonitorService.GetBaseTitle(_history.LastTitle);
    public string DesktopName => _history.DesktopName;
    /// <summary>
    /// Trailing separators are trimmed first because GetFileName returns an empty string for a path
    /// ending in a separator. For example, "C:\src\ixronex\" gives "ixronex".
    /// </summary>
    public string RepoName    => !string.IsNullOrEmpty(_history.Repo)
                                    ? Path.GetFileName(_history.Repo.TrimEnd('\\', '/'))
                                    : "(없음)";
    /// <summary>
    /// Compacting shares the working glyph, and any unlisted state falls to the dot.
    /// </summary>
    public string StateGlyph => LastState switch
    {
        "working" or "compacting" => "⚙",
        "done"                   => "✓",
        "asking"                 => "⏸",
        _                        => "·",
    };

    /// <summary>
    /// A new brush is created on every read; the state cases match StateGlyph.
    /// </summary>
    public System.Windows.Media.Brush StateBrush => LastState switch
    {
        "working" or "compacting" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xA5, 0x00)),
        "done"                   => new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4E, 0xC9, 0xB0)),
        "asking"                 => new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCE, 0x91, 0x78)),
        _                        => new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55)),
    };

    public string RunCountDisplay => $"Runs {_history.Runs.Count}";

    public string CreatedDisplay
    {
        get
        {
            // Measured against the current time, so the text only moves forward when something
            // re-reads it, such as the refresh command's notification.
            var ago = DateTime.UtcNow - _history.CreatedAtUtc;
            if (ago.TotalMinutes < 1) return "방금 시작";
            // For example, 90 seconds gives 1.5 minutes and "1분 전 시작"; 25 hours falls through to
            // the local month-day date.
            if (ago.TotalMinutes < 60) return $"{(int)ago.TotalMinutes}분 전 시작";
            if (ago.TotalHours < 24) return $"{(int)ago.TotalHours}시간 전 시작";
            return $"{_history.CreatedAtUtc.ToLocalTime():MM-dd} 시작";
        }
    }

    public string TotalWorkDisplay
    {
        get
        {
            // Only finished runs count, so a run still in progress adds nothing to the total.
            var totalMin = _history.Runs
                .Where(r => r.EndedAtUtc.HasValue)
                .Sum(r => (r.EndedAtUtc!.Value - r.StartedAtUtc).TotalMinutes);
            // Returns an empty string under one minute, which includes the case where no run has
            // ended.
            if (totalMin < 1) return "";
            if (totalMin < 60) return $"{(int)totalMin}m 작업";
            // For example, 135.4 minutes gives 2 hours and 15.4 minutes, shown as "2h 15m 작업" with
            // the minutes padded to two digits.
            return $"{(int)(totalMin / 60)}h {(int)(totalMin % 60):D2}m 작업";
        }
    }

    // ── Timeline ──────────────────────────────────────────────────────────────

    public IReadOnlyList<TimelineSegment> TimelineSegments { get; private set; } = Array.Empty<TimelineSegment>();
    public DateTime TimelineStart { get; private set; }
    public DateTime TimelineEnd   { get; private set; }

    /// <summary>
    /// Raised at the end of BuildTimeline, but not on its early return when the creation time is
    /// unset.
    /// </summary>
    public event Action? TimelineChanged;

    /// <summary>
    /// Matches on the Index given in LoadRuns; an index with no matching run leaves the selection
    /// unchanged.
    /// </summary>
    public void SelectRunByIndex(int index)
    {
        var vm = Runs.FirstOrDefault(r => r.Index == index);
        if (vm != null) SelectedRun = vm;
    }

    // ── Runs ──────────────────────────────────────────────────────────────────

    public ObservableCollection<TerminalRunViewModel> Runs { get; } = new();

    public TerminalRunViewModel? SelectedRun
    {
        get => _selectedRun;
        set => SetProperty(ref _selectedRun, value);
    }

    // ── NoteText ──────────────────────────────────────────────────────────────

    private string _noteText = "";
    public string NoteText
    {
        get => _noteText;
        // Saves to the memo service only when the text actually changes; without a memo service
        // the note lives only in this object.
        set { if (SetProperty(ref _noteText, value)) _memoSvc?.SetNote(_sessionKey, value); }
    }

    public RelayCommand CopyRunDetailCommand { get; }
    public RelayCommand RefreshCommand       { get; }

    // ── Ctor ─────────────────────────────────────────────────────────────────

    public TerminalHistoryWindowViewModel(
        TerminalSessionHistory history,
        TerminalSessionHistoryService historySvc,
        TerminalMemoService? memoSvc = null)
    {
        _history    = history;
        _historySvc = historySvc;
        _memoSvc    = memoSvc;
        _sessionKey = TerminalMonitorService.GetBaseTitle(history.LastTitle);

        BuildTimeline();
        LoadRuns();
        // Written to the field directly so loading the stored note does not pass through the
        // setter and save it straight back.
        _noteText = memoSvc?.GetNote(_sessionKey) ?? "";

        CopyRunDetailCommand = new RelayCommand(_ =>
        {
            // With no run selected the command does nothing and the clipboard is untouched.
            if (_selectedRun == null) return;
            var sb = new StringBuilder();
            sb.AppendLine($"[Run {_selectedRun.Index}]  {_selectedRun.StartTimeDisplay}–{_selectedRun.EndTimeDisplay}  {_selectedRun.DurationDisplay}  [{_selectedRun.EndReasonDisplay}]");
            sb.AppendLine($"시작: {_selectedRun.StartTitleFull}");
            // The end line and the command and tail sections are added only when the run has that
            // data.
            if (!string.IsNullOrEmpty(_selectedRun.EndTitleFull))
                sb.AppendLine($"종료: {_selectedRun.EndTitleFull}");
            if (_selectedRun.HasCommands)
            {
                sb.AppendLine("── 주입 명령 ────────");
                foreach (var cmd in _selectedRun.CapturedCommands)
                    sb.AppendLine($"  {cmd}");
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
            // If the tab is no longer found, the old record is kept and still rebuilt, which moves
            // the timeline's open end to the current time.
            var updated = _historySvc.GetByTabId(_history.TabId);
            if (updated != null) _history = updated;
            BuildTimeline();
            LoadRuns();
            // TabId, DesktopName and RepoName are not re-notified, so views keep their earlier
            // values for those.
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
        // The id is kept because the run view models are rebuilt below and selection must be found
        // again by id.
        var prevId = _selectedRun?.Run.Id;
        Runs.Clear();
        var runs = _history.Runs;
        // Walks backwards so the last stored run is listed first while each keeps its stored
        // position plus one, e.g. three runs appear as 3, 2, 1.
        for (var i = runs.Count - 1; i >= 0; i--)
            Runs.Add(new TerminalRunViewModel(runs[i], i + 1));
        // 이전 선택 run을 유지, 없으면 최신 run 선택
        SelectedRun = prevId != null
            ? Runs.FirstOrDefault(r => r.Run.Id == prevId) ?? Runs.FirstOrDefault()
            : Runs.FirstOrDefault();
    }

    private void BuildTimeline()
    {
        var now = DateTime.UtcNow;
        var segments = new List<TimelineSegment>();

        // Sorted by start so each gap is measured between neighbours in time.
        var sorted = _history.Runs.OrderBy(r => r.StartedAtUtc).ToList();
        var sessionStart = _history.CreatedAtUtc;
        // An unset creation time gives an empty timeline and leaves TimelineStart and TimelineEnd
        // as they were.
        if (sessionStart == default) { TimelineSegments = Array.Empty<TimelineSegment>(); return; }

        for (var i = 0; i < sorted.Count; i++)
        {
            var run     = sorted[i];
            // A run with no end is drawn up to now.
            var runEnd  = run.EndedAtUtc ?? now;
            // The first gap opens at session creation; later gaps open at the previous run's end,
            // or now if that run is still open.
            var gapFrom = i == 0 ? sessionStart : (sorted[i - 1].EndedAtUtc ?? now);

            // Created 10:00, run 1 10:05–10:20, run 2 from 10:30 still open, now 10:45: idle
            // 10:00–10:05, run 1, idle 10:20–10:30, run 2 to 10:45.
            if (run.StartedAtUtc > gapFrom)
                segments.Add(new TimelineSegment(gapFrom, run.StartedAtUtc, false, 0));

            segments.Add(new TimelineSegment(run.StartedAtUtc, runEnd, true, i + 1));
        }

        if (sorted.Count > 0)
        {
            var last = sorted[^1].EndedAtUtc ?? now;
            // A trailing idle segment appears only when the latest-starting run has ended before
            // now.
            if (last < now) segments.Add(new TimelineSegment(last, now, false, 0));
        }
        else
        {
            // With no runs the whole session from creation to now is one idle segment.
            segments.Add(new TimelineSegment(sessionStart, now, false, 0));
        }

        TimelineStart    = sessionStart;
        TimelineEnd      = now;
        TimelineSegments = segments;
        TimelineChanged?.Invoke();
    }
}
