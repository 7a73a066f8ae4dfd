/*
 * Presents one Git repository as a list row: the plain repository fields are set once, and changes
 * to State raise notifications for the status text and both brushes that are computed from it.
 * UpdatedDisplay turns the UTC age of UpdatedAt into a short relative label, or a month-day date
 * once the age reaches 30 days.
 */
using System;
using System.Windows.Media;
using Ixronex.Models;

namespace Ixronex.ViewModels;

public class GitIxronexRepoViewModel : BaseViewModel
{
    private RepoWorkState _state;

    public string Name { get; set; } = "";
    public string DefaultBranch { get; set; } = "";
    public bool IsPrivate { get; set; }
    public DateTime UpdatedAt { get; set; }

    public RepoWorkState State
    {
        get => _state;
        set
        {
            // SetProperty reports whether the value changed, and only then are the three computed
            // properties re-raised, since bindings cannot see that they depend on State.
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(StateDisplay));
                OnPropertyChanged(nameof(StateBrush));
                OnPropertyChanged(nameof(DotBrush));
            }
        }
    }

    public string StateDisplay => State switch
    {
        RepoWorkState.Working => "Working",
        RepoWorkState.Syncing => "Syncing",
        RepoWorkState.Error => "Error",
        _ => ""
    };

    /// <summary>
    /// Each read builds a new brush; the states map to the same colours as DotBrush, and only the
    /// fallback for other states differs.
    /// </summary>
    public System.Windows.Media.Brush StateBrush => State switch
    {
        RepoWorkState.Working => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xA5, 0x00)),
        RepoWorkState.Syncing => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x7A, 0xCC)),
        RepoWorkState.Error => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36)),
        _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55))
    };

    public System.Windows.Media.Brush DotBrush => State switch
    {
        RepoWorkState.Working => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xA5, 0x00)),
        RepoWorkState.Syncing => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x7A, 0xCC)),
        RepoWorkState.Error => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36)),
        _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3C, 0x3C, 0x3C))
    };

    public string UpdatedDisplay
    {
        get
        {
            // UpdatedAt is compared with UtcNow, so it must hold a UTC time; a future time gives a
            // negative difference and falls into the first branch.
            var diff = DateTime.UtcNow - UpdatedAt;
            if (diff.TotalMinutes < 1) return "방금";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}분 전";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}시간 전";
            if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}일 전";
            // Whole weeks are truncated, e.g. 20 days gives 20 / 7 = 2.86, shown as 2.
            if (diff.TotalDays < 30) return $"{(int)(diff.TotalDays / 7)}주 전";
            // From 30 days on, only month and day of UpdatedAt are shown, without the year.
            return UpdatedAt.ToString("MM-dd");
        }
    }
}
