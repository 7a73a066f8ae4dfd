/*
 * Connects a workspace view model supplied as DataContext to a TerminalSlotsViewModel and turns
 * clicks and right-click menus into operations on the shared TerminalSlotStore. Attach runs on
 * load, or when the DataContext changes while loaded. It rebuilds the model, subscribes to
 * workspace and project changes to refresh the catalog, and starts a one-second timer that pushes
 * the current virtual desktop. Detach undoes all of that and cancels the lifetime token, so
 * awaited activations that finish after unload leave the status text alone. Each action either
 * activates a live session, opens a restore or close window, or launches a slot through a
 * TerminalSlotLauncher, and reports its result or error in StatusText.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.ViewModels;
using Ixronex.Views.Dialogs;

namespace Ixronex.Views.Controls;

public partial class TerminalSlotsPanel : UserControl
{
    /// <summary>
    /// Dependency property so the XAML can bind to the model; in this code only Attach and Detach
    /// assign it.
    /// </summary>
    public static readonly DependencyProperty ModelProperty =
        DependencyProperty.Register(nameof(Model), typeof(TerminalSlotsViewModel), typeof(TerminalSlotsPanel));
    public TerminalSlotsViewModel? Model
    {
        get => (TerminalSlotsViewModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    private readonly VirtualDesktopService _desktops = new();
    private WorkspaceViewModel? _workspace;
    /// <summary>
    /// Polls virtual desktops on the UI thread, because this code subscribes to no desktop-change
    /// event.
    /// </summary>
    private readonly DispatcherTimer _desktopTimer;
    /// <summary>
    /// Created in Attach and cancelled and disposed in Detach; Terminal_Click captures its token so
    /// it can tell the panel was detached while it was awaiting.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// Blocks a second Terminal_Click while one activation is still awaiting; it is reset in that
    /// handler's finally block.
    /// </summary>
    private bool _activating;

    public TerminalSlotsPanel()
    {
        InitializeComponent();
        _desktopTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _desktopTimer.Tick += (_, _) => UpdateDesktop();
        // A DataContext change before load is ignored because OnLoaded will attach anyway.
        DataContextChanged += (_, _) => { if (IsLoaded) Attach(); };
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => Attach();
    private void OnUnloaded(object sender, RoutedEventArgs e) => Detach();

    private void Attach()
    {
        // Detaching first unsubscribes the previous workspace and disposes the previous model;
        // without it, handlers would stack on each DataContext change.
        Detach();
        // A DataContext that is not a workspace leaves the panel detached with Model null.
        if (DataContext is not WorkspaceViewModel workspace) return;
        _workspace = workspace;
        _lifetime = new CancellationTokenSource();
        Model = new TerminalSlotsViewModel(workspace.TerminalSessions, Dispatcher, TerminalSlotStore.Shared);
        workspace.PropertyChanged += WorkspaceChanged;
        workspace.Projects.CollectionChanged += ProjectsChanged;
        workspace.RepoItems.CollectionChanged += ProjectsChanged;
        // Initial pushes, so the panel does not wait for the first collection event or timer tick.
        UpdateCatalog();
        UpdateDesktop();
        _desktopTimer.Start();
    }

    private void Detach()
    {
        _desktopTimer.Stop();
        // Cancel comes before Dispose so pending handlers observe cancellation instead of a
        // disposed source.
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = null;
        // The timer and token are cleared even when nothing was attached; only the
        // workspace-specific cleanup needs _workspace.
        if (_workspace is null) return;
        _workspace.PropertyChanged -= WorkspaceChanged;
        _workspace.Projects.CollectionChanged -= ProjectsChanged;
        _workspace.RepoItems.CollectionChanged -= ProjectsChanged;
        Model?.Dispose();
        Model = null; _workspace = null;
    }

    private void WorkspaceChanged(object? sender, PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(WorkspaceViewModel.SelectedProject)) UpdateCatalog(); }
    private void ProjectsChanged(object? sender, NotifyCollectionChangedEventArgs e) => UpdateCatalog();
    private void UpdateCatalog()
    {
        if (_workspace is null) return;
        // The all-projects sentinel is never sent as a project; in home mode null is passed as the
        // selection instead of the selected project.
        Model?.UpdateCatalog(_workspace.Projects.Where(p => p != WorkspaceViewModel.AllProjectsSentinel).ToArray(),
            _workspace.IsHomeMode ? null : _workspace.SelectedProject);
    }
    private void UpdateDesktop()
    { Model?.UpdateDesktop(_desktops.GetCurrentDesktopId().ToString("N"), _desktops.GetAllDesktops().Select(d => d.Id.ToString("N")).ToArray()); }

    private async void Terminal_Click(object sender, RoutedEventArgs e)
    {
        // Ignores the click while busy or detached, or when the sender is not a button bound to an
        // indicator.
        if (_activating || _workspace is null || _lifetime is null ||
            sender is not Button { DataContext: TerminalSlotIndicatorViewModel item }) return;
        _activating = true;
        var token = _lifetime.Token;
        StatusText.Text = item.IsLive ? "터미널로 이동 중…" : "새 터미널 시작을 확인하는 중…";
        try
        {
            if (item.IsLive)
            {
                // The live path assumes Session is set whenever IsLive is true.
                var result = await TerminalSlotActivation.ActivateAsync(item.Session!, _workspace.TerminalSessions, token);
                // After a detach the token is cancelled, so the result is dropped rather than
                // written to a panel that is no longer attached.
                if (!token.IsCancellationRequested) StatusText.Text = result.Activated ? "" : result.Reason;
                return;
            }
            var slot = item.Slot; if (slot is null) return;
            // An interrupted slot, or a failed one whose start mode was not NewConversation, goes
            // to the restore window in Resume mode. InterruptedIds applies the same rule.
            if (slot.State == TerminalSlotState.Interrupted ||
                (slot.State == TerminalSlotState.Failed && slot.StartMode != TerminalSlotStartMode.NewConversation))
            {
                OpenRestore([slot.Id], TerminalSlotStartMode.Resume);
                StatusText.Text = ""; // 복원 창이 이후에 이어받는다
                return;
            }
            // While a slot is starting or closing, only a status message is shown and nothing is
            // launched.
            if (slot.State is TerminalSlotState.Starting or TerminalSlotState.Closing)
            { StatusText.Text = "프로세스가 살아 있거나 생존을 확인 중입니다. 기존 TERMINALS에서 창 없는 세션 상태를 확인해 주세요."; return; }
            var launcher = new TerminalSlotLauncher(TerminalSlotStore.Shared, _workspace.TerminalSessions, new TerminalSlotLaunchBackend());
            // Passes false here, while the new-conversation menu actions pass true.
            var opened = await launcher.OpenAsync(slot.Id, false, token);
            if (!token.IsCancellationRequested) StatusText.Text = opened.Activated ? "" : opened.Reason;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!token.IsCancellationRequested) StatusText.Text = ex.Message; }
        finally { _activating = false; }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // A plain left click always adds a Claude slot; the other kinds come from the right-click
        // menu.
        if (sender is Button { DataContext: TerminalSlotRepoViewModel repo })
            AddSlot(repo, TerminalSlotKind.Claude);
    }
    private void Add_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Offers every kind only when the repo allows creation; marking the event handled at the
        // end stops further routing of the right click.
        if (sender is not Button { DataContext: TerminalSlotRepoViewModel repo } button || !repo.CanCreate) return;
        var menu = new ContextMenu { PlacementTarget = button };
        foreach (var kind in new[] { TerminalSlotKind.Claude, TerminalSlotKind.ClaudeRc, TerminalSlotKind.Codex, TerminalSlotKind.CellDev })
        {
            var item = new MenuItem { Header = kind == TerminalSlotKind.ClaudeRc ? "Claude RC" : kind.ToString() };
            // Each foreach iteration gets a fresh kind variable, so every menu item adds its own
            // kind.
            item.Click += (_, _) => AddSlot(repo, kind);
            menu.Items.Add(item);
        }
        menu.IsOpen = true; e.Handled = true;
    }

    private async void AddSlot(TerminalSlotRepoViewModel repo, TerminalSlotKind kind)
    {
        // CanCreate is checked again because the menu may have been built before the repo state
        // changed.
        if (_workspace is null || !repo.CanCreate) return;
        var dialog = new TerminalSlotWindow(repo.Project, repo.Name, repo.Path, kind: kind) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.Result is not { } definition) return;
        try
        {
            // The slot is stored before launching. If the launch fails, the slot stays in the
            // store and the reason is shown.
            var slot = TerminalSlotStore.Shared.Add(repo.Project, repo.Name, definition.Name, definition.Kind,
                definition.WorkingDirectoryRelative, definition.DesktopId, definition.WindowGroup);
            var launcher = new TerminalSlotLauncher(TerminalSlotStore.Shared, _workspace.TerminalSessions, new TerminalSlotLaunchBackend());
            // No token is passed here, so this launch is not cancelled by Detach.
            var opened = await launcher.OpenAsync(slot.Id, false);
            StatusText.Text = opened.Activated ? "" : opened.Reason;
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private void Slot_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only indicators backed by a stored Slot get this menu.
        if (sender is not Button { DataContext: TerminalSlotIndicatorViewModel { Slot: { } slot } item } button) return;
        var menu = new ContextMenu { PlacementTarget = button };
        // Editing needs a writable store and no pending close operation.
        var edit = new MenuItem { Header = "자리 설정…", IsEnabled = TerminalSlotStore.Shared.CanWrite && slot.CloseOperationId == null };
        edit.Click += (_, _) => EditSlot(slot);
        // Opening a new conversation is allowed only when nothing is live and the slot is not
        // starting, running or closing.
        var freshCurrent = new MenuItem
        {
            Header = "새 대화로 열기…",
            IsEnabled = !item.IsLive && slot.State is not (TerminalSlotState.Starting or TerminalSlotState.Running or TerminalSlotState.Closing)
        };
        freshCurrent.Click += async (_, _) =>
        {
            if (_workspace is null) return;
            if (System.Windows.MessageBox.Show(Window.GetWindow(this),
                "'" + slot.Name + "'을 새 대화로 엽니다. 기존 대화를 이어가지 않습니다.",
                "새 대화", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question)
                != System.Windows.MessageBoxResult.OK) return;
            try
            {
                // True is passed here, matching the new-conversation meaning of this menu item.
                var opened = await new TerminalSlotLauncher(TerminalSlotStore.Shared, _workspace.TerminalSessions,
                    new TerminalSlotLaunchBackend()).OpenAsync(slot.Id, true);
                StatusText.Text = opened.Activated ? "" : opened.Reason;
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        };
        menu.Items.Add(freshCurrent);
        menu.Items.Add(edit);
        var freshAs = new MenuItem
        {
            Header = "다른 종류로 새 대화 열기…",
            IsEnabled = !item.IsLive && slot.State is not (TerminalSlotState.Starting or TerminalSlotState.Running or TerminalSlotState.Closing)
        };
        foreach (var kind in new[] { TerminalSlotKind.Claude, TerminalSlotKind.ClaudeRc, TerminalSlotKind.Codex, TerminalSlotKind.CellDev })
        {
            var option = new MenuItem { Header = kind == TerminalSlotKind.ClaudeRc ? "Claude RC" : kind.ToString() };
            // A record copy with only Kind replaced goes to the editor, so the changed kind is
            // saved before the slot is opened.
            option.Click += (_, _) => EditSlot(slot with { Kind = kind }, openAfterSave: true);
            freshAs.Items.Add(option);
        }
        menu.Items.Add(freshAs);
        // Detach mode is chosen whenever a process may still exist: live, starting, closing, or
        // store evidence other than Dead. Remove then receives true.
        var detach = item.IsLive
            || slot.State is TerminalSlotState.Starting or TerminalSlotState.Closing
            || TerminalSlotStore.Shared.ProcessEvidence(slot) != SlotProcessEvidence.Dead;
        var remove = new MenuItem { Header = detach ? "자리 연결만 해제…" : "빈 자리 제거…", IsEnabled = TerminalSlotStore.Shared.CanWrite && slot.CloseOperationId == null };
        remove.Click += (_, _) =>
        {
            var prompt = detach
                ? "'" + slot.Name + "'의 자리 연결만 해제합니다. 실행 중인 터미널은 닫지 않습니다. 계속할까요?"
                : "'" + slot.Name + "' 자리를 제거할까요?";
            if (System.Windows.MessageBox.Show(Window.GetWindow(this), prompt, "자리 제거",
                System.Windows.MessageBoxButton.OKCancel) != System.Windows.MessageBoxResult.OK) return;
            try { TerminalSlotStore.Shared.Remove(slot.Id, detach); }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        };
        menu.Items.Add(remove);
        // Enabled to follow up on an existing close operation, or to start one for a live Claude
        // slot; other kinds show an explanatory header and are disabled.
        var close = new MenuItem
        {
            Header = slot.CloseOperationId != null ? "마감 진행·중단…"
                : slot.Kind == TerminalSlotKind.Claude ? "문서화하고 종료…"
                : "문서화·자동 종료는 Claude만 지원",
            IsEnabled = slot.CloseOperationId != null || (item.IsLive && slot.Kind == TerminalSlotKind.Claude)
        };
        close.Click += (_, _) => OpenClose([slot.Id]);
        menu.Items.Add(close);
        // Resume needs a Claude slot that is not live and has no pending launch attempt or close
        // operation. The handoff item below uses the same condition.
        var resume = new MenuItem
        {
            Header = slot.Kind == TerminalSlotKind.ClaudeRc ? "RC는 정확한 대화 재개 불가"
                : (slot.Kind == TerminalSlotKind.Claude ? "기존 대화 이어가기…" : "이 종류는 정확한 복원 미지원"),
            IsEnabled = slot.Kind == TerminalSlotKind.Claude && !item.IsLive && slot.LaunchAttemptId == null && slot.CloseOperationId == null
        };
        resume.Click += (_, _) => OpenRestore([slot.Id], TerminalSlotStartMode.Resume);
        menu.Items.Add(resume);
        var handoff = new MenuItem
        {
            Header = "인계 문서로 새 대화 시작…",
            IsEnabled = slot.Kind == TerminalSlotKind.Claude && !item.IsLive && slot.LaunchAttemptId == null && slot.CloseOperationId == null
        };
        handoff.Click += (_, _) => OpenRestore([slot.Id], TerminalSlotStartMode.Handoff);
        menu.Items.Add(handoff);
        menu.IsOpen = true; e.Handled = true;
    }

    private async void EditSlot(TerminalSlot slot, bool openAfterSave = false)
    {
        // The editor needs the repo path on disk; if it cannot be resolved, only a status message
        // is shown.
        var path = TerminalSlotStore.Shared.ResolveRepoPath(slot);
        if (path is null) { StatusText.Text = "레포 경로를 먼저 확인해 주세요."; return; }
        var dialog = new TerminalSlotWindow(slot.ProjectName, slot.RepoKey, path, slot, openAfterSave: openAfterSave) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.Result is not { } definition) return;
        try
        {
            TerminalSlotStore.Shared.Edit(definition);
            // If the panel detached while the dialog was open, the edit is kept but nothing is
            // opened.
            if (openAfterSave && _workspace is not null)
            {
                var opened = await new TerminalSlotLauncher(TerminalSlotStore.Shared, _workspace.TerminalSessions,
                    new TerminalSlotLaunchBackend()).OpenAsync(slot.Id, true);
                StatusText.Text = opened.Activated ? "" : opened.Reason;
            }
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        // The first, disabled item shows the scope: the repo name, or a whole-repo label when the
        // button is not bound to a repo.
        var scope = button.DataContext is TerminalSlotRepoViewModel r ? r.Name : "전체 레포";
        var menu = new ContextMenu { PlacementTarget = button };
        menu.Items.Add(new MenuItem { Header = scope, IsEnabled = false });
        if (button.DataContext is TerminalSlotRepoViewModel repScope)
        {
            var addSlot = new MenuItem { Header = "터미널 자리 추가…", IsEnabled = repScope.CanCreate };
            // Reuses Add_Click with the same button, so this adds a Claude slot.
            addSlot.Click += (_, _) => Add_Click(button, new RoutedEventArgs());
            menu.Items.Add(addSlot);
        }
        // The ids are captured when the menu opens; every action in this menu uses that snapshot.
        var ids = ScopeIds(button.DataContext).ToArray();
        // Enabled only if the batch selector would pick at least one slot among the scoped ids.
        var open = new MenuItem { Header = "빈 자리 모두 열기…", IsEnabled = TerminalSlotStore.Shared.CanWrite && TerminalSlotBatchOpen.Select(TerminalSlotStore.Shared.Current.Where(s => ids.Contains(s.Id))).Count > 0 };
        open.Click += async (_, _) => await OpenBatchAsync(ids);
        menu.Items.Add(open);
        var interruptedIds = InterruptedIds(ids).ToArray();
        var resumeAll = new MenuItem { Header = "중단된 세션 모두 이어가기…", IsEnabled = interruptedIds.Length != 0 };
        // Uses the default Resume mode.
        resumeAll.Click += (_, _) => OpenRestore(interruptedIds);
        menu.Items.Add(resumeAll);
        var close = new MenuItem { Header = "문서화하고 종료 / 진행…", IsEnabled = ids.Length != 0 };
        close.Click += (_, _) => OpenClose(ids);
        menu.Items.Add(close);
        menu.IsOpen = true;
    }

    /// <summary>
    /// For a repo, only indicators backed by a slot count; otherwise every slot in the store
    /// counts. The result is lazy and is evaluated by whoever enumerates it.
    /// </summary>
    private System.Collections.Generic.IEnumerable<string> ScopeIds(object context) => context is TerminalSlotRepoViewModel r
        ? r.Terminals.Where(t => t.Slot != null).Select(t => t.Id)
        : TerminalSlotStore.Shared.Current.Select(s => s.Id);
    private void CloseProgress_Click(object sender, RoutedEventArgs e)
    { if (sender is Button button) OpenClose(ScopeIds(button.DataContext)); }
    private System.Collections.Generic.IEnumerable<string> InterruptedIds(System.Collections.Generic.IEnumerable<string> ids)
    {
        var wanted = ids.ToHashSet();
        // Same interrupted-or-resumable-failure rule as in Terminal_Click.
        return TerminalSlotStore.Shared.Current.Where(s => wanted.Contains(s.Id)
            && (s.State == TerminalSlotState.Interrupted || (s.State == TerminalSlotState.Failed && s.StartMode != TerminalSlotStartMode.NewConversation)))
            .Select(s => s.Id);
    }
    private void RestoreNotice_Click(object sender, RoutedEventArgs e)
    { if (sender is Button button) OpenRestore(InterruptedIds(ScopeIds(button.DataContext))); }
    private void OpenRestore(System.Collections.Generic.IEnumerable<string> ids, TerminalSlotStartMode mode = TerminalSlotStartMode.Resume)
    {
        if (_workspace is null) return;
        var restore = TerminalSlotRestoreService.For(_workspace.TerminalSessions);
        // Show rather than ShowDialog, so the panel stays usable while the window is open.
        new TerminalSlotRestoreWindow(TerminalSlotStore.Shared, restore, ids, mode) { Owner = Window.GetWindow(this) }.Show();
    }
    private void OpenClose(System.Collections.Generic.IEnumerable<string> ids)
    {
        if (_workspace is null) return;
        new TerminalSlotCloseWindow(TerminalSlotStore.Shared, TerminalSlotCloseService.For(_workspace.TerminalSessions),
            ids, new ConfigService()) { Owner = Window.GetWindow(this) }.Show();
    }
    private async Task OpenBatchAsync(string[] ids)
    {
        if (_workspace is null) return;
        // Re-selects against the current store, because slots may have changed since the menu was
        // built.
        var targets = TerminalSlotBatchOpen.Select(TerminalSlotStore.Shared.Current.Where(s => ids.Contains(s.Id)));
        if (targets.Count == 0) return;
        var routes = string.Join("\n", targets.Select(s => $"{s.ProjectName}/{s.RepoKey} · {s.Name} ({s.Kind}) · {s.DesktopId}"));
        if (System.Windows.MessageBox.Show(Window.GetWindow(this), $"빈 자리 {targets.Count}개를 새 대화로 엽니다. 관리자는 마지막에 생성합니다.\n\n{routes}", "일괄 생성 확인",
            System.Windows.MessageBoxButton.OKCancel) != System.Windows.MessageBoxResult.OK) return;

        // Disposed when the method returns; the window handlers check finished, which is set
        // first, so they do not cancel after that.
        using var cancel = new CancellationTokenSource();
        var progress = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14) };
        var stop = new Button { Content = "남은 생성 중단", Margin = new Thickness(14) };
        var content = new DockPanel();
        DockPanel.SetDock(stop, Dock.Bottom);
        content.Children.Add(stop);
        content.Children.Add(new ScrollViewer { Content = progress });
        var window = new Window { Title = "터미널 일괄 생성", Width = 560, Height = 380, Content = content, Owner = Window.GetWindow(this) };
        var finished = false;
        // Closing the progress window before the batch ends cancels the remaining launches.
        window.Closed += (_, _) => { if (!finished) cancel.Cancel(); };
        // While running, the button cancels; after completion it is relabelled and closes the
        // window.
        stop.Click += (_, _) => { if (finished) window.Close(); else cancel.Cancel(); };
        window.Show();

        var launcher = new TerminalSlotLauncher(TerminalSlotStore.Shared, _workspace.TerminalSessions, new TerminalSlotLaunchBackend());
        int done = 0;
        // Targets are launched one at a time, each awaited before the next.
        foreach (var target in targets)
        {
            if (cancel.IsCancellationRequested) break;
            try
            {
                var result = await launcher.OpenAsync(target.Id, false, cancel.Token);
                progress.Text += $"{target.Name}: {(result.Activated ? "생성 확인" : result.Reason)}\n";
                // done counts every launch that returned, even when it was not activated. For
                // example, with 3 targets where one returns a reason and one throws, the summary
                // shows 2/3.
                done++;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { progress.Text += $"{target.Name}: {ex.Message}\n"; }
            // Stops the batch once the store can no longer be written.
            if (!TerminalSlotStore.Shared.CanWrite) break;
        }
        // Set before the summary and relabel, so the window handlers switch to their finished
        // behaviour.
        finished = true;
        progress.Text += $"\n처리 {done}/{targets.Count} · 실패한 자리는 개별 메뉴에서 확인 후 재시도하세요.";
        stop.Content = "닫기";
    }
}
