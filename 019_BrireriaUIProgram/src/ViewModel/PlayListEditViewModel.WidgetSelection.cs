/*
 * Handles the play-list editor's canvas work: selecting a widget, adding widgets to a container,
 * deleting containers, and keeping page play durations in step with widget durations. Selection
 * goes through a wrapper that holds AiResize's canvas-edit hiding until the selection work is
 * done. The core then builds the right-hand property panel and hooks its save and duration
 * callbacks back into this view model. Duration changes, whether from the property panel or from
 * preview callbacks, go through RecalculateSelectedScenePageDurationByCapability, and then the
 * page and total-duration displays are refreshed. Each edit ends by saving, telling AiResize the
 * canvas changed and running ProgramRealTimeCheck, which reports the current containers and
 * re-runs the program check.
 */
using global::Base.MessageCenter;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.ColorfulText;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.UI.Program.View.RightProperty;
using Brireria.UI.Program.ViewModel.RightProperty;
using brireria.Core.Device.Model.Device;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DeviceModel = brireria.Core.Device.Model.Device.DeviceModel;
using Utils = Brireria.Core.Program.Utils;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// Play list being edited; OnAddWidgetToArea takes the screen width and height for new
        /// container layouts from it, and ProgramRealTimeCheck passes it to the program check.
        /// </summary>
        private PlayListData playListModel;

        /// <summary>
        /// Container handed to the property view model as SelectWidgetContainer each time a widget
        /// is selected.
        /// </summary>
        private WidgetContainerData containerSelected;

        /// <summary>
        /// Current scene; OnAddWidgetToArea and CheckWidgetEnable read this field directly, while
        /// the other methods use SelectedSceneListItem.
        /// </summary>
        private SceneData _selectedSceneListItem;

        /// <summary>
        /// 选择组件发生变化
        /// </summary>
        /// <param name="widget"></param>
        private void SelectWidgetChanged(WidgetData widget)
        {
            // The begin call comes before the try, so the scheduled end in finally runs even if
            // building the property panel throws.
            AiResize.BeginSuppressCanvasEditHide();
            try
            {
                SelectWidgetChangedCore(widget);
            }
            finally
            {
                AiResize.ScheduleEndSuppressCanvasEditHide();
            }
        }

        private void SelectWidgetChangedCore(WidgetData widget)
        {
            // A null widget or one with no Type clears the property panel and returns before
            // HideTextEdit, so an open text editor stays open.
            if (widget == null || widget.Type == null)
            {
                CurrentControl = null;
                return;
            }

            HideTextEdit();
            // The preview is fetched before the property control is built; if none exists, the
            // method still sets up the panel but returns before marking a selection or raising
            // OnSelectWidgetChanged.
            var preview = PreviewManager.Instance.GetWidgetPreview(widget.Uuid.ToString());

            CurrentControl = RightPropertyControlManager.Instance.GetOrCreatePropertyControl(
                widget,
                ProgramRealTimeCheck,
                ProgramType.IsJtProgram(),
                SetTextAction);

            if (CurrentControl != null && CurrentControl.DataContext is WidgetPropertyBaseViewModel vm)
            {
                // The device model is set before the container and widget, so the view model has
                // it when SelectWidget is assigned.
                vm.OnSetDeviceModel(DeviceModel);


                vm.SelectWidgetContainer = containerSelected;
                vm.SelectWidget = widget;
                // Edits made in the property panel are saved through this view model's SaveData.
                vm.ResisterSaveCallBack(() => SaveData());
                
                // 设置组件播放时长变更回调
                vm.OnWidgetDurationChangedCallback = (bool recalculate) =>
                {
                    // Runs only when the panel asks for a recalculation and a scene is selected;
                    // the old values are captured first so the change can be logged and compared.
                    if (recalculate && SelectedSceneListItem != null)
                    {
                        var oldDuration = SelectedSceneListItem.Duration;
                        var oldCalculatedDuration = SelectedSceneListItem.CalculatedDuration;
                        var pageName = SelectedSceneListItem.Page?.Name ?? "未知页面";
                        var pageUuid = SelectedSceneListItem.Uuid;
                        var pageRules = SelectedSceneListItem.Rules ?? "TIMES";
                        
                        NLogHelper.LogInfo($"播放时长：组件播放时长变更回调 - 页面: {pageName} (UUID: {pageUuid}), 规则: {pageRules}, 原Duration: {oldDuration}ms, 原CalculatedDuration: {oldCalculatedDuration}ms, 开始重新计算");
                        
                        RecalculateSelectedScenePageDurationByCapability();
                        
                        // 刷新 UI
                        var newDuration = SelectedSceneListItem.Duration;
                        var newCalculatedDuration = SelectedSceneListItem.CalculatedDuration;
                        NLogHelper.LogDebug($"播放时长：组件播放时长变更回调 - 计算完成，Duration: {oldDuration}ms -> {newDuration}ms，CalculatedDuration: {oldCalculatedDuration}ms -> {newCalculatedDuration}ms");
                        
                        // 先检查 Duration 是否真的发生了变化
                        if (SelectedSceneListItem.Duration != oldDuration)
                        {
                            // 如果 Duration 发生了变化，先强制重新赋值一次（虽然值相同，但确保 PropertyChanged 事件被触发）
                            if (SelectedSceneListItem.Duration != null && SelectedSceneListItem.Duration.HasValue)
                            {
                                // Reached only when the recalculated Duration differs from the
                                // captured value and is non-null.
                                NLogHelper.LogDebug(LogModuleType.ProgramOther, $"播放时长：组件播放时长变更回调 - 页面播放时长已更新: {oldDuration}ms -> {newDuration}ms，强制触发 PropertyChanged 事件");
                                var tempDuration = SelectedSceneListItem.Duration.Value;
                                SelectedSceneListItem.Duration = null;
                                SelectedSceneListItem.Duration = tempDuration;
                            }
                        }
                        
                        if (SelectedSceneListItem.CalculatedDuration != oldCalculatedDuration)
                        {
                            NLogHelper.LogDebug(LogModuleType.ProgramOther, $"播放时长：组件播放时长变更回调 - CalculatedDuration 已更新: {oldCalculatedDuration}ms -> {newCalculatedDuration}ms");
                            // CalculatedDuration changes are announced as a change of the whole
                            // SelectedSceneListItem.
                            RaisePropertyChanged(nameof(SelectedSceneListItem));
                        }
                        
                        // 更新节目总时长显示（触发 PlayListItem 的 PropertyChanged 事件）
                        PlayListModel?.NotifyTotalDurationChanged();
                        
                        NLogHelper.LogDebug(LogModuleType.ProgramOther, $"播放时长：组件播放时长变更回调 - 已更新节目总时长显示，当前页面播放时长: {newDuration}ms，CalculatedDuration: {newCalculatedDuration}ms");
                    }
                };
            }

            if (preview == null) return;
            preview.SetWidgetSelect(true);

            OnSelectWidgetChanged?.Invoke(widget);
        }


        /// <summary>
        /// Handles duration reports from the previews. It stops early on null data, when the device
        /// does not support page duration, when no widget was updated, or when no page is selected.
        /// Only a widget on the selected page triggers a page recalculation. Any exception is
        /// logged rather than thrown back to the caller.
        /// </summary>
        public void OnWidgetDurationCallback(DurationCallbackData callbackData)
        {
            try
            {
                if (callbackData == null)
                {
                    NLogHelper.LogWarn(LogModuleType.ProgramOther, "播放时长回调：回调数据为空");
                    return;
                }

                // A device model that is null counts as not supporting page duration, because null
                // compared with true is false.
                if (_deviceModel?.IsSupportPageDuration() != true)
                {
                    NLogHelper.LogDebug($"播放时长回调：设备不支持页面按时长播放，跳过预览对组件与页面时长的回写，callbackId={callbackData.Id}, callbackType={callbackData.Type}, callbackDuration={callbackData.Duration}ms");
                    return;
                }

                //找到对应的WidgetData并更新Duration
                var widgetData = MediaWidgetBase.UpdateWidgetDuration(callbackData);

                // UpdateWidgetDuration returns null when it finds no widget to update; the page is
                // then left untouched.
                if (widgetData == null)
                {
                    NLogHelper.LogDebug(LogModuleType.ProgramOther, "播放时长回调：未找到或未更新组件，跳过页面时长重新计算");
                    return;
                }

                if (SelectedSceneListItem?.Page == null)
                {
                    NLogHelper.LogDebug(LogModuleType.ProgramOther, "播放时长回调：当前未选中页面，跳过页面时长重新计算");
                    return;
                }

                // Widgets are matched by the string form of their Uuid, across every container on
                // the selected page.
                bool isCurrentPageWidget = (SelectedSceneListItem.Page.WidgetContainers != null
                     && SelectedSceneListItem.Page.WidgetContainers.Any(container =>
                         container?.Contents?.Widgets != null &&
                         container.Contents.Widgets.Any(w => w.Uuid.ToString() == widgetData.Uuid.ToString())));
                bool isCurrentPageMedia = false;
                // Widgets attached straight to the page's Widgets list are checked as well, so a
                // widget on either path counts as belonging to the page.
                if (SelectedSceneListItem.Page.Widgets != null && SelectedSceneListItem.Page.Widgets.Count > 0)
                {
                    NLogHelper.LogDebug(LogModuleType.ProgramOther, $"播放时长回调：检测到页面 {SelectedSceneListItem.Page?.Name} 存在直接挂载的媒体（Page.Widgets 数量: {SelectedSceneListItem.Page.Widgets.Count}），这可能是来自旧版本的数据");
                    isCurrentPageMedia = (SelectedSceneListItem.Page.Widgets.Any(w =>
                        w.Uuid.ToString() == widgetData.Uuid.ToString()));
                }


                if (isCurrentPageMedia || isCurrentPageWidget)
                {
                    // 能找到 widget，说明组件属于当前页面
                    var oldDuration = SelectedSceneListItem.Duration;
                    var oldCalculatedDuration = SelectedSceneListItem.CalculatedDuration;
                    var isJtProgram = ProgramType.IsJtProgram();
                    var pageName = SelectedSceneListItem.Page?.Name ?? "未知页面";
                    var pageUuid = SelectedSceneListItem.Uuid;
                    var pageRules = SelectedSceneListItem.Rules ?? "TIMES";
                    
                    NLogHelper.LogInfo($"播放时长：预览回调 - 页面: {pageName} (UUID: {pageUuid}), 规则: {pageRules}, 原Duration: {oldDuration}ms, 原CalculatedDuration: {oldCalculatedDuration}ms, JT节目: {isJtProgram}");
                    
                    // The captured old values are only used for the log line; the properties are
                    // raised whether or not anything changed.
                    RecalculateSelectedScenePageDurationByCapability();
                    
                    var newDuration = SelectedSceneListItem.Duration;
                    var newCalculatedDuration = SelectedSceneListItem.CalculatedDuration;

                    NLogHelper.LogDebug(LogModuleType.ProgramOther, $"播放时长回调：已重新计算页面 {SelectedSceneListItem.Page?.Name} (UUID: {SelectedSceneListItem.Uuid}) 的播放时长，Duration: {oldDuration}ms -> {newDuration}ms，CalculatedDuration: {oldCalculatedDuration}ms -> {newCalculatedDuration}ms");
                    
                    RaisePropertyChanged(nameof(SelectedSceneListItem));

                    // The total shown for the play list is refreshed after the page value, so it
                    // includes the new page duration.
                    PlayListModel?.NotifyTotalDurationChanged();
                }
                else
                {
                    NLogHelper.LogDebug(LogModuleType.ProgramOther, $"播放时长回调：组件 {widgetData.Uuid} 不在当前选中的页面中，跳过页面时长重新计算");
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ProgramOther, "播放时长回调：处理失败", ex);
            }
        }

        /// <summary>
        /// Picks the recalculation mode. When the page rule is not a duration rule and the device
        /// supports page duration, the override variant runs; otherwise, including when the device
        /// model is null, only the calculation runs. Does nothing when no scene is selected.
        /// </summary>
        private void RecalculateSelectedScenePageDurationByCapability()
        {
            if (SelectedSceneListItem == null)
            {
                return;
            }

            var isJtProgram = ProgramType.IsJtProgram();
            if (!Utils.IsDurationRule(SelectedSceneListItem.Rules) &&
                _deviceModel?.IsSupportPageDuration() == true)
            {
                Utils.RecalculatePageDurationAndOverride(SelectedSceneListItem, isJtProgram);
            }
            else
            {
                Utils.RecalculatePageDurationCalcOnly(SelectedSceneListItem, isJtProgram);
            }
        }

        /// <summary>
        /// 添加框数据
        /// </summary>
        /// <param name="result"></param>
        public void OnAddWidgetToArea(AddWidgetResult result)
        {
            // Adds the widgets in an AddWidgetResult to the container named by ParentUuid,
            // creating the container first if the page has none with that id. Nothing happens
            // without a result or a selected scene.
            if (result == null || _selectedSceneListItem == null)
                return;
            var isAddNewWidgetContainer = false;
            var parentUuid = result.ParentUuid;
            var widgetContainerData = _selectedSceneListItem.Page.WidgetContainers.FirstOrDefault(c => parentUuid == c.Uuid.ToString());
            var containerPreview = PreviewManager.Instance.GetContainerPreview(parentUuid);
            if (widgetContainerData == null)
            {
                // A new container goes above all existing ones: with z-orders 0 and 2 on the page
                // it gets 3, and on an empty page it gets 0.
                var zOrder = 0;
                if(_selectedSceneListItem.Page.WidgetContainers.Count != 0)
                {
                    zOrder = _selectedSceneListItem.Page.WidgetContainers.Max(x => x.ZOrder) + 1;
                }
                // new Guid(parentUuid) throws FormatException when the parent id is not a GUID
                // string; the layout numbers are stored as strings.
                widgetContainerData = new WidgetContainerData()
                {
                    Uuid = new Guid(parentUuid),
                    ZOrder = zOrder,
                    Layout = new Core.Program.Models.JsonModel.Layout()
                    {
                        x = result.Layout.X.ToString(),
                        y = result.Layout.Y.ToString(),
                        width = result.Layout.Width.ToString(),
                        height = result.Layout.Height.ToString(),
                        screenHeight = playListModel.Height,
                        screenWidth = playListModel.Width
                    }
                };
                // The preview is created before the data is added to the page, and its preview
                // replaces the null lookup result so later widgets can attach to it.
                containerPreview = AddWidgetContainerPreview(widgetContainerData, false,false);
                _selectedSceneListItem.Page.WidgetContainers.Add(widgetContainerData);
                isAddNewWidgetContainer = true;
            }

            WidgetData lastWidget = null;
            // lastWidget ends as the last widget actually added; it is reset to null when the
            // widget is rejected.
            foreach (WidgetItem item in result.WidgetList)
            {
                lastWidget = WidgetDataManager.Instance.GetWidgetData(item.Uuid);

                if (lastWidget == null)
                {
                    // A widget missing from WidgetDataManager ends the whole method here, so the
                    // z-order, selection, save and check steps below do not run.
                    return;
                }
                NormalizeAspectRatioForJtMedia(lastWidget);

                // The widget is given the container's Layout object itself, and the metadata is
                // updated to match that layout.
                lastWidget.Layout = widgetContainerData.Layout;
                WidgetDataManager.Instance.UpdateMetaData(lastWidget, widgetContainerData.Layout);

                // The check runs before the current widget is added, so it looks at widgets
                // already in the container, including any Excel widget with fixed rows added
                // earlier in this loop; later widgets are then deleted and a warning is shown.
                if (CheckContainerHasExcelFixedRowsWidget(widgetContainerData))
                {
                    DeleteWidgetById(lastWidget.Uuid.ToString(), widgetContainerData, SelectedSceneListItem);
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ExcelFixRowsTips", null), Common.Enum.ResultType.Warning, 3);
                    lastWidget = null;
                    continue;
                } 
                
                AddWidgetPreview(containerPreview.GetId(), lastWidget,true,false);
                widgetContainerData.Contents.Widgets.Add(lastWidget);
                
                // 单行文本，不是新建容器，则需要重新计算大小
                if (!isAddNewWidgetContainer)
                    UpdateSingleLineWidgetFontSize(lastWidget, widgetContainerData);
            }
            
            // 更新层级 - 遍历框里面的组件，按添加倒序设置组件的层级
            for (var i = 0; i < widgetContainerData.Contents.Widgets.Count; i++)
            {
                // Widgets get z-orders 1 to n in list order, so the most recently added one ends
                // up at the top.
                UpdateWidgetZOrder(widgetContainerData.Contents.Widgets[i], (i + 1));
            }
            
            if (lastWidget != null)
            {
                // 添加完组件才选中，防止数组溢出异常
                ContainerSelected = widgetContainerData;
                // The container is set before the widget so the widget is selected inside its
                // container.
                SelectedWidgetItem = lastWidget;
            }
            else if (SelectedWidgetItem != null)
            {
                // When nothing new was added, the container preview is restarted and the widget
                // already selected is highlighted again.
                containerPreview?.StartPreview();
                PreviewManager.Instance.GetWidgetPreview(SelectedWidgetItem?.Uuid.ToString())?.SetWidgetSelect(true);
            }

            //处理层级问题
            for (var i = 0; i < _selectedSceneListItem.Page.WidgetContainers.Count; i++)
            {
                // Each container's stored z-order is written back through
                // UpdateWidgetContainerZOrder so the previews match the data after the additions.
                UpdateWidgetContainerZOrder(_selectedSceneListItem.Page.WidgetContainers[i],
                    _selectedSceneListItem.Page.WidgetContainers[i].ZOrder);
            }
            SetJtProgramWidgetDuration();
            SaveData();
            AiResize.OnCanvasEdited();
            ProgramRealTimeCheck();
            RaisePropertyChanged(nameof(ClearIsEnabled));
        }

        /// <summary>
        /// 更新单行文本的字体，充满容器，如果文本内容太多会溢出，还是以用户定义的为准
        /// </summary>
        /// <param name="lastWidget"></param>
        /// <param name="widgetContainerData"></param>
        private static void UpdateSingleLineWidgetFontSize(WidgetData lastWidget, WidgetContainerData widgetContainerData)
        {

            // Only Rich and TrueRich widgets marked singleLine with IsAutoFontSize on are changed.
            // For these, the first font size is set to 72% of the container height, kept between 8
            // and 512. For example, a height of 100 gives 72, a height of 5 gives 3, raised to 8,
            // and a height of 1000 gives 720, capped at 512.
            if (lastWidget.Type == MediaTypeEnum.Rich.ToString() || lastWidget.Type == MediaTypeEnum.TrueRich.ToString())
            {
                if (lastWidget.singleLine)
                {
                    var preview = PreviewManager.Instance.GetWidgetPreview(lastWidget?.Uuid.ToString());
                    if (lastWidget?.Type == MediaTypeEnum.Rich.ToString())
                    {
                        var mediaInfo = lastWidget.GetMetadata<RichTextInfo>();
                        if (mediaInfo?.IsAutoFontSize == true)
                        {
                            var font = mediaInfo.Content?.TextAttributes.FirstOrDefault()?.TextInfo?.Font;
                            if (font != null)
                            {
                                // Only the first text attribute's font is resized; the preview
                                // then gets the whole content again.
                                mediaInfo.Content.TextAttributes.FirstOrDefault().TextInfo.Font.Size = 
                                    Math.Max(8, Math.Min(512, (int)(widgetContainerData.Layout.heightNum * 0.72)));
                                if (preview is TextWidgetPreview textWidgetPreview)
                                {
                                    textWidgetPreview.setSource(mediaInfo.Content);
                                }
                            }
                        }
                    }
                    else if (lastWidget?.Type == MediaTypeEnum.TrueRich.ToString())
                    {
                        var mediaInfo = lastWidget.GetMetadata<ColorfulTextMediaInfo>();
                        if (mediaInfo?.IsAutoFontSize == true)
                        {
                            if (mediaInfo.ContentInfo?.TextProperty.Font != null)
                            {
                                mediaInfo.ContentInfo.TextProperty.Font.Size = 
                                    Math.Max(8, Math.Min(512, (int)(widgetContainerData.Layout.heightNum * 0.72)));
                                // 动态字幕设置字体大小
                                if (preview is ColorTextWidgetPreview colorTextWidgetPreview)
                                {
                                    // The colorful text preview takes only the new size rather
                                    // than the full content.
                                    colorTextWidgetPreview.SetFontSize(mediaInfo.ContentInfo.TextProperty.Font.Size);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets a container's stored z-order and passes it to its preview, if one exists.
        /// </summary>
        private void UpdateWidgetContainerZOrder(WidgetContainerData pageWidgetContainer, int zOrder)
        {
            pageWidgetContainer.ZOrder = zOrder;
            PreviewManager.Instance.GetContainerPreview(pageWidgetContainer.Uuid.ToString())?.SetWidgetZ(zOrder);
        }

        /// <summary>
        /// Same as UpdateWidgetContainerZOrder, but for one widget inside a container.
        /// </summary>
        private void UpdateWidgetZOrder(WidgetData widget, int zOrder)
        {
            widget.ZOrder = zOrder;
            PreviewManager.Instance.GetWidgetPreview(widget.Uuid.ToString())?.SetWidgetZ(zOrder);
        }

        /// <summary>
        /// 检查该框存在表格分段播放的媒体
        /// </summary>
        /// <param name="widgetContainerData"></param>
        /// <returns></returns>
        private static bool CheckContainerHasExcelFixedRowsWidget(WidgetContainerData widgetContainerData)
        {
            
            // True when any widget in the container is an Excel widget whose OfficeData has
            // FixedRows above zero; missing metadata counts as zero rows.
            return widgetContainerData.Contents.Widgets.Any(n => 
                n.Type == MediaTypeEnum.Excel.ToString() && (n.GetMetadata<OfficeData>()?.FixedRows ?? 0) > 0);
        }

        /// <summary>
        /// 删除广告框
        /// </summary>
        public void OnDeleteWidgetContainer()
        {
            // Deletes the selected container from the selected scene, then re-runs the program
            // check and refreshes ClearIsEnabled.
            if (ContainerSelected == null)
                return;

            DeleteWidgetContainerById(ContainerSelected.Uuid.ToString(), SelectedSceneListItem);
            ProgramRealTimeCheck();
            RaisePropertyChanged(nameof(ClearIsEnabled));
            HideTextEdit();
        }

        /// <summary>
        /// The order is fixed: widget clean-up, then removal from the page, then disposing the
        /// preview. Selection moves only when the scene is the selected one. A missing uuid, scene
        /// or container leaves everything unchanged and unsaved.
        /// </summary>
        private void DeleteWidgetContainerById(string uuid, SceneData sceneData)
        {
            if (string.IsNullOrEmpty(uuid) || sceneData == null)
                return;

            var item = sceneData.Page.WidgetContainers.FirstOrDefault(x => x.Uuid.ToString() == uuid);
            if (item == null)
                return;

            DeleteWidgetData(item);
            sceneData.Page.WidgetContainers.Remove(item);
            PreviewManager.Instance.DisposeWidgetContainerPreview(uuid);


            if (sceneData.Uuid == SelectedSceneListItem?.Uuid)
            {
                // The last remaining container is selected; its first widget becomes the selected
                // widget, and if it has none, the previous widget selection stays as it was.
                ContainerSelected = sceneData.Page.WidgetContainers.LastOrDefault();

                if (ContainerSelected != null)
                    // 如果有框，定位到最后一个框
                {
                    if (ContainerSelected.Contents.Widgets.Count > 0)
                        // 如果有组件，定位到第一个组件
                        SelectedWidgetItem = ContainerSelected.Contents.Widgets[0];
                    PreviewManager.Instance.GetContainerPreview(ContainerSelected.Uuid.ToString()).SetWidgetSelect(true);
                }
                else
                {
                    // 没有框
                    SelectedWidgetItem = null;
                }
            }

            // Saving happens for any scene, selected or not, once a container was removed.
            SaveData();
            AiResize.OnCanvasEdited();
        }

        private void DeleteWidgetData(WidgetContainerData container)
        {
            if (container == null)
                return;
            // Every widget in the container has its PDF conversion cancelled and, for Table
            // widgets, its data file deleted.
            foreach (var widget in container.Contents.Widgets)
            {
                OfficeToImageGroupHelper.CancelPdfConversion(widget.Uuid);
                DeleteTableMedia(widget);
            }
        }

        private static void DeleteTableMedia(WidgetData widgetData)
        {
            try
            {
                // Only Table widgets are affected; their OriginalDataSource file is deleted from
                // disk.
                if (widgetData.Type == MediaTypeEnum.Table.ToString() && widgetData?.OriginalDataSource != null)
                {
                    System.IO.File.Delete(widgetData.OriginalDataSource);
                }
            }
            catch (Exception ex)
            {
                // A failed delete is logged at info level and not thrown, so container removal
                // carries on.
                NLogHelper.LogInfo(LogModuleType.ProgramOther, "DeleteTableMedia " + widgetData.OriginalDataSource + " error:" + ex.Message);
            }
        }

        /// <summary>
        /// Finds the scene by the string form of its Uuid in the play list and removes one
        /// container from it. Nothing happens for an empty id, an unknown scene or a scene without
        /// a page.
        /// </summary>
        private void DeleteAllWidgetContainerById(string sceneUuid, string widgetContainerUuid)
        {
            if (string.IsNullOrEmpty(sceneUuid) || string.IsNullOrEmpty(widgetContainerUuid))
                return;

            var item = PlayListModel?.SceneItems.FirstOrDefault(x => x.Uuid.ToString() == sceneUuid);
            if (item == null || item.Page == null)
                return;


            DeleteWidgetContainerById(widgetContainerUuid, item);
        }

        /// <summary>
        /// 选择年月的日期的命令
        /// </summary>
        public ICommand GoToTodayCommand =>
            new DelegateCommand<object>(GoToToday);

        /// <summary>
        /// Backing value for DatePickerTime; GoToToday sets it to today's date at midnight.
        /// </summary>
        private DateTime _datePickerTime;

        /// <summary>
        /// 选年月日期
        /// </summary>
        public DateTime DatePickerTime
        {
            get { return _datePickerTime; }
            // PropertyChanged is raised on every set, even when the value is the same.
            set
            {
                _datePickerTime = value;
                RaisePropertyChanged(nameof(DatePickerTime));
            }
        }

        private void GoToToday(object obj)
        {
            DatePickerTime = DateTime.Today;
        }

        /// <summary>
        /// 校验节目实时性
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnProgramRealTimeCheckAction(object sender, MessageEventArgs e)
        {
            // A message-center handler that runs the same check as the editing code paths.
            ProgramRealTimeCheck();
        }

        /// <summary>
        /// The widget state is refreshed first. The program check then runs only when a tree item
        /// is selected, using that item's device model with the current play list.
        /// </summary>
        private void ProgramRealTimeCheck()
        {
            CheckWidgetEnable();
            var model1 = SelectedTreeItemModel;
            if (model1 != null)
                Brireria.Core.Program.ProgramCheck.ProgramCheckManager.GetInstance().ProgramCheck(playListModel, model1.DeviceModel);
        }

        private void CheckWidgetEnable()
        {
            // With no scene selected, the callback receives null instead of a container list.
            var widgetContainerDatas = _selectedSceneListItem?.Page.WidgetContainers;
            OnWidgetChangedCallback?.Invoke(widgetContainerDatas);
            RefreshAiCapsuleMode();
        }
    }
}
