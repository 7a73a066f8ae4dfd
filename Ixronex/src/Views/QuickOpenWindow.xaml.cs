using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ixronex.Views;

/// <summary>
/// Quick Open (Ctrl+P): lists the files under the project's repos and filters them as the user
/// types; Enter or a double click hands the chosen file to FileChosen and closes the window.
/// </summary>
public partial class QuickOpenWindow : Window
{
    /// <summary>Folders never listed.</summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".vs", ".idea", "node_modules", "bin", "obj",
    };

    /// <summary>Listing stops at this many files so a huge tree stays responsive.</summary>
    private const int MaxFiles = 20000;
    private const int MaxShown = 200;

    private List<QuickOpenEntry> _all = new();
    private bool _closing;

    /// <summary>Receives the full path of the chosen file.</summary>
    public Action<string>? FileChosen { get; init; }

    public QuickOpenWindow()
    {
        InitializeComponent();
        Closing += (_, _) => _closing = true;
    }

    /// <summary>Shows the window over owner and lists the files under the roots in the background.</summary>
    public async Task LoadAsync(IReadOnlyList<string> rootPaths, Window owner)
    {
        Owner = owner;
        Show();
        QueryBox.Focus();
        StatusText.Text = rootPaths.Count == 0 ? "프로젝트를 선택하면 파일을 찾을 수 있습니다." : "파일 목록을 읽는 중…";
        var roots = rootPaths.ToList();
        _all = await Task.Run(() => ListFiles(roots));
        if (_closing) return;
        ApplyFilter();
    }

    private static List<QuickOpenEntry> ListFiles(IReadOnlyList<string> roots)
    {
        var result = new List<QuickOpenEntry>();
        foreach (var root in roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var rootName = Path.GetFileName(root.TrimEnd('\\', '/'));
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0 && result.Count < MaxFiles)
            {
                var dir = stack.Pop();
                try
                {
                    foreach (var sub in Directory.EnumerateDirectories(dir))
                        if (!SkippedFolders.Contains(Path.GetFileName(sub))) stack.Push(sub);
                    foreach (var file in Directory.EnumerateFiles(dir))
                    {
                        var relative = Path.Combine(rootName, Path.GetRelativePath(root, file));
                        result.Add(new QuickOpenEntry(file, Path.GetFileName(file), relative));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        return result;
    }

    private void QueryBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// Name hits rank above path hits; a query whose letters appear in order in the path (like
    /// "mwx" for MainWindow.xaml) still matches, last.
    /// </summary>
    private void ApplyFilter()
    {
        var query = QueryBox.Text.Trim();
        IEnumerable<QuickOpenEntry> matches;
        if (query.Length == 0)
        {
            matches = _all.OrderBy(e => e.RelativePath, StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            matches = _all
                .Select(e => (Entry: e, Score: Score(e, query)))
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Entry.RelativePath.Length)
                .Select(x => x.Entry);
        }
        var shown = matches.Take(MaxShown).ToList();
        ResultList.ItemsSource = shown;
        if (shown.Count > 0) ResultList.SelectedIndex = 0;
        StatusText.Text = $"{shown.Count}개 표시 / 전체 {_all.Count}개 파일";
    }

    private static int Score(QuickOpenEntry entry, string query)
    {
        if (entry.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 4;
        if (entry.Name.Contains(query, StringComparison.OrdinalIgnoreCase)) return 3;
        if (entry.RelativePath.Contains(query, StringComparison.OrdinalIgnoreCase)) return 2;
        var i = 0;
        foreach (var c in entry.RelativePath)
            if (i < query.Length && char.ToLowerInvariant(c) == char.ToLowerInvariant(query[i])) i++;
        return i == query.Length ? 1 : 0;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e) => HandlePickerKey(this, ResultList, e, Choose);

    /// <summary>Keys of a picker window: Esc closes, Enter chooses, Up/Down move the selection.</summary>
    internal static void HandlePickerKey(Window window, ListBox list, KeyEventArgs e, Action choose)
    {
        switch (e.Key)
        {
            case Key.Escape:
                window.Close();
                e.Handled = true;
                break;
            case Key.Enter:
                choose();
                e.Handled = true;
                break;
            case Key.Down when list.Items.Count > 0:
                list.SelectedIndex = Math.Min(list.SelectedIndex + 1, list.Items.Count - 1);
                list.ScrollIntoView(list.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up when list.Items.Count > 0:
                list.SelectedIndex = Math.Max(list.SelectedIndex - 1, 0);
                list.ScrollIntoView(list.SelectedItem);
                e.Handled = true;
                break;
        }
    }

    private void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Choose();

    private void Choose()
    {
        if (ResultList.SelectedItem is not QuickOpenEntry entry) return;
        Close();
        FileChosen?.Invoke(entry.FullPath);
    }

    /// <summary>Clicking elsewhere dismisses the picker.</summary>
    private void Window_Deactivated(object? sender, EventArgs e)
    {
        if (!_closing) Close();
    }
}

/// <summary>One file of the Quick Open list.</summary>
public sealed record QuickOpenEntry(string FullPath, string Name, string RelativePath);
