/*
 * Helpers behind the workspace view model's commands, git status refresh, window placement across
 * monitors and document scanning. Git status lookups always return a status paired with the repo
 * they came from. Window positions are deduplicated and checked for alignment against the current
 * window list. Document rescans wait briefly, can be cancelled, and then run on the UI dispatcher.
 */
using System.IO;
using System.Linq;
using System.Windows;
using Ixronex.Models;
using Ixronex.Services;
using Application = System.Windows.Application;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel : BaseViewModel, IDisposable
{
    private readonly partial struct PlacementSummary(int applied, int alreadyAligned, int skipped, int failed) : IEquatable<PlacementSummary>
    {
        public int Applied { get; } = applied;
        public int AlreadyAligned { get; } = alreadyAligned;
        public int Skipped { get; } = skipped;
        public int Failed { get; } = failed;
        public bool Equals(PlacementSummary other) =>
            Applied == other.Applied &&
            AlreadyAligned == other.AlreadyAligned &&
            Skipped == other.Skipped &&
            Failed == other.Failed;

        public void Deconstruct(out int Applied, out int AlreadyAligned, out int Skipped, out int Failed)
        {
            Applied = this.Applied;
            AlreadyAligned = this.AlreadyAligned;
            Skipped = this.Skipped;
            Failed = this.Failed;
        }
    }

    internal readonly record struct NormalizedPos(int MonitorIdx, double X, double Y);

    private async Task<(RepoItemViewModel vm, RepoGitStatus status)> GetStatusAsync(RepoItemViewModel vm)
    {
        var result = await _monitor.GetStatusAsync(vm.Path, false, 30000);
        // A null result from the monitor becomes an Unknown status, so callers always get a status
        // for each repo.
        return (vm, result ?? new RepoGitStatus { Color = GitStatusColor.Unknown });
    }

    /// <summary>
    /// The all-projects sentinel is an IxronexProject too, so it has to be excluded explicitly.
    /// </summary>
    private static bool IsLiveProject(object? p) => p is IxronexProject proj && proj != AllProjectsSentinel;
    private bool CanLaunchRepo(object? param) => param is RepoItemViewModel;
    private bool CanDeleteWorktree(object? param) => (param as RepoItemViewModel)?.HasRemovableWorktrees ?? false;
    private bool CanAddRepoToProject(object? param) => param is RepoItemViewModel;

    private bool IsIxronexRepo(object? p) => p is RepoItemViewModel vm && vm.HasIxronexRemote;

    private static string MonitorDiagnostic(Ixronex.Services.MonitorArea m, int i) =>
        $"mon{i}={m.DeviceName.TrimEnd('\0')} work=[{m.WorkArea.Left},{m.WorkArea.Top} {m.WorkArea.Width}x{m.WorkArea.Height}] dpi={m.Dpi}";

    private Dictionary<nint, DisplayChangeWindowPosition> DistinctByHandleKeepingFirst(
        IEnumerable<DisplayChangeWindowPosition> src)
    {
        var result = new Dictionary<nint, DisplayChangeWindowPosition>();
        // The Where runs lazily against the dictionary as it fills, so for each handle only the
        // first entry in monitor, top, left order is kept. For example, if one handle has entries
        // on monitors 1 and 0, the monitor 0 entry wins.
        foreach (var p in src.OrderBy(p => p.MonitorIdx)
                             .ThenBy(p => p.Frame.Top)
                             .ThenBy(p => p.Frame.Left)
                             .Where(p => !result.ContainsKey(p.Handle)))
            result[p.Handle] = p;
        return result;
    }

    private int CountAlreadyAligned(IReadOnlyList<Ixronex.Models.WindowSlot> slots,
        IReadOnlyList<WindowInfo> windows,
        Func<nint, bool> isZoomed,
        IReadOnlySet<nint> alignedHandles) =>
        slots.Count(slot =>
        {
            // A zero handle means the slot has no window bound to it, so it never counts.
            if (slot.Hwnd == 0) return false;
            var hwnd = (nint)slot.Hwnd;
            var match = windows.FirstOrDefault(w => w.Handle == hwnd &&
                                                    w.ProcessName.Equals(slot.ProcessName, StringComparison.OrdinalIgnoreCase));
            // A slot counts only if a window with the same handle and a case-insensitively equal
            // process name exists, and that window is not minimized, not zoomed and not already
            // aligned.
            return match is not null && !match.IsMinimized && !isZoomed(hwnd) && !alignedHandles.Contains(hwnd);
        });

    /// <summary>
    /// The separators on both sides mean only a whole directory segment matches. "bin" matches
    /// "\bin\" but not "\binary\" or a path that ends in "\bin".
    /// </summary>
    private static bool ContainsDirSegment(string fullPath, string ex) =>
        fullPath.Contains(Path.DirectorySeparatorChar + ex + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private async Task RescanDocsAfterDelayAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(1500, token);
        }
        catch (TaskCanceledException)
        {
            // Cancellation ends the rescan quietly.
            return;
        }
        // The take is the visible count plus one plus the favorites. With 5 visible and 2
        // favorites, that is 8.
        Application.Current?.Dispatcher.Invoke(() =>
            RunDocScan(_docVisibleCount + 1 + _pathsConfig.FavoriteDocPaths.Count));
    }

    private async Task DebouncedDocSearchAsync(CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(200, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        // A cancel that arrives just as the delay finishes is still honoured here.
        if (cts.IsCancellationRequested) return;
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Only the newest search's token source may run a scan, so a superseded keystroke does
            // nothing.
            if (_docSearchCts != cts) return;
            if (string.IsNullOrWhiteSpace(_docSearchText))
            {
                // Clearing the search resets the visible count to 5 before the initial scan.
                _docVisibleCount = 5;
                RunDocScan(InitialScanTake());
                return;
            }
            RunDocScan(null);
        });
    }
}
