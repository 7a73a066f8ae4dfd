using System.Text.Json;

namespace Ixronex.Services;

/// <summary>
/// Today's working time per project: time during which a project had at least one agent tab
/// working. Samples add the time since the previous sample to every project active in both; a
/// gap longer than MaxGap (sleep, a stalled scan) counts as MaxGap. The day's totals are kept in a
/// small JSON file so a restart keeps them; a new local day starts from zero.
/// </summary>
public class ProjectTimeTrackerService
{
    /// <summary>Longest stretch one sample may add.</summary>
    public static readonly TimeSpan MaxGap = TimeSpan.FromMinutes(2);

    private readonly object _lock = new();
    private readonly string _path;
    private readonly Dictionary<string, TimeSpan> _today = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _day;
    private DateTime? _lastSampleUtc;
    private HashSet<string> _lastActive = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _lastSaveUtc;

    /// <param name="path">Store file of today's totals.</param>
    public ProjectTimeTrackerService(string path)
    {
        _path = path;
        _day = DateTime.Now.Date;
        Load();
    }

    /// <summary>The default store under the app's config folder.</summary>
    public static string DefaultPath => Path.Combine(ConfigService.AppDataPath, "project_time.json");

    /// <summary>Formats a duration for cards and bars: "45m", "1h 05m"; under a minute "0m".</summary>
    public static string FormatTime(TimeSpan time)
    {
        if (time < TimeSpan.Zero) time = TimeSpan.Zero;
        var hours = (int)time.TotalHours;
        return hours > 0 ? $"{hours}h {time.Minutes:D2}m" : $"{(int)time.TotalMinutes}m";
    }

    /// <summary>
    /// Records which projects are active at nowUtc. Projects active at the previous sample and
    /// still active now get the time in between.
    /// </summary>
    public void Sample(IEnumerable<string> activeProjects, DateTime nowUtc)
    {
        var active = new HashSet<string>(activeProjects.Where(p => !string.IsNullOrEmpty(p)), StringComparer.OrdinalIgnoreCase);
        bool changed = false;
        lock (_lock)
        {
            var localDay = nowUtc.ToLocalTime().Date;
            if (localDay != _day)
            {
                _today.Clear();
                _day = localDay;
                _lastSaveUtc = DateTime.MinValue;
                changed = true;
            }

            if (_lastSampleUtc is { } last && nowUtc > last)
            {
                var step = nowUtc - last;
                if (step > MaxGap) step = MaxGap;
                foreach (var project in active.Where(_lastActive.Contains))
                {
                    _today[project] = _today.GetValueOrDefault(project) + step;
                    changed = true;
                }
            }
            _lastSampleUtc = nowUtc;
            _lastActive = active;
            // The file is written at most every 30 seconds; at most that much is lost on a crash.
            if (changed && nowUtc - _lastSaveUtc < TimeSpan.FromSeconds(30)) changed = false;
            if (changed) _lastSaveUtc = nowUtc;
        }
        if (changed) Save();
    }

    /// <summary>Today's time of one project (zero when it has none).</summary>
    public TimeSpan GetToday(string project)
    {
        lock (_lock) return _today.GetValueOrDefault(project);
    }

    /// <summary>Today's time of every project that has some, longest first.</summary>
    public IReadOnlyList<KeyValuePair<string, TimeSpan>> GetTodayAll()
    {
        lock (_lock)
            return _today.Where(kv => kv.Value > TimeSpan.Zero).OrderByDescending(kv => kv.Value).ToList();
    }

    private void Load()
    {
        if (!File.Exists(_path)) return;
        try
        {
            var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(_path));
            if (store == null || store.Day != _day.ToString("yyyy-MM-dd")) return;
            foreach (var kv in store.Seconds) _today[kv.Key] = TimeSpan.FromSeconds(kv.Value);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            LogService.Log("ProjectTime", "load failed: " + ex.Message);
        }
    }

    private void Save()
    {
        Store store;
        lock (_lock)
            store = new Store
            {
                Day = _day.ToString("yyyy-MM-dd"),
                Seconds = _today.ToDictionary(kv => kv.Key, kv => (long)kv.Value.TotalSeconds),
            };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(store));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogService.Log("ProjectTime", "save failed: " + ex.Message);
        }
    }

    private sealed class Store
    {
        public string Day { get; set; } = "";
        public Dictionary<string, long> Seconds { get; set; } = new();
    }
}
