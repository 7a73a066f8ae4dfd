using Ixronex.Models;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Process = System.Diagnostics.Process;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using Ixronex.Shared;

namespace Ixronex.Services;

public partial class TerminalMonitorService : IDisposable
{
    // 清洗"最近 6 行终端"给 LLM 的输入：剥 ANSI、把分隔横线压成定长、收敛空行、trim、硬截断
    internal static string CleanCapturedContent(string raw)
    {
        // Whitespace-only input returns an empty string before any regex runs.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        // 剥所有 ANSI CSI 序列（"\e[...letter"）
        var cleaned = Regex.Replace(raw, @"\x1b(?:[@-Z\\-_]|\[[0-?]*[ -/]*[@-~])", "");

        // 分隔横线压成定长：Claude TUI 底栏由几十个 `─` 拉伸而成；
        // 保留视觉分隔但砍掉 token 浪费，也防止 LLM 误判
        cleaned = Regex.Replace(cleaned, @"(?m)^[-=_─━]{20,}\s*$", "────────");

        // 收敛连续空行
        cleaned = Regex.Replace(cleaned.Replace("\r\n", "\n"), @"\n{3,}", "\n\n").Trim();

        if (cleaned.Length > TerminalTailCharacterLimit)
        {
            // Keep the last characters rather than the first, because the newest terminal output
            // sits at the end of the capture.
            return cleaned[^TerminalTailCharacterLimit..];
        }

        return cleaned;
    }

    // ===================== TAB cache =====================
    // 终端 tail 的缓存快照（保留 ≤ 2h）
    private static readonly Dictionary<string, TailCacheEntry> s_tailCache = [];
    private static readonly object s_tailCacheLock = new();
    /// <summary>
    /// MinValue makes the first prune check due immediately.
    /// </summary>
    private static DateTime s_nextTransientCachePruneUtc = DateTime.MinValue;
    private static readonly TimeSpan TailCacheTtl = TimeSpan.FromHours(2);

    private sealed record TailCacheEntry(string Content, DateTime UsedUtc);

    // 状态缓存保留时长：必须覆盖阶段日志/构建/Claude 交互这类可解析但锁外执行的长间隙，
    // 同时留给当前任务足够长活跃时间。绝不能使用非法的负数 TTL，否则 Age 检查直接失效。
    private static readonly TimeSpan StateCacheTtl = TimeSpan.FromHours(24);

    // 上一轮扫描的 state（key=lock state），用于在 anomaly 消失后恢复 raw state。
    private static readonly Dictionary<string, ClaudeTabState> s_prevStates = [];

    // 物理 tab 工作/完成时间轴：保证 ⟳ 显示"连续跑了多久"，✔ 显示"停了多久"。
    private static readonly Dictionary<string, DateTime> s_workingSince = LoadPersistedTimes("working");
    private static readonly Dictionary<string, DateTime> s_doneSince = LoadPersistedTimes("done");

    // cell-dev auto-compact：进入 Compacting 的时刻 + 期间的时间偏移累积。
    // Compacting 期间冻结显示时长（只加 offset，不加实时经过时间）；
    // 退出 Compacting → Working 后 offset 保留（⟳12m 连跨），下次 Start 才清零。
    private static readonly Dictionary<string, DateTime> s_compactingStart = [];
    /// <summary>
    /// Offsets outlive the Compacting phase and are cleared only at the next Start.
    /// </summary>
    private static readonly Dictionary<string, TimeSpan> s_compactingOffset = [];
    private static readonly object s_timeLock = new();

    // ===================== desktop 最新启动时间 =====================
    // 记录 MonitorService 观察到 desktops-index.json 中任一桌面最近一次 updatedAt 的最大值。
    // 用于识别"Ixronex 当前不活跃桌面"——其值远早于最新 updatedAt 即视为陈旧。
    // 启动时由 InitializeLatestDesktopSeen 设一次，之后靠 poll 持续推进。
    private static DateTime s_latestDesktopUpdatedAt = DateTime.MinValue;
    private static readonly object s_latestDesktopLock = new();

