/*
 * Commits a repository's pending changes automatically. CommitIfDirtyAsync declines repositories
 * with a detached HEAD or an unfinished operation, stages everything through GitService, and
 * unstages again when more than MaxStagedFiles files are staged. Otherwise it collects
 * name-status, shortstat, a trimmed diff and recent terminal titles into a context string. The
 * subject comes from the optional GitIxronexService within AiTimeout, or else from a rule built
 * from the titles or the staged paths. The commit is made with a message file, and the short SHA
 * is returned. The internal static helpers only build strings and can be called on their own.
 */
using System.Text;
using LibGit2Sharp;
using Ixronex.Models;

namespace Ixronex.Services;

public sealed class AutoCommitService
{
    public enum Outcome
    {
        Committed,
        NothingToCommit,
        SkippedTooMany,
        Failed
    }

    /// <summary>
    /// Reason is empty for Committed and NothingToCommit; Subject and Sha are filled only for
    /// Committed.
    /// </summary>
    public sealed record Result(
        Outcome Outcome,
        string Reason,
        string Subject = "",
        string Sha = "");

    public const int MaxStagedFiles = 100;

    private const int MaxDiffChars = 12_000;
    private const int MaxDiffCharsPerFile = 2_500;
    /// <summary>
    /// Caps the wait for the AI subject; after it expires the rule-based subject is used.
    /// </summary>
    private static readonly TimeSpan AiTimeout = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan RecentTitleWindow = TimeSpan.FromHours(12);

    private readonly GitIxronexService? _gitIxronex;
    /// <summary>
    /// Called at each commit to get the current terminal sessions, from which recent work titles
    /// are taken.
    /// </summary>
    private readonly Func<IReadOnlyList<TerminalSession>> _sessions;

    public AutoCommitService(GitIxronexService? gitIxronex, Func<IReadOnlyList<TerminalSession>> sessions)
    {
        _gitIxronex = gitIxronex;
        _sessions = sessions;
    }

    /// 더러우면 스테이지·AI/규칙 제목으로 커밋.
    public async Task<Result> CommitIfDirtyAsync(string repoPath, string repoName)
    {
        // 작업 중 repo 는 건드리지 않음 — 머지/리베이스 중간 상태 보호.
        using (var repo = new Repository(Repository.Discover(repoPath)))
        {
            // The Repository is disposed before any git command runs, so LibGit2Sharp holds
            // nothing open while the CLI stages and commits.
            if (repo.Info.IsHeadDetached || repo.Info.CurrentOperation != CurrentOperation.None)
                return new Result(Outcome.Failed, "진행 중인 Git 작업 또는 detached HEAD — 자동 커밋 생략");
        }

        var (okStatus, porcelain) = GitService.GitStatusPorcelain(repoPath);
        if (!okStatus)
            return new Result(Outcome.Failed, "git status 실패");
        if (string.IsNullOrWhiteSpace(porcelain))
            return new Result(Outcome.NothingToCommit, "");

        var (okAdd, addLog) = GitService.SafeGitAdd(repoPath);
        if (!okAdd)
            return new Result(Outcome.Failed, $"git add 실패: {FirstLine(addLog)}");

        // Empty entries are dropped, so a blank output gives zero staged files and reports nothing
        // to commit.
        var filesRaw = GitService.RunGit(repoPath, "diff --cached --name-only", null, timeoutMs: 60_000, quiet: true).Output;
        var staged = filesRaw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (staged.Length == 0)
            return new Result(Outcome.NothingToCommit, "");

        if (staged.Length > MaxStagedFiles)
        {
            // Undoes the staging from SafeGitAdd, so the index is left unstaged for the user to
            // inspect; the working tree is not touched.
            GitService.RunGit(repoPath, "reset -q HEAD", null, timeoutMs: 60_000, quiet: true);
            LogService.Log("AutoCommit", $"repo={repoName} 생략 — 변경 파일 {staged.Length}개 > {MaxStagedFiles}");
            return new Result(Outcome.SkippedTooMany, $"변경 파일 {staged.Length}개 — 자동 커밋 생략(직접 확인)");
        }

        var nameStatus = GitService.RunGit(repoPath, "diff --cached --name-status", null, timeoutMs: 60_000, quiet: true).Output;
        var shortstat = GitService.RunGit(repoPath, "diff --cached --shortstat", null, timeoutMs: 60_000, quiet: true).Output;
        var diff = GitService.RunGit(repoPath, "diff --cached --no-color --no-ext-diff -U2", null, timeoutMs: 20_000, quiet: true).Output;
        var branch = GitService.GetCurrentBranch(repoPath);
        var titles = RecentRepoTitles(repoName);

        var context = BuildAiContext(repoName, branch, titles, nameStatus, shortstat, diff);

        string source = "fallback";
        string aiError = "";
        string? subject = null;
        if (_gitIxronex?.IsConfigured == true)
        {
            try
            {
                var call = _gitIxronex.GenerateCommitMessageAsync(context);
                // WhenAny only stops waiting. On timeout the AI call keeps running in the
                // background, and its result is ignored.
                var winner = await Task.WhenAny(call, Task.Delay(AiTimeout));
                if (winner == call)
                {
                    var ai = await call;
                    if (ai.Success && !string.IsNullOrWhiteSpace(ai.Data?.Message))
                    {
                        subject = NormalizeSubject(ai.Data!.Message!);
                        source = "ai";
                    }
                    else
                        aiError = ai.Error ?? "empty";
                }
                else
                    aiError = "timeout";
            }
            catch (Exception ex)
            {
                aiError = ex.Message;
            }
        }
        else
            aiError = "gitoky-not-configured";

        // Reached when the AI is not configured, times out, fails, throws, or returns a blank
        // message.
        if (string.IsNullOrWhiteSpace(subject))
        {
            subject = BuildFallbackSubject(staged, titles);
            source = "fallback";
        }

        var message = BuildMessage(subject, shortstat, staged, titles, source);
        var msgPath = Path.Combine(Path.GetTempPath(), $"ixronex-autocommit-{Guid.NewGuid():N}.txt");
        try
        {
            // The message goes through a file passed with -F, so it needs no quoting on the
            // command line; UTF-8 without a byte order mark keeps stray bytes out of the subject.
            File.WriteAllText(msgPath, message, new UTF8Encoding(false));
            var (ok, commitLog) = GitService.RunGit(repoPath, $"commit -q -F \"{msgPath}\"", null, timeoutMs: 60_000, quiet: true);
            if (!ok)
            {
                // If the index is empty after a failed commit, the call reports NothingToCommit
                // instead of Failed.
                var leftover = GitService.RunGit(repoPath, "diff --cached --name-only", null, timeoutMs: 60_000, quiet: true).Output;
                if (string.IsNullOrWhiteSpace(leftover))
                    return new Result(Outcome.NothingToCommit, "");
                LogService.Log("AutoCommit", $"repo={repoName} commit 실패: {FirstLine(commitLog)}");
                return new Result(Outcome.Failed, $"commit 실패: {FirstLine(commitLog)}");
            }
        }
        finally
        {
            // Runs in finally, so the temp file is removed on every return path, including a
            // failed commit.
            try { File.Delete(msgPath); } catch { /* ignore */ }
        }

        var sha = GitService.RunGit(repoPath, "rev-parse --short HEAD", null, timeoutMs: 60_000, quiet: true).Output;
        LogService.Log("AutoCommit",
            $"repo={repoName} sha={sha.Trim()} source={source}" +
            (aiError.Length > 0 ? $" aiError='{FirstLine(aiError)}'" : "") +
            $" staged={staged.Length} diffChars={diff.Length} titles=[{string.Join(" | ", titles)}]" +
            $" files=[{string.Join(", ", staged.Take(8))}{(staged.Length > 8 ? $" 외 {staged.Length - 8}개" : "")}]" +
            $" subject=\"{subject}\"");
        return new Result(Outcome.Committed, "", subject, sha.Trim());
    }

