/*
 * Shares one DragSnapService engine among any number of contexts keyed by owner window handle. The
 * engine starts on the first registration and is disposed when the last registration is released.
 * The engine is handed the coordinator's own private callbacks. TryActivateContext picks the
 * context whose owner shares the target window's virtual desktop. If no owner shares it, it falls
 * back to the only owner on the current desktop. Grid reads, grid updates and snap notifications
 * are then forwarded to that active context, and each Registration token unregisters its owner at
 * most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ixronex.Helpers;
using Ixronex.Models;

namespace Ixronex.Services.DragSnap;

/// <summary>
/// Bundles one owner window with the callbacks used while its context is active; OwnerHwnd is also
/// the registration key.
/// </summary>
public sealed record DragSnapContext(
    IntPtr OwnerHwnd,
    Func<List<MonitorGridState>> GridProvider,
    Action<int, MonitorGridState> GridUpdated,
    Action<IntPtr, CellSpan> WindowSnapped);

/// <summary>
/// Coordinates the single Windows mouse hook with the Ixronex instance that owns the
/// currently foreground virtual-desktop workspace. The engine is stateless about UI:
/// each context supplies the current grid and receives persistence/highlight callbacks.
/// </summary>
public sealed class DragSnapCoordinator : IDisposable
{
    private readonly WindowArrangerService _arranger;
    private readonly VirtualDesktopService _virtualDesktops;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by owner handle, so registering the same handle again replaces the earlier context
    /// instead of adding another.
    /// </summary>
    private readonly Dictionary<IntPtr, DragSnapContext> _contexts = [];
    private DragSnapService? _engine;
    /// <summary>
    /// Set only by TryActivateContext and cleared on ambiguity, on unregistering that owner, or on
    /// disposal. While it is null, the forwarding callbacks return an empty grid list or do
    /// nothing.
    /// </summary>
    private DragSnapContext? _activeContext;
    private bool _disposed;

    public DragSnapCoordinator(
        WindowArrangerService arranger,
        VirtualDesktopService virtualDesktops)
    {
        _arranger = arranger;
        _virtualDesktops = virtualDesktops;
    }

    public bool IsDragActive => _engine?.IsDragActive ?? false;

    public IDisposable Register(DragSnapContext context)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (context.OwnerHwnd == IntPtr.Zero)
            throw new ArgumentException("Owner HWND must be initialized.", nameof(context));

        lock (_gate)
        {
            _contexts[context.OwnerHwnd] = context;
            // Only the first context creates the engine; later registrations reuse the running
            // one, which is why the log reports a single hook.
            EnsureEngineStarted();
            LogService.Log("DragSnap",
                $"context registered owner=0x{context.OwnerHwnd:X} contexts={_contexts.Count} hookCount=1");
        }

        // The token holds only the handle, so disposing it removes whatever context is registered
        // under that handle at that moment, even one that replaced the original.
        return new Registration(this, context.OwnerHwnd);
    }

    public void RefreshDisplayConfiguration() => _engine?.RefreshDisplayConfiguration();

    public void DisableOverlaysAfterRenderFailure() => _engine?.DisableOverlays();

    private void EnsureEngineStarted()
    {
        if (_engine is not null) return;
        // The engine receives coordinator methods rather than a specific context, so changing the
        // active context redirects calls without rebuilding the engine.
        _engine = new DragSnapService(
            _arranger,
            GetActiveGrids,
            IntPtr.Zero,
            OnGridUpdated,
            OnWindowSnapped,
            TryActivateContext,
            IsRegisteredOwner,
            null);
        _engine.Start();
    }

    private bool TryActivateContext(IntPtr targetHwnd)
    {
        lock (_gate)
        {
            if (_contexts.Count == 0) return false;

            var targetDesktop = _virtualDesktops.GetWindowDesktopId(targetHwnd);
            // An empty GUID means the target's desktop is unknown; the desktop match is then
            // skipped and only the current-desktop fallback runs.
            if (targetDesktop != Guid.Empty)
            {
                // Take(2) is enough to tell zero, one or several matches apart. For example,
                // owners A and B both on the target's desktop give Count 2, so no context is
                // chosen rather than guessing.
                var sameDesktop = _contexts.Values
                    .Where(c => _virtualDesktops.GetWindowDesktopId(c.OwnerHwnd) == targetDesktop)
                    .Take(2)
                    .ToList();
                if (sameDesktop.Count == 1)
                {
                    _activeContext = sameDesktop[0];
                    return true;
                }
                if (sameDesktop.Count > 1)
                {
                    LogService.Log("DragSnap",
                        $"context ambiguous target=0x{targetHwnd:X} desktop={targetDesktop:N}");
                    _activeContext = null;
                    // An ambiguous desktop match returns at once without trying the
                    // current-desktop fallback.
                    return false;
                }
            }

            // Reached when the target's desktop is unknown or no owner shares it; exactly one
            // owner on the current desktop is required.
            var currentDesktop = _contexts.Values
                .Where(c => _virtualDesktops.IsWindowOnCurrentDesktop(c.OwnerHwnd))
                .Take(2)
                .ToList();
            if (currentDesktop.Count == 1)
            {
                _activeContext = currentDesktop[0];
                return true;
            }

            _activeContext = null;
            LogService.Log("DragSnap",
                $"context not resolved target=0x{targetHwnd:X} targetDesktop={targetDesktop:N} candidates={currentDesktop.Count}");
            return false;
        }
    }

    private bool IsRegisteredOwner(IntPtr hwnd)
    {
        lock (_gate) return _contexts.ContainsKey(hwnd);
    }

    private List<MonitorGridState> GetActiveGrids()
    {
        return _activeContext?.GridProvider() ?? [];
    }

    private void OnGridUpdated(int monitorIndex, MonitorGridState grid)
    {
        _activeContext?.GridUpdated(monitorIndex, grid);
    }

    private void OnWindowSnapped(IntPtr hwnd, CellSpan cell)
    {
        _activeContext?.WindowSnapped(hwnd, cell);
    }

    private void Unregister(IntPtr ownerHwnd)
    {
        lock (_gate)
        {
            // Unknown or already removed handles are ignored, so repeated unregistration has no
            // effect.
            if (!_contexts.Remove(ownerHwnd)) return;
            if (_activeContext?.OwnerHwnd == ownerHwnd) _activeContext = null;
            LogService.Log("DragSnap",
                $"context unregistered owner=0x{ownerHwnd:X} contexts={_contexts.Count}");
            // Releasing the last context disposes the engine; a later Register creates a fresh one
            // through EnsureEngineStarted.
            if (_contexts.Count == 0)
            {
                _engine?.Dispose();
                _engine = null;
            }
        }
    }

    public void Dispose()
    {
        // After disposal Register throws, while outstanding Registration tokens find no contexts
        // and do nothing.
        if (_disposed) return;
        _disposed = true;
        lock (_gate)
        {
            _contexts.Clear();
            _activeContext = null;
            _engine?.Dispose();
            _engine = null;
        }
    }

    private sealed class Registration : IDisposable
    {
        private DragSnapCoordinator? _owner;
        private readonly IntPtr _ownerHwnd;

        public Registration(DragSnapCoordinator owner, IntPtr ownerHwnd)
        {
            _owner = owner;
            _ownerHwnd = ownerHwnd;
        }

        public void Dispose()
        {
            // Exchange clears the owner atomically, so repeated or concurrent Dispose calls
            // unregister only once.
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.Unregister(_ownerHwnd);
        }
    }
}
