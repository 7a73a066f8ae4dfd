using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.Services.Layout;

namespace Ixronex.ViewModels;

public partial class WorkspaceViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// 현재 옥희가 서 있는 데스크탑의 ID. 명시 override > 창 실시간 조회 > 캐시 순.
    /// </summary>
    public Guid GetOwnDesktopId()
    {
        // The desktop ID is resolved in a fixed order: an explicit override, then a live lookup of
        // the window, then the cached value. The cached value stays Guid.Empty if no lookup has
        // ever succeeded.
        if (_explicitDesktopOverride.HasValue)
            return _explicitDesktopOverride.Value;

        if (_ownHwnd != IntPtr.Zero)
        {
            var live = _vdService.GetWindowDesktopId(_ownHwnd);
            if (live != Guid.Empty)
            {
                // Every successful live lookup refreshes the cache, so a later failed lookup still
                // returns the last known desktop.
                _cachedOwnDesktopId = live;
                return live;
            }
        }
        return _cachedOwnDesktopId;
    }

    /// <summary>Context switch 완료 후 명시 override 를 제거하고 창 실시간 조회로 복귀합니다.</summary>
    public void ClearExplicitDesktopOverride()
    {
        // The cache is refreshed right after the override is cleared. Otherwise it could still
        // hold a value from before the override was applied.
        _explicitDesktopOverride = null;
        // 제거 직후 실시간 조회로 캐시를 갱신해 다른 데스크탑으로 타깃하지 않도록 합니다.
        if (_ownHwnd != IntPtr.Zero)
        {
            var live = _vdService.GetWindowDesktopId(_ownHwnd);
            if (live != Guid.Empty)
            {
                _cachedOwnDesktopId = live;
                LogService.Log("Ixronex", $"ClearExplicitOverride — refreshed cache={_cachedOwnDesktopId:B}");
            }
        }
    }

    /// <summary>단축 호출용 — context override 없이 초기화.</summary>
    public void InitTerminalMonitorDesktop(nint hwnd) => InitTerminalMonitorDesktop(hwnd, null);

    /// <summary>
    /// Unified desktop initialization.
    /// <paramref name="overrideDesktopId"/> 가 있으면 그 값을 최우선으로 사용합니다.
    /// 없으면 <paramref name="hwnd"/> 에서 실시간 조회, 그 다음 현재 데스크탑으로 폴백.
    /// </summary>
    public void InitTerminalMonitorDesktop(nint hwnd, Guid? overrideDesktopId)
    {
        _ownHwnd = hwnd;

        Guid desktopId;
        // An override equal to Guid.Empty counts as no override. Only a non-empty ID pins the
        // desktop.
        if (overrideDesktopId is Guid overrideId && overrideId != Guid.Empty)
        {
            // context switch 완료 — 지정된 데스크탑으로 초기화 및 override 고정
            desktopId = overrideId;
            _explicitDesktopOverride = overrideId;
            LogService.Log("Ixronex", $"InitDesktop — explicit override target={desktopId:B} hwnd={hwnd:X}");
        }
        else
        {
            var winDesktopId       = _vdService.GetWindowDesktopId(hwnd);
            var currentDesktopId   = _vdService.GetCurrentDesktopId();
            LogService.Log("Ixronex", $"InitDesktop — hwnd={hwnd:X} winDesktopId={winDesktopId:B} curDesktopId={currentDesktopId:B}");
            // 창 밖 context 폴백 — 창이 아직 열리지 않아 winDesktopId 가 비면 curDesktopId 사용
            desktopId = winDesktopId != Guid.Empty ? winDesktopId : currentDesktopId;
        }

        // If no desktop can be resolved, the method stops here. The instance ID, short ID,
        // topology timer and desktop watch are then never set up.
        if (desktopId == Guid.Empty) return;

        _cachedOwnDesktopId = desktopId;

        // Post-HWND reconcile: correct SelectedProject for this desktop now that its ID is known.
        ReconcileSelectedProjectForOwnDesktop(desktopId);

        var state      = _config.LoadInstanceState();
        var machineId  = state.DeviceId;
        // InstanceId: 기기 ID + 데스크탑 ID. 데스크탑 이동 시 재생성 (MaybeMigrateOwnDesktop).
        var instanceId = $"{machineId}:{desktopId:N}";

        _extApp.TabService.SetInstanceId(instanceId);

        // 짧은 식별자 — instanceId 의 SHA256 앞 6자리
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(instanceId));
        // The short ID is the first 6 hex characters of the SHA256 hash, which is the first 3
        // bytes of the hash in lowercase.
        _instanceShortId = Convert.ToHexString(hash)[..6].ToLowerInvariant();
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(InstanceShortId));
        OnPropertyChanged(nameof(InstanceShortIdVisible));

        // Windows VD 실제 이름 조회 — 옥희 창 제목 바의 "[데스크탑 이름]"에 표시
        var desktopName = _vdService.TryGetDesktopName(desktopId) ?? "";
        _ownDesktopName = desktopName;
        OnPropertyChanged(nameof(OwnDesktopName));
        OnPropertyChanged(nameof(OwnDesktopNameVisible));

        var machineHash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(machineId)))[..6].ToLowerInvariant();
        // Only a 6-character hash of the device ID is passed on here, never the raw device ID.
        _ctx.SetInstanceInfo(machineHash, "", "");

        // Dashboard 초기화
        Dashboard.SetOwnDesktopId(desktopId.ToString("N"));
        Dashboard.SetOwnHandle(hwnd);
        LogService.Log("TerminalMonitor",
            $"instanceId: {instanceId[..8]}… shortId={_instanceShortId} machineShortId={machineHash} desktop={desktopId:B} desktopName={desktopName}");

        // 토폴로지 센서 타이머
        _topologyTimer?.Dispose();
        // The first snapshot is sent 2 seconds after init, then one every 5 seconds on a
        // thread-pool thread. The catch logs each failure and leaves the timer running for the
        // next tick.
        _topologyTimer = new System.Threading.Timer(_ =>
        {
            try
            {
                var fresh = _allTerminalStore.Current;
                LogService.LogOnChange("Topology", "snapshot",
                    $"snapshot: {fresh.Length} tabs, {fresh.Count(s => s.IxronexOwned)} ixronex-owned, {fresh.Count(s => s.Activity == ClaudeActivity.Working)} working");
                _ctx.SendDesktopSnapshot(fresh);
            }
            catch (Exception ex)
            {
                LogService.Error("TopologyTimer", ex);
            }
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5));

        StartDesktopWatch();
    }

    /// <summary>
    /// Re-reads the desktop→project snapshot now that HWND is confirmed and syncs SelectedProject.
    /// If the remembered project is not loaded yet, it is kept as the desired project.
    /// </summary>
    private void ReconcileSelectedProjectForOwnDesktop(Guid desktopId)
    {
        if (desktopId == Guid.Empty) return;
        var snapshot = _config.LoadInstanceState();
        // Older snapshot data is migrated before the lookup, so the desktop→project map is read in
        // its current form.
        DesktopProjectTracker.MigrateIfNeeded(snapshot);
        var rememberedName = DesktopProjectTracker.Get(snapshot.DesktopProjects, desktopId.ToString());
        if (string.IsNullOrWhiteSpace(rememberedName))
            return;
        // Project names are compared case-insensitively, both here and when resolving.
        if (string.Equals(SelectedProject?.Name, rememberedName, StringComparison.OrdinalIgnoreCase))
            return; // already correct
        var resolved = string.Equals(rememberedName, AllProjectsSentinel.Name, StringComparison.OrdinalIgnoreCase)
            ? AllProjectsSentinel
            : Projects.FirstOrDefault(p => string.Equals(p.Name, rememberedName, StringComparison.OrdinalIgnoreCase));
        if (resolved == null)
        {
            // The remembered project is not loaded yet, so its name is stored as the desired
            // project and SelectedProject is left unchanged.
            _desiredDesktopProject = rememberedName;
            LogService.Log("LoadConfig", $"post-HWND reconcile deferred: desk={desktopId:N} project='{rememberedName}' unavailable");
            return;
        }

        LogService.Log("LoadConfig",
            $"post-HWND reconcile: desk={desktopId:N} '{SelectedProject?.Name ?? "(null)"}' → '{resolved.Name}'");
        SelectedProject = resolved;
    }

    /// <summary>
    /// 옥희 창 자체가 다른 데스크탑으로 이동(드래그 등) 했는지 확인해 식별 정보를 갱신합니다.
    /// </summary>
    private void MaybeMigrateOwnDesktop()
    {
        // While an explicit override is set, window moves never change the identity.
        if (_explicitDesktopOverride.HasValue) return;   // context override 이미 적용됨
        if (_ownHwnd == IntPtr.Zero) return;
        var current = _vdService.GetWindowDesktopId(_ownHwnd);
        if (current == Guid.Empty) return;
        if (current == _cachedOwnDesktopId) return;

        var previous = _cachedOwnDesktopId;
        // The cache is updated before the other fields. The early return on an equal ID then stops
        // this migration from running twice for the same move.
        _cachedOwnDesktopId = current;

        var machineId = _config.LoadInstanceState().DeviceId;
        var instanceId = $"{machineId}:{current:N}";
        _extApp.TabService.SetInstanceId(instanceId);

        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(instanceId));
        _instanceShortId = Convert.ToHexString(hash)[..6].ToLowerInvariant();
        _ownDesktopName = _vdService.TryGetDesktopName(current) ?? "";

        Dashboard.SetOwnDesktopId(current.ToString("N"));

        LogService.Log("Desktop",
            $"옥희 데스크탑 이동 감지 — {previous:B} → {current:B} (name='{_ownDesktopName}'). " +
            $"새 instanceId={instanceId[..8]}… shortId={_instanceShortId}");

        // 창 타이틀/제목바의 shortId·데스크탑 이름 바인딩 갱신 (UI 스레드)
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Property notifications are posted to the dispatcher so bindings update on the UI
            // thread. Nothing is raised if there is no Application.
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(InstanceShortId));
            OnPropertyChanged(nameof(InstanceShortIdVisible));
            OnPropertyChanged(nameof(OwnDesktopName));
            OnPropertyChanged(nameof(OwnDesktopNameVisible));
        }));
    }

    /// <summary>터미널 위치를 모두 저장하고 위치 추적을 멈춥니다.</summary>
    public void FlushTerminalPositions()
    {
        _termPos.FlushAll();
        _termPos.Stop();
    }

    /// <summary>
    /// 토폴로지 타이머와 데스크탑 감시 타이머를 정리합니다.
    /// </summary>
    public void StopInstanceTimers()
    {
        _topologyTimer?.Dispose();
        _topologyTimer = null;
        _desktopWatchTimer?.Stop();
        _desktopWatchTimer = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before any cleanup, so a second Dispose call returns at once.
        _disposed = true;
        ProjectMemo.Dispose();
        foreach (var sub in _subscriptions)
        {
            // Each subscription is disposed on its own. One failure does not stop the rest from
            // being released.
            try { sub.Dispose(); }
            catch { /* best-effort unsubscribe — host chrome must still close on dispose path */ }
        }
        _subscriptions.Clear();
        try { _completionCoordinator?.Dispose(); }
        catch { /* best-effort coordinator dispose — must not block window close */ }
        _completionCoordinator = null;
        StopInstanceTimers();
        _monitor.UnregisterWindow(_windowKey);
    }

    public void StopDocWatching() => StopDocWatchers();

    /// <summary>
    /// 현재 창(프로젝트)의 MonitorGridState 리스트를 반환합니다.
    /// 프로젝트 선택됨: ProjectArranges[projectName].MonitorGrids
    /// 모든 프로젝트:   state.MonitorGrids (전역)
    /// </summary>
    private List<MonitorGridState> GetCurrentMonitorGrids()
    {
        var state = _config.LoadInstanceState();
        var selectedProjectName = SelectedProject != null && !ReferenceEquals(SelectedProject, AllProjectsSentinel)
            ? SelectedProject.Name : null;
        var monitors = _arranger.GetAllMonitors();
        var sig = ComputeMonitorSignature(monitors);
        // The cached desktop ID is preferred. The override is used only while the cache is still
        // empty.
        var deskId = _cachedOwnDesktopId != Guid.Empty ? _cachedOwnDesktopId : _explicitDesktopOverride ?? Guid.Empty;
        // State is saved here only when a legacy desktop-scoped grid was actually promoted. A
        // plain read never writes.
        if (_layoutState.MigrateLegacyDesktopGrid(state, selectedProjectName, deskId, sig, monitors))
        {
            LogService.Log("Layout", $"legacy desktop grid promoted to project scope: project={selectedProjectName} sig={sig}");
            SaveNormalizedLayoutState(state, monitors, sig);
        }
        return _layoutState.ResolveProjectGrids(state, selectedProjectName, sig, monitors);
    }

    /// <summary>MonitorAreas 수에 맞춰 MonitorGrids를 정규화합니다.</summary>
    private static List<MonitorGridState> PadGridsToMonitorCount(
        List<MonitorGridState> grids, List<MonitorArea> monitors)
        => new LayoutStateService().NormalizeForMonitors(grids, monitors);

    /// <summary>모든 범위의 grid를 정규화한 뒤 state를 저장합니다.</summary>
    private void SaveNormalizedLayoutState(InstanceState state, List<MonitorArea> monitors, string? monitorSignature = null)
    {
        _layoutState.NormalizeAllScopesForSave(state, monitors, monitorSignature ?? ComputeMonitorSignature(monitors));
        _config.SaveInstanceState(state, nameof(SaveNormalizedLayoutState));
    }

    private static string ComputeMonitorSignature(List<MonitorArea> monitors)
        => MonitorInventory.Signature(monitors);

    /// <summary>드래그 리사이즈 완료 후 해당 모니터의 grid를 갱신해 저장합니다.</summary>
    private void OnDragGridUpdated(int monitorIdx, MonitorGridState updatedGrid)
    {
        var state = _config.LoadInstanceState();
        var selectedProjectName = SelectedProject != null && !ReferenceEquals(SelectedProject, AllProjectsSentinel)
            ? SelectedProject?.Name : null;
        var monitors = _arranger.GetAllMonitors();
        var sig = ComputeMonitorSignature(monitors);
        var deskId = _cachedOwnDesktopId != Guid.Empty ? _cachedOwnDesktopId : _explicitDesktopOverride ?? Guid.Empty;
        _layoutState.MigrateLegacyDesktopGrid(state, selectedProjectName, deskId, sig, monitors);
        // The write target is created if missing. The index check below runs against the grid
        // count for the current monitor setup.
        var grids = _layoutState.GetOrCreateProjectGridTarget(state, selectedProjectName, sig, monitors);

        if (monitorIdx < 0 || monitorIdx >= grids.Count) return;
        grids[monitorIdx] = _layoutState.NormalizeGrid(updatedGrid);
        SetMonitorSnapshot(state, monitors);
        SaveNormalizedLayoutState(state, monitors, sig);
    }

    /// <summary>
    /// 외부 프로그램 창이 드래그로 이동되어 그리드 스냅이 발생했을 때 창 슬롯을 저장.
    /// 프로젝트가 선택되어 있으면 프로젝트(및 데스크탑)·모니터 구성별 슬롯에, 없으면 전역 LastWindowSlots에 저장.
    /// </summary>
    private void OnDragWindowSnapped(nint hwnd, CellSpan cell)
    {
        try
        {
            var title = Win32Api.GetWindowTitle(hwnd);
            string procName = "";
            try { procName = Path.GetFileNameWithoutExtension(Win32Api.GetProcessExePath(hwnd)); } catch { }
            // A window whose executable name cannot be read is never saved to a slot.
            if (string.IsNullOrEmpty(procName)) return;

            var state = _config.LoadInstanceState();
            var selectedProjectName = SelectedProject != null && !ReferenceEquals(SelectedProject, AllProjectsSentinel)
                ? SelectedProject.Name : null;
            var monitors = _arranger.GetAllMonitors();
            var sig = ComputeMonitorSignature(monitors);
            var deskId = GetOwnDesktopId();
            var slots = GetOrCreateSlotTarget(state, selectedProjectName, sig, deskId);

            // The title hint keeps at most 24 characters. Later matching also accepts any title
            // that starts with the stored hint, so a longer title still matches its slot.
            var titleHint = title.Length > 24 ? title[..24] : title;
            var terminalTabIds = GetTerminalTabIdsForWindow(hwnd);
            // An existing slot is matched in this order: the same set of terminal tab IDs, then
            // the same non-zero hwnd, then process plus title hint, then process plus cell
            // position. The first match wins.
            var existing = terminalTabIds.Count > 0
                ? slots.FirstOrDefault(s => TerminalTabSetsEqual(s.TerminalTabIds, terminalTabIds))
                : null;
            existing ??= slots.FirstOrDefault(s => s.Hwnd != 0 && s.Hwnd == hwnd);
            existing ??= slots.FirstOrDefault(s =>
                s.ProcessName.Equals(procName, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(s.TitleHint) &&
                (s.TitleHint == titleHint || title.StartsWith(s.TitleHint, StringComparison.OrdinalIgnoreCase)));
            // 제목 불일치 폴백: 탭 전환으로 WT 창 제목이 바뀌면 TitleHint 비교 실패 → 같은 프로세스+같은 셀
            // 좌표 슬롯을 대신 찾음 (새 슬롯 생성을 막아 슬롯 중복 방지).
            existing ??= slots.FirstOrDefault(s =>
                s.ProcessName.Equals(procName, StringComparison.OrdinalIgnoreCase) &&
                s.MonitorIdx == cell.MonitorIdx && s.Col == cell.Col && s.Row == cell.Row);
            if (existing == null)
                slots.Add(existing = new WindowSlot());

            existing.ProcessName = procName;
            existing.TitleHint   = titleHint;
            existing.Hwnd        = hwnd;
            existing.TerminalTabIds = terminalTabIds;
            existing.MonitorIdx  = cell.MonitorIdx;
            existing.Col         = cell.Col;
            existing.Row         = cell.Row;
            existing.ColSpan     = cell.ColSpan;
            existing.RowSpan     = cell.RowSpan;
            // Any other slot that holds the same hwnd is removed, so one window never has two
            // slots in the same list.
            slots.RemoveAll(s => !ReferenceEquals(s, existing) && s.Hwnd != 0 && s.Hwnd == hwnd);

            SetMonitorSnapshot(state, monitors);
            SaveNormalizedLayoutState(state, monitors, sig);
            LogService.Log(
                "DragSnap",
                $"슬롯 저장(drag): {procName}/\"{titleHint}\" mon={cell.MonitorIdx} col={cell.Col} row={cell.Row} " +
                $"span={cell.ColSpan}×{cell.RowSpan} → project={selectedProjectName ?? "(global)"} " +
                $"desktop={(deskId == Guid.Empty ? "(none)" : deskId.ToString("N")[..8])} slots={slots.Count}");

        }
        catch (Exception ex)
        {
            LogService.Error("OnDragWindowSnapped", ex);
        }
    }

    /// <summary>
    /// slot 저장 경로 우선순위:
    ///   1) (projectName, desktopId, monitorSignature) — 가장 구체적 (데스크톱 ×프로젝트 ×모니터 구성).
    ///      비어 있으면 읽기 경로의 슬롯을 복제해 시작.
    ///   2) (projectName, monitorSignature) — sig 잡혀있고 desktopId 없을 때.
    ///   3) 그 외 — 전역(state.LastWindowSlots).
    ///</summary>
    private static List<WindowSlot> GetOrCreateSlotTarget(
        InstanceState state, string? projectName, string sig, Guid desktopId)
    {
        // 원본 slot 목록을 깊은 복사 (TerminalTabIds 리스트 포함)
        static List<WindowSlot> Clone(List<WindowSlot> src)
            => src.Select(s =>
            {
                return new WindowSlot
                {
                    ProcessName = s.ProcessName,
                    TitleHint = s.TitleHint, Hwnd = s.Hwnd,
                    TerminalTabIds = [.. s.TerminalTabIds],
                    MonitorIdx = s.MonitorIdx, Col=s.Col, Row=s.Row, ColSpan=s.ColSpan, RowSpan=s.RowSpan
                };
            }).ToList();

        // desktop × project × sig
        if (projectName != null && desktopId != Guid.Empty && sig != "")
        {
            // The key format "project|desktopN" must match the one used by ResolveGridTarget and
            // ResolveWindowSlots.
            var key = $"{projectName}|{desktopId:N}";
            if (!state.DesktopProjectArranges.TryGetValue(key, out var pad))
                state.DesktopProjectArranges[key] = pad = new ProjectArrangeState();
            if (!pad.MonitorConfigs.TryGetValue(sig, out var cfg))
                pad.MonitorConfigs[sig] = cfg = new MonitorConfigState();
            // Desktop target is a fork-on-write target. A row created by save/resolve
            // can be empty while the real project row has slots; preserve those slots
            // instead of promoting an empty desktop target for the next drag save.
            if (cfg.LastWindowSlots.Count == 0)
                cfg.LastWindowSlots = Clone(ResolveWindowSlots(state, projectName, sig, desktopId));
            return cfg.LastWindowSlots;
        }

        // 프로젝트 × sig
        if (projectName != null && sig != "")
        {
            // 프로젝트 × 모니터 sig
            if (!state.ProjectArranges.TryGetValue(projectName, out var pa))
                state.ProjectArranges[projectName] = pa = new ProjectArrangeState();
            if (!pa.MonitorConfigs.TryGetValue(sig, out var cfg))
                pa.MonitorConfigs[sig] = cfg = new MonitorConfigState();
            // The project × signature target follows the same fork-on-write rule: an empty target
            // starts from a copy of what the read path currently returns.
            if (cfg.LastWindowSlots.Count == 0)
                cfg.LastWindowSlots = Clone(ResolveWindowSlots(state, projectName, sig, desktopId));
            return cfg.LastWindowSlots;
        }

        // Without a project or a monitor signature, the global list itself is returned, so any
        // edits change state.LastWindowSlots directly.
        return state.LastWindowSlots;
    }

    /// <summary>
    /// 팬 그리드 <b>읽기</b> 경로 — 데스크톱×프로젝트, 프로젝트 순으로 정확한 sig → 범위 내 MRU 값을 찾고,
    /// 없으면 state.MonitorGrids(전역 기본)를 반환.
    /// </summary>
    private List<MonitorGridState> ResolveGridTarget(
        InstanceState state, string? projectName, string sig, Guid desktopId)
    {
        if (projectName != null && desktopId != Guid.Empty && state.DesktopProjectArranges.TryGetValue($"{projectName}|{desktopId:N}", out var dpa))
        {
            // 우선순위: 정확한 sig → 데스크톱 내 MRU
            if (sig != "" && dpa.MonitorConfigs.TryGetValue(sig, out var ecfg) && ecfg.MonitorGrids.Count > 0)
                return ecfg.MonitorGrids;
            // If the exact signature has no grids, the desktop × project scope's own MRU grids are
            // used before falling back to the project scope.
            if (dpa.MonitorGrids.Count > 0)
                return dpa.MonitorGrids;
        }

        if (projectName != null && state.ProjectArranges.TryGetValue(projectName, out var pa))
        {
            // 우선순위: ① 정확한 sig → ② 프로젝트 내 MRU
            if (sig != "" && pa.MonitorConfigs.TryGetValue(sig, out var cfg) && cfg.MonitorGrids.Count > 0)
                return cfg.MonitorGrids;
            if (pa.MonitorGrids.Count > 0)
                return pa.MonitorGrids;
        }

        // 전역 폴백
        return state.MonitorGrids;
    }

    /// <summary>창 슬롯 읽기 경로. 정확한 sig 슬롯 → 범위 내 MRU 슬롯 순으로 찾고,
    /// 없으면 전역 슬롯(allowGlobalFallback) 또는 빈 목록을 반환.</summary>
    private static List<WindowSlot> ResolveWindowSlots(
        InstanceState state, string? projectName, string sig, Guid desktopId,
        bool allowGlobalFallback = true)
    {
        if (projectName != null && desktopId != Guid.Empty && state.DesktopProjectArranges.TryGetValue($"{projectName}|{desktopId:N}", out var dpa))
        {
            if (sig != "" && dpa.MonitorConfigs.TryGetValue(sig, out var ecfg) && ecfg.LastWindowSlots.Count > 0)
                return ecfg.LastWindowSlots;
            if (dpa.LastWindowSlots.Count > 0)
                return dpa.LastWindowSlots;
        }

        if (projectName != null && state.ProjectArranges.TryGetValue(projectName, out var pa))
        {
            if (sig != "" && pa.MonitorConfigs.TryGetValue(sig, out var cfg) && cfg.LastWindowSlots.Count > 0)
                return cfg.LastWindowSlots;
            if (pa.LastWindowSlots.Count > 0)
                return pa.LastWindowSlots;
        }

        // With allowGlobalFallback false, a new empty list is returned that is not attached to
        // state.
        return allowGlobalFallback ? state.LastWindowSlots : [];
    }

    /// <summary>
    /// 이전 모니터 스냅샷과 현재 모니터의 일치 점수.
    /// 점수 우선순위: DeviceName > IsPrimary > Position 거리 > Size 동일성.
    /// </summary>
    private static int ScoreMonitorMatch(MonitorSnapshot old, MonitorArea newMon)
    {
        int score = 0;
        // Trailing NUL characters are trimmed from the new device name before it is compared with
        // the stored name.
        var newName = newMon.DeviceName.TrimEnd('\0');
        // A stored empty device name never earns the name bonus, even when the new name is also
        // empty.
        if (!string.IsNullOrEmpty(old.DeviceName) && newName == old.DeviceName) score += 1000;
        if (newMon.IsPrimary == old.IsPrimary) score += 200;
        // 위치 거리 — 같은 자리(0~300 점), 가까울수록 보너스
        int dl = Math.Abs(newMon.WorkArea.Left - old.Left);
        int dt = Math.Abs(newMon.WorkArea.Top  - old.Top);
        // Combined offset uses integer division. For example, dl=40 and dt=60 gives 300 - 100/10 =
        // 290. Offsets of 3000 px or more give 0.
        score += Math.Max(0, 300 - (dl + dt) / 10);
        // 해상도 동일성
        bool wSame = (newMon.WorkArea.Width  == old.Width);
        bool hSame = (newMon.WorkArea.Height == old.Height);
        if (wSame && hSame) score += 150;
        else if (old.Width > 0 && Math.Abs(newMon.WorkArea.Width  - old.Width)  < old.Width  * 0.1 &&
                 old.Height> 0 && Math.Abs(newMon.WorkArea.Height - old.Height) < old.Height * 0.1)
            score += 30;
        return score;
    }

    /// <summary>
    /// OLD[i] → NEW index 매핑을 반환 (없으면 -1).
    /// 점수 테이블 + greedy 매칭. 매칭 안 된 OLD monitor 는 mapping=-1.
    /// </summary>
    private static int[] BuildMonitorMapping(
        List<MonitorSnapshot> oldSnap, List<MonitorArea> newMonitors, int eventId = 0)
    {
        // Any old monitor left unmatched stays at -1. This always happens to some old monitors
        // when there are fewer new monitors than old ones.
        var mapping = new int[oldSnap.Count];
        Array.Fill(mapping, -1);
        var newUsed = new bool[newMonitors.Count];

        // 모든 (oldIdx, newIdx) 쌍 점수 → 점수 내림차순으로 순차 할당 (greedy)
        var pairs = new List<(int score, int oldIdx, int newIdx)>();
        for (int i = 0; i < oldSnap.Count; i++)
            for (int j = 0; j < newMonitors.Count; j++)
                pairs.Add((ScoreMonitorMatch(oldSnap[i], newMonitors[j]), i, j));
        // Pairs are assigned greedily from the highest score down. The sort is stable, so tied
        // scores go to the lower old index, then the lower new index.
        foreach (var (score, i, j) in pairs.OrderByDescending(p => p.score))
        {
            // Each old monitor and each new monitor is used at most once.
            if (mapping[i] != -1 || newUsed[j]) continue;
            // A pair scores 0 only when names, primary flag and size all differ and the offset is
            // at least 3000 px.
            if (score <= 0) continue;  // 점수 0 이하는 매칭 안 함 (전혀 다른 모니터)
            mapping[i] = j;
            newUsed[j] = true;
        }

        // 점수 로그 — 의사결정 추적용
        var matchLog = string.Join("\n  ", pairs.OrderByDescending(p => p.score)
            .Select(p => $"old[{p.oldIdx}] \"{oldSnap[p.oldIdx].DeviceName}\" → new[{p.newIdx}] \"{newMonitors[p.newIdx].DeviceName.TrimEnd('\0')}\" score={p.score}" + (mapping[p.oldIdx] == p.newIdx ? "  ← 선택" : "")));
        var mappingSummary = string.Join(", ", mapping.Select((m, i) => m >= 0 ? $"old[{i}]→new[{m}]" : $"old[{i}]→제거됨"));
        LogService.Log("DisplayChange", $"[E#{eventId}] 모니터 매핑 점수 (old {oldSnap.Count}대 → new {newMonitors.Count}대):\n  {matchLog}");
        LogService.Log("DisplayChange", $"[E#{eventId}] 최종 mapping: {mappingSummary}");
        return mapping;
    }

    /// <summary>targetCol/targetRow 자리가 occupied에 이미 있으면 그리드 내 첫 빈 칸을 반환. 빈 칸 없으면 원래 자리 반환.</summary>
    private static (int col, int row) FindFreeCell(
        int targetCol, int targetRow, MonitorGridState grid,
        HashSet<(int monitorIdx, int col, int row)> occupied, int monitorIdx)
    {
        // Only the top-left cell of each slot is in occupied, so cells covered by spans are not
        // treated as taken.
        if (!occupied.Contains((monitorIdx, targetCol, targetRow)))
            return (targetCol, targetRow);

        // Free cells are searched row by row, left to right, and the first free one is returned.
        for (int row = 0; row < grid.Rows; row++)
            for (int col = 0; col < grid.Cols; col++)
                if (!occupied.Contains((monitorIdx, col, row)))
                    return (col, row);

        return (targetCol, targetRow); // 빈 칸 없음 — 중첩 허용
    }
}
