namespace Ixronex.ViewModels;

/// <summary>A running terminal shown as an icon on its repo's row; State changes in place.</summary>
public class RepoTerminalIcon : BaseViewModel
{
    private string _state = "none";

    public string TabId { get; init; } = "";
    public string BaseTitle { get; init; } = "";

    /// <summary>"working", "done", "asking" or "none".</summary>
    public string State
    {
        get => _state;
        set => SetProperty(ref _state, value);
    }
}