    private List<string> RecentRepoTitles(string repoName)
    {
        var now = DateTime.UtcNow;
        try
        {
            // Keeps owned sessions on the same repo (case-insensitive) seen within the last 12
            // hours, newest first, cleaned and filtered, with duplicates removed ignoring case, up
            // to three. Any exception gives an empty list.
            return _sessions()
                .Where(s => s.IxronexOwned && string.Equals(s.Repo, repoName, StringComparison.OrdinalIgnoreCase))
                .Where(s => now - s.LastSeenUtc <= RecentTitleWindow)
                .OrderByDescending(s => s.LastSeenUtc)
                .Select(s => CleanTitle(s.BaseTitle))
                .Where(t => IsMeaningfulTitle(t, repoName))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(3)
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    internal static string CleanTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return "";
        // Skips leading decoration characters. Example: "⠋ * Fix login" moves past the braille
        // glyph, the spaces and the star, and returns "Fix login".
        int i = 0;
        while (i < title.Length && IsDecoration(title[i])) i++;
        return title[i..].Trim();
    }

    private static bool IsDecoration(char c) =>
        char.IsWhiteSpace(c) || c is >= '⠀' and <= '⣿' or >= '◐' and <= '◓' or '*' or '·' or '•' or '⏵' or '✳';

    /// <summary>
    /// Rejects titles shorter than two characters, the repo name itself, a fixed list of generic
    /// tool and shell names, two tool-name prefixes followed by a middle dot, and GUIDs.
    /// </summary>
    internal static bool IsMeaningfulTitle(string title, string repoName)
    {
        if (title.Length < 2) return false;
        if (string.Equals(title, repoName, StringComparison.OrdinalIgnoreCase)) return false;
        if (new[] { "Claude Code", "Codex", "PowerShell", "Windows PowerShell", "Claude", "cmd" }
            .Any(g => string.Equals(title, g, StringComparison.OrdinalIgnoreCase)))
            return false;
        if (title.StartsWith("Claude ·", StringComparison.OrdinalIgnoreCase) ||
            title.StartsWith("Codex ·", StringComparison.OrdinalIgnoreCase))
            return false;
        if (Guid.TryParse(title, out _)) return false;
        return true;
    }

    internal static string BuildAiContext(string repoName, string? branch, IReadOnlyList<string> titles,
        string nameStatus, string shortstat, string diff)
    {
        var b = new StringBuilder();
        b.Append("레포: ").AppendLine(repoName);
        // Lines are added in a fixed order: repo, then branch if present, then titles if any, then
        // changed files, then stats if present, then the trimmed diff.
        if (!string.IsNullOrWhiteSpace(branch)) b.Append("브랜치: ").AppendLine(branch);
        if (titles.Count > 0)
        {
            b.AppendLine("이 레포 터미널의 최근 작업 제목(참고용):");
            foreach (var t in titles) b.Append("- ").AppendLine(t);
        }
        b.AppendLine("변경 파일:").AppendLine(nameStatus.Trim());
        if (!string.IsNullOrWhiteSpace(shortstat)) b.Append("통계: ").AppendLine(shortstat.Trim());
        b.AppendLine("diff(일부):").Append(TruncateDiff(diff));
        return b.ToString();
    }

    internal static string TruncateDiff(string diff)
    {
        if (string.IsNullOrEmpty(diff)) return "";
        // Splitting on the per-file header and adding it back gives one segment per file. Empty
        // pieces, such as the one before the first header, are dropped.
        var parts = diff.Split("diff --git ", StringSplitOptions.RemoveEmptyEntries);
        var b = new StringBuilder();
        foreach (var part in parts)
        {
            var seg = "diff --git " + part;
            if (seg.Length > MaxDiffCharsPerFile)
                seg = seg[..MaxDiffCharsPerFile] + "\n…(이 파일 diff 생략)\n";
            // Each segment is at most 2,500 characters plus the cut marker. So four capped
            // segments fit within 12,000 characters, and a fifth triggers the trailing marker and
            // stops the loop.
            if (b.Length + seg.Length > MaxDiffChars)
            {
                b.Append("…(나머지 파일 diff 생략)\n");
                break;
            }
            b.Append(seg);
        }
        return b.ToString();
    }

    internal static string NormalizeSubject(string s)
    {
        s = s.Replace("\r", " ").Replace("\n", " ").Trim().Trim('`', '"', '\'', '“', '”').Trim();
        // The subject is flattened to one line, stripped of surrounding quotes and backticks, and
        // cut to at most 100 characters, the value of MaxStagedFiles.
        return s.Length <= MaxStagedFiles ? s : s[..MaxStagedFiles].TrimEnd();
    }

    internal static string BuildFallbackSubject(IReadOnlyList<string> files, IReadOnlyList<string> titles)
    {
        // Work titles take priority: the newest title, cut to 60 characters plus an ellipsis, with
        // a count of the others when there is more than one.
        if (titles.Count > 0)
        {
            var t = titles[0].Length > 60 ? titles[0][..60].TrimEnd() + "…" : titles[0];
            return titles.Count <= 1 ? $"chore: {t} 작업 반영" : $"chore: {t} 외 {titles.Count - 1}건 작업 반영";
        }
        // Paths are normalized to forward slashes, and top-level files get the root label.
        // Example: a/x.cs, a/y.cs and b/z.cs give directories a, a, b, so the subject names "a"
        // with three files.
        var parentDirs = files
            .Select(f => f.Replace('\\', '/'))
            .Select(f => f.Contains('/') ? f[..f.LastIndexOf('/')] : "(루트)")
            .ToArray();
        // Ties in count are broken by ordinal directory order, so the choice is stable. Files must
        // be non-empty, because First throws otherwise; the caller guarantees at least one staged
        // file.
        var groups = parentDirs.GroupBy(d => d).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).ToArray();
        var commonDir = groups.First().Key;
        if (files.Count == 1) return "chore: " + Path.GetFileName(files[0]) + " 수정";
        return $"chore: {commonDir} 등 파일 {files.Count}개 수정";
    }

