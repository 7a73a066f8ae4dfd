using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixronex.Services;

/// <summary>
/// Last confirmed activity of each owned tab, saved across restarts. An entry belongs to one
/// process generation of the tab (instance id, shell and tool pids with their start times), so a
/// restored state is only reused for the very same shell and tool. Entries older than MaxAge are
/// dropped.
/// </summary>
public static class TerminalActivityStateCache
{
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixronex", "cache");
    private static readonly string CacheFile = Path.Combine(CacheDir, "terminal-activity.json");
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);
    /// <summary>Refreshed confirmation times are written at most this often; state changes at once.</summary>
    private static readonly TimeSpan RefreshSaveInterval = TimeSpan.FromSeconds(60);
    private static readonly object s_lock = new();
    private static readonly JsonSerializerOptions s_jso = new() { WriteIndented = false };
    private static Dictionary<string, Stored>? s_entries;
    private static bool s_dirty;
    private static DateTime s_lastSaveUtc = DateTime.MinValue;

    /// <summary>A restored state and when it was last confirmed (UTC).</summary>
    public readonly record struct Entry(ClaudeTabState State, DateTime ConfirmedAt);

    private sealed class Stored
    {
        [JsonPropertyName("tabId")] public string TabId { get; set; } = "";
        [JsonPropertyName("instanceId")] public string InstanceId { get; set; } = "";
        [JsonPropertyName("shellPid")] public int ShellPid { get; set; }
        [JsonPropertyName("shellStartedAt")] public DateTime? ShellStartedAt { get; set; }
        [JsonPropertyName("toolPid")] public int ToolPid { get; set; }
        [JsonPropertyName("toolStartedAt")] public DateTime? ToolStartedAt { get; set; }
        [JsonPropertyName("state")] public ClaudeTabState State { get; set; }
        [JsonPropertyName("confirmedAt")] public DateTime ConfirmedAt { get; set; }
    }

    /// <summary>
    /// The saved state of the tab, when it was saved for the same instance and process identity
    /// and is not older than MaxAge.
    /// </summary>
    public static bool TryRestore(string tabId, string instanceId, TerminalProcessIdentity identity, out Entry entry)
    {
        entry = default;
        if (string.IsNullOrEmpty(tabId)) return false;
        lock (s_lock)
        {
            if (!Load().TryGetValue(tabId, out var stored) || !Matches(stored, instanceId, identity)) return false;
            if (DateTime.UtcNow - stored.ConfirmedAt > MaxAge) return false;
            entry = new Entry(stored.State, stored.ConfirmedAt);
            return true;
        }
    }

    /// <summary>Records a state just observed for the tab.</summary>
    public static void Confirm(string tabId, string instanceId, TerminalProcessIdentity identity, ClaudeTabState state)
    {
        if (string.IsNullOrEmpty(tabId)) return;
        lock (s_lock)
        {
            var entries = Load();
            var now = DateTime.UtcNow;
            bool changed = !entries.TryGetValue(tabId, out var stored) || !Matches(stored, instanceId, identity) || stored.State != state;
            entries[tabId] = new Stored
            {
                TabId = tabId,
                InstanceId = instanceId ?? "",
                ShellPid = identity.ShellPid,
                ShellStartedAt = identity.ShellStartedAt,
                ToolPid = identity.ToolPid,
                ToolStartedAt = identity.ToolStartedAt,
                State = state,
                ConfirmedAt = now,
            };
            s_dirty = true;
            if (changed || now - s_lastSaveUtc >= RefreshSaveInterval) SaveLocked(now);
        }
    }

    /// <summary>Forgets the saved state of the tab (the tab was seen idle).</summary>
    public static void Invalidate(string tabId, string instanceId, TerminalProcessIdentity identity)
    {
        if (string.IsNullOrEmpty(tabId)) return;
        lock (s_lock)
        {
            if (!Load().Remove(tabId)) return;
            s_dirty = true;
            SaveLocked(DateTime.UtcNow);
        }
    }

    private static bool Matches(Stored stored, string instanceId, TerminalProcessIdentity identity) =>
        string.Equals(stored.InstanceId, instanceId ?? "", StringComparison.Ordinal)
        && stored.ShellPid == identity.ShellPid
        && stored.ToolPid == identity.ToolPid
        && stored.ShellStartedAt == identity.ShellStartedAt
        && stored.ToolStartedAt == identity.ToolStartedAt;

    /// <summary>Reads the file once per process; an unreadable file starts an empty cache. Caller holds s_lock.</summary>
    private static Dictionary<string, Stored> Load()
    {
        if (s_entries != null) return s_entries;
        s_entries = new Dictionary<string, Stored>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(CacheFile))
            {
                var cutoff = DateTime.UtcNow - MaxAge;
                foreach (var stored in JsonSerializer.Deserialize<List<Stored>>(File.ReadAllText(CacheFile), s_jso) ?? [])
                {
                    if (!string.IsNullOrEmpty(stored.TabId) && stored.ConfirmedAt >= cutoff)
                        s_entries[stored.TabId] = stored;
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Error("TerminalActivityStateCache.Load", ex);
        }
        return s_entries;
    }

    /// <summary>Writes all entries younger than MaxAge. Caller holds s_lock.</summary>
    private static void SaveLocked(DateTime now)
    {
        if (!s_dirty || s_entries == null) return;
        try
        {
            foreach (var stale in s_entries.Where(kv => now - kv.Value.ConfirmedAt > MaxAge).Select(kv => kv.Key).ToList())
                s_entries.Remove(stale);
            Directory.CreateDirectory(CacheDir);
            File.WriteAllText(CacheFile, JsonSerializer.Serialize(s_entries.Values.ToList(), s_jso));
            s_dirty = false;
            s_lastSaveUtc = now;
        }
        catch (Exception ex)
        {
            LogService.Error("TerminalActivityStateCache.Save", ex);
        }
    }
}
