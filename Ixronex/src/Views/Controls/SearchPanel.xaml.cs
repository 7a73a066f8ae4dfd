/*
 * Code-behind for a text search panel that streams matches from a SearchService into one flat list
 * of file header rows and match rows. Typing restarts a 400 ms debounce timer, while Enter, option
 * toggles and scope changes start a search at once. Each search cancels the previous one through a
 * shared CancellationTokenSource. The scope combo decides which repository roots `_roots` holds,
 * and those roots both limit the search and shorten displayed paths. Clicking a row raises
 * `OpenFileAtLine` through the bound commands.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.ViewModels;

namespace Ixronex.Views.Controls;

public partial class SearchPanel : UserControl
{
    /// <summary>
    /// Taken from the application's service provider when one is registered, otherwise constructed
    /// directly, so the panel also works without DI.
    /// </summary>
    private readonly SearchService _svc;
    /// <summary>
    /// Holds SearchFileHeaderRow and SearchMatchRow items mixed in display order: each header is
    /// followed by its own match rows.
    /// </summary>
    private readonly ObservableCollection<object> _rows = new();
    /// <summary>
    /// Replaced on every run; cancelling the old source makes a still-running earlier search stop
    /// adding rows.
    /// </summary>
    private CancellationTokenSource? _cts;
    private System.Windows.Threading.DispatcherTimer? _debounce;
    private IReadOnlyList<string> _roots = [];
    private IReadOnlyList<IxronexProject> _allProjects = [];
    private WorkspaceViewModel? _vm;
    private static readonly Brush s_matchHighlight = new SolidColorBrush(Color.FromArgb(80, 0, 122, 204));
    private static readonly Brush s_matchFg = new SolidColorBrush(Color.FromRgb(255, 215, 0));

    private ICommand? _openFileCommand;
    public Action<string, int>? OpenFileAtLine { get; set; }
    public ICommand OpenFileCommand => _openFileCommand!;
    private ICommand? _openMatchCommand;
    public ICommand OpenMatchCommand => _openMatchCommand!;

    public SearchPanel()
    {
        _svc = (Application.Current as App)?.ServiceProvider?.GetService<SearchService>() ?? new SearchService();
        // Commands are created before InitializeComponent because the getters return these fields,
        // and XAML bindings read them during initialization.
        _openFileCommand = new RelayCommand(p => OnOpenFile(p as SearchFileHeaderRow));
        _openMatchCommand = new RelayCommand(p => OnOpenMatch(p as SearchMatchRow));
        InitializeComponent();
        // The panel is its own DataContext so XAML can bind to OpenFileCommand and
        // OpenMatchCommand.
        DataContext = this;
        ResultsList.ItemsSource = _rows;

        if (!_svc.IsAvailable)
        {
            RgNotFoundPanel.Visibility = Visibility.Visible;
        }
    }

    public void Setup(WorkspaceViewModel vm)
    {
        _vm = vm;
        // The sentinel "all projects" entry is excluded, so combo index i (1..n) maps to
        // `_allProjects[i - 1]`.
        _allProjects = vm.Projects.Where(p => p != WorkspaceViewModel.AllProjectsSentinel).ToList();

        // Item layout: index 0 is the current project, then one item per project, and the last
        // item is all projects. With 3 projects there are 5 items and index 4 means all.
        ScopeCombo.Items.Clear();
        ScopeCombo.Items.Add("현재 프로젝트");
        foreach (var p in _allProjects)
        {
            ScopeCombo.Items.Add(p.Name);
        }
        ScopeCombo.Items.Add("전체 프로젝트");
        // Setting the index raises SelectionChanged, which takes the current-project roots for
        // index 0; RefreshRoots below sets them either way.
        ScopeCombo.SelectedIndex = 0;

        RefreshRoots(vm);
    }

    private void RefreshRoots(WorkspaceViewModel vm)
    {
        var project = vm.SelectedProject;
        // An empty root list makes RunSearchAsync show its "no scope" message instead of
        // searching.
        if (project is null || project == WorkspaceViewModel.AllProjectsSentinel)
        {
            _roots = [];
            return;
        }
        _roots = project.RepoPaths;
    }

    public void FocusInput()
    {
        SearchInput.Focus();
        SearchInput.SelectAll();
    }

    private void SearchInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchInput.Text) ? Visibility.Visible : Visibility.Collapsed;

        // Each keystroke discards the pending timer and starts a new one, so only a 400 ms pause
        // in typing triggers a search.
        _debounce?.Stop();
        _debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // The timer is stopped inside Tick so it fires once rather than every 400 ms.
        _debounce.Tick += (_, _) => { _debounce.Stop(); _ = RunSearchAsync(); };
        _debounce.Start();
    }

    private void SearchInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Stops the pending debounce so the same query does not run a second time when the
            // timer fires.
            _debounce?.Stop();
            _ = RunSearchAsync();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Clearing the text raises TextChanged, whose debounced search sees an empty query and
            // clears the results.
            SearchInput.Text = "";
        }
    }

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        // Toggling an option with no query does nothing, and the toggle applies to the next
        // search.
        if (string.IsNullOrWhiteSpace(SearchInput.Text)) return;
        _debounce?.Stop();
        _ = RunSearchAsync();
    }

    private void ScopeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRootsFromScope();
        if (!string.IsNullOrWhiteSpace(SearchInput.Text)) _ = RunSearchAsync();
    }

    private void UpdateRootsFromScope()
    {
        // comboIndex 0 = 현재 프로젝트, 1..n = 개별 프로젝트, 마지막 = 전체
        var selectedIdx = ScopeCombo.SelectedIndex;
        // Index 0 (current project) takes the current project's roots again; an empty project list
        // leaves _roots unchanged for every other scope.
        if (selectedIdx == 0 && _vm is not null) RefreshRoots(_vm);
        // Index -1 (no selection, e.g. while items are rebuilt) and index 0 stop here.
        if (selectedIdx <= 0 || _allProjects.Count == 0) return;

        var isAll = selectedIdx == ScopeCombo.Items.Count - 1;
        if (isAll)
        {
            // The union of every project's roots, with duplicate paths shared by several projects
            // searched once.
            _roots = _allProjects.SelectMany(p => p.RepoPaths).Distinct().ToList();
        }
        else if (selectedIdx - 1 < _allProjects.Count)
        {
            // The bounds check protects against a combo holding more items than `_allProjects`.
            // Example: with 3 projects, index 2 selects `_allProjects[1]`.
            _roots = _allProjects[selectedIdx - 1].RepoPaths;
        }
    }

    private async Task RunSearchAsync()
    {
        // Cancels the run in flight before anything else, including the empty-query early return,
        // so stale results cannot arrive after clearing.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        // The token is captured locally so this run checks its own cancellation even after `_cts`
        // is replaced by a newer run.
        var ct = _cts.Token;
        var query = SearchInput.Text;

        if (string.IsNullOrWhiteSpace(query))
        {
            _rows.Clear();
            ResultSummary.Text = "";
            return;
        }

        // When the service is unavailable the summary is left empty, since the constructor already
        // showed RgNotFoundPanel.
        if (!_svc.IsAvailable || _roots.Count == 0)
        {
            ResultSummary.Text = _roots.Count == 0 ? "검색 범위가 없습니다." : "";
            return;
        }

        _rows.Clear();
        ResultSummary.Text = "";
        SearchingIndicator.Visibility = Visibility.Visible;

        var totalFiles = 0;
        var totalMatches = 0;

        try
        {
            // Results arrive per file and are appended as they stream in, so the list fills while
            // the search is still running.
            await foreach (var file in _svc.SearchAsync(query, _roots,
                CaseToggle.IsChecked ?? false,
                RegexToggle.IsChecked ?? false,
                WordToggle.IsChecked ?? false,
                ct))
            {
                // Stops appending once a newer search has cancelled this one, even if the
                // enumerator yields another item.
                if (ct.IsCancellationRequested) break;

                var relPath = ComputeRelativePath(file.FilePath);
                _rows.Add(new SearchFileHeaderRow { FilePath = file.FilePath, RelativeDisplayPath = relPath, MatchCount = file.Matches.Count });
                foreach (var m in file.Matches)
                {
                    _rows.Add(new SearchMatchRow { FilePath = file.FilePath, Line = m.Line, TextSegments = BuildSegments(m.Text, m.MatchStart, m.MatchEnd) });
                }

                totalFiles++;
                totalMatches += file.Matches.Count;
                // The running summary is refreshed only every fifth file to limit UI updates
                // during long searches.
                if (totalFiles % 5 == 0)
                    ResultSummary.Text = $"{totalMatches}개 결과, {totalFiles}개 파일";
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Hides the indicator on completion, cancellation or error alike.
            SearchingIndicator.Visibility = Visibility.Collapsed;
        }

        // A cancelled run returns without writing the final summary, so it does not overwrite the
        // text of the search that replaced it.
        if (ct.IsCancellationRequested) return;
        ResultSummary.Text = totalMatches == 0 ? "결과 없음" : $"{totalMatches}개 결과, {totalFiles}개 파일";
    }

    private void OnOpenFile(SearchFileHeaderRow? row)
    {
        if (row is null) return;
        OpenFileAtLine?.Invoke(row.FilePath, 0);
    }

    private void OnOpenMatch(SearchMatchRow? row)
    {
        if (row is null) return;
        OpenFileAtLine?.Invoke(row.FilePath, row.Line);
    }

    private string ComputeRelativePath(string filePath)
    {
        foreach (var root in _roots)
        {
            // Uses the first root in `_roots` order that prefixes the path, compared
            // case-insensitively.
            if (filePath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                // Example: root `C:\repo` and file `C:\repo\src\a.cs` give `src\a.cs`. Paths under
                // no root fall back to the bare file name.
                return filePath[root.Length..].TrimStart('\\', '/');
            }
        }
        return Path.GetFileName(filePath);
    }

    private static List<TextSegment> BuildSegments(string text, int matchStart, int matchEnd)
    {
        // Clamping keeps out-of-range offsets from the service within the line, so the slices
        // below cannot throw.
        matchStart = Math.Clamp(matchStart, 0, text.Length);
        matchEnd = Math.Clamp(matchEnd, 0, text.Length);

        var result = new List<TextSegment>();
        // Yields up to three segments: plain prefix, highlighted match, plain suffix. Example:
        // "foo bar" with start 4 and end 7 gives "foo " plain and "bar" highlighted, with no
        // suffix. An empty match (start equal to end) yields plain text only.
        if (matchStart > 0)
            result.Add(new TextSegment { Text = text[..matchStart], Foreground = new SolidColorBrush(Color.FromRgb(212, 212, 212)) });
        if (matchStart < matchEnd)
            result.Add(new TextSegment { Text = text[matchStart..matchEnd], Foreground = s_matchFg, Background = s_matchHighlight });
        if (matchEnd < text.Length)
            result.Add(new TextSegment { Text = text[matchEnd..], Foreground = new SolidColorBrush(Color.FromRgb(212, 212, 212)) });
        return result;
    }
}
