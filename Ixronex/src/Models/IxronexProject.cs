using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixronex.Models;

public class IxronexProject
{
    /// <summary>
    /// Display and lookup name; ProjectArranges is keyed by it, so renaming drops a saved project
    /// layout.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>Optional repos belonging to this project.</summary>
    public List<string> RepoPaths { get; set; } = new();
    /// <summary>The repo (git root) whose files the project's markdown pane saves into.
    /// Null/unset = the Root repo.</summary>
    public string? PrimaryRepoPath { get; set; }
    /// <summary>Single emoji used as this project's icon when one is set. Null/empty = no emoji
    /// icon; when <see cref="AutoIconPath"/> resolves a generated repo icon is shown instead.</summary>
    public string? Icon { get; set; }
    /// <summary>Hex accent color (e.g. "#3A5FCD") for this project.</summary>
    public string? AccentColor { get; set; }
    /// <summary>Group this project is filed under. Null/unassigned = the implicit "Unfiled" group.
    /// Separate from <see cref="RepoPaths"/>.</summary>
    public string? Group { get; set; }

    /// <summary>Path of a generated repo icon for display. Never persisted.</summary>
    [JsonIgnore]
    public string? AutoIconPath { get; set; }

    /// <summary>Transient display state for a project whose GitHub repo exists remotely but has no local folder.</summary>
    [JsonIgnore]
    public bool IsLocallyMissing { get; set; }

    /// <summary>Whether to show the emoji icon.</summary>
    [JsonIgnore]
    public bool ShowEmojiIcon => !string.IsNullOrEmpty(Icon);
    /// <summary>Whether to show the auto-generated repo icon (no emoji icon set, but an
    /// auto icon path exists for this project).</summary>
    [JsonIgnore]
    public bool ShowAutoIcon => string.IsNullOrEmpty(Icon) && !string.IsNullOrEmpty(AutoIconPath);

    public List<IxronexScript> Scripts { get; set; } = new();
    public List<IxronexLink> Links { get; set; } = new();
    /// <summary>
    /// Local development URLs scoped to this project (e.g. http://localhost:3000).
    /// Unlike <see cref="Links"/>, these are machine-local state and are not written to
    /// .ixronex/links.json.
    /// </summary>
    public List<DevEndpoint> DevEndpoints { get; set; } = new();

    /// <summary>
    /// Returns Name so list controls display the project name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// A local development URL (e.g. http://localhost:5173) associated with an Ixronex project.
/// Unlike <see cref="IxronexLink"/>, this is machine-local and never written to a repo file.
/// </summary>
public class DevEndpoint
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>Sanitized form of the git root path this endpoint was opened against — empty for a
    /// standalone/unattached one.</summary>
    public string RepoKey { get; set; } = "";
}
