/*
 * Sizes the five stacked sections of the left panel grid (Repo, Links, Scripts, Docs and Explorer
 * in data rows 1, 3, 5, 7 and 9, with splitter rows between them) and handles the header clicks
 * and wheel gestures that resize them. RecalcLeftPanelRows is the single layout pass: it hands off
 * to ApplyFocusLayout when a section is focused, and otherwise fits saved height overrides or
 * natural heights into the available space and gives the Star to the bottom-most open section.
 * Both layouts then run the home-mode and user-hidden passes, which zero rows and splitters. The
 * input handlers do not set row heights themselves: they change collapse flags and the per-section
 * height overrides in _vm.UiState, and call ScheduleRowRecalc after changing only an override.
 * Both layouts raise _suppressOverrideSave while they write rows, and both consume the one-shot
 * _animateNextRecalc flag that the handlers arm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Ixronex.Models;
using Ixronex.Services;
using Ixronex.ViewModels;

namespace Ixronex;

public partial class MainWindow
{
    // ── Store-based row recalculation ─────────────────────────────────────────

    private void RecalcLeftPanelRows()
    {
        // Runs before the height check, so control Visibility follows the UiState flags even while
        // the panel has no measured height; before the first layout ActualHeight is 0 and no row
        // is touched.
        UpdateSectionPanelVisibility();
        if (LeftPanel.ActualHeight <= 0) return;

        // A focused section switches to the peek layout, which freezes the other rows instead of
        // balancing them.
        if (_vm.FocusedSectionId != null)
        {
            ApplyFocusLayout(_vm.FocusedSectionId);
            return;
        }

        // Logs the heights measured by the previous layout pass, before any row is rewritten.
        LogService.Log("FocusLayout",
            $"[BALANCED] panel={LeftPanel.ActualHeight:F0} rows actual: " +
            $"Repo={LeftPanel.RowDefinitions[1].ActualHeight:F0} " +
            $"Links={LeftPanel.RowDefinitions[3].ActualHeight:F0} " +
            $"Scripts={LeftPanel.RowDefinitions[5].ActualHeight:F0} " +
            $"Docs={LeftPanel.RowDefinitions[7].ActualHeight:F0} " +
            $"Explorer={LeftPanel.RowDefinitions[9].ActualHeight:F0}");

        // Raised for the whole pass; the finally clears it on every exit, including the early
        // return when availH is not positive.
        _suppressOverrideSave = true;
        try
        {
            var state    = _vm.UiState;
            var rows     = LeftPanel.RowDefinitions;
            double header   = rows[0].ActualHeight;
            // Available height excludes header row 0 and a fixed 4 pixels, e.g. a 700 panel with a
            // 40 header leaves 656.
            double availH   = LeftPanel.ActualHeight - header - 4;
            if (availH <= 0) return;

            // A section hidden by the user is treated as collapsed, so it is sized at
            // AbsMinSectionH and never gets the Star; ApplyUserHiddenSections later drops its row
            // to zero.
            bool isRepoCollapsed = state.RepoCollapsed    || !state.RepoVisible;
            bool isScriptsCollapsed = state.ScriptsCollapsed || !state.ScriptsVisible;
            bool isLinksCollapsed = state.LinksCollapsed   || !state.LinksVisible;
            bool isDocsCollapsed = state.DocsCollapsed    || !state.DocsVisible;
            bool isExplorerCollapsed = state.ExplorerCollapsed || !state.ExplorerVisible;

            // ── Natural heights from item counts ──────────────────────────
            double natRepo   = PanelHeaderH + (_vm.RepoItems.Count > 0
                               ? (_vm.RepoItems.Count + 1) * RepoItemH : EmptyStateH);
            // Natural heights keep one spare item row below the data: 4 repos give PanelHeaderH +
            // 5 × RepoItemH. Scripts counts each group's header only when shown and its scripts
            // only when expanded, plus one ScriptItemH; a shown, expanded group of 3 and a
            // headerless collapsed group give GroupHeaderH + 4 × ScriptItemH. An empty list uses
            // EmptyStateH instead.
            double natScript = PanelHeaderH + (_vm.ScriptGroups.Count > 0
                               ? _vm.ScriptGroups.Sum(g =>
                                     (g.ShowHeader ? GroupHeaderH : 0) +
                                     (g.IsExpanded ? g.Scripts.Count * ScriptItemH : 0))
                                 + ScriptItemH
                               : EmptyStateH);
            // Links are capped at five item rows including the spare one: 2 links give 3 rows,
            // while 7 links give min(8, 5) = 5 rows.
            int    linkDataCount = Math.Min(_vm.LinkItems.Count + 1, 5);
            double natLink   = PanelHeaderH + (_vm.LinkItems.Count > 0
                               ? linkDataCount * LinkItemH : EmptyStateH);
            // Docs are capped the same way at six rows, so 10 docs ask for PanelHeaderH + 6 ×
            // DocItemH.
            int    docDataCount = Math.Min(_vm.DocItems.Count + 1, 6);
            double natDoc    = PanelHeaderH + (_vm.DocItems.Count > 0
                               ? docDataCount * DocItemH : EmptyStateH);
            double natExp    = PanelHeaderH + 150; // Explorer has no intrinsic content

            // Every collapsed section still reserves AbsMinSectionH; with three sections
            // collapsed, 3 × AbsMinSectionH comes off the space the open sections share.
            double collapsedTotal = (isRepoCollapsed ? AbsMinSectionH : 0)
                                  + (isScriptsCollapsed ? AbsMinSectionH : 0)
                                  + (isLinksCollapsed ? AbsMinSectionH : 0)
                                  + (isDocsCollapsed ? AbsMinSectionH : 0)
                                  + (isExplorerCollapsed ? AbsMinSectionH : 0);
            // Clamped at zero when the collapsed floors alone exceed the available height.
            double nonCollapsedAvail = Math.Max(0, availH - collapsedTotal);

            // ── Resolve target heights for non-collapsed sections ─────────
            double tRepo   = isRepoCollapsed ? AbsMinSectionH : Math.Max(AbsMinSectionH, state.RepoHeightOverride   ?? natRepo);
            // A saved override wins over the natural height, and either is raised to
            // AbsMinSectionH; with AbsMinSectionH at 30, a stored 20 still yields 30. Collapsed
            // sections ignore their override.
            double tScript = isScriptsCollapsed ? AbsMinSectionH : Math.Max(AbsMinSectionH, state.ScriptsHeightOverride ?? natScript);
            double tLink   = isLinksCollapsed ? AbsMinSectionH : Math.Max(AbsMinSectionH, state.LinksHeightOverride   ?? natLink);
            double tDoc    = isDocsCollapsed ? AbsMinSectionH : Math.Max(AbsMinSectionH, state.DocsHeightOverride    ?? natDoc);
            double tExp    = isExplorerCollapsed ? AbsMinSectionH : Math.Max(AbsMinSectionH, state.ExplorerHeightOverride ?? natExp);

            // Only open sections count toward the demand; collapsed ones were already charged in
            // collapsedTotal.
            double sumNat  = (isRepoCollapsed ? 0 : tRepo)   + (isScriptsCollapsed ? 0 : tScript) +
                             (isLinksCollapsed ? 0 : tLink)    + (isDocsCollapsed ? 0 : tDoc)    +
                             (isExplorerCollapsed ? 0 : tExp);

            // ── Shrink non-protected sections to gain space (never grow) ──
            if (sumNat > nonCollapsedAvail)
            {
                // The overshoot to remove, e.g. a demand of 700 against 600 available gives 100.
                double required = sumNat - nonCollapsedAvail;
                // The protected section, which a header click sets, is left out of the
                // proportional pass and only shrinks if the others cannot give enough.
                string? protSection = _vm.ProtectedSectionId;
                // The three arrays share one index per section in this order, and ids must match
                // the strings used for ProtectedSectionId.
                double[] targets   = { tRepo, tScript, tLink, tDoc, tExp };
                bool[]   collapsed = { isRepoCollapsed, isScriptsCollapsed, isLinksCollapsed, isDocsCollapsed, isExplorerCollapsed };
                string[] ids       = { "Repo", "Scripts", "Links", "Docs", "Explorer" };

                // Protected goes last
                var shrinkable = new List<int>();
                for (int i = 0; i < 5; i++)
                {
                    if (!collapsed[i] && ids[i] != protSection) shrinkable.Add(i);
                }

                // Shrink non-protected proportionally (multiple passes for those hitting floor)
                while (required > 0.5 && shrinkable.Count > 0)
                {
                    // Each pass splits what is still required evenly among the sections above the
                    // floor. Sections that hit the floor drop out, and the rest is split again.
                    // With AbsMinSectionH at 30, targets 200 and 60 and 120 required: the share is
                    // 60, the 60 section gives only 30 and is removed, and the 200 section gives
                    // 60, leaving 30. The next pass takes 30 more, ending at 110 and 30.
                    double share = required / shrinkable.Count;
                    double actuallyShrunk = 0;
                    // Iterates backwards so RemoveAt(k) does not skip the next entry.
                    for (int k = shrinkable.Count - 1; k >= 0; k--)
                    {
                        int i = shrinkable[k];
                        double canShrink = targets[i] - AbsMinSectionH;
                        double shrink = Math.Min(share, canShrink);
                        targets[i] -= shrink;
                        actuallyShrunk += shrink;
                        // The half-pixel tolerance removes sections that are within rounding
                        // distance of the floor, so they do not linger in later passes.
                        if (targets[i] <= AbsMinSectionH + 0.5) shrinkable.RemoveAt(k);
                    }
                    required -= actuallyShrunk;
                    // Stops when a pass frees less than half a pixel, so tiny remainders cannot
                    // keep the loop running.
                    if (actuallyShrunk < 0.5) break;
                }

                // Last resort: shrink protected section if needed
                if (required > 0.5 && protSection != null)
                {
                    // Array.IndexOf gives -1 for a protected id outside the five names, and a
                    // collapsed protected section is already at its floor; both are skipped.
                    int pi = Array.IndexOf(ids, protSection);
                    if (pi >= 0 && !collapsed[pi])
                    {
                        double canShrink = targets[pi] - AbsMinSectionH;
                        // The protected section gives at most its height above the floor, so any
                        // remainder stays and the pixel targets can still add up to more than
                        // nonCollapsedAvail.
                        double shrink    = Math.Min(required, canShrink);
                        targets[pi] -= shrink;
                    }
                }

                // Copies the shrunk values back, because the row writes below use the named
                // targets.
                tRepo   = targets[0]; tScript = targets[1]; tLink = targets[2];
                tDoc    = targets[3]; tExp    = targets[4];
            }

            // ── Write minimum heights: non-star rows never drop below AbsMinSectionH ──
            rows[1].MinHeight = AbsMinSectionH; // Repo
            // Floors are reset on all five data rows each pass because the home-mode and
            // user-hidden passes below can drop them to 0.
            rows[3].MinHeight = AbsMinSectionH; // Links
            rows[5].MinHeight = AbsMinSectionH; // Scripts
            rows[7].MinHeight = AbsMinSectionH; // Docs
            rows[9].MinHeight = AbsMinSectionH; // Explorer

            // ── Animate: only if a collapse/expand toggle triggered this recalc ──
            bool animate = _animateNextRecalc;
            // Cleared at once, so the flag armed by one toggle animates only this pass.
            _animateNextRecalc = false;

            // ── Apply Star-sizing ──
            // The bottom-most open section (Explorer, Docs, Scripts, Links, Repo) takes the Star;
            // sections above it keep their pixel targets, sections below it sit at the minimum.
            if (!isExplorerCollapsed)
            {
                // Explorer not collapsed → its Star absorbs leftover.
                SetRowHeight(rows[1], new GridLength(tRepo,   GridUnitType.Pixel), animate); // Repo
                SetRowHeight(rows[3], new GridLength(tLink,   GridUnitType.Pixel), animate); // Links
                SetRowHeight(rows[5], new GridLength(tScript, GridUnitType.Pixel), animate); // Scripts
                SetRowHeight(rows[7], new GridLength(tDoc,    GridUnitType.Pixel), animate); // Docs
                // The Star row is written directly rather than through SetRowHeight, and it takes
                // whatever height the header, pixel and splitter rows leave.
                rows[9].MinHeight = AbsMinSectionH;
                rows[9].Height    = new GridLength(1, GridUnitType.Star);
            }
            else if (!isDocsCollapsed)
            {
                // Docs not collapsed.
                SetRowHeight(rows[1], new GridLength(tRepo,   GridUnitType.Pixel), animate);
                SetRowHeight(rows[3], new GridLength(tLink,   GridUnitType.Pixel), animate);
                SetRowHeight(rows[5], new GridLength(tScript, GridUnitType.Pixel), animate);
                rows[7].MinHeight = AbsMinSectionH;
                rows[7].Height    = new GridLength(1, GridUnitType.Star);
                // Explorer is collapsed in this branch, so it sits at the floor below the Star
                // row.
                SetRowHeight(rows[9], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
            }
            else if (!isScriptsCollapsed)
            {
                // Scripts not collapsed.
                SetRowHeight(rows[1], new GridLength(tRepo, GridUnitType.Pixel), animate);
                SetRowHeight(rows[3], new GridLength(tLink, GridUnitType.Pixel), animate);
                rows[5].MinHeight = AbsMinSectionH;
                rows[5].Height    = new GridLength(1, GridUnitType.Star);
                SetRowHeight(rows[7], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
                SetRowHeight(rows[9], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
            }
            else if (!isLinksCollapsed)
            {
                // Links not collapsed.
                SetRowHeight(rows[1], new GridLength(tRepo, GridUnitType.Pixel), animate);
                rows[3].MinHeight = AbsMinSectionH;
                rows[3].Height    = new GridLength(1, GridUnitType.Star);
                SetRowHeight(rows[5], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
                SetRowHeight(rows[7], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
                SetRowHeight(rows[9], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
            }
            else if (!isRepoCollapsed)
            {
                // Only Repo is open: it takes the Star.
                rows[1].MinHeight = AbsMinSectionH;
                rows[1].Height    = new GridLength(1, GridUnitType.Star);
                SetRowHeight(rows[3], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
                SetRowHeight(rows[5], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
                SetRowHeight(rows[7], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
                SetRowHeight(rows[9], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
            }
            else
            {
                // All collapsed: every section sits at its minimum height.
                SetRowHeight(rows[1], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
                SetRowHeight(rows[3], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
                SetRowHeight(rows[5], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
                SetRowHeight(rows[7], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
                SetRowHeight(rows[9], new GridLength(AbsMinSectionH, GridUnitType.Pixel), animate);
            }
            // Splitter enablement follows the collapse flags here; ApplyHomeModeRowHiding and
            // ApplySplitterRow may override it afterwards.
            RepoScriptsSplitter.IsEnabled = !isRepoCollapsed;
            ScriptsLinksSplitter.IsEnabled = !isScriptsCollapsed;
            LinksDocsSplitter.IsEnabled = !isScriptsCollapsed;
            DocsExplorerSplitter.IsEnabled = !isDocsCollapsed && !isExplorerCollapsed;

            // Order matters: home-mode hiding sets splitter rows 4 and 6 first, then the
            // user-hidden pass may rewrite splitter rows and move the Star, and only then does
            // SyncSplitterVisibility read the final heights.
            ApplyHomeModeRowHiding(rows, animate);
            ApplyUserHiddenSections(rows, animate);
            SyncSplitterVisibility();
        }
        finally
        {
            _suppressOverrideSave = false;
        }
    }

    // Home mode only surfaces Repo + Scripts + Explorer. Collapse Links/Docs rows (and their flanking
    // splitters) to zero height so neither the layout pass nor the star-promotion rule over-allocates
    // the hidden panels; re-entering a multi-repo mode lets the regular flow restore their heights.
    // ════════════════════════════════════════════════════════════════════════
    //  SECTION VISIBILITY HELPERS
    // ════════════════════════════════════════════════════════════════════════

    private void ApplyHomeModeRowHiding(System.Collections.Generic.IList<RowDefinition> rows, bool animate)
    {
        bool isHomeMode    = _vm.IsHomeMode;
        // Splitter rows 4 and 6 lie below Links and above Docs; they are set back to one pixel
        // whenever home mode is off, before the early return.
        rows[4].Height  = new GridLength(isHomeMode ? 0 : 1);
        rows[6].Height  = new GridLength(isHomeMode ? 0 : 1);
        if (!isHomeMode) return;
        // MinHeight must drop to 0 first, otherwise the floor would hold these zero-height rows at
        // AbsMinSectionH.
        rows[3].MinHeight = 0; rows[7].MinHeight = 0;
        SetRowHeight(rows[3], new GridLength(0, GridUnitType.Pixel), animate);
        SetRowHeight(rows[7], new GridLength(0, GridUnitType.Pixel), animate);
        // Replaces the enablement set by the calling layout; after ApplyFocusLayout this turns
        // RepoScriptsSplitter and DocsExplorerSplitter back on.
        ScriptsLinksSplitter.IsEnabled = false;
        LinksDocsSplitter.IsEnabled    = false;
        RepoScriptsSplitter.IsEnabled  = true;
        DocsExplorerSplitter.IsEnabled = true;
    }

    // ── UpdateSectionPanelVisibility ──────────────────────────────────────────
    // Sets Visibility directly from PanelUiState.XxxVisible flags.
    // Links and Docs are only shown in workspace mode.
    private void UpdateSectionPanelVisibility()
    {
        // Called at the start of both layouts, so control Visibility is current before any row
        // height is computed.
        var state    = _vm.UiState;
        bool isWorkspaceMode = _vm.IsWorkspaceMode;

        RepoPanelControl.Visibility      = state.RepoVisible      ? Visibility.Visible : Visibility.Collapsed;
        ScriptsPanelControl.Visibility   = state.ScriptsVisible   ? Visibility.Visible : Visibility.Collapsed;
        ExplorerPanelControl.Visibility  = state.ExplorerVisible  ? Visibility.Visible : Visibility.Collapsed;
        LinksPanelControl.Visibility     = (state.LinksVisible     && isWorkspaceMode) ? Visibility.Visible : Visibility.Collapsed;
        DocsPanelControl.Visibility      = (state.DocsVisible      && isWorkspaceMode) ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── ApplyUserHiddenSections ───────────────────────────────────────────────
    // Zeroes out rows for user-hidden panels and keeps splitters from showing next to them.
    // Fast path: when no section is hidden by the user, restore the outer splitter rows.
    private void ApplyUserHiddenSections(System.Collections.Generic.IList<RowDefinition> rows, bool animate)
    {
        var state = _vm.UiState;
        // The fast path leaves splitter rows 4 and 6 alone, so the values ApplyHomeModeRowHiding
        // set just before still hold.
        if (state.RepoVisible && state.ScriptsVisible && state.LinksVisible && state.DocsVisible && state.ExplorerVisible)
        {
            rows[2].Height = new GridLength(1);
            rows[8].Height = new GridLength(1);
            return;
        }

        int[]  dataRows  = { 1, 3, 5, 7, 9 };
        // userHidden and visible follow dataRows order (Repo, Links, Scripts, Docs, Explorer by
        // row), not the Repo, Scripts, Links order of the target arrays in the layout pass.
        bool[] userHidden = { !state.RepoVisible, !state.LinksVisible, !state.ScriptsVisible,
                              !state.DocsVisible,  !state.ExplorerVisible };
        bool isWorkspaceMode = _vm.IsWorkspaceMode;
        // visible also drops Links and Docs outside workspace mode while userHidden does not, so a
        // row hidden only by mode is not zeroed here but is skipped when placing splitters and the
        // Star.
        bool[] visible = { state.RepoVisible,
                           state.LinksVisible    && isWorkspaceMode,
                           state.ScriptsVisible,
                           state.DocsVisible      && isWorkspaceMode,
                           state.ExplorerVisible };

        // Zero out user-hidden sections first so visible count is accurate.
        for (int i = 0; i < 5; i++)
        {
            if (userHidden[i])
            {
                int dr = dataRows[i];
                // Lowers the floor before zeroing, so the AbsMinSectionH set by the layout pass
                // cannot keep the hidden row open.
                rows[dr].MinHeight = 0;
                SetRowHeight(rows[dr], new GridLength(0, GridUnitType.Pixel), animate);
            }
        }

        // Determine which splitter rows need to show (between consecutive visible data rows).
        var splittersNeeded = new HashSet<int>();
        // A splitter row is kept only between two consecutive visible sections, at the row just
        // below the upper one. With Repo, Scripts and Explorer visible, the pairs Repo→Scripts and
        // Scripts→Explorer add rows 2 and 6, so rows 4 and 8 are zeroed.
        int prev = -1;
        for (int i = 0; i < 5; i++)
        {
            if (visible[i])
            {
                if (prev >= 0) splittersNeeded.Add(dataRows[prev] + 1);
                prev = i;
            }
        }

        // A hidden splitter is also disabled, while a shown one keeps the enablement set earlier
        // in the pass.
        ApplySplitterRow(rows, 2, RepoScriptsSplitter,   splittersNeeded.Contains(2));
        ApplySplitterRow(rows, 4, ScriptsLinksSplitter,  splittersNeeded.Contains(4));
        ApplySplitterRow(rows, 6, LinksDocsSplitter,     splittersNeeded.Contains(6));
        ApplySplitterRow(rows, 8, DocsExplorerSplitter,  splittersNeeded.Contains(8));

        // Ensure the last visible data row has a Star so it fills leftover space.
        int starRow = -1;
        // Finds the lowest data row sized as Star; if that row was zeroed as hidden, or no row has
        // a Star, the Star moves to the lowest visible row.
        foreach (int dr in dataRows) { if (rows[dr].Height.IsStar) starRow = dr; }
        int starIdx = starRow < 0 ? -1 : Array.IndexOf(dataRows, starRow);
        bool starHidden = starIdx >= 0 && userHidden[starIdx];
        if (starRow < 0 || starHidden)
        {
            int lastVisible = -1;
            for (int i = 0; i < 5; i++) { if (visible[i]) lastVisible = dataRows[i]; }
            // lastVisible stays -1 only when nothing is visible, because every data row index is
            // at least 1.
            if (lastVisible > 0)
            {
                // Clears any Height animation first, because a running or held WPF animation
                // overrides a local value and the Star would not take effect.
                rows[lastVisible].BeginAnimation(RowDefinition.HeightProperty, null);
                rows[lastVisible].MinHeight = AbsMinSectionH;
                rows[lastVisible].Height    = new GridLength(1, GridUnitType.Star);
            }
        }
    }

    /// <summary>
    /// Sets a splitter row to 1 pixel or 0; hiding also disables the splitter, while showing leaves
    /// IsEnabled as it was.
    /// </summary>
    private static void ApplySplitterRow(System.Collections.Generic.IList<RowDefinition> rows, int row, GridSplitter splitter, bool visible)
    {
        rows[row].Height = new GridLength(visible ? 1 : 0);
        if (!visible) splitter.IsEnabled = false;
    }

    /// <summary>
    /// Brings each splitter control's Visibility in line with its final row height: a 0-pixel row
    /// collapses the splitter, and a 1-pixel row shows it.
    /// </summary>
    private void SyncSplitterVisibility()
    {
        var rows = LeftPanel.RowDefinitions;
        void Sync(int row, GridSplitter sp) =>
            sp.Visibility = rows[row].Height.Value > 0 ? Visibility.Visible : Visibility.Collapsed;
        Sync(2, RepoScriptsSplitter);
        Sync(4, ScriptsLinksSplitter);
        Sync(6, LinksDocsSplitter);
        Sync(8, DocsExplorerSplitter);
    }

    // ── Header click: toggle expand / collapse ───────────────────────────────

    private void OnSectionHeaderClicked(object? sender, string sectionId)
    {
        // Any click leaves peek mode and marks this section as protected, so the next balanced
        // pass shrinks it last.
        _vm.ClearFocusState();
        _vm.SetProtectedSection(sectionId);
        var state = _vm.UiState;

        // A section counts as expanded when its row already shows the header plus its content.
        double actualH, contentH;
        bool   isCollapsed;
        switch (sectionId)
        {
            case "Repo":
                actualH    = LeftPanel.RowDefinitions[1].ActualHeight;
                contentH   = RepoPanelControl.ContentExtentHeight;
                isCollapsed = state.RepoCollapsed;
                break;
            case "Links":
                actualH    = LeftPanel.RowDefinitions[3].ActualHeight;
                contentH   = LinksPanelControl.ContentExtentHeight;
                isCollapsed = state.LinksCollapsed;
                break;
            case "Scripts":
                actualH    = LeftPanel.RowDefinitions[5].ActualHeight;
                contentH   = ScriptsPanelControl.ContentExtentHeight;
                isCollapsed = state.ScriptsCollapsed;
                break;
            case "Docs":
                actualH    = LeftPanel.RowDefinitions[7].ActualHeight;
                contentH   = DocsPanelControl.ContentExtentHeight;
                isCollapsed = state.DocsCollapsed;
                break;
            case "Explorer":
                actualH    = LeftPanel.RowDefinitions[9].ActualHeight;
                contentH   = ExplorerPanelControl.ContentExtentHeight;
                isCollapsed = state.ExplorerCollapsed;
                break;
            default:
                // An unknown id changes no state but still forces an animated recalc.
                _animateNextRecalc = true;
                ScheduleRowRecalc();
                return;
        }

        // An open section counts as fully expanded when its row holds the header plus its content,
        // within 1 pixel. With PanelHeaderH at 28 and a 120 extent, the threshold is 147: a 150
        // row collapses on click, while a squeezed 100 row is grown to fit instead.
        bool wasExpanded = !isCollapsed && actualH >= PanelHeaderH + contentH - 1.0;

        // Arm animation for whichever toggle fires next.
        _animateNextRecalc = true;

        // Collapsing only flips the view-model flag; the height override is left as it was, and no
        // recalc is scheduled here.
        if (wasExpanded)
        {
            // Collapse
            switch (sectionId)
            {
                case "Repo":     _vm.IsRepoPanelCollapsed     = true; break;
                case "Links":    _vm.IsLinksPanelCollapsed    = true; break;
                case "Scripts":  _vm.IsScriptsPanelCollapsed  = true; break;
                case "Docs":     _vm.IsDocsPanelCollapsed     = true; break;
                case "Explorer": _vm.IsExplorerPanelCollapsed = true; break;
            }
            return;
        }
        else
        {
            // Expand: un-collapse, then size the section to its natural content height
            if (isCollapsed)
            {
                // Expanding always rewrites the override, so the section is sized to its current
                // content rather than to an older override.
                switch (sectionId)
                {
                    case "Repo":     _vm.IsRepoPanelCollapsed     = false; break;
                    case "Links":    _vm.IsLinksPanelCollapsed    = false; break;
                    case "Scripts":  _vm.IsScriptsPanelCollapsed  = false; break;
                    case "Docs":     _vm.IsDocsPanelCollapsed     = false; break;
                    case "Explorer": _vm.IsExplorerPanelCollapsed = false; break;
                }
            }
            double targetH = ExpandedTargetHeight(sectionId, contentH);
            LogService.Log("FocusLayout", $"[HeaderClick] {sectionId} expand row={actualH:F0} extent={contentH:F0} target={targetH:F0} collapsed={isCollapsed}");
            switch (sectionId)
            {
                case "Repo":     state.RepoHeightOverride     = targetH; break;
                case "Links":    state.LinksHeightOverride    = targetH; break;
                case "Scripts":  state.ScriptsHeightOverride  = targetH; break;
                case "Docs":     state.DocsHeightOverride     = targetH; break;
                case "Explorer": state.ExplorerHeightOverride = targetH; break;
            }
            // Saved at once, unlike the wheel path, which uses DebounceSaveOverrides.
            _vm.SavePanelOverrides();
        }

        // Only a section that was already open needs an explicit layout pass here.
        if (!isCollapsed) ScheduleRowRecalc();
    }

    // ── Section wheel: resize / collapse via global pool ─────────────────────

    private void OnSectionHeaderWheel(object? sender, SectionWheelEventArgs e)
    {
        // Ignored before the panel has a measured height, since the step sizes read row
        // ActualHeight.
        if (LeftPanel.ActualHeight <= 0) return;
        if (_vm.FocusedSectionId != null) _vm.ClearFocusState();
        string id = e.SectionId;

        // Ctrl turns the wheel into fit or collapse, and it acts before the open-section check, so
        // wheel up on a collapsed section fits and expands it.
        if (e.Ctrl)
        {
            if (e.Delta > 0) FitSectionToContent(id);
            else             SetSectionCollapsed(id, true);
            return;
        }

        // Only open (non-collapsed) sections participate in the resize.
        var sections = VisibleOpenSections();
        if (sections.Count == 0) return;
        int idx = sections.IndexOf(id);
        // A collapsed, user-hidden or home-mode-hidden section is absent from the list, so its
        // wheel events are ignored.
        if (idx < 0) return;

        // The step's sign follows the wheel direction: up grows, down shrinks.
        double step = e.Delta > 0 ? WheelStep : -WheelStep;
        string bottomId = sections[^1];

        // The last open section never gets its own override here: wheel up on it shrinks the
        // section before it by one step, and wheel down grows that section.
        if (id == bottomId)
        {
            // Bottom-most: scaling flows from the section above.
            if (idx == 0) return;
            // idx is at least 1 here, so the section before always exists.
            string above = sections[idx - 1];
            SetSectionOverride(above, ClampSectionH(ActualSectionH(above) - step));
        }
        else
        {
            // Interior: this section grows or shrinks by one step.
            SetSectionOverride(id, ClampSectionH(ActualSectionH(id) + step));
            // idx + 1 is in range because a section that is not last has a successor. Each value
            // is clamped on its own, so a neighbour only 5 above AbsMinSectionH gives up just 5
            // while this section still gains a full step.
            if (e.Shift)
            {
                // With Shift, the next section gives up the same amount unless it is the bottom-most.
                string after = sections[idx + 1];
                if (after != bottomId)
                    SetSectionOverride(after, ClampSectionH(ActualSectionH(after) - step));
            }
        }

        // Persists through DebounceSaveOverrides rather than the immediate save used by the header
        // click.
        DebounceSaveOverrides();
        ScheduleRowRecalc();
    }

    private System.Collections.Generic.List<string> VisibleOpenSections()
    {
        // Keeps s_sectionOrder order and drops Links and Docs in home mode, user-hidden sections
        // and collapsed ones.
        bool isHomeMode = _vm.IsHomeMode;
        var result = new System.Collections.Generic.List<string>();
        foreach (var id in s_sectionOrder)
        {
            if (isHomeMode && (id == "Links" || id == "Docs")) continue;
            if (!IsSectionUserVisible(id)) continue;
            if (IsSectionCollapsed(id)) continue;
            result.Add(id);
        }
        return result;
    }

    private void FitSectionToContent(string id)
    {
        // As in the header click, the override is written before the collapse flag is cleared, and
        // only the already-open case calls ScheduleRowRecalc.
        double contentH = ContentExtentOf(id);
        double target = ExpandedTargetHeight(id, contentH);
        SetSectionOverride(id, target);
        DebounceSaveOverrides();

        if (IsSectionCollapsed(id))
        {
            SetSectionCollapsed(id, false);
        }
        else
        {
            ScheduleRowRecalc();
        }
    }

    // Expand target mirrors OnSectionHeaderClicked: PanelHeaderH + content plus half an item height.
    private double ExpandedTargetHeight(string id, double contentExtentH)
    {
        // Explorer and any other id fall back to DocItemH. With PanelHeaderH 28, DocItemH 25 and a
        // 96 extent, Math.Round(12.5) rounds the half to even, giving 12, so the target is 136.
        double itemH = id switch
        {
            "Repo"    => RepoItemH,
            "Scripts" => ScriptItemH,
            "Links"   => LinkItemH,
            _         => DocItemH,
        };
        return Math.Max(AbsMinSectionH, PanelHeaderH + contentExtentH + Math.Round(itemH * 0.5));
    }

    /// <summary>
    /// Keeps a height between AbsMinSectionH and the whole panel height: with a 600 panel, 700
    /// becomes 600 and 10 becomes the floor; if the panel is lower than the floor, the floor wins.
    /// </summary>
    private double ClampSectionH(double h)
        => Math.Max(AbsMinSectionH,
                    Math.Min(h, LeftPanel.ActualHeight));

    /// <summary>
    /// Data rows sit on odd indices with the splitter rows between them; -1 marks an unknown id.
    /// </summary>
    private int RowIndexOf(string id) => id switch
    {
        "Repo"     => 1,
        "Links"    => 3,
        "Scripts"  => 5,
        "Docs"     => 7,
        "Explorer" => 9,
        _          => -1,
    };

    private double ActualSectionH(string id)
    {
        // An unknown id reads as 0 high.
        int row = RowIndexOf(id);
        return row < 0 ? 0 : LeftPanel.RowDefinitions[row].ActualHeight;
    }

    /// <summary>
    /// Unknown ids count as collapsed, so they never enter VisibleOpenSections.
    /// </summary>
    private bool IsSectionCollapsed(string id) => id switch
    {
        "Repo"     => _vm.UiState.RepoCollapsed,
        "Links"    => _vm.UiState.LinksCollapsed,
        "Scripts"  => _vm.UiState.ScriptsCollapsed,
        "Docs"     => _vm.UiState.DocsCollapsed,
        "Explorer" => _vm.UiState.ExplorerCollapsed,
        _          => true,
    };

    /// <summary>
    /// Unknown ids count as hidden.
    /// </summary>
    private bool IsSectionUserVisible(string id) => id switch
    {
        "Repo"     => _vm.UiState.RepoVisible,
        "Links"    => _vm.UiState.LinksVisible,
        "Scripts"  => _vm.UiState.ScriptsVisible,
        "Docs"     => _vm.UiState.DocsVisible,
        "Explorer" => _vm.UiState.ExplorerVisible,
        _          => false,
    };

    /// <summary>
    /// Unknown ids are ignored; the flag is set through the view model, while reads come from
    /// UiState.
    /// </summary>
    private void SetSectionCollapsed(string id, bool v)
    {
        switch (id)
        {
            case "Repo":     _vm.IsRepoPanelCollapsed     = v; break;
            case "Links":    _vm.IsLinksPanelCollapsed    = v; break;
            case "Scripts":  _vm.IsScriptsPanelCollapsed  = v; break;
            case "Docs":     _vm.IsDocsPanelCollapsed     = v; break;
            case "Explorer": _vm.IsExplorerPanelCollapsed = v; break;
        }
    }

    /// <summary>
    /// Writes into UiState without saving; the callers shown here persist with
    /// DebounceSaveOverrides.
    /// </summary>
    private void SetSectionOverride(string id, double h)
    {
        var state = _vm.UiState;
        switch (id)
        {
            case "Repo":     state.RepoHeightOverride     = h; break;
            case "Links":    state.LinksHeightOverride    = h; break;
            case "Scripts":  state.ScriptsHeightOverride  = h; break;
            case "Docs":     state.DocsHeightOverride     = h; break;
            case "Explorer": state.ExplorerHeightOverride = h; break;
        }
    }

    /// <summary>
    /// Returns 0 for an unknown id, which ExpandedTargetHeight then lifts to at least
    /// AbsMinSectionH.
    /// </summary>
    private double ContentExtentOf(string id)
    {
        switch (id)
        {
            case "Repo":     return RepoPanelControl.ContentExtentHeight;
            case "Links":    return LinksPanelControl.ContentExtentHeight;
            case "Scripts":  return ScriptsPanelControl.ContentExtentHeight;
            case "Docs":     return DocsPanelControl.ContentExtentHeight;
            case "Explorer": return ExplorerPanelControl.ContentExtentHeight;
            default:         return 0;
        }
    }

    // ── Peek Mode (focus layout) ──

    private void ApplyFocusLayout(string focusedId)
    {
        UpdateSectionPanelVisibility();

        var state    = _vm.UiState;
        var rows     = LeftPanel.RowDefinitions;
        double header = rows[0].ActualHeight;
        // Same available-height rule as the balanced pass; here it only gates the pass, since
        // heights come from content and current rows, not from a budget.
        double availH = LeftPanel.ActualHeight - header - 4;
        if (availH <= 0) return;

        // Same save suppression as the balanced pass, cleared in the finally.
        _suppressOverrideSave = true;
        try
        {
            // Explorer's collapse state is not read, because Explorer always takes the Star here.
            bool isRepoCollapsed = state.RepoCollapsed    || !state.RepoVisible;
            bool isLinksCollapsed = state.LinksCollapsed   || !state.LinksVisible;
            bool isScriptsCollapsed = state.ScriptsCollapsed || !state.ScriptsVisible;
            bool isDocsCollapsed = state.DocsCollapsed    || !state.DocsVisible;

            double natRepo   = PanelHeaderH + (_vm.RepoItems.Count > 0
                               ? (_vm.RepoItems.Count + 1) * RepoItemH : EmptyStateH);
            // Links and Docs use count+1 items with no cap here, so a focused list of 12 links
            // asks for 13 item heights, unlike the five-row cap of the balanced layout.
            double natLink   = PanelHeaderH + (_vm.LinkItems.Count > 0
                               ? (_vm.LinkItems.Count + 1) * LinkItemH : EmptyStateH);
            double natScript = PanelHeaderH + (_vm.ScriptGroups.Count > 0
                               ? _vm.ScriptGroups.Sum(g =>
                                     (g.ShowHeader ? GroupHeaderH : 0) +
                                     (g.IsExpanded ? g.Scripts.Count * ScriptItemH : 0))
                                 + ScriptItemH
                               : EmptyStateH);
            double natDoc    = PanelHeaderH + (_vm.DocItems.Count > 0
                               ? (_vm.DocItems.Count + 1) * DocItemH : EmptyStateH);

            // For Explorer or an unknown id, focusedH falls to AbsMinSectionH, but no row below
            // takes it, so focusing Explorer just freezes the other rows.
            double focusedH = focusedId switch
            {
                "Repo"    => natRepo,
                "Links"   => natLink,
                "Scripts" => natScript,
                "Docs"    => natDoc,
                _         => AbsMinSectionH,
            };

            focusedH = Math.Max(AbsMinSectionH, focusedH);

            // Unfocused open sections keep their measured height from the last layout, so they
            // stay put; collapsed or hidden ones sit at the floor.
            double repoH   = isRepoCollapsed ? AbsMinSectionH : Math.Max(AbsMinSectionH, rows[1].ActualHeight);
            double linkH   = isLinksCollapsed ? AbsMinSectionH : Math.Max(AbsMinSectionH, rows[3].ActualHeight);
            double scriptH = isScriptsCollapsed ? AbsMinSectionH : Math.Max(AbsMinSectionH, rows[5].ActualHeight);
            double docH    = isDocsCollapsed ? AbsMinSectionH : Math.Max(AbsMinSectionH, rows[7].ActualHeight);

            // Explorer expands to fill all remaining space at the bottom.
            if (focusedId == "Repo") repoH   = focusedH;
            // Only the focused row takes its natural height, and nothing here shrinks the other
            // rows to make room for it.
            if (focusedId == "Links") linkH   = focusedH;
            if (focusedId == "Scripts") scriptH = focusedH;
            if (focusedId == "Docs") docH    = focusedH;

            LogService.Log("FocusLayout",
                $"[FOCUS={focusedId}] avail={availH:F0} " +
                $"focusedNat={focusedH:F0} focusedH={focusedH:F0} | " +
                $"Repo={repoH:F0} Links={linkH:F0} Scripts={scriptH:F0} Docs={docH:F0} Explorer=Star");

            // The one-shot animation flag is consumed here, as in the balanced pass.
            bool animate = _animateNextRecalc;
            _animateNextRecalc = false;

            rows[1].MinHeight = AbsMinSectionH;
            rows[3].MinHeight = AbsMinSectionH;
            rows[5].MinHeight = AbsMinSectionH;
            rows[7].MinHeight = AbsMinSectionH;
            rows[9].MinHeight = AbsMinSectionH;

            SetRowHeight(rows[1], new GridLength(repoH,   GridUnitType.Pixel), animate);
            SetRowHeight(rows[3], new GridLength(linkH,   GridUnitType.Pixel), animate);
            SetRowHeight(rows[5], new GridLength(scriptH, GridUnitType.Pixel), animate);
            SetRowHeight(rows[7], new GridLength(docH,    GridUnitType.Pixel), animate);
            // Removes any held height animation on the Explorer row, so the local Star value
            // applies.
            rows[9].BeginAnimation(RowDefinition.HeightProperty, null);
            rows[9].Height = new GridLength(1, GridUnitType.Star);

            // Dragging is switched off while peeking.
            RepoScriptsSplitter.IsEnabled = false;
            ScriptsLinksSplitter.IsEnabled = false;
            LinksDocsSplitter.IsEnabled = false;
            DocsExplorerSplitter.IsEnabled = false;

            // The home-mode and user-hidden passes run last, as in the balanced layout, so hidden
            // rows end at zero and the Star moves if Explorer is hidden.
            ApplyHomeModeRowHiding(rows, animate);
            ApplyUserHiddenSections(rows, animate);
        }
        finally
        {
            _suppressOverrideSave = false;
        }
    }
    
}
