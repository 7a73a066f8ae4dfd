using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Services.Layout;
using Ixronex.ViewModels;
using Ixronex.Views;
using Velopack;
using DrawingIcon = System.Drawing.Icon;
using Ixronex.Helpers;
using DrawingPoint = System.Drawing.Point;
using IoPath = System.IO.Path;

namespace Ixronex;

public partial class App : Application
{
    // Ixronex v2 호환 유지 (마이그레이션 기간).
    private const string MachineMutexName = "Global\\Ixronex.Singleton.V2";

    private Mutex? _machineMutex;

    // 렌더 전용 예외 폭주 감지 (watchdog). 렌더 채널은 첫 실패 후 회복되지 않는 상태가 되는데,
    // 트레이 바운스가 새 창을 복제 생성하면 그 복제가 또 죽어 폭주한다 (2026-07-28 사고).
    // 아래 임계 초과 시 셀프재기동 예약(짧은 경합 재실행 → 끝나면 자동 기동) + 프로세스 종료.
    private readonly Queue<DateTime> _renderErrorTimes = new();
    private bool _renderWatchdogTripped;
    private TaskbarIcon? _trayIcon;
    private ToastOverlayWindow? _toastOverlay;

    // 세션 잠금 중에는 토스트를 띄우지 않는다. 화면보호기 실행 여부는 표시 시점에 따로 확인한다.
    private volatile bool _isSessionLocked;

    // 모니터링 창 — 진단/세션 상태 표시 용도.
    private MonitorWindow? _monitorWindow;

    private bool _isExplicitShutdown;

    /// <summary>Generic Host (DI 컨테이너 + HostedService).</summary>
    private IHost? _host;

    /// <summary>지연 트레이 메뉴 재구축 디바운스 (Re-entrancy 방지).</summary>
    private DispatcherTimer? _trayRebuildTimer;

    // 창을 새 가상 데스크톱에 띄웠을 때 그 desktopId를 InstanceState에 영속화한다.
    // 다음 cold start에서 RestoreLastSession이 이 목록을 읽어 GUID별로 창을 재생성한다.
    // 재진입 위험을 피하려고 명시적 시점에만 호출: 창 생성/닫힘, 종료.
    private DispatcherTimer? _persistSessionTimer;

    // 마지막 팔로워 동기화 1회 안전 범위의 진행 상태 (트리거 중첩 실행·과밀 방지용).
    private bool _leaveSyncInFlight;

    /// <summary>마지막 팔로워 동기화 — 유휴(50분) 관찰 타이머. 60초마다 틱.</summary>
    private DispatcherTimer? _idleSyncTimer;

    /// <summary>조용한 구간 동안 이미 동기화했는가 — 중복 방지 무장(armed) 플래그. 다시 끌 때 재무장.</summary>
    private bool _idleSyncArmed = true;
    private const int IdleSyncPollSec = 60;
    private DateTime _lastLeaveSyncUtc = DateTime.MinValue;
    private const int LeaveSyncCooldownSec = 20;

    private const int DefaultIdleSyncMinutes = 50;

    private AppUpdateService? _updateService;

    private readonly Dictionary<Guid, MainWindow> _windowsByDesktop = new();

    public IServiceProvider? ServiceProvider => _host?.Services;

    private void ScheduleTrayMenuRebuild()
    {
        if (_trayIcon is null) return;
        // The timer is created once and reused. Stop then Start restarts the 100 ms interval, so a
        // burst of calls gives one rebuild after the last call.
        if (_trayRebuildTimer is null)
        {
            _trayRebuildTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _trayRebuildTimer.Tick += (_, _) =>
            {
                // Stopped inside Tick so the rebuild runs once per burst instead of repeating
                // every 100 ms.
                _trayRebuildTimer.Stop();
                // Checked again because ExplicitShutdown may have disposed the tray between
                // scheduling and the tick.
                if (_trayIcon is not null)
                    _trayIcon.ContextMenu = BuildTrayContextMenu();
            };
        }
        _trayRebuildTimer.Stop();
        _trayRebuildTimer.Start();
    }

    /// <summary>
    /// DI 컨테이너의 VirtualDesktopService. 호스트가 없으면(기동 전·종료 후) 로컬 인스턴스로 폴백한다.
    /// </summary>
    private VirtualDesktopService Vd =>
        ServiceProvider?.GetService<VirtualDesktopService>() ?? new VirtualDesktopService();

    /// <summary>명시적 종료가 진행 중인가.</summary>
    public bool IsExplicitShutdown => _isExplicitShutdown;

    /// <summary>명시적 종료 진입점. 백그라운드 잡을 먼저 stop한 뒤 Shutdown.</summary>
    public void ExplicitShutdown()
    {
        // Re-entrant calls return at once. Closing windows below raises Closed handlers that can
        // call back into timers and shutdown logic.
        if (_isExplicitShutdown)
            return;

        _isExplicitShutdown = true;
        // Saved before any window is closed. Each Closed handler removes its key from
        // _windowsByDesktop, so saving afterwards would find an empty snapshot and skip the save.
        SaveLastSessionDesktops();
        try
        {
            _trayRebuildTimer?.Stop();
        }
        catch
        {
            // UI 업데이트 실패는 종료 경로를 막지 않는다.
        }
        // Nulling the timer makes a later ScheduleTrayMenuRebuild create a new one, but the
        // _trayIcon null check there stops it first.
        _trayRebuildTimer = null;
        // 보류 중인 영속화 타이머도 정리. SaveLastSessionDesktops는 위에서 직접 호출했으니
        // 타이머 잔존분은 중복 작업일 뿐이지만 핸들 해제는 명시적으로.
        try
        {
            _persistSessionTimer?.Stop();
        }
        catch
        {
            // UI 업데이트 실패는 종료 경로를 막지 않는다.
        }
        // Window Closed handlers below call SchedulePersistSession, which creates a new timer. It
        // is harmless because the dispatcher stops at Shutdown.
        _persistSessionTimer = null;
        // TaskbarIcon은 WPF Application이 IDisposable로 받아주지 않으므로 명시Dispose.
        try
        {
            _trayIcon?.Dispose();
        }
        catch
        {
            // UI 업데이트 실패는 종료 경로를 막지 않는다.
        }
        _trayIcon = null;

        // ToList snapshots the collection, because Close removes windows from Application.Windows
        // during the loop.
        foreach (var w in Windows.OfType<Window>().ToList())
        {
            try
            {
                w.Close();
            }
            catch
            {
                // Close 실패 시 무시하고 전체 종료 파이프라인은 이어간다.
            }
        }

        if (_host is not null)
        {
            // StopAsync 가 어떤 이유로든 블록하면 종료 파이프라인도 같이 멈추므로 timeout 적용.
            try
            {
                // With a 3 s limit, a stuck hosted service delays exit by at most that long,
                // assuming the services honour the token.
                using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                // This blocks the UI thread synchronously. Hosted services that marshal back to
                // the Dispatcher during stop would wait until the timeout.
                _host.StopAsync(stopCts.Token).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                LogService.Error("Host.Stop", ex);
            }

            try
            {
                _host.Dispose();
            }
            catch
            {
                // 백그라운드 서비스 정리 실패 시에도 앱 종료는 이어가야 한다.
            }
            _host = null;
        }
        Shutdown();
    }

    private void AddProjectFooter_Click(object sender, RoutedEventArgs e)
    {
        // The footer button carries the combo box in Tag. Any other sender is ignored.
        if (sender is not Button { Tag: ComboBox combo })
            return;
        // The dropdown is closed before the command runs, so a dialog opened by the command is not
        // hidden behind the popup.
        combo.IsDropDownOpen = false;
        if (combo.DataContext is WorkspaceViewModel workspace && workspace.AddProjectCommand.CanExecute(null))
            workspace.AddProjectCommand.Execute(null);
        // Marked handled so the click does not also select the item under the button in the combo
        // box.
        e.Handled = true;
    }

