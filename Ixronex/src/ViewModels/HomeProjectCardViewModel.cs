/*
 * Wraps a project as a home-screen card: names, icons and repo count are read straight through
 * from the project, while branch, today's commit count and the recency dot are filled in by
 * RefreshStatsAsync. That method reads the Git data off the UI thread, then applies it through the
 * application dispatcher so that bound controls are updated on their own thread. Cards are
 * collected under a name by HomeProjectGroupViewModel.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

public class HomeProjectCardViewModel : BaseViewModel
{
    private string _currentBranch = "";
    private int _todayCommitCount;
    /// <summary>
    /// Same colour as the third, oldest tier in RefreshStatsAsync, so an unrefreshed card looks
    /// like a stale one.
    /// </summary>
    private System.Windows.Media.Brush _statusDotBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55));
    private System.TimeSpan _todayTime;

    public IxronexProject Project { get; }
    public string Name => Project.Name;
    public string Icon => Project.Icon;
    public bool ShowEmojiIcon => Project.ShowEmojiIcon;
    public bool ShowAutoIcon => Project.ShowAutoIcon;
    public string? AutoIconPath => Project.AutoIconPath;
    public string AccentColor => Project.AccentColor;
    public int RepoCount => Project.RepoPaths.Count;
    public bool NeedsLocalSetup => Project.IsLocallyMissing;
    public string LocalSetupText => NeedsLocalSetup ? "이 PC에서 레포 설정 필요" : "";

    public string CurrentBranch
    {
        get => _currentBranch;
        private set => SetProperty(ref _currentBranch, value);
    }

    public int TodayCommitCount
    {
        get => _todayCommitCount;
        private set
        {
            if (SetProperty(ref _todayCommitCount, value))
                OnPropertyChanged(nameof(TodayCommitDisplay));
        }
    }

    /// <summary>
    /// Zero commits show nothing; 5 commits show "5c".
    /// </summary>
    public string TodayCommitDisplay => _todayCommitCount > 0 ? $"{_todayCommitCount}c" : "";

    public System.Windows.Media.Brush StatusDotBrush
    {
        get => _statusDotBrush;
        private set => SetProperty(ref _statusDotBrush, value);
    }

    public System.TimeSpan TodayTime
    {
        get => _todayTime;
        // Unlike the other setters this one has no equality check, so every assignment raises both
        // notifications.
        set
        {
            _todayTime = value;
            OnPropertyChanged(nameof(TodayTime));
            OnPropertyChanged(nameof(TodayTimeDisplay));
        }
    }

    public string TodayTimeDisplay => ProjectTimeTrackerService.FormatTime(_todayTime);

    public HomeProjectCardViewModel(IxronexProject project)
    {
        Project = project;
    }

    public async Task RefreshStatsAsync()
    {
        // The primary path wins; with none set, the first listed path is used.
        var repoPath = Project.PrimaryRepoPath ?? Project.RepoPaths.FirstOrDefault();
        // With no usable path or a missing directory the method returns early, leaving branch,
        // count and dot at their previous values.
        if (string.IsNullOrEmpty(repoPath) || !Directory.Exists(repoPath)) return;

        // The three Git reads run one after another on the thread pool, each awaited before the
        // next starts.
        var branch = await Task.Run(() => GitService.GetCurrentBranch(repoPath));
        var commits = await Task.Run(() => GitService.GetTodayCommitCount(repoPath));
        var lastCommit = await Task.Run(() => GitService.GetLastCommitDateUtc(repoPath));

        // Invoke blocks until the UI thread applies the values; with no current Application
        // nothing is updated.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            CurrentBranch = branch;
            TodayCommitCount = commits;
            var age = System.DateTime.UtcNow - lastCommit;
            // Under 1 day since the last commit gives the first colour, under 3 days the second,
            // otherwise the default; e.g. 2 days old picks the second.
            StatusDotBrush = age < System.TimeSpan.FromDays(1)
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4E, 0xC9, 0x70))
                : age < System.TimeSpan.FromDays(3)
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xCC, 0x00))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55));
        });
    }
}

/// <summary>
/// Holds a named group of cards; Name is fixed at construction and only the collection reports
/// changes.
/// </summary>
public class HomeProjectGroupViewModel
{
    public string Name { get; }
    public ObservableCollection<HomeProjectCardViewModel> Projects { get; } = [];

    public HomeProjectGroupViewModel(string name) => Name = name;
}
