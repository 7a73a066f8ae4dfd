using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ixronex.Services;

namespace Ixronex.Views.Dialogs;

/// <summary>
/// Installs a project's missing repos on this PC: each repo goes to "&lt;install folder&gt;\&lt;repo
/// folder name&gt;", is checked there (clone, reuse an existing clone, or blocked), and is cloned
/// on Install. Repos the server does not have can be created empty on the server first. The
/// installed ones are returned in ResultPaths as (old path, new path).
/// </summary>
public partial class InstallProjectDialog : HandyControl.Controls.Window
{
    private readonly string _operationId;
    private readonly InstallDialogActions _actions;
    private readonly ObservableCollection<InstallRepoItem> _items;
    private bool _installing;

    /// <summary>Repos installed or linked, as (configured path, path on this PC).</summary>
    public List<(string OldPath, string NewPath)> ResultPaths { get; } = new();

    public InstallProjectDialog(string projectName, List<InstallRepoRequest> repos, string baseDir,
        string operationId, InstallDialogActions actions)
    {
        _operationId = operationId;
        _actions = actions;
        _items = new ObservableCollection<InstallRepoItem>(repos.Select(r => new InstallRepoItem(r)));

        InitializeComponent();
        Title = $"'{projectName}' 설치";
        HeaderText.Text = $"'{projectName}' 프로젝트의 레포 {repos.Count}개가 이 PC에 없습니다. 설치할 폴더를 확인하세요.";
        RepoList.ItemsSource = _items;
        // Setting the text runs the first validation through TextChanged.
        BaseDirBox.Text = baseDir;
    }

    private void BaseDirBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_installing) Revalidate();
    }

    private void CloneUrl_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!_installing) Revalidate();
    }

    /// <summary>Recomputes every row's destination and checks it.</summary>
    private void Revalidate()
    {
        var baseDir = BaseDirBox.Text.Trim();
        foreach (var item in _items)
            item.Destination = DestinationFor(baseDir, item);
        foreach (var item in _items)
        {
            var others = _items.Where(i => i != item).Select(i => i.Destination).Where(d => d.Length > 0).ToList();
            item.ApplyValidation(InstallPathValidator.Validate(item.Destination, item.CloneUrl, others));
        }
        UpdateSummary();
    }

    /// <summary>The repo keeps the folder name of its configured path.</summary>
    private static string DestinationFor(string baseDir, InstallRepoItem item)
    {
        if (baseDir.Length == 0) return "";
        var folder = Path.GetFileName(item.OldPath.TrimEnd('\\', '/'));
        if (string.IsNullOrEmpty(folder)) folder = item.RepoName;
        try { return Path.Combine(baseDir, folder); }
        catch (ArgumentException) { return ""; }
    }

    private void UpdateSummary()
    {
        var ready = _items.Count(i => i.CanProceed);
        SummaryText.Text = $"{ready}/{_items.Count}개 설치 가능";
        InstallButton.IsEnabled = !_installing && ready > 0;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "설치 폴더 선택", Multiselect = false };
        if (Directory.Exists(BaseDirBox.Text.Trim())) dlg.InitialDirectory = BaseDirBox.Text.Trim();
        if (dlg.ShowDialog(this) == true) BaseDirBox.Text = dlg.FolderName;
    }

    /// <summary>Reads the server's repo list again and fills in the clone URLs it now knows.</summary>
    private async void ReloadServer_Click(object sender, RoutedEventArgs e)
    {
        var (repos, error) = await _actions.ReloadServerReposAsync();
        foreach (var item in _items)
        {
            if (repos == null)
            {
                if (string.IsNullOrWhiteSpace(item.CloneUrl)) item.Lookup = ServerRepoLookup.LookupFailed;
                continue;
            }
            var match = repos.FirstOrDefault(r => r.Name.Equals(item.RepoName, StringComparison.OrdinalIgnoreCase));
            item.Lookup = match != null ? ServerRepoLookup.Found : ServerRepoLookup.NotOnServer;
            if (match != null && string.IsNullOrWhiteSpace(item.CloneUrl)) item.CloneUrl = match.CloneUrl;
        }
        LogService.Log("RepoInstall", $"op={_operationId} reload-server ok={repos != null} error={error}");
        Revalidate();
    }

    /// <summary>Creates the repo empty on the server and uses its clone URL.</summary>
    private async void CreateEmptyRepo_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not InstallRepoItem item) return;
        if (sender is Button button) button.IsEnabled = false;
        item.SetRuntimeStatus("서버에 만드는 중…");
        var (url, error) = await _actions.CreateEmptyRepoAsync(item.RepoName);
        if (sender is Button b) b.IsEnabled = true;
        if (string.IsNullOrWhiteSpace(url))
        {
            item.SetRuntimeStatus("생성 실패", error ?? "");
            LogService.Log("RepoInstall", $"op={_operationId} create-empty failed repo={item.RepoName} error={error}");
            return;
        }
        item.CloneUrl = url;
        item.Lookup = ServerRepoLookup.Found;
        LogService.Log("RepoInstall", $"op={_operationId} create-empty ok repo={item.RepoName}");
        Revalidate();
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        Revalidate();
        var ready = _items.Where(i => i.CanProceed).ToList();
        if (ready.Count == 0) return;

        _installing = true;
        InstallButton.IsEnabled = false;
        BaseDirBox.IsEnabled = false;
        // Esc (the cancel button) must not close the dialog while clones run.
        CloseButton.IsEnabled = false;
        var failed = 0;
        foreach (var item in ready)
        {
            if (ResultPaths.Any(r => r.OldPath == item.OldPath)) continue;
            if (!item.ShouldClone)
            {
                ResultPaths.Add((item.OldPath, item.Destination));
                item.SetRuntimeStatus("연결됨", "");
                LogService.Log("RepoInstall", $"op={_operationId} reuse repo={item.RepoName} dest={item.Destination}");
                continue;
            }

            item.SetRuntimeStatus("클론 중…", "");
            var (ok, output) = await Task.Run(() => Clone(item.CloneUrl, item.Destination));
            LogService.Log("RepoInstall", $"op={_operationId} clone repo={item.RepoName} dest={item.Destination} ok={ok}");
            if (ok)
            {
                ResultPaths.Add((item.OldPath, item.Destination));
                item.SetRuntimeStatus("설치됨", "");
            }
            else
            {
                failed++;
                item.SetRuntimeStatus("클론 실패", output.Trim());
            }
        }
        _installing = false;
        BaseDirBox.IsEnabled = true;
        CloseButton.IsEnabled = true;

        // Everything went in: done. Otherwise the failures stay visible; closing then still
        // reports the repos that did install.
        if (failed == 0 && _items.All(i => ResultPaths.Any(r => r.OldPath == i.OldPath)))
        {
            DialogResult = true;
            return;
        }
        CloseButton.Content = "닫기";
        UpdateSummary();
    }

    /// <summary>git clone into the destination, creating its parent folders first.</summary>
    private static (bool Ok, string Output) Clone(string url, string destination)
    {
        using var guard = RepoInstallGuard.Begin(destination);
        var parent = Path.GetDirectoryName(destination);
        if (string.IsNullOrEmpty(parent)) return (false, "잘못된 경로입니다.");
        try { Directory.CreateDirectory(parent); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return (false, ex.Message); }
        return GitService.RunGit(parent, $"clone \"{url}\" \"{destination}\"", timeoutMs: 30 * 60_000);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (_installing) return;
        DialogResult = ResultPaths.Count > 0;
    }
}
