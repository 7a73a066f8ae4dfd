using System.Collections.Concurrent;

namespace Ixronex.Services;

/// <summary>
/// 레포별 설치·갱신 표지. 설치 중인 레포 경로를 들고 있다가 끝나면 내린다.
/// 자동 동기화 등은 이 표지를 보고 설치 중인 레포를 건드리지 않는다.
/// </summary>
public static class RepoInstallGuard
{
    /// <summary>
    /// Keys are normalized full paths and compared case-insensitively, matching Windows path rules.
    /// The value is the start time, used only for the elapsed time in the log.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> Installing = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>레포 하나의 설치 작업이 끝날 때 터진다 — 표지를 내린 직후.</summary>
    public static event Action<string>? InstallFinished;

    /// <summary>
    /// 이 경로의 설치 표지를 세우고 스코프를 돌려준다(경로가 비면 무동작 스코프). 스코프를 Dispose하면 표지를 내린다.
    /// </summary>
    public static IDisposable Begin(string? destPath)
    {
        string key = Normalize(destPath);
        if (key.Length == 0) return NullScope.Instance;
        // Starting again on the same path overwrites the start time, but one End removes the mark
        // for both scopes.
        Installing[key] = DateTime.UtcNow;
        LogService.Log(nameof(RepoInstallGuard), "begin path=" + key);
        return new Scope(key);
    }

    /// <summary>경로가 진행 중인 설치 안에 있는가(정확히 일치하거나 하위 경로). 빈 입력은 false.</summary>
    public static bool IsInstalling(string? path)
    {
        if (Installing.IsEmpty || string.IsNullOrWhiteSpace(path)) return false;
        string key = Normalize(path);
        if (key.Length == 0) return false;
        if (Installing.ContainsKey(key)) return true;
        foreach (var k in Installing.Keys)
            if (key.StartsWith(k + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>진단용 스냅샷.</summary>
    public static IReadOnlyCollection<string> CurrentPaths => Installing.Keys.ToList();

    public static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try
        {
            // Trailing separators are removed so that "C:\x\" and "C:\x" become the same key.
            // Invalid paths normalize to "", which callers treat as no path.
            return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch { return ""; }
    }

    private static void End(string key)
    {
        // Only the call that actually removes the mark logs and raises InstallFinished, so the
        // event fires at most once per mark.
        if (!Installing.TryRemove(key, out var start)) return;
        LogService.Log(nameof(RepoInstallGuard), $"end path={key} elapsedMs={(long)(DateTime.UtcNow - start).TotalMilliseconds}");
        // A handler that throws is logged and not rethrown, so disposing the scope never fails
        // because of a subscriber.
        try { InstallFinished?.Invoke(key); }
        catch (Exception ex) { LogService.Error("RepoInstallGuard.InstallFinished", ex); }
    }

    private sealed class Scope : IDisposable
    {
        private readonly string _key;
        private int _disposed;
        public Scope(string key) => _key = key;
        public void Dispose()
        {
            // Disposing twice is a no-op, even when both calls race.
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
            End(_key);
        }
    }

    private sealed class NullScope : IDisposable
    {
        public static readonly NullScope Instance = new();
        public void Dispose() { }
    }
}
