/*
 * Runs background auto-update through Velopack. Start creates an UpdateManager for FeedUrl, and
 * only for an installed copy does it reconcile the apply-history file and start a timer. The timer
 * calls CheckAndDownloadAsync after five minutes and then every six hours. A check downloads a
 * newer full release and keeps it in _downloaded. TryApply, called by the host, passes that
 * release (or one Velopack already has pending) to the updater and shuts the app down. Each apply
 * attempt is written to a history file before exit, and UpdateApplyHistory.ShouldSkip reads that
 * file to decide which versions to leave alone.
 */
using Velopack;
using Velopack.Locators;

namespace Ixronex.Services;

public sealed class AppUpdateService : IDisposable
{
    public const string FeedUrl = "https://updates.example/static/downloads/app/";

    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// History file in the app data folder, read with UpdateApplyHistory.Parse and written with
    /// UpdateApplyHistory.Format; a missing file counts as an empty history.
    /// </summary>
    private static string HistoryPath =>
        Path.Combine(ConfigService.AppDataPath, "update_apply_history.txt");

    /// <summary>
    /// Stays null unless Start finds an installed copy; every member treats null as updates being
    /// off.
    /// </summary>
    private UpdateManager? _mgr;
    private Timer? _timer;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so a timer tick and a manual call never run two checks at
    /// the same time.
    /// </summary>
    private int _checking;
    private VelopackAsset? _downloaded;
    /// <summary>
    /// Blocks a second TryApply while one is under way; it is cleared only when applying throws.
    /// </summary>
    private bool _applying;

    public bool IsActive => _mgr != null;

    public string? CurrentVersion => _mgr?.CurrentVersion?.ToString();

    /// <summary>
    /// Falls back to the package Velopack already reports as pending restart, if nothing was
    /// downloaded in this run; if reading that throws, only the in-memory download is returned.
    /// </summary>
    public VelopackAsset? PendingUpdate
    {
        get
        {
            if (_mgr == null) return null;
            try { return _downloaded ?? _mgr.UpdatePendingRestart; }
            catch { return _downloaded; }
        }
    }

    public void Start()
    {
        try
        {
            var mgr = new UpdateManager(FeedUrl);
            // For a copy that is not installed, _mgr stays null and no timer is created, so
            // IsActive is false and every other call returns early.
            if (!mgr.IsInstalled)
            {
                LogService.Log("Update", "설치본 아님(dist·디버그) — 자동 업데이트 끔");
                return;
            }

            _mgr = mgr;
            // Runs before the timer exists, so the history matches the running version before any
            // check or apply reads it.
            ConfirmPreviousAttempts();
            LogService.Log("Update", $"자동 업데이트 켬 v{CurrentVersion} feed={FeedUrl} 첫 확인 {FirstCheckDelay.TotalMinutes}분 뒤, 이후 {CheckInterval.TotalHours}시간마다");
            // The callback drops the returned task; CheckAndDownloadAsync catches its own
            // exceptions, so a failure is logged and is never left unobserved.
            _timer = new Timer(_ => _ = CheckAndDownloadAsync(), null, FirstCheckDelay, CheckInterval);
        }
        catch (Exception ex)
        {
            LogService.Error("Update.Start", ex);
        }
    }

