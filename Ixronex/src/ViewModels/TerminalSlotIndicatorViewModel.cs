/*
 * Turns a terminal session, optionally paired with a saved slot, into the display values of one
 * slot indicator: name, kind, state code and label, glyph, colours, accessible name and tooltip.
 * Most values are computed on read from Session and Slot. Update swaps both in, recomputes the
 * current-desktop flag, margin and tooltip, then raises one change notice with a null name so
 * bound views re-read every property. The state code drives Glyph and the three brushes, which
 * share a static cache of frozen brushes keyed by colour string.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels
{
    public sealed class TerminalSlotIndicatorViewModel : TerminalSlotsObservable
    {
        public TerminalSession Session      { get; private set; }
        public TerminalSlot?   Slot         { get; private set; }
        /// <summary>
        /// With no slot, liveness depends on the session alone.
        /// </summary>
        public bool IsLive => Session.IsRunning && Slot?.State != TerminalSlotState.Stopped;
        public string Id => Session.TabId;
        /// <summary>
        /// Prefers the slot name, then a non-blank base title, then the tab id.
        /// </summary>
        public string Name => Slot?.Name
            ?? (!string.IsNullOrWhiteSpace(Session.BaseTitle) ? Session.BaseTitle : Session.TabId);
        /// <summary>
        /// With a slot, kind comes from its enum; otherwise from the session's kind string, where
        /// "agent" is settled by searching the name and any other string becomes Claude RC or
        /// Claude by name prefix.
        /// </summary>
        public string KindLabel => Slot is not null ? Slot.Kind switch
        {
            TerminalSlotKind.Claude   => "Claude",
            TerminalSlotKind.ClaudeRc => "Claude RC",
            TerminalSlotKind.Codex    => "Codex",
            TerminalSlotKind.CellDev  => "CellDev",
            _                         => "종류 미확인",
        } : Session.Kind switch
        {
            "rc" or "claude-rc" => "Claude RC",
            "codex"             => "Codex",
            "celldev"           => "CellDev",
            "agent"             => Name.Contains("Codex", StringComparison.OrdinalIgnoreCase)
                                   ? "Codex"
                                   : Name.Contains("CellDev", StringComparison.OrdinalIgnoreCase)
                                     ? "CellDev" : "Codex / CellDev (종류 확인 전)",
            _                   => Name.StartsWith("Claude RC", StringComparison.OrdinalIgnoreCase)
                                   ? "Claude RC" : "Claude",
        };
        /// <summary>
        /// A pending close or launch reads as starting; else a failed slot with a set start mode
        /// fails; else an idle slotted session shows its slot state; else background shell, else
        /// activity.
        /// </summary>
        public string State => Slot?.CloseOperationId != null || Slot?.LaunchAttemptId != null
            ? "starting"
            : Slot is { State: TerminalSlotState.Failed } && Slot.StartMode != default ? "failed"
            : !IsLive && Slot is not null
                ? Slot.State switch { TerminalSlotState.Empty or TerminalSlotState.Stopped => "empty", TerminalSlotState.Interrupted => "interrupted",
                      TerminalSlotState.Starting => "starting", TerminalSlotState.Failed => "failed",
                      TerminalSlotState.Orphaned => "orphaned", _ => "missing" }
            : Session.HasBackgroundShell ? "shell"
            : Session.Activity switch { ClaudeActivity.Working or ClaudeActivity.Compacting => "working",
              ClaudeActivity.Done => "done", ClaudeActivity.Asking => "asking", _ => "idle" };
        /// <summary>
        /// Follows the same order of checks as State, with a pending close first and its detail
        /// appended.
        /// </summary>
        public string StateLabel => Slot?.CloseOperationId != null ? "마감 중 · " + Slot.CloseDetail
            : Slot?.LaunchAttemptId != null ? (Slot.StartMode == TerminalSlotStartMode.Resume ? "기존 대화 연결 확인 중"
                : Slot.StartMode == TerminalSlotStartMode.Handoff ? "인계 문서로 새 대화 시작 중" : "시작 중")
            : Slot is { State: TerminalSlotState.Failed } && Slot.StartMode != default ? "복원 실패 · 열린 터미널 확인 필요"
            : IsLive || Slot is null ? Session.HasBackgroundShell ? "백그라운드 셸 실행 중" : Session.Activity switch
        {
            ClaudeActivity.Working    => "작업 중",
            ClaudeActivity.Compacting => "컨텍스트 정리 중",
            ClaudeActivity.Done       => "작업 완료",
            ClaudeActivity.Asking     => "응답 대기",
            _                         => "대기 / 관측 상태 확인 전",
        }
        : Slot.State switch
        {
            TerminalSlotState.Empty => "빈 자리",
            TerminalSlotState.Stopped => "정상 종료",
            TerminalSlotState.Interrupted => Slot.Interruption switch
            {
                TerminalSlotInterruption.Reboot => "재부팅 후 중단",
                TerminalSlotInterruption.Crash => "여러 터미널 동시 중단",
                _ => "탭·창 종료로 중단"
            },
            TerminalSlotState.Starting => "시작 중",
            TerminalSlotState.Failed => "시작 실패",
            TerminalSlotState.Orphaned => "창 없음",
            _ => "관측 유실 · 생존 확인 중"
        };
        /// <summary>
        /// The empty state shows no glyph, and codes not listed, such as working, done, asking and
        /// idle, show the box.
        /// </summary>
        public string Glyph    => State switch
        {
            "shell" => "≫",
            "empty" => "",
            "interrupted" => "·",
            "starting" => "…",
            "failed" => "!",
            "orphaned" or "missing" => "?",
            _ => "▣",
        };
        public bool IsCurrent   { get; private set; }
        public Thickness GroupMargin { get; private set; }
        public string Tooltip { get; private set; } = "";

        /// <summary>
        /// Static, so all indicators share one brush per colour string.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Brush> Brushes = new();
        /// <summary>
        /// Eight-digit strings are read by BrushConverter as alpha first, then red, green and blue;
        /// "Transparent" is a named colour.
        /// </summary>
        public Brush Fill    => BrushFor(State switch { "empty" or "interrupted" => "Transparent", "working" => "#38290A", "shell" => "#42400A", "done" => "#214ec9b0", "asking" => "#2Ece9178", _ => "#21262d" });
        public Brush Outline => BrushFor(State switch { "empty" => "#666666", "interrupted" => "#9A8768", "failed" => "#ce9178", "starting" => "#ffa500", "working" => "#80FFA500", "shell" => "#80FFF200", "done" => "#4D4ec9b0", "asking" => "#72ce9178", _ => "#30363d" });
        public Brush Ink     => BrushFor(State switch { "interrupted" => "#9A8768", "failed" => "#ce9178", "working" => "#ffa500", "shell" => "#fff200", "done" => "#4ec9b0", "asking" => "#ce9178", _ => "#545d68" });
        public string AccessibleName => $"{Name}, {KindLabel}, {StateLabel}, {Session.DesktopName}";
        /// <summary>
        /// Freezing lets the shared brush be used from any thread.
        /// </summary>
        private static Brush BrushFor(string hex) => Brushes.GetOrAdd(hex, color =>
        {
            Brush b = (Brush)new BrushConverter().ConvertFromString(color)!;
            b.Freeze();
            return b;
        });

        /// <summary>
        /// Slot stays null until Update supplies one.
        /// </summary>
        public TerminalSlotIndicatorViewModel(TerminalSession session) { Session = session; }

        public void Update(TerminalSession session, string desktop, bool groupStart, string repoPath, TerminalSlot? slot = null)
        {
            // Slot and Session are set first because IsLive, Name, KindLabel and StateLabel read
            // them below.
            Slot = slot;
            Session = session;
            // True only when live and both desktop strings parse to the same non-empty GUID; any
            // unparsable value gives false.
            IsCurrent = IsLive && Guid.TryParse(desktop, out var current) && current != Guid.Empty
                && Guid.TryParse(session.DesktopId, out var owner) && current == owner;
            // The first indicator of a group gets a 10-unit left gap.
            GroupMargin = new Thickness(groupStart ? 10 : 0, 0, 0, 0);
            string workDir = "미확인";
            // The working folder is resolved against the repo path; if resolving throws, the text
            // stays "미확인".
            if (slot is not null && !string.IsNullOrWhiteSpace(repoPath) && !string.IsNullOrWhiteSpace(slot.WorkingDirectoryRelative))
            { try { workDir = Path.GetFullPath(Path.Combine(repoPath, slot.WorkingDirectoryRelative)); } catch { } }
            // Built once from the values just set, so later changes inside the session object
            // reach the tooltip only on the next Update.
            Tooltip = $"{Name}\n{KindLabel} · {StateLabel}\n데스크탑: {session.DesktopName} ({session.DesktopId})\n"
                + $"레포 경로: {(string.IsNullOrEmpty(repoPath) ? "연결 확인 필요" : repoPath)}\n작업 폴더: {workDir}\n"
                + (slot?.Error is null ? "" : $"오류: {slot.Error}\n") + (slot?.HandoffPath is null ? "" : $"인계 문서: {slot.HandoffPath}\n")
                + (IsLive ? "클릭: 터미널로 이동" : State == "interrupted"
                    ? slot?.Kind == TerminalSlotKind.ClaudeRc ? "RC는 정확한 대화 재개 불가 · 우클릭에서 새 대화 선택 가능" : "클릭: 대화 복원 확인 · 우클릭: 새 대화 / 인계 문서 시작"
                    : "클릭: 저장한 설정으로 새 대화 열기");
            // A null name tells bindings that every property may have changed.
            Changed(null);
        }
    }
}
