using System.Collections.ObjectModel;

namespace Ixronex.Views;

/// <summary>One Windows Terminal window in the terminal content viewer's tree, holding its tabs.</summary>
public sealed class TerminalWindowNode
{
    public string DisplayName { get; init; } = "";

    public ObservableCollection<TerminalTabContentNode> Tabs { get; } = new();
}
