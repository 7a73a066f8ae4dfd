using Ixronex.Services;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel
{
    /// <summary>The store of every tracked terminal session, fed by the terminal scanner.</summary>
    public AllTerminalStore TerminalSessions => _allTerminalStore;
}
