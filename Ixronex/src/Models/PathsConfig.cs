using System.Collections.Generic;

namespace Ixronex.Models;

/// <summary>paths.json: machine-local paths, favourites, panel layout and desktop bindings.</summary>
public class PathsConfig
{
    public List<IxronexScript> Scripts { get; set; } = new();
    public PanelUiState UiState { get; set; } = new();
    public HashSet<string> FavoriteRepoPaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> FavoriteDocPaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<DesktopBinding> DesktopBindings { get; set; } = new();
    /// <summary>Folder that relative repo paths are resolved against; null keeps them as stored.</summary>
    public string? RepoRoot { get; set; }
    /// <summary>Project name -> repo key -> stored path (absolute, or relative to RepoRoot).</summary>
    public Dictionary<string, Dictionary<string, string>> ProjectRepoPaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