    internal static string BuildMessage(string subject, string shortstat, IReadOnlyList<string> files,
        IReadOnlyList<string> titles, string source)
    {
        var b = new StringBuilder();
        b.Append(subject.Trim()).Append("\n\n");
        if (!string.IsNullOrWhiteSpace(shortstat)) b.AppendLine(shortstat.Trim());
        // Lists at most six bare file names and then a count of the rest, e.g. nine files show six
        // names plus "3".
        b.Append("파일: ").Append(string.Join(", ", files.Take(6).Select(f => Path.GetFileName(f))));
        if (files.Count > 6) b.Append($" 외 {files.Count - 6}개");
        b.AppendLine();
        if (titles.Count > 0) b.Append("작업: ").AppendLine(string.Join(" / ", titles));
        b.AppendLine();
        // The trailer records whether the subject came from the AI or from the rule.
        b.Append("Ixronex 유휴 자동 커밋").Append(source == "ai" ? " (제목: AI)" : " (제목: 규칙)").AppendLine();
        return b.ToString();
    }

    private static string FirstLine(string? s)
    {
        s = (s ?? "").Trim();
        var i = s.IndexOf('\n');
        // Returns the trimmed text before the first newline, or the whole trimmed text; null gives
        // an empty string.
        return i >= 0 ? s[..i].Trim() : s;
    }
}
