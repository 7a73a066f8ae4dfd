using System.Text.RegularExpressions;
using Ixronex.Helpers;

namespace Ixronex.Services;

/// <summary>
/// 표식(<c>{cwd}\.claude\_tabs\{tid}.json</c>)이 어느 사유로든 사라진 살아 있는 Ixronex 탭을
/// 명령줄의 초기화 본문을 판독해 표식으로 복구한다.
/// Win32 의존 없는 순수 파싱·조립만 이 클래스에 둔다(Win32Api.TryGetCommandLine=판독기).
/// </summary>
internal static class TabMarkerRecovery
{
    /// <summary>
    /// Matches the four head fields in a fixed order; repo and iid allow doubled quotes as escaped
    /// single quotes, while the tab id is limited to 4–32 alphanumerics, which also keeps it safe
    /// as a file name.
    /// </summary>
    private static readonly Regex s_head = new(
        @"\$_tid='(?<tid>[0-9A-Za-z]{4,32})';\$_repo='(?<repo>(?:[^']|'')*)';\$_iid='(?<iid>(?:[^']|'')*)';\$_cat='(?<cat>[^']*)'",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The kind and script name are searched anywhere in the script, so a missing field falls back
    /// to a default instead of rejecting the tab.
    /// </summary>
    private static readonly Regex s_kind = new(@"\bkind='(?<kind>[a-z]+)'", RegexOptions.CultureInvariant);
    private static readonly Regex s_scriptName = new(@"\bscriptName='(?<s>(?:[^']|'')*)'", RegexOptions.CultureInvariant);
    private static readonly Regex s_encoded = new(@"-EncodedCommand\s+(?<b64>[A-Za-z0-9+/=]+)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>셸 프로세스명(셸 판별용).</summary>
    private static readonly HashSet<string> s_shellNames = new(StringComparer.OrdinalIgnoreCase)
    { "powershell", "pwsh" };

    /// <summary>셸의 자식 판정에서 제외할 호스트성 프로세스명.</summary>
    private static readonly HashSet<string> s_hostNames = new(StringComparer.OrdinalIgnoreCase)
    { "powershell", "pwsh", "cmd", "conhost", "OpenConsole" };

    /// <summary>마지막 복구 스캔 시각.</summary>
    internal static DateTime s_lastRunUtc = DateTime.MinValue;

    /// <summary>복구 스캔 최소 간격.</summary>
    internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// 명령줄의 -EncodedCommand 인자를 UTF-16 본문으로 풀어 초기화 본문으로 판독한다.
    /// 인자가 없거나 Base64가 아니면 null.
    /// </summary>
    internal static RecoveredTab ParseCommandLine(string commandLine)
    {
        // Only the first -EncodedCommand argument is read; a command line without one is not a tab
        // this tool started.
        var m = s_encoded.Match(commandLine);
        if (!m.Success)
        {
            return null;
        }
        string script;
        try
        {
            // PowerShell encodes the command as UTF-16LE before Base64, so Encoding.Unicode is
            // used; malformed Base64 returns null rather than throwing.
            script = System.Text.Encoding.Unicode.GetString(
                Convert.FromBase64String(m.Groups["b64"].Value));
        }
        catch (FormatException)
        {
            return null;
        }
        return ParseInitScript(script);
    }

    /// <summary>EmitTabInitCommand가 만든 초기화 본문을 판독. 머리표 없음→null(복구 대상 아님).</summary>
    internal static RecoveredTab ParseInitScript(string script)
    {
        var head = s_head.Match(script);
        if (!head.Success)
        {
            return null;
        }
        // A missing kind means "claude", and a missing script name becomes an empty string, never
        // null.
        var kind = s_kind.Match(script) is { Success: true } k ? k.Groups["kind"].Value : "claude";
        var scriptName = s_scriptName.Match(script) is { Success: true } s ? Unquote(s.Groups["s"].Value) : "";
        return new RecoveredTab(
            TabId: head.Groups["tid"].Value,
            Repo: Unquote(head.Groups["repo"].Value),
            InstanceId: Unquote(head.Groups["iid"].Value),
            CreatedAt: head.Groups["cat"].Value,
            Kind: kind,
            ScriptName: scriptName,
            SelfCleaning: script.Contains(CleanupMarker, StringComparison.Ordinal));
    }

    /// <summary>초기화 본문이 스스로 표식을 지우는 정리 명령을 담았는지 판별하는 문자열.</summary>
    private const string CleanupMarker = "Get-ChildItem -LiteralPath $_dir -Filter \"$_tid.*\"";

    /// <summary>
    /// Reverses PowerShell single-quote escaping, so "a''b" becomes "a'b".
    /// </summary>
    private static string Unquote(string v) => v.Replace("''", "'");

    /// <summary>TabState와 같은 스키마의 표식 JSON. 이스케이프는 <c>JsonSerializer</c>가 맡는다.</summary>
    internal static string BuildMarkerJson(RecoveredTab tab, int psPid, int wtPid, DateTime shellStartedUtc, DateTime nowLocal)
    {
        // The ordinal keys must match the TabState schema version 3; the role is always written as
        // "plan" and the tab title as empty for a recovered marker.
        var fields = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["v"] = 3,
            ["kind"] = tab.Kind,
            ["role"] = "plan",
            ["repo"] = tab.Repo,
            ["scriptName"] = tab.ScriptName,
            ["psPid"] = psPid,
            ["tabTitle"] = "",
            ["createdAt"] = tab.CreatedAt,
            ["shellReadyAt"] = nowLocal.ToString("O"),
            ["shellStartedAt"] = shellStartedUtc.ToString("O"),
            ["windowsTerminalPid"] = wtPid,
            ["instanceId"] = tab.InstanceId,
            ["recoveredAt"] = nowLocal.ToUniversalTime().ToString("O")
        };
        // The serializer escapes repo and script-name text, so quotes or backslashes cannot break
        // the JSON.
        return System.Text.Json.JsonSerializer.Serialize(fields);
    }

    /// <summary>셸에 호스트성 프로세스가 아닌 살아 있는 자식(작업 자식)이 하나라도 있는지 판정한다.</summary>
    internal static bool HasWorkChild(
        int shellPid,
        IReadOnlyDictionary<int, int> processMap,
        IReadOnlyDictionary<int, string> processNames)
    {
        foreach (var kv in processMap)
        {
            // A process map entry is child pid to parent pid; the self-parent check excludes a
            // shell listed as its own parent, and a child with no known name does not count.
            if (kv.Value == shellPid && kv.Key != shellPid
                && processNames.TryGetValue(kv.Key, out var n)
                && !s_hostNames.Contains(n))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 표식 부재 살아 있는 Ixronex 탭의 표식 복구 스캔. 최소 간격 60초가 지나지 않았으면 아무것도 하지 않는다.
    /// Windows Terminal 아래의 셸 명령줄을 판독해 표식이 없는 탭의 표식을 쓴다. 생성 건수 반환.
    /// </summary>
    internal static int RecoverMissing(
        string tabsDir,
        IReadOnlyDictionary<int, int> processMap,
        IReadOnlyDictionary<int, string> processNames,
        IReadOnlyDictionary<int, DateTime> processStartedAt,
        Func<int, bool> isWindowsTerminal)
    {
        var now = DateTime.UtcNow;
        // Throttles the whole scan; the timestamp is set before scanning, so a scan that fails
        // part way still waits a full interval.
        if (now - s_lastRunUtc < Interval)
        {
            return 0;
        }
        s_lastRunUtc = now;
        int created = 0;
        foreach (var (pid, name) in processNames)
        {
            // Only powershell or pwsh whose direct parent is Windows Terminal and whose start time
            // is known can be recovered.
            if (!s_shellNames.Contains(name)
                || !processMap.TryGetValue(pid, out int wt)
                || !isWindowsTerminal(wt)
                || !processStartedAt.TryGetValue(pid, out var started))
            {
                continue;
            }
            var cmd = Win32Api.TryGetCommandLine(pid);
            if (string.IsNullOrEmpty(cmd))
            {
                continue; // 판독 실패 — 표식 검사조차 건너뜀
            }
            var tab = ParseCommandLine(cmd);
            if (tab is null)
            {
                continue;
            }
            // Existence of the marker is checked by tab id, so a tab that still has its file is
            // never overwritten.
            var markerPath = Path.Combine(tabsDir, tab.TabId + ".json");
            if (File.Exists(markerPath))
            {
                continue;
            }
            // 스스로 표식을 지우는 탭은 작업 자식이 보일 때만 복구한다.
            if (tab.SelfCleaning && !HasWorkChild(pid, processMap, processNames))
            {
                continue;
            }
            try
            {
                Directory.CreateDirectory(tabsDir);
                // Writes UTF-8 with a byte order mark; the local time becomes shellReadyAt and its
                // UTC form becomes recoveredAt.
                File.WriteAllText(markerPath, BuildMarkerJson(tab, pid, wt, started, DateTime.Now), new System.Text.UTF8Encoding(true));
                created++;
                LogService.Log("TerminalMonitor",
                    $"[marker-recovered] tid={tab.TabId} kind={tab.Kind} repo={tab.Repo} psPid={pid} wtPid={wt} " +
                    $"source=command-line (표식이 없어진 살아 있는 탭)");
            }
            catch (Exception ex)
            {
                // One failed write is logged and skipped so the remaining tabs are still
                // recovered, and it is not counted.
                LogService.Log("TerminalMonitor", "[marker-recovered] tid=" + tab.TabId + " failed: " + ex.Message);
            }
        }
        return created;
    }

    /// <summary>
    /// 판독된 초기화 본문. <c>Kind</c>는 머리표의 kind='x' 필드, 없으면 "claude".
    /// </summary>
    internal sealed record RecoveredTab(string TabId, string Repo, string InstanceId, string CreatedAt, string Kind, string ScriptName, bool SelfCleaning);
}
