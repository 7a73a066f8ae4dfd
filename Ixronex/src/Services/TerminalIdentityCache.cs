/*
 * Remembers across restarts which terminal window handle and desktop belong to each terminal tab,
 * stored as JSON in the local application data cache folder. Entries are keyed by tab id when one
 * exists and by base title otherwise. Upsert merges scan results and writes at a throttled rate,
 * while Remember and Forget change one entry and write at once. Lookup returns a handle only if
 * that window still exists. The dictionary is loaded lazily on first use, entries unseen for seven
 * days are dropped, and each public method does its work under s_lock and logs or swallows
 * exceptions instead of throwing them.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixronex.Helpers;

namespace Ixronex.Services;

/// <summary>
/// ペアリング結果の永続キャッシュ。最小OkyでWT再起動後に正しい再開hwndを取り戻すために使う。
/// 形式は {tabId, title, hwnd, desktop, tab, tabSource, seen}。tabIdによるキーは大文字小文字を無視する。
/// </summary>
public static class TerminalIdentityCache
{
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixronex", "cache");
    private static readonly string CacheFile = Path.Combine(CacheDir, "terminal-identity.json");
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    /// <summary>
    /// Upsert writes at most once per 10 seconds; Remember and Forget ignore this throttle and
    /// reset its clock.
    /// </summary>
    private static readonly TimeSpan SaveThrottle = TimeSpan.FromSeconds(10);
    private static readonly object s_lock = new();
    /// <summary>
    /// MinValue makes the first dirty Upsert write immediately.
    /// </summary>
    private static DateTime s_lastSaveUtc = DateTime.MinValue;

    public sealed class Entry
    {
        [JsonPropertyName("tabId")]
        public string TabId { get; set; } = "";
        [JsonPropertyName("title")]
        public string BaseTitle { get; set; } = "";
        [JsonPropertyName("hwnd")]
        public string HwndHex { get; set; } = "";
        [JsonPropertyName("desktop")]
        public string DesktopId { get; set; } = "";
        [JsonPropertyName("tab")]
        public string TabTitle { get; set; } = "";
        [JsonPropertyName("tabSource")]
        public string TabTitleSource { get; set; } = "";
        [JsonPropertyName("seen")]
        public DateTime SeenUtc { get; set; }
    }

    private static readonly JsonSerializerOptions s_jso = new() { WriteIndented = false };
    private static Dictionary<string, Entry>? s_entries;
    /// <summary>
    /// Set when Upsert changes something it has not yet written. A throttled Upsert leaves it set,
    /// so a later call writes the change.
    /// </summary>
    private static bool s_dirty;

    /// <summary>
    /// Tab ids are lower-cased, so "ABC" and "abc" share the key "id:abc". Titles are used as they
    /// are, so title keys are case-sensitive.
    /// </summary>
    private static string KeyFor(string tabId, string baseTitle) =>
        string.IsNullOrEmpty(tabId) ? "t:" + baseTitle : "id:" + tabId.ToLowerInvariant();

    private static Dictionary<string, Entry> Load()
    {
        // Loaded once per process; later calls return the same dictionary, which the callers
        // change under s_lock.
        if (s_entries != null) return s_entries;

        try
        {
            if (File.Exists(CacheFile))
            {
                var json = File.ReadAllText(CacheFile);
                var list = JsonSerializer.Deserialize<List<Entry>>(json, s_jso) ?? new List<Entry>();
                var cutoff = DateTime.UtcNow - MaxAge;
                // Expired entries and entries without a handle are dropped on load. Two entries
                // with the same key make ToDictionary throw; that exception is logged and the
                // cache starts empty.
                s_entries = list.Where(e => e.SeenUtc >= cutoff && !string.IsNullOrEmpty(e.HwndHex))
                                .ToDictionary(e => KeyFor(e.TabId, e.BaseTitle));
            }
        }
        catch (Exception ex) { LogService.Error("TerminalIdentityCache.Load", ex); }

        return s_entries ??= new();
    }

    public static void Upsert(IEnumerable<DesktopTerminalInfo> scan)
    {
        try
        {
            lock (s_lock)
            {
                var entries = Load();
                var now = DateTime.UtcNow;

                foreach (var info in scan)
                {
                    var hwndHex = info.WtHwndHex;
                    if (hwndHex == "?" || string.IsNullOrEmpty(hwndHex)) continue;

                    if (string.IsNullOrEmpty(info.TabId) && string.IsNullOrEmpty(info.BaseTitle)) continue;
                    var key = KeyFor(info.TabId, info.BaseTitle);

                    if (!entries.TryGetValue(key, out var entry))
                    {
                        entry = new Entry();
                        entries[key] = entry;
                    }

                    // Only a change of handle, desktop or title marks the cache dirty. A scan that
                    // merely refreshes SeenUtc does not trigger a write, so the SeenUtc on disk
                    // can lag behind memory.
                    if (entry.HwndHex != hwndHex ||
                        (!string.IsNullOrEmpty(info.DesktopId) && entry.DesktopId != info.DesktopId) ||
                        entry.BaseTitle != info.BaseTitle)
                    {
                        s_dirty = true;
                    }
                    entry.TabId = info.TabId;
                    entry.BaseTitle = info.BaseTitle;
                    entry.HwndHex = hwndHex;
                    // An empty desktop id from the scan keeps the desktop id that is already
                    // stored.
                    if (!string.IsNullOrEmpty(info.DesktopId)) entry.DesktopId = info.DesktopId;
                    entry.SeenUtc = now;
                }

                var cutoff = now - MaxAge;
                // The key list is built first because a Dictionary cannot have entries removed
                // while it is being enumerated.
                foreach (var stale in entries.Where(kv => kv.Value.SeenUtc < cutoff).Select(kv => kv.Key).ToList())
                {
                    entries.Remove(stale);
                    s_dirty = true;
                }

                // When throttled, s_dirty stays true, and the data is written by the next Upsert
                // outside the 10-second window, or by Remember or Forget.
                if (s_dirty && now - s_lastSaveUtc >= SaveThrottle)
                {
                    Directory.CreateDirectory(CacheDir);
                    File.WriteAllText(CacheFile, JsonSerializer.Serialize(entries.Values.ToList(), s_jso));
                    s_lastSaveUtc = now;
                    s_dirty = false;
                }
            }
        }
        catch (Exception ex) { LogService.Error("TerminalIdentityCache.Upsert", ex); }
    }

    /// <summary>最小Oky起動直後など、HandoffTerminalOne成功直後の記憶を即時flushする。</summary>
    public static void Remember(string tabId, string baseTitle, nint hwnd, string desktopId,
        string tabTitle = "", string tabTitleSource = "")
    {
        if (hwnd == nint.Zero) return;
        if (string.IsNullOrEmpty(tabId) && string.IsNullOrEmpty(baseTitle)) return;

        try
        {
            lock (s_lock)
            {
                var entries = Load();
                var key = KeyFor(tabId ?? "", baseTitle);
                if (!entries.TryGetValue(key, out var entry))
                {
                    entry = new Entry();
                    entries[key] = entry;
                }
                entry.TabId = tabId ?? "";
                entry.BaseTitle = baseTitle;
                // Stored as 0x plus upper-case hex; for example, handle 66380 becomes "0x1034C",
                // which Lookup parses back.
                entry.HwndHex = $"0x{hwnd.ToInt64():X}";
                if (!string.IsNullOrEmpty(desktopId)) entry.DesktopId = desktopId;
                // The tab title and its source are replaced together, and only when a title is
                // given.
                if (!string.IsNullOrEmpty(tabTitle))
                {
                    entry.TabTitle = tabTitle;
                    entry.TabTitleSource = tabTitleSource;
                }
                entry.SeenUtc = DateTime.UtcNow;

                Directory.CreateDirectory(CacheDir);
                File.WriteAllText(CacheFile, JsonSerializer.Serialize(entries.Values.ToList(), s_jso));
                s_lastSaveUtc = DateTime.UtcNow;
                s_dirty = false;
            }
        }
        catch (Exception ex) { LogService.Error("TerminalIdentityCache.Remember", ex); }
    }

    /// <summary>
    /// Drops what is remembered for a tab id, so a tab relaunched under the same id is not paired
    /// with its old window. Writes at once.
    /// </summary>
    public static void Forget(string tabId)
    {
        if (string.IsNullOrEmpty(tabId)) return;
        try
        {
            lock (s_lock)
            {
                var entries = Load();
                // Only the tab-id key is removed, so an entry stored under a title key is left
                // alone. Nothing is written when the id was not cached.
                if (!entries.Remove(KeyFor(tabId, ""))) return;
                Directory.CreateDirectory(CacheDir);
                File.WriteAllText(CacheFile, JsonSerializer.Serialize(entries.Values.ToList(), s_jso));
                s_lastSaveUtc = DateTime.UtcNow;
                s_dirty = false;
            }
        }
        catch (Exception ex) { LogService.Error("TerminalIdentityCache.Forget", ex); }
    }

    public static (nint Hwnd, string DesktopId, string? TabTitle, string? TabTitleSource)? Lookup(string? tabId, string? baseTitle)
    {
        try
        {
            lock (s_lock)
            {
                var entries = Load();
                Entry? entry = null;
                // Tries the tab id first, then the title. Entries that have a tab id are stored
                // under the id key, so the title fallback finds only entries saved without a tab
                // id.
                if (!string.IsNullOrEmpty(tabId)) entries.TryGetValue("id:" + tabId.ToLowerInvariant(), out entry);
                if (entry is null && !string.IsNullOrEmpty(baseTitle)) entries.TryGetValue("t:" + baseTitle, out entry);
                if (entry is null) return null;

                // Accepts the stored value with or without a 0x prefix.
                var hex = entry.HwndHex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? entry.HwndHex[2..]
                    : entry.HwndHex;
                if (!long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)) return null;
                var hwnd = new nint(value);
                // A handle that no longer names a window gives null, so a stale entry is not
                // returned even though it stays cached.
                if (!Win32Api.IsWindow(hwnd)) return null;

                return (hwnd, entry.DesktopId, entry.TabTitle, entry.TabTitleSource);
            }
        }
        catch { return null; }
    }
}
