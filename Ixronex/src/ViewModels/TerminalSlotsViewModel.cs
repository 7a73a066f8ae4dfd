/*
 * Keeps the Repos and OtherRepos collections in step with live terminal sessions and saved slots.
 * Events from the session store and the slot store are coalesced into one Background-priority
 * dispatcher callback, which re-reads the current sessions and calls Refresh. Catalog and desktop
 * updates call Refresh directly on the caller's thread. Refresh builds the repo projections,
 * filters them, updates cached row view models by key and merges them into the two collections in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

public sealed class TerminalSlotsViewModel : TerminalSlotsObservable, IDisposable
{
    private readonly AllTerminalStore _store;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Rows are cached by repo key so the same view model instance survives across refreshes.
    /// </summary>
    private readonly Dictionary<string, TerminalSlotRepoViewModel> _rows = new(StringComparer.OrdinalIgnoreCase);
    private readonly TerminalSlotStore? _slots;
    private IReadOnlyList<IxronexProject> _projects = [];
    private IxronexProject? _selected;
    private ImmutableArray<TerminalSession> _snapshot = ImmutableArray<TerminalSession>.Empty;
    /// <summary>
    /// Holds 1 while a dispatcher callback is queued and 0 otherwise.
    /// </summary>
    private int _pending;
    private volatile bool _disposed;
    private string _desktop = "";
    private IReadOnlyList<string> _desktopOrder = [];
    public ObservableCollection<TerminalSlotRepoViewModel> Repos { get; } = [];
    public ObservableCollection<TerminalSlotRepoViewModel> OtherRepos { get; } = [];
    public string? StorageError => _slots?.Error;
    public string OtherLabel => $"다른 레포 {OtherRepos.Count}개";
    public bool HasOtherRepos => OtherRepos.Count > 0;
    public bool IsEmpty => Repos.Count == 0 && OtherRepos.Count == 0;
    public TerminalSlotsViewModel(AllTerminalStore store, Dispatcher dispatcher, TerminalSlotStore? slots = null)
    {
        _store = store; _dispatcher = dispatcher; _slots = slots;
        if (slots is not null) { slots.Connect(store); slots.Changed += OnSlotChanges; }
        _store.SessionsChanged += OnSessions;
        _snapshot = store.Current;
    }
    public void UpdateCatalog(IReadOnlyList<IxronexProject> projects, IxronexProject? selected)
    {
        _projects = projects;
        _selected = selected;
        _slots?.UpdateCatalog(projects);
        Refresh();
    }
    public void UpdateDesktop(string desktop, IReadOnlyList<string> order)
    {
        // An unchanged desktop and an unchanged order skip the refresh.
        if (_desktop == desktop && _desktopOrder.SequenceEqual(order)) return;
        _desktop = desktop;
        _desktopOrder = order;
        Refresh();
    }
    /// <summary>
    /// The event payload is ignored; the callback re-reads _store.Current anyway.
    /// </summary>
    private void OnSlotChanges() => OnSessions(ImmutableArray<TerminalSession>.Empty);
    private void OnSessions(ImmutableArray<TerminalSession> _)
    {
        // Exchange returns the old value, so only the first event since the last callback queues
        // work and later ones are absorbed.
        if (_disposed || _dispatcher.HasShutdownStarted || Interlocked.Exchange(ref _pending, 1) != 0) return;
        _dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is reset before the refresh, so an event that arrives during Refresh queues
            // another pass instead of being dropped.
            Interlocked.Exchange(ref _pending, 0);
            if (_disposed) return;
            _snapshot = _store.Current;
            Refresh();
        }), DispatcherPriority.Background);
    }
    private void Refresh()
    {
        var detached = _slots?.DetachedIds;
        var rows = TerminalSlotProjection.Build(_projects, _selected,
            _snapshot.Where(s => detached?.Contains(s.TabId) != true),
            _slots?.Current)
            .Where(repo => repo.Terminals.Any(t =>
                repo.Slots.FirstOrDefault(s => s.Id.Equals(t.TabId, StringComparison.OrdinalIgnoreCase))?.State is not TerminalSlotState.Stopped))
            .ToArray();
        foreach (var repo in rows)
        {
            if (!_rows.TryGetValue(repo.Key, out var row)) _rows[repo.Key] = row = new TerminalSlotRepoViewModel(repo.Key);
            row.Update(repo, _desktop, _desktopOrder, _slots?.CanWrite ?? false);
        }
        Merge(Repos, rows.Where(r => !r.IsOther).Select(r => _rows[r.Key]).ToArray());
        Merge(OtherRepos, rows.Where(r => r.IsOther).Select(r => _rows[r.Key]).ToArray());
        // Cache entries for repos no longer shown are pruned so a returning repo gets a fresh row.
        foreach (var removed in _rows.Keys.Except(rows.Select(r => r.Key), StringComparer.OrdinalIgnoreCase).ToArray()) _rows.Remove(removed);
        Changed(null);
    }
    private static void Merge<T>(ObservableCollection<T> target, IReadOnlyList<T> desired)
    {
        // Stale items are removed first; each desired item is then inserted or moved to index i,
        // so retained instances move rather than being recreated.
        foreach (var old in target.Where(t => !desired.Contains(t)).ToArray()) target.Remove(old);
        for (int i = 0; i < desired.Count; i++)
        {
            int from = target.IndexOf(desired[i]);
            if (from < 0) target.Insert(i, desired[i]); else if (from != i) target.Move(from, i);
        }
    }
    public void Dispose()
    {
        // The flag is set first so an already queued callback returns early.
        _disposed = true;
        _store.SessionsChanged -= OnSessions;
        if (_slots is not null) _slots.Changed -= OnSlotChanges;
    }
}
