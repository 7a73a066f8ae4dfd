using Ixronex.Models;

namespace Ixronex.ViewModels;

/// <summary>
/// One row of the links panel. Name and Url write straight through to the link it shows, so an
/// edit is saved with the project that owns it.
/// </summary>
public class LinkItemViewModel : BaseViewModel
{
    public LinkItemViewModel(IxronexLink model) => Model = model;

    public IxronexLink Model { get; }

    public string Name
    {
        get => Model.Name;
        set
        {
            if (Model.Name == value) return;
            Model.Name = value;
            OnPropertyChanged();
        }
    }

    public string Url
    {
        get => Model.Url;
        set
        {
            if (Model.Url == value) return;
            Model.Url = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ToolTip));
        }
    }

    /// <summary>A repo-path link shows its path inside the repo; a URL link its URL.</summary>
    public string ToolTip => Model.Kind == "repo-path" ? $"{Model.RepoKey}/{Model.Path}" : Model.Url;
}
