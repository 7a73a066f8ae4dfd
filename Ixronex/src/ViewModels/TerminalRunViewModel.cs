/*
 * Formats one recorded terminal run for a list row. It gives the end reason label and colour,
 * local start and end times, the duration, the age relative to now, and whether tail output or
 * captured commands exist for a detail view.
 */
using System.Windows.Media;
using Ixronex.Services;

namespace Ixronex.ViewModels;

/// <summary>One row in a terminal's runs list — formatting + highlight logic.</summary>
public class TerminalRunViewModel
{
    public TerminalRun Run { get; }
    public int Index { get; }

    public TerminalRunViewModel(TerminalRun run, int index)
    {
        Run = run;
        Index = index;
    }

    /// <summary>
    /// An empty EndReason marks a run still in progress, and unknown reasons are shown as their raw
    /// text.
    /// </summary>
    public string EndReasonDisplay => Run.EndReason switch
    {
        "done" => "Done",
        "asking" => "Asking",
        "closed" => "Closed",
        "interrupted" => "Interrupted",
        "" => "진행중",
        _ => Run.EndReason
    };

    /// <summary>
    /// A new brush is built on every read, and unknown reasons share the grey used for closed.
    /// </summary>
    public Brush EndReasonBrush => Run.EndReason switch
    {
        "done" => new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0)),
        "asking" => new SolidColorBrush(Color.FromRgb(0xCE, 0x91, 0x78)),
        "closed" => new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
        "interrupted" => new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00)),
        "" => new SolidColorBrush(Color.FromRgb(0xFF, 0xA5, 0x00)),
        _ => new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55))
    };

    public string StartTimeDisplay => Run.StartedAtUtc.ToLocalTime().ToString("HH:mm");

    public string EndTimeDisplay => Run.EndedAtUtc?.ToLocalTime().ToString("HH:mm") ?? "–";

    public string DurationDisplay
    {
        get
        {
            // An open run's duration is measured up to now, so it changes each time the property
            // is read.
            var end = Run.EndedAtUtc ?? DateTime.UtcNow;
            var dur = end - Run.StartedAtUtc;
            // For example, 45 s gives "45s", 125 s gives "2m 05s" and 3 h 7 m gives "3h 07m".
            if (dur.TotalSeconds < 60) return $"{(int)dur.TotalSeconds}s";
            if (dur.TotalHours < 1) return $"{(int)dur.TotalMinutes}m {dur.Seconds:D2}s";
            return $"{(int)dur.TotalHours}h {dur.Minutes:D2}m";
        }
    }

    public string RelativeTime
    {
        get
        {
            // Elapsed time since the start is bucketed into just now, minutes, hours and then
            // whole days, each truncated, so 90 minutes shows as 1 hour.
            var ago = DateTime.UtcNow - Run.StartedAtUtc;
            if (ago.TotalSeconds < 60) return "방금";
            if (ago.TotalMinutes < 60) return $"{(int)ago.TotalMinutes}분 전";
            if (ago.TotalHours < 24) return $"{(int)ago.TotalHours}시간 전";
            return $"{(int)ago.TotalDays}일 전";
        }
    }

    public string StartTitleFull => TerminalMonitorService.GetBaseTitle(Run.StartTitle);

    public string EndTitleFull => TerminalMonitorService.GetBaseTitle(Run.EndTitle);

    public string Tail500 => Run.Tail500;
    public bool HasTail => !string.IsNullOrEmpty(Run.Tail500);

    public bool HasCommands => Run.CapturedCommands.Count > 0;

    public bool HasDetail => HasTail || HasCommands;

    public IReadOnlyList<string> CapturedCommands => Run.CapturedCommands;
}
