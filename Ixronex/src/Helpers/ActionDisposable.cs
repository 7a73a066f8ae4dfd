using System;
using System.Threading;

namespace Ixronex.Helpers;

// A disposable that runs a single action, at most once (the first Dispose wins through
// Interlocked.Exchange, and a thrown action does not reach the caller).
internal sealed class ActionDisposable : IDisposable
{
    private Action? _action;

    /// <summary>
    /// Dispose does nothing if the action is null.
    /// </summary>
    public ActionDisposable(Action action) => _action = action;

    public void Dispose()
    {
        var action = Interlocked.Exchange(ref _action, null);
        try { action?.Invoke(); }
        catch
        {
        }
    }
}
