using System.Collections.ObjectModel;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

/// <summary>
/// The project memo shown by ProjectMemoPanel: the note of the selected project in the shared
/// ProjectMemoService, keyed by project name. Home (no real project) has no note and ignores
/// edits. The store stays active for the selected project so the sync loop polls it.
/// </summary>
public class ProjectMemoViewModel : BaseViewModel, IDisposable
{
    private string? _memoKey;
    private string _projectLabel = "";
    private ObservableCollection<RepoItemViewModel>? _repos;
    private RepoItemViewModel? _selectedRepo;

    public ProjectMemoViewModel(GitIxronexService server)
    {
        Store = ProjectMemoService.For(server);
        Store.Changed += OnStoreChanged;
    }

    /// <summary>The shared memo store (local file plus server sync).</summary>
    public ProjectMemoService Store { get; }

    /// <summary>The store key of the shown note; null in Home.</summary>
    public string? MemoKey => _memoKey;

    /// <summary>The shown note; null in Home.</summary>
    public ProjectMemo? Note => _memoKey == null ? null : Store.Get(_memoKey);

    /// <summary>Name of the project whose memo is shown.</summary>
    public string ProjectLabel
    {
        get => _projectLabel;
        private set => SetProperty(ref _projectLabel, value);
    }

    /// <summary>The memo text; setting it records an edit in the store.</summary>
    public string Text
    {
        get => Note?.Text ?? "";
        set
        {
            if (_memoKey == null || Text == value) return;
            Store.Edit(_memoKey, value);
            OnPropertyChanged();
        }
    }

    /// <summary>Save and sync state of the note, e.g. "동기화됨".</summary>
    public string Status => Note?.Status ?? "";

    /// <summary>True while another device's differing text waits to be resolved.</summary>
    public bool HasConflict => Note?.OtherText != null;

    /// <summary>The selected project's repos, for the panel's repo selector.</summary>
    public ObservableCollection<RepoItemViewModel>? Repos
    {
        get => _repos;
        private set => SetProperty(ref _repos, value);
    }

    public RepoItemViewModel? SelectedRepo
    {
        get => _selectedRepo;
        set => SetProperty(ref _selectedRepo, value);
    }

    /// <summary>
    /// Shows the memo of this project. Called again for the same project when its repos change;
    /// the note then stays the same object.
    /// </summary>
    public void Select(IxronexProject? project, ObservableCollection<RepoItemViewModel> repos, RepoItemViewModel? selectedRepo)
    {
        var key = project == null || project == WorkspaceViewModel.AllProjectsSentinel ? null : project.Name;
        Repos = repos;
        SelectedRepo = selectedRepo;
        if (!string.Equals(key, _memoKey, StringComparison.Ordinal))
        {
            if (_memoKey != null) Store.Deactivate(_memoKey);
            _memoKey = key;
            if (_memoKey != null) Store.Activate(_memoKey);
            OnPropertyChanged(nameof(MemoKey));
            OnPropertyChanged(nameof(Note));
            OnPropertyChanged(nameof(Text));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(HasConflict));
        }
        ProjectLabel = project == null || key == null ? "" : project.Name;
    }

    /// <summary>Settles a conflict: keep this device's text, or take the other device's.</summary>
    public void Resolve(bool useOther)
    {
        if (_memoKey != null) Store.Resolve(_memoKey, useOther);
    }

    private void OnStoreChanged()
    {
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(HasConflict));
    }

    public void Dispose()
    {
        Store.Changed -= OnStoreChanged;
        if (_memoKey != null) Store.Deactivate(_memoKey);
        _memoKey = null;
    }
}
