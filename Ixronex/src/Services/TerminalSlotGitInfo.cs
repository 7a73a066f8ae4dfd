namespace Ixronex.Services;

/// <summary>작업 폴더의 Git 지점을 프로세스 실행 없이 .git 메타데이터에서 읽는다.</summary>
public static class TerminalSlotGitInfo
{
    public static string? ReadBranch(string directory)
    {
        try
        {
            // 서브디렉터리에서 연 세션도 상위 저장소의 진짜 지점을 보여준다. .git은 폴더일 수도,
            // worktree의 gitdir 참조 파일일 수도 있으며 파일의 상대 경로는 그 파일의 폴더 기준이다.
            for (var dir = new DirectoryInfo(directory); dir != null; dir = dir.Parent)
            {
                var marker = Path.Combine(dir.FullName, ".git");
                // A .git file is a worktree or submodule pointer whose path is relative to its own
                // folder.
                if (File.Exists(marker))
                {
                    var line = File.ReadAllText(marker).Trim();
                    // A .git file without a gitdir line ends the search instead of moving upward;
                    // 7 is the length of "gitdir:".
                    if (!line.StartsWith("gitdir:", StringComparison.Ordinal)) return null;
                    marker = Path.GetFullPath(Path.Combine(dir.FullName, line[7..].Trim()));
                }
                else if (!Directory.Exists(marker)) continue;

                var head = File.ReadAllText(Path.Combine(marker, "HEAD")).Trim();
                // 16 is the length of "ref: refs/heads/"; a detached HEAD yields null.
                return head.StartsWith("ref: refs/heads/", StringComparison.Ordinal) ? head[16..] : null;
            }
        }
        catch
        {
        }
        // Any read or path error also ends here as null.
        return null;
    }
}
