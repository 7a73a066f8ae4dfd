/*
 * Builds the custom title bar's behaviour for a chromeless main window: a responsive layout that
 * hides menu buttons as the bar narrows, caption dragging, the native system menu on right-click,
 * and menubar-style menus. UpdateTitleBarOverflow measures the free width and hands a tier to
 * ApplyTitleTier, and MenubarTargets only offers buttons that are visible. Each Open*Menu helper
 * builds a fresh ContextMenu from a Build*MenuItems method and passes it to SetMenubarSession.
 * That call sets the shared _menubarSessionActive and _activeMenuButton fields, which the click,
 * MouseEnter and PreviewMouseMove handlers read to toggle a menu or sweep to another one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Ixronex.Helpers;
using Ixronex.ViewModels;
using Ixronex.Views;

namespace Ixronex
{
    public partial class MainWindow
    {
        // ==============================================================
        // TITLE BAR — responsive overflow
        // ==============================================================

        /// <summary>
        /// Compares the width left beside the centre stack with the captured widths
        /// of the menu buttons and the icon. If everything fits, all menu buttons are
        /// shown; if only the icon, File and the chevron fit, the chevron replaces the
        /// other buttons; otherwise only the icon remains.
        /// </summary>
        private void UpdateTitleBarOverflow()
        {
            // A nested call made while this one is still running returns at once, so the margin
            // and visibility changes below can't start a second recalculation. It also does
            // nothing before the window is loaded, when widths are still zero.
            if (_inTitleRecalc || !IsLoaded || TitleBarGrid == null) return;
            // The flag is cleared in the finally block, so an early return or an exception can't
            // leave the bar frozen.
            _inTitleRecalc = true;
            try
            {
                // The stored widths are needed even for collapsed buttons, so they are captured
                // first; if they aren't available yet the layout is left as it is.
                CaptureTitleMetrics();
                if (!_titleMetricsCaptured) return;

                // A bar that hasn't been measured yet (width 0) gives no usable budget.
                double barWidth = TitleBarGrid.ActualWidth;
                if (barWidth <= 0) return;

                // desktopBase is the space the desktop label takes, including its left margin, or
                // 0 while the label is collapsed.
                double desktopBase = TitleDesktopText.Visibility == Visibility.Visible
                    ? TitleDesktopText.ActualWidth + TitleDesktopText.Margin.Left
                    : 0;

                // The centre panel is pushed right by the label's width; the margin is only
                // assigned when it changes, to avoid an extra layout pass.
                Thickness newCenterMargin = new Thickness(desktopBase, 0, 0, 0);
                if (TitleCenterPanel.Margin != newCenterMargin) TitleCenterPanel.Margin = newCenterMargin;

                // Use the desired width of the project combo (what it wants), not its
                // allocated width (which is constrained by the window size).
                double comboW = ProjectComboBox.DesiredSize.Width;
                // DesiredSize is still zero until the combo has been measured, so its allocated
                // width is used instead.
                if (comboW <= 0) comboW = ProjectComboBox.ActualWidth;
                // The label width is counted on both sides so the stack stays centred, plus 24 of
                // padding, and never less than 120. Example: comboW 200 and desktopBase 40 give
                // 200 + 80 + 24 = 304.
                double centerStackW = Math.Max(120.0, comboW + 2 * desktopBase + 24);
                // Example: a 900-wide bar with a 304-wide centre stack leaves a budget of 596 for
                // the buttons beside it.
                double budget = barWidth - centerStackW;

                // The wide tier needs the icon, every menu button and the snapshot button; the
                // narrow tier needs only the icon, File and the overflow chevron.
                double wideNeeded = _wIcon + _wFile + _wEdit + _wView + _wDev + _wAbout + _wSnap;
                double narrowNeeded = _wIcon + _wFile + _wOverflow;
                // Example: a budget of 596 against wideNeeded 650 and narrowNeeded 150 selects
                // Narrow; a budget below 150 selects Compact.
                LayoutMode tier = budget >= wideNeeded ? LayoutMode.Wide
                                : budget >= narrowNeeded ? LayoutMode.Narrow
                                : LayoutMode.Compact;

                // ApplyTitleTier only toggles button visibility; the icon is not touched here and
                // stays as it is in every tier.
                ApplyTitleTier(tier);
            }
            finally
            {
                // Cleared even after an early return, so later layout passes can recalculate
                // again.
                _inTitleRecalc = false;
            }
        }

        /// <summary>
        /// Maps a tier to visibility: Wide shows the full set, Narrow shows File plus the chevron,
        /// and Compact collapses all of these buttons. Collapsed rather than Hidden, so hidden
        /// buttons give their width back to the bar.
        /// </summary>
        private void ApplyTitleTier(LayoutMode tier)
        {
            Visibility V(bool show) => show ? Visibility.Visible : Visibility.Collapsed;
            TitleFileButton.Visibility     = V(tier == LayoutMode.Wide || tier == LayoutMode.Narrow);
            TitleEditButton.Visibility     = V(tier == LayoutMode.Wide);
            TitleViewButton.Visibility     = V(tier == LayoutMode.Wide);
            TitleDevButton.Visibility      = V(tier == LayoutMode.Wide);
            TitleAboutButton.Visibility    = V(tier == LayoutMode.Wide);
            TitleSnapButton.Visibility     = V(tier == LayoutMode.Wide);
            // The chevron appears only in Narrow; in Wide it isn't needed, and in Compact it
            // doesn't fit.
            TitleOverflowButton.Visibility = V(tier == LayoutMode.Narrow);
        }

        /// <summary>
        /// A true flag maps to the Compact layout and false maps to Wide; there is no path to
        /// Narrow through this method.
        /// </summary>
        private void ApplyCompactMode(bool compact) => ApplyLayoutMode(compact ? LayoutMode.Compact : LayoutMode.Wide);

        // ==============================================================
        // CHROMELESS DRAWER
        // ==============================================================

        private void DrawerToggle_Click(object sender, RoutedEventArgs e) { }

        private void DrawerBackdrop_MouseDown(object sender, MouseButtonEventArgs e) { }

        // ==============================================================
        // SIDEBAR INTERACTIONS
        // ==============================================================

        private void ProjectMenuButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's own context menu on left-click, anchored to the button; a button
            // without a menu does nothing.
            if (sender is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }

        private void ProjectComboBoxOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The overlay covers the combo and takes its clicks, so the drop-down is toggled by
            // hand, and the event is marked handled so the combo doesn't toggle it a second time.
            ProjectComboBox.IsDropDownOpen = !ProjectComboBox.IsDropDownOpen;
            e.Handled = true;
        }

        private void ProjectComboBoxOverlay_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The event is only marked handled when the combo has a context menu to show;
            // otherwise the right-click keeps bubbling.
            if (ProjectComboBox.ContextMenu is { } cm)
            {
                cm.PlacementTarget = ProjectComboBox;
                cm.IsOpen = true;
                e.Handled = true;
            }
        }

        // ==============================================================
        // DRAG + REPLACEMENT SYSTEM MENU
        // ==============================================================

        private void TitleDragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click on the drag area toggles between maximized and normal, like a native
            // caption.
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
                e.Handled = true;
                return;
            }

            // Triple and later clicks in the same burst are ignored, so the second click of a
            // double-click can't start a drag.
            if (e.ClickCount != 1)
                return;

            IntPtr hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // DragMove can't pull a maximized window off its position, so the click is handed to
            // the OS as a press on the caption. The OS then runs its own drag loop, which lets a
            // maximized window be dragged off.
            if (WindowState == WindowState.Maximized)
            {
                Win32Api.ReleaseCapture();
                // ReleaseCapture drops the WPF mouse capture first, so the OS can take over the
                // mouse for the drag.
                Win32Api.SendMessage(hWnd, 0xA1 /*WM_NCLBUTTONDOWN*/, new IntPtr(2) /*HTCAPTION*/, IntPtr.Zero);
                return;
            }

            // Normal and minimized windows use the managed drag loop, which returns when the
            // button is released.
            DragMove();
        }

        private void TitleDragArea_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Buttons and the project combo keep their own WPF menus; a right-click
            // anywhere else on the bar shows the Win32 system menu below.
            for (DependencyObject? depObj = e.OriginalSource as DependencyObject;
                 depObj != null && depObj != TitleBarGrid;
                 depObj = System.Windows.Media.VisualTreeHelper.GetParent(depObj))
            {
                // The walk goes up from the clicked element and stops at the grid. A button or the
                // project combo on the path keeps its own menu, so the event is left unhandled for
                // them.
                if (depObj is System.Windows.Controls.Primitives.ButtonBase) return;
                if (depObj == ProjectComboBoxOverlay || depObj == ProjectComboBox) return;
            }

            // Marked handled so no WPF context menu also opens for the bar.
            e.Handled = true;

            IntPtr hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Passing false returns the window's current system menu rather than resetting it.
            IntPtr hMenu = Win32Api.GetSystemMenu(hWnd, false);
            // A zero handle means there is no system menu, so nothing is shown.
            if (hMenu == IntPtr.Zero) return;

            bool isMax = WindowState == WindowState.Maximized;
            bool isMin = WindowState == WindowState.Minimized;

            // The state flags are combined with the by-command flag, so the items below are found
            // by command ID, not by position; 1 greys an item out.
            uint State(bool enabled) => 0u /*MF_BYCOMMAND*/ | (enabled ? 0u /*MF_ENABLED*/ : 1u /*MF_GRAYED*/);
            // Restore is enabled only when the window isn't in the normal state.
            Win32Api.EnableMenuItem(hMenu, 0xF120u /*SC_RESTORE*/,
                State(isMax || isMin));
            Win32Api.EnableMenuItem(hMenu, 0xF010u /*SC_MOVE*/,
                State(!isMax));
            // Size, minimize and maximize are greyed out when ResizeMode is NoResize. Move and
            // size are also greyed out while maximized.
            Win32Api.EnableMenuItem(hMenu, 0xF000u /*SC_SIZE*/,
                State(!isMax && ResizeMode != ResizeMode.NoResize));
            Win32Api.EnableMenuItem(hMenu, 0xF020u /*SC_MINIMIZE*/,
                State(!isMin && ResizeMode != ResizeMode.NoResize));
            Win32Api.EnableMenuItem(hMenu, 0xF030u /*SC_MAXIMIZE*/,
                State(!isMax && ResizeMode != ResizeMode.NoResize));

            // The menu opens at the cursor's screen position; if that can't be read, no menu is
            // shown.
            if (!Win32Api.GetCursorPos(out var pt)) return;
            // With return-command mode the chosen command ID comes back as the result instead of
            // being posted, and 0 means the menu was dismissed.
            int cmd = Win32Api.TrackPopupMenuEx(hMenu, 0x0102u /*TPM_RETURNCMD | TPM_RIGHTBUTTON*/, pt.X, pt.Y, hWnd, IntPtr.Zero);
            if (cmd != 0)
            {
                // The chosen command is posted back to this window as a system command, so
                // restore, move, close and the rest act as with a native menu.
                Win32Api.PostMessage(hWnd, 0x0112 /*WM_SYSCOMMAND*/, new IntPtr(cmd), IntPtr.Zero);
            }
        }

        // ==============================================================
        // MENUBAR-STYLE MENU SWITCHING (title-bar buttons only)
        // ==============================================================

        /// <summary>
        /// Called by each Open*Menu() helper. Marks the chosen button as the
        /// "active" one in the current menubar session so moving onto the
        /// *other* menu buttons can swap menus by switching the Tag, closing
        /// the old ContextMenu, and opening the new one.
        /// </summary>
        private void SetMenubarSession(Button btn, ContextMenu cm)
        {
            // Force-close whatever was last open so its Closed handler can't
            // race ahead and wipe out the new session state after we've set it.
            var previous = _activeMenuButton;

            // The new button is recorded before the previous menu is closed, so the previous
            // menu's Closed handler sees that it has been superseded.
            _menubarSessionActive = true;
            _activeMenuButton = btn;

            // Example: File is open and the user sweeps onto Edit. _activeMenuButton is already
            // Edit, so File's Closed handler clears only File's Tag and leaves the session active.
            if (previous != null)
            {
                previous.Tag = null;
                if (previous.ContextMenu?.IsOpen == true)
                    previous.ContextMenu.IsOpen = false;
            }

            // The "Active" Tag marks the open button, so it can look pressed while its menu is
            // shown.
            btn.Tag = "Active";
            cm.Placement = PlacementMode.Bottom;
            cm.PlacementTarget = btn;
            // A new ContextMenu is built on every open and stored on the button, so the click
            // handlers can find and close the menu that is open now.
            btn.ContextMenu = cm;

            // Track the cursor inside the menu so the user can sweep across the
            // *other* title-bar menu buttons to open them without another click.
            cm.PreviewMouseMove += MenubarContextMenu_PreviewMouseMove;

            // The handlers are attached to a menu built for this single opening, so they go away
            // with it; the mouse-move handler is still detached to end the sweep tracking.
            cm.Closed += (_, _) =>
            {
                cm.PreviewMouseMove -= MenubarContextMenu_PreviewMouseMove;
                btn.Tag = null;
                // The session ends only if this button is still the active one, so a real
                // dismissal clears the state but a switch to another button doesn't.
                if (_activeMenuButton != btn) return;  // Superseded by a switch.
                _menubarSessionActive = false;
                _activeMenuButton = null;
            };
            // The menu opens only after the session state and the Closed handler are in place.
            cm.IsOpen = true;
        }

        /// <summary>
        /// MouseEnter handler wired up on every title-bar menu button. When a
        /// menubar session is active we close the currently-open menu and
        /// reopen the one whose button was just entered.
        /// </summary>
        private void TitleMenuButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // Outside a session, hovering over a menu button does nothing.
            if (!_menubarSessionActive) return;
            if (sender is not Button btn) return;
            SwitchMenubarTo(btn);
        }

        /// <summary>
        /// Each entry pairs a button with the opener that reopens its menu. The snapshot button
        /// isn't listed, so it takes no part in sweeping, and a collapsed button yields nothing.
        /// </summary>
        private IEnumerable<(Button btn, Action<Button> reopen)> MenubarTargets()
        {
            // Only visible buttons contribute, otherwise the user could sweep
            // over a hidden button while a menu was open and accidentally open
            // the wrong menu.
            if (AppIconButton.Visibility == Visibility.Visible)
                yield return (AppIconButton, OpenAppIconMenu);
            if (TitleFileButton.Visibility == Visibility.Visible)
                yield return (TitleFileButton, OpenTitleFileMenu);
            if (TitleEditButton.Visibility == Visibility.Visible)
                yield return (TitleEditButton, OpenTitleEditMenu);
            if (TitleViewButton.Visibility == Visibility.Visible)
                yield return (TitleViewButton, OpenTitleViewMenu);
            if (TitleDevButton.Visibility == Visibility.Visible)
                yield return (TitleDevButton, OpenTitleDevMenu);
            if (TitleAboutButton.Visibility == Visibility.Visible)
                yield return (TitleAboutButton, OpenTitleAboutMenu);
            if (TitleOverflowButton.Visibility == Visibility.Visible)
                yield return (TitleOverflowButton, OpenOverflowMenu);
        }

        /// <summary>
        /// While a menu is open it holds the mouse, so the title-bar buttons get no MouseEnter; the
        /// menu's own mouse moves are tested against each button's screen rectangle instead.
        /// </summary>
        private void MenubarContextMenu_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_menubarSessionActive) return;
            // The position is taken relative to the window and turned into screen coordinates, so
            // it can be compared with the button rectangles from PointToScreen.
            var mp = PointToScreen(e.GetPosition(this));
            foreach (var (btn, _) in MenubarTargets())
            {
                // The button whose menu is already open is skipped; the first other visible button
                // under the cursor wins.
                if (ReferenceEquals(btn, _activeMenuButton)) continue;
                if (!HitTestButtonScreenRect(btn, mp)) continue;
                SwitchMenubarTo(btn);
                return;
            }
        }

        private static bool HitTestButtonScreenRect(Button btn, Point screenPt)
        {
            // A collapsed or unmeasured button has zero size and can never be hit.
            if (btn.ActualWidth <= 0 || btn.ActualHeight <= 0) return false;
            // The button's top-left corner and its actual size give its rectangle in screen
            // coordinates.
            var topLeft = btn.PointToScreen(new Point(0, 0));
            var rect = new Rect(topLeft, new Size(btn.ActualWidth, btn.ActualHeight));
            return rect.Contains(screenPt);
        }

        private void SwitchMenubarTo(Button btn)
        {
            // A switch started while another one is still opening its menu is ignored, because
            // closing and opening menus can raise more mouse events.
            if (_menuSwitchInProgress) return;
            if (ReferenceEquals(btn, _activeMenuButton)) return;  // already open
            // The opener is looked up among the visible targets, so a hidden button, or one that
            // isn't a target, opens nothing.
            foreach (var (b, reopen) in MenubarTargets())
            {
                if (!ReferenceEquals(b, btn)) continue;
                try
                {
                    // The flag is reset in the finally block, so a failing opener can't block
                    // every later switch.
                    _menuSwitchInProgress = true;
                    reopen(btn);
                }
                finally
                {
                    _menuSwitchInProgress = false;
                }
                return;
            }
        }

        // ── Title-bar menu openers (build + show the WPF ContextMenu) ─
        // Shared by the primary click handler (toggle) and the menubar
        // switching (force-open, used to swap menus during a single open
        // session). A click on the active button closes its menu; otherwise
        // the menu is always replaced.

        private void TitleFileButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            // A click on the button whose menu is open closes that menu, and the Closed handler
            // then ends the session; any other click opens this button's menu. The Edit, View,
            // Dev, About and app-icon handlers below follow the same pattern.
            if (_menubarSessionActive && _activeMenuButton == btn)
            {
                // Second click on the active button = toggle off
                if (btn.ContextMenu?.IsOpen == true) btn.ContextMenu.IsOpen = false;
                e.Handled = true;
                return;
            }
            // Opening the menu replaces any menu that is open on another button, through
            // SetMenubarSession.
            OpenTitleFileMenu(btn);
            e.Handled = true;
        }

        private void TitleEditButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            if (_menubarSessionActive && _activeMenuButton == btn)
            {
                if (btn.ContextMenu?.IsOpen == true) btn.ContextMenu.IsOpen = false;
                e.Handled = true;
                return;
            }
            OpenTitleEditMenu(btn);
            e.Handled = true;
        }

        private void TitleViewButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            if (_menubarSessionActive && _activeMenuButton == btn)
            {
                if (btn.ContextMenu?.IsOpen == true) btn.ContextMenu.IsOpen = false;
                e.Handled = true;
                return;
            }
            OpenTitleViewMenu(btn);
            e.Handled = true;
        }

        /// <summary>
        /// The items are rebuilt on each open, so check states and enabled commands show the view
        /// model's current state.
        /// </summary>
        private void OpenTitleFileMenu(Button btn)
        {
            var cm = new ContextMenu();
            BuildFileMenuItems(cm.Items);
            SetMenubarSession(btn, cm);
        }

        private void OpenTitleEditMenu(Button btn)
        {
            var cm = new ContextMenu();
            BuildEditMenuItems(cm.Items);
            SetMenubarSession(btn, cm);
        }

        private void OpenTitleViewMenu(Button btn)
        {
            var cm = new ContextMenu();
            BuildViewMenuItems(cm.Items);
            SetMenubarSession(btn, cm);
        }

        private void TitleDevButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            if (_menubarSessionActive && _activeMenuButton == btn)
            {
                if (btn.ContextMenu?.IsOpen == true) btn.ContextMenu.IsOpen = false;
                e.Handled = true;
                return;
            }
            OpenTitleDevMenu(btn);
            e.Handled = true;
        }

        private void OpenTitleDevMenu(Button btn)
        {
            var cm = new ContextMenu();
            BuildDevMenuItems(cm.Items);
            SetMenubarSession(btn, cm);
        }

        private void TitleAboutButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            if (_menubarSessionActive && _activeMenuButton == btn)
            {
                if (btn.ContextMenu?.IsOpen == true) btn.ContextMenu.IsOpen = false;
                e.Handled = true;
                return;
            }
            OpenTitleAboutMenu(btn);
            e.Handled = true;
        }

        private void OpenTitleAboutMenu(Button btn)
        {
            var cm = new ContextMenu();
            BuildAboutMenuItems(cm.Items);
            SetMenubarSession(btn, cm);
        }

        // ==============================================================
        // SHARED MENU BUILDERS
        // ==============================================================

        static void RunMenuCommand(System.Windows.Input.ICommand cmd)
        {
            // A null command, or one whose CanExecute is false, is skipped.
            if (cmd != null && cmd.CanExecute(null)) cmd.Execute(null);
        }

        private void BuildFileMenuItems(ItemCollection items)
        {
            items.Add(new MenuItem { Header = "프로젝트 추가        (Ctrl+N)", Command = _vm.AddProjectCommand });
            items.Add(new MenuItem { Header = "프로젝트 순서 편집…  (Ctrl+Shift+O)", Command = _vm.OpenProjectOrderCommand });
            items.Add(new Separator());
            items.Add(new MenuItem { Header = "Quick Note  (Ctrl+Shift+N)",
                Command = new RelayCommand(_ => OpenQuickNoteWindow()) });
            items.Add(new MenuItem { Header = "Search       (Ctrl+Shift+F)",
                Command = new RelayCommand(_ => OpenSearchTab()) });
            // The async calls are started and their tasks discarded, so the menu command returns
            // at once.
            items.Add(new MenuItem { Header = "Open File…   (Ctrl+P)",
                Command = new RelayCommand(_ => { _ = ShowQuickOpenAsync(); }) });
            items.Add(new MenuItem { Header = "Search All   (Ctrl+K)",
                Command = new RelayCommand(_ => { _ = ShowUniversalSearchAsync(); }) });
            items.Add(new Separator());
            items.Add(new MenuItem { Header = "설정                 (Ctrl+,)", Command = _vm.OpenSettingsCommand });
            items.Add(new Separator());
            var quitMenuItem = new MenuItem { Header = "종료                 (Ctrl+Q)" };
            // Quit has a Click handler rather than a command, so it can choose how the application
            // shuts down.
            quitMenuItem.Click += (_, _) =>
            {
                // When the running application is the App class it shuts down through
                // ExplicitShutdown; otherwise it falls back to the standard Shutdown.
                if (System.Windows.Application.Current is App app)
                {
                    app.ExplicitShutdown();
                    return;
                }
                System.Windows.Application.Current.Shutdown();
            };
            items.Add(quitMenuItem);
        }

        private void BuildEditMenuItems(ItemCollection items)
        {
            items.Add(new MenuItem { Header = "프로젝트 설정…  (F4)", Command = _vm.ProjectSettingsCommand });
            items.Add(new Separator());
            items.Add(new MenuItem { Header = "레포 상태 갱신  (F5)", Command = _vm.RefreshCommand });
            items.Add(new Separator());
            items.Add(new MenuItem { Header = "설정…           (Ctrl+,)", Command = _vm.OpenSettingsCommand });
        }

        /// <summary>
        /// Each toggle reads its view-model flag when the menu is built, so the check marks match
        /// the panels that are shown now.
        /// </summary>
        private void BuildViewMenuItems(ItemCollection items)
        {
            // One checkbox row per panel section so the user can pick whichever
            // subset fits their workflow.
            items.Add(BuildSectionToggle("저장소",
                () => _vm.IsRepoPanelVisible,
                v => _vm.IsRepoPanelVisible = v));
            items.Add(BuildSectionToggle("링크",
                () => _vm.IsLinksPanelVisible,
                v => _vm.IsLinksPanelVisible = v));
            items.Add(BuildSectionToggle("스크립트",
                () => _vm.IsScriptsPanelVisible,
                v => _vm.IsScriptsPanelVisible = v));
            items.Add(BuildSectionToggle("문서",
                () => _vm.IsDocsPanelVisible,
                v => _vm.IsDocsPanelVisible = v));
            items.Add(BuildSectionToggle("탐색기",
                () => _vm.IsExplorerPanelVisible,
                v => _vm.IsExplorerPanelVisible = v));
            items.Add(new Separator());
            items.Add(new MenuItem { Header = "창 배열", Command = _vm.OpenWindowArrangerCommand });
            {
                var mi = new MenuItem { Header = "창 배열 초기화" };
                // Resetting the monitor grids is a plain click handler calling the view model
                // directly, not a command.
                mi.Click += (_, _) => _vm.ResetMonitorGrids();
                items.Add(mi);
            }
            items.Add(new Separator());
            items.Add(new MenuItem { Header = "모든 레포 동기화", Command = _vm.SyncAllReposCommand });
        }

        private static MenuItem BuildSectionToggle(string label, Func<bool> get, Action<bool> set)
        {
            var mi = new MenuItem { Header = label, IsCheckable = true, IsChecked = get() };
            // A checkable MenuItem flips IsChecked before it raises Click, so the handler writes
            // the new state into the view model.
            mi.Click += (s, _) => set(((MenuItem)s).IsChecked);
            return mi;
        }

        private void BuildDevMenuItems(ItemCollection items)
        {
            // The second item opens a new, non-modal TerminalContentWindow each time it is
            // clicked, owned by nothing but created with this window.
            items.Add(new MenuItem { Header = "모든 터미널 조회", Command = _vm.Dashboard.ShowAllTerminalsCommand });
            {
                var mi = new MenuItem { Header = "가상 데스크톱 터미널 내용 읽기…" };
                mi.Click += (_, _) =>
                {
                    var w = new TerminalContentWindow(this);
                    w.Show();
                };
                items.Add(mi);
            }
        }

        private void BuildAboutMenuItems(ItemCollection items)
        {
            { var mi = new MenuItem { Header = "Help" }; mi.Click += (_, _) => ShowHelp(); items.Add(mi); }
            { var mi = new MenuItem { Header = "desktop-tool.example 열기" }; mi.Click += (_, _) => OpenGitIxronexWebsite(); items.Add(mi); }
            items.Add(new Separator());
            // The version row is disabled, so it only shows the version and can't be clicked.
            items.Add(new MenuItem { Header = "Version  " + _vm.AppVersionDisplay, IsEnabled = false });
            { var mi = new MenuItem { Header = "About Ixronex…" }; mi.Click += (_, _) => ShowAbout(); items.Add(mi); }
        }

        /// <summary>
        /// Shows a modal message box owned by this window, with the shortcut list and the version
        /// in the caption.
        /// </summary>
        private void ShowHelp()
        {
            MessageBox.Show(this,
                "Ixronex 도움말\n\n" +
                "• 프로젝트와 저장소는 왼쪽 패널에서 관리합니다.\n" +
                "• 저장소 메뉴에서 Terminal, Claude, Codex를 실행할 수 있습니다.\n" +
                "• Ctrl+P: 파일 열기\n" +
                "• Ctrl+K: 전체 검색\n" +
                "• Ctrl+Shift+N: Quick Note\n" +
                "• Ctrl+Shift+F: 검색\n\n" +
                "자세한 서비스 정보는 desktop-tool.example에서 확인하세요.",
                "Ixronex Help — " + _vm.AppVersionDisplay, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Shows a modal message box owned by this window, with the version and a short
        /// description.
        /// </summary>
        private void ShowAbout()
        {
            MessageBox.Show(this,
                "Ixronex " + _vm.AppVersionDisplay +
                "\n\nGit 저장소, 개발 터미널과 AI 에이전트를 한곳에서 관리하는 Windows 데스크톱 도구입니다." +
                "\n\nWebsite: https://desktop-tool.example",
                "About Ixronex",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private static void OpenGitIxronexWebsite()
        {
            // UseShellExecute is needed for a URL to open in the default handler, because .NET
            // doesn't start URLs through the shell by default.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://desktop-tool.example") { UseShellExecute = true });
        }

        /// <summary>
        /// Bind menu item header to VM label so the menu updates when the
        /// user changes the snapshot button label in Settings.
        /// </summary>
        private MenuItem BuildSnapMenuItem()
        {
            var mi = new MenuItem { Command = _vm.TakeSnapshotCommand };
            // The header is bound to the view model instead of copied, so it changes whenever the
            // view model reports a new label.
            mi.SetBinding(MenuItem.HeaderProperty,
                new System.Windows.Data.Binding("SnapshotButtonLabel") { Source = _vm });
            return mi;
        }

        // ==============================================================
        // APP-ICON MENU
        // ==============================================================

        private void AppIconButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same toggle rule as the other title-bar buttons: a second click on the open
            // icon menu closes it.
            var btn = (Button)sender;
            if (_menubarSessionActive && _activeMenuButton == btn)
            {
                if (btn.ContextMenu?.IsOpen == true) btn.ContextMenu.IsOpen = false;
                e.Handled = true;
                return;
            }
            OpenAppIconMenu(btn);
            e.Handled = true;
        }
    }
}
