using Ixronex.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace Ixronex.Views.Dialogs;

/// <summary>
/// 프로젝트 Links 슬롯에 추가할 링크(이름 + URL)를 입력받는 다이얼로그.
/// </summary>
public partial class AddLinkDialog : HandyControl.Controls.Window
{
    /// <summary>입력된 링크 이름 (확인 후에만 유효).</summary>
    public string LinkName { get; private set; } = "";

    /// <summary>입력된 링크 URL 또는 상대경로 (확인 후에만 유효).</summary>
    public string LinkUrl { get; private set; } = "";

    /// <summary>링크 종류 — URL 참조면 null. 레포 경로("repo-path") 참조 시 설정된다.</summary>
    public string? LinkKind { get; private set; }

    /// <summary>레포 경로 참조일 때 레포 식별자(마지막 세그먼트). URL 참조면 null.</summary>
    public string? LinkRepoKey { get; private set; }

    /// <summary>레포 경로 참조일 때 레포 기준 상대경로(슬래시 구분). URL 참조면 null.</summary>
    public string? LinkPath { get; private set; }

    private readonly IReadOnlyList<string> _repoPaths;

    public AddLinkDialog(IReadOnlyList<string>? repoPaths = null)
    {
        // A null list means no repositories, so browsing falls back to the OS default folder and
        // any picked file is rejected as outside every repository.
        _repoPaths = repoPaths ?? Array.Empty<string>();
        InitializeComponent();
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>
    /// 기존 링크를 프리필해 수정 모드로 연다 — 같은 폼, 같은 자리 입력, 타이틀/버튼만 바뀐다.
    /// 레포 경로 참조는 상대경로로, URL 참조는 그대로 프리필된다.
    /// </summary>
    public AddLinkDialog(IReadOnlyList<string> repoPaths, IxronexLink existing) : this(repoPaths)
    {
        // Prefill runs on Loaded because the base constructor's Loaded handler focuses NameBox
        // first; this handler then selects the name text so typing replaces it.
        Loaded += (_, _) =>
        {
            Title = "링크 수정";
            OkButton.Content = "저장";
            NameBox.Text = existing.Name;
            // 상대경로 참조는 상대경로로 프리필, URL은 그대로.
            UrlBox.Text = existing.Kind == "repo-path" ? existing.Path : existing.Url;
            // Carrying over the existing kind keeps a repo-path link a repo-path link on save even
            // if the user never browses again.
            LinkKind = existing.Kind;
            LinkRepoKey = existing.RepoKey;
            LinkPath = existing.Path;
            NameBox.SelectAll();
            NameBox.Focus();
        };
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) => Commit();

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>상대경로 참조일 때 — 등록된 레포 안의 파일을 OS 파일 다이얼로그로 고른다.</summary>
    private void BrowseFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "레포 안의 파일 선택", Filter = "모든 파일|*.*" };
        var firstExistingRepo = _repoPaths.FirstOrDefault(Directory.Exists);

        if (firstExistingRepo != null) dlg.InitialDirectory = firstExistingRepo;

        if (dlg.ShowDialog(this) != true) return;

        // 중첩 레포에서 여러 레포가 이 파일을 포함하면 가장 안쪽(가장 구체적인) 경로가 선택된다.
        var repo = _repoPaths.Where(Directory.Exists)
                             .OrderByDescending(p => p.Length)
                             .FirstOrDefault(p => IsInsideRepo(p, dlg.FileName));
        // Files outside every existing registered repository are refused, so LinkKind stays unset
        // and the entry is treated as a URL on commit.
        if (repo == null)
        {
            MessageBox.Show("프로젝트에 등록된 레포 안의 파일을 선택해 주세요.", "Ixronex", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        LinkKind = "repo-path";
        // Trimming trailing separators first keeps GetFileName from returning an empty key for
        // paths like "C:\repo\".
        LinkRepoKey = Path.GetFileName(repo.TrimEnd('/', '\\'));
        // Example: repo "C:\src\app" and file "C:\src\app\docs\a.md" give LinkPath "docs/a.md".
        LinkPath = Path.GetRelativePath(repo, dlg.FileName).Replace('\\', '/');
        UrlBox.Text = LinkPath; // 사용자에겐 상대경로만 보여 준다
        if (string.IsNullOrWhiteSpace(NameBox.Text))
            NameBox.Text = Path.GetFileNameWithoutExtension(dlg.FileName);
    }

    /// <summary>후보 파일이 레포 폴더 안에 있는지(경계까지) — 접두어 비교의 'C:\et' vs 'C:\etc' 오판 방지.</summary>
    private static bool IsInsideRepo(string repo, string candidate)
    {
        // Full paths are compared so relative or oddly separated inputs resolve the same way; a
        // different drive yields a rooted result, which is rejected below.
        var rel = Path.GetRelativePath(Path.GetFullPath(repo), Path.GetFullPath(candidate));
        return rel != ".." && !rel.StartsWith(".." + Path.DirectorySeparatorChar)
            && !Path.IsPathRooted(rel);
    }

    private void Box_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Commit();
    }

    private void Commit()
    {
        LinkName = NameBox.Text.Trim();
        LinkUrl = UrlBox.Text.Trim();
        // Empty name or target leaves the dialog open with no result; nothing is reported to the
        // user.
        if (string.IsNullOrEmpty(LinkName) || string.IsNullOrEmpty(LinkUrl)) return;

        if (LinkKind == "repo-path")
        {
            // 레포 경로 참조는 URL 정규화를 건너뛴다(https:// 접두가 붙지 않도록).
            LinkPath = LinkUrl.Replace('\\', '/');
            LinkUrl = $"repo://{LinkRepoKey}/{LinkPath}";
        }
        else
        {
            // Clearing the repo fields makes any non-repo entry a plain URL, discarding stale
            // values from an earlier browse.
            LinkKind = null;
            LinkRepoKey = null;
            LinkPath = null;
            if (!LinkUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !LinkUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                LinkUrl = "https://" + LinkUrl;
            }
        }
        DialogResult = true;
    }
}
