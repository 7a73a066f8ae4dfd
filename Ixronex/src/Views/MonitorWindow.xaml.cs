using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.ViewModels;

namespace Ixronex.Views;

/// <summary>
/// The tray's monitoring window: process diagnostics and the state of the tracked terminal
/// sessions, for the workspace of the current desktop.
/// </summary>
public partial class MonitorWindow : Window
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(2);

    private readonly WorkspaceViewModel _workspace;
    private readonly bool _ownsWorkspace;
    private readonly DispatcherTimer _refreshTimer;

    /// <summary>
    /// <paramref name="ownsWorkspace"/> is true when the caller created the view model for this
    /// window only; it is then stopped and disposed when the window closes. A view model borrowed
    /// from a main window is left alone.
    /// </summary>
    public MonitorWindow(WorkspaceViewModel workspace, bool ownsWorkspace)
    {
        InitializeComponent();
        _workspace = workspace;
        _ownsWorkspace = ownsWorkspace;
        DataContext = workspace;

        _refreshTimer = new DispatcherTimer { Interval = RefreshInterval };
        _refreshTimer.Tick += (_, _) => RefreshDiagnostics();

        workspace.TerminalSessions.SessionsChanged += OnSessionsChanged;
        Loaded += (_, _) =>
        {
            RefreshDiagnostics();
            ShowSessions(_workspace.TerminalSessions.Current);
            _refreshTimer.Start();
        };
        Closed += OnClosed;
    }

    /// <summary>The store raises this on its scan thread; the list is updated on the UI thread.</summary>
    private void OnSessionsChanged(ImmutableArray<TerminalSession> sessions)
    {
        Dispatcher.BeginInvoke(new Action(() => ShowSessions(sessions)));
    }

    private void ShowSessions(IReadOnlyList<TerminalSession> sessions)
    {
        SessionList.ItemsSource = sessions
            .OrderBy(s => s.DesktopName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.Repo, StringComparer.OrdinalIgnoreCase)
            .ToList();
        SessionsHeader.Text =
            $"터미널 세션 {sessions.Count(s => s.IsRunning)}개 실행 중 · 작업 중 {sessions.Count(s => s.IsActive)}개 · 추적 {sessions.Count}개";
    }

    private void RefreshDiagnostics()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            var uptime = DateTime.Now - process.StartTime;
            DiagnosticsText.Text =
                $"세션 {AppSession.CurrentSessionId[..8]} · 가동 {uptime:d\\.hh\\:mm\\:ss} · 창 {Application.Current.Windows.Count}\n" +
                $"메모리 ws={process.WorkingSet64 / (1024 * 1024)}MB private={process.PrivateMemorySize64 / (1024 * 1024)}MB " +
                $"managed={GC.GetTotalMemory(false) / (1024 * 1024)}MB · handles={process.HandleCount} threads={process.Threads.Count}" +
                (RuntimeDiagnostics.SuppressNonessentialGdi ? "\nGDI 사용량이 높아 부가 GDI 작업을 끈 상태" : "");
        }
        catch (Exception ex)
        {
            DiagnosticsText.Text = "진단을 읽지 못했습니다: " + ex.Message;
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _refreshTimer.Stop();
        _workspace.TerminalSessions.SessionsChanged -= OnSessionsChanged;
        if (!_ownsWorkspace) return;
        try
        {
            _workspace.StopRealtimeSync();
            _workspace.Dispose();
        }
        catch (Exception ex)
        {
            LogService.Error("Monitor.Close", ex);
        }
    }
}
