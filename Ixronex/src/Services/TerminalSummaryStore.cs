using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixronex.Services;

/// <summary>
/// AI-made titles of terminal tabs, keyed by tab id (case-insensitive) and saved across restarts.
/// Entries not updated for MaxAge are dropped.
/// </summary>
public static class TerminalSummaryStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixronex", "cache", "terminal-summaries.json");
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    private static readonly object s_lock = new();
    private static Dictionary<string, Entry>? s_entries;

    /// <summary>A title, what produced it (for example "capture_completed"), and when.</summary>
    public sealed record Entry(
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("updatedAt")] DateTime UpdatedAtUtc);

    /// <summary>The tab's title, or null when none was made.</summary>
    public static Entry? Get(string tabId)
    {
        if (string.IsNullOrEmpty(tabId)) return null;
        lock (s_lock)
        {
            return Load().TryGetValue(tabId, out var entry) ? entry : null;
        }
    }

    /// <summary>Stores the tab's title and writes the store at once.</summary>
    public static void Set(string tabId, string title, string source)
    {
        if (string.IsNullOrEmpty(tabId)) return;
        lock (s_lock)
        {
            var entries = Load();
            var now = DateTime.UtcNow;
            entries[tabId] = new Entry(title, source, now);
            foreach (var stale in entries.Where(kv => now - kv.Value.UpdatedAtUtc > MaxAge).Select(kv => kv.Key).ToList())
                entries.Remove(stale);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                var temp = StorePath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(entries));
                File.Move(temp, StorePath, true);
            }
            catch (Exception ex)
            {
                LogService.Error("TerminalSummaryStore.Save", ex);
            }
        }
    }

    /// <summary>Reads the store once per process; an unreadable file starts it empty. Caller holds s_lock.</summary>
    private static Dictionary<string, Entry> Load()
    {
        if (s_entries != null) return s_entries;
        s_entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(StorePath))
            {
                var cutoff = DateTime.UtcNow - MaxAge;
                foreach (var (tabId, entry) in JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(StorePath)) ?? [])
                {
                    if (entry != null && entry.UpdatedAtUtc >= cutoff) s_entries[tabId] = entry;
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Error("TerminalSummaryStore.Load", ex);
        }
        return s_entries;
    }
}