    private void HomeProject_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ComboBox combo })
            return;
        combo.IsDropDownOpen = false;
        if (combo.DataContext is WorkspaceViewModel workspace)
            workspace.SelectedProject = WorkspaceViewModel.AllProjectsSentinel;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // IXRONEX_RENDER_MODE=hardware이면 GPU 가속으로 기동.
        // 기본은 소프트웨어 래스터화 — 하드웨어 렌더링은 GPU 메모리를 많이 들고 간다.
        // 렌더 모드와 RenderCapability.Tier는 기동 직후 진단용으로 기록한다.
        var hwRender = string.Equals(
            Environment.GetEnvironmentVariable("IXRONEX_RENDER_MODE"), "hardware", StringComparison.OrdinalIgnoreCase);
        // ProcessRenderMode has to be set before any window is created to affect the whole
        // process, so it comes before base.OnStartup.
        if (!hwRender)
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        base.OnStartup(e);
        Directory.CreateDirectory(ConfigService.AppDataPath);
        LogService.Initialize();
        // Tier is packed in the high word of RenderCapability.Tier, so the shift gives 0, 1 or 2.
        LogService.Log("App", $"render mode={(hwRender ? "hardware" : "SoftwareOnly")} tier={RenderCapability.Tier >> 16}");

        LogService.Log("App", "=== Ixronex 시작 ===");
        // 물려받은 Claude Code 세션 환경변수 스크럽.
        // 앱 기동 환경에 CLAUDE_CODE_ENTRYPOINT 등이 남아 있으면 하위 Claude Code 세션이 오동작할 수 있다.
        // DI/호스트 기동 전 프로세스 전역을 정화한다.
        {
            // The scrub runs before BuildHost, so every child process started by hosted services
            // inherits the cleaned environment.
            var scrubbedClaudeEnv = InheritedClaudeSessionEnv.Scrub();
            if (scrubbedClaudeEnv.Count > 0)
                LogService.Log("App", "물려받은 Claude 세션 환경변수 제거: " + string.Join(",", scrubbedClaudeEnv));

            // pwsh 7에서 물려받은 PSModulePath는 Machine/User 레지스트리 값으로 복원한다.
            if (InheritedClaudeSessionEnv.ScrubPsModulePath())
                LogService.Log("App", "물려받은 pwsh 7 PSModulePath를 레지스트리 값으로 복원");
        }
        // RuntimeDiagnostics를 HostedService 시작보다 먼저 등록한다.
        RuntimeDiagnostics.CriticalGdiPressure += OnCriticalGdiPressure;
        StartRuntimeDiagnostics();
        UiThreadHogMonitor.Start(Dispatcher);

        // Installed before the mutex check, so failures during handoff also reach the handlers.
        SetupGlobalExceptionHandlers();

        // initiallyOwned plus createdNew: only the first process on the machine ("Global\\") owns
        // the mutex. A second process does not own it and must not call ReleaseMutex.
        _machineMutex = new Mutex(initiallyOwned: true, MachineMutexName, out var createdNew);
        if (!createdNew)
        {
            // 기존 인스턴스가 mutex를 보유. 기존 인스턴스에 위임만 한 뒤 mutex를 해제하고 종료한다.
            //
            // Win11 Insider / Tier1 Preview / 신흥 OS에서 GetWindowThreadProcessId 등 PInvoke가
            // 첫 호출에서 0을 돌려주는 환경이 있어, process-name 스캔 대신 named pipe ping으로 판정한다.
            // ping 응답 = 기존 인스턴스가 살아 있음 (mutex 잡혔는데 응답 없음 = zombie 케이스도 자연스럽게 잡힘).
            _ = Task.Run(async () =>
            {
                try
                {
                    await TryHandoffToExistingInstanceAsync();
                }
                catch (Exception ex)
                {
                    LogService.Error("Handoff", ex);
                }
                finally
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        // This disposes without ReleaseMutex, since this process never owned the
                        // mutex.
                        _machineMutex?.Dispose();
                        _machineMutex = null;
                        Shutdown();
                    });
                }
            });
            // Returning here skips host, tray and Exit wiring, so the Exit handler below is never
            // attached for a second instance.
            return;
        }

        var swStartup = Stopwatch.StartNew();
        _host = BuildHost();
        var tHostBuild = swStartup.ElapsedMilliseconds;
        // HostedService 시작. pipe 서버는 바로 뒤에서 기동해
        // 더블클릭 직후 두 번째 인스턴스가 ping 응답을 받을 수 있게 한다.
        _host.StartAsync().GetAwaiter().GetResult();
        var tHostStart = swStartup.ElapsedMilliseconds - tHostBuild;
        var tBeforePipeServer = swStartup.ElapsedMilliseconds;
        try
        {
            // The pipe server starts right after the hosted services, before the tray and window,
            // so a second instance launched during a slow first window still gets a ping reply. A
            // failure here is logged so startup can continue without handoff support.
            _host.Services.GetRequiredService<IxronexPipeServer>().Start();
        }
        catch (Exception ex)
        {
            LogService.Error("IxronexPipeServer.Start", ex);
        }
        var tStartPipeServerStart = swStartup.ElapsedMilliseconds - tBeforePipeServer;
        LogService.Log("Startup",
            $"host build={tHostBuild}ms start(hosted services)={tHostStart}ms pipeServer(resolve+start)={tStartPipeServerStart}ms");

        GitIxronexAuthService.AuthFailureRaised += OnGitIxronexAuthFailed;

        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        StartIdleSyncTimer();
        _updateService = new AppUpdateService();
        _updateService.Start();

        // 디스플레이 topology의 단일 권위 등록. Host.StartAsync 이후에만 해석한다.
        // 실패해도 기동을 중단하지 않는다.
        try
        {
            var topologyService = ServiceProvider?.GetService<DisplayTopologyService>();
            if (topologyService is not null)
            {
                // Refresh runs before SetDisplayTopology, so the context service never sees an
                // unread topology.
                topologyService.Refresh(DateTime.UtcNow);
                ServiceProvider?.GetService<IxronexContextService>()?.SetDisplayTopology(topologyService);
            }
        }
        catch (Exception ex)
        {
            LogService.Error("DisplayTopology", ex);
        }

        LogMonitorInventory();

        // 트레이는 창보다 먼저 띄운다. 구시대 BootSequence 전훈: 메인 창 넘치면 트레이도 안 뜸.
        var tBeforeTray = swStartup.ElapsedMilliseconds;
        // The tray is created before the first window, so the app stays reachable from the tray
        // even if window creation throws.
        InitTrayIcon();
        var tTray = swStartup.ElapsedMilliseconds - tBeforeTray;

        // Either flag suppresses the first window, but the tray, host and timers still start.
        // Session restore also never runs in this case, because it is chained from
        // CreateAndShowMainWindow.
        var startHidden = e.Args.Any(a =>
            string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase));
        var tBeforeWindow = swStartup.ElapsedMilliseconds;
        if (!startHidden)
            CreateAndShowMainWindow();
        var tWindow = swStartup.ElapsedMilliseconds - tBeforeWindow;
        LogService.Log("Startup",
            $"tray={tTray}ms firstWindow={tWindow}ms " +
            $"sinceHostBuild={swStartup.ElapsedMilliseconds}ms hidden={startHidden}");

        // 두 번째 인스턴스의 ShowMainWindow 요청 수락
        IxronexPipeServer.ShowMainWindowRequested += OnShowMainWindowRequested;

        // 콜드 스타트 핫패스: RepoMonitor와 GitIxronex SyncCredentialOnStartup(로컬 git 프로세스)을
        // 첫 창 표시 이후로 지연한다.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            try
            {
                var repoMonitor = _host?.Services.GetRequiredService<RepoMonitorService>();
                // _host can already be null here if ExplicitShutdown ran before this callback.
                if (repoMonitor is not null)
                {
                    var remoteCmd = _host!.Services.GetRequiredService<RemoteCommandService>();
                    repoMonitor.TerminalCommandRequested += remoteCmd.Handle;
                    var remoteLaunch = _host!.Services.GetRequiredService<RemoteLaunchService>();
                    repoMonitor.TerminalCreateRequested += remoteLaunch.Handle;
                    // SSE 재연결 직후 대기열 적재 — 끊김 중 도착분이 무한 대기하지 않게
                    repoMonitor.SseConnectionChanged += connected => { if (connected) remoteLaunch.PumpPending(); };
                    var ixronexCtxForRepo = _host.Services.GetRequiredService<IxronexContextService>();
                    // 즉시 조회도 대상 산정을 IxronexContextService와 공유한다. 공급자는 매 호출 재평가.
                    var configSvcForRepo = _host.Services.GetRequiredService<ConfigService>();
                    // The provider is a lambda, so LoadProjects is read again on every call and
                    // project edits are picked up without a re-register.
                    ixronexCtxForRepo.SetRepoDescriptorProvider(() =>
                        RepoMonitorService.BuildRepoDescriptors(configSvcForRepo.LoadProjects()));
                }
                repoMonitor?.Start();
            }
            catch (Exception ex)
            {
                LogService.Error("RepoMonitor.Start", ex);
            }

            // GitIxronex 인증이 유효한데 로컬 git 자격 증명이 누락/불일치면 자동 복구.
            // 구시대 교훈: PowerShell fire-and-forget 경로에서 자격 증명 줄이 throw로 유실됨 → 그대로 옮기지 않는다.
            // 백그라운드 스레드에서 수행한다.
            var credConfigSvc = _host?.Services.GetRequiredService<ConfigService>();
            if (credConfigSvc is not null)
            {
                Task.Run(() =>
                {
                    try { GitIxronexAuthService.SyncCredentialOnStartup(credConfigSvc); }
                    catch (Exception ex) { LogService.Error("auth.startup.refresh", ex); }
                });
            }

            // Claude Code 전용 skill 설치.
            // 첫 창 표시 후 background 스케줄: 부팅 핫패스에서 ~/.claude 읽기 블로킹을 피한다.
            Task.Run(() =>
            {
                try { GokyBundleInstaller.InstallOnStartup(); }
                catch (Exception ex) { LogService.Error("goky.bundle", ex); }
            });
        });

        // Exit runs after ExplicitShutdown or any other Shutdown path. SystemEvents handlers are
        // static, so without unsubscribing they keep this instance reachable.
        Exit += (_, _) =>
        {
            try
            {
                SystemEvents.SessionSwitch -= OnSessionSwitch;
            }
            catch
            {
                // SystemEvents 구독 해제 실패는 조용히 무시해 이어서 백그라운드 자원을 정리해 프로세스 종료가 막히지 않게 한다.
            }
            try
            {
                SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            }
            catch
            {
                // SystemEvents 구독 해제 실패는 조용히 무시해 정리를 끝낸다.
            }
            try
            {
                SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            }
            catch
            {
                // SystemEvents 구독 해제 실패는 조용히 무시해 정리를 끝낸다.
            }
            RuntimeDiagnostics.CriticalGdiPressure -= OnCriticalGdiPressure;
            try
            {
                _idleSyncTimer?.Stop();
            }
            catch
            {
                // UI 업데이트 실패는 종료 경로를 막지 않는다.
            }
            try
            {
                _updateService?.Dispose();
            }
            catch
            {
                // 백그라운드 서비스 정리 실패는 종료 경로를 막지 않는다.
            }
            try
            {
                _displaySettleTimer?.Stop();
            }
            catch
            {
                // UI 업데이트 실패는 종료 경로를 막지 않는다.
            }
            try
            {
                _runtimeDiagnosticsTimer?.Stop();
            }
            catch
            {
                // UI 업데이트 실패는 종료 경로를 막지 않는다.
            }
            try
            {
                // Only the owning (first) instance reaches this point; see the early return for
                // second instances.
                _machineMutex?.ReleaseMutex();
            }
            catch
            {
                // Mutex 해제 실패는 무시하고 정상 종료 경로의 나머지 정리를 진행한다.
            }
            _machineMutex?.Dispose();
            _machineMutex = null;
            LogService.Log("App", "=== Ixronex 정상 종료 ===");
        };
    }

    private static IHost BuildHost()
    {
        return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureServices((_, services) =>
            {
                services.AddSingleton<VirtualDesktopService>();
                services.AddSingleton<IxronexFileService>();
                services.AddSingleton<WindowArrangerService>();
                services.AddSingleton<ConfigService>();
                services.AddSingleton<Services.DragSnap.DragSnapCoordinator>();
                services.AddSingleton<Services.Layout.LayoutStateService>();
                services.AddSingleton<GitService>();
                services.AddSingleton<GitCoordinator>();

                // 원격 변경 감지.
                services.AddSingleton<RepoMonitorService>();
                services.AddSingleton<RemoteCommandService>();
                services.AddSingleton<RemoteLaunchService>();
                services.AddSingleton<GitIxronexService>();
                services.AddSingleton<IxronexContextService>();
                services.AddSingleton<TerminalMonitorService>();
                services.AddSingleton<TerminalSessionHistoryService>();
                services.AddSingleton<AllTerminalStore>();
                // 디스플레이 topology 리더. HostedService가 아닌 plain singleton으로 등록한다.
                services.AddSingleton<DisplayTopologyService>();
                services.AddSingleton<TerminalCaptureIntentQueue>();
                // TerminalCaptureIntentQueue만 등록되고 HostedService로 참조되지 않으면
                // 시작 타이머가 생기지 않는다. 명시적으로 연결한다.
                services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(sp =>
                    sp.GetRequiredService<TerminalCaptureIntentQueue>());
                // Claude 작업 완료 알림. HostedService로 시작한다.
                services.AddSingleton<WorkFinishedNotifier>();
                services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(sp =>
                    sp.GetRequiredService<WorkFinishedNotifier>());

                services.AddSingleton<TerminalScanner>();
                services.AddSingleton<ExternalAppService>();
                services.AddSingleton<IxronexPipeServer>();
                services.AddSingleton<SearchService>();
            })
            .Build();
    }

    private void SetupGlobalExceptionHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var ex = args.ExceptionObject as Exception;
            LogService.Log("FATAL", $"UnhandledException: {ex?.Message}\n{ex?.StackTrace}");
            // This handler cannot stop the runtime from terminating, so a render failure here only
            // schedules a relaunch and does not try to shut down cleanly.
            if (ex is not null && IsTransientRenderThreadError(ex))
            {
                // 렌더 채널 실패는 다이얼로그 없이 셀프재기동만 예약한다.
                TryScheduleRenderRestart();
                return;
            }
            // MessageBox is shown from whatever thread raised the exception. The process ends
            // after it is dismissed.
            MessageBox.Show(
                $"Unhandled error: {ex?.Message}\n\n{ex?.StackTrace}",
                "Ixronex – Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        DispatcherUnhandledException += (_, args) =>
        {
            // Every dispatcher exception is marked handled, so the process keeps running. This is
            // why render failures have to be counted and ended on purpose by the watchdog.
            args.Handled = true;
            // 렌더 스레드 실패는 사용자 오류가 아니므로 다이얼로그를 띄우지 않고,
            // 오버레이를 끈 뒤 watchdog에 집계한다.
            if (IsTransientRenderThreadError(args.Exception))
            {
                LogService.Error("Dispatcher", args.Exception);
                ServiceProvider?.GetService<Services.DragSnap.DragSnapCoordinator>()
                    ?.DisableOverlaysAfterRenderFailure();
                RegisterRenderFailureAndMaybeRestart();
                return;
            }
            // XAML 바인딩 구성 오류는 흔한 알림 스팸. 사용자 작업/파일 저장/창 상태는 영향 없음 → 로그에만 기록하고 다이얼로그 생략.
            if (IsBindingConfigError(args.Exception))
            {
                LogService.Error("Binding", args.Exception);
                return;
            }

            LogService.Error("Dispatcher", args.Exception);
            // 동일 메시지의 에러 다이얼로그가 짧은 간격으로 중복 표시되지 않도록 억제한다.
            if (!ShouldShowErrorDialog(args.Exception.Message))
                return;

            MessageBox.Show(
                $"UI error: {args.Exception.Message}\n\n{args.Exception.StackTrace}",
                "Ixronex – Error", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // The inner exception is preferred because the AggregateException wrapper only adds
            // noise. SetObserved keeps the exception from escalating.
            LogService.Error("UnobservedTask", args.Exception?.InnerException ?? args.Exception);
            args.SetObserved();
        };
    }

    private static readonly Dictionary<string, DateTime> _lastErrorDialogUtc = new();
    private static string _lastIdleSkipReason = "";
    private static DateTime _lastIdleSkipLogUtc = DateTime.MinValue;
    // LeaveSync 스킵 로깅 완화: 구버전은 조용한 구간에 1분마다(이유 불변) 로그를 쌓아 0.5.90 실행 로그를 61% 채웠다.
    // "조건 불충족" 스킵은 상태가 바뀌거나 이 간격이 지나야만 기록한다 (2026-07-26).
    private static readonly TimeSpan IdleSkipLogEvery = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan DisplaySettleDelay = TimeSpan.FromSeconds(2);
    private DispatcherTimer? _displaySettleTimer;
    private int _displaySettleRetries;
    private const int DisplaySettleMaxRetries = 5;
    private static readonly string[] RenderPumpFrames = new[]
    {
        "System.Windows.Media.MediaContext.Render",
        "System.Windows.Media.MediaContext.CompleteRender",
        "System.Windows.Media.MediaContext.RenderMessageHandler",
        "System.Windows.Media.MediaContext.NotifyPartitionIsZombie",
    };
    /// <summary>
    /// HRESULT of a WPF render-thread failure. IsTransientRenderThreadError also accepts any
    /// HRESULT whose upper 16 bits are 0x8898, so this constant is only the most specific member of
    /// that family.
    /// </summary>
    private const int UCEERR_RENDERTHREADFAILURE = unchecked((int)0x88980406);
    private const int RenderWatchdogWindowSec = 4;
    private const int RenderWatchdogThreshold = 10;
    private const int RenderRestartLoopGuardWindowSec = 120;
    private const int RenderRestartLoopGuardMax = 3;

    private void RegisterRenderFailureAndMaybeRestart()
    {
        if (_renderWatchdogTripped) return;

        var now = DateTime.UtcNow;
        _renderErrorTimes.Enqueue(now);
        var cutoff = now.AddSeconds(-RenderWatchdogWindowSec);
        // Sliding window: with a 4 s window and a threshold of 10, ten failures at t=0.0..3.9 s
        // trip the watchdog, while ten spread over 5 s never do because the oldest entries fall
        // out before the count reaches 10.
        while (_renderErrorTimes.Count > 0 && _renderErrorTimes.Peek() < cutoff)
            _renderErrorTimes.Dequeue();
        // Only the first failure in a quiet window takes a snapshot, so a burst records one
        // "first" snapshot rather than one per exception.
        if (_renderErrorTimes.Count == 1)
            RuntimeDiagnostics.Snapshot("render-error-first");

        if (_renderErrorTimes.Count < RenderWatchdogThreshold)
            return;

        // 프로세스 종료 전 런타임 스냅샷.
        RuntimeDiagnostics.Snapshot("render-watchdog-threshold");
        LogService.Log("RenderWatchdog",
            $"렌더 채널 회복 불가 판정 ({_renderErrorTimes.Count}회/{RenderWatchdogWindowSec}s) — 프로세스 재시작 시도");
        // Shutdown happens only when a relaunch was actually scheduled. If the loop guard refuses,
        // the process stays up with the watchdog tripped, so later failures return early at the
        // top of this method.
        if (TryScheduleRenderRestart())
            ExplicitShutdown();
    }

    // 재기동 history는 파일(상태)에 둔다 — static은 Ixronex 재시작으로 리셋돼 loop guard가 무력했다.
    private static string RestartHistoryPath =>
        System.IO.Path.Combine(Ixronex.Services.ConfigService.AppDataPath, "render_restart_history.txt");

    /// <summary>자동 재기동 예약. 최근 재기동 한계 도달 시 false —
    /// 자동 재기동을 포기하고 수동 개입을 남긴다.</summary>
    private bool TryScheduleRenderRestart()
    {
        // Returns true once tripped, so a second caller (GDI pressure, another unhandled
        // exception) also proceeds to ExplicitShutdown instead of scheduling a second relauncher.
        if (_renderWatchdogTripped)
            return true;

        // Set before the loop-guard check, so a refused restart also disables every later restart
        // attempt for this process.
        _renderWatchdogTripped = true;
        // The history is kept in a file rather than memory because each relaunch starts a fresh
        // process. With a 120 s window and a maximum of 3, a fourth render restart within two
        // minutes is refused.
        if (RecentRestartCountExceeded())
        {
            LogService.Log("RenderWatchdog",
                "재시작 loop 감지 — 자동 재시작 중단(GPU/드라이버 원인 지속 의심). 수동 개입 필요.");
            return false;
        }
        RecordRestartStamp();
        RelaunchSelf();
        return true;
    }

    private static bool RecentRestartCountExceeded()
    {
        try
        {
            // A missing file means no restarts are on record, not an error.
            if (!System.IO.File.Exists(RestartHistoryPath)) return false;
            var cutoff = DateTime.UtcNow.AddSeconds(-RenderRestartLoopGuardWindowSec);
            // 형식이 달라도 Ixronex 기동을 깨지 않고 건수 집계만 건너뛴다.
            return System.IO.File.ReadAllLines(RestartHistoryPath).Count(l =>
                System.DateTime.TryParse(l, null, System.Globalization.DateTimeStyles.RoundtripKind, out var ts) && ts >= cutoff) >= RenderRestartLoopGuardMax;
        }
        catch { return false; }
    }

    private static void RecordRestartStamp()
    {
        try
        {
            var cutoff = DateTime.UtcNow.AddSeconds(-RenderRestartLoopGuardWindowSec);
            var recent = System.IO.File.Exists(RestartHistoryPath)
                ? System.IO.File.ReadAllLines(RestartHistoryPath)
                    .Where(l => System.DateTime.TryParse(l, null, System.Globalization.DateTimeStyles.RoundtripKind, out var ts) && ts >= cutoff).ToList()
                : new List<string>();
            // Round-trip "o" format, so the TryParse with RoundtripKind above reads the value back
            // as UTC and compares it correctly with the UTC cutoff.
            recent.Add(DateTime.UtcNow.ToString("o"));
            // Only stamps inside the window are rewritten, so the file never grows beyond the
            // recent restarts plus this one.
            System.IO.File.WriteAllLines(RestartHistoryPath, recent);
        }
        catch { }
    }

    private static void RelaunchSelf()
    {
        try
        {
            // ProcessPath can be null, for example when the path cannot be determined; in that
            // case no relauncher is started, but the caller still shuts down.
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            var pid = Environment.ProcessId;
            // PS 단일 인용(') 이스케이프 후 -Command에 싣는다.
            var psCmd = $"Wait-Process -Id {pid} -ErrorAction SilentlyContinue; " +
                        $"Start-Sleep -Milliseconds 800; " +
                        $"Start-Process -FilePath '{exe.Replace("'", "''")}'";
            Process.Start(new ProcessStartInfo
            {
                FileName        = "powershell.exe",
                Arguments       = "-NoProfile -WindowStyle Hidden -Command \"" + psCmd + "\"",
                UseShellExecute = false,
                CreateNoWindow  = true,
            });
            LogService.Log("RenderWatchdog", $"relauncher 예약: pid={pid} 종료 대기 후 재실행");
        }
        catch (Exception ex)
        {
            LogService.Error("RenderWatchdog", ex);
        }
    }

    private static bool IsBindingConfigError(Exception ex)
    {
        // InnerException 체인 전체를 본다. InvalidOperationException이면서
        // `System.Windows.Data.*` 프레임이 있어야만 바인딩 노이즈로 판정한다.
        for (var e = ex; e is not null; e = e.InnerException)
        {
            // Both the type check and a System.Windows.Data frame are required, so an unrelated
            // InvalidOperationException still reaches the error dialog.
            if (e is InvalidOperationException &&
                (e.TargetSite?.DeclaringType?.FullName?.StartsWith("System.Windows.Data.", StringComparison.Ordinal) == true ||
                 (e.StackTrace ?? string.Empty).Contains("System.Windows.Data.", StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsTransientRenderThreadError(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            // The whole InnerException chain is walked, because the render COMException often
            // arrives wrapped.
            if (e is COMException com
                && (com.HResult == UCEERR_RENDERTHREADFAILURE || (uint)com.HResult >> 16 == 0x8898))
            {
                // 0x8898xxxx — WPF 렌더 채널 계열 HRESULT.
                return true;
            }

            // throw 지점이 System.Windows.Media.MediaContext.*인 예외도 렌더 채널 실패로 본다.
            if (e.TargetSite?.DeclaringType?.FullName?.StartsWith(
                    "System.Windows.Media.MediaContext", StringComparison.Ordinal) == true)
            {
                return true;
            }

            // 호출 지점 어디서든 잡히도록 호출 스택으로도 식별한다.
            var stack = e.StackTrace;
            if (stack is not null
                && RenderPumpFrames.Any(frame => stack.Contains(frame, StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>같은 메시지는 60초 내 한 번만 에러 다이얼로그를 띄운다.</summary>
    private static bool ShouldShowErrorDialog(string message)
    {
        var now = DateTime.UtcNow;
        lock (_lastErrorDialogUtc)
        {
            // Keyed by exact message text: a different message shows at once, the same one is
            // suppressed for 60 s. Entries are never removed, so the dictionary grows with each
            // distinct message.
            if (_lastErrorDialogUtc.TryGetValue(message, out var last)
                && now - last < TimeSpan.FromSeconds(60))
                return false;

            _lastErrorDialogUtc[message] = now;
            return true;
        }
    }

    /// <summary>
    /// 기존 Ixronex 인스턴스에 ShowMainWindow를 명시적으로 요청한 뒤 새 프로세스 종료.
    /// 응답이 없으면 zombie 인스턴스로 간주하고 사용자에게 안내만 한다 (강제 종료는 사용자 결정).
    /// </summary>
    private async Task TryHandoffToExistingInstanceAsync()
    {
        // With a 1.5 s ping, a held mutex plus silence is treated as a hung instance. This process
        // still exits, and the user is told to end the other one.
        var alive = await IxronexPipeClient.PingAsync(1500);
        if (!alive)
        {
            LogService.Log("App", "이미 mutex가 잡혀있으나 pipe가 응답하지 않음 — zombie 가능성. 이번 실행은 종료.");
            MessageBox.Show(
                "다른 Ixronex 프로세스가 응답하지 않습니다.\n" +
                "작업관리자에서 Ixronex.exe를 종료한 뒤 다시 실행해주세요.",
                "Ixronex", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var vd = new VirtualDesktopService();
        var curDesk = vd.GetCurrentDesktopId();
        // Guid.Empty means the current desktop could not be read, so null asks the other instance
        // to use its own default window. The id is sent in "N" format to match TryParseExact in
        // OnShowMainWindowRequested.
        await IxronexPipeClient.ShowMainWindowAsync(curDesk == Guid.Empty ? null : curDesk.ToString("N"), 3000);
        LogService.Log("App", "기존 인스턴스에 ShowMainWindow 전달 후 종료");
    }

    private void CreateAndShowMainWindow()
    {
        var curDesktop = Vd.GetCurrentDesktopId();
        // Instance state is read before the first window is created, so the restore list is not
        // overwritten by the 200 ms persist that the new window schedules.
        var savedState = (ServiceProvider?.GetService(typeof(Ixronex.Services.ConfigService))
            is Ixronex.Services.ConfigService cfgSvc) ? cfgSvc.LoadInstanceState() : null;
        CreateWindowForDesktop(curDesktop, activate: true);
        // UI 스레드에서 한 틱 뒤 실행해 MainWindow 초기화·레이아웃과 경쟁 줄임
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => RestoreLastSession(curDesktop, savedState));
    }

    /// <summary>
    /// 지난 세션에 창이 있던 가상 데스크톱마다 창을 다시 만든다. 창 하나를 만들 때마다
    /// Dispatcher에 양보해 UI 스레드를 오래 붙잡지 않는다. 현재/중복/사라진 데스크톱은 건너뛰고,
    /// 대상 데스크톱에 안착하지 못한 창은 닫는다. 끝나면 시작 데스크톱에서 벗어났을 때 원래대로 돌아간다.
    /// </summary>
    private void RestoreLastSession(Guid currentDesktop, InstanceState? savedState = null)
    {
        if (ServiceProvider?.GetService(typeof(Ixronex.Services.ConfigService)) is not Ixronex.Services.ConfigService cfg)
            return;
        var state = savedState ?? cfg.LoadInstanceState();
        LogService.Log("Restore",
            $"entry requested=[{string.Join(",", state.LastSessionDesktopIds)}] current={currentDesktop:B}");
        if (state.LastSessionDesktopIds.Count == 0)
        {
            LogService.Log("Restore", "exit no-saved-desktops");
            return;
        }

        // The live set is read once, so a desktop removed during a restore that yields only fails
        // its move and is discarded.
        var liveDesktops = Vd.GetAllDesktops().Select(d => d.Id).ToHashSet();
        LogService.Log("Restore", "liveDesktops=[" + string.Join(",", liveDesktops.Select(g => g.ToString("B"))) + "]");

        var created = 0;
        var skipped = 0;
        var discarded = 0;
        // The queue is shared with the RestoreNext closure. Each dispatcher callback continues
        // where the last one stopped.
        var pending = new Queue<string>(state.LastSessionDesktopIds);
        var swRestore = Stopwatch.StartNew();
        long yieldedAtMs = -1;

        void RestoreNext()
        {
            // yieldedAtMs is -1 only on the first call, so the wait is logged only after a real
            // yield.
            if (yieldedAtMs >= 0)
            {
                LogService.Log("Restore",
                    $"resumed after yield waited={swRestore.ElapsedMilliseconds - yieldedAtMs}ms " +
                    $"(그 사이 UI 작업은 [UiHog] 참고)");
            }

            while (pending.Count > 0)
            {
                var idStr = pending.Dequeue();
                if (!Guid.TryParse(idStr, out var id) || id == Guid.Empty)
                {
                    LogService.Log("Restore", "id=" + idStr + " action=skip(invalid-guid)");
                    skipped++;
                    continue;
                }
                // The current desktop already received its window from CreateAndShowMainWindow.
                if (id == currentDesktop)
                {
                    LogService.Log("Restore", $"id={id:B} action=skip(current)");
                    skipped++;
                    continue;
                }
                // Checked at dequeue time because a tray click or pipe request can create a window
                // between yields.
                if (_windowsByDesktop.ContainsKey(id))
                {
                    LogService.Log("Restore", $"id={id:B} action=skip(dup)");
                    skipped++;
                    continue;
                }
                if (!liveDesktops.Contains(id))
                {
                    LogService.Log("Restore", $"id={id:B} action=skip(stale)");
                    skipped++;
                    continue;
                }

                try
                {
                    LogService.Log("Restore", $"id={id:B} action=create");
                    var win = CreateWindowForDesktop(id, activate: false, isForeignDesktop: true);
                    var hwnd = new WindowInteropHelper(win).Handle;
                    if (hwnd != IntPtr.Zero)
                    {
                        // Guid.Empty means the desktop could not be read and is treated as
                        // success. Only a confirmed wrong desktop leads to a retry or discard.
                        var actual = Vd.GetWindowDesktopId(hwnd);
                        if (actual != Guid.Empty && actual != id)
                        {
                            LogService.Log("Restore", $"id={id:B} post-show retry-move (current actual={actual:B})");
                            Vd.TryMoveWindowToDesktop(hwnd, id);
                            actual = Vd.GetWindowDesktopId(hwnd);
                        }
                        LogService.Log("Restore", $"id={id:B} post-show actual={actual:B}");
                        if (actual != Guid.Empty && actual != id)
                        {
                            LogService.Log("Restore", $"id={id:B} action=discard(move-fail-landed-on={actual:B})");
                            // Removed before Close so that the Closed handler's reference check
                            // does nothing and the key cannot be reused.
                            _windowsByDesktop.Remove(id);
                            try
                            {
                                win.Close();
                            }
                            catch
                            {
                                // 안착 실패 창 정리 실패는 복원 루프를 막지 않는다.
                            }
                            discarded++;
                            continue;
                        }
                        (win.DataContext as WorkspaceViewModel)?.ClearExplicitDesktopOverride();
                    }

                    if (win.DataContext is WorkspaceViewModel vm)
                    {
                        // Matched by the raw saved string, not the parsed Guid. An entry saved in
                        // a different format simply does not match.
                        var entry = state.DesktopProjects.FirstOrDefault(e => e.DesktopId == idStr);
                        if (entry is not null)
                        {
                            var project = vm.Projects.FirstOrDefault(p => p.Name == entry.ProjectName);
                            if (project is not null && !ReferenceEquals(vm.SelectedProject, project))
                                vm.SelectedProject = project;
                        }
                    }
                    created++;
                }
                catch (Exception ex)
                {
                    LogService.Error("RestoreLastSession(" + idStr + ")", ex);
                    discarded++;
                }

                // One window per dispatcher callback: return here and resume at Background
                // priority, so input and rendering can run between windows.
                if (pending.Count > 0)
                {
                    yieldedAtMs = swRestore.ElapsedMilliseconds;
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RestoreNext));
                    return;
                }
            }

            FinishRestore();
        }

        void FinishRestore()
        {
            LogService.Log("Restore",
                $"done created={created} skipped={skipped} discarded={discarded} " +
                $"dictCount={_windowsByDesktop.Count} elapsed={swRestore.ElapsedMilliseconds}ms");
            try
            {
                var nowDesktop = Vd.GetCurrentDesktopId();
                // Creating windows on other desktops can move the user off the starting desktop,
                // so the user is switched back once at the end.
                if (nowDesktop != Guid.Empty && nowDesktop != currentDesktop)
                {
                    LogService.Log("RestoreLastSession",
                        $"desktop drift 감지 ({nowDesktop:B} ≠ {currentDesktop:B}) — 원래대로 복귀");
                    Vd.SwitchToDesktop(currentDesktop);
                }
            }
            catch (Exception ex)
            {
                LogService.Error("RestoreLastSession.RestoreFocus", ex);
            }
        }

        RestoreNext();
    }

    /// <summary>
    /// 열린 창의 desktopId를 InstanceState.LastSessionDesktopIds로 영속화.
    /// 창 생성/닫힘/종료 시점에만 호출된다.
    /// <para>빈 스냅샷은 저장하지 않는다 — 창이 모두 닫힌 뒤의 저장이 세션 복원 목록을 지우지 않게.</para>
    /// </summary>
    private void SaveLastSessionDesktops()
    {
        try
        {
            if (ServiceProvider?.GetService(typeof(Ixronex.Services.ConfigService)) is not Ixronex.Services.ConfigService cfg)
                return;
            var state = cfg.LoadInstanceState();
            // Keys come from _windowsByDesktop, so windows without a desktop id (created with
            // Guid.Empty) are never saved or restored.
            var ids = _windowsByDesktop.Keys
                .Where(g => g != Guid.Empty)
                .Select(g => g.ToString())
                .Distinct()
                .ToList();
            // 빈 스냅샷으로 덮으면 다음 부팅이 창 1개로 시작하므로 기존 값을 보존한다.
            if (ids.Count == 0)
            {
                LogService.Log("Persist",
                    $"skip empty save (preserving [{string.Join(",", state.LastSessionDesktopIds)}]) dictCount={_windowsByDesktop.Count}");
                return;
            }
            // Only the desktop id list is replaced. The rest of the loaded state is written back
            // unchanged.
            state.LastSessionDesktopIds = ids;
            cfg.SaveInstanceState(state);
            LogService.Log("Persist",
                $"ids=[{string.Join(",", ids)}] dictCount={_windowsByDesktop.Count}");
        }
        catch (Exception ex)
        {
            LogService.Error("SaveLastSessionDesktops", ex);
        }
    }

    /// <summary>창 생성/닫힘 직후 한 번만 저장되도록 200ms 디바운스.</summary>
    private void SchedulePersistSession()
    {
        if (_persistSessionTimer is null)
        {
            _persistSessionTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            _persistSessionTimer.Tick += (_, _) =>
            {
                _persistSessionTimer.Stop();
                SaveLastSessionDesktops();
            };
        }
        _persistSessionTimer.Stop();
        _persistSessionTimer.Start();
    }

    /// <summary>특정 데스크탑용 MainWindow 생성 (idempotent 호출자가 dict 등록 책임)</summary>
    private MainWindow CreateWindowForDesktop(Guid desktopId, bool activate = true, bool isForeignDesktop = false)
    {
        LogService.Log("CreateWindow",
            $"desktopId={desktopId:B} activate={activate} foreign={isForeignDesktop} dictCountBefore={_windowsByDesktop.Count}");

        // 요청 이후 현재 데스크톱이 바뀌었으면 다른 데스크톱 창(foreign) 경로로 만든다.
        var wasForeign = false;
        // Only caller-marked local requests are checked again. Restore already passes
        // isForeignDesktop true.
        if (!isForeignDesktop && desktopId != Guid.Empty)
        {
            var currentDesktop = Vd.GetCurrentDesktopId();
            if (currentDesktop != Guid.Empty && currentDesktop != desktopId)
            {
                wasForeign = true;
                isForeignDesktop = true;
                // Activating a window that belongs to another desktop could make the shell switch
                // desktops, so activation is turned off on this path.
                activate = false;
                LogService.Log("CreateWindow",
                    $"desktop changed since request: requested={desktopId:B} current={currentDesktop:B} → foreign path");
            }
        }

        MainWindow win;

        var sw = Stopwatch.StartNew();
        // 다른 가상 데스크톱 창은 초기화 시 현재 데스크톱으로 오인하지 않도록 desktopId를 넘긴다.
        win = new MainWindow(
            targetDesktopId: isForeignDesktop && desktopId != Guid.Empty ? desktopId : null,
            resolveHint: desktopId != Guid.Empty ? desktopId : null);
        var ctor = sw.ElapsedMilliseconds;
        // The first window created becomes Application.MainWindow, which the no-desktop branch of
        // ShowMainWindowOnDesktop falls back to.
        if (MainWindow is null)
            MainWindow = win;
        if (desktopId != Guid.Empty)
        {
            // A newer window for the same desktop replaces the older one in the dictionary. The
            // older window's Closed handler then finds a different reference and leaves the entry
            // alone.
            _windowsByDesktop[desktopId] = win;
            win.Closed += (_, _) =>
            {
                var removed = false;
                // The reference check keeps a closing window from removing a replacement that was
                // registered under the same desktop.
                if (_windowsByDesktop.TryGetValue(desktopId, out var current) && ReferenceEquals(current, win))
                {
                    _windowsByDesktop.Remove(desktopId);
                    removed = true;
                }
                LogService.Log("CreateWindow",
                    $"closed desktopId={desktopId:B} removed={removed} dictCountAfter={_windowsByDesktop.Count}");
                ScheduleTrayMenuRebuild();
                SchedulePersistSession();
            };
        }

        // 창별로 선택한 프로젝트가 다르므로 트레이 메뉴의 ● 표시도 갱신.
        if (win.DataContext is Ixronex.ViewModels.WorkspaceViewModel vm)
        {
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Ixronex.ViewModels.WorkspaceViewModel.SelectedProject))
                    ScheduleTrayMenuRebuild();
            };
        }

        if (!activate)
        {
            // Show() 전에 ShowActivated=false로 둬 포그라운드를 빼앗지 않는다.
            win.ShowActivated = false;
        }

        var swShow = sw.ElapsedMilliseconds;
        win.Show();
        LogService.Log("Startup",
            $"window create desktop={desktopId:N} ctor={ctor}ms show={sw.ElapsedMilliseconds - swShow}ms " +
            $"total={sw.ElapsedMilliseconds}ms foreign={isForeignDesktop}");
        // 창이 "현재" 데스크톱에 남을 수 있으므로 이 자리에서 동기적으로 배치를 확정한다.
        if (desktopId != Guid.Empty)
        {
            // The placement check runs synchronously after Show, because the handle exists only
            // from then on. Before Show the hwnd would be zero and the check would be skipped.
            var actual = EnsureWindowOnDesktop(win, desktopId, "CreateWindow");

            // foreign 경로로 바뀐 뒤 강제 이동과 재검증이 실제로 성공한 경우에만
            // 명시 override를 해제한다.
            if (wasForeign && actual == desktopId &&
                win.DataContext is WorkspaceViewModel workspace)
            {
                workspace.ClearExplicitDesktopOverride();
            }
        }

        ScheduleTrayMenuRebuild();
        SchedulePersistSession();
        return win;
    }

    /// <summary>
    /// 창의 실제 데스크탑을 검증해 어긋나면 타겟 데스크탑으로 이동한다.
    /// 실패는 로그만 남긴다.
    /// </summary>
    /// <param name="tag">검증 실패 기록 태그 — 호출 경로별로 구분할 수 있게.</param>
    private Guid EnsureWindowOnDesktop(MainWindow win, Guid desktopId, string tag)
    {
        var hwnd = new WindowInteropHelper(win).Handle;
        if (hwnd == IntPtr.Zero) return Guid.Empty;
        var actual = Vd.GetWindowDesktopId(hwnd);
        // Empty means the lookup failed and is returned as is, without moving the window. Callers
        // treat it as success.
        if (actual == Guid.Empty || actual == desktopId) return actual;
        var movedOk = Vd.TryMoveWindowToDesktop(hwnd, desktopId);
        var afterMove = Vd.GetWindowDesktopId(hwnd);
        LogService.Log(tag,
            $"landed on wrong desktop: requested={desktopId:B} actual={actual:B} → move ok={movedOk} now={afterMove:B}");

        return afterMove;
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        Ixronex.Services.RuntimeDiagnostics.Breadcrumb("Session", e.Reason.ToString());
        switch (e.Reason)
        {
            case SessionSwitchReason.SessionLock:
                _isSessionLocked = true;
                UserActivityService.SetSessionLocked(true);
                break;
            case SessionSwitchReason.SessionUnlock:
                _isSessionLocked = false;
                Ixronex.Services.UserActivityService.SetSessionLocked(false);
                Dispatcher.BeginInvoke(() => RuntimeDiagnostics.Snapshot("session-unlock"));
                // 잠금 중 미루어 둔 터미널 캡처 의도 — 해제 시 재개해 백로그를 소진한다
                ServiceProvider?.GetService<Services.TerminalCaptureIntentQueue>()?.ProcessAsync();
                break;
        }
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        Ixronex.Services.RuntimeDiagnostics.Breadcrumb("Power", e.Mode.ToString());
        if (e.Mode == PowerModes.Resume)
            Dispatcher.BeginInvoke(() => RuntimeDiagnostics.Snapshot("power-resume"));
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        Ixronex.Services.RuntimeDiagnostics.Breadcrumb("Display", "settings-changed");
        // Windows가 모니터/데스크톱을 재배치한 시점을 마커로 남기고 topology 재판독을 예약한다.
        Dispatcher.BeginInvoke(() =>
        {
            RuntimeDiagnostics.Snapshot("display-settings-changed");
            ScheduleDisplayTopologyCheck();
        });
    }

    /// <summary>디스플레이 변경 직후의 갱신 경합을 피해 2초 뒤 topology를 다시 읽는다
    /// (판독이 불완전하면 최대 5회 재시도).</summary>
    private void ScheduleDisplayTopologyCheck()
    {
        if (_displaySettleTimer is null)
        {
            _displaySettleTimer = new DispatcherTimer { Interval = DisplaySettleDelay };
            _displaySettleTimer.Tick += OnDisplaySettleTimerTick;
        }

        // Each new display event resets the retry budget. Stop then Start delays the read until 2
        // s after the last event.
        _displaySettleRetries = 0;
        _displaySettleTimer.Stop();
        _displaySettleTimer.Start();
    }

    private void LogMonitorInventory()
    {
        try
        {
            var arranger = ServiceProvider?.GetService<WindowArrangerService>();
            if (arranger is null)
                return;

            // 재계산하지 않고 topology 리더가 가진 현재 topology를 재사용한다.
            // 서비스가 없으면 빈 topology로 기록한다.
            var topology = ServiceProvider?.GetService<DisplayTopologyService>()?.Current
                ?? Array.Empty<DisplayTarget>();
            MonitorInventory.LogIfChanged(arranger, topology);
        }
        catch (Exception ex)
        {
            LogService.Error("MonitorInventory", ex);
        }
    }

    private void OnDisplaySettleTimerTick(object? _, EventArgs args)
    {
        _displaySettleTimer!.Stop();

        try
        {
            var topologyService = ServiceProvider?.GetService<DisplayTopologyService>();
            topologyService?.Refresh(DateTime.UtcNow);
            // Windows의 디스플레이 갱신이 겹쳐졌을 때는 판독 자체가 불완전한 상태다.
            // 마지막 성공 topology로 버티되 짧게 재시도한다.
            if (topologyService?.LastReadInconclusive == true && _displaySettleRetries < DisplaySettleMaxRetries)
            {
                _displaySettleRetries++;
                _displaySettleTimer.Start();
                return;
            }
        }
        catch (Exception ex)
        {
            LogService.Error("DisplayTopology", ex);
        }

        _displaySettleRetries = 0;
        LogMonitorInventory();
    }

    private DispatcherTimer? _runtimeDiagnosticsTimer;

    private void StartRuntimeDiagnostics()
    {
        if (_runtimeDiagnosticsTimer is not null)
            return;

        // 누수 징후를 빠르게 기록하기 위해 30초 cadence를 유지한다.
        _runtimeDiagnosticsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _runtimeDiagnosticsTimer.Tick += (_, _) =>
        {
            RuntimeDiagnostics.Snapshot("periodic");
            LogMonitorInventory();
        };
        _runtimeDiagnosticsTimer.Start();
        RuntimeDiagnostics.Snapshot("startup");
    }

    /// <summary>
    /// GDI 압박 임계 도달 시 자동 재기동을 예약하고 명시적으로 종료한다.
    /// `Dispatcher.BeginInvoke`로 RuntimeDiagnostics 폴링 스레드의 이벤트를 UI 스레드로 넘긴다.
    /// </summary>
    private void OnCriticalGdiPressure(uint count)
    {
        // The event arrives on the diagnostics thread. All restart state is read and changed only
        // on the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            // A watchdog that has already tripped, or a shutdown that has already begun, owns the
            // exit. A second path would race it.
            if (_renderWatchdogTripped || _isExplicitShutdown)
                return;

            LogService.Log("GdiGuard",
                $"safe restart begin current={count}");
            if (TryScheduleRenderRestart())
                ExplicitShutdown();
        });
    }

    /// <summary>유휴 관찰 타이머를 60초 간격으로 기동한다.</summary>
    private void StartIdleSyncTimer()
    {
        if (_idleSyncTimer is not null) return;
        _idleSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(IdleSyncPollSec) };
        _idleSyncTimer.Tick += (_, _) => IdleSyncTick();
        _idleSyncTimer.Start();
    }

    /// <summary>유휴 관찰 1회. 유휴 시간이 설정값 이상이고 작업 중인 터미널이 없으며
    /// 이번 조용한 구간에 아직 동기화하지 않았을 때만 동기화한다. 대기 중인 업데이트 적용 여부도 여기서 판정한다.</summary>
    private void IdleSyncTick()
    {
        try
        {
            // 잠금 중 전달된 터미널 캡처 의도를 주기적으로 드레인한다.
            ServiceProvider?.GetService<TerminalCaptureIntentQueue>()?.ProcessAsync();

            // A setting of zero or less falls back to 50 minutes.
            var settings = (ServiceProvider?.GetService<ConfigService>() ?? new ConfigService(null)).LoadSettings();
            var idleMinutes = settings.IdleSyncMinutes > 0 ? settings.IdleSyncMinutes : DefaultIdleSyncMinutes;

            var idle = Win32Api.GetIdleTime();
            var store = ServiceProvider?.GetService<AllTerminalStore>();
            // 접속됐지만 프롬프트 대기(Idle)인 터미널은 방관으로 취급한다.
            // 작업 중(Working)일 때만 늦춘다.
            var workingCount = store?.Current.Count(t => t.Lifecycle == TerminalLifecycle.Running && t.Activity == ClaudeActivity.Working) ?? 0;
            var terminalActive = workingCount > 0;
            // The update gate is evaluated before the sync option check. Updates can apply even
            // when leave-sync is off, and syncPending holds the update back while a sync is still
            // due in this quiet period.
            MaybeApplyUpdate(idle, idleMinutes, workingCount, settings.LeaveSafeSyncEnabled && _idleSyncArmed);

            if (!settings.LeaveSafeSyncEnabled)
            {
                // While the option is off the armed flag is kept on, so turning it back on during
                // a long idle syncs once straight away.
                _idleSyncArmed = true; // 옵션이 꺼져 있으면 무장도 초기화 —다시 켜면 새로 시작.
                return;
            }

            if (idle < TimeSpan.FromMinutes(idleMinutes) || terminalActive)
            {
                LogIdleSyncSkip(!terminalActive
                    ? $"유휴 부족 {(int)idle.TotalMinutes}m < {idleMinutes}m"
                    : $"터미널 작업 중({store?.Current.Count(t => t.Lifecycle == TerminalLifecycle.Running && t.Activity == ClaudeActivity.Working) ?? 0}개)");
                // Any activity or a Working terminal re-arms the flag, so each new quiet period
                // gets exactly one sync.
                _idleSyncArmed = true; // 사용자가 돌아오면 다시 무장(새 조용한 구간에 대비)
                return;
            }

            // 조건 충족 — 단 이번 조용한 구간에 이미 한 번 했으면 건너뜀(중복 방지).
            if (!_idleSyncArmed)
            {
                LogIdleSyncSkip("이번 조용한 구간에 이미 동기화함");
                return;
            }

            // The flag is disarmed before the sync starts. A sync that is skipped by cooldown or
            // has no windows still uses up this quiet period.
            _idleSyncArmed = false;
            LogService.Log("LeaveSync",
                $"유휴 감지 idle={(int)idle.TotalMinutes}m ≥ {idleMinutes}m + 터미널 무작업 → 동기화");
            RunLeaveSafeSync("idle");
        }
        catch (Exception ex)
        {
            LogService.Error("IdleSyncTick", ex);
        }
    }

    /// <summary>검증된 업데이트가 대기 중이면 즉시 적용하지 않고 안전 지점에서만 적용한다.</summary>
    private void MaybeApplyUpdate(TimeSpan idle, int idleMinutes, int workingCount, bool syncPending)
    {
        var u = _updateService;
        if (u is null || !u.IsActive) return;
        if (u.PendingUpdate is not VelopackAsset asset) return;
        var version = asset.Version.ToString();

        var reason = UpdateApplyGate.BlockReason(
            true,
            idle,
            idleMinutes,
            workingCount,
            _leaveSyncInFlight,
            syncPending,
            _isExplicitShutdown || _renderWatchdogTripped,
            u.IsSkipped(version));
        if (reason is not null)
        {
            // 대기 사유가 바뀔 때만 기록한다.
            LogService.LogOnChange("Update", "apply-gate", $"적용 대기 v{version}: {reason}");
            return;
        }
        // The session is saved before the update restarts, so windows are restored after the
        // update.
        u.TryApply(SaveLastSessionDesktops, ExplicitShutdown);
    }

    private static void LogIdleSyncSkip(string reason)
    {
        // 스킵 사유가 바뀌거나 일정 시간이 지났을 때만 기록해 진단은 유지하고 스팸만 없앤다.
        var now = DateTime.UtcNow;
        // An unchanged reason is logged at most every 5 minutes. Any change of reason is logged at
        // once, including the idle minute count, which changes each tick.
        if (reason == _lastIdleSkipReason && now - _lastIdleSkipLogUtc < IdleSkipLogEvery)
            return;
        _lastIdleSkipReason = reason;
        _lastIdleSkipLogUtc = now;
        LogService.Log("LeaveSync", $"스킵 — {reason}");
    }

    /// <summary>열린 모든 워크스페이스의 안전 동기화를 1회 실행한다. UI 스레드에서 실행되며,
    /// 진행 중이거나 쿨다운(20초) 안이거나 옵션이 꺼져 있으면 건너뛴다.</summary>
    private async void RunLeaveSafeSync(string reason)
    {
        // Called from threads other than the UI thread, this re-posts itself, so
        // _leaveSyncInFlight and the window list are only touched on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => RunLeaveSafeSync(reason));
            return;
        }
        if (_isExplicitShutdown || _leaveSyncInFlight) return;
        // With a 20 s cooldown, a second trigger 10 s after the start of the first is dropped,
        // even if the first has already finished.
        if ((DateTime.UtcNow - _lastLeaveSyncUtc).TotalSeconds < LeaveSyncCooldownSec) return;

        var settingsSvc = ServiceProvider?.GetService<ConfigService>() ?? new ConfigService(null);
        if (!settingsSvc.LoadSettings().LeaveSafeSyncEnabled)
        {
            LogService.Log("LeaveSync", $"스킵(비활성) 트리거={reason}");
            return;
        }

        var vms = Windows.OfType<MainWindow>()
            .Select(w => w.DataContext as WorkspaceViewModel)
            .OfType<WorkspaceViewModel>()
            .Distinct()
            .ToList();
        // No windows means nothing to sync. The cooldown stamp is not set, so another trigger can
        // try again at once.
        if (vms.Count == 0) return;

        _leaveSyncInFlight = true;
        _lastLeaveSyncUtc = DateTime.UtcNow;
        LogService.Log("LeaveSync", $"시작 트리거={reason} vms={vms.Count}");
        var totalRepos = 0;
        var totalFailed = 0;
        try
        {
            foreach (var vm in vms)
            {
                // Workspaces are synced one after another. A throw from one ends the whole loop,
                // and later workspaces are skipped.
                var (repos, failed) = await vm.RunLeaveSafeSyncAsync();

                totalRepos += repos;
                totalFailed += failed;
            }
        }
        catch (Exception ex) { LogService.Error("LeaveSync", ex); }
        finally { _leaveSyncInFlight = false; }

        LogService.Log("LeaveSync", $"완료 트리거={reason} repos={totalRepos} failed={totalFailed}");

        // 결과를 트레이 토스트로 알린다.
        if (totalRepos == 0) return;
        if (totalFailed == 0)
            ToastService.Show("동기화 완료 ✓", $"{totalRepos}개 레포 동기화됨 ({reason})");
        else
            ToastService.Show("동기화 일부 실패 ✗", $"{totalFailed}/{totalRepos}개 실패 — 확인이 필요합니다 ({reason})");
    }

    private void InitTrayIcon()
    {
        _trayIcon = new TaskbarIcon
        {
            ToolTipText = "Ixronex",
            ContextMenu = BuildTrayContextMenu()
        };

        try
        {
            var iconResource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/ixronex.ico"));
            if (iconResource?.Stream is not null)
            {
                // Icon copies the image data while it is built, so the stream can be disposed once
                // construction returns.
                using var iconStream = iconResource.Stream;
                _trayIcon.Icon = new DrawingIcon(iconStream);
            }
        }
        catch (Exception ex)
        {
            LogService.Error("Tray.IconLoad", ex);
        }

        _trayIcon.TrayLeftMouseUp += TrayIcon_LeftMouseUp;
        _trayIcon.TrayRightMouseUp += TrayIcon_RightMouseUp;

        ToastService.Notifier = (title, message) =>
        {
            // Invoke blocks the calling thread until the toast is handled. The overlay window is
            // created lazily, on the UI thread, the first time.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // 토스트는 UI 피드백이라 실패해도 앱 정상 판단엔 영향이 없다.
                try
                {
                    // The lock flag is updated from SystemEvents, hence volatile. The screensaver
                    // is checked at show time because no event for it is watched.
                    if (_isSessionLocked || Win32Api.IsScreenSaverRunning()) return;

                    _toastOverlay ??= new ToastOverlayWindow();
                    _toastOverlay.ShowToast(title, message);
                }
                catch (Exception ex)
                {
                    LogService.Error("toast.overlay", ex);
                }
            });
        };
    }

    private void TrayIcon_LeftMouseUp(object sender, RoutedEventArgs e)
    {
        // The left click opens the menu only when this desktop already has a window; otherwise it
        // creates or shows one.
        if (HasWindowOnCurrentDesktop())
        {
            if (_trayIcon?.ContextMenu is { } menu)
            {
                PositionTrayMenuAtCursor(menu);
                menu.IsOpen = true;
                // 트레이 메뉴가 포그라운드를 잃으면 첫 클릭이 메뉴 deactivate에 먹히므로
                // 메뉴 창을 강제로 포그라운드로 올린다.
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        if (PresentationSource.FromVisual(menu) is HwndSource hs &&
                            hs.Handle != IntPtr.Zero)
                        {
                            Win32Api.SetForegroundWindow(hs.Handle);
                        }
                    }
                    catch
                    {
                        // 포그라운드 복구 실패는 트레이 메뉴 사용을 막지 않는다.
                    }
                }, System.Windows.Threading.DispatcherPriority.Input);
                return;
            }
        }
        ShowMainWindowOnCurrentDesktop();
    }

    private void TrayIcon_RightMouseUp(object sender, RoutedEventArgs e)
    {
        if (_trayIcon?.ContextMenu is { } menu)
        {
            PositionTrayMenuAtCursor(menu);
        }
    }

    private static void PositionTrayMenuAtCursor(ContextMenu menu)
    {
        // The DPI awareness of the thread is switched off so that GetCursorPos and the
        // AbsolutePoint offsets use the same coordinates. It is restored in finally, because the
        // setting applies to the whole UI thread.
        var oldContext = Win32Api.SetThreadDpiAwarenessContext(Win32Api.DPI_AWARENESS_CONTEXT_UNAWARE);
        try
        {
            if (Win32Api.GetCursorPos(out var point))
            {
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
                menu.HorizontalOffset = point.X;
                menu.VerticalOffset = point.Y;
            }
        }
        finally
        {
            Win32Api.SetThreadDpiAwarenessContext(oldContext);
        }
    }
    private bool HasWindowOnCurrentDesktop()
    {
        var cur = Vd.GetCurrentDesktopId();
        // When the desktop cannot be read, any main window counts as being on this desktop.
        if (cur == Guid.Empty)
            return Windows.OfType<MainWindow>().Any();
        if (_windowsByDesktop.ContainsKey(cur))
            return true;
        // The fallback also corrects stale dictionary keys as a side effect.
        return FindWindowActuallyOnDesktop(cur) is not null;
    }

    private ContextMenu BuildTrayContextMenu()
    {
        var menu = new ContextMenu
        {
            // UI 강화 (아이콘 col + 리치 행 + 현재 데스크탑 마커)
            Style = (Style)Resources["TrayContextMenu"]
        };

        menu.Items.Add(MakeTrayItem("⊞", "Ixronex 열기 (현재 데스크탑)",
            () => ShowMainWindowOnCurrentDesktop()));
        menu.Items.Add(MakeTrayItem("▤", "모니터링 창",
            () => OpenMonitorWindow()));
        menu.Items.Add(MakeTrayItem("⊟", "창 배열",
            () => OpenWindowArrangerFromTray()));

        if (_windowsByDesktop.Count > 0)
        {
            menu.Items.Add(MakeTraySeparator());
            menu.Items.Add(new TextBlock
            {
                Text = "열린 창",
                Style = (Style)Resources["TrayMenuSectionHeader"]
            });

            var currentDesk = Vd.GetCurrentDesktopId();
            const string placeholder = "(프로젝트 없음)";
            // GetDesktops 순서 우선, 그 외 창
            var desktopIdOrder = Vd.GetAllDesktops()
                .Select(d => d.Id)
                .Where(_windowsByDesktop.ContainsKey)
                .ToList();
            foreach (var key in _windowsByDesktop.Keys)
            {
                if (!desktopIdOrder.Contains(key))
                    desktopIdOrder.Add(key);
            }

            var i = 1;
            foreach (var desk in desktopIdOrder)
            {
                if (!_windowsByDesktop.TryGetValue(desk, out var win))
                    continue;

                // The "Desktop n" fallback counts only listed windows, not the shell's desktop
                // index, so it can differ from the name Windows shows.
                var deskName = Vd.TryGetDesktopName(desk) ?? $"Desktop {i}";
                var projectName = (win.DataContext as Ixronex.ViewModels.WorkspaceViewModel)
                    ?.SelectedProject?.Name;
                var label = string.IsNullOrEmpty(projectName)
                    ? $"{deskName} — {placeholder}"
                    : $"{deskName} — {projectName}";
                var isCurrent = desk != Guid.Empty && desk == currentDesk;
                // 현재 데스크탑 항목은 흰 글자 + AccentBrush 마커
                var item = MakeTrayItem(
                    isCurrent ? "●" : null,
                    label,
                    () => ShowMainWindowOnDesktop(desk));

                if (isCurrent)
                {
                    item.Foreground = new SolidColorBrush(Colors.White);
                    if (item.Icon is TextBlock dotIcon)
                        dotIcon.Foreground = (Brush)Resources["AccentBrush"];
                }

                menu.Items.Add(item);
                i++;
            }
        }

        menu.Items.Add(MakeTraySeparator());
        menu.Items.Add(MakeTrayItem("✕", "종료", () => ExplicitShutdown()));

        return menu;
    }

    private MenuItem MakeTrayItem(string? glyph, string header, Action onClick)
    {
        var item = new MenuItem
        {
            Header = header,
            Style = (Style)Resources["TrayMenuItem"]
        };
        if (!string.IsNullOrEmpty(glyph))
        {
            item.Icon = new TextBlock
            {
                Text = glyph,
                Style = (Style)Resources["TrayMenuGlyph"]
            };
        }

        item.Click += (_, _) => onClick();
        return item;
    }

    private Separator MakeTraySeparator()
    {
        return new Separator { Style = (Style)Resources["TrayMenuSeparator"] };
    }

    private void OpenMonitorWindow()
    {
        if (_monitorWindow is { } existing)
        {
            // Activate on a closed window throws. The reference is dropped and a new monitor is
            // opened.
            try
            {
                existing.Activate();
                return;
            }
            catch
            {
                _monitorWindow = null;
            }
        }

        // 현재 데스크톱의 WorkspaceViewModel을 재사용하고, 없으면 새로 만든다.
        var reusedDesktopVm = FindCurrentDesktopViewModel();
        // Only a view model created here gets StartRealtimeSync. One reused from a main window is
        // already running and belongs to that window.
        var isNewDataContext = reusedDesktopVm is null;
        reusedDesktopVm ??= new WorkspaceViewModel();
        var workspaceVm = reusedDesktopVm;
        var monitor = new MonitorWindow(workspaceVm, isNewDataContext);
        _monitorWindow = monitor;
        monitor.Closed += (_, _) =>
        {
            if (ReferenceEquals(_monitorWindow, monitor))
                _monitorWindow = null;
        };
        monitor.Show();
        if (isNewDataContext)
        {
            // 새 WorkspaceViewModel을 만들 때만 lifecycle 시작.
            // 메인 창의 ViewModel을 재사용한 경우에는 건드리지 않는다.
            try
            {
                workspaceVm.StartRealtimeSync();
            }
            catch (Exception ex)
            {
                LogService.Error("Monitor.StartRealtimeSync", ex);
            }
        }

        monitor.Activate();
    }

    private void OpenWindowArrangerFromTray()
    {
        if (FindCurrentDesktopViewModel() is { } vm)
        {
            vm.OpenWindowArranger();
            return;
        }

        // 현재 데스크톱에 메인 창이 없으면 먼저 띄운 뒤 배치창을 연다.
        ShowMainWindowOnCurrentDesktop();

        // 창을 연 뒤 한 틱 뒤에 다시 시도 —
        // 메인 창 Show·Activate 직후 FindCurrentDesktopViewModel이 일시 null을 주는 경우를 보강.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                FindCurrentDesktopViewModel()?.OpenWindowArranger();
            }
            catch (Exception ex)
            {
                LogService.Error("Tray.OpenArranger", ex);
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private WorkspaceViewModel? FindCurrentDesktopViewModel()
    {
        var cur = Vd.GetCurrentDesktopId();
        if (cur != Guid.Empty && _windowsByDesktop.TryGetValue(cur, out var win))
        {
            if (win.DataContext is WorkspaceViewModel vm)
                return vm;
        }

        // Falls back to any main window, so the arranger can open for a window on another desktop.
        foreach (var w in Windows)
        {
            if (w is MainWindow mw && mw.DataContext is WorkspaceViewModel vm)
                return vm;
        }
        return null;
    }

    private void OnShowMainWindowRequested(string? requestedDesktopIdN)
    {
        Guid? requested = null;
        // Bad or empty ids become null, which shows the default window instead of failing.
        if (!string.IsNullOrEmpty(requestedDesktopIdN) &&
            Guid.TryParseExact(requestedDesktopIdN, "N", out var parsed))
        {
            requested = parsed;
        }

        Dispatcher.BeginInvoke(() => ShowMainWindowOnDesktop(requested));
    }

    /// <summary>GitIxronex 인증이 만료되었거나 자격 증명이 잘못됐다는 신호를 받았을 때
    /// 사용자에게 다시 연결을 안내하는 다이얼로그를 띄운다. 사용자가 Yes를
    /// 누르면 메인 창의 <see cref="WorkspaceViewModel.OpenSettingsCommand"/>를 재사용한다.
    ///
    /// 다이얼로그가 중복 표시되지 않도록 진입 가드(_gitokyAuthDialogShowing)로 보호한다.</summary>
    private int _gitokyAuthDialogShowing;
    private void OnGitIxronexAuthFailed()
    {
        // CompareExchange lets only the first of several concurrent auth failures show a dialog.
        // The flag is cleared in finally after the dialog closes.
        if (Interlocked.CompareExchange(ref _gitokyAuthDialogShowing, 1, 0) != 0)
            return;

        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Application.Current.MainWindow can be null or not a MainWindow. In that case the
                // dialog has no owner, and Yes does nothing.
                var window = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.IsVisible)
                    ?? Application.Current.MainWindow;

                const string authText = "GitIxronex 인증이 만료되었거나 자격 증명이 잘못되었습니다.\n\n" +
                    "지금 다시 연결하시겠습니까?";
                var result = window is null
                    ? MessageBox.Show(authText, "GitIxronex 연결 끊김", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    : MessageBox.Show(window, authText, "GitIxronex 연결 끊김", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes && window is MainWindow mainWindow)
                {
                    if (mainWindow.DataContext is WorkspaceViewModel vm
                        && vm.OpenSettingsCommand.CanExecute(null))
                    {
                        vm.OpenSettingsCommand.Execute(null);
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Error("OnGitIxronexAuthFailed", ex);
            }
            finally
            {
                Interlocked.Exchange(ref _gitokyAuthDialogShowing, 0);
            }
        });
    }

    private void ShowMainWindowOnCurrentDesktop()
    {
        var cur = Vd.GetCurrentDesktopId();
        ShowMainWindowOnDesktop(cur == Guid.Empty ? null : cur);
    }

    private void ShowMainWindowOnDesktop(Guid? desktopId)
    {
        try
        {
            MainWindow? window = null;

            if (desktopId is { } did && did != Guid.Empty)
            {
                if (!_windowsByDesktop.TryGetValue(did, out window))
                    window = FindWindowActuallyOnDesktop(did);
                if (window is null)
                {
                    // 해당 데스크톱에 창이 없으면 새로 만든다 (생성 시 표시·활성화까지 끝난다).
                    CreateWindowForDesktop(did, activate: true, isForeignDesktop: false);
                    // CreateWindowForDesktop already shows and activates the window, so the
                    // activation steps below are skipped.
                    return;
                }
            }
            else
            {
                window = MainWindow as MainWindow ?? _windowsByDesktop.Values.FirstOrDefault();
            }
            if (window is null) return;

            // 숨겨진 창이면 Show 필수
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            if (!window.IsVisible)
                window.Show();

            window.Activate();
            // Switching Topmost on and off lifts the window above others without leaving it always
            // on top.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }
        catch (Exception ex)
        {
            LogService.Error("ShowMainWindow", ex);
        }
    }

    /// <summary>대상 데스크톱에 실제로 올라가 있는 MainWindow를 찾아 dict 키를 바로잡는다.</summary>
    private MainWindow? FindWindowActuallyOnDesktop(Guid targetDesktopId)
    {
        if (targetDesktopId == Guid.Empty) return null;
        foreach (var w in Windows)
        {
            if (w is not MainWindow mw) continue;
            var hwnd = new WindowInteropHelper(mw).Handle;
            if (hwnd == IntPtr.Zero) continue;
            if (Vd.GetWindowDesktopId(hwnd) != targetDesktopId) continue;
            // Other keys that point to this window are removed first, so one window is never
            // listed under two desktops.
            foreach (var staleKey in _windowsByDesktop.Where(kv => ReferenceEquals(kv.Value, mw)).Select(kv => kv.Key).ToList())
                _windowsByDesktop.Remove(staleKey);
            _windowsByDesktop[targetDesktopId] = mw;
            return mw;
        }
        return null;
    }

    public static void SwitchTheme(bool isDark)
    {
        var dict = Application.Current.Resources.MergedDictionaries;
        var skin = dict.FirstOrDefault(d => d.Source?.OriginalString.Contains("Skin", StringComparison.OrdinalIgnoreCase) == true);
        // If no merged dictionary has "Skin" in its source, the theme switch does nothing.
        if (skin is null) return;
        var idx = dict.IndexOf(skin);
        dict[idx] = new ResourceDictionary
        {
            Source = new Uri(isDark
                ? "pack://application:,,,/HandyControl;component/Themes/SkinDark.xaml"
                : "pack://application:,,,/HandyControl;component/Themes/SkinDefault.xaml")
        };
    }
}
