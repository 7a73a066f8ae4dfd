/*
 * Scans Markdown files under the repo paths that exist, filters them by file name when searching,
 * sorts newest first and caps the list, then turns each file into an MdFileItem row. Each row gets
 * a line count, a project, a repo name and the longest matching base path. When not searching,
 * favorites missing from the list are appended. The results are then marshalled to the dispatcher
 * to replace DocItems and DocItemsAll. MdFileItem derives its display strings from these stored
 * values.
 */
#nullable enable
using System.IO;
using System.Windows;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel
{
    /// <summary>등록된 repo 경로의 md 파일을 스캔해 DocItems 를 채운다(백그라운드 실행용).</summary>
    private void LoadDocs(List<string> repoPaths, string search, bool searching, int? take)
    {
        try
        {
            // ToList walks the disk once, so the name filter, the ordering and the later index all
            // reuse this same FileInfo list.
            IEnumerable<FileInfo> files = repoPaths
                .Where(Directory.Exists)
                .SelectMany(EnumerateMarkdownFiles)
                .Select(p => new FileInfo(p))
                .ToList();
            if (searching)
                files = files.Where(f => f.Name.Contains(search, StringComparison.OrdinalIgnoreCase));

            var ordered = files.OrderByDescending(f => f.LastWriteTime);
            // A search is capped at 200 results whatever take is. Without a search and with take
            // null, every file is listed.
            IEnumerable<FileInfo> limited = searching ? ordered.Take(200)
                : take.HasValue ? ordered.Take(take.Value) : ordered;

            var allProjects = _projectsConfig.Projects;

            MdFileItem ToItem(FileInfo f)
            {
                int lineCount = 0;
                try
                {
                    // Files of 2 MiB or more keep LineCount 0, and so do unreadable ones because
                    // the exception is swallowed. LineCountDisplay then shows nothing.
                    if (f.Length < 2 * 1024 * 1024)
                        lineCount = File.ReadAllLines(f.FullName).Length;
                }
                catch
                {
                }

                string projectName = "";
                // The first project with any RepoPath that is a case-insensitive prefix of the
                // file path wins, so the order of Projects settles overlaps.
                foreach (var project in allProjects)
                {
                    if (project.RepoPaths.Any(rp => f.FullName.StartsWith(rp, StringComparison.OrdinalIgnoreCase)))
                    {
                        projectName = project.Name;
                        break;
                    }
                }

                // This is the immediate parent folder, e.g. C:\r\app\docs\a.md gives "docs", not
                // the repo root.
                var repoName = Path.GetFileName(Path.GetDirectoryName(f.FullName) ?? "") ?? "";
                // Taking the longest prefix picks the most specific path: with C:\r and C:\r\app
                // registered, C:\r\app\x.md gets C:\r\app.
                var repoBasePath = repoPaths
                    .Where(rp => f.FullName.StartsWith(rp, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(rp => rp.Length)
                    .FirstOrDefault() ?? "";

                return new MdFileItem
                {
                    FilePath = f.FullName,
                    DisplayName = f.Name,
                    LastWritten = f.LastWriteTime,
                    LineCount = lineCount,
                    ProjectName = projectName,
                    RepoName = repoName,
                    RepoBasePath = repoBasePath,
                };
            }

            var mdFiles = limited.Select(f => ToItem(f)).ToList();

            if (!searching)
            {
                var listed = mdFiles.Select(m => m.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Favorites are added only if they exist and lie under a repo path. They can push
                // the row count past take, and the listed set keeps them from appearing twice.
                foreach (var favPath in _pathsConfig.FavoriteDocPaths)
                {
                    if (!listed.Contains(favPath) && File.Exists(favPath)
                        && repoPaths.Any(rp => favPath.StartsWith(rp, StringComparison.OrdinalIgnoreCase)))
                        mdFiles.Add(ToItem(new FileInfo(favPath)));
                }
            }

            // The doc search ranks every scanned document, not only the listed ones.
            var index = searching ? null : ordered.Select(f => mdFiles.FirstOrDefault(m => m.FilePath == f.FullName) ?? ToItem(f)).ToList();

            // Invoke blocks until the UI collections are replaced. If Application.Current is null,
            // nothing is published.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                DocItems.Clear();
                foreach (var item in mdFiles)
                    DocItems.Add(item);
                // During a search the index is null, so DocItemsAll keeps its previous contents.
                if (index != null) DocItemsAll = index;
            });
        }
        catch (Exception ex)
        {
            // On any failure DocItems and DocItemsAll stay as they were.
            LogService.Error("RefreshDocs", ex);
        }
    }
}

/// <summary>mdFiles 행 단위. context doc 폴더 fs scan 결과</summary>
public class MdFileItem
{
    public string FilePath { get; set; } = "";
    public string DisplayName { get; set; } = "";   // 부모폴더 접두어 X, 파일명 그대로
    public DateTime LastWritten { get; set; }
    public bool IsFavorite { get; set; }

    /// <summary>파일이 속한 프로젝트 이름 - 프로젝트의 RepoPaths prefix로 매칭</summary>
    public string ProjectName { get; set; } = "";

    /// <summary>소속 repo 이름(파일의 직속 부모 폴더명)</summary>
    public string RepoName { get; set; } = "";

    /// <summary>등록된 RepoPaths 중 이 파일이 속하는 가장 긴 prefix</summary>
    public string RepoBasePath { get; set; } = "";

    public string LastWrittenDisplay
    {
        get
        {
            var diff = DateTime.Now - LastWritten;
            if (diff.TotalMinutes < 1) return "방금";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}분 전";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}시간 전";
            if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}일 전";
            // Seven to 29 days show weeks, e.g. 10 days gives "1주 전". From 30 days on, only the
            // month and day are shown.
            if (diff.TotalDays < 30) return $"{(int)(diff.TotalDays / 7)}주 전";
            return LastWritten.ToString("MM-dd");
        }
    }

    public int LineCount { get; set; }
    public string LineCountDisplay => LineCount > 0 ? $"{LineCount}줄" : "";

    /// <summary>
    /// Falls back to RepoName and then to an empty badge.
    /// </summary>
    public string ProjectBadge => !string.IsNullOrEmpty(ProjectName) ? ProjectName
                                 : (!string.IsNullOrEmpty(RepoName) ? RepoName : "");
}
