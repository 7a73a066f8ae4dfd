/*
 * Builds one searchable list of the workspace's projects, scripts, links and documents in
 * LoadAsync. After each pause in typing, RefreshAsync filters that list and, for longer queries,
 * streams text matches from SearchService under the selected project's repo roots. Each row
 * carries its own action as a closure over the callback properties, so choosing a row only has to
 * call it. Every refresh cancels the one before through the shared CancellationTokenSource, and
 * closing the window cancels the last one.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Ixronex.Services;
using Ixronex.ViewModels;

namespace Ixronex.Views;

/// <summary>
/// Search all (Ctrl+K): one box over projects, scripts, links and documents of the workspace,
/// plus the text of the current project's files (ripgrep) once the query has three characters.
/// Enter or a double click acts on the chosen row through the callbacks and closes the window.
/// </summary>
public partial class UniversalSearchWindow : Window
{
    /// <summary>
    /// Caps content matches across all files of one refresh; added to the at most 100 filtered
    /// workspace rows, the list never holds more than 200 rows.
    /// </summary>
    private const int MaxContentMatches = 100;

    private readonly ObservableCollection<UniversalSearchItem> _rows = new();
    /// <summary>
    /// Restarted on every keystroke, so the search runs once, 250 ms after the last key: typing
    /// "abc" quickly gives one refresh, not three.
    /// </summary>
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Filled once by LoadAsync; RefreshAsync only filters it.
    /// </summary>
    private List<UniversalSearchItem> _fixedItems = new();
    /// <summary>
    /// Empty when no single project is selected, which turns the content search off.
    /// </summary>
    private IReadOnlyList<string> _roots = Array.Empty<string>();
    private SearchService? _search;
    /// <summary>
    /// Belongs to the newest RefreshAsync run; each new run cancels it before replacing it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set once closing starts; a running content search then stops adding rows, and
    /// Window_Deactivated skips its Close.
    /// </summary>
    private bool _closing;

    /// <summary>Opens a file at a 1-based line (0: no particular line).</summary>
    public Action<string, int>? OpenFile { get; init; }
    /// <summary>Runs a script; the payload is its ScriptItemViewModel.</summary>
    public Action<object>? RunScript { get; init; }
    /// <summary>
    /// Opens a link's URL; it is also the fallback for a repo-path link that matches no repo.
    /// </summary>
    public Action<string>? OpenUrl { get; init; }
    /// <summary>Switches to the project with this name.</summary>
    public Action<string>? SwitchProject { get; init; }

    public UniversalSearchWindow()
    {
        InitializeComponent();
        ResultList.ItemsSource = _rows;
        // The tick stops the timer so it fires once per pause; the refresh task is not awaited
        // here, and RefreshAsync catches its own cancellation.
        _debounce.Tick += (_, _) => { _debounce.Stop(); _ = RefreshAsync(); };
        // Cancelling here ends any content search still streaming when the window goes away.
        Closing += (_, _) => { _closing = true; _cts?.Cancel(); _debounce.Stop(); };
    }

    /// <summary>Collects what can be found in the workspace and shows the window over owner.</summary>
    public Task LoadAsync(WorkspaceViewModel vm, Window owner)
    {
        var items = new List<UniversalSearchItem>();
        // The all-projects sentinel gets no row.
        foreach (var p in vm.Projects.Where(p => p != WorkspaceViewModel.AllProjectsSentinel))
            items.Add(new UniversalSearchItem("프로젝트", "📁", p.Name, $"레포 {p.RepoPaths.Count}개", () => SwitchProject?.Invoke(p.Name)));
        foreach (var s in vm.Scripts)
            items.Add(new UniversalSearchItem("스크립트", "▶", s.Name, s.Command, () => RunScript?.Invoke(s)));
        foreach (var l in vm.LinkItems)
            items.Add(new UniversalSearchItem("링크", "🔗", l.Name, l.Url, () => OpenLink(vm, l)));
        foreach (var d in vm.DocItems)
            items.Add(new UniversalSearchItem("문서", "📄", d.DisplayName, d.FilePath, () => OpenFile?.Invoke(d.FilePath, 0)));
        _fixedItems = items;

        var project = vm.SelectedProject;
        // With the sentinel or no selection the roots stay empty, so only workspace rows are ever
        // shown.
        _roots = project != null && project != WorkspaceViewModel.AllProjectsSentinel ? project.RepoPaths : Array.Empty<string>();
        // Uses the app's registered SearchService when there is one, otherwise a new instance.
        _search = (Application.Current as App)?.ServiceProvider?.GetService<SearchService>() ?? new SearchService();

        Owner = owner;
        // Shown without blocking the caller and focused before the first refresh, which with an
        // empty query lists the workspace rows.
        Show();
        QueryBox.Focus();
        return RefreshAsync();
    }

    /// <summary>A repo-path link opens its file; any other link opens in the browser.</summary>
    private void OpenLink(WorkspaceViewModel vm, LinkItemViewModel link)
    {
        // Only a repo-path link with a selected project can resolve to a local file.
        if (link.Model.Kind == "repo-path" && vm.SelectedProject is { } project)
        {
            // Picks the repo whose folder name equals RepoKey, ignoring case; trailing separators
            // are trimmed first because Path.GetFileName of "C:\src\app\" is empty.
            var repo = project.RepoPaths.FirstOrDefault(p =>
                string.Equals(Path.GetFileName(p.TrimEnd('\\', '/')), link.Model.RepoKey, StringComparison.OrdinalIgnoreCase));
            if (repo != null && link.Model.Path != null)
            {
                // Example: repo "C:\src\app" and Path "docs/guide.md" give
                // "C:\src\app\docs\guide.md" on Windows, opened at no particular line.
                OpenFile?.Invoke(Path.Combine(repo, link.Model.Path.Replace('/', Path.DirectorySeparatorChar)), 0);
                return;
            }
        }
        // Reached for every other kind of link and for a repo-path link whose repo or path is not
        // found.
        OpenUrl?.Invoke(link.Url);
    }

    private void QueryBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _debounce.Stop();
        _debounce.Start();
    }

    private async Task RefreshAsync()
    {
        // Cancels the previous run so its late results cannot land in this run's list.
        _cts?.Cancel();
        // Kept in a local so this run keeps checking its own token after a later run replaces
        // _cts.
        var cts = new CancellationTokenSource();
        _cts = cts;
        var query = QueryBox.Text.Trim();

        // The list is rebuilt from scratch on every refresh.
        _rows.Clear();
        // An empty query keeps every row; otherwise the title or the detail must contain the
        // query, ignoring case. OrderBy is stable, so title hits come first in their original
        // order (projects, scripts, links, documents) and detail-only hits follow: for "api", a
        // script named "api-test" comes before a document whose path alone holds "api".
        foreach (var item in _fixedItems.Where(i => query.Length == 0
                     || i.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                     || i.Detail.Contains(query, StringComparison.OrdinalIgnoreCase))
                 .OrderBy(i => i.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                 .Take(100))
            _rows.Add(item);
        // Preselects the top row so Enter works without touching the list.
        if (_rows.Count > 0) ResultList.SelectedIndex = 0;
        // Shows the row count.
        StatusText.Text = $"{_rows.Count}개";

        // Content search needs at least three characters after trimming, an available service and
        // some roots: "ab" shows workspace rows only.
        if (query.Length < 3 || _search is not { IsAvailable: true } || _roots.Count == 0) return;

        var found = 0;
        try
        {
            // Results arrive file by file and are added as they come, so the list grows while the
            // search runs.
            await foreach (var file in _search.SearchAsync(query, _roots, false, false, false, cts.Token))
            {
                // Stops quietly once a newer refresh or the window's closing has cancelled this
                // run.
                if (cts.IsCancellationRequested || _closing) return;
                foreach (var m in file.Matches)
                {
                    // Copied to locals so each row's action opens its own file at its own line.
                    var path = file.FilePath;
                    var line = m.Line;
                    _rows.Add(new UniversalSearchItem("내용", "≡", $"{Path.GetFileName(path)}:{line}", m.Text.Trim(),
                        () => OpenFile?.Invoke(path, line)));
                    // The hundredth match cancels the search and leaves this file; the cancelled
                    // token or the check above then ends the loop.
                    if (++found >= MaxContentMatches) { cts.Cancel(); break; }
                }
                // Selects the first row when the workspace filter found nothing and this file
                // brings the first content hit.
                if (ResultList.SelectedIndex < 0 && _rows.Count > 0) ResultList.SelectedIndex = 0;
                // The count is refreshed after every file.
                StatusText.Text = $"{_rows.Count}개";
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Key handling is shared with QuickOpenWindow; Choose is what it runs to act on the selected
    /// row.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e) => QuickOpenWindow.HandlePickerKey(this, ResultList, e, Choose);

    private void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Choose();

    /// <summary>
    /// Captures the selected row before closing, so clearing the list later cannot lose it.
    /// </summary>
    private void Choose()
    {
        if (ResultList.SelectedItem is not UniversalSearchItem item) return;
        // Closing first cancels the search and sets _closing, so the row's action runs with this
        // window already closed and Window_Deactivated does not close it again.
        Close();
        item.Activate();
    }

    private void Window_Deactivated(object? sender, EventArgs e)
    {
        // Clicking elsewhere dismisses the window; the guard skips Close when closing is already
        // under way.
        if (!_closing) Close();
    }
}

/// <summary>One row of the search-all list and what choosing it does.</summary>
public sealed record UniversalSearchItem(string Kind, string Glyph, string Title, string Detail, Action Activate);
