/*
 * Handles the playlist editor's canvas edits: it binds the edit commands, moves a widget into a
 * new container, deletes widgets, copies dragged preview rectangles back into layouts, keeps the
 * text editor's AiResize suppression paired, and saves. Almost every edit ends in SaveData.
 * SaveData writes the selected container back into the selected scene and that scene back into
 * playListModel.SceneItems. It then recalculates page duration unless one of four guard flags is
 * set, normalizes widget repeat counts and pushes the playlist to PlayListService. Last, it fires
 * the scene-change callbacks and notifies AiResize. A single boolean field makes sure AiResize
 * gets at most one Begin per End during a text-edit session.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using BLL.Program;
using GongSolutions.Wpf.DragDrop.Utilities;
using Microsoft.Practices.Composite.Presentation.Commands;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Common.View;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.View;
using Brireria.UI.Program.View.RightProperty;
using Brireria.UI.Program.ViewModel.RightProperty;
using Brireria.UI.Program.ViewModel.RightProperty.Text;
using Brireria.UI.Program.ViewModel.RightProperty.Video;

namespace Brireria.UI.Program.ViewModel;

public partial class PlayListEditViewModel : UiDeviceSelectedViewModel,
    IPlayListCanvasHost,
    IAiOverlayHost,
    IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// Creates the DelegateCommand instances. Only AddMediaToEditArea gets an explicit
        /// can-execute predicate, and that predicate always returns true.
        /// </summary>
        private void BindingCommand()
        {
            // 左侧添加媒体到编辑区命令
            AddMediaToEditArea = new DelegateCommand<object>(OnAddMediaToEditArea, arg => true);
            BorderDrawCommand = new DelegateCommand<object>(OnBorderDraw);
            DeleteWidgetCommand = new DelegateCommand<object>(DeleteWidget);
            DivideWidgetCommand = new DelegateCommand<object>(DivideWidget);
        }


        /// <summary>
        /// 画面拆分
        /// </summary>
        /// <param name="obj"></param>
        private void DivideWidget(object obj)
        {
            // Nothing is split unless the selected container holds at least two widgets. With a
            // single widget, moving it out would empty the source container, and DeleteWidgetById
            // would then remove that container.
            if (containerSelected == null || containerSelected.Contents.Widgets.Count <= 1)
                return;
            // A page holds at most 20 containers. The warning text is formatted with that same
            // limit and shown for 3 seconds.
            if (SelectedSceneListItem?.Page.WidgetContainers.Count >= 20)
            {
                var message = string.Format(ResourceDictionaryManager.GetResource("Program_MaxWindowCount"), 20);
                ResultBox.Instance.ShowResult(message, ResultType.Warning, 3);
                return;
            }

            // The default layout sits at the origin and is half the playlist size, so 1920x1080
            // gives a width of "960" and a height of "540".
            var layout = new Layout()
            {
                x = "0",
                y = "0",
                width = (playListModel.Width / 2d).ToString(),
                height = (playListModel.Height / 2d).ToString(),
                screenHeight = playListModel.Height,
                screenWidth = playListModel.Width
            };
            // When the selected container's layout is at (0,0), the new one is shifted to (12,12)
            // so it does not land exactly on top of it.
            if (ContainerSelected.Layout.xNum == 0 && ContainerSelected.Layout.yNum == 0)
            {
                layout = new Layout()
                {
                    x = "12",
                    y = "12",
                    width = (playListModel.Width / 2d).ToString(),
                    height = (playListModel.Height / 2d).ToString(),
                    screenHeight = playListModel.Height,
                    screenWidth = playListModel.Width
                };
            }

            // The new container's ZOrder is one above the page's current highest value, which puts
            // it on top. Existing values 1, 2 and 5 give 6.
            var data = new WidgetContainerData
            {
                Uuid = Guid.NewGuid(),
                ZOrder = _selectedSceneListItem.Page.WidgetContainers.Max(r => r.ZOrder) + 1,
                Layout = layout
            };

            // obj must be a ListViewItem whose DataContext is a WidgetData. Otherwise the method
            // returns before the container is added to the page, and the new data object is simply
            // dropped.
            var listViewItem = obj as ListViewItem;
            if (listViewItem == null) return;
            var widget = listViewItem.DataContext as WidgetData;
            if (widget == null) return;
            // The same widget instance is added to the new container here, and DeleteWidget below
            // removes it from ContainerSelected by its Uuid. The container has to be on the page
            // before that delete runs, because DeleteWidget also saves.
            data.Contents.Widgets.Add(widget);
            // The moved widget is alone in its new container, so it gets ZOrder 1. This matches
            // the 1..n numbering that SaveDataCore applies.
            widget.ZOrder = 1;

            _selectedSceneListItem.Page.WidgetContainers.Add(data);
            DeleteWidget(obj);

            // DeleteWidget has just disposed this widget's preview. Building the container preview
            // here therefore recreates any widget preview the manager can no longer find.
            AddWidgetContainerPreview(data, false, true, true);
            ContainerSelected = data;
            UpdateContainerSelectedScreenSize();
        }

        /// <summary>
        /// Registers the new container preview under the container's Uuid string. Each widget is
        /// then given a preview: a new one when none is registered, or a re-initialised one when it
        /// already exists. Finally the container is either marked selected or started (never both),
        /// enabled, and given the container's ZOrder. The preview is returned.
        /// </summary>
        private qt.ContainerPreview AddWidgetContainerPreview(WidgetContainerData wcData, bool isSelect = false, bool isCreate = true,
            bool bindLayoutCallback = true)
        {
            if (bindLayoutCallback && wcData.Layout != null)
            {
                // Hooks the layout's callback so that layout changes reach
                // RaiseDragHelperAndSelectImage. Callers that pass false, or containers without a
                // layout, get no callback.
                wcData.Layout.CallBack = RaiseDragHelperAndSelectImage;
            }

            var containerPreview = new qt.ContainerPreview(wcData, isCreate);
            qt.PreviewManager.Instance.AddContainerPreview(wcData.Uuid.ToString(), containerPreview);

            for (var i = 0; i < wcData.Contents.Widgets.Count; i++)
            {
                var widgetData = wcData.Contents.Widgets[i];
                var widgetPreview = qt.PreviewManager.Instance.GetWidgetPreview(widgetData.Uuid.ToString());
                if (widgetPreview == null)
                {
                    AddWidgetPreview(containerPreview.GetId(), widgetData, isLoad: true);
                }
                else
                {
                    widgetPreview.InitWidget();
                }
            }

            if (isSelect)
            {
                containerPreview.SetWidgetSelect();
            }
            else
            {
                containerPreview.StartPreview();
            }

            containerPreview.SetWidgetContainerEnable();
            containerPreview.SetWidgetZ(wcData.ZOrder);
            return containerPreview;
        }

        /// <summary>
        /// Non-text widget view models are ignored. Assigning SetTextAction to EditTextAction picks
        /// the TextPropertyBaseViewModel overload below, so a text widget's edit request opens the
        /// shared editor.
        /// </summary>
        public void SetTextAction(WidgetPropertyBaseViewModel widget)
        {
            if (widget is TextPropertyBaseViewModel textProperty)
            {
                textProperty.EditTextAction = SetTextAction;
            }
        }

        public void SetTextAction(TextPropertyBaseViewModel text)
        {
            // The flag is set before the null check, so the editor is flagged as shown even when
            // no TextEdit control exists yet.
            IsShowTextEdit = true;

            if (TextEdit == null)
            {
                return;
            }

            // The suppression starts before the editor is reinitialised. If any step throws, the
            // catch releases it and rethrows, so _textEditAiResizeSuppressHeld is not left set by
            // a failed start.
            BeginTextEditAiResizeSuppress();
            try
            {
                // Whatever widget was being edited is exited first, and only then is the editor
                // bound to the new text. singleLine defaults to false when SelectWidget is null.
                // OnConfirm() is called here, and its result is what the editor receives.
                TextEdit.ExitWidget();
                TextEdit.InitTextEditControl(text, text.TextInfo, text.SelectWidget?.singleLine ?? false, IsJT, Brushes.Black, text.OnConfirm());
                // 参考 PlayListEdit-template-regression：文本编辑开始/进行中/保存结束 → 通知 AiResize 抑制
                TextEdit.AiResizeSuppressOnTextActivity = OnTextEditActivityForAiResizeSuppress;
                // Typing calls the Begin path again, which returns at once while the suppression
                // is held. A debounced save releases it, and the next keystroke takes it back.
                TextEdit.AiResizeSuppressAfterDebounceSave = OnTextEditDebounceSavedForAiResizeSuppress;
                TextEdit.VerticalAliment = text.VerticalAliment;
                TextEdit.VerticalAlimentAction = text.VerAction;
                TextEdit.HorizontalAliment = text.HorizontalAliment;
                TextEdit.HorizontalAlimentAction = text.HorAction;
            }
            catch
            {
                ReleaseTextEditAiResizeSuppress();
                throw;
            }
        }

        /// <summary>
        /// 参考 PlayListEdit-template-regression：文本编辑持有 AiResize 会话抑制（开始/进行中）。
        /// </summary>
        private void BeginTextEditAiResizeSuppress()
        {
            // Repeated Begin calls are absorbed by the flag, so AiResize sees one
            // BeginSuppressCanvasEditHide per session and one matching End.
            if (_textEditAiResizeSuppressHeld)
            {
                return;
            }

            AiResize.BeginSuppressCanvasEditHide();
            _textEditAiResizeSuppressHeld = true;
        }

        /// <summary>
        /// 参考 PlayListEdit-template-regression：文本编辑结束（退出组件 / HideTextEdit）会话置假。
        /// </summary>
        private void ReleaseTextEditAiResizeSuppress()
        {
            if (!_textEditAiResizeSuppressHeld)
            {
                return;
            }

            // The flag is cleared before EndSuppressCanvasEditHide runs. If that call re-enters
            // this method, the early return stops a second End.
            _textEditAiResizeSuppressHeld = false;
            AiResize.EndSuppressCanvasEditHide();
        }

        private void OnTextEditActivityForAiResizeSuppress()
        {
            BeginTextEditAiResizeSuppress();
        }

        private void OnTextEditDebounceSavedForAiResizeSuppress()
        {
            ReleaseTextEditAiResizeSuppress();
        }

        public void SetExitTextAction()
        {
            HideTextEdit();
        }
        /// <summary>
        /// Unwraps the ListViewItem the same way DivideWidget does and always deletes from
        /// ContainerSelected.
        /// </summary>
        public void DeleteWidget(object obj)
        {
            var listViewItem = obj as ListViewItem;
            if (listViewItem == null) return;
            var widgetData = listViewItem.DataContext as WidgetData;
            if (widgetData == null) return;
            DeleteWidgetById(widgetData.Uuid.ToString(), ContainerSelected, SelectedSceneListItem);

            // 删组件后，优先回到左侧组件列表所属的窗口（ContainerSelected 持有）
            if (ContainerSelected != null && ContainerSelected.Contents.Widgets.Count > 0)
            {
                // Selects the first remaining widget. When the delete emptied the container, Count
                // is 0 and the selection is left alone.
                SelectedWidgetItem = ContainerSelected.Contents.Widgets[0];
            }

            ProgramRealTimeCheck();
        }

        /// <summary>
        /// Does nothing when uuid is empty or the container is null. A PDF conversion is cancelled
        /// only when uuid parses as a Guid. The preview is disposed, then the widget's table media
        /// are handled and the widget is removed. Once the container is empty, the container itself
        /// is deleted from the given scene, or from the selected scene. Otherwise the playlist is
        /// saved and AiResize is told about the edit with true.
        /// </summary>
        private void DeleteWidgetById(string uuid, WidgetContainerData widgetContainer, SceneData sceneData = null)
        {
            if (string.IsNullOrEmpty(uuid) || widgetContainer == null) return;

            // 取消OfficeToImage组件的PDF转换
            if (Guid.TryParse(uuid, out Guid widgetGuid))
            {
                Helper.OfficeToImageGroupHelper.CancelPdfConversion(widgetGuid);
            }
            
            // The preview is disposed even when no widget with this uuid exists in the container.
            qt.PreviewManager.Instance.DisposeWidgetPreview(uuid, widgetContainer.Uuid.ToString());
            var widgetData = widgetContainer.Contents.Widgets.FirstOrDefault(r => r.Uuid.ToString() == uuid);
            if (widgetData is not null)
            {
                // When the widget being deleted is the selected one, the text editor is hidden
                // first so it is not left editing a removed widget.
                if (widgetData.Uuid == SelectedWidgetItem?.Uuid) HideTextEdit();
                DeleteTableMedia(widgetData);
                widgetContainer.Contents?.Widgets?.Remove(widgetData);
            }

            if (widgetContainer.Contents?.Widgets == null || widgetContainer.Contents.Widgets.Count == 0)
            {
                var targetSceneData = sceneData ?? SelectedSceneListItem;
                if (targetSceneData is not null)
                {
                    DeleteWidgetContainerById(widgetContainer.Uuid.ToString(), targetSceneData);
                }
                else
                {
                    SaveData();
                    AiResize.OnCanvasEdited(true);
                }
            }
            else
            {
                SaveData();
                AiResize.OnCanvasEdited(true);
            }
        }

        /// <summary>
        /// 删除 Playlist 左侧组件列表中对应的组件（包括场景、画面、组件三个层级）
        /// 用于文字回填等场景，需要从左侧列表中移除对应的文字组件
        /// </summary>
        /// <param name="sceneUuid">场景UUID</param>
        /// <param name="widgetContainerUuid">画面UUID</param>
        /// <param name="widgetUuid">组件UUID</param>
        private void DeleteAllPlaylistWidgetById(string sceneUuid, string widgetContainerUuid, string widgetUuid)
        {
            // The ids are matched with == against Guid.ToString(), which is lowercase with
            // hyphens. An uppercase or brace-wrapped uuid therefore finds nothing, and the method
            // returns silently.
            if (string.IsNullOrEmpty(sceneUuid) || string.IsNullOrEmpty(widgetContainerUuid) || string.IsNullOrEmpty(widgetUuid))
            {
                return;
            }

            // 从 PlayListModel 中找到对应的场景
            var sceneData = PlayListModel?.SceneItems?.FirstOrDefault(x => x.Uuid.ToString() == sceneUuid);
            // Searches every scene, not just the selected one. Passing sceneData on means an
            // emptied container is removed from this scene rather than from SelectedSceneListItem.
            if (sceneData is null || sceneData.Page is null)
            {
                return;
            }

            // 从场景中找到对应的画面
            var widgetContainer = sceneData.Page.WidgetContainers?.FirstOrDefault(x => x.Uuid.ToString() == widgetContainerUuid);
            if (widgetContainer is null)
            {
                return;
            }

            // 调用已有的删除方法，传入场景对象以便正确处理
            DeleteWidgetById(widgetUuid, widgetContainer, sceneData);
        }

        /// <summary>
        /// Playlist 窗口同步修改组件大小和位置
        /// </summary>
        public void OnWidgetRectChanged(qt.PreviewWidgetRect rect)
        {
            // Drag events (isDrag true) set IsDruging and apply rectangles through a throttled
            // dispatcher job. The first non-drag event after a drag applies the final rectangle,
            // syncs the container height, clears IsDruging and saves. A non-drag event while no
            // drag is running changes nothing.
            if (IsDruging && rect.isDrag == false)
            {
                NLogHelper.LogDebug(LogModuleType.Normal,
                    $@"OnWidgetRectChanged:[id]{rect.id} [x]{rect.x} [y]{rect.y} [height]{rect.height} [width]{rect.width}");
                IsDruging = true;
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    OnWidgetRectChangeImpl(rect);
                    
                    // 如果容器高度发生变化（LayoutHeight实际上修改的是container的Height），需要单独更新容器高度
                    if (_conHeight != rect.heightNum)
                    {
                        OnContainerLayoutHeightPropertyChanged((int)rect.height);
                        _conHeight = rect.heightNum;
                    }
                    
                    IsDruging = false;
                    // Saving happens only here, once per finished drag. Intermediate drag frames
                    // update layouts without saving.
                    SaveData(); // 强制保存
                });
            }
            else if (rect.isDrag)
            {
                IsDruging = rect.isDrag;
                // Only one drag update is queued at a time, and frames that arrive while it is
                // pending are dropped, not replayed. If three frames arrive together, only the
                // first is applied, and the final position comes from the closing non-drag event.
                if (IsUpdating)
                {
                    return;
                }
                IsUpdating = true;
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    OnWidgetRectChangeImpl(rect);
                    IsUpdating = false;
                });
            }
        }

        /// <summary>
        /// Looks up the preview by rect.id, and ignores ids that are unknown or have another
        /// preview type. ContainerPreview is tested first, so a preview that matches both patterns
        /// takes the container branch.
        /// </summary>
        private void OnWidgetRectChangeImpl(qt.PreviewWidgetRect rect)
        {
            var ss = rect.id;
            var widgetPreview = qt.PreviewManager.Instance.GetWidgetPreviewById(ss);
            if (widgetPreview != null)
            {
                switch (widgetPreview)
                {
                    case qt.ContainerPreview containerPreview:
                        UpdateWidgetLayout(rect, containerPreview.ContainerLayout);
                        break;
                    case qt.WidgetPreviewBase widgetPreviewBase:
                        UpdateWidgetLayout(rect, widgetPreviewBase.ContainerLayout);
                        break;
                }
            }
        }

        /// <summary>
        /// The screen size is stamped first. Each coordinate is compared as a truncated int and
        /// written only when it changed, so 100.2 against 100.7 (both 100) leaves the string
        /// untouched.
        /// </summary>
        private void UpdateWidgetLayout(qt.PreviewWidgetRect rect, Layout widgetLayout)
        {
            // 设置当前屏幕尺寸
            widgetLayout.screenHeight = playListModel.Height;
            widgetLayout.screenWidth = playListModel.Width;
            if ((int)widgetLayout.xNum != (int)rect.xNum) widgetLayout.x = rect.x.ToString();
            if ((int)widgetLayout.yNum != (int)rect.yNum) widgetLayout.y = rect.y.ToString();
            if ((int)widgetLayout.widthNum != (int)rect.widthNum) widgetLayout.width = rect.width.ToString();
            if ((int)widgetLayout.heightNum != (int)rect.heightNum) widgetLayout.height = rect.height.ToString();
        }

        public System.Action<WidgetData> OnSelectWidgetChanged { get; set; }

        public ICommand SaveProgramCommand
        {
            get
            {
                // Each read of this property builds a new DelegateCommand.
                return new DelegateCommand<object>(OnSaveProgram);
            }
        }

        /// <summary>
        /// This is async void, so every exception is caught and logged here and no toast is shown.
        /// When the HTML editor cannot be persisted, the method returns without saving or showing a
        /// message. Otherwise it saves, marks AiBeautify, refreshes the capsule mode, tracks the
        /// save and shows the success toast.
        /// </summary>
        private async void OnSaveProgram(object obj)
        {
            try
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautifyModule,
                    $"【AiBeautify】OnSaveProgram begin pl={playListModel?.Uuid} dirty={IsHtmlEditorDirtyFunc?.Invoke()}");

                if (!await EnsureHtmlEditorPersistedAsync(HtmlEditorPersistReason.Save))
                {
                    return;
                }

                ForceSaveData(checkCurrentPage: true, recalculatePageDuration: false); // 强制保存

                if (playListModel is { })
                {
                    // These steps run only when a playlist is loaded. The success toast below is
                    // shown in either case.
                    AiBeautifyMarkHelper.TryMarkAllAfterSaveOrPublish(playListModel.Uuid);
                    RefreshAiCapsuleMode();
                    TrackProgramManagement(ProgramManagementOperationType.Save, playListModel.Name, true, "");
                }
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_SaveSuccess"), ResultType.Success, 3);
                NLogHelper.LogInfo(LogModuleType.AiBeautifyModule, "【AiBeautify】OnSaveProgram end ok");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautifyModule, "HTML 编辑器保存节目门禁异常", ex);
            }
        }

        /// <summary>
        /// Forwards straight to SaveData with the same arguments.
        /// </summary>
        private void ForceSaveData(bool checkCurrentPage = true, bool recalculatePageDuration = false)
        {
            SaveData(checkCurrentPage, recalculatePageDuration);
        }

        /// <summary>
        /// 保存节目数据
        /// </summary>
        /// <param name="checkCurrentPage">是否检查并保存当前页面数据。设为true时，会将containerSelected同步到SelectedSceneListItem并保存场景数据</param>
        /// <summary>Saves now (saving is never deferred), with the defaults of the method below.</summary>
        public void SaveData(bool? atOnce)
        {
            SaveData();
        }

        /// <summary>
        /// Forwards to SaveDataCore.
        /// </summary>
        public void SaveData(bool checkCurrentPage = true, bool recalculatePageDuration = false)
        {
            SaveDataCore(checkCurrentPage, recalculatePageDuration);
        }

        /// <summary>
        /// 保存数据的核心逻辑实现
        /// </summary>
        /// <param name="checkCurrentPage">是否检查并保存当前页面数据</param>
        private void SaveDataCore(bool checkCurrentPage, bool recalculatePageDuration)
        {
            // Nothing happens without a playlist. IsShowNoWid becomes true when the selected page
            // has no containers (count 0 or null), except for a custom layout whose count is
            // exactly 0. Normal layout with 0 containers gives true, custom layout with 0 gives
            // false, and a page with 3 containers gives false.
            if (playListModel == null)
                return;

            // 检查是否有Widget存在（跳过定制版直接进入的空节目）
            IsShowNoWid = (IsUserCustomerLayout && SelectedSceneListItem?.Page?.WidgetContainers?.Count == 0) == false
                          && SelectedSceneListItem?.Page?.WidgetContainers?.Count > 0 == false;

            // IsShowNoWid is computed before this return, so it still updates when no scene is
            // selected. In that case the count is null, both comparisons are false, and the flag
            // becomes true.
            if (_selectedSceneListItem == null)
                return;

            if (checkCurrentPage)
            {
                // The scene is matched by page name. When several pages share a name, the first
                // one wins.
                var data = playListModel.SceneItems.FirstOrDefault(r => r.Page.Name.Equals(_selectedSceneListItem.Page.Name));
                if (data == null)
                    return;

                if (containerSelected != null)
                {
                    // The container is written back only when containerSelected is found in that
                    // page's list. The index comes from the matched page, and the replacement is
                    // made in the selected scene's page.
                    var dataIndex = data.Page.WidgetContainers.IndexOf(containerSelected);
                    if (dataIndex != -1)
                    {
                        // With null Contents, the comparison with null is false and the loop is
                        // skipped.
                        for (int i = 0; i < data.Page.WidgetContainers[dataIndex].Contents?.Widgets.Count; i++)
                        {
                            var widgetData = data.Page.WidgetContainers[dataIndex].Contents.Widgets[i];
                            if (widgetData != null)
                            {
                                // Widgets are renumbered by list position, so three widgets get 1,
                                // 2 and 3. A null entry is skipped but still uses up its number.
                                widgetData.ZOrder = i + 1;
                            }
                        }
                        _selectedSceneListItem.Page.WidgetContainers.RemoveAt(dataIndex);
                        _selectedSceneListItem.Page.WidgetContainers.Insert(dataIndex, containerSelected);
                    }
                }

                // Puts _selectedSceneListItem into the playlist in place of the matched scene,
                // keeping its position.
                var dataSceneIndex = playListModel.SceneItems.IndexOf(data);
                if (dataSceneIndex >= 0 && dataSceneIndex < playListModel.SceneItems.Count)
                {
                    // 【调试日志】保存Rules前的值
                    var rulesBeforeSave = _selectedSceneListItem.Rules;
                    NLogHelper.LogDebug(LogModuleType.AiBeautifyModule, $"播放时长：SaveData - 保存前 Rules = {rulesBeforeSave}，准备替换 SceneItems[{dataSceneIndex}]");

                    playListModel.SceneItems.RemoveAt(dataSceneIndex);
                    playListModel.SceneItems.Insert(dataSceneIndex, _selectedSceneListItem);

                    // 【调试日志】检查Rules是否被覆盖
                    if (_selectedSceneListItem.Rules != rulesBeforeSave && !string.IsNullOrEmpty(rulesBeforeSave))
                    {
                        NLogHelper.LogWarn(LogModuleType.AiBeautifyModule,
                            $"播放时长：SaveData - 检测到 Rules 在替换后被覆盖，从 {_selectedSceneListItem.Rules} 恢复为 {rulesBeforeSave}");
                        // 强制恢复Rules值
                        _selectedSceneListItem.Rules = rulesBeforeSave;
                    }

                    NLogHelper.LogDebug(LogModuleType.AiBeautifyModule, $"播放时长：SaveData - 替换后 Rules = {_selectedSceneListItem.Rules}");
                }
            }

            // 记录保存场景数据的调用
            if (SelectedSceneListItem != null)
            {
                // These fallback values are used only in the log text.
                var pageName = SelectedSceneListItem?.Page?.Name ?? "未知页面";
                var uuid = SelectedSceneListItem?.Uuid ?? Guid.Empty;
                var rules = SelectedSceneListItem?.Rules ?? "TIMES";
                var oldDuration = SelectedSceneListItem?.Duration;
                var oldCalculatedDuration = SelectedSceneListItem?.CalculatedDuration;

                // 组件变化触发重算页面时长（新逻辑：无论视窗数量是否变化，都重新计算）
                // 注意：在初始化阶段、页面切换阶段和时长手动设置阶段，不应触发重算
                if (!_isSceneInitializing && !_isRulesChanging && !_isRepeatCountChanging && !_isDurationChanging)
                {
                    // Recalculation runs only when all four flags are false, meaning no scene
                    // initialisation and no change in progress to rules, repeat count or duration.
                    NLogHelper.LogInfo(
                        $"播放时长：SaveData - 组件变化触发重算 - 页面: {pageName} (UUID: {uuid}), 规则: {rules}, 当前Duration: {oldDuration}ms, 当前CalculatedDuration: {oldCalculatedDuration}ms");
                    
                    // 使用当前选中场景直接重算，确保时长与当前页面一致
                    RecalculateSelectedScenePageDurationByCapability();

                    // Raised after the page recalculation so that the total reflects the new page
                    // duration.
                    PlayListModel?.NotifyTotalDurationChanged();

                    var newDurationAfter = SelectedSceneListItem?.Duration;
                    var newCalculatedDurationAfter = SelectedSceneListItem?.CalculatedDuration;
                    NLogHelper.LogInfo(LogModuleType.AiBeautifyModule,
                        $"播放时长：SaveData - 组件变化重算完成 - 页面: {pageName} (UUID: {uuid}), Duration: {oldDuration}ms -> {newDurationAfter}ms, CalculatedDuration: {oldCalculatedDuration}ms -> {newCalculatedDurationAfter}ms");
                }
                else
                {
                    // Several flags can be set at once. Each one is logged separately, and then a
                    // single summary line is written.
                    var skipReasons = new List<string>();
                    if (_isSceneInitializing)
                    {
                        skipReasons.Add("场景正在初始化");
                        NLogHelper.LogInfo(LogModuleType.AiBeautifyModule,
                            $"播放时长：SaveData - 跳过重算 - 页面: {pageName} (UUID: {uuid}), 原因: 场景正在初始化（_isSceneInitializing=true），保持页面时长: {oldDuration}ms");
                    }

                    if (_isDurationChanging)
                    {
                        skipReasons.Add("页面时长正在手动修改");
                        NLogHelper.LogInfo(LogModuleType.AiBeautifyModule,
                            $"播放时长：SaveData - 跳过重算 - 页面: {pageName} (UUID: {uuid}), 原因: 页面时长正在手动修改（_isDurationChanging=true），保持用户设置的值: {oldDuration}ms");
                    }

                    if (_isRulesChanging)
                    {
                        skipReasons.Add("规则正在切换");
                        NLogHelper.LogInfo(LogModuleType.AiBeautifyModule,
                            $"播放时长：SaveData - 跳过重算 - 页面: {pageName} (UUID: {uuid}), 原因: 规则正在切换（_isRulesChanging=true），保持用户设置的值: {oldDuration}ms");
                    }

                    if (_isRepeatCountChanging)
                    {
                        skipReasons.Add("页面次数正在修改");
                        NLogHelper.LogInfo(LogModuleType.AiBeautifyModule,
                            $"播放时长：SaveData - 跳过重算 - 页面: {pageName} (UUID: {uuid}), 原因: 页面次数正在修改（_isRepeatCountChanging=true），保持已计算的值: {oldCalculatedDuration}ms");
                    }

                    NLogHelper.LogInfo(LogModuleType.AiBeautifyModule,
                        $"播放时长：SaveData - 跳过重算汇总 - 页面: {pageName} (UUID: {uuid}), 跳过原因: {string.Join(", ", skipReasons)}");
                }
            }

            if (playListModel != null)
            {
                // Repeat counts are normalised on every save, even when the duration recalculation
                // was skipped. playListModel cannot be null here because of the early return at
                // the top.
                Brireria.Core.Program.Utils.NormalizeWidgetRepeatCount(playListModel);
            }

            // 实时更新播放列表
            if (!UpdatePlayList())
            {
                // A failed write is only logged, and the rest of the save still runs.
                NLogHelper.LogInfo(LogModuleType.Normal, "实时更新节目数据失败");
            }

            // This condition only writes a debug log. SyncDeviceRelatedProgramAfterContentChange
            // below runs either way.
            if (_programSwitchLoadInProgress && !_suppressDeviceRelatedProgramOnSave &&
                isSelectRelated && isLoadRelated && isErrorRelated && DeviceModel != null)
            {
                NLogHelper.LogDebug("保存节目跳过关联更新：节目切换加载中（至 ApplicationIdle 后解除）");
            }
            SyncDeviceRelatedProgramAfterContentChange("保存节目", false);
            UpdateJtProgramProtocol();
            // Both callbacks are null-safe and fire in this order: _sceneDataChanged first, then
            // _sceneDataQtChanged.
            _sceneDataChanged?.Invoke();
            NLogHelper.LogDebug(LogModuleType.Program,
                $"[ImageEditDiag] SaveDataCore invoke sceneQtChanged prog={playListModel.Uuid} tid={Environment.CurrentManagedThreadId} ui={Application.Current?.Dispatcher.CheckAccess() ?? false}");
            _sceneDataQtChanged?.Invoke();
            NLogHelper.LogDebug(LogModuleType.Program,
                $"[ImageEditDiag] SaveDataCore sceneQtChanged returned prog={playListModel.Uuid}");
            // AiResize is not notified while the scene is initialising. When a delete goes through
            // DeleteWidgetById, AiResize gets false from here and then true from the caller.
            if (!_isSceneInitializing)
            {
                AiResize.OnCanvasEdited(false);
            }
        }

        /// <summary>
        /// Playlist保存节目数据(实时保存)
        /// </summary>
        private bool UpdatePlayList()
        {
            // 刷新节目名字
            if (playListModel == null) return false;
            // Looks up the stored playlist by Uuid, copies its Name onto the in-memory model (so
            // the stored name replaces the in-memory one), and then writes the model back. The
            // return value is the service's result, or false when no playlist is loaded.
            var playListData = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListModel.Uuid);
            if (playListData is not null)
            {
                playListModel.Name = playListData.Name;
            }

            // 平台与 JTPlayListProtocol.ProgramID 对齐 HTML 编辑器媒体解析
            if (playListModel is JtPlayListData jtPipe && playListData is JtPlayListData jtDb)
            {
                // The program id is copied only when both the in-memory and the stored playlist
                // are JtPlayListData.
                jtPipe.JTProgramId = jtDb.JTProgramId;
            }

            return NormalSingleton<PlayListService>.Instance.UpdatePlayList(playListModel);
        }

    }
