namespace Ixronex.Services;

/// <summary>Result of checking a folder as a repo's install destination.</summary>
public enum InstallPathState
{
    Checking,
    Installable,
    ParentWillBeCreated,
    EmptyDirectory,
    ReuseExistingRepository,
    InvalidPath,
    NoWritePermission,
    NonEmptyDirectory,
    DifferentRepository,
    DuplicateDestination,
    MissingCloneUrl
}
