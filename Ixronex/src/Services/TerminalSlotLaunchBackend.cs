/*
 * Launches a terminal slot as a new Windows Terminal tab that runs a generated PowerShell command,
 * waits for that tab to report back, places its window on the slot's virtual desktop, and for
 * resumed or handed-off Claude sessions checks that the session that actually opened matches the
 * request. StartAsync fills the _before and _mayReuseWindow fields, and AwaitConnectionAsync reads
 * them, so both calls must go to the same instance with StartAsync first. Before launching,
 * ClearDeadSidecars refuses to go on while any process recorded in the slot's marker files is
 * alive, and deletes stale markers otherwise. BuildCommand and QuoteArgument are static and build
 * the script text and quoted arguments the launch uses.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixronex.Helpers;
using Ixronex.Models;

namespace Ixronex.Services;

public sealed class TerminalSlotLaunchBackend : ITerminalSlotLaunchBackend
{
    private readonly TerminalSlotStore _slots;
    private readonly VirtualDesktopService _desktops;
    /// <summary>
    /// Handles of all Windows Terminal windows captured just before launch; AwaitConnectionAsync
    /// refuses to move any window in this set, since it existed before this tab was created.
    /// </summary>
    private HashSet<nint> _before = [];
    /// <summary>
    /// True when another slot on the same desktop resolves to the same window group and its cached
    /// window is still open, so the new tab may land in that shared window rather than a fresh one.
    /// </summary>
    private bool _mayReuseWindow;
    private readonly IxronexTabService _tabs;

    public TerminalSlotLaunchBackend(TerminalSlotStore? store = null)
    {
        _slots = store ?? TerminalSlotStore.Shared;
        _desktops = new VirtualDesktopService();
    _tabs = new IxronexTabService();
    }

    /// <summary>
    /// Overload that starts a new conversation with no session ID, branch check or prompt.
    /// </summary>
    public async Task StartAsync(TerminalSlot slot, string repoPath, string directory, CancellationToken token)
        => await StartAsync(slot, repoPath, directory, new(TerminalSlotStartMode.NewConversation), token);

    public async Task StartAsync(TerminalSlot slot, string repoPath, string directory, TerminalSlotStartOptions options, CancellationToken token)
    {
        // Resume and handoff refuse to start when an agent already runs with the requested session
        // ID, compared case-insensitively, so one conversation is never opened twice.
        if (options.Mode != TerminalSlotStartMode.NewConversation)
        {
            var runningAgents = await Task.Run(() => SessionCloseout.ListRunningAgents(5000, true), token);
            if (runningAgents.Any(a => a.SessionId.Equals(options.SessionId, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("같은 대화가 이미 실행 중입니다. 중복 생성하지 않습니다.");
            }
        }

        // The working folder must still be on options.VerifiedBranch and belong to the same
        // repository as repoPath, which catches changes made after the user confirmed the target.
        if (options.Mode != TerminalSlotStartMode.NewConversation)
        {
            var branchVerified = await Task.Run(() =>
            {
                var (branchOk, branch) = GitService.RunGit(directory, "symbolic-ref --short HEAD");
                return branchOk
                    && branch.Trim() == options.VerifiedBranch
                    && TerminalSlotCloseBackend.SameRepository(repoPath, directory);
            }, token);
            if (!branchVerified) throw new InvalidOperationException("실행 직전 작업 폴더·브랜치가 달라졌습니다. 다시 확인해 주세요.");
        }

        var desktops = _desktops.GetAllDesktops();
        // Desktop GUIDs are compared in "N" form (32 hex digits, no hyphens) against the stored ID
        // with hyphens removed, so hyphenated and plain stored IDs both match.
        if (!desktops.Any(d => d.Id.ToString("N").Equals(slot.DesktopId.Replace("-", ""), StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("대상 데스크탑이 없어졌습니다. 자리 설정에서 다시 선택해 주세요.");
        }

        // Death is only confirmed when at least one PID was recorded and the probe reports Dead;
        // this flag lets ClearDeadSidecars delete leftover markers that have no owner PID of their
        // own.
        var deadProcessConfirmed = (slot.ShellPid > 0 || slot.ToolPid > 0)
            && TerminalSlotStore.ProbeProcess(slot) == SlotProcessEvidence.Dead;
        TerminalSlotLaunchReceipt.ClearProvenDead(slot, deadProcessConfirmed);
        await Task.Run(() => ClearDeadSidecars(slot.Id, null, deadProcessConfirmed), token);
        // Drops the cached window identity so later lookups cannot resolve to a window from an
        // earlier launch.
        TerminalIdentityCache.Forget(slot.Id);
        // Last cancellation check before side effects: after this the tab marker is created and
        // Windows Terminal is started.
        token.ThrowIfCancellationRequested();

        _tabs.CreateTab(slot.RepoKey, slot.Id);
        // The suffix is a hyphen plus the first six hex digits of the desktop GUID; for desktop
        // 3f2a91c0-… and group "main" the group becomes "main-3f2a91", while "main-3f2a91" is kept
        // as is, giving each desktop its own named window.
        var suffix = "-" + Guid.Parse(slot.DesktopId).ToString("N")[..6];
        var group = slot.WindowGroup.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? slot.WindowGroup : slot.WindowGroup + suffix;
        _before = Win32Api.EnumWtWindows().ToHashSet();
        // Other slots' groups are normalised the same way, so slots on this desktop that share a
        // group count as reuse candidates only if their cached window handle is still among the
        // open windows.
        _mayReuseWindow = _slots.Current.Where(s => s.Id != slot.Id
                && s.DesktopId.Replace("-", "").Equals(slot.DesktopId.Replace("-", ""), StringComparison.OrdinalIgnoreCase))
            .Where(s => (s.WindowGroup.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? s.WindowGroup : s.WindowGroup + suffix)
                .Equals(group, StringComparison.OrdinalIgnoreCase))
            .Any(s => TerminalIdentityCache.Lookup(s.Id, "") is { } cached && _before.Contains(cached.Hwnd));
        // When a shared window may be reused the instance names the slot's desktop; otherwise it
        // names the current desktop, and ConfirmMarkerDesktop later rewrites the marker's
        // instanceId to the target desktop.
        var instance = "terminal-slot:" + (_mayReuseWindow ? Guid.Parse(slot.DesktopId) : _desktops.GetCurrentDesktopId()).ToString("N");
        var command = BuildCommand(slot, instance, options);
        // PowerShell's -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode
        // produces.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        var info = new ProcessStartInfo("wt.exe") { UseShellExecute = true };
        // Each argument is added separately so paths and titles with spaces stay whole; semicolons
        // are removed from the title because Windows Terminal treats ';' as a separator between
        // its subcommands.
        foreach (var arg in new[] { "--window", group, "new-tab", "--title", slot.Name.Replace(';', ' '),
            "--startingDirectory", directory, "--", "powershell.exe", "-NoProfile", "-NoExit", "-EncodedCommand", encoded })
            info.ArgumentList.Add(arg);
        UserActivityService.MarkDesktopAction("terminal_slot_create");
        // The launch receipt is written before Windows Terminal starts.
        TerminalSlotLaunchReceipt.Write(slot);
    // The process handle is disposed at once; this call only starts wt.exe and does not wait for
    // it.
    using var process = Process.Start(info) ?? throw new IOException("Windows Terminal을 시작하지 못했습니다.");
    }

    /// <summary>
    /// Polls every 150 ms for a running session with this slot's tab ID seen at or after the start
    /// request, then puts its window on the target desktop; returns null on success or a message
    /// when the tab is open but its window could not be placed.
    /// </summary>
    public async Task<string?> AwaitConnectionAsync(TerminalSlot slot, AllTerminalStore source, CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var live = source.Current.FirstOrDefault(s => s.TabId == slot.Id && s.IsRunning
                && s.LastSeenUtc >= slot.StartRequestedUtc);
            if (live is null)
            {
                await Task.Delay(150, token);
                continue;
            }

            // The handle is reported as hex text, e.g. "0x1A2B" parses to 6699; a failed parse
            // leaves 0, which becomes IntPtr.Zero and skips the direct desktop lookup.
            long.TryParse(live.WtHwndHex.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var hex);
            var hwnd = new IntPtr(hex);
            var target = Guid.Parse(slot.DesktopId);
            // Placement counts as done if the window's desktop is the target, or if the user is on
            // the target desktop and the window is visible there.
            if ((hwnd != IntPtr.Zero ? _desktops.GetWindowDesktopId(hwnd) : Guid.Empty) == target
                || (_desktops.GetCurrentDesktopId() == target && _desktops.IsWindowOnCurrentDesktop(hwnd)))
            {
                ConfirmMarkerDesktop(slot, live, target);
                return null;
            }

            // With a possibly shared window, nothing is moved, because moving it would also move
            // other slots' tabs.
            if (_mayReuseWindow) return "탭은 열렸지만 기존 창 묶음의 데스크탑을 확인하지 못했습니다. 기존 창은 이동하지 않았습니다.";
            // Without a unique window match, or when the matched window belongs to a different wt
            // process than the session reports, the loop retries after 300 ms.
            var proof = await ProbeUniqueWindowAsync(slot, source, token);
            if (proof is null || (live.WtPid > 0 && proof.Pid != live.WtPid))
            {
                await Task.Delay(300, token);
                continue;
            }

            hwnd = new IntPtr(proof.Hwnd);
            // A cloaked window is taken to be on another desktop, so verification stops instead of
            // moving it.
            if (!TerminalSlotActivation.IsUncloaked(hwnd)) return "창이 다른 데스크탑으로 이동해 생성 확인을 중단했습니다.";
            // A window that existed before launch is never moved, since it may hold other tabs.
            if (_before.Contains(hwnd)) return "기존 창의 대상 데스크탑을 확인하지 못해 이동하지 않았습니다. 탭은 열려 있습니다.";
            // Tries the direct move first and falls back to the helper only when it fails.
            if (!_desktops.TryMoveWindowToDesktop(hwnd, target))
            {
                var moved = await TerminalDesktopMoveHelper.MoveAsync(hwnd, proof.Pid, target, token);
                if (!moved.Moved) return "새 창을 대상 데스크탑으로 옮기지 못했습니다: " + moved.Reason + " 탭은 열려 있습니다.";
            }

            ConfirmMarkerDesktop(slot, live, target);
            // Remembers the confirmed handle and title so later lookups for this slot resolve
            // straight to this window.
            TerminalIdentityCache.Remember(slot.Id, live.BaseTitle, hwnd, target.ToString("N"), proof.Title, "title");
            return null;
        }
    }

    /// <summary>
    /// A new conversation is acknowledged without checks; resume and handoff poll every 1.5 s until
    /// the running agent, its folder and the recorded process identity all match the request.
    /// </summary>
    public async Task<TerminalSlotLaunchVerification> VerifySessionAsync(TerminalSlot slot, AllTerminalStore source,
        TerminalSlotStartOptions options, CancellationToken token)
    {
        if (options.Mode == TerminalSlotStartMode.NewConversation)
        {
            TerminalSlotLaunchReceipt.Acknowledge(slot);
            return new();
        }

        while (true)
        {
            token.ThrowIfCancellationRequested();
            var live = source.Current.FirstOrDefault(s => s.TabId == slot.Id && s.IsRunning && s.IxronexOwned
                && s.ClaudePid > 0 && s.PsPid > 0 && s.LastSeenUtc >= slot.StartRequestedUtc);
            if (live is null)
            {
                await Task.Delay(1500, token);
                continue;
            }

            var runningAgents = await Task.Run(() => SessionCloseout.ListRunningAgents(5000, true), token);
            // The agent is matched by the tool PID of the live session; SingleOrDefault throws if
            // more than one agent reports that PID.
            var agent = runningAgents.SingleOrDefault(a => a.Pid == live.ClaudePid);
            if (agent is null)
            {
                await Task.Delay(1500, token);
                continue;
            }

            // A different session ID is a final failure, not a retry, because the wrong
            // conversation has already opened.
            if (!string.Equals(agent.SessionId, options.SessionId, StringComparison.OrdinalIgnoreCase))
            {
                return new("실제로 열린 대화 ID가 요청과 다릅니다. 복원 성공으로 처리하지 않았습니다.");
            }

            // The expected folder is built from the slot and its repo path; a missing repo path
            // throws IOException here, outside the retry block, so it ends verification.
            var expectedCwd = TerminalSlotProjection.PathKey(TerminalSlotLauncher.ResolveDirectory(
                slot, _slots.ResolveRepoPath(slot) ?? throw new IOException("레포 경로가 없어졌습니다.")));
            if (!expectedCwd.Equals(TerminalSlotProjection.PathKey(agent.Cwd), StringComparison.OrdinalIgnoreCase))
            {
                return new("실제 Claude 작업 폴더가 요청과 다릅니다.");
            }

            try
            {
                // The .process file must name this slot and both live PIDs, with recorded start
                // times within 100 ms of the real processes and a shell started no earlier than
                // the request, which rules out a reused PID standing in for the new processes.
                var identity = TerminalMonitorService.ParseProcessIdentity(File.ReadAllText(Path.Combine(
                    IxronexTabService.TabsDir, slot.Id + ".process")));
                using var shell = Process.GetProcessById(live.PsPid);
                using var tool = Process.GetProcessById(live.ClaudePid);
                if (identity is null || identity.TerminalId != slot.Id || identity.ShellPid != live.PsPid
                    || identity.ToolPid != live.ClaudePid || identity.ShellStartedAt is null || identity.ToolStartedAt is null
                    || Math.Abs((identity.ShellStartedAt.Value.ToUniversalTime() - shell.StartTime.ToUniversalTime()).TotalMilliseconds) >= 100
                    || Math.Abs((identity.ToolStartedAt.Value.ToUniversalTime() - tool.StartTime.ToUniversalTime()).TotalMilliseconds) >= 100
                    || !(shell.StartTime.ToUniversalTime() >= slot.StartRequestedUtc)
                    || shell.HasExited || tool.HasExited)
                {
                    await Task.Delay(1500, token);
                    continue;
                }
            }
            catch (IOException)
            {
                // A missing or unreadable .process file surfaces as IOException
                // (FileNotFoundException derives from it), so verification waits and tries again.
                await Task.Delay(1500, token);
                continue;
            }

            TerminalSlotLaunchReceipt.Acknowledge(slot);
            return new(null, agent.SessionId);
        }
    }

    /// <summary>
    /// Rewrites instanceId in the tab's .json marker to the target desktop, but only after
    /// confirming that the marker still belongs to the live shell process.
    /// </summary>
    private static void ConfirmMarkerDesktop(TerminalSlot slot, TerminalSession live, Guid target)
    {
        var path = Path.Combine(IxronexTabService.TabsDir, slot.Id + ".json");
        var node = JsonNode.Parse(File.ReadAllText(path))?.AsObject()
            ?? throw new InvalidDataException("생성된 표식을 읽지 못했습니다.");
        // A missing psPid yields null, which never equals a positive PID, so a marker without it
        // is rejected.
        if (live.PsPid <= 0 || node["psPid"]?.GetValue<int>() != live.PsPid)
        {
            throw new InvalidDataException("생성된 표식의 프로세스 신원이 바뀌었습니다.");
        }
        node["instanceId"] = "terminal-slot:" + target.ToString("N");
        // Writes to a uniquely named temporary file and swaps it in with File.Replace, so readers
        // see either the old or the new marker in full; the finally block removes the temporary
        // file if the swap did not consume it.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tmp, node.ToJsonString());
            File.Replace(tmp, path, null);
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>
    /// Finds the single terminal window for this slot by title, first asking the tab directly with
    /// a 1200 ms limit and falling back to the .title file, then matching that title against the
    /// window candidates listed by a helper process.
    /// </summary>
    private static async Task<TerminalActivationCandidate?> ProbeUniqueWindowAsync(TerminalSlot slot,
        AllTerminalStore source, CancellationToken token)
    {
        var response = await IxronexTabService.SendToTabAsync(slot.Id, "title", 1200).WaitAsync(token);
        var title = response?.Ok == true ? response.Title ?? "" : "";
        if (string.IsNullOrWhiteSpace(title))
        {
            var path = Path.Combine(IxronexTabService.TabsDir, slot.Id + ".title");
            if (!File.Exists(path)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // The saved title is used only if it names this slot and was captured at or after the
            // start request, so an older title is ignored.
            if (!root.TryGetProperty("terminalId", out var terminalId) || terminalId.GetString() != slot.Id
                || !root.TryGetProperty("at", out var at)
                || !DateTimeOffset.TryParse(at.GetString(), out var capturedAt)
                || capturedAt.UtcDateTime < slot.StartRequestedUtc)
            {
                return null;
            }
            title = root.TryGetProperty("title", out var titleProperty) ? titleProperty.GetString() ?? "" : "";
        }
        // If another running session has the same base title, a match by title would be ambiguous,
        // so no window is returned.
        if (string.IsNullOrWhiteSpace(title) || source.Current.Any(s => s.IsRunning && s.TabId != slot.Id
                && TerminalMonitorService.GetBaseTitle(s.BaseTitle) == TerminalMonitorService.GetBaseTitle(title)))
        {
            return null;
        }

        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Ixronex.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        info.ArgumentList.Add("--terminal-activation-helper");
        using var process = Process.Start(info) ?? throw new IOException("창 신원 도우미를 시작하지 못했습니다.");
        try
        {
            // Both output streams are read before input is written and before waiting, so the
            // helper cannot stall on a full pipe.
            var output = process.StandardOutput.ReadToEndAsync(token);
            var errors = process.StandardError.ReadToEndAsync(token);
            await process.StandardInput.WriteLineAsync("{\"InputTick\":0}");
            // Closing standard input tells the helper that its single request line is complete.
            process.StandardInput.Close();
            await process.WaitForExitAsync(token);
            if (process.ExitCode != 0)
            {
                await errors;
                return null;
            }
            var candidates = JsonSerializer.Deserialize<List<TerminalActivationCandidate>>(await output) ?? [];
            return TerminalSlotActivation.Match(candidates, title, "", "", 0L);
        }
        finally
        {
            // Kills the helper and its child processes if it is still running, for example after
            // cancellation.
            if (!process.HasExited) process.Kill(true);
        }
    }

    /// <summary>
    /// Validates the slot and options, stamps the request time in round-trip "O" format, and builds
    /// the PowerShell script for the slot's tool kind.
    /// </summary>
    public static string BuildCommand(TerminalSlot slot, string instance, TerminalSlotStartOptions? options = null)
    {
        options ??= new(TerminalSlotStartMode.NewConversation);
        // Enum.IsDefined rejects integers cast to the mode enum that match no named value.
        if (!Enum.IsDefined(options.Mode)) throw new ArgumentException("실행 방식을 확인해 주세요.");
        if (!TerminalSlotStore.IsValidId(slot.Id)) throw new ArgumentException("잘못된 자리 ID입니다.");
        // Resume and handoff need a Claude slot and a session ID that parses as a GUID.
        if (options.Mode != TerminalSlotStartMode.NewConversation
            && (slot.Kind != TerminalSlotKind.Claude || !Guid.TryParse(options.SessionId, out _)))
        {
            throw new InvalidOperationException("정확한 Claude 대화 ID가 필요합니다.");
        }
        var requested = DateTime.UtcNow.ToString("O");
        // For Claude, the optional "-n" name pair and the prompt, flattened to one line, are
        // joined with commas into a PowerShell argument list with empty entries dropped; the
        // session ID goes into the resume or the handoff parameter according to the mode.
        return slot.Kind switch
        {
            TerminalSlotKind.Claude => IxronexTabService.BuildScript(slot.Id, slot.RepoKey, instance, requested, false,
                string.Join(",", new[] { slot.HasCustomName ? "'-n'," + SessionRestore.PsLiteral(QuoteArgument(slot.Name)) : "",
                    string.IsNullOrWhiteSpace(options.Prompt) ? "" : SessionRestore.PsLiteral(QuoteArgument(SessionCloseout.OneLine(options.Prompt))) }
                    .Where(s => s.Length > 0)), options.Mode == TerminalSlotStartMode.Resume ? options.SessionId : null, options.Mode == TerminalSlotStartMode.Handoff ? options.SessionId : null),
            TerminalSlotKind.ClaudeRc => IxronexTabService.BuildRemoteControlScript(slot.Id, slot.RepoKey, instance,
                requested, slot.Name),
            TerminalSlotKind.Codex or TerminalSlotKind.CellDev =>
                IxronexTabService.BuildScriptInit(slot.Id, slot.RepoKey, instance, requested) + "[Console]::Title=" + SessionRestore.PsLiteral(slot.Name) + ";\n" + (slot.Kind == TerminalSlotKind.Codex
                    ? "codex -c \"tui.terminal_title=['spinner','thread']\" --sandbox danger-full-access --ask-for-approval never"
                    : "if (-not $env:CELLDEV_MODEL) { $env:CELLDEV_MODEL = 'haiku' }; cdv"),
            _ => throw new InvalidOperationException("도구 종류를 확인해 주세요."),
        };
    }

    /// <summary>
    /// Quotes text by Windows command-line parsing rules: backslashes are doubled only before a
    /// quote or the closing quote, and each quote is escaped; for example a\"b gives "a\\\"b" and
    /// c:\dir\ gives "c:\dir\\".
    /// </summary>
    public static string QuoteArgument(string value)
    {
        var sb = new StringBuilder("\"");
        var slashes = 0;
        foreach (var ch in value)
        {
            if (ch == '\\') { slashes++; continue; }
            sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes).Append(ch);
            slashes = 0;
        }
        return sb.Append('\\', slashes * 2).Append('"').ToString();
    }

    /// <summary>Deletes only sidecars whose recorded owner is gone.</summary>
    public static void ClearDeadSidecars(string id, string? directory = null, bool processDeathVerified = false)
    {
        // Markers with a recorded owner are checked for a live process; if none is alive, or death
        // was verified elsewhere, all of the slot's marker files are deleted.
        if (!TerminalSlotStore.IsValidId(id)) throw new ArgumentException("잘못된 자리 ID입니다.");

        var activeDirectory = directory ?? IxronexTabService.TabsDir;
        var ownerExists = false;
        // The .json marker names its owner in psPid and the .process marker in shellPid; a missing
        // or non-positive owner throws rather than being treated as dead.
        foreach (var extension in new[] { ".json", ".process" })
        {
            var path = Path.Combine(activeDirectory, id + extension);
            if (!File.Exists(path)) continue;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            var ownerName = extension == ".json" ? "psPid" : "shellPid";
            if (!root.TryGetProperty(ownerName, out var ownerElement)
                || !ownerElement.TryGetInt32(out var ownerPid)
                || ownerPid <= 0)
            {
                throw new InvalidDataException("기존 표식의 소유 프로세스를 확인하지 못했습니다.");
            }

            // A marker without terminalId is accepted, but one naming a different slot throws.
            if (root.TryGetProperty("terminalId", out var markerId)
                && !string.Equals(markerId.GetString(), id, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("표식의 자리 ID가 일치하지 않습니다.");
            }

            ownerExists = true;
            // Any recorded PID that is still running blocks the launch; GetProcessById throws
            // ArgumentException when no such process exists, and that case counts as dead.
            foreach (var field in new[] { "psPid", "shellPid", "toolPid" })
            {
                if (!root.TryGetProperty(field, out var pidElement)
                    || !pidElement.TryGetInt32(out var pid)
                    || pid <= 0)
                {
                    continue;
                }
                try
                {
                    using var process = Process.GetProcessById(pid);
                    if (!process.HasExited)
                    {
                        throw new InvalidOperationException("같은 자리 ID의 프로세스가 살아 있어 새 탭을 생성하지 않습니다.");
                    }
                }
                catch (ArgumentException) { }
            }
        }

        // The .pid marker holds a plain integer; non-numeric text throws, and zero or a negative
        // value is ignored and does not count as an owner.
        var pidPath = Path.Combine(activeDirectory, id + ".pid");
        if (File.Exists(pidPath))
        {
            if (!int.TryParse(File.ReadAllText(pidPath).Trim(), out var pid))
            {
                throw new InvalidDataException("PID 표식을 확인하지 못했습니다.");
            }
            if (pid > 0)
            {
                ownerExists = true;
                try
                {
                    using var process = Process.GetProcessById(pid);
                    if (!process.HasExited) throw new InvalidOperationException("같은 자리의 도구 프로세스가 살아 있습니다.");
                }
                catch (ArgumentException) { }
            }
        }
        var remaining = new[] { ".session", ".title", ".asking", ".pid", ".gen", ".resume", ".debug" }
            .Any(suffix => File.Exists(Path.Combine(activeDirectory, id + suffix)));
        // Leftover markers with no recorded owner are deleted only when StartAsync has separately
        // confirmed that the slot's processes are dead.
        if (!ownerExists && !processDeathVerified && remaining)
        {
            throw new InvalidDataException("남은 표식의 프로세스 종료 여부를 확인하지 못했습니다.");
        }

        // Reached only when no recorded process is alive, so deleting every marker cannot strand a
        // running tab.
        foreach (var suffix in new[] { ".json", ".process", ".session", ".title", ".asking", ".pid", ".gen", ".resume", ".debug" })
        {
            var path = Path.Combine(activeDirectory, id + suffix);
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
