/*
 * Draws drag-snap guides in one layered Win32 window per monitor. Each window keeps its own
 * drawing state, so it repaints only when something changes. Prewarm or Show first matches the
 * windows to the monitors by index; later calls such as HighlightSpan and HighlightMovingLine
 * change one window's state and re-render it if it is visible. Rendering is split into a pure
 * part, ComposeFills and Paint, which build and rasterise rectangles, and a native part that
 * pushes the DIB section with UpdateLayeredWindow. The window class is registered once per
 * process, and its window procedure keeps every overlay out of mouse input and activation.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Ixronex.Helpers;
using Ixronex.Models;

namespace Ixronex.Services.DragSnap;

/// <summary>
/// Drag-snap overlay drawn with one layered, click-through, topmost Win32 window per monitor
/// work area. Each window holds a 32-bit premultiplied bitmap with the grid lines, the
/// highlighted target span and the moving divider line, pushed with UpdateLayeredWindow.
/// Windows are created DPI-unaware so their coordinates are the same unaware work-area
/// coordinates the arranger uses; each new handle is passed to the callback given to the
/// constructor so the drag hook ignores it.
/// </summary>
public sealed class Win32LayeredOverlayPresenter : IOverlayPresenter
{
    /// <summary>
    /// Called once for each created handle, right after creation.
    /// </summary>
    private readonly Action<nint> _registerExcluded;
    /// <summary>
    /// _windows[i] belongs to monitor i of the list last passed in. The index is the only link
    /// between windows, monitors and grids.
    /// </summary>
    private readonly List<OverlayWindow> _windows = [];
    /// <summary>
    /// After disposal Prewarm and Show do nothing. The other calls loop over the now-empty list.
    /// </summary>
    private bool _disposed;

    public Win32LayeredOverlayPresenter(Action<nint> registerExcluded)
    {
        _registerExcluded = registerExcluded;
    }

    /// <summary>True until the presenter is disposed.</summary>
    public bool IsAvailable => !_disposed;

    /// <summary>
    /// Creates or resizes the windows without painting or showing them, so a later Show only has to
    /// render.
    /// </summary>
    public void Prewarm(IReadOnlyList<MonitorArea> monitors)
    {
        if (_disposed) return;
        EnsureWindows(monitors);
    }

    /// <summary>
    /// Shows the grid of each monitor that has one (monitors and grids pair by index), with no
    /// highlight and no moving line; monitors without a grid stay hidden.
    /// </summary>
    public void Show(IReadOnlyList<MonitorArea> monitors, IReadOnlyList<MonitorGridState> grids)
    {
        if (_disposed) return;
        EnsureWindows(monitors);
        for (int i = 0; i < _windows.Count; i++)
        {
            var w = _windows[i];
            // Windows past the end of grids are hidden. For example, with three monitors and two
            // grids, window 2 is hidden.
            if (i >= grids.Count)
            {
                SetVisible(w, false);
                continue;
            }
            // Each shown window drops its highlight and moving line, so state from an earlier drag
            // is not carried over.
            w.Grid = grids[i];
            w.Highlight = null;
            w.LineX = w.LineY = null;
            // Rendering runs before the window is shown, so the bitmap is already current when the
            // window appears.
            Render(w);
            SetVisible(w, true);
        }
    }

    public void Hide()
    {
        // Hidden windows keep their grid, highlight and line state until the next Show resets it.
        foreach (var w in _windows) SetVisible(w, false);
    }

    public void ClearHighlights()
    {
        foreach (var w in _windows)
        {
            // Windows without a highlight are skipped. A hidden window gets the state change but
            // no repaint, since Show renders again anyway.
            if (w.Highlight == null) continue;
            w.Highlight = null;
            if (w.Visible) Render(w);
        }
    }

    /// <summary>Highlights <paramref name="span"/> on its monitor; only one span is highlighted at a time.</summary>
    public void HighlightSpan(CellSpan span, MonitorGridState grid)
    {
        // span.MonitorIdx selects the window. An index outside the list highlights nothing but
        // still clears every other window.
        for (int i = 0; i < _windows.Count; i++)
        {
            var w = _windows[i];
            if (i == span.MonitorIdx)
            {
                // The given grid replaces the stored one, so the span is drawn on the grid it
                // refers to.
                w.Grid = grid;
                w.Highlight = span;
                if (w.Visible) Render(w);
            }
            else if (w.Highlight != null)
            {
                w.Highlight = null;
                if (w.Visible) Render(w);
            }
        }
    }

    public void ClearMovingLines()
    {
        foreach (var w in _windows)
        {
            // Windows with neither line are skipped, so clearing is cheap when nothing is drawn.
            if (w.LineX == null && w.LineY == null) continue;
            w.LineX = w.LineY = null;
            if (w.Visible) Render(w);
        }
    }

    public void HighlightMovingLine(int monitorIndex, double? xRatio, double? yRatio)
    {
        if (monitorIndex < 0 || monitorIndex >= _windows.Count) return;
        var w = _windows[monitorIndex];
        // Unchanged ratios return early, so repeated calls during a drag do not repaint. Either
        // ratio may be null to draw only the other line.
        if (w.LineX == xRatio && w.LineY == yRatio) return;
        w.LineX = xRatio;
        w.LineY = yRatio;
        if (w.Visible) Render(w);
    }

    public void Dispose()
    {
        // A repeated Dispose does nothing, so each window's handle, DC and bitmap are released
        // only once.
        if (_disposed) return;
        _disposed = true;
        foreach (var w in _windows) DestroyOverlay(w);
        _windows.Clear();
    }

    // ------------------------------------------------------------------ geometry (no Win32)

    /// <summary>One filled rectangle in window-local pixels, colour as 0xAARRGGBB (not premultiplied).</summary>
    internal readonly record struct OverlayFill(int Left, int Top, int Right, int Bottom, uint Argb);

    /// <summary>
    /// Colours are 0xAARRGGBB. The alpha byte sets each layer's opacity, from 0x28 (40) for the
    /// full-window tint up to 0xF0 (240) for the moving line.
    /// </summary>
    internal const uint TintColor = 0x28000000;
    internal const uint GridLineColor = 0xB000B4FF;
    internal const uint SpanFillColor = 0x6000C878;
    internal const uint SpanBorderColor = 0xDC00F096;
    internal const uint MovingLineColor = 0xF0FFB400;
    /// <summary>
    /// Widths are in pixels. Each line is centred on its position by starting half its width before
    /// it.
    /// </summary>
    internal const int GridLineWidth = 2;
    internal const int SpanBorderWidth = 3;
    internal const int MovingLineWidth = 4;

    /// <summary>
    /// The rectangles for one monitor of <paramref name="width"/> × <paramref name="height"/>,
    /// in painting order: a light tint, the highlighted span (fill, then border), the grid lines
    /// and outer frame, and the moving divider line at the given work-area ratios.
    /// </summary>
    internal static List<OverlayFill> ComposeFills(int width, int height, MonitorGridState grid,
        CellSpan? highlight, double? xRatio, double? yRatio)
    {
        // The full-window tint comes first, so every later fill paints over it.
        var fills = new List<OverlayFill> { new(0, 0, width, height, TintColor) };
        // A single monitor whose work area is the window's own rectangle makes the arranger's
        // screen-geometry helpers return window-local pixels.
        var local = new List<MonitorArea>
        {
            new() { WorkArea = new Win32Api.RECT { Left = 0, Top = 0, Right = width, Bottom = height } }
        };

        // The span is drawn only if it lies wholly inside the grid. For example, Col 1 with
        // ColSpan 2 on a 2-column grid gives 3 > 2, so it is skipped.
        if (highlight is { } span
            && span.Col >= 0 && span.Row >= 0
            && span.Col + span.ColSpan <= grid.Cols && span.Row + span.RowSpan <= grid.Rows)
        {
            // MonitorIdx becomes 0 because local holds just the one window-sized monitor.
            var (x, y, w, h) = WindowArrangerService.CellScreenRect(span with { MonitorIdx = 0 }, local, grid);
            fills.Add(new(x, y, x + w, y + h, SpanFillColor));
            AddFrame(fills, x, y, x + w, y + h, SpanBorderWidth, SpanBorderColor);
        }

        // Grid lines are added after the span, so they stay visible over the highlight. The first
        // and last entries of each array are skipped, and the outer frame is added separately.
        var (xLines, yLines) = WindowArrangerService.ComputeGridLines(local[0], grid);
        // With width 2, half is 1, so a line at x = 100 covers pixels 99 and 100. Right edges are
        // exclusive.
        int half = GridLineWidth / 2;
        for (int i = 1; i < xLines.Length - 1; i++)
            fills.Add(new(xLines[i] - half, 0, xLines[i] - half + GridLineWidth, height, GridLineColor));
        for (int i = 1; i < yLines.Length - 1; i++)
            fills.Add(new(0, yLines[i] - half, width, yLines[i] - half + GridLineWidth, GridLineColor));
        AddFrame(fills, 0, 0, width, height, GridLineWidth, GridLineColor);

        // Moving lines use ratios of the window size. xRatio 0.5 on a 1920-wide window gives lx =
        // 960 and a fill from 958 up to 962.
        int lineHalf = MovingLineWidth / 2;
        if (xRatio is { } xr)
        {
            int lx = (int)Math.Round(xr * width);
            fills.Add(new(lx - lineHalf, 0, lx - lineHalf + MovingLineWidth, height, MovingLineColor));
        }
        if (yRatio is { } yr)
        {
            int ly = (int)Math.Round(yr * height);
            fills.Add(new(0, ly - lineHalf, width, ly - lineHalf + MovingLineWidth, MovingLineColor));
        }
        return fills;
    }

    /// <summary>
    /// Adds four strips inside the rectangle: top, bottom, left and right. Each corner lies in two
    /// strips and gets the same colour twice.
    /// </summary>
    private static void AddFrame(List<OverlayFill> fills, int left, int top, int right, int bottom, int thickness, uint argb)
    {
        fills.Add(new(left, top, right, top + thickness, argb));
        fills.Add(new(left, bottom - thickness, right, bottom, argb));
        fills.Add(new(left, top, left + thickness, bottom, argb));
        fills.Add(new(right - thickness, top, right, bottom, argb));
    }

    /// <summary>
    /// Clears <paramref name="pixels"/> (top-down, <paramref name="width"/> per row) to transparent
    /// and writes each fill, clipped, as a premultiplied BGRA value; later fills replace earlier ones.
    /// </summary>
    internal static void Paint(Span<uint> pixels, int width, int height, IReadOnlyList<OverlayFill> fills)
    {
        // Clearing first makes every pixel that no fill covers fully transparent, so nothing from
        // a previous render survives.
        pixels.Clear();
        foreach (var f in fills)
        {
            // Fills are clipped to the bitmap. A line centred at x = 0 starts at -2 and is cut to
            // 0 instead of being written out of range.
            int l = Math.Max(0, f.Left), r = Math.Min(width, f.Right);
            int t = Math.Max(0, f.Top), b = Math.Min(height, f.Bottom);
            // Fills that clip to nothing are skipped.
            if (l >= r || t >= b) continue;
            uint value = Premultiply(f.Argb);
            // Rows are top-down, so row y starts at index y * width.
            for (int y = t; y < b; y++)
                pixels.Slice(y * width + l, r - l).Fill(value);
        }
    }

    /// <summary>
    /// Scales each colour channel by alpha/255 with integer division. For example, 0x6000C878 has
    /// alpha 96, so green 200 becomes 75 and blue 120 becomes 45, giving 0x60004B2D.
    /// </summary>
    internal static uint Premultiply(uint argb)
    {
        uint a = argb >> 24;
        uint r = ((argb >> 16) & 0xFF) * a / 255;
        uint g = ((argb >> 8) & 0xFF) * a / 255;
        uint b = (argb & 0xFF) * a / 255;
        return (a << 24) | (r << 16) | (g << 8) | b;
    }

    // ------------------------------------------------------------------ windows

    private sealed class OverlayWindow
    {
        /// <summary>
        /// Native handles for one monitor plus the state last drawn there. Bits points into the DIB
        /// section and is set only while Bitmap exists.
        /// </summary>
        public nint Hwnd;
        public nint MemDc;
        public nint Bitmap;
        public nint Bits;
        /// <summary>
        /// The work-area rectangle the bitmap was sized for. EnsureWindows compares it with the new
        /// area to decide whether to resize.
        /// </summary>
        public Win32Api.RECT Area;
        public MonitorGridState? Grid;
        public CellSpan? Highlight;
        public double? LineX, LineY;
        /// <summary>
        /// Mirrors the last SetVisible call. Callers check it before Render; Render does not check
        /// it itself.
        /// </summary>
        public bool Visible;
    }

    /// <summary>One window per monitor, sized to its work area; extra windows are destroyed.</summary>
    private void EnsureWindows(IReadOnlyList<MonitorArea> monitors)
    {
        // Surplus windows are removed from the end, so the remaining indexes still match their
        // monitors.
        while (_windows.Count > monitors.Count)
        {
            DestroyOverlay(_windows[^1]);
            _windows.RemoveAt(_windows.Count - 1);
        }
        for (int i = 0; i < monitors.Count; i++)
        {
            var area = monitors[i].WorkArea;
            // i equals Count only while the list is shorter than monitors, so new windows are
            // appended in monitor order.
            if (i == _windows.Count)
                _windows.Add(CreateOverlay(area));
            else if (!SameRect(_windows[i].Area, area))
                ResizeOverlay(_windows[i], area);
        }
    }

    /// <summary>
    /// Field-by-field comparison, so only a real change of work area triggers a resize.
    /// </summary>
    private static bool SameRect(Win32Api.RECT a, Win32Api.RECT b) =>
        a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;

    private OverlayWindow CreateOverlay(Win32Api.RECT area)
    {
        // The class must exist before CreateWindowExW can name it.
        EnsureClassRegistered();
        var w = new OverlayWindow();
        // Created under the unaware context, the window stays DPI-unaware for its lifetime.
        var prev = Win32Api.SetThreadDpiAwarenessContext(Win32Api.DPI_AWARENESS_CONTEXT_UNAWARE);
        try
        {
            // The extended styles make the window layered, click-through, kept off the taskbar,
            // non-activating and topmost. WS_POPUP gives it no frame.
            w.Hwnd = CreateWindowExW(
                WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST,
                ClassName, "", WS_POPUP,
                area.Left, area.Top, area.Right - area.Left, area.Bottom - area.Top,
                nint.Zero, nint.Zero, GetModuleHandleW(null), nint.Zero);
        }
        finally
        {
            // The thread's previous awareness is restored even if creation throws, so the caller's
            // own windows keep their context.
            Win32Api.SetThreadDpiAwarenessContext(prev);
        }
        if (w.Hwnd == nint.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "overlay CreateWindowEx failed");
        _registerExcluded(w.Hwnd);
        // Allocates the first bitmap. Visible is still false, so nothing is rendered yet.
        ResizeOverlay(w, area);
        return w;
    }

    private static void ResizeOverlay(OverlayWindow w, Win32Api.RECT area)
    {
        // The old DC and bitmap are released first, so a window never holds two of each.
        FreeBitmap(w);
        w.Area = area;
        // Width and height are at least 1, so an empty or inverted work area still gets a valid
        // 1×1 bitmap.
        int width = Math.Max(1, area.Right - area.Left);
        int height = Math.Max(1, area.Bottom - area.Top);
        w.MemDc = CreateCompatibleDC(nint.Zero);
        if (w.MemDc == nint.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "overlay CreateCompatibleDC failed");
        var bmi = new BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = width,
            biHeight = -height, // top-down rows
            biPlanes = 1,
            biBitCount = 32,
            biCompression = BI_RGB
        };
        // CreateDIBSection returns the pixel pointer in w.Bits, which Render wraps in a
        // Span<uint>. At 32 bits per pixel, each uint is one BGRA pixel.
        w.Bitmap = CreateDIBSection(w.MemDc, ref bmi, DIB_RGB_COLORS, out w.Bits, nint.Zero, 0);
        if (w.Bitmap == nint.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "overlay CreateDIBSection failed");
        // Selecting the bitmap into MemDc is what lets UpdateLayeredWindow read the pixels from
        // that DC.
        SelectObject(w.MemDc, w.Bitmap);
        // A visible window is repainted at once so its new size never shows stale contents.
        if (w.Visible) Render(w);
    }

    private static unsafe void Render(OverlayWindow w)
    {
        // Without a grid or a bitmap, nothing is drawn and the window keeps the image it last
        // received.
        if (w.Grid == null || w.Bits == nint.Zero) return;
        // Uses the same clamp as ResizeOverlay, so the span length width * height matches the
        // bitmap.
        int width = Math.Max(1, w.Area.Right - w.Area.Left);
        int height = Math.Max(1, w.Area.Bottom - w.Area.Top);
        var fills = ComposeFills(width, height, w.Grid, w.Highlight, w.LineX, w.LineY);
        Paint(new Span<uint>((void*)w.Bits, width * height), width, height, fills);

        // dst and size carry the work-area corner and the bitmap size, so each update also places
        // and sizes the window.
        var dst = new POINT { X = w.Area.Left, Y = w.Area.Top };
        var src = new POINT { X = 0, Y = 0 };
        var size = new SIZE { cx = width, cy = height };
        // SourceConstantAlpha 255 with AC_SRC_ALPHA uses each pixel's own premultiplied alpha with
        // no extra fading.
        var blend = new BLENDFUNCTION { BlendOp = AC_SRC_OVER, SourceConstantAlpha = 255, AlphaFormat = AC_SRC_ALPHA };
        // Position and size are DPI-unaware coordinates, so the call runs under the unaware
        // context and restores the previous one afterwards.
        var prev = Win32Api.SetThreadDpiAwarenessContext(Win32Api.DPI_AWARENESS_CONTEXT_UNAWARE);
        try
        {
            if (!UpdateLayeredWindow(w.Hwnd, nint.Zero, ref dst, ref size, w.MemDc, ref src, 0, ref blend, ULW_ALPHA))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "overlay UpdateLayeredWindow failed");
        }
        finally
        {
            Win32Api.SetThreadDpiAwarenessContext(prev);
        }
    }

    private static void SetVisible(OverlayWindow w, bool visible)
    {
        // A destroyed window has a zero handle and is ignored.
        if (w.Hwnd == nint.Zero) return;
        if (visible)
        {
            ShowWindow(w.Hwnd, SW_SHOWNOACTIVATE);
            // Raised on every show so the overlay sits above the window being dragged.
            SetWindowPos(w.Hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }
        else if (w.Visible)
        {
            ShowWindow(w.Hwnd, SW_HIDE);
        }
        w.Visible = visible;
    }

    private static void DestroyOverlay(OverlayWindow w)
    {
        // Zeroing the handle and Visible afterwards makes later SetVisible and Render calls on
        // this object do nothing.
        if (w.Hwnd != nint.Zero) DestroyWindow(w.Hwnd);
        w.Hwnd = nint.Zero;
        w.Visible = false;
        FreeBitmap(w);
    }

    private static void FreeBitmap(OverlayWindow w)
    {
        // The DC is deleted before the bitmap selected into it. Zeroing all three handles makes a
        // second call do nothing.
        if (w.MemDc != nint.Zero) DeleteDC(w.MemDc);
        if (w.Bitmap != nint.Zero) DeleteObject(w.Bitmap);
        w.MemDc = w.Bitmap = w.Bits = nint.Zero;
    }

    // ------------------------------------------------------------------ window class

    private const string ClassName = "IxronexDragSnapOverlay";
    /// <summary>
    /// ClassGate serialises registration, and _classRegistered lets later calls return without any
    /// Win32 call.
    /// </summary>
    private static readonly object ClassGate = new();
    private static bool _classRegistered;
    /// <summary>Kept in a static field so the native class never calls a collected delegate.</summary>
    private static readonly WndProcDelegate WndProcKeepAlive = OverlayWndProc;

    private static void EnsureClassRegistered()
    {
        lock (ClassGate)
        {
            if (_classRegistered) return;
            var wc = new WNDCLASSEXW
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(WndProcKeepAlive),
                hInstance = GetModuleHandleW(null),
                lpszClassName = ClassName
            };
            // ERROR_CLASS_ALREADY_EXISTS counts as success, so a class already registered under
            // this name in the process is reused.
            if (RegisterClassExW(ref wc) == 0)
            {
                int err = Marshal.GetLastWin32Error();
                if (err != ERROR_CLASS_ALREADY_EXISTS)
                    throw new Win32Exception(err, "overlay RegisterClassEx failed");
            }
            _classRegistered = true;
        }
    }

    private static nint OverlayWndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        // The overlay never takes the mouse or activation; input falls through to what is below.
        if (msg == WM_NCHITTEST) return HTTRANSPARENT;
        // Messages other than these two go to the default procedure.
        if (msg == WM_MOUSEACTIVATE) return MA_NOACTIVATE;
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    // ------------------------------------------------------------------ native

    private delegate nint WndProcDelegate(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Style, show, z-order, message, hit-test, error and GDI values passed to or compared with the
    /// calls below.
    /// </summary>
    private const uint WS_POPUP = 0x80000000;
    private const uint WS_EX_TOPMOST = 0x00000008;
    private const uint WS_EX_TRANSPARENT = 0x00000020;
    private const uint WS_EX_TOOLWINDOW = 0x00000080;
    private const uint WS_EX_LAYERED = 0x00080000;
    private const uint WS_EX_NOACTIVATE = 0x08000000;
    private const int SW_HIDE = 0;
    private const int SW_SHOWNOACTIVATE = 4;
    private static readonly nint HWND_TOPMOST = -1;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint WM_NCHITTEST = 0x0084;
    private const uint WM_MOUSEACTIVATE = 0x0021;
    private const nint HTTRANSPARENT = -1;
    private const nint MA_NOACTIVATE = 3;
    private const int ERROR_CLASS_ALREADY_EXISTS = 1410;
    private const uint BI_RGB = 0;
    private const uint DIB_RGB_COLORS = 0;
    private const byte AC_SRC_OVER = 0;
    private const byte AC_SRC_ALPHA = 1;
    private const uint ULW_ALPHA = 2;

    /// <summary>
    /// Mirrors the native WNDCLASSEXW field for field. cbSize must hold its marshaled size for
    /// RegisterClassExW to accept it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEXW
    {
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    /// biSize must hold the header's own size. Fields that are not set stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE
    {
        public int cx;
        public int cy;
    }

    /// <summary>
    /// Four single bytes in native order. BlendFlags is left at zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    /// <summary>
    /// SetLastError is set on the calls whose failures are reported through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassExW(ref WNDCLASSEXW lpwcx);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint dwExStyle, string lpClassName, string lpWindowName, uint dwStyle,
        int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern nint DefWindowProcW(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? lpModuleName);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

    /// <summary>
    /// Takes the DC holding the bitmap, the source point and the blend settings, and updates the
    /// window's position, size and pixels together.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UpdateLayeredWindow(nint hwnd, nint hdcDst, ref POINT pptDst, ref SIZE psize,
        nint hdcSrc, ref POINT pptSrc, uint crKey, ref BLENDFUNCTION pblend, uint dwFlags);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER pbmi, uint usage, out nint ppvBits, nint hSection, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint h);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint ho);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint hdc);
}
