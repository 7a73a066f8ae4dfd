/*
 * Checks the per-project working-time totals of ProjectTimeTrackerService and the verdicts of
 * InstallPathValidator on where a missing repo may be cloned. Time is counted only over the gap
 * between two consecutive samples in which a project is active, each gap is capped, names match
 * regardless of case, and the totals persist to a JSON file.
 */
using Ixronex.Services;
using Ixronex.Tests.TestSupport;
using Xunit;

namespace Ixronex.Tests;

/// <summary>Home cards' working time and the install destinations of missing repos.</summary>
public class PanelProjectTests
{
    [Fact]
    public void Working_time_counts_only_between_samples_of_an_active_project_capped_per_gap_and_survives_restart()
    {
        var path = Path.Combine(TempGit.NewDir("ixronex-time-"), "project_time.json");
        var tracker = new ProjectTimeTrackerService(path);
        // Noon local time keeps all three samples, which are up to 31 minutes apart, inside today,
        // so GetToday sees them.
        var t0 = DateTime.Today.AddHours(12).ToUniversalTime();

        tracker.Sample(new[] { "Alpha" }, t0);
        tracker.Sample(new[] { "Alpha", "Beta" }, t0.AddSeconds(60));   // Beta only just started
        tracker.Sample(new[] { "alpha", "Beta" }, t0.AddMinutes(31));   // a 30-minute stall counts 2 minutes

        // Alpha earns 1 minute for the 60-second gap and the capped 2 for the 30-minute gap, 3 in
        // all; Beta is new at the second sample and earns only the capped 2.
        Assert.Equal(TimeSpan.FromMinutes(3), tracker.GetToday("ALPHA"));
        // Keys keep the casing first seen, Alpha, although the third sample said alpha.
        Assert.Equal(new[] { "Alpha", "Beta" }, tracker.GetTodayAll().Select(kv => kv.Key));
        // A new instance on the same path reads back the saved totals.
        Assert.Equal(TimeSpan.FromMinutes(2), new ProjectTimeTrackerService(path).GetToday("Beta"));
        Assert.Equal("1h 05m", ProjectTimeTrackerService.FormatTime(TimeSpan.FromMinutes(65)));
        // Under a minute rounds down to 0m; 65 minutes becomes hours plus zero-padded minutes.
        Assert.Equal("0m", ProjectTimeTrackerService.FormatTime(TimeSpan.FromSeconds(59)));
    }

    [Fact]
    public void Install_destination_is_cloned_into_reused_or_refused()
    {
        var baseDir = TempGit.NewDir("ixronex-install-");
        var existing = TempGit.NewRepo(out var remote, withRemote: true);
        var full = Directory.CreateDirectory(Path.Combine(baseDir, "full")).FullName;
        File.WriteAllText(Path.Combine(full, "keep.txt"), "");
        const string url = "https://example.com/app.git";
        var none = Array.Empty<string>();

        Assert.Equal(InstallPathState.Installable, InstallPathValidator.Validate(Path.Combine(baseDir, "app"), url, none).State);
        Assert.Equal(InstallPathState.ParentWillBeCreated, InstallPathValidator.Validate(Path.Combine(baseDir, "new", "app"), url, none).State);
        Assert.Equal(InstallPathState.MissingCloneUrl, InstallPathValidator.Validate(Path.Combine(baseDir, "app"), " ", none).State);
        Assert.Equal(InstallPathState.InvalidPath, InstallPathValidator.Validate("relative/app", url, none).State);
        // The listed destination ends with a trailing separator, yet it still counts as the same
        // path.
        Assert.Equal(InstallPathState.DuplicateDestination,
            InstallPathValidator.Validate(Path.Combine(baseDir, "app"), url, new[] { Path.Combine(baseDir, "app") + "/" }).State);
        Assert.Equal(InstallPathState.NonEmptyDirectory, InstallPathValidator.Validate(full, url, none).State);

        // A clone URL that differs from the repo's remote only by a trailing .git counts as the
        // same repository, so the repo is reused and not cloned.
        var reuse = InstallPathValidator.Validate(existing, remote + ".git", none);
        Assert.Equal((InstallPathState.ReuseExistingRepository, true, false), (reuse.State, reuse.CanProceed, reuse.ShouldClone));
        Assert.Equal(InstallPathState.DifferentRepository, InstallPathValidator.Validate(existing, url, none).State);
    }
}
