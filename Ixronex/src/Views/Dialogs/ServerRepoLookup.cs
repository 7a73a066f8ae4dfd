namespace Ixronex.Views.Dialogs;

/// <summary>Whether the server's repo list was read and holds a repo to install.</summary>
public enum ServerRepoLookup
{
    Found,
    NotOnServer,
    LookupFailed
}
