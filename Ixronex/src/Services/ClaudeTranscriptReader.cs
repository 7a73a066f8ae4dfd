/*
 * Reads Claude Code session transcripts (.jsonl files with one JSON object per line) from the user
 * profile's .claude/projects folder and turns them into text for display. A repo path is first
 * mapped to candidate project folders. A tab's .session marker can name the exact transcript;
 * otherwise the newest .jsonl in those folders is used. The public readers keep only the last 200
 * lines of the file, then either format user and assistant entries into a readable log or scan
 * backwards for the latest assistant or user text. FindLastEditedMarkdown instead streams the
 * whole file to find the last file-writing tool call on a .md path.
 */
using System.IO;
using System.Text;

namespace Ixronex.Services;

/// <summary>
/// Claude Code 트랜스크립트(.jsonl) 읽기.
/// </summary>
public static class ClaudeTranscriptReader
{
    /// <summary>
    /// Returns an empty list when repo is empty or the projects root is absent. An exact folder
    /// match wins outright; otherwise every leaf-matching folder is returned, and callers try them
    /// in order.
    /// </summary>
    private static List<string> GetCandidateFolders(string repo)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(repo)) return result;

        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".claude", "projects");
        if (!Directory.Exists(root)) return result;

        // The folder name is the repo path with ':', '\' and '/' each turned into '-', so
        // "C:\src\ixronex" maps to "C--src-ixronex".
        var exact = repo.Replace(":", "-").Replace("\\", "-").Replace("/", "-");
        var exactPath = Path.Combine(root, exact);
        if (Directory.Exists(exactPath)) result.Add(exactPath);

        // A leaf-name search is used only when the exact folder is missing; it may return several
        // folders, e.g. both "C--a-ixronex" and "D--b-ixronex" for leaf "ixronex".
        if (result.Count == 0)
        {
            // Trailing separators are removed first so "C:\src\ixronex\" still yields the leaf "ixronex"
            // and not an empty string.
            var leaf = repo.TrimEnd('\\', '/').Replace('/', '\\');
            var lastSep = leaf.LastIndexOf('\\');
            if (lastSep >= 0) leaf = leaf[(lastSep + 1)..];
            if (!string.IsNullOrEmpty(leaf))
            {
                // Folder order here is whatever the file system returns. FindTranscriptFile takes
                // the first folder that holds the session file, so with two leaf matches the
                // choice follows this order.
                foreach (var dir in Directory.GetDirectories(root))
                {
                    var name = Path.GetFileName(dir);
                    // Matching on "-" + leaf stops "ixronex" from matching a folder ending in
                    // "-bigoky"; a folder named exactly the leaf is accepted too.
                    bool fuzzyMatch = name.EndsWith("-" + leaf, StringComparison.OrdinalIgnoreCase) ||
                                      name.Equals(leaf, StringComparison.OrdinalIgnoreCase);
                    if (fuzzyMatch) result.Add(dir);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The marker is TabsDir/&lt;tabId&gt;.session, and its trimmed content is taken as the session
    /// id. A missing file, blank content or any I/O exception gives null, which sends
    /// FindTranscriptFile to the newest-file fallback.
    /// </summary>
    private static string? ReadSessionIdFromMarker(string tabId)
    {
        if (string.IsNullOrEmpty(tabId)) return null;
        try
        {
            var markerFile = Path.Combine(IxronexTabService.TabsDir, tabId + ".session");
            if (!File.Exists(markerFile)) return null;
            var sessionId = File.ReadAllText(markerFile).Trim();
            return string.IsNullOrEmpty(sessionId) ? null : sessionId;
        }
        catch { return null; }
    }

    /// <summary>
    /// Picks the most recently written .jsonl across all candidate folders by UTC write time, or
    /// null when there is none. With several sessions for one repo this is only a guess at the
    /// right one.
    /// </summary>
    public static string? FindLatestTranscriptFile(string repo)
    {
        var files = GetCandidateFolders(repo)
            .Where(Directory.Exists)
            .SelectMany(d => Directory.GetFiles(d, "*.jsonl"))
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTimeUtc);
        return files.FirstOrDefault()?.FullName;
    }

    /// <summary>
    /// exact is set only when the marker's &lt;sessionId&gt;.jsonl exists in some candidate folder.
    /// In every other case the newest file is returned with exact false, even if that file happens
    /// to be the same session.
    /// </summary>
    private static string? FindTranscriptFile(string repo, string tabId, out bool exact)
    {
        exact = false;
        var sessionId = ReadSessionIdFromMarker(tabId);
        if (sessionId != null)
        {
            foreach (var folder in GetCandidateFolders(repo))
            {
                var candidate = Path.Combine(folder, sessionId + ".jsonl");
                if (File.Exists(candidate))
                {
                    exact = true;
                    return candidate;
                }
            }
        }
        return FindLatestTranscriptFile(repo);
    }

    /// <summary>정확 매칭(세션 마커) 트랜스크립트만. 없으면 null(폴백 없음).</summary>
    public static string? FindExactTranscriptFile(string repo, string tabId)
    {
        // The fallback path is discarded here, so callers get either the marker-matched file or
        // null.
        var path = FindTranscriptFile(repo, tabId, out var exact);
        return exact ? path : null;
    }

    /// <summary>
    /// Produces a header plus formatted conversation entries. If no transcript is found, it returns
    /// a diagnostic message instead of throwing. That message lists up to 10 project folders whose
    /// names contain the repo's leaf name, a looser test than the suffix match used for lookup.
    /// </summary>
    public static string ReadReadable(string repoPath, string tabId = "", int maxEntries = 40)
    {
        var path = FindTranscriptFile(repoPath, tabId, out var exact);
        if (path == null)
        {
            if (string.IsNullOrEmpty(repoPath))
                return "레포/프로젝트를 알 수 없어 트랜스크립트를 찾지 못했습니다.\n(Ixronex 추적 마커가 없는 터미널일 수 있습니다.)";

            // Same leaf extraction as in GetCandidateFolders. For a path like "C:\" the leaf
            // becomes empty, and Contains("") then matches every folder, so up to 10 arbitrary
            // folders are listed.
            var leaf = repoPath.TrimEnd('\\', '/').Replace('/', '\\');
            var lastSep = leaf.LastIndexOf('\\');
            if (lastSep >= 0) leaf = leaf[(lastSep + 1)..];
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects");
            string similar = "";
            // GetDirectories throws when the projects root does not exist; the catch leaves
            // similar empty so the message reports no similar folders.
            try
            {
                similar = string.Join("\n  ", Directory.GetDirectories(root)
                    .Select(Path.GetFileName)
                    .Where(n => n != null && n.Contains(leaf, StringComparison.OrdinalIgnoreCase))
                    .Take(10));
            }
            catch { }
            return $"이 레포의 claude 세션 기록(.jsonl)을 찾지 못했습니다.\n" +
                   $"입력값: {repoPath}\n검색 leaf: {leaf}\n" +
                   (string.IsNullOrEmpty(similar) ? "유사 폴더 없음" : "유사 폴더:\n  " + similar);
        }

        var ring = new Queue<string>();
        try
        {
            // FileShare.ReadWrite lets the file be opened while another process still has it open
            // for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs, Encoding.UTF8);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                ring.Enqueue(line);
                if (ring.Count > 200) ring.Dequeue();
            }
        }
        catch (Exception ex)
        {
            return "트랜스크립트 읽기 실패: " + ex.Message + "\n" + path;
        }

        // Blank lines and lines FormatLine rejects are dropped here, so maxEntries counts
        // displayed entries within the 200-line window, not raw lines.
        var entries = new List<string>();
        foreach (var raw in ring)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var formatted = FormatLine(raw);
            if (formatted != null) entries.Add(formatted);
        }

        var sb = new StringBuilder();
        sb.AppendLine($"파일: {Path.GetFileName(path)}");
        sb.AppendLine($"경로: {repoPath}");
        sb.AppendLine($"매핑: {(exact ? "정확 (세션 마커 일치)" : "추정 (최신 세션 — 같은 레포에 세션이 여럿이면 부정확)")}");
        sb.AppendLine($"최근 수정: {File.GetLastWriteTime(path):yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine(new string('─', 50));
        sb.AppendLine();

        if (entries.Count == 0)
        {
            sb.AppendLine("(표시할 대화 내용이 없습니다.)");
            return sb.ToString();
        }

        // Keeps the last maxEntries entries. With 55 entries and maxEntries 40, the first 15 are
        // skipped. With fewer entries than maxEntries, Math.Max gives 0 and all are shown; a
        // maxEntries of 0 or less leaves only the header.
        foreach (var e in entries.Skip(Math.Max(0, entries.Count - maxEntries)))
            sb.AppendLine(e);

        return sb.ToString();
    }

    /// <summary>
    /// 마지막 assistant 텍스트 추출.
    /// </summary>
    public static string ReadLastAssistantText(string repoPath, string tabId = "", int maxChars = 500)
    {
        // The tail is read exactly as in ReadReadable. Any read failure returns "" rather than an
        // error message, and the exact flag is ignored.
        var path = FindTranscriptFile(repoPath, tabId, out _);
        if (path == null) return "";

        var ring = new Queue<string>();
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs, Encoding.UTF8);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                ring.Enqueue(line);
                if (ring.Count > 200) ring.Dequeue();
            }
        }
        catch { return ""; }

        // Walks the buffered lines newest first, so the first line with non-blank assistant text
        // wins. With maxChars 500, a 620-character text becomes its first 500 characters plus "…".
        foreach (var raw in ring.Reverse())
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var text = ExtractAssistantText(raw);
            if (string.IsNullOrWhiteSpace(text)) continue;
            text = text.Trim();
            return text.Length <= maxChars ? text : text[..maxChars] + "…";
        }
        return "";
    }

    /// <summary>
    /// Returns the text of an assistant line, or "" for any other line type, missing fields or
    /// malformed JSON. Thinking and tool_use blocks are ignored, so an assistant line holding only
    /// tool calls yields "" and the caller keeps searching earlier lines.
    /// </summary>
    private static string ExtractAssistantText(string line)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return "";
            if (!root.TryGetProperty("type", out var type) || type.GetString() != "assistant") return "";
            if (!root.TryGetProperty("message", out var message)) return "";
            if (!message.TryGetProperty("content", out var content)) return "";

            var sb = new StringBuilder();
            if (content.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                sb.Append(content.GetString());
            }
            else if (content.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (System.Text.Json.JsonElement block in content.EnumerateArray())
                {
                    // If a content item is not an object, TryGetProperty throws; the outer catch
                    // then returns "" for the whole line.
                    if (!block.TryGetProperty("type", out var bt) || bt.GetString() != "text") continue;
                    if (block.TryGetProperty("text", out var txt))
                        sb.AppendLine(txt.GetString());
                }
            }
            return sb.ToString().Trim();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Turns one user or assistant line into a labelled block: a role header, the body and a
    /// trailing newline. Returns null when the line is malformed or of another type, or when its
    /// body is empty after trimming, as for a line whose only block is a blank tool result.
    /// </summary>
    private static string? FormatLine(string line)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
                return null;

            if (!root.TryGetProperty("type", out var type))
                return null;

            var typeStr = type.GetString() ?? "";
            if (typeStr != "user" && typeStr != "assistant")
                return null;

            if (!root.TryGetProperty("message", out var message))
                return null;

            // message.role is preferred over the top-level type. Any role other than "assistant"
            // is labelled as the user.
            var role = message.TryGetProperty("role", out var r) ? r.GetString() ?? typeStr : typeStr;
            var sb = new StringBuilder();

            if (message.TryGetProperty("content", out var content))
            {
                if (content.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    sb.Append(content.GetString());
                }
                else if (content.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var block in content.EnumerateArray())
                    {
                        // Blocks of unknown type, or with no type, add nothing.
                        var blockType = block.TryGetProperty("type", out var bt) ? bt.GetString() ?? "" : "";
                        switch (blockType)
                        {
                            case "text":
                                if (block.TryGetProperty("text", out var txt))
                                    sb.AppendLine(txt.GetString());
                                break;

                            // Thinking content itself is never shown, only this placeholder line.
                            case "thinking":
                                sb.AppendLine("  · (사고 중…)");
                                break;

                            case "tool_use":
                            {
                                var tool = block.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                                var input = SummarizeToolInput(block);
                                sb.AppendLine($"  ⚙ {tool}({input})");
                            }
                            break;

                            // Tool results appear under whichever line carries them, which is
                            // usually a user line, so they are shown under the user header.
                            case "tool_result":
                            {
                                var result = ExtractToolResult(block);
                                if (!string.IsNullOrWhiteSpace(result))
                                    sb.AppendLine($"  ↳ {Truncate(result, 200)}");
                            }
                            break;
                        }
                    }
                }
            }

            var text = sb.ToString().Trim();
            if (text.Length == 0) return null;

            var prefix = role == "assistant" ? "▌ Claude" : "▌ 사용자";
            return prefix + "\n" + text + "\n";
        }
        catch { return null; }
    }

    /// <summary>마지막 사용자 메시지 텍스트.</summary>
    public static string ReadLastUserText(string repoPath, string tabId = "", int maxChars = 800)
    {
        // Mirrors ReadLastAssistantText over the same 200-line window, with a larger default cap
        // of 800 characters.
        var path = FindTranscriptFile(repoPath, tabId, out _);
        if (path == null) return "";

        var ring = new Queue<string>();
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs, Encoding.UTF8);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                ring.Enqueue(line);
                if (ring.Count > 200) ring.Dequeue();
            }
        }
        catch { return ""; }

        // 최신 → 옛날 순으로 검색해 첫 매칭 반환.
        foreach (var raw in ring.Reverse())
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var text = ExtractUserText(raw);
            if (string.IsNullOrWhiteSpace(text)) continue;
            text = text.Trim();
            return text.Length <= maxChars ? text : text[..maxChars] + "…";
        }
        return "";
    }

    /// <summary>
    /// User lines whose content holds only tool_result blocks yield "" here, so tool output is
    /// never returned as the user's last message.
    /// </summary>
    private static string ExtractUserText(string line)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return "";
            if (!root.TryGetProperty("type", out var type) || type.GetString() != "user") return "";
            if (!root.TryGetProperty("message", out var message)) return "";
            if (!message.TryGetProperty("content", out var content)) return "";

            if (content.ValueKind == System.Text.Json.JsonValueKind.String)
                return content.GetString()?.Trim() ?? "";

            if (content.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                var sb = new StringBuilder();
                foreach (System.Text.Json.JsonElement block in content.EnumerateArray())
                {
                    if (!block.TryGetProperty("type", out var bt) || bt.GetString() != "text") continue;
                    if (block.TryGetProperty("text", out var txt))
                        sb.AppendLine(txt.GetString());
                }
                return sb.ToString().Trim();
            }
            return "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// 이 탭에서 claude가 가장 최근에 Write/Edit한 .md 파일 경로 반환.
    /// 트랜스크립트의 assistant tool_use 블록에서 추출.
    /// </summary>
    public static string? FindLastEditedMarkdown(string repoPath, string tabId = "")
    {
        var path = FindTranscriptFile(repoPath, tabId, out _);
        // The File.Exists check covers a transcript removed between lookup and open. This method
        // reads the whole file rather than a 200-line tail, because the relevant edit may lie far
        // back.
        if (path == null || !File.Exists(path)) return null;

        string? latest = null;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                System.Text.Json.JsonElement root;
                // A malformed line is skipped on its own here. In the tail readers, a bad line is
                // also dropped; one that throws here does not stop the scan.
                try { root = System.Text.Json.JsonDocument.Parse(line).RootElement; }
                catch { continue; }

                if (root.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                if (!root.TryGetProperty("type", out var t) || t.GetString() != "assistant") continue;
                if (!root.TryGetProperty("message", out var message)) continue;
                if (!message.TryGetProperty("content", out var content)) continue;
                if (content.ValueKind != System.Text.Json.JsonValueKind.Array) continue;

                // 줄 단위 끝까지 스캔해 가장 마지막 .md write
                foreach (var block in content.EnumerateArray())
                {
                    if (!block.TryGetProperty("type", out var bt) || bt.GetString() != "tool_use") continue;
                    var name = block.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    // Only these four tool names count as edits; Read or Bash calls that touch a
                    // .md file are ignored.
                    if (name != "Write" && name != "Edit" && name != "MultiEdit" && name != "NotebookEdit") continue;
                    if (!block.TryGetProperty("input", out var input) || input.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                    if (!input.TryGetProperty("file_path", out var fp) || fp.ValueKind != System.Text.Json.JsonValueKind.String) continue;
                    var fpStr = fp.GetString() ?? "";
                    if (!fpStr.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) continue;
                    // latest is overwritten on each match, so the last matching block in file
                    // order wins, even among several blocks on one line.
                    latest = fpStr;
                }
            }
        }
        catch { /* 스트림 실패 시 부분 결과로 반환 */ }
        return latest;
    }

    /// <summary>
    /// Returns the first string value found, in the key order below, cut to 80 characters. A Bash
    /// call with both command and description shows the command. Returns "…" when the input object
    /// has none of these keys, and "" when input is missing or is not an object.
    /// </summary>
    private static string SummarizeToolInput(System.Text.Json.JsonElement toolUse)
    {
        if (!toolUse.TryGetProperty("input", out var input) || input.ValueKind != System.Text.Json.JsonValueKind.Object)
            return "";

        // Common tool patterns: Read(file_path), Bash(command), Edit(file_path), Grep(pattern)
        foreach (var key in new[] { "command", "file_path", "path", "pattern", "description", "prompt", "url", "query" })
        {
            if (input.TryGetProperty(key, out var val) && val.ValueKind == System.Text.Json.JsonValueKind.String)
                return Truncate(val.GetString() ?? "", 80);
        }
        return "…";
    }

    /// <summary>
    /// Returns string content as is, or joins the text items of an array with no separator;
    /// non-text items such as images are skipped. An item that is not an object makes
    /// TryGetProperty throw, and FormatLine's catch then drops the whole line.
    /// </summary>
    private static string ExtractToolResult(System.Text.Json.JsonElement block)
    {
        if (!block.TryGetProperty("content", out var content))
            return "";

        if (content.ValueKind == System.Text.Json.JsonValueKind.String)
            return content.GetString() ?? "";

        if (content.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            var sb = new StringBuilder();
            foreach (var item in content.EnumerateArray())
            {
                if (item.TryGetProperty("type", out var t) && t.GetString() == "text" &&
                    item.TryGetProperty("text", out var txt))
                    sb.Append(txt.GetString());
            }
            return sb.ToString();
        }
        return "";
    }

    /// <summary>
    /// Each CR and each LF becomes a space before trimming, so "a\r\nb" becomes "a  b". The length
    /// check applies after trimming, and the added "…" makes a cut result max + 1 characters long.
    /// </summary>
    private static string Truncate(string s, int max)
    {
        s = s.Replace("\r", " ").Replace("\n", " ").Trim();
        return s.Length <= max ? s : s[..max] + "…";
    }
}
