/*
 * Builds one repository row of the terminal-slots view from a repo projection. Update copies the
 * display fields and derives the close-progress and interrupted-session notices from the saved
 * slots. It then reconciles the observable Terminals collection in place. Live sessions and saved
 * slots are joined by case-insensitive id: indicators whose id is gone are removed, missing ones
 * are added, and saved-only ids get a placeholder session marked Completed. The list is then
 * reordered by desktop order and slot order, each indicator is refreshed, and Changed(null) is
 * raised last.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Ixronex.ViewModels;

public sealed class TerminalSlotRepoViewModel : TerminalSlotsObservable
{
    public string Key { get; }
    public string Name { get; private set; } = "";
    public string Tooltip { get; private set; } = "";
    public string Project { get; private set; } = "";
    public string Path { get; private set; } = "";
    public bool CanCreate { get; private set; }
    public string CloseProgress { get; private set; } = "";
    public bool HasCloseProgress => CloseProgress.Length > 0;
    public string InterruptedNotice { get; private set; } = "";
    public bool HasInterruptedNotice => InterruptedNotice.Length > 0;
    public ObservableCollection<TerminalSlotIndicatorViewModel> Terminals { get; } = [];
    public TerminalSlotRepoViewModel(string key) => Key = key;
    public void Update(Services.TerminalRepoProjection repo, string desktop, System.Collections.Generic.IReadOnlyList<string> desktopOrder, bool writable = false)
    {
        Name = repo.Name;
        Project = repo.Project;
        Path = repo.Path;
        // Creating a terminal needs a writable store, an unambiguous repo and a non-empty path;
        // writable defaults to false, so callers that omit it never allow creation.
        CanCreate = writable && !repo.IsAmbiguous && !string.IsNullOrEmpty(repo.Path);
        Tooltip = repo.IsAmbiguous ? "레포 연결을 확인해 주세요." : $"{repo.Project}\n{repo.Path}";
        // The latest close batch is the greatest LastCloseId under ordinal comparison, so "a2"
        // beats "a10". It is null when no slot has one.
        var latestClose = repo.Slots.Where(s => s.LastCloseId is not null).Select(s => s.LastCloseId).OrderBy(s => s, StringComparer.Ordinal).LastOrDefault();
        // ToDictionary throws if two ids differ only by letter case, here and for the saved slots
        // below.
        var live = repo.Terminals.ToDictionary(t => t.TabId, StringComparer.OrdinalIgnoreCase);
        var saved = repo.Slots.ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
        var interrupted = saved.Values.Where(s => s.State == Models.TerminalSlotState.Interrupted).ToArray();
        // The notice shows only if some interrupted slot failed to close or restart, but the count
        // covers every interrupted slot: three interrupted with one CloseFailed gives 3.
        InterruptedNotice = interrupted.Any(s => s.Interruption is Models.TerminalSlotInterruption.CloseFailed or Models.TerminalSlotInterruption.RestartFailed) ? $"중단된 세션 {interrupted.Length}개 · 모두 이어가기" : "";
        var closing = saved.Values.Where(s => s.LastCloseId == latestClose && latestClose is not null).ToArray();
        CloseProgress = closing.Length == 0 ? "" : $"문서화 {closing.Count(s => s.CloseDocumented)}/{closing.Length} · 종료 {closing.Count(s => s.ClosePhase == Models.TerminalSlotClosePhase.Done)}/{closing.Length}";
        // The union of live and saved ids decides which indicators exist.
        var ids = live.Keys.Concat(saved.Keys).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var gone in Terminals.Where(t => !ids.Contains(t.Id)).ToArray()) Terminals.Remove(gone);
        // This order only affects where new indicators are appended; the final order is set below.
        // Saved-only ids have a null FirstSeenUtc, which sorts first.
        foreach (var id in ids.OrderBy(id => saved.GetValueOrDefault(id)?.Order ?? int.MaxValue)
                 .ThenBy(id => live.GetValueOrDefault(id)?.FirstSeenUtc)
                 .ThenBy(id => id))
        {
            if (Terminals.Any(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase))) continue;
            // An id not in live came from saved, so saved[id] exists here.
            var value = live.GetValueOrDefault(id) ?? new Models.TerminalSession
            {
                TabId = id,
                Repo = repo.Name,
                BaseTitle = saved[id].Name,
                DesktopId = saved[id].DesktopId,
                DesktopName = "저장된 데스크탑",
                Lifecycle = Models.TerminalLifecycle.Completed
            };
            Terminals.Add(new TerminalSlotIndicatorViewModel(value));
        }
        // The current positions are the fallback sort key for terminals that have no saved slot.
        var order = Terminals.Select((t, i) => (t.Id, i)).ToDictionary(t => t.Id, t => t.i, StringComparer.OrdinalIgnoreCase);
        // Terminals are sorted first by where their desktop sits in desktopOrder, with unknown
        // desktops last, then by saved Order or current position.
        var views = Terminals.OrderBy(t => (desktopOrder.ToList().FindIndex(d => SameDesktop(d, live.TryGetValue(t.Id, out var s) ? s.DesktopId : saved[t.Id].DesktopId)) is >= 0 and var i) ? i : int.MaxValue)
            .ThenBy(t => saved.GetValueOrDefault(t.Id)?.Order ?? order[t.Id]).ToArray();
        string lastDesktop = "";
        for (int i = 0; i < views.Length; i++)
        {
            // Items before i are already in place, so from is never below i.
            var v = views[i]; int from = Terminals.IndexOf(v); if (from != i) Terminals.Move(from, i);
            var session = live.GetValueOrDefault(v.Id) ?? new Models.TerminalSession
            {
                TabId = v.Id, Repo = repo.Name, BaseTitle = saved[v.Id].Name, DesktopId = saved[v.Id].DesktopId,
                DesktopName = "저장된 데스크탑", Lifecycle = Models.TerminalLifecycle.Completed
            };
            // The third argument is true where the desktop changes from the previous indicator,
            // marking a group boundary; the first indicator never gets it.
            v.Update(session, desktop, i > 0 && !SameDesktop(lastDesktop, session.DesktopId), repo.Path, saved.GetValueOrDefault(v.Id));
            lastDesktop = session.DesktopId;
        }
        Changed(null);
    }
    /// <summary>
    /// Ids that parse as GUIDs match regardless of case or braces; any other pair needs exact
    /// ordinal equality.
    /// </summary>
    private static bool SameDesktop(string a, string b) =>
        Guid.TryParse(a, out var ga) && Guid.TryParse(b, out var gb) ? ga == gb : a == b;
}
