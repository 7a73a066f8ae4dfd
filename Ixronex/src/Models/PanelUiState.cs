/*
 * Plain state object for five left-panel sections, each with the same three settings: collapsed,
 * visible and an optional height.
 */
namespace Ixronex.Models;

/// <summary>Collapsed, visible and height state of each left-panel section.</summary>
public class PanelUiState
{
    public bool RepoCollapsed { get; set; }
    /// <summary>
    /// Sections start visible and not collapsed.
    /// </summary>
    public bool RepoVisible { get; set; } = true;
    /// <summary>
    /// Null means no stored height for the section. Only a value counts as an override.
    /// </summary>
    public double? RepoHeightOverride { get; set; }

    public bool ScriptsCollapsed { get; set; }
    public bool ScriptsVisible { get; set; } = true;
    public double? ScriptsHeightOverride { get; set; }

    public bool LinksCollapsed { get; set; }
    public bool LinksVisible { get; set; } = true;
    public double? LinksHeightOverride { get; set; }

    public bool DocsCollapsed { get; set; }
    public bool DocsVisible { get; set; } = true;
    public double? DocsHeightOverride { get; set; }

    public bool ExplorerCollapsed { get; set; }
    public bool ExplorerVisible { get; set; } = true;
    public double? ExplorerHeightOverride { get; set; }
}