    public async Task CheckAndDownloadAsync()
    {
        var mgr = _mgr;
        // Exchange returns the old value. A 1 means another check owns the flag, so this call
        // leaves without resetting it.
        if (mgr == null || Interlocked.Exchange(ref _checking, 1) == 1)
            return;
        try
        {
            var info = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            // A null result means the feed has nothing newer than the running version.
            if (info == null)
            {
                LogService.Log("Update", "확인: 최신 v" + CurrentVersion);
                return;
            }

            var target = info.TargetFullRelease;
            var ver = target.Version.ToString();
            if (IsSkipped(ver))
            {
                LogService.Log("Update", $"확인: v{ver} 있음 — 반복 실패로 건너뜀");
                return;
            }
            // Without this, every six-hour tick would download the same release again while it
            // waits to be applied.
            if (_downloaded != null && _downloaded.Version.ToString() == ver)
            {
                LogService.Log("Update", $"확인: v{ver} 이미 받아 둠 — 적용 대기");
                return;
            }

            LogService.Log("Update", $"확인: v{CurrentVersion} → v{ver} 받기 시작");
            await mgr.DownloadUpdatesAsync(info).ConfigureAwait(false);
            // Set only after the download completes; a failed download leaves the earlier value in
            // place.
            _downloaded = target;
            LogService.Log("Update", $"받기 완료 v{ver} — 유휴 + 터미널 무작업일 때 적용");
        }
        catch (Exception ex)
        {
            LogService.Error("Update.Check", ex);
        }
        finally
        {
            // Runs in finally, so a thrown check still frees the flag for the next tick.
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    /// <summary>
    /// Any read or parse error returns false, so an unreadable history never blocks an update.
    /// </summary>
    public bool IsSkipped(string version)
    {
        try
        {
            var list = File.Exists(HistoryPath)
                ? UpdateApplyHistory.Parse(File.ReadAllLines(HistoryPath))
                : new List<UpdateApplyHistory.Attempt>();
            return UpdateApplyHistory.ShouldSkip(list, version, DateTime.UtcNow);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false, with no side effects, when updates are off, nothing is pending, an apply is
    /// already running, or the version is skipped. Otherwise it records the attempt, runs
    /// beforeExit, and tells the updater to wait for this process to exit, apply silently and
    /// restart. Only then does it call shutdown.
    /// </summary>
    public bool TryApply(Action beforeExit, Action shutdown)
    {
        var mgr = _mgr;
        var pending = PendingUpdate;
        if (mgr == null || pending == null || _applying)
            return false;

        var ver = pending.Version.ToString();
        if (IsSkipped(ver))
            return false;

        _applying = true;
        try
        {
            // Written before the process exits, so the attempt is on disk even if this process
            // never runs again after applying.
            RecordAttempt(ver);
            LogService.Log("Update", $"적용 시작 v{CurrentVersion} → v{ver}: 세션 저장 후 종료, 업데이터가 재시작");
            beforeExit();
            mgr.WaitExitThenApplyUpdates(pending, restart: true, silent: true);
            shutdown();
            return true;
        }
        catch (Exception ex)
        {
            _applying = false;
            LogService.Error("Update.Apply", ex);
            return false;
        }
    }

    /// <summary>
    /// Errors are logged and swallowed, so failing to write the history does not stop the apply.
    /// </summary>
    private static void RecordAttempt(string version)
    {
        try
        {
            var list = File.Exists(HistoryPath)
                ? UpdateApplyHistory.Parse(File.ReadAllLines(HistoryPath))
                : new List<UpdateApplyHistory.Attempt>();
            list.Add(new UpdateApplyHistory.Attempt(version, DateTime.UtcNow));
            File.WriteAllLines(HistoryPath, UpdateApplyHistory.Format(list));
        }
        catch (Exception ex) { LogService.Error("Update.History", ex); }
    }

    private void ConfirmPreviousAttempts()
    {
        try
        {
            if (!File.Exists(HistoryPath)) return;
            var all = UpdateApplyHistory.Parse(File.ReadAllLines(HistoryPath));
            // A shorter kept list means entries were dropped for the running version, and that is
            // logged as a confirmed update; the kept list replaces the file.
            var kept = UpdateApplyHistory.ConfirmApplied(all, CurrentVersion, DateTime.UtcNow);
            if (all.Count != kept.Count)
                LogService.Log("Update", "업데이트 적용 확인 v" + CurrentVersion);
            foreach (var g in kept.GroupBy(a => a.Version))
                LogService.Log("Update", $"적용 실패 기록 v{g.Key} {g.Count()}회" +
                                         (IsSkippedIn(kept, g.Key) ? " — 건너뜀" : ""));
            File.WriteAllLines(HistoryPath, UpdateApplyHistory.Format(kept));
        }
        catch (Exception ex) { LogService.Error("Update.History", ex); }
    }

    private static bool IsSkippedIn(List<UpdateApplyHistory.Attempt> list, string v) =>
        UpdateApplyHistory.ShouldSkip(list, v, DateTime.UtcNow);

    /// <summary>
    /// Stops only the timer; a check that is already running goes on to completion.
    /// </summary>
    public void Dispose()
    {
        try { _timer?.Dispose(); } catch { }
        _timer = null;
    }
}
