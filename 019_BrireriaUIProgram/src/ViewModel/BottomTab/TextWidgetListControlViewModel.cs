/*
 * Supplies the text tab of the widget panel: a fixed list of four draggable text widgets, plus a
 * filtered view of them that the bound list shows. The constructor builds the full list. The
 * ProgramType, IsAiBeautifyMode and IsSuperWideProgram setters, and the WidgetItems setter, each
 * rebuild FilteredWidgetItems through UpdateFilteredWidgetItems. A language-change event renames
 * the entries in both lists in place. The drag and drop handler properties are stored and
 * announced for binding only.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Program.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Config;
using Config.Models;

namespace Brireria.UI.Program.ViewModel.BottomTab
{
    public class TextWidgetListControlViewModel : AbsTabWidgetListControlViewModel
    {
        private MediumDragHandler _mediumDragHandler;

        /// <summary>
        /// Both handler properties only store the value and raise change notification; nothing in
        /// this class reads them.
        /// </summary>
        public MediumDragHandler MediumDragHandler
        {
            get { return _mediumDragHandler; }
            set
            {
                _mediumDragHandler = value;
                RaisePropertyChanged(nameof(MediumDragHandler));
            }
        }

        private MediumDropHandler mediumDropHandler;

        public MediumDropHandler MediumDropHandler
        {
            get { return mediumDropHandler; }
            set
            {
                mediumDropHandler = value;
                RaisePropertyChanged(nameof(MediumDropHandler));
            }
        }

        private ObservableCollection<DragWidgetItem<DragItemData>> widgetItems;

        public ObservableCollection<DragWidgetItem<DragItemData>> WidgetItems
        {
            get => widgetItems;
            set
            {
                // Only replacing the whole collection refilters; adding or removing items in the
                // existing collection leaves FilteredWidgetItems unchanged.
                widgetItems = value;
                RaisePropertyChanged(nameof(WidgetItems));
                // 同步更新过滤后的列表
                UpdateFilteredWidgetItems();
            }
        }

        private ObservableCollection<DragWidgetItem<DragItemData>> _filteredWidgetItems;

        /// <summary>
        /// 根据节目类型和子列表状态过滤后的组件列表
        /// </summary>
        public ObservableCollection<DragWidgetItem<DragItemData>> FilteredWidgetItems
        {
            get => _filteredWidgetItems;
            set
            {
                _filteredWidgetItems = value;
                RaisePropertyChanged(nameof(FilteredWidgetItems));
            }
        }

        private bool _isSuperWideProgram;

        /// <summary>
        /// 是否是超宽屏节目（子列表）
        /// </summary>
        public bool IsSuperWideProgram
        {
            get => _isSuperWideProgram;
            set
            {
                // Refilters on every assignment, even when the value is the same.
                _isSuperWideProgram = value;
                RaisePropertyChanged(nameof(IsSuperWideProgram));
                // 当子列表状态改变时，重新过滤组件列表
                UpdateFilteredWidgetItems();
            }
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
                // Only the filter is recomputed here; no change notification is raised for
                // ProgramType itself.
                _programType = value;
                UpdateFilteredWidgetItems();
            }
        }

        private bool _isAiBeautifyMode;

        /// <summary>
        /// 是否是AI美化模式
        /// </summary>
        public bool IsAiBeautifyMode
        {
            get => _isAiBeautifyMode;
            set
            {
                // Refilters only when SetProperty reports that the value changed.
                if (SetProperty(ref _isAiBeautifyMode, value))
                {
                    UpdateFilteredWidgetItems();
                }
            }
        }

        public TextWidgetListControlViewModel()
        {
            // Going through the setter runs the filter at once. Both flags are still false here,
            // so all four items are copied unless ProgramType's default value is AiImageText.
            WidgetItems = new ObservableCollection<DragWidgetItem<DragItemData>>()
            {
                 new DragWidgetItem<DragItemData>(WidgetTabType.Text, new DragItemData(MediaTypeEnum.SingleLineText,ResourceDictionaryManager.GetResource("Program_MediaType_SingleLineText"),true,langKey: "Program_MediaType_SingleLineText")),
                 new DragWidgetItem<DragItemData>(WidgetTabType.Text, new DragItemData(MediaTypeEnum.MultilineText,ResourceDictionaryManager.GetResource("Program_MediaType_MultilineText"), true,langKey: "Program_MediaType_MultilineText")),
                 new DragWidgetItem<DragItemData>(WidgetTabType.Text, new DragItemData(MediaTypeEnum.SingleLineColorfulText,ResourceDictionaryManager.GetResource("Program_MediaType_SingleLineColorfulText"), true,langKey: "Program_MediaType_SingleLineColorfulText")),
                 new DragWidgetItem<DragItemData>(WidgetTabType.Text, new DragItemData(MediaTypeEnum.MultilineColorfulText,ResourceDictionaryManager.GetResource("Program_MediaType_MultilineColorfulText"), true,langKey: "Program_MediaType_MultilineColorfulText"))
            };
            // Removing before adding keeps this instance subscribed at most once.
            Config.CommonAppConfig.AppLanguageChanged -= LangChanged;
            Config.CommonAppConfig.AppLanguageChanged += LangChanged;
        }

        /// <summary>
        /// 根据节目类型和子列表状态更新过滤后的组件列表
        /// </summary>
        private void UpdateFilteredWidgetItems()
        {
            // 如果是AI图文节目类型
            if (ProgramType == ProgramType.AiImageText)
            {
                // This branch is checked first and wins over every other flag, even when
                // WidgetItems is null. It builds a new item under the Default_Tips key that is not
                // shared with WidgetItems.
                FilteredWidgetItems = new ObservableCollection<DragWidgetItem<DragItemData>>
                {
                    // 仅保留多行文本一个组件
                    new DragWidgetItem<DragItemData>(WidgetTabType.Text, new DragItemData(MediaTypeEnum.MultilineText, ResourceDictionaryManager.GetResource("Default_Tips"), true, langKey: "Default_Tips"))
                };
                return;
            }

            // 如果没有WidgetItems，直接返回
            if (WidgetItems == null)
            {
                // FilteredWidgetItems keeps whatever it held before.
                return;
            }

            // 如果是AI美化模式
            if (IsAiBeautifyMode)
            {
                // AI美化模式下只显示多行文本
                FilteredWidgetItems = new ObservableCollection<DragWidgetItem<DragItemData>>(
                    WidgetItems.Where(item => 
                    {
                        var itemData = item.ItemData;
                        return itemData?.MediaType == MediaTypeEnum.MultilineText;
                    }));
            }
            // 如果是超宽屏节目（子列表）
            else if (IsSuperWideProgram)
            {
                // 子列表只允许单行文本和多行文本
                FilteredWidgetItems = new ObservableCollection<DragWidgetItem<DragItemData>>(
                    WidgetItems.Where(item => 
                    {
                        // Example: of the four constructor items, SingleLineText and MultilineText
                        // pass, so the sub-list shows two entries.
                        var itemData = item.ItemData;
                        return itemData != null &&
                               (itemData.MediaType == MediaTypeEnum.SingleLineText || 
                                itemData.MediaType == MediaTypeEnum.MultilineText);
                    }));
            }
            else
            {
                // 普通节目显示所有组件
                FilteredWidgetItems = new ObservableCollection<DragWidgetItem<DragItemData>>(WidgetItems);
            }
        }

        public override void OnRefreshList()
        {
        }

        private void LangChanged(object? sender, LanguageType e)
        {
            // If FilteredWidgetItems is null, Union throws; the catch logs it and no names are
            // updated.
            try
            {
                // Filtered lists hold the same item objects as WidgetItems, so shared entries are
                // renamed once. The AI image-text entry is a separate object with
                // its own key.
                foreach (var item in FilteredWidgetItems.Union(WidgetItems ?? Enumerable.Empty<DragWidgetItem<DragItemData>>()))
                {
                    // Each name is looked up again by its stored LangKey, with the current name
                    // passed as the second argument. The tooltip is then set to match the new
                    // name.
                    item.ItemData.WidgetName = ResourceDictionaryManager.GetResource(item.ItemData.LangKey, item.ItemData.WidgetName);
                    item.ItemData.ToolTips = item.ItemData.WidgetName;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("组件名称翻译异常", ex);
            }
        }
    }
}
