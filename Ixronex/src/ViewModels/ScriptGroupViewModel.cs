/*
 * Holds a titled group of script items whose header text, collapse glyph and collapsed item count
 * stay in step for binding. Toggling IsExpanded raises change notices for every derived display
 * property and fires LayoutInvalidated. The Scripts collection's change hook refreshes the header
 * only while collapsed, because only the collapsed header shows a count.
 */
using System.Collections.ObjectModel;

namespace Ixronex.ViewModels;

public class ScriptGroupViewModel : BaseViewModel
{
    public string Header { get; }
    public string? RepoPath { get; }
    public bool IsGlobal => RepoPath == null;

    public bool ShowHeader { get; set; }

    /// <summary>레포의 ixronex.json 파싱 실패 시 에러 메시지(정상이면 null).</summary>
    public string? ParseError { get; set; }

    private bool _isExpanded = true;
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (SetProperty(ref _isExpanded, value))
            {
                OnPropertyChanged(nameof(IsCollapsed));
                OnPropertyChanged(nameof(CollapseGlyph));
                OnPropertyChanged(nameof(HeaderDisplay));
                LayoutInvalidated?.Invoke();
            }
        }
    }

    /// <summary>접혀 있을 때는 헤더 뒤에 항목 개수를 붙여 표시.</summary>
    public string HeaderDisplay => IsExpanded ? Header : $"{Header} ({Scripts.Count})";

    /// <summary>접힘/펼침 상관없이 items 는 항상 최신 상태를 유지한다.</summary>
    public ObservableCollection<ScriptItemViewModel> Scripts { get; } = new();

    public event Action? LayoutInvalidated;

    public bool IsCollapsed => !IsExpanded;

    public ScriptGroupViewModel(string header, string? repoPath = null, bool showHeader = true)
    {
        Header = header;
        RepoPath = repoPath;
        // A header is shown only for repository groups, so a global group (null repoPath) never
        // shows one even when showHeader is true.
        ShowHeader = repoPath != null && showHeader;
        Scripts.CollectionChanged += OnScriptsChanged;
    }

    private void OnScriptsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (!IsExpanded) OnPropertyChanged(nameof(HeaderDisplay));
    }

    public string CollapseGlyph => IsExpanded ? "▼" : "▶";
}
