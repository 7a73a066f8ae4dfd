/*
 * Reads and writes two JSON files in a repository's .ixronex folder, a script collection and a
 * link collection, using Newtonsoft.Json with shared settings. The load methods return a list
 * together with an optional error message instead of throwing, and the mutating methods return
 * null on success or an error string. Each script change is a read-modify-write: it rereads
 * scripts.json, edits the collection, rewrites the whole file, then raises the static
 * ScriptsChanged event with the repository path. SaveRepoLinks replaces links.json outright and
 * raises LinksChanged. Exceptions thrown by event handlers are swallowed, so a failing subscriber
 * cannot turn a completed save into an error.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Ixronex.Models;

namespace Ixronex.Services;

/// <summary>
/// .ixronex 폴더 안의 스크립트/링크 파일 읽기-쓰기.
/// scripts.json : 팀 공용 프로젝트 스크립트
/// links.json   : 팀 공용 레포 링크 (컨텍스트, 도메인, 노션 문서 등)
/// </summary>
public class IxronexFileService
{
    public const string IxronexFolder = ".ixronex";
    public const string ScriptsFile = "scripts.json";
    public const string LinksFile = "links.json";

    /// <summary>
    /// Static events, so subscribers hear about writes made through any instance; the argument is
    /// the repository path that was passed in.
    /// </summary>
    public static event System.Action<string>? LinksChanged;
    public static event System.Action<string>? ScriptsChanged;

    // ================================================================
    //  스크립트
    // ================================================================

    public (List<IxronexFileScript> Scripts, string? Error) LoadRepoScripts(string repoPath)
    {
        // A missing file is not an error; it yields an empty list with no message so repositories
        // without .ixronex still load.
        var filePath = Path.Combine(repoPath, IxronexFolder, ScriptsFile);
        if (!File.Exists(filePath))
            return (new List<IxronexFileScript>(), null);
        try
        {
            // Malformed JSON lands in the catch. The ?? covers both a file that deserializes to
            // null and a collection whose Scripts list is null, so callers always get a list.
            var col = JsonConvert.DeserializeObject<IxronexFileScriptCollection>(
                File.ReadAllText(filePath), _settings);
            return (col?.Scripts ?? new List<IxronexFileScript>(), null);
        }
        catch (Exception ex)
        {
            return (new List<IxronexFileScript>(), $"스크립트 파싱 오류: {ex.Message}");
        }
    }

    /// <summary>스크립트를 .ixronex/scripts.json에 추가</summary>
    public string? AddScript(string repoPath, IxronexFileScript script)
    {
        var ixronexDir = Path.Combine(repoPath, IxronexFolder);
        var filePath = Path.Combine(ixronexDir, ScriptsFile);
        try
        {
            // Creates .ixronex on first use; this does nothing if the folder already exists.
            Directory.CreateDirectory(ixronexDir);

            IxronexFileScriptCollection col;
            if (File.Exists(filePath))
            {
                // Malformed JSON throws here, before the write, so an unreadable file is reported
                // and never overwritten.
                col = JsonConvert.DeserializeObject<IxronexFileScriptCollection>(
                    File.ReadAllText(filePath), _settings) ?? new IxronexFileScriptCollection();
            }
            else
            {
                col = new IxronexFileScriptCollection();
            }

            // Appended at the end with no check for an existing Id.
            col.Scripts.Add(script);
            // The whole file is rewritten as indented UTF-8 JSON, with null properties omitted
            // because of _settings.
            File.WriteAllText(filePath, JsonConvert.SerializeObject(col, Formatting.Indented, _settings), Encoding.UTF8);

            // FileSystemWatcher가 파일 저장 즉시 감지하지 못하는 경우를 위해 이벤트도 직접 발생
            try { ScriptsChanged?.Invoke(repoPath); } catch { }
            return null;
        }
        catch (Exception ex)
        {
            return $"저장 오류: {ex.Message}";
        }
    }

    /// <summary>id로 스크립트 제거</summary>
    public string? RemoveScript(string repoPath, string id)
    {
        var filePath = Path.Combine(repoPath, IxronexFolder, ScriptsFile);
        // With no file there is nothing to remove, so this reports success and raises no event.
        if (!File.Exists(filePath)) return null;
        try
        {
            var col = JsonConvert.DeserializeObject<IxronexFileScriptCollection>(
                File.ReadAllText(filePath), _settings) ?? new IxronexFileScriptCollection();
            // Removes every script with a matching Id. An unknown id still rewrites the file and
            // raises ScriptsChanged.
            col.Scripts.RemoveAll(s => s.Id == id);
            File.WriteAllText(filePath, JsonConvert.SerializeObject(col, Formatting.Indented, _settings), Encoding.UTF8);
            try { ScriptsChanged?.Invoke(repoPath); } catch { }
            return null;
        }
        catch (Exception ex)
        {
            return $"삭제 오류: {ex.Message}";
        }
    }

    /// <summary>
    /// scripts.json의 스크립트 순서를 주어진 id 배열 순서대로 재배열.
    /// orderedIds에 없는 항목은 기존 상대 순서를 유지하며 뒤에 append.
    /// </summary>
    public string? SaveScriptOrder(string repoPath, IReadOnlyList<string> orderedIds)
    {
        var filePath = Path.Combine(repoPath, IxronexFolder, ScriptsFile);
        if (!File.Exists(filePath)) return null;
        try
        {
            var col = JsonConvert.DeserializeObject<IxronexFileScriptCollection>(
                File.ReadAllText(filePath), _settings) ?? new IxronexFileScriptCollection();

            // ToDictionary throws on duplicate Ids, and the catch below turns that into an error
            // message instead of a reorder.
            var map = col.Scripts.ToDictionary(s => s.Id);
            var reordered = new List<IxronexFileScript>(col.Scripts.Count);
            foreach (var id in orderedIds)
            {
                // Remove both fetches the script and marks it as placed, so unknown or repeated
                // ids are skipped. Example: scripts A,B,C with orderedIds [C,X,C] give C, then A,B
                // from the next loop.
                if (map.Remove(id, out var s)) reordered.Add(s);
            }
            foreach (var s in col.Scripts)
            {
                // Whatever is still in map was not named in orderedIds. Walking the original list
                // keeps those scripts in their old relative order after the named ones.
                if (map.ContainsKey(s.Id)) reordered.Add(s); // 기존 상대 순서 유지
            }

            // 실제 순서 변경이 없으면 파일을 쓰지 않는다 (+ ScriptsChanged 이벤트도 발생시키지
            // 않아 불필요한 refresh가 유발되지 않도록 early-return).
            if (reordered.SequenceEqual(col.Scripts)) return null;

            col.Scripts = reordered;
            File.WriteAllText(filePath, JsonConvert.SerializeObject(col, Formatting.Indented, _settings), Encoding.UTF8);
            try { ScriptsChanged?.Invoke(repoPath); } catch { }
            return null;
        }
        catch (Exception ex)
        {
            return $"순서 저장 오류: {ex.Message}";
        }
    }

    // ================================================================
    //  링크
    // ================================================================

    public (List<IxronexLink> Links, string? Error) LoadRepoLinks(string repoPath)
    {
        var filePath = Path.Combine(repoPath, IxronexFolder, LinksFile);
        if (!File.Exists(filePath))
            return (new List<IxronexLink>(), null);
        try
        {
            var col = JsonConvert.DeserializeObject<IxronexFileLinkCollection>(
                File.ReadAllText(filePath), _settings);
            return (col?.Links ?? new List<IxronexLink>(), null);
        }
        catch (Exception ex)
        {
            return (new List<IxronexLink>(), $"링크 파싱 오류: {ex.Message}");
        }
    }

    /// <summary>
    /// Replaces the full list instead of merging; an empty list writes an empty collection and does
    /// not delete the file.
    /// </summary>
    public string? SaveRepoLinks(string repoPath, List<IxronexLink> links)
    {
        var ixronexDir = Path.Combine(repoPath, IxronexFolder);
        var filePath = Path.Combine(ixronexDir, LinksFile);
        try
        {
            Directory.CreateDirectory(ixronexDir);
            var col = new IxronexFileLinkCollection { Links = links };
            File.WriteAllText(filePath, JsonConvert.SerializeObject(col, Formatting.Indented, _settings), Encoding.UTF8);
            try { LinksChanged?.Invoke(repoPath); } catch { }
            return null;
        }
        catch (Exception ex)
        {
            return $"저장 오류: {ex.Message}";
        }
    }

    /// <summary>
    /// Ignore leaves null properties out of the written JSON and skips null values when reading.
    /// </summary>
    private static readonly JsonSerializerSettings _settings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
    };
}
