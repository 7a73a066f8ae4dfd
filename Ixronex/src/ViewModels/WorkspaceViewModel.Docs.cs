namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel
{
    /// <summary>Every document of the last full scan (no search); the doc search ranks this list.</summary>
    private IReadOnlyList<MdFileItem> DocItemsAll { get; set; } = Array.Empty<MdFileItem>();

    /// <summary>The doc search text without surrounding spaces; "" when not searching.</summary>
    private string DocSearch => (_docSearchText ?? "").Trim();
}
