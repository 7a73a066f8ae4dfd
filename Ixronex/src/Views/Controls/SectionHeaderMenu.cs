/*
 * Builds and opens a sidebar section header context menu. The menu holds a disabled title, a
 * collapse toggle, a hide item, a checkable submenu for every catalog section, and any
 * caller-supplied items at the end. All state lives in the WorkspaceViewModel: every handler calls
 * back into it, and the enabled states keep at least one section visible.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Ixronex.ViewModels;

namespace Ixronex.Views.Controls;

/// <summary>
/// 사이드바 섹션 헤더 우클릭 컨텍스트 메뉴.
/// 접기/펼치기·숨기기·패널 표시 토글에 더해, 섹션별 전용 항목은
/// extraItems로 메뉴 하단에 덧붙인다.
/// </summary>
public static class SectionHeaderMenu
{
    /// <summary>
    /// vm: WorkspaceViewModel, sectionId: WorkspaceViewModel.SectionCatalog의 Id, target: 메뉴 앵커.
    /// </summary>
    public static void Show(WorkspaceViewModel vm, string sectionId,
        FrameworkElement target, IEnumerable<Control>? extraItems = null)
    {
        // Falls back to the raw sectionId when the matched entry's Title is null.
        var title = System.Linq.Enumerable.FirstOrDefault(
            WorkspaceViewModel.SectionCatalog, s => s.Id == sectionId).Title ?? sectionId;

        // Anchored to the header element, so the menu opens at that element when IsOpen is set.
        var menu = new ContextMenu { PlacementTarget = target };

        // 섹션 제목(비활성 — 메뉴가 어느 섹션 것인지 식별)
        menu.Items.Add(new MenuItem
        {
            Header = title,
            IsEnabled = false,
        });

        menu.Items.Add(new Separator());

        // 접기 / 펼치기 토글
        menu.Items.Add(new MenuItem
        {
            Header = vm.IsSectionCollapsed(sectionId) ? "펼치기" : "접기",
        }.Also(item =>
        {
            item.Click += (_, _) => vm.ToggleSectionCollapsed(sectionId);
        }));

        // 숨기기 — 마지막 섹션은 비활성
        var isLast = vm.VisibleSectionCount <= 1;
        menu.Items.Add(new MenuItem
        {
            Header = "숨기기",
            IsEnabled = !isLast,
        }.Also(item =>
        {
            item.Click += (_, _) => vm.SetSectionVisible(sectionId, false);
        }));

        menu.Items.Add(new Separator());

        // 패널 표시 하위메뉴
        var submenu = new MenuItem { Header = "패널 표시" };
        foreach (var s in WorkspaceViewModel.SectionCatalog)
        {
            // Copied into a per-iteration local so each click handler keeps its own section id.
            var cid = s.Id;
            var visible = vm.IsSectionVisible(cid);
            var item = new MenuItem
            {
                Header = s.Title,
                IsCheckable = true,
                IsChecked = visible,
                IsEnabled = !(visible && isLast),
                StaysOpenOnClick = true,
                Tag = cid,
            };
            // Flips visibility, then re-evaluates every submenu item by its Tag. Example: with two
            // sections visible, hiding one leaves a single visible section, whose item becomes
            // disabled.
            item.Click += (_, _) =>
            {
                vm.SetSectionVisible(cid, !vm.IsSectionVisible(cid));
                var nowLast = vm.VisibleSectionCount <= 1;
                foreach (var o in submenu.Items)
                {
                    if (o is MenuItem mi && mi.Tag is string id)
                    {
                        mi.IsEnabled = !(vm.IsSectionVisible(id) && nowLast);
                    }
                }
            };
            submenu.Items.Add(item);
        }
        menu.Items.Add(submenu);

        // 섹션별 전용 항목
        if (extraItems != null)
        {
            // Materialized once so the sequence is enumerated a single time. The separator is
            // added only when there is at least one extra item.
            var extra = System.Linq.Enumerable.ToList(extraItems);
            if (extra.Count > 0)
            {
                menu.Items.Add(new Separator());
                foreach (var item in extra)
                {
                    menu.Items.Add(item);
                }
            }
        }

        menu.IsOpen = true;
    }

    /// <summary>MenuItem에 람다 핸들러를 붙이는 Fluent 헬퍼.</summary>
    private static MenuItem Also(this MenuItem item, Action<MenuItem> configure)
    {
        // Returns the same item, so the configured MenuItem can be built inline inside an
        // Items.Add call.
        configure(item);
        return item;
    }
}
