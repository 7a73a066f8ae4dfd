/*
 * Manages the main window's layout. Splitter drags and double-clicks in the left panel become
 * per-panel height overrides in the view model's UI state, which are saved before a row
 * recalculation is scheduled. Window resizes switch among Compact, Narrow and Wide modes and cap
 * the sidebar so the content column keeps ContentMinWidth. The tab strip scrolls horizontally,
 * with edge fades, wheel scrolling and a dropdown that lists every tab. The window bounds are
 * saved and restored against monitor work areas, and closing stops the view model's services and
 * disposes the markdown tab resources.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO;
using System.Text.Json;
using Ixronex.Helpers;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.ViewModels;
using HandyControl.Controls;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;
using WpfUserControl = System.Windows.Controls.UserControl;
using HcCard = HandyControl.Controls.Card;
using WpfTreeView = System.Windows.Controls.TreeView;
using WpfTreeViewItem = System.Windows.Controls.TreeViewItem;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfDragEventHandler = System.Windows.DragEventHandler;

namespace Ixronex;

public partial class MainWindow : HandyControl.Controls.Window
{
    /// <summary>
    /// Records the left-panel row heights after a splitter drag. Rows 1, 3, 5, 7 and 9 hold Repo,
    /// Links, Scripts, Docs and Explorer. Panels above the dragged boundary are pinned to their
    /// measured heights, and overrides below it are cleared so the recalculation redistributes
    /// them. Nothing is recorded while _suppressOverrideSave is set.
    /// </summary>
    private void OnSplitterDragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (_suppressOverrideSave) return;

        var state = _vm.UiState;
        var rows = LeftPanel.RowDefinitions;

        // Sync the dragged boundary between the panels.
        if (sender == RepoScriptsSplitter)
        {
            // Repo | Scripts boundary — the shared boundary is Repo vs below; adjust Repo.
            if (!state.RepoCollapsed)
                state.RepoHeightOverride = rows[1].ActualHeight;
            // Clear all below overrides.
            state.ScriptsHeightOverride = null;
            state.LinksHeightOverride = null;
            state.DocsHeightOverride = null;
        }
        else if (sender == ScriptsLinksSplitter)
        {
            // A collapsed panel keeps no pinned height; its override is left as it was.
            if (!state.RepoCollapsed)
                state.RepoHeightOverride = rows[1].ActualHeight;
            // With Links collapsed, this boundary sits above Scripts, so Scripts is pinned.
            // Otherwise Links is pinned and Scripts is recomputed.
            if (state.LinksCollapsed)
            {
                if (!state.ScriptsCollapsed)
                    state.ScriptsHeightOverride = rows[5].ActualHeight;
            }
            else
            {
                state.LinksHeightOverride = rows[3].ActualHeight;
                state.ScriptsHeightOverride = null; // recalculate from links' new position
            }
            state.DocsHeightOverride = null;
        }
        else if (sender == LinksDocsSplitter)
        {
            if (!state.RepoCollapsed)
                state.RepoHeightOverride = rows[1].ActualHeight;
            if (!state.LinksCollapsed)
                state.LinksHeightOverride = rows[3].ActualHeight;
            if (!state.ScriptsCollapsed)
                state.ScriptsHeightOverride = rows[5].ActualHeight;
            state.DocsHeightOverride = null;
            state.ExplorerHeightOverride = null;
        }
        else if (sender == DocsExplorerSplitter)
        {
            // In Home mode only the Explorer height is kept and the Scripts override is cleared.
            // The other panels are not pinned here.
            if (_vm.IsHomeMode)
            {
                if (!state.ExplorerCollapsed)
                    state.ExplorerHeightOverride = rows[9].ActualHeight;
                state.ScriptsHeightOverride = null;
            }
            else
            {
                if (!state.RepoCollapsed)
                    state.RepoHeightOverride = rows[1].ActualHeight;
                if (!state.LinksCollapsed)
                    state.LinksHeightOverride = rows[3].ActualHeight;
                if (!state.ScriptsCollapsed)
                    state.ScriptsHeightOverride = rows[5].ActualHeight;
                if (!state.DocsCollapsed)
                    state.DocsHeightOverride = rows[7].ActualHeight;
                state.ExplorerHeightOverride = null;
            }
        }

        // Overrides are saved first so that the scheduled recalculation works from the stored
        // values.
        _vm.SavePanelOverrides();
        ScheduleRowRecalc();
    }

    /// <summary>
    /// Animates only when asked, when the target is an absolute pixel length, and when the row
    /// already has a measured height. Star or Auto targets and unmeasured rows are set at once.
    /// </summary>
    private static void SetRowHeight(RowDefinition row, GridLength target, bool animate)
    {
        if (!animate || !target.IsAbsolute || row.ActualHeight <= 0)
        {
            // Clearing the animation on the property lets the new local Height show, instead of a
            // running animation's value.
            row.BeginAnimation(RowDefinition.HeightProperty, null);
            row.Height = target;
            return;
        }

        // Example: a row measured at 120 px with target 200 px grows over 160 ms. With
        // FillBehavior.Stop the animated value is dropped at the end, so the Completed handler
        // must write the target as the local value.
        var anim = new GridLengthAnimation
        {
            From = new GridLength(row.ActualHeight),
            To = target,
            Duration = new Duration(TimeSpan.FromMilliseconds(160)),
            FillBehavior = FillBehavior.Stop,
        };
        anim.Completed += (_, _) =>
        {
            row.BeginAnimation(RowDefinition.HeightProperty, null);
            row.Height = target;
        };
        row.BeginAnimation(RowDefinition.HeightProperty, anim);
    }

    /// <summary>
    /// Sizes the panel above the double-clicked splitter to fit its content: header height plus
    /// content extent, never below AbsMinSectionH. The mapping follows the code:
    /// RepoScriptsSplitter sizes Repo, ScriptsLinksSplitter sizes Links, LinksDocsSplitter sizes
    /// Scripts and DocsExplorerSplitter sizes Docs. Shift+double-click instead clears all
    /// overrides.
    /// </summary>
    private void SplitterDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_suppressOverrideSave) return;

        if (Keyboard.Modifiers == ModifierKeys.Shift)
        {
            ClearPanelOverrides();
            e.Handled = true;
            return;
        }

        var state = _vm.UiState;
        var rows = LeftPanel.RowDefinitions;

        if (sender == RepoScriptsSplitter)
        {
            // A collapsed target panel ends the handler without saving and without marking the
            // event handled.
            if (state.RepoCollapsed) return;
            var ideal = PanelHeaderH + RepoPanelControl.ContentExtentHeight;
            // If the header plus extent falls below AbsMinSectionH, the minimum is stored instead.
            state.RepoHeightOverride = Math.Max(AbsMinSectionH, ideal);
            state.LinksHeightOverride = null;
            state.ScriptsHeightOverride = null;
            state.DocsHeightOverride = null;
        }
        else if (sender == ScriptsLinksSplitter)
        {
            if (state.LinksCollapsed) return;
            var ideal = PanelHeaderH + LinksPanelControl.ContentExtentHeight;
            if (!state.RepoCollapsed)
                state.RepoHeightOverride = rows[1].ActualHeight;
            state.LinksHeightOverride = Math.Max(AbsMinSectionH, ideal);
            state.ScriptsHeightOverride = null;
            state.DocsHeightOverride = null;
        }
        else if (sender == LinksDocsSplitter)
        {
            if (state.ScriptsCollapsed) return;
            var ideal = PanelHeaderH + ScriptsPanelControl.ContentExtentHeight;
            if (!state.RepoCollapsed)
                state.RepoHeightOverride = rows[1].ActualHeight;
            if (!state.LinksCollapsed)
                state.LinksHeightOverride = rows[3].ActualHeight;
            state.ScriptsHeightOverride = Math.Max(AbsMinSectionH, ideal);
            state.DocsHeightOverride = null;
            state.ExplorerHeightOverride = null;
        }
        else if (sender == DocsExplorerSplitter)
        {
            if (state.DocsCollapsed) return;
            var ideal = PanelHeaderH + DocsPanelControl.ContentExtentHeight;
            if (!state.RepoCollapsed)
                state.RepoHeightOverride = rows[1].ActualHeight;
            if (!state.LinksCollapsed)
                state.LinksHeightOverride = rows[3].ActualHeight;
            if (!state.ScriptsCollapsed)
                state.ScriptsHeightOverride = rows[5].ActualHeight;
            state.DocsHeightOverride = Math.Max(AbsMinSectionH, ideal);
            state.ExplorerHeightOverride = null;
        }

        _vm.SavePanelOverrides();
        ScheduleRowRecalc();
        e.Handled = true;
    }

    /// <summary>
    /// Writing 250 to _savedLeftWidth as well means a later layout mode change restores 250 px
    /// rather than the previous width.
    /// </summary>
    private void MainSplitter_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Default ~250px
        var defaultWidth = new GridLength(250);
        LeftPanelColumn.Width = defaultWidth;
        _savedLeftWidth = defaultWidth;
        e.Handled = true;
    }

    // ==================== Tab Strip Management ====================

    private void SetupTabStrip()
    {
        // Each template part is looked up by name and may be null. UpdateTabFades and the scroll
        // methods check for that before use.
        _tabScrollViewer = MainTabControl.Template.FindName("TabScrollViewer", MainTabControl) as System.Windows.Controls.ScrollViewer;
        if (_tabScrollViewer != null)
        {
            _tabScrollViewer.PreviewMouseWheel += OnTabStripMouseWheel;
            _tabScrollViewer.ScrollChanged += (_, _) => UpdateTabFades();
        }

        _tabFadeLeft = MainTabControl.Template.FindName("TabFadeLeft", MainTabControl) as System.Windows.Shapes.Rectangle;
        _tabFadeRight = MainTabControl.Template.FindName("TabFadeRight", MainTabControl) as System.Windows.Shapes.Rectangle;

        MainTabControl.Items.CurrentChanged += (_, _) => UpdateTabFades();
        // Queued at Loaded priority so the first fade update reads the scroll viewer's extents
        // after layout, not zeros.
        Dispatcher.BeginInvoke(new Action(UpdateTabFades), DispatcherPriority.Loaded);

        // Wire the chevron dropdown button from the template.
        if (MainTabControl.Template.FindName("TabDropdownButton", MainTabControl) is WpfButton dropdownButton)
        {
            dropdownButton.Click += OnTabDropdownClick;
        }

        // Pre-resolve the doc content host (used in UpdateDocContentVisibility)
        ResolveDocContentHost();
    }

    /// <summary>
    /// Resolves PART_DocContentHost Grid from the TabControl template.
    /// </summary>
    private Grid? ResolveDocContentHost()
    {
        // The lookup repeats while the field is still null, so a template applied later can still
        // be found. Once found, the Grid is cached.
        if (_docContentHost == null)
        {
            _docContentHost = MainTabControl.Template.FindName("PART_DocContentHost", MainTabControl) as Grid;
        }
        return _docContentHost;
    }

    /// <summary>
    /// Shows the Grid for the currently selected markdown tab; hides it if the selection
    /// is not a markdown tab.
    /// </summary>
    private void UpdateDocContentVisibility()
    {
        // A tab counts as markdown when its Tag holds a file path that is a key in
        // _docContentGrids. The host is collapsed for every other tab, and only the matching
        // per-file Grid stays visible.
        var host = ResolveDocContentHost();
        if (host == null) return;

        var selectedTab = MainTabControl.SelectedItem as System.Windows.Controls.TabItem;
        var filePath = selectedTab?.Tag as string;

        // Is this a markdown tab?
        bool isMarkdownTab = filePath != null && _docContentGrids.ContainsKey(filePath);
        host.Visibility = isMarkdownTab ? Visibility.Visible : Visibility.Collapsed;

        // Show the matching Grid, hide the rest
        foreach (var kvp in _docContentGrids)
        {
            kvp.Value.Visibility = isMarkdownTab && kvp.Key == filePath
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Updates left/right fade overlays based on scroll position.
    /// </summary>
    private void UpdateTabFades()
    {
        if (_tabScrollViewer == null) return;

        // The 1 px margins ignore fractional offsets. Example: extent 800 and viewport 500 at
        // offset 300 give 800 < 799, which is false, so the right fade hides; at offset 0 the left
        // fade hides.
        var offset = _tabScrollViewer.HorizontalOffset;
        var viewport = _tabScrollViewer.ViewportWidth;
        var extent = _tabScrollViewer.ExtentWidth;

        if (_tabFadeLeft != null)
        {
            _tabFadeLeft.Visibility = offset > 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        if (_tabFadeRight != null)
        {
            _tabFadeRight.Visibility = (offset + viewport) < (extent - 1) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Translate mouse wheel into horizontal scroll.
    /// </summary>
    private void OnTabStripMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_tabScrollViewer == null) return;
        // Delta is positive when the wheel rolls away from the user, so subtracting it scrolls
        // left. One 120-unit notch moves 120 px.
        _tabScrollViewer.ScrollToHorizontalOffset(_tabScrollViewer.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// Enforces project-mode tab rules — selects Dashboard instead of Workspace in Home mode,
    /// and Workspace instead of Dashboard in Workspace mode.
    /// </summary>
    private void SyncTabForProjectMode()
    {
        // Only the selection is swapped here. Tab visibility is not changed.
        if (_vm.IsHomeMode && MainTabControl.SelectedItem == WorkspaceTab)
            MainTabControl.SelectedItem = DashboardTab;
        else if (_vm.IsWorkspaceMode && MainTabControl.SelectedItem == DashboardTab)
            MainTabControl.SelectedItem = WorkspaceTab;
    }

    /// <summary>
    /// Scroll the selected TabItem into view within the horizontally scrollable tab strip.
    /// </summary>
    private void ScrollToSelectedTab()
    {
        if (_tabScrollViewer == null) return;
        if (MainTabControl.SelectedItem is not System.Windows.Controls.TabItem tab) return;

        // Deferred to Loaded priority so that a newly selected tab is laid out before its position
        // is measured. Example: a tab at X = -30 shifts the offset by -38, which leaves an 8 px
        // margin. A tab ending at 620 in a 600 px viewport shifts the offset by +28.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // TranslatePoint throws when the tab and the scroll viewer share no visual tree
                // yet; the catch below covers that case.
                var tabPosition = tab.TranslatePoint(new Point(0, 0), _tabScrollViewer);
                var tabEnd = tabPosition.X + tab.ActualWidth;
                if (tabPosition.X < 0)
                {
                    // Tab is off to the left
                    _tabScrollViewer.ScrollToHorizontalOffset(
                        _tabScrollViewer.HorizontalOffset + tabPosition.X - 8);
                }
                else if (tabEnd > _tabScrollViewer.ViewportWidth)
                {
                    // Tab is off to the right
                    _tabScrollViewer.ScrollToHorizontalOffset(
                        _tabScrollViewer.HorizontalOffset + (tabEnd - _tabScrollViewer.ViewportWidth) + 8);
                }
            }
            catch
            {
                // Tab not yet laid out.
            }
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Chevron dropdown — lists every TabItem, active highlighted.
    /// </summary>
    private void OnTabDropdownClick(object sender, RoutedEventArgs e)
    {
        var anchor = sender as WpfButton;
        if (anchor == null) return;

        // The menu is built again on every click, so it reflects the current tabs and the current
        // selection.
        var menu = new ContextMenu
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
        };

        foreach (System.Windows.Controls.TabItem tab in MainTabControl.Items)
        {
            var isActive = tab == MainTabControl.SelectedItem;
            var header = GetTabDisplayName(tab);
            var mi = new MenuItem
            {
                Header = header,
                FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal,
                Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(isActive ? "#4FC3F7" : "#D4D4D4")),
            };
            // Each handler captures its own tab. Choosing an entry selects that tab and scrolls it
            // into view.
            mi.Click += (_, _) =>
            {
                MainTabControl.SelectedItem = tab;
                ScrollToSelectedTab();
            };
            menu.Items.Add(mi);
        }

        menu.IsOpen = true;
    }

    /// <summary>
    /// Extracts a display name for a tab: file basename for markdown tabs,
    /// or the Header text for other tabs.
    /// </summary>
    private static string GetTabDisplayName(System.Windows.Controls.TabItem tab)
    {
        // The order of precedence is: file name from a path Tag, then a string Header, then the
        // first TextBlock in a StackPanel header, then the literal "Tab".
        if (tab.Tag is string f && !string.IsNullOrEmpty(f))
            return System.IO.Path.GetFileName(f);
        if (tab.Header is string name)
            return name;
        if (tab.Header is StackPanel sp)
            return sp.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? "Tab";
        return "Tab";
    }

    /// <summary>
    /// The services are stopped first, then the bounds are saved straight away instead of through
    /// the debounce timer. A pending overrides save is flushed only if its timer is still running,
    /// so the last debounced change is not lost. The markdown resources are disposed before the
    /// view model.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        _vm.SendOfflineSignalAsync();
        _vm.FlushTerminalPositions();
        _vm.StopDragSnap();
        _vm.StopDocWatching();
        _vm.StopRealtimeSync();
        _saveBoundsTimer?.Stop();
        SaveCurrentBounds();
        if (_saveOverridesTimer?.IsEnabled == true)
        {
            _saveOverridesTimer.Stop();
            _vm.SavePanelOverrides();
        }
        DisposeMarkdownTabResources();
        _vm.Dispose();
    }

    /// <summary>
    /// Flushes pending saves, disposes each markdown tab's watchers and WebView2 controls,
    /// and clears tracking dictionaries.
    /// </summary>
    private void DisposeMarkdownTabResources()
    {
        // Flush any pending doc-note save synchronously before the window goes away.
        foreach (var flush in _tabForceSaveActions.Values.ToList())
        {
            // Each flush is wrapped on its own, so one failure does not skip the remaining tabs.
            try { flush(); } catch { /* best-effort */ }
        }
        // Disable & dispose watchers
        foreach (var fsw in _mdWatchers.Values)
        {
            // Events are turned off before disposal, so no change notification fires during
            // teardown.
            try { fsw.EnableRaisingEvents = false; fsw.Dispose(); } catch { /* best-effort */ }
        }
        _mdWatchers.Clear();
        // Also clear the per-tab hook dictionaries.
        _tabToggleEditActions.Clear();
        _tabNavigateToLineActions.Clear();
        _tabForceSaveActions.Clear();

        // Stop in-flight navigation and dispose each WebView2 to release its browser processes.
        foreach (var host in _docContentGrids.Values)
        {
            foreach (var wv in host.Children.OfType<Microsoft.Web.WebView2.Wpf.WebView2>())
            {
                // Each WebView2 is stopped and then disposed in separate try blocks, so a failed
                // Stop still lets Dispose run.
                try { wv.CoreWebView2?.Stop(); } catch { /* best-effort */ }
                try { wv.Dispose(); } catch { /* best-effort */ }
            }
            // The disposed controls are removed from their host Grid before the dictionary itself
            // is cleared.
            host.Children.Clear();
        }
        _docContentGrids.Clear();
    }

    /// <summary>
    /// Debounced save — restarts the window geometry save timer.
    /// </summary>
    private void DebounceSaveBounds()
    {
        // Stop then Start restarts the interval, so a burst of calls saves once, one interval
        // after the last call.
        _saveBoundsTimer?.Stop();
        _saveBoundsTimer?.Start();
    }

    /// <summary>
    /// Debounced save — restarts the panel overrides save timer.
    /// </summary>
    private void DebounceSaveOverrides()
    {
        _saveOverridesTimer?.Stop();
        _saveOverridesTimer?.Start();
    }

    /// <summary>
    /// Captures the window's position, size, and WindowState and passes them to the ViewModel.
    /// For maximized or minimized windows, uses RestoreBounds.
    /// </summary>
    private void SaveCurrentBounds()
    {
        double left, top, width, height;
        WindowState state;

        // When the window is maximized or minimized, RestoreBounds gives the normal-state
        // rectangle, while the saved state keeps the actual WindowState.
        if (WindowState != WindowState.Normal)
        {
            // Maximized / Minimized — persist RestoreBounds.
            var r = RestoreBounds;
            left = r.Left; top = r.Top; width = r.Width; height = r.Height;
            state = WindowState;
        }
        else
        {
            left = Left; top = Top; width = Width; height = Height;
            state = WindowState.Normal;
        }

        _vm.SaveDesktopBinding(left, top, width, height, state);
    }

    /// <summary>
    /// Restores the window position, size, and WindowState from the saved
    /// desktop binding.
    /// Monitor-safe: clamps to the work area of the best-overlapping monitor.
    /// </summary>
    private void RestoreDesktopWindowBounds()
    {
        // No saved binding means the current placement is kept.
        var desktop = _vm.GetOwnDesktopBounds();
        if (desktop is null) return;

        var left = desktop.Left;
        var top  = desktop.Top;
        var w    = desktop.Width;
        var h    = desktop.Height;
        var state = desktop.State;

        var allMonitors = new WindowArrangerService().GetAllMonitors();
        // Picks the monitor whose work area overlaps the saved rectangle most. Example: left 1800
        // and width 400 against a work area from 0 to 1920 give an overlap width of 1920 - 1800 =
        // 120.
        var best = allMonitors
            .Select(m =>
            {
                var wr = m.WorkArea;
                var ox  = Math.Max(0, Math.Min(left + w, wr.Right)  - Math.Max(left, wr.Left));
                var oy  = Math.Max(0, Math.Min(top  + h, wr.Bottom) - Math.Max(top,  wr.Top));
                return (Monitor: m, Overlap: ox * oy, Width: ox, Height: oy);
            })
            .OrderByDescending(x => x.Overlap)
            .FirstOrDefault();

        // Restores nothing unless at least 200×100 px of the saved rectangle lies on some monitor.
        if (best.Monitor is null || best.Width < 200 || best.Height < 100)
            return;

        var wa = best.Monitor.WorkArea;
        // The size is shrunk to the work area before clamping, so the clamp range is never
        // inverted. Example: left 1800 and width 400 on a 1920-wide area become left 1520.
        w = Math.Min(w, wa.Width);
        h = Math.Min(h, wa.Height);
        left = Math.Clamp(left, wa.Left, wa.Right  - w);
        top  = Math.Clamp(top,  wa.Top,  wa.Bottom - h);

        // Setting Normal first makes Left, Top, Width and Height apply as the restore geometry.
        // Only Maximized is then re-applied; a saved Minimized state opens as Normal.
        WindowState = WindowState.Normal;
        Left = left;
        Top  = top;
        Width  = w;
        Height = h;

        // Restore maximized state if it was previously
        if (state == WindowState.Maximized)
            WindowState = WindowState.Maximized;
    }

    private void ApplySyncLogVisibility(bool show)
    {
        if (show)
        {
            // The row heights are set together with visibility, so a hidden log leaves no empty 4
            // px plus 180 px band.
            LogSplitterRow.Height = new GridLength(4);
            LogPanelRow.Height = new GridLength(180);
            LogSplitter.Visibility = Visibility.Visible;
            SyncLogPanelControl.Visibility = Visibility.Visible;
        }
        else
        {
            LogSplitterRow.Height = new GridLength(0);
            LogPanelRow.Height = new GridLength(0);
            LogSplitter.Visibility = Visibility.Collapsed;
            SyncLogPanelControl.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The mode is recomputed first, because the sidebar clamp is skipped in Compact mode. Row
    /// heights are recalculated only when the height changed.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Layout mode switch only
        var newMode = ComputeLayoutMode();
        if (newMode != _layoutMode)
            ApplyLayoutMode(newMode);

        // Sidebar ceiling — protect Content on Normal/Wide
        if (_layoutMode != LayoutMode.Compact)
            ClampSidebarToProtectContent();

        // Row heights proportional recalc
        if (e.HeightChanged)
            ScheduleRowRecalc();

        // Geometry persist — resize counts as geometry change
        DebounceSaveBounds();
    }

    /// <summary>
    /// Relax the min constraints for a tiled restore,
    /// but attach a <see cref="SizeChanged"/> ratchet that raises the min again
    /// as the window grows, up to the original min.
    /// This preserves the min-size safety net for manual shrink gestures.
    /// </summary>
    private double _tiledOrigMinWidth;
    private double _tiledOrigMinHeight;
    private bool _tiledMinRelaxed;

    /// <summary>
    /// Only the first call stores the original minimums and attaches the ratchet, so repeated calls
    /// keep the real originals and subscribe once.
    /// </summary>
    public void RelaxMinSizeForTiling()
    {
        if (!_tiledMinRelaxed)
        {
            _tiledOrigMinWidth = MinWidth;
            _tiledOrigMinHeight = MinHeight;
            _tiledMinRelaxed = true;
            SizeChanged += TiledMinSizeRatchet;
        }
        MinWidth = 0;
        MinHeight = 0;
    }

    /// <summary>
    /// Example: an original MinWidth of 800 with the window grown to 600 sets MinWidth to 600, so
    /// the window can no longer be shrunk below 600. Once both minimums reach their originals, the
    /// handler detaches and relaxing is possible again.
    /// </summary>
    private void TiledMinSizeRatchet(object sender, SizeChangedEventArgs e)
    {
        // Ratchet minimum upward as the window grows past the threshold.
        var newWidth = Math.Min(_tiledOrigMinWidth, ActualWidth);
        var newHeight = Math.Min(_tiledOrigMinHeight, ActualHeight);

        if (newWidth > MinWidth) MinWidth = newWidth;
        if (newHeight > MinHeight) MinHeight = newHeight;

        // Once fully restored to original min, detach and clear the flag.
        if (MinWidth >= _tiledOrigMinWidth && MinHeight >= _tiledOrigMinHeight)
        {
            SizeChanged -= TiledMinSizeRatchet;
            _tiledMinRelaxed = false;
        }
    }

    private void ClampSidebarToProtectContent()
    {
        // A Star or Auto sidebar width is left alone. When the splitter column is not absolute, 4
        // px is assumed.
        if (!LeftPanelColumn.Width.IsAbsolute) return;

        var splitterW = SplitterColumn.Width.IsAbsolute ? SplitterColumn.Width.Value : 4;
        var availableForSidebar = ActualWidth - splitterW - ContentMinWidth;
        // The column's MinWidth wins over ContentMinWidth. Example: with ActualWidth 900 and
        // ContentMinWidth 500, the sidebar is capped at 396; the capped width is also stored for
        // later restores.
        availableForSidebar = Math.Max(availableForSidebar, LeftPanelColumn.MinWidth);

        if (LeftPanelColumn.Width.Value > availableForSidebar)
        {
            LeftPanelColumn.Width = new GridLength(availableForSidebar);
            _savedLeftWidth = LeftPanelColumn.Width;
        }
    }

    /// <summary>
    /// Determines layout mode from current window width and window height.
    /// </summary>
    private LayoutMode ComputeLayoutMode()
    {
        // Below CompactThreshold the mode is Compact, and at or above NarrowThreshold it is Wide.
        // In between, the mode is Compact only when the estimated left-panel height exceeds the
        // window height times CompactDensityRatio.
        var w = ActualWidth;

        if (w < CompactThreshold)
            return LayoutMode.Compact;

        if (w >= NarrowThreshold)
            return LayoutMode.Wide;

        // Width in Narrow zone → estimate whether panels fit top-down.
        var leftPanelContentHeight = EstimateLeftPanelHeight();
        var windowHeight = ActualHeight;

        if (leftPanelContentHeight > windowHeight * CompactDensityRatio)
            return LayoutMode.Compact;

        return LayoutMode.Narrow;
    }

    private double EstimateLeftPanelHeight()
    {
        // The estimate is five headers plus each section's rows, with EmptyStateH standing in for
        // an empty section. Docs count at most MaxDocVis rows, and 150 is added as minimum content
        // space. Group headers are counted only for groups with ShowHeader set.
        return 5 * PanelHeaderH
            + (_vm.RepoItems.Count > 0 ? _vm.RepoItems.Count * RepoItemH : EmptyStateH)
            + (_vm.ScriptGroups.Count > 0 ? _vm.ScriptGroups.Sum(g => (g.ShowHeader ? GroupHeaderH : 0) + g.Scripts.Count * ScriptItemH) : EmptyStateH)
            + (_vm.LinkItems.Count > 0 ? _vm.LinkItems.Count * LinkItemH : EmptyStateH)
            + (_vm.DocItems.Count > 0 ? Math.Min(_vm.DocItems.Count, MaxDocVis) * DocItemH : EmptyStateH)
            + 150; // Minimum content space
    }

    private void ApplyLayoutMode(LayoutMode mode)
    {
        // _compactMode mirrors the mode, so Compact can be tested without comparing the enum.
        _layoutMode = mode;
        _compactMode = mode == LayoutMode.Compact;

        if (mode == LayoutMode.Compact)
        {
            // Sidebar → collapse with fixed width, preserve saved for restore
            if (LeftPanelColumn.Width.IsAbsolute && LeftPanelColumn.Width.Value > 0)
                _savedLeftWidth = LeftPanelColumn.Width;
            // Compact shrinks the sidebar to its MinWidth. The previous width is kept in
            // _savedLeftWidth only when it was a positive absolute value.
            LeftPanelColumn.Width = new GridLength(LeftPanelColumn.MinWidth);
            LeftPanelColumn.MaxWidth = 400;
            SplitterColumn.Width = new GridLength(4);
            MainColumn.Width = new GridLength(1, GridUnitType.Star);
            MainSplitter.Visibility = Visibility.Visible;
            MainTabControl.Visibility = Visibility.Visible;
        }
        else
        {
            LeftPanelColumn.MaxWidth = 400;

            // Clamp the width to available space, leaving room for ContentMinWidth
            const double splitterW = 4;
            var maxForSidebar = Math.Max(LeftPanelColumn.MinWidth, ActualWidth - splitterW - ContentMinWidth);
            // Outside Compact, the saved width is restored but capped to leave ContentMinWidth
            // plus the 4 px splitter. A Star or Auto saved width passes through unchanged.
            var clampedWidth = _savedLeftWidth.IsAbsolute && _savedLeftWidth.Value > maxForSidebar
                ? new GridLength(maxForSidebar)
                : _savedLeftWidth;
            LeftPanelColumn.Width = clampedWidth;

            SplitterColumn.Width = new GridLength(splitterW);
            MainColumn.Width = new GridLength(1, GridUnitType.Star);
            MainSplitter.Visibility = Visibility.Visible;
            MainTabControl.Visibility = Visibility.Visible;
        }

        // The hamburger button and the edge hover zone are collapsed in every mode.
        HamburgerContainer.Visibility = Visibility.Collapsed;
        EdgeHoverZone.Visibility = Visibility.Collapsed;

        _vm.IsNarrowMode = (mode == LayoutMode.Narrow);

        ScheduleRowRecalc();
    }

    private void TitleBarGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateTitleBarOverflow();
    }

    /// <summary>
    /// Measures ActualWidth of each TitleBarGrid child with all potentially-collapsed
    /// buttons visible. Must be called BEFORE any of them are set to Collapsed,
    /// otherwise ActualWidth reads 0 and the priority algorithm cannot reserve their space.
    /// </summary>
    private void CaptureTitleMetrics()
    {
        // The flag is set only when the icon, File and overflow widths all measured above zero. A
        // call made before the bar is laid out therefore measures again next time.
        if (_titleMetricsCaptured) return;

        TitleFileButton.Visibility = Visibility.Visible;
        TitleEditButton.Visibility = Visibility.Visible;
        TitleViewButton.Visibility = Visibility.Visible;
        TitleDevButton.Visibility = Visibility.Visible;
        TitleAboutButton.Visibility = Visibility.Visible;
        TitleSnapButton.Visibility = Visibility.Visible;
        TitleOverflowButton.Visibility = Visibility.Visible;

        // UpdateLayout forces a synchronous measure, so each ActualWidth read below reflects the
        // buttons just made visible.
        TitleBarGrid.UpdateLayout();

        _wIcon = AppIconButton.ActualWidth;
        _wFile = TitleFileButton.ActualWidth;
        _wEdit = TitleEditButton.ActualWidth;
        _wView = TitleViewButton.ActualWidth;
        _wDev = TitleDevButton.ActualWidth;
        _wAbout = TitleAboutButton.ActualWidth;
        _wSnap = TitleSnapButton.ActualWidth;
        _wOverflow = TitleOverflowButton.ActualWidth;

        if (_wIcon > 0 && _wFile > 0 && _wOverflow > 0)
            _titleMetricsCaptured = true;
    }
}