    // 防止重叠的 PerformScanAsync 执行：gate 被占用时立即返回。与 _lock 不冲突——gate 串行化 *scan* 过程，
    // 而 _lock 保护 *tabs 读*。
    private static readonly SemaphoreSlim s_scanGate = new(1, 1);
    private static readonly SemaphoreSlim s_desktopSwitchGate = new(1, 1);

    // ===================== 滞后 + 校正层 =====================
    // TryClaimProcessTab 一旦判定 anomaly Done/Working（响铃/标题缺失/UNKNOWN fallback），
    // 至少钉住 HysteresisWindow 内不回退到某次 UNKNOWN，避免 TUI 重绘闪烁。
    private static readonly Dictionary<string, (ClaudeTabState State, DateTime At)> s_lastConfirmed = [];
    private static readonly Dictionary<string, int> s_unknownCounts = [];
    private static readonly TimeSpan HysteresisWindow = TimeSpan.FromSeconds(6);
    internal static readonly TimeSpan RetainWithoutUiEvidenceWindow = TimeSpan.FromMinutes(20);
    private static readonly HashSet<string> s_retentionExpiredLogged = [];
    internal static readonly TimeSpan CodexUnknownTitleWorkingWindow = TimeSpan.FromMinutes(3);
    private static readonly Dictionary<string, CodexTitleMemory> s_codexTitles = [];
    private sealed class CodexTitleMemory
    {
        public string IdleStem;
        public string UnknownTitle;
        public DateTime UnknownSince;
    }

    // ===================== 阶段时间跨重启 =====================
    // Working/Done 的 StartTime 原本只活在内存（s_workingSince/s_doneSince）。MonitorService 重启后
    // 内存表清空 → 当前 ⟳/✔ 那个 tab 的显示时长会从头重新累计。
    // 持久化到磁盘，启动时 LoadPersistedTimes 从 JSON 加载续接 → MonitorService 重启不再归零。
    private static readonly string s_persistDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixronex");

    private static readonly JsonSerializerOptions s_jso = new() { WriteIndented = false };

    // Done 阶段的展示 TTL：Done 没有自动恢复源，长期滞留 = 噪声。超过这个时长后
    // DisplayTimeState 落回 Unknown 让 FilterTabs 滤掉。
    private static readonly TimeSpan DoneDisplayTtl = TimeSpan.FromHours(24);

    // ===================== 非 Running 状态转换日志 =====================
    // 每个 workspace 上一次记录的状态及其时刻，用于检测转换
    private static readonly Dictionary<string, (string, DateTime)> s_agentLogState = [];
    private static readonly Dictionary<string, DateTime> s_agentStaleLoggedAt = [];
    private static readonly object s_agentLogLock = new();
    private static readonly TimeSpan AgentLogHeartbeat = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan AgentStaleThreshold = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan AgentStaleLogInterval = TimeSpan.FromMinutes(5);

    // ===================== Agent watcher =====================
    // marker 文件 = `ixronex watch`(agent-watch.ps1) 写出的 todo 标记，是"agent 正在干活"的真信号。
    // 物理 tab 由 sessionId 精确匹配（Start-IxronexClaude 注入的 WT_SESSION → $env:WT_SESSION）。
    private static readonly TimeSpan MarkerDeleteStaleAge = TimeSpan.FromMinutes(15);
    private static readonly JsonSerializerOptions s_markerJso = new() { PropertyNameCaseInsensitive = true };

    // title-request.ps1 写的 sidecar 的最大有效期
    internal static readonly TimeSpan TitleSidecarMaxAge = TimeSpan.FromSeconds(30);


