namespace Ixronex.ViewModels;

/// <summary>Kind of a sync-log line: Info lines are headings, the rest belong to a repo.</summary>
public enum SyncLogKind
{
    Info,
    Output,
    Success,
    Error
}
