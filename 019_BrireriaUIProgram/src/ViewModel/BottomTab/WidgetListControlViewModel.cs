/*
 * Builds the widget tab's draggable items from the fixed Kinds table, then keeps a second
 * collection with only the kinds the current program type may create. The constructor creates
 * every item once and looks up each name in the resource dictionary. It then derives the filtered
 * view. Setting ProgramType rebuilds FilteredWidgetItems from the same item objects, so both
 * collections share instances. The language-change handler rewrites names and tooltips on those
 * shared items, so the filtered view shows the new text without being rebuilt.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Program.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Config;

namespace Brireria.UI.Program.ViewModel.BottomTab
{
    /// <summary>
    /// 组件页签：时钟、天气、实时数据、网页、资讯、HDMI 输入、推流、倒计时与计时器，拖到画布或点击加入。
    /// JT 节目只列出 JT 节目能新建的组件。
    /// </summary>
    public class WidgetListControlViewModel : AbsTabWidgetListControlViewModel
    {
        /// <summary>
        /// 组件种类与其名称的语言键，按页签中的顺序
        /// </summary>
        private static readonly (MediaTypeEnum Type, string LangKey)[] Kinds =
        {
            (MediaTypeEnum.ANALOG_CLOCK, "PlayList_Edit_AnalogClock"),
            (MediaTypeEnum.DIGITAL_CLOCK, "PlayList_Edit_DigitalClock"),
            (MediaTypeEnum.SIMPLE_WEATHER, "PlayList_Edit_weather"),
            (MediaTypeEnum.RT_MEDIA, "PlayList_Edit_RealTime"),
            (MediaTypeEnum.HTML, "PlayList_Edit_Html"),
            (MediaTypeEnum.SIMPLE_RSS, "PlayList_Edit_RSS"),
            (MediaTypeEnum.HDMIIN, "PlayList_Edit_HDMIIN"),
            (MediaTypeEnum.STREAM_MEDIA, "PlayList_Edit_STREAM_VIDEO"),
            (MediaTypeEnum.COUNT_DOWNER, "PlayList_Edit_Countdown"),
            (MediaTypeEnum.COUNT_TIMER, "PlayList_Edit_Timer"),
        };

        /// <summary>
        /// JT 节目能新建的组件：拖入时备好表盘图片的指针时钟，以及有 JT 属性面板的天气、实时数据与网页
        /// </summary>
        private static readonly MediaTypeEnum[] JtKinds =
        {
            MediaTypeEnum.ANALOG_CLOCK, MediaTypeEnum.SIMPLE_WEATHER, MediaTypeEnum.RT_MEDIA, MediaTypeEnum.HTML
        };

        /// <summary>
        /// 该类节目的组件页签列出的组件种类
        /// </summary>
        public static IEnumerable<MediaTypeEnum> KindsOf(ProgramType programType) =>
            Kinds.Select(k => k.Type).Where(t => !programType.IsJtProgram() || JtKinds.Contains(t));

        private ObservableCollection<DragWidgetItem<DragItemData>> _widgetItems;

        /// <summary>
        /// 全部组件
        /// </summary>
        public ObservableCollection<DragWidgetItem<DragItemData>> WidgetItems
        {
            get => _widgetItems;
            set => SetProperty(ref _widgetItems, value);
        }

        private ObservableCollection<DragWidgetItem<DragItemData>> _filteredWidgetItems;

        /// <summary>
        /// 按节目类型过滤后的组件（与 WidgetItems 为同一批对象）
        /// </summary>
        public ObservableCollection<DragWidgetItem<DragItemData>> FilteredWidgetItems
        {
            get => _filteredWidgetItems;
            set => SetProperty(ref _filteredWidgetItems, value);
        }

        private ProgramType _programType;

        /// <summary>
        /// 节目类型
        /// </summary>
        public ProgramType ProgramType
        {
            get => _programType;
            set
            {
                // Assigned directly, with no change notification and no equality check, so setting
                // the same type still rebuilds the filtered list. The new FilteredWidgetItems
                // raises its own notification.
                _programType = value;
                UpdateFilteredWidgetItems();
            }
        }

        public WidgetListControlViewModel()
        {
            // Items follow the order of Kinds, so the tab shows them in that order. Each name is
            // looked up once here and refreshed later by LangChanged.
            WidgetItems = new ObservableCollection<DragWidgetItem<DragItemData>>(Kinds.Select(k =>
            {
                var name = ResourceDictionaryManager.GetResource(k.LangKey);
                return new DragWidgetItem<DragItemData>(WidgetTabType.Widget, new DragItemData(k.Type, name, true, name, k.LangKey));
            }));
            // Must run after WidgetItems is assigned, because the filter reads it. At this point
            // ProgramType still holds its default value.
            UpdateFilteredWidgetItems();
            // Removing before adding keeps this instance subscribed at most once.
            CommonAppConfig.AppLanguageChanged -= LangChanged;
            CommonAppConfig.AppLanguageChanged += LangChanged;
        }

        private void UpdateFilteredWidgetItems()
        {
            // Materialized once, so KindsOf is not re-evaluated for every item. For a JT program
            // the list is ANALOG_CLOCK, SIMPLE_WEATHER, RT_MEDIA and HTML, so 4 of the 10 items
            // pass. For any other type all 10 pass.
            var kinds = KindsOf(ProgramType).ToList();
            FilteredWidgetItems = new ObservableCollection<DragWidgetItem<DragItemData>>(
                WidgetItems.Where(item => kinds.Contains(item.ItemData.MediaType)));
        }

        /// <summary>
        /// Does nothing: items are built once in the constructor, and only their texts change
        /// afterwards.
        /// </summary>
        public override void OnRefreshList()
        {
        }

        private void LangChanged(object? sender, LanguageType e)
        {
            try
            {
                foreach (var item in WidgetItems)
                {
                    // Names are rewritten on the existing items instead of rebuilding the
                    // collections, so FilteredWidgetItems, which holds the same objects, shows
                    // them too.
                    item.ItemData.WidgetName = ResourceDictionaryManager.GetResource(item.ItemData.LangKey, item.ItemData.WidgetName);
                    // Only the HDMI-in item is ever disabled; its tooltip then says why.
                    item.ItemData.ToolTips = item.ItemData.IsEnable
                        ? item.ItemData.WidgetName
                        : ResourceDictionaryManager.GetResource("PlayList_Edit_HDMI_Tips");
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the language-change event is not
                // broken. Items handled before the failure keep their new texts.
                NLogHelper.LogError("组件名称翻译异常", ex);
            }
        }
    }
}
