using Ixronex.Models;

namespace Ixronex.Services.DragSnap;

public interface IOverlayPresenter : IDisposable
{
    bool IsAvailable { get; }

    /// <summary>
    /// monitors and grids are passed as separate lists to one call.
    /// </summary>
    void Show(IReadOnlyList<MonitorArea> monitors, IReadOnlyList<MonitorGridState> grids);
    void Hide();
    void ClearHighlights();
    void HighlightSpan(CellSpan span, MonitorGridState grid);

    // Guide lines rendered while a sustatusbar grid is visible. Each pair of
    // args uses 0..1 ratios within the monitor's work area; null means "don't draw" for that axis.
    void ClearMovingLines();
    /// <summary>
    /// Ratios are fractions of the monitor work area, so 0.5 is its centre; a null ratio skips that
    /// axis.
    /// </summary>
    void HighlightMovingLine(int monitorIndex, double? xRatio, double? yRatio);

    /// <summary>Cheap one-time pre-create so the first <see cref="Show"/> doesn't pay
    /// Window-construction + HwndSource-creation + monitor render cost on a side we don't need
    /// to optimize. Default no-op so test doubles don't have to opt in.</summary>
    void Prewarm(IReadOnlyList<MonitorArea> monitors) { }
}

/// <summary>
/// Used when <see cref="IOverlayPresenter.IsAvailable"/> reports the WebView2 runtime isn't
/// installed. The hook still routes move/size notifications through, but every visual call is
/// a no-op so the user is never stuck with a stale overlay.
/// </summary>
public sealed class NullOverlayPresenter : IOverlayPresenter
{
    /// <summary>
    /// Reports false so callers can tell that nothing will be drawn; every other member does
    /// nothing.
    /// </summary>
    public bool IsAvailable => false;
    public void Show(IReadOnlyList<MonitorArea> monitors, IReadOnlyList<MonitorGridState> grids) { }
    public void Hide() { }
    public void ClearHighlights() { }
    public void HighlightSpan(CellSpan span, MonitorGridState grid) { }
    public void ClearMovingLines() { }
    public void HighlightMovingLine(int monitorIndex, double? xRatio, double? yRatio) { }
    public void Dispose() { }
}
