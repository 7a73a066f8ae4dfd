using Ixronex.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace Ixronex.Views.Dialogs;

/// <summary>
/// 레포 스크립트(등록 실행파일/명령) 추가·수정 다이얼로그.
/// 수정 모드에서는 레포 선택이 비활성화된다.
/// </summary>
public partial class AddRepoScriptDialog : HandyControl.Controls.Window
{
    /// <summary>사용자가 선택한 레포 경로 (OK 후에만 유효).</summary>
    public string SelectedRepoPath { get; private set; } = "";

    /// <summary>입력된 스크립트 정의 (OK 후에만 유효).</summary>
    public IxronexFileScript Script { get; private set; } = new();

    private readonly IReadOnlyList<string> _repoPaths;

    public AddRepoScriptDialog(IReadOnlyList<string> repoPaths)
    {
        _repoPaths = repoPaths;
        InitializeComponent();
        // Runs before any Loaded handler, so single-repository dialogs already have
        // SelectedRepoPath set when prefill happens.
        SetupRepoBox();
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>
    /// 기존 레포 스크립트를 프리필해 수정 모드로 연다.
    /// </summary>
    public AddRepoScriptDialog(IReadOnlyList<string> repoPaths, IxronexFileScript existing, string existingRepoPath)
        : this(repoPaths)
    {
        Title = "레포 스크립트 수정";
        // Set eagerly so the repository is preserved even if it no longer appears in repoPaths and
        // RepoBox stays unselected.
        SelectedRepoPath = existingRepoPath;

        Loaded += (_, _) =>
        {
            ConfirmButton.Content = "저장";

            // 레포 선택: 같은 경로 찾아서 선택하고 비활성화
            string? matchedRepo = _repoPaths.FirstOrDefault(p =>
                string.Equals(p, existingRepoPath, System.StringComparison.OrdinalIgnoreCase));
            // Index lookup uses exact equality against the case-insensitively matched entry, so it
            // finds that same element; -1 means no match.
            int matchedIndex = matchedRepo != null ? Enumerable.Range(0, _repoPaths.Count).FirstOrDefault(i=>_repoPaths[i] == matchedRepo,-1):-1;

            if (matchedIndex >= 0)
                RepoBox.SelectedIndex = matchedIndex;
            // The repository is locked in edit mode, so AddButton_Click keeps existingRepoPath
            // instead of reading RepoBox.
            RepoBox.IsEnabled = false;

            // 정의 프리필
            NameBox.Text = existing.Name;
            DescriptionBox.Text = existing.Description;
            CmdBox.Text = existing.Cmd;

            // 쉘
            ShellBox.SelectedIndex = existing.Shell?.ToLowerInvariant() switch
            {
                "ps" or "powershell" or "pwsh" => 1,
                "cmd" => 2,
                "bash" => 3,
                _ => 0
            };

            // 실행 방식
            if (existing.ExecMode?.ToLowerInvariant() == "background")
            {
                RadioBackground.IsChecked = true;
                // Background mode hides the exit row; terminal is assumed to be the XAML default.
                OnExitRow.Visibility = Visibility.Collapsed;
            }

            // 종료 시
            OnExitBox.SelectedIndex = existing.OnExit?.ToLowerInvariant() switch
            {
                "keep" => 1,
                "close" => 2,
                _ => 0
            };

            NameBox.SelectAll();
            NameBox.Focus();
        };
    }

    /// <summary>
    /// 경로가 2개 이상일 때만 레포 선택을 표시, 1개면 자동 선택.
    /// </summary>
    private void SetupRepoBox()
    {
        // With no repositories the box stays empty and SelectedRepoPath stays "", so commands are
        // saved without path conversion.
        if (_repoPaths.Count == 1)
        {
            RepoRow.Visibility = Visibility.Collapsed;
            SelectedRepoPath = _repoPaths[0];
            return;
        }

        // 레포별 표시 이름 계산: 경로에서 폴더명 추출
        foreach (var path in _repoPaths)
        {
            // RepoBox indices match _repoPaths indices because items are added in the same order.
            string name = Path.GetFileName(path.TrimEnd('/', '\\'));
            RepoBox.Items.Add(name);
        }
        RepoBox.SelectedIndex = 0;
    }

    private void ExecMode_Changed(object sender, RoutedEventArgs e)
    {
        // Radio Checked events can fire during InitializeComponent before OnExitRow exists.
        if (OnExitRow == null) return;
        // 터미널 모드일 때만 '종료 시' 표시
        OnExitRow.Visibility = RadioTerminal.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        string cmd = CmdBox.Text.Trim();

        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(cmd))
        {
            MessageBox.Show("이름과 명령을 입력해 주세요.", "Ixronex",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 경로 선택 (경로가 1개뿐이면 이미 설정됨, 2개 이상이면 index 사용)
        if (_repoPaths.Count > 1 && RepoBox.IsEnabled)
        {
            int repoIndex = RepoBox.SelectedIndex;
            // Guards against a missing selection; with zero repositories this branch is skipped
            // entirely.
            if (repoIndex < 0 || repoIndex >= _repoPaths.Count)
            {
                MessageBox.Show("레포를 선택해 주세요.", "Ixronex",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            SelectedRepoPath = _repoPaths[repoIndex];
        }

        // 쉘 — "auto"는 null 저장. 수정 모드에서 값이 있었는데 auto로 돌리면 null.
        string? shell = null;
        if (ShellBox.SelectedItem is System.Windows.Controls.ComboBoxItem shellItem
            && shellItem.Tag is string shellVal
            && shellVal != "auto")
            shell = shellVal;

        // 실행 방식 — 기본 "terminal"은 null 저장
        string? execMode = RadioBackground.IsChecked == true ? "background" : null;

        // 종료 시 — "auto"는 null 저장 (터미널 모드에서만 의미 있음)
        string? onExit = null;
        if (RadioTerminal.IsChecked == true
            && OnExitBox.SelectedItem is System.Windows.Controls.ComboBoxItem exitItem
            && exitItem.Tag is string exitVal
            && exitVal != "auto")
            onExit = exitVal;

        // 레포 경로 추출 — 레포 경로가 포함된 부분을 상대경로로 변환
        string convertedCmd = cmd;
        bool wasConverted = false;
        if (!string.IsNullOrEmpty(SelectedRepoPath))
        {
            // A backslash is appended so the prefix only matches at a folder boundary, not "C:\et"
            // inside "C:\etc".
            string repoRoot = SelectedRepoPath.TrimEnd('/', '\\') + "\\";
            // 레포 경로가 포함된 모든 경로 부분을 찾아서 변환
            string newCmd = System.Text.RegularExpressions.Regex.Replace(cmd, @"""(" + System.Text.RegularExpressions.Regex.Escape(repoRoot) + @"[^""]*)""|(" + System.Text.RegularExpressions.Regex.Escape(repoRoot) + @"\S+)", match =>
            {
                // Group 1 is a quoted path, which may contain spaces; group 2 is an unquoted path
                // ending at whitespace.
                string actualPath = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
                // Example: repoRoot "C:\app\" and "C:\app\tools\run.ps1" give "tools\run.ps1".
                string suffix = actualPath.Substring(repoRoot.Length).TrimStart('\\', '/');
                if (match.Groups[1].Success)
                    return $"\"{suffix}\""; // 따옴표 있음
                return suffix; // 따옴표 없음
            }, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // The confirmation is shown only when at least one path was actually rewritten.
            if (newCmd != cmd)
            {
                convertedCmd = newCmd;
                wasConverted = true;
            }
        }

        if (wasConverted)
        {
            var confirm = MessageBox.Show(
                $"명령에 포함된 레포 경로를 상대경로로 변환합니다.\n\n" +
                $"변환 전:\n{cmd}\n\n변환 후:\n{convertedCmd}\n\n" +
                $"이대로 저장할까요?",
                "경로 변환",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information);
            // Cancelling leaves the dialog open so the command can still be edited.
            if (confirm != MessageBoxResult.OK)
                return;
        }

        Script = new IxronexFileScript
        {
            Name = name,
            Description = DescriptionBox.Text.Trim(),
            Cmd = convertedCmd,
            Shell = shell,
            ExecMode = execMode,
            OnExit = onExit
        };
        DialogResult = true;
    }

    /// <summary>
    /// 파일 찾아보기 — 레포 경로 기준으로 초기 폴더 설정.
    /// </summary>
    private void BrowseScript_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "스크립트 파일 선택",
            Filter = "스크립트 파일|*.ps1;*.bat;*.cmd;*.sh;*.py;*.js;*.ts;*.rb;*.lua|모든 파일|*.*"
        };

        // 레포 선택에 맞춰 초기 폴더 설정
        string? repoPath = _repoPaths.Count == 1
            ? _repoPaths[0]
            : _repoPaths.Count > 1 && RepoBox.SelectedIndex >= 0
                ? _repoPaths[RepoBox.SelectedIndex]
                : null;

        if (repoPath != null && Directory.Exists(repoPath))
            dlg.InitialDirectory = repoPath;

        if (dlg.ShowDialog(this) != true) return;

        var selectedFile = dlg.FileName;

        // 선택된 파일이 레포 경로 안에 있으면 상대경로로 변환
        if (repoPath != null)
        {
            // Same boundary rule as in AddButton_Click; files outside the repository keep their
            // absolute path.
            string repoRoot = repoPath.TrimEnd('/', '\\') + "\\";
            if (selectedFile.StartsWith(repoRoot, System.StringComparison.OrdinalIgnoreCase))
            {
                // .\ 형태로 변환
                string suffix = selectedFile.Substring(repoRoot.Length).TrimStart('\\', '/');
                // Example: "C:\app\scripts\a.bat" under "C:\app" becomes ".\scripts\a.bat".
                selectedFile = ".\\" + suffix;
            }
        }

        CmdBox.Text = selectedFile;

        // 이름이 비어있으면 파일명(확장자 제외)으로 채우기
        if (string.IsNullOrWhiteSpace(NameBox.Text))
            NameBox.Text = Path.GetFileNameWithoutExtension(dlg.FileName);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
