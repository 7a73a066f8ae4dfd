/*
 * Saves the last polled terminal entries to one JSON file and returns them on load only while each
 * entry is no older than MaxAge. Save overwrites the whole file with the current entries and the
 * save time. Load filters by each entry's LastSeen, not by the saved time. Errors in either method
 * are logged, and Load then returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixronex.Services;

/// <summary>
/// 마지막 폴링 시점의 터미널 상태를 영속화한다.
/// 앱 재시작 직후엔 첫 폴링이 끝나기 전이라 실제 동작 중인 터미널도 "idle"로 표시될 수 있다.
/// 디스크에 마지막 상태를 저장하고 짧은 TTL(10분) 동안만 대체값으로 사용한다.
/// </summary>
public static class TerminalSnapshotCache
{
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Ixronex", "cache");

    private static readonly string CacheFile = Path.Combine(CacheDir, "terminal-status.json");

    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(10);

    private static readonly JsonSerializerOptions _jso = new() { WriteIndented = false };

    public sealed class Entry
    {
        /// <summary>
        /// The short JSON names keep the unindented file small; changing them stops earlier files
        /// from filling these properties.
        /// </summary>
        [JsonPropertyName("sk")] public string SessionKey { get; set; } = "";
        [JsonPropertyName("t")]  public string Title    { get; set; } = "";
        [JsonPropertyName("p")]  public string Project  { get; set; } = "";
        [JsonPropertyName("s")]  public string State    { get; set; } = "";
        [JsonPropertyName("k")]  public string Kind     { get; set; } = "";
        [JsonPropertyName("sn")] public string ScriptName { get; set; } = "";
        [JsonPropertyName("seen")] public DateTime LastSeen { get; set; }
    }

    private sealed class CacheDoc
    {
        [JsonPropertyName("at")]      public DateTime SavedAt  { get; set; }
        [JsonPropertyName("entries")] public List<Entry> Entries { get; set; } = new();
    }

    public static void Save(IEnumerable<Entry> entries)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            var doc = new CacheDoc
            {
                Entries = entries.ToList(),
                SavedAt = DateTime.UtcNow
            };
            // The file is written in place, replacing its previous contents each time.
            File.WriteAllText(CacheFile, JsonSerializer.Serialize(doc, _jso));
        }
        catch (Exception ex)
        {
            LogService.Error("TerminalSnapshotCache.Save", ex);
        }
    }

    public static List<Entry> Load()
    {
        try
        {
            if (!File.Exists(CacheFile))
                return new List<Entry>();

            var doc = JsonSerializer.Deserialize<CacheDoc>(File.ReadAllText(CacheFile), _jso);
            if (doc == null) return new List<Entry>();

            var cutoff = DateTime.UtcNow - MaxAge;
            // With MaxAge of 10 minutes, an entry last seen 11 minutes ago is dropped and one seen
            // 9 minutes ago is kept; an entry without a "seen" value defaults to DateTime.MinValue
            // and is always dropped.
            return doc.Entries.Where(e => e.LastSeen >= cutoff).ToList();
        }
        catch (Exception ex)
        {
            LogService.Error("TerminalSnapshotCache.Load", ex);
            return new List<Entry>();
        }
    }
}
