/*
 * Decides whether one repo's install folder should be cloned into, should reuse a repo already
 * there, or blocks the install. It returns the normalised path with a state, a user message and
 * the CanProceed and ShouldClone flags. Checks run in a fixed order: path form, clash with the
 * other destinations, then the contents of an existing folder or, for a missing folder, the
 * nearest existing ancestor. It reads the file system, asks GitService for the origin remote, and
 * CanWrite briefly creates and deletes a file, so a result describes only the moment of the call.
 */
namespace Ixronex.Services;

/// <summary>
/// Checks a folder as the install destination of one repo: whether it can be cloned into, holds
/// the same repo already (reused without cloning), or blocks the install.
/// </summary>
public static class InstallPathValidator
{
    /// <param name="destination">Folder the repo should end up in.</param>
    /// <param name="cloneUrl">The repo's clone URL; blank when unknown.</param>
    /// <param name="otherDestinations">Destinations of the other repos of the same install.</param>
    public static InstallPathValidationResult Validate(string destination, string? cloneUrl,
        IEnumerable<string> otherDestinations)
    {
        string full;
        try
        {
            // Relative paths are refused before GetFullPath, which would otherwise resolve them
            // against the current directory.
            if (string.IsNullOrWhiteSpace(destination) || !Path.IsPathRooted(destination))
                return Fail(InstallPathState.InvalidPath, destination, "절대 경로를 입력해 주세요.");
            // Trailing separators are removed so the same folder written with or without one
            // compares equal.
            full = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Fail(InstallPathState.InvalidPath, destination, "경로 형식이 올바르지 않습니다.");
        }

        // Compared case-insensitively after the same normalisation. An other destination that
        // cannot be parsed never matches.
        if (otherDestinations.Any(o => SamePath(o, full)))
            return Fail(InstallPathState.DuplicateDestination, full, "다른 레포와 같은 폴더입니다.");

        var hasUrl = !string.IsNullOrWhiteSpace(cloneUrl);
        if (Directory.Exists(full))
        {
            // .git may be a folder or a file; both count as an existing repo.
            if (Directory.Exists(Path.Combine(full, ".git")) || File.Exists(Path.Combine(full, ".git")))
            {
                var origin = GitService.GetRemoteUrl(full, "origin");
                // Without a URL to compare, an existing repo of that name is taken as the one.
                if (!hasUrl || origin == null || SameRemote(origin, cloneUrl!))
                    return new InstallPathValidationResult(InstallPathState.ReuseExistingRepository, full,
                        "이미 있는 레포를 연결합니다.", CanProceed: true, ShouldClone: false);
                return Fail(InstallPathState.DifferentRepository, full, $"이 폴더는 다른 원격 저장소입니다: {origin}");
            }
            // Any entry makes the folder non-empty. This check comes before the URL check, so a
            // non-empty folder is reported as such even when no URL is given.
            if (Directory.EnumerateFileSystemEntries(full).Any())
                return Fail(InstallPathState.NonEmptyDirectory, full, "비어 있지 않은 폴더에는 클론할 수 없습니다.");
            if (!hasUrl) return MissingUrl(full);
            if (!CanWrite(full))
                return Fail(InstallPathState.NoWritePermission, full, "이 폴더에 쓸 권한이 없습니다.");
            return new InstallPathValidationResult(InstallPathState.EmptyDirectory, full,
                "빈 폴더에 클론합니다.", CanProceed: true, ShouldClone: true);
        }

        // The folder does not exist yet, so the nearest existing ancestor must be writable for the
        // clone to create it.
        if (!hasUrl) return MissingUrl(full);
        var parent = Path.GetDirectoryName(full);
        var existing = parent;
        while (existing != null && !Directory.Exists(existing)) existing = Path.GetDirectoryName(existing);
        // Null only when no ancestor exists, not even the root.
        if (existing == null)
            return Fail(InstallPathState.InvalidPath, full, "경로의 드라이브를 찾을 수 없습니다.");
        if (!CanWrite(existing))
            return Fail(InstallPathState.NoWritePermission, full, $"{existing}에 쓸 권한이 없습니다.");
        // parent is non-null here because existing started from it and was found.
        return SamePath(existing, parent!)
            ? new InstallPathValidationResult(InstallPathState.Installable, full, "", CanProceed: true, ShouldClone: true)
            : new InstallPathValidationResult(InstallPathState.ParentWillBeCreated, full,
                "상위 폴더를 만든 뒤 클론합니다.", CanProceed: true, ShouldClone: true);
    }

    private static InstallPathValidationResult Fail(InstallPathState state, string destination, string message)
        => new(state, destination, message, CanProceed: false, ShouldClone: false);

    private static InstallPathValidationResult MissingUrl(string destination)
        => Fail(InstallPathState.MissingCloneUrl, destination, "클론 URL이 없습니다.");

    /// <summary>
    /// Any parse failure counts as a different path rather than an error.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private static bool SameRemote(string a, string b)
    {
        // Trims spaces, trailing slashes and then one .git suffix, and ignores case. So x/y.git/
        // and X/Y compare equal, while URLs in different schemes never do.
        static string Clean(string url)
        {
            url = url.Trim().TrimEnd('/');
            return url.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? url[..^4] : url;
        }
        return string.Equals(Clean(a), Clean(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Writes and removes a probe file; only a real write proves permission.</summary>
    private static bool CanWrite(string folder)
    {
        // A random eight-hex-digit suffix keeps the probe from clashing with an existing file or a
        // concurrent check.
        var probe = Path.Combine(folder, ".ixronex-write-probe-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors mean no permission. Other exception types are not caught
            // here and reach the caller.
            return false;
        }
    }
}