    // 侦查（进程树）：会被 IxronexLauncher 自动启动、并注入 Ixronex marker env 的进程名（小写，不含 .exe）。
    // lifecycle 脚本内部的 codex/claude 调用、COMSPEC/WSL 父 shell、git/node 等都可以携带
    // 同一组环境变量；只把它们加入这张主进程 allowlist。
    private static readonly HashSet<string> s_managedProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "codex", "claude", "celldev", "cell"
    };
    private static readonly HashSet<string> s_shellProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "bash", "sh", "zsh", "cmd", "powershell", "pwsh", "wsl"
    };
    internal static readonly TimeSpan AgentBootShellWindow = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan TitleSimilarityWindow = TimeSpan.FromMinutes(10);
    private static readonly HashSet<string> s_askingHookTabs = new(StringComparer.OrdinalIgnoreCase);

    // tab 最近一次有记录的活动时刻：工作开始、完成开始、最近确认三者取最大
    internal static DateTime GetLastActivityAt(string key)
    {
        // Keys with no record in any of the three tables contribute DateTime.MinValue. A tab never
        // seen therefore returns MinValue.
        return new[]
        {
            s_workingSince.GetValueOrDefault(key),
            s_doneSince.GetValueOrDefault(key),
            s_lastConfirmed.TryGetValue(key, out var confirmed) ? confirmed.At : DateTime.MinValue
        }.Max();
    }

    // 从 "前缀:guid[:...]" 形式的实例 ID 中取出 GUID，取不到时返回 Guid.Empty
    internal static Guid ParseInstanceGuid(string instanceId)
    {
        if (string.IsNullOrEmpty(instanceId)) return Guid.Empty;
        string[] parts = instanceId.Split(':');
        // The GUID is always taken from the second colon-separated segment. A missing segment or
        // one that doesn't parse gives Guid.Empty.
        if (parts.Length < 2 || !Guid.TryParse(parts[1], out var id)) return Guid.Empty;
        return id;
    }

    public static string GetBaseTitle(string title)
    {
        if (string.IsNullOrEmpty(title)) return title;
        if (GetClaudeState(title) == ClaudeTabState.None) return title;
        // When a state is recognised, the first character is treated as the state mark and dropped
        // along with the whitespace after it. For example, "⟳ build" gives "build". Titles with no
        // recognised state come back unchanged.
        return title[1..].TrimStart();
    }

    // 物理身份第三层：按桌面建立 baseTitle 的计数快照。标题是标签，不是身份；
    // 只消费快照里曾真实写入的标题。
    public static Dictionary<string, Dictionary<string, int>> BuildOwnedBaseTitleIndex(
            IEnumerable<DesktopTerminalInfo> terminals,
            bool unlocatedOnly = false)
    {
        var desktops = new Dictionary<
            string,
            Dictionary<string, int>>(StringComparer.Ordinal);
        foreach (var terminal in terminals)
        {
            // With unlocatedOnly set, only terminals whose hwnd is still "?" are counted.
            if (!terminal.IxronexOwned
                    || string.IsNullOrEmpty(terminal.BaseTitle)
                    || (unlocatedOnly
                        && terminal.WtHwndHex != "?"))
            {
                continue;
            }
            // A null DesktopId goes into the "" bucket. TryConsumeOwnedTitle folds null the same
            // way, so lookups land on the same bucket.
            string desktopId =
                terminal.DesktopId ?? "";
            if (!desktops.TryGetValue(
                    desktopId,
                    out var titles))
            {
                desktops[desktopId] =
                    titles = new Dictionary<
                        string,
                        int>(
                            StringComparer
                                .OrdinalIgnoreCase);
            }
            // Count duplicates rather than storing a flag. Two owned terminals sharing a base
            // title on one desktop can then each be consumed once.
            titles[terminal.BaseTitle] =
                titles.GetValueOrDefault(
                    terminal.BaseTitle) + 1;
        }
        return desktops;
    }

    public static bool TryConsumeOwnedTitle(
            Dictionary<string, Dictionary<string, int>> index,
            string desktopId,
            string baseTitle)
    {
        if (string.IsNullOrEmpty(baseTitle)
                || !index.TryGetValue(
                    desktopId ?? "",
                    out var titles)
                || !titles.TryGetValue(
                    baseTitle,
                    out int remaining)
                || remaining <= 0)
        {
            return false;
        }
        // The entry stays at zero instead of being removed. Later consumes of that title fail on
        // the remaining <= 0 check.
        titles[baseTitle] =
            remaining - 1;
        return true;
    }

    // 聚合 PS 已尽力取 WT_HWND(窗口 env + 进程树 env),
    // 但终端 attach 前的命令(如 claude 启动前的 powershell host)不携带窗口级 WT_HWND,新打开窗口的
    // Ixronex marker 就全是 hwnd_hex=?。这里在桌面各窗口的 UIA tab 快照里按 baseTitle 认领一个 tab,
    // 认领后从队列移除,找不到不猜。
    public static (nint Hwnd, string Title)? ClaimUiaTabByBaseTitle(
            Dictionary<nint, Queue<(string Title, ClaudeTabState State)>> uiaTabsByHwnd,
            IReadOnlyList<nint> desktopHwnds,
            string baseTitle)
    {
        if (string.IsNullOrWhiteSpace(baseTitle)) return null;
        foreach (nint hwnd in desktopHwnds)
        {
            if (!uiaTabsByHwnd.TryGetValue(hwnd, out var queue) || queue.Count == 0) continue;
            var tabs = queue.ToArray();
            // Base titles are compared ordinally and case-sensitively. Only the first matching tab
            // in queue order is claimed, in the first window of desktopHwnds that has one.
            int index = Array.FindIndex(tabs, tab => GetBaseTitle(tab.Title) == baseTitle);
            if (index < 0) continue;
            // Rebuild the queue without the claimed tab, keeping the others in their order.
            // Storing it back changes the caller's dictionary, so the same tab can't be claimed
            // twice.
            var rest = new Queue<(string Title, ClaudeTabState State)>();
            for (int i = 0; i < tabs.Length; i++)
            {
                if (i != index) rest.Enqueue(tabs[i]);
            }
            uiaTabsByHwnd[hwnd] = rest;
            return (hwnd, tabs[index].Title);
        }
        return null;
    }

    // 窗口里恰好只有一个 UIA tab 时直接认领它
    internal static (string Title, ClaudeTabState State)? ClaimSingleUiaTabForWindow(
            Dictionary<nint, Queue<(string Title, ClaudeTabState State)>> uiaTabs,
            nint hwnd)
    {
        // This applies only when the window has exactly one tab; zero or several return null.
        // Dequeuing empties the queue, so a second call for the same window returns null.
        if (!uiaTabs.TryGetValue(hwnd, out var queue) || queue.Count != 1) return null;
        return queue.Dequeue();
    }

    // marker 标题 → 桌面内同名匹配:bridge/script 标题稳定(repo 名/脚本名) 优先 repo;codex 宿主动态
    // 标题(标题文本 = codex prompt = 对话摘要)才优先 kind,marker repo 为对话批次号非稳定身份
    public static bool MatchesMarkerTitle(string liveTitle, string markerTitle, string repo, string kind = "")
    {
        string liveBase = GetBaseTitle(liveTitle);
        // Script markers never match on repo. For everything else a repo match wins first, and
        // then both titles are compared with their state marks stripped.
        if (!string.Equals(kind, "script", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(repo) &&
            string.Equals(liveBase, repo, StringComparison.Ordinal))
            return true;
        return string.Equals(liveBase, GetBaseTitle(markerTitle), StringComparison.Ordinal);
    }

    /// <summary>
    /// The title is the tab's key, so two tabs with the same title share one entry.
    /// </summary>
    private static string TabKey(TerminalTab t) => t.Title;

    private static bool TabsEqual(IReadOnlyList<TerminalTab> a, IReadOnlyList<TerminalTab> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            // Comparison is positional and covers only these four fields. Reordered tabs, or
            // changes to other fields, still count as a change or as equal respectively.
            if (a[i].Title != b[i].Title ||
                a[i].ClaudeState != b[i].ClaudeState ||
                a[i].IsForeground != b[i].IsForeground ||
                a[i].IsActiveTab != b[i].IsActiveTab)
                return false;
        }
        return true;
    }

    private DateTime _lastSyncAt = DateTime.MinValue;         // 最近一次 SyncClaudeTabStatuses 完成时刻（settled 等待用）

    private DateTime _lastTabChangeAt = DateTime.MinValue;     // tabs 集合（键/值）最近一次真正变化的时刻

    /// <summary>
    /// Starts true so that no settled refresh fires before the first real change.
    /// </summary>
    private bool _settledFired = true;                         // 本轮"最近变化"是否已触发过一次显式 refresh（per-change 一次性）

    private IReadOnlyList<TerminalTab> _lastTabs = Array.Empty<TerminalTab>();  // 上一次所见的快照，用于判"tabs 是否有变"
}
