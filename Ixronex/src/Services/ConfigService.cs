/*
 * Keeps the application's JSON settings files in one data directory, each read and written whole
 * through Load and Save with one shared set of Newtonsoft settings. Load yields null for a missing
 * or unreadable file, so each public loader falls back to a new object or built-in defaults, while
 * Save writes a temp file and swaps it into place. Most calls serialize on a per-instance lock.
 * paths.json is the exception: its updates lock on an object shared by every instance in the
 * process that uses the same directory, then normalize, guard existing repository paths, skip
 * unchanged writes and log repo changes. Change events fire after the lock is released.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Ixronex.Models;

namespace Ixronex.Services;

public class ConfigService
{
    /// <summary>
    /// Default data root, also used by CredentialService for its non-Windows credential files.
    /// </summary>
    public static readonly string AppDataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalreRel", "Ixronex");
    private const string InstanceFileName = "instance.json";
    /// <summary>
    /// Name of the single copy of instance.json that BackupInstanceStateOnce takes before the first
    /// write.
    /// </summary>
    private const string LayoutMigrationBackupFileName = "instance.pre-layout-state-service.bak";

    /// <summary>
    /// Shared by Load, Save, Clone and the before/after comparison in UpdatePaths, so that
    /// comparison sees exactly the text that would be written; null members are left out of the
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        Formatting = Newtonsoft.Json.Formatting.Indented,
        NullValueHandling = NullValueHandling.Ignore,
        DefaultValueHandling = DefaultValueHandling.Include
    };

    /// <summary>
    /// Guards every file except paths.json, and only within this instance; two ConfigService
    /// objects on the same directory do not share it.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _appDataPath;

    /// <summary>Raised after projects.json is saved.</summary>
    public static event Action? ProjectsChanged;

    /// <summary>Raised after paths.json is saved.</summary>
    public static event Action? PathsChanged;

    /// <summary>Raised after global-scripts.json is saved.</summary>
    public static event Action? GlobalScriptsChanged;

    /// <summary>Raised after settings.json is saved.</summary>
    public static event Action? SettingsChanged;

    /// <summary>
    /// A null argument selects AppDataPath; the directory is created up front so later temp-file
    /// writes in Save have a folder to land in.
    /// </summary>
    public ConfigService(string? appDataPath = null)
    {
        _appDataPath = appDataPath ?? AppDataPath;
        Directory.CreateDirectory(_appDataPath);
    }

    public ProjectsConfig LoadProjects()
    {
        lock (_lock)
            return Load<ProjectsConfig>("projects.json") ?? new ProjectsConfig();
    }

    /// <summary>
    /// The event is raised outside the lock, and any exception from its handlers is swallowed, so a
    /// completed save is never reported as failed to the caller.
    /// </summary>
    public void SaveProjects(ProjectsConfig config)
    {
        lock (_lock)
            Save("projects.json", config);
        try { ProjectsChanged?.Invoke(); } catch { }
    }

    public PathsConfig LoadPaths()
    {
        lock (_lock)
            return Load<PathsConfig>("paths.json") ?? new PathsConfig();
    }

    /// <summary>
    /// Obsolete: writing back a whole cached PathsConfig can overwrite newer
    /// changes with stale data. Use UpdatePaths so the mutation is applied to
    /// the latest on-disk config under the lock, touching only the field the
    /// caller owns.
    /// </summary>
    [Obsolete("Use UpdatePaths with a field-scoped mutation to avoid stale multi-window overwrites.", error: true)]
    public void SavePaths(PathsConfig config) =>
        UpdatePaths(latest => CopyPathsConfig(config, latest), "legacy-full-save");

    /// <summary>
    /// Load paths.json, apply the mutation, persist (read-modify-write as one
    /// step under a lock per data directory), then raise PathsChanged.
    /// Nothing is written when the mutation leaves the config unchanged.
    /// Returns a clone of the saved PathsConfig so callers never hold a
    /// reference to the object that later updates mutate. The only entry
    /// point that writes paths.json.
    /// </summary>
    public PathsConfig UpdatePaths(Action<PathsConfig> update, string reason,
        [CallerMemberName] string caller = "", [CallerFilePath] string callerFile = "",
        [CallerLineNumber] int callerLine = 0)
    {
        // Declared outside the lock because PathsChanged must be raised only after the lock is
        // released.
        PathsConfig result;
        // The key is the full path with any trailing separator trimmed, and the dictionary ignores
        // case, so "C:\Data\" and "c:\data" share one lock object.
        lock (PathsLocks.GetOrAdd(
                  Path.GetFullPath(_appDataPath).TrimEnd(Path.DirectorySeparatorChar),
                  static _ => new object()))
        {
            // Always rereads the file rather than using a cached copy, so edits saved by another
            // window in the meantime are kept.
            var config = Load<PathsConfig>("paths.json") ?? new PathsConfig();
            // Normalizing before taking the snapshot means a file that merely lacks a collection
            // is not seen as changed when normalization adds an empty one, since nulls are omitted
            // from the JSON but empty lists are written.
            NormalizePathsConfig(config);
            // A deep copy, so the mutation cannot reach it; ProtectExistingRepoPaths and
            // LogPathsDiff compare against it.
            var before = Clone(config);
            var beforeJson = JsonConvert.SerializeObject(before, JsonSettings);
            update(config);
            // Run again in case the mutation set a collection to null or replaced a dictionary
            // with one that compares keys case-sensitively.
            NormalizePathsConfig(config);
            // Runs before the comparison, so an update whose only effect was a rejected repo
            // change ends up equal to the original and writes nothing.
            ProtectExistingRepoPaths(before, config, reason, caller, callerFile, callerLine);
            var afterJson = JsonConvert.SerializeObject(config, JsonSettings);
            // Ordinal comparison of the two serialized forms; when equal, nothing is saved,
            // nothing is logged and no event is raised.
            if (string.Equals(beforeJson, afterJson, StringComparison.Ordinal))
                return Clone(config);
            Save("paths.json", config);
            result = Clone(config);
            LogPathsDiff(before, config, reason, caller, callerFile, callerLine);
        }
        try { PathsChanged?.Invoke(); } catch { }
        return result;
    }

    /// <summary>
    /// Rebuilds the favorites sets and both dictionary levels with case-insensitive comparers, so
    /// lookups such as "C:\Repo" against "c:\repo" match; missing lists and UI state become empty
    /// instances.
    /// </summary>
    private static void NormalizePathsConfig(PathsConfig config)
    {
        config.Scripts ??= new List<IxronexScript>();
        config.UiState ??= new PanelUiState();
        config.FavoriteRepoPaths = new HashSet<string>(config.FavoriteRepoPaths ?? new HashSet<string>(), StringComparer.OrdinalIgnoreCase);
        config.FavoriteDocPaths = new HashSet<string>(config.FavoriteDocPaths ?? new HashSet<string>(), StringComparer.OrdinalIgnoreCase);
        config.DesktopBindings ??= new List<DesktopBinding>();
        config.ProjectRepoPaths = new Dictionary<string, Dictionary<string, string>>(
            config.ProjectRepoPaths ?? new Dictionary<string, Dictionary<string, string>>(),
            StringComparer.OrdinalIgnoreCase);
        foreach (var project in config.ProjectRepoPaths.Keys.ToList())
            config.ProjectRepoPaths[project] = new Dictionary<string, string>(
                config.ProjectRepoPaths[project] ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// In-memory deep copy via the same serializer settings used for persistence.
    /// </summary>
    private static T? Clone<T>(T? value) =>
        JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, JsonSettings), JsonSettings);

    /// <summary>
    /// Replace every field of <paramref name="target"/> with the contents of
    /// <paramref name="source"/>. Used by the obsolete SavePaths compatibility
    /// shim only — any caller wanting that semantic should migrate to
    /// UpdatePaths with a field-scoped mutation.
    /// </summary>
    private static void CopyPathsConfig(PathsConfig source, PathsConfig target)
    {
        // Cloned first, so the target never shares collections with the caller's object.
        var clone = Clone(source)!;
        target.Scripts = clone.Scripts;
        target.UiState = clone.UiState;
        target.FavoriteRepoPaths = clone.FavoriteRepoPaths;
        target.FavoriteDocPaths = clone.FavoriteDocPaths;
        target.DesktopBindings = clone.DesktopBindings;
        target.RepoRoot = clone.RepoRoot;
        target.ProjectRepoPaths = clone.ProjectRepoPaths;
    }

    /// <summary>
    /// Rooted paths are made absolute; relative ones are joined to RepoRoot when it is set, e.g.
    /// RepoRoot "D:\src" and "app" give "D:\src\app"; otherwise the stored text is returned
    /// unchanged.
    /// </summary>
    private static string ResolveStoredRepoPath(PathsConfig config, string stored)
    {
        if (Path.IsPathRooted(stored))
            return Path.GetFullPath(stored);
        if (!string.IsNullOrWhiteSpace(config.RepoRoot))
            return Path.GetFullPath(Path.Combine(config.RepoRoot, stored));
        return stored;
    }

    /// <summary>
    /// Undoes any mutation that removes a project's repo entry, or points it at a missing
    /// directory, while the previous path still exists on disk, and logs each rejection with the
    /// caller's file, line and member.
    /// </summary>
    private static void ProtectExistingRepoPaths(PathsConfig before, PathsConfig after,
        string reason, string caller, string callerFile, int callerLine)
    {
        foreach (var (project, beforeRepos) in before.ProjectRepoPaths)
        {
            after.ProjectRepoPaths.TryGetValue(project, out var afterRepos);
            foreach (var (repo, beforeStored) in beforeRepos)
            {
                var beforeAbs = ResolveStoredRepoPath(before, beforeStored);
                // An entry whose old directory is already gone is not protected, so stale paths
                // can be removed or changed freely.
                if (!Directory.Exists(beforeAbs))
                    continue;

                string? afterStored = null;
                // Counts as deleted when the whole project was removed or the repo key is missing
                // from it.
                var deleted = afterRepos == null || !afterRepos.TryGetValue(repo, out afterStored);
                if (!deleted && Directory.Exists(ResolveStoredRepoPath(after, afterStored!)))
                    continue;

                // Recreates a removed project's dictionary, case-insensitive like the normalized
                // ones, and assigns it to afterRepos in the same step.
                afterRepos ??= after.ProjectRepoPaths[project] =
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var afterAbs = ResolveStoredRepoPath(after, beforeStored);
                // Keeps the stored relative form if it still resolves to the same place under the
                // new RepoRoot; otherwise writes the absolute old path. Example: before RepoRoot
                // "D:\a", stored "x"; after RepoRoot "E:\b" gives "E:\b\x", which differs, so
                // "D:\a\x" is stored.
                afterRepos[repo] = string.Equals(Path.GetFullPath(afterAbs), Path.GetFullPath(beforeAbs), StringComparison.OrdinalIgnoreCase)
                    ? beforeStored
                    : beforeAbs;
                LogService.Log(nameof(PathsConfig),
                    $"reject-{(deleted ? "deletion" : "regression")} reason={reason} " +
                    $"caller={Path.GetFileName(callerFile)}:{callerLine}/{caller} " +
                    $"project='{project}' repo='{repo}' existing='{beforeAbs}' " +
                    $"rejected='{(deleted ? "(deleted)" : afterStored)}'");
            }
        }
    }

    /// <summary>
    /// Walks the case-insensitive union of project and repo keys from both sides so additions and
    /// removals both appear, e.g. "proj/api:'src\api'→'(none)'"; stored strings differing only in
    /// letter case are not reported.
    /// </summary>
    private static void LogPathsDiff(PathsConfig before, PathsConfig after, string reason,
        string caller, string callerFile, int callerLine)
    {
        var changes = new List<string>();
        foreach (var project in before.ProjectRepoPaths.Keys.Union(after.ProjectRepoPaths.Keys, StringComparer.OrdinalIgnoreCase))
        {
            before.ProjectRepoPaths.TryGetValue(project, out var beforeRepos);
            after.ProjectRepoPaths.TryGetValue(project, out var afterRepos);
            foreach (var repo in (beforeRepos?.Keys ?? Enumerable.Empty<string>())
                         .Union(afterRepos?.Keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase))
            {
                string? beforePath = null;
                string? afterPath = null;
                beforeRepos?.TryGetValue(repo, out beforePath);
                afterRepos?.TryGetValue(repo, out afterPath);
                if (!string.Equals(beforePath, afterPath, StringComparison.OrdinalIgnoreCase))
                    changes.Add($"{project}/{repo}:'{beforePath ?? "(none)"}'→'{afterPath ?? "(none)"}'");
            }
        }
        // Changes to fields other than repository paths produce no log line.
        if (changes.Count == 0)
            return;
        LogService.Log(nameof(PathsConfig),
            $"save reason={reason} caller={Path.GetFileName(callerFile)}:{callerLine}/{caller} " +
            $"repoChanges=[{string.Join(" | ", changes)}]");
    }

    public List<IxronexScript> LoadGlobalScripts()
    {
        lock (_lock)
            return Load<List<IxronexScript>>("global-scripts.json") ?? new List<IxronexScript>();
    }

    public void SaveGlobalScripts(List<IxronexScript> scripts)
    {
        lock (_lock)
            Save("global-scripts.json", scripts);
        try { GlobalScriptsChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// Fills a missing DeviceId with a new GUID and a missing DeviceName with the machine name, and
    /// writes only when one was filled, so the id stays stable across loads; an unreadable file is
    /// treated as missing, so a new id is generated and saved after the one-time backup.
    /// </summary>
    public InstanceState LoadInstanceState()
    {
        lock (_lock)
        {
            var state = Load<InstanceState>(InstanceFileName) ?? new InstanceState();
            var changed = false;
            if (string.IsNullOrEmpty(state.DeviceId))
            {
                state.DeviceId = Guid.NewGuid().ToString();
                changed = true;
            }
            if (string.IsNullOrEmpty(state.DeviceName))
            {
                state.DeviceName = Environment.MachineName;
                changed = true;
            }
            if (changed)
            {
                BackupInstanceStateOnce();
                Save(InstanceFileName, state);
            }
            return state;
        }
    }

    // Diagnostic: an instance.json write that changes the desktop→project
    // mapping logs who wrote it, whether it overwrote newer entries with
    // older ones, and the mapping before and after.
    public void SaveInstanceState(InstanceState state,
        [CallerMemberName] string caller = "", [CallerFilePath] string callerFile = "",
        [CallerLineNumber] int callerLine = 0)
    {
        lock (_lock)
        {
            // Read only for the comparison and log line; the new state is saved whether or not
            // anything changed.
            var current = Load<InstanceState>(InstanceFileName);
            var beforeMap = current?.DesktopProjects ?? new List<DesktopProjectEntry>();
            var afterMap = state.DesktopProjects;
            var mapChanged = !DesktopProjectMappingsEqual(beforeMap, afterMap);
            // True when any previous desktop entry is absent from the new list or has an earlier
            // LastUsed, e.g. old LastUsed 10:00 and new 09:00 for the same DesktopId.
            var staleOverwrite = beforeMap.Any(old =>
            {
                var next = afterMap.FirstOrDefault(n => n.DesktopId == old.DesktopId);
                return next == null || next.LastUsed < old.LastUsed;
            });
            BackupInstanceStateOnce();
            Save(InstanceFileName, state);
            if (mapChanged)
            {
                LogService.Log("ProjectMemory",
                    $"save caller={Path.GetFileName(callerFile)}:{callerLine}/{caller} " +
                    $"thread={Environment.CurrentManagedThreadId} staleOverwrite={staleOverwrite} " +
                    $"lastProject='{current?.LastProjectName ?? "(null)"}'→'{state.LastProjectName ?? "(null)"}' " +
                    $"before=[{FormatDesktopProjects(beforeMap)}] after=[{FormatDesktopProjects(afterMap)}]");
            }
        }
    }

    /// <summary>
    /// Read-modify-write a slice of instance.json under the config lock.
    /// Callers mutate only their own fields, so a caller working from a stale
    /// snapshot never clobbers fields it does not own.
    /// </summary>
    public InstanceState UpdateInstanceState(Action<InstanceState> update)
    {
        // Unlike LoadInstanceState, fills no DeviceId or DeviceName, writes even when the mutation
        // changed nothing, and returns the object it saved rather than a copy.
        lock (_lock)
        {
            var state = Load<InstanceState>(InstanceFileName) ?? new InstanceState();
            update(state);
            BackupInstanceStateOnce();
            Save(InstanceFileName, state);
            return state;
        }
    }

    /// <summary>
    /// Equal counts plus a match for each left entry on DesktopId, ProjectName and LastUsed;
    /// DesktopName is ignored, and matching checks existence rather than pairing entries one to
    /// one.
    /// </summary>
    private static bool DesktopProjectMappingsEqual(
        IReadOnlyCollection<DesktopProjectEntry> left,
        IReadOnlyCollection<DesktopProjectEntry> right) =>
        left.Count == right.Count &&
        left.All(a => right.Any(b =>
            b.DesktopId == a.DesktopId &&
            b.ProjectName == a.ProjectName &&
            b.LastUsed == a.LastUsed));

    /// <summary>
    /// LastUsed is printed in the "O" round-trip format; each entry shows its desktop id cut to
    /// eight characters.
    /// </summary>
    private static string FormatDesktopProjects(IEnumerable<DesktopProjectEntry> entries) =>
        string.Join(",", entries.Select(e =>
            $"{ShortDesktopId(e.DesktopId)}:{e.DesktopName ?? "?"}={e.ProjectName}@{e.LastUsed:O}"));

    private static string ShortDesktopId(string? value) =>
        string.IsNullOrEmpty(value) ? "?" : value[..Math.Min(8, value.Length)];

    public AppSettings LoadSettings()
    {
        lock (_lock)
            return Load<AppSettings>("settings.json") ?? new AppSettings();
    }

    public void SaveSettings(AppSettings settings)
    {
        lock (_lock)
            Save("settings.json", settings);
        try { SettingsChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// Built-ins apply only when the file is absent or unreadable; a saved empty list loads as
    /// empty.
    /// </summary>
    public List<ArrangePreset> LoadArrangePresets()
    {
        lock (_lock)
            return Load<List<ArrangePreset>>("arrange_presets.json") ?? GetBuiltInPresets();
    }

    public void SaveArrangePresets(List<ArrangePreset> presets)
    {
        lock (_lock)
            Save("arrange_presets.json", presets);
    }

    /// <summary>
    /// Unlike the other loaders, returns null when no session file exists.
    /// </summary>
    public List<string>? LoadArrangeSession()
    {
        lock (_lock)
            return Load<List<string>>("arrange_session.json");
    }

    public void SaveArrangeSession(List<string> windowTitles)
    {
        lock (_lock)
            Save("arrange_session.json", windowTitles);
    }

    /// <summary>
    /// A desktop's own file, named with the GUID's 32-digit "N" form, wins whenever it exists, even
    /// if it holds an empty list; otherwise the global file, then the defaults.
    /// </summary>
    public List<GridPreset> LoadGridPresets(Guid? desktopId = null)
    {
        lock (_lock)
        {
            if (desktopId != null)
            {
                // 仮想デスクトップごとのプリセットを優先
                var desktopPresets = Load<List<GridPreset>>($"grid_presets_{desktopId.Value:N}.json");
                if (desktopPresets != null) return desktopPresets;
            }
            // グローバルを読み込む
            return Load<List<GridPreset>>("grid_presets.json") ?? GetDefaultGridPresets();
        }
    }

    /// <summary>
    /// A null desktopId writes the global file; per-desktop files are written only under their own
    /// name.
    /// </summary>
    public void SaveGridPresets(List<GridPreset> presets, Guid? desktopId = null)
    {
        lock (_lock)
        {
            var filename = desktopId != null
                ? $"grid_presets_{desktopId.Value:N}.json"
                : "grid_presets.json";
            Save(filename, presets);
        }
    }

    public GitIxronexConfig LoadGitIxronexConfig()
    {
        lock (_lock)
            return Load<GitIxronexConfig>("gitoky.json") ?? new GitIxronexConfig();
    }

    public void SaveGitIxronexConfig(GitIxronexConfig config)
    {
        lock (_lock)
            Save("gitoky.json", config);
    }

    public Dictionary<string, SavedTerminalRect> LoadTerminalPositions()
    {
        lock (_lock)
            return Load<Dictionary<string, SavedTerminalRect>>("terminal_positions.json")
                ?? new Dictionary<string, SavedTerminalRect>();
    }

    public void SaveTerminalPositions(Dictionary<string, SavedTerminalRect> positions)
    {
        lock (_lock)
            Save("terminal_positions.json", positions);
    }

    public Dictionary<string, string> LoadIconOverrides()
    {
        lock (_lock)
            return Load<Dictionary<string, string>>("icon_overrides.json")
                ?? new Dictionary<string, string>();
    }

    public void SaveIconOverrides(Dictionary<string, string> overrides)
    {
        lock (_lock)
            Save("icon_overrides.json", overrides);
    }

    /// <summary>
    /// Both a missing file and any read or parse failure return null, so callers cannot tell a
    /// corrupt file from an absent one.
    /// </summary>
    private T? Load<T>(string fileName) where T : class
    {
        var path = Path.Combine(_appDataPath, fileName);
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            return JsonConvert.DeserializeObject<T>(json, JsonSettings);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Any failure is swallowed and the temp file removed, leaving the previous file as it was;
    /// callers are not told that the save did not happen.
    /// </summary>
    private void Save<T>(string fileName, T obj)
    {
        var path = Path.Combine(_appDataPath, fileName);
        // Process id plus a full GUID so concurrent saves never collide on the temp path.
        var tempPath = path + $".tmp.{Environment.ProcessId}.{Guid.NewGuid():N}";
        try
        {
            var json = JsonConvert.SerializeObject(obj, JsonSettings);
            File.WriteAllText(tempPath, json);
            // Atomic replace. File.Replace is not supported everywhere and can
            // fail with an IOException, so fall back to an overwriting move in
            // those cases. Never write to the final file directly: a crash
            // mid-write would corrupt it. No backup file is kept.
            if (File.Exists(path))
            {
                try
                {
                    // The null backup name means File.Replace keeps no copy of the replaced file.
                    File.Replace(tempPath, path, null);
                }
                catch (PlatformNotSupportedException)
                {
                    File.Move(tempPath, path, overwrite: true);
                }
                catch (IOException)
                {
                    File.Move(tempPath, path, overwrite: true);
                }
            }
            else
            {
                // Without overwrite, this move throws if the file has appeared since the existence
                // check; the catch below then deletes the temp file.
                File.Move(tempPath, path);
            }
        }
        catch (Exception)
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    private void BackupInstanceStateOnce()
    {
        // Keep a single copy of instance.json as it was before the first write;
        // once the backup exists it is never overwritten.
        var path = Path.Combine(_appDataPath, InstanceFileName);
        var backupPath = Path.Combine(_appDataPath, LayoutMigrationBackupFileName);
        if (!File.Exists(path) || File.Exists(backupPath)) return;
        // An IOException is ignored only when the backup now exists, meaning another writer
        // created it first; other I/O errors reach the caller.
        try { File.Copy(path, backupPath, overwrite: false); }
        catch (IOException) when (File.Exists(backupPath)) { }
    }

    /// <summary>
    /// Built fresh on each call, so callers can change the returned list without affecting later
    /// defaults.
    /// </summary>
    private static List<ArrangePreset> GetBuiltInPresets() =>
    [
        new ArrangePreset { Id = "builtin-grid-auto", Name = "Grid (Auto)", Mode = ArrangeMode.Grid, Columns = null, IsBuiltIn = true },
        new ArrangePreset { Id = "builtin-grid-2col", Name = "Grid (2 Columns)", Mode = ArrangeMode.Grid, Columns = 2, IsBuiltIn = true },
        new ArrangePreset { Id = "builtin-grid-3col", Name = "Grid (3 Columns)", Mode = ArrangeMode.Grid, Columns = 3, IsBuiltIn = true },
    ];

    private static List<GridPreset> GetDefaultGridPresets() =>
    [
        new GridPreset { Id = "builtin-2x1", Name = "2×1", Cols = 2, Rows = 1 },
        new GridPreset { Id = "builtin-2x2", Name = "2×2", Cols = 2, Rows = 2 },
        new GridPreset { Id = "builtin-3x1", Name = "3×1", Cols = 3, Rows = 1 },
        new GridPreset { Id = "builtin-3x2", Name = "3×2", Cols = 3, Rows = 2 },
        new GridPreset { Id = "builtin-4x2", Name = "4×2", Cols = 4, Rows = 2 },
    ];
    /// <summary>
    /// Static so that every ConfigService in the process using the same directory locks on one
    /// object; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> PathsLocks =
        new(StringComparer.OrdinalIgnoreCase);
}
