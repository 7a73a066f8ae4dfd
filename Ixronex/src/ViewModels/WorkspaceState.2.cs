/*
 * Mutable holder for a selected project and two optional section ids.
 */
using Ixronex.Models;

namespace Ixronex.ViewModels;

public sealed class WorkspaceState
{
    public IxronexProject? SelectedProject { get; set; }
    public string? FocusedSectionId { get; set; }
    public string? ProtectedSectionId { get; set; }
}
