/*
 * A modal dialog that collects a script's name, command, description, memo, shell, execution mode,
 * on-exit behaviour and optional repo key, and exposes them through read-only properties. The
 * editing constructor chains to the plain one, then fills the controls from an existing script
 * once the window has loaded. Shell, on-exit and repo values are mapped to and from combo-box
 * indexes in both directions, so the item order in the markup must match these switches. Callers
 * should read the results only after ShowDialog returns true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ixronex.Models;

namespace Ixronex.Views.Dialogs;

public partial class AddScriptDialog : HandyControl.Controls.Window
{
    /// <summary>
    /// Placeholder placed first in the repo box; choosing it turns into a null repo key on confirm.
    /// </summary>
    private const string NoRepoItem = "(레포 없음)";

    private readonly IReadOnlyList<string> _repoKeys;

    public string ScriptMemo { get; private set; }
    public ExecMode ScriptExecMode { get; private set; }
    public OnExit ScriptOnExit { get; private set; }
    public string ScriptRepoKey { get; private set; }

    public string ScriptName { get; private set; } = "";
    public string ScriptCommand { get; private set; } = "";
    public string ScriptDescription { get; private set; } = "";
    public ShellType ScriptShell { get; private set; } = ShellType.PowerShell;

    /// <param name="repoKeys">선택 가능한 레포 key 전체 — 비우면 레포 선택 영역 숨김</param>
    public AddScriptDialog(IReadOnlyList<string> repoKeys = null)
    {
        // Null becomes an empty list, so later Count checks need no null test; an empty list hides
        // the repo row.
        _repoKeys = repoKeys ?? Array.Empty<string>();

        InitializeComponent();
        // Must come after InitializeComponent, because it uses RepoRow and RepoBox, which the
        // markup creates.
        SetupRepoBox();

        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>수정 모드 — 기존 값 채움</summary>
    public AddScriptDialog(IxronexScript existing, IReadOnlyList<string> repoKeys = null) : this(repoKeys)
    {
        Title = "스크립트 수정";
        Loaded += (_, _) =>
        {
            ConfirmButton.Content = "저장";

            SelectRepo(existing.RepoKey);
            NameBox.Text = existing.Name;
            CommandBox.Text = existing.Command;
            DescriptionBox.Text = existing.Description;
            MemoBox.Text = existing.Memo ?? "";
            // Index 0 is PowerShell, 1 Cmd, 2 Bash; any other shell value shows as PowerShell.
            ShellBox.SelectedIndex = existing.Shell switch
            {
                ShellType.Cmd => 1,
                ShellType.Bash => 2,
                _ => 0
            };
            // Only the background case is handled here; otherwise the radio buttons and the exit
            // row keep their markup state.
            if (existing.ExecMode == ExecMode.Background)
            {
                RadioBackground.IsChecked = true;
                OnExitRow.Visibility = Visibility.Collapsed;
            }
            // Set even when the row is hidden, so switching back to terminal shows the stored
            // choice.
            OnExitBox.SelectedIndex = existing.OnExit switch
            {
                OnExit.Keep => 1,
                OnExit.Close => 2,
                _ => 0
            };

            NameBox.SelectAll();
            NameBox.Focus();
        };
    }

    private void SetupRepoBox()
    {
        if (_repoKeys.Count == 0)
        {
            RepoRow.Visibility = Visibility.Collapsed;
            return;
        }

        // Items end up as the placeholder followed by the keys in order, so index 0 always means
        // no repo.
        RepoBox.Items.Add(NoRepoItem);
        foreach (var key in _repoKeys)
            RepoBox.Items.Add(key);
        RepoBox.SelectedIndex = 0;
    }

    private void SelectRepo(string repoKey)
    {
        if (_repoKeys.Count == 0 || string.IsNullOrWhiteSpace(repoKey))
            return; // 레포 영역 숨김/무관 — (레포 없음) 유지

        // Unknown keys are appended and selected. For example, with keys a and b the items are
        // placeholder, a, b; an existing key c is added at index 3 and selected.
        var idx = RepoBox.Items.IndexOf(repoKey);
        if (idx < 0)
            idx = RepoBox.Items.Add(repoKey); // 설정에 없는 key는 그대로 유지

        RepoBox.SelectedIndex = idx;
    }

    private void BrowseFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "스크립트 파일 선택",
            Filter = "스크립트 파일|*.ps1;*.bat;*.cmd;*.sh;*.py;*.js|모든 파일|*.*"
        };

        if (dlg.ShowDialog() != true)
            return;

        CommandBox.Text = dlg.FileName;

        // 확장자로 Shell 유추
        var ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
        // Uses the same indexes as ShellBox. For example, ".CMD" becomes ".cmd", which maps to 1;
        // .py and .js fall back to PowerShell.
        ShellBox.SelectedIndex = ext switch
        {
            ".bat" or ".cmd" => 1,
            ".sh" => 2,
            _ => 0
        };

        // 이름이 비어 있으면 파일명으로 채움
        if (string.IsNullOrWhiteSpace(NameBox.Text))
            NameBox.Text = Path.GetFileNameWithoutExtension(dlg.FileName);
    }

    private void ExecMode_Changed(object sender, RoutedEventArgs e)
    {
        // OnExitRow can still be null if the event fires while the markup is being loaded.
        if (OnExitRow == null) return;
        OnExitRow.Visibility = RadioTerminal.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        ScriptName = NameBox.Text.Trim();
        ScriptCommand = CommandBox.Text.Trim();
        ScriptDescription = DescriptionBox.Text.Trim();
        // A blank memo is stored as null, while a blank description stays an empty string.
        ScriptMemo = string.IsNullOrWhiteSpace(MemoBox.Text) ? null : MemoBox.Text.Trim();

        // The check runs after trimming, so a whitespace-only name fails; the four text properties
        // are already overwritten when it returns here.
        if (string.IsNullOrEmpty(ScriptName) || string.IsNullOrEmpty(ScriptCommand))
        {
            MessageBox.Show("이름과 명령을 입력해 주세요.", "Ixronex", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ScriptShell = ShellBox.SelectedIndex switch
        {
            1 => ShellType.Cmd,
            2 => ShellType.Bash,
            _ => ShellType.PowerShell
        };

        ScriptExecMode = RadioBackground.IsChecked == true ? ExecMode.Background : ExecMode.Terminal;

        // With no repos, ScriptRepoKey is not assigned and stays null.
        if (_repoKeys.Count > 0)
        {
            var picked = RepoBox.SelectedItem as string;
            ScriptRepoKey = (picked == null || picked == NoRepoItem) ? null : picked;
        }

        // Background mode always gives Auto, whatever the hidden combo box holds.
        ScriptOnExit = ScriptExecMode == ExecMode.Background
            ? OnExit.Auto
            : OnExitBox.SelectedIndex switch
            {
                1 => OnExit.Keep,
                2 => OnExit.Close,
                _ => OnExit.Auto
            };

        // Setting DialogResult closes the modal window, and ShowDialog returns true.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
