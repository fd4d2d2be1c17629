/*
 * Handles the selected page (scene) on the playlist edit screen: loading it onto the canvas,
 * reacting to its property changes and replacing or extending its window layout. InitSceneDataImpl
 * makes a scene the SelectedSceneListItem, attaches SelectedSceneListItemPropertyChanged to it,
 * normalises its play rule, disposes every preview and rebuilds container previews before
 * selecting the first container. After that, Duration, RepeatCount and Rules edits on the scene
 * are saved through SaveData and reported through NotifyTotalDurationChanged. The flags
 * _isDurationChanging, _isRepeatCountChanging and _isRulesChanging are raised only while a change
 * is being saved and are cleared in finally blocks.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Point = System.Windows.Point;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        #region 画面规则属性
        /// <summary>
        /// 播放时长属性变化事件处理
        /// </summary>
        private void SelectedSceneListItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Every branch runs inside this try, so a failure in saving or refreshing is logged at
            // the bottom and never propagates back to the property setter that raised the event.
            try
            {
                // 处理用户手动修改页面时长（Duration）
                if (e.PropertyName == "Duration")
                {
                    // 防止重复触发
                    if (_isDurationChanging)
                    {
                        // A Duration notification raised while an earlier one is still being
                        // handled is dropped, so the nested save and refresh do not run twice.
                        return;
                    }

                    // The flag is raised before any work and cleared in the finally block, so an
                    // exception in SaveData cannot leave later Duration edits ignored for good.
                    _isDurationChanging = true;
                    try
                    {
                        // 用户手动修改 Duration，直接刷新预览并保存数据
                        var currentDuration = SelectedSceneListItem?.Duration;
                        // These fallbacks are only used in the log lines and never written back to
                        // the scene.
                        var pageName = SelectedSceneListItem?.Page?.Name ?? "未知页面";
                        var pageUuid = SelectedSceneListItem?.Uuid ?? Guid.Empty;
                        var currentRule = SelectedSceneListItem?.Rules ?? "TIMES";
                        var currentCalculatedDuration = SelectedSceneListItem?.CalculatedDuration;
                        NLogHelper.LogInfo($"播放时长：用户手动修改Duration - 页面: {pageName} (UUID: {pageUuid}), 规则: {currentRule}, 新Duration: {currentDuration}ms, CalculatedDuration: {currentCalculatedDuration}ms");

                        // 更新显示
                        SetJtProgramWidgetDuration();
                        // Widget durations are pushed first, so for JT programs the saved data
                        // already holds the new per-widget Duration.
                        SaveData();
                        RaisePropertyChanged(nameof(SelectedSceneListItem));

                        // 通知总时长变化
                        PlayListModel?.NotifyTotalDurationChanged();
                        // Listeners through IAiBeautifyPageDurationSource learn of the new page
                        // duration after it has been saved.
                        AiBeautifyDurationChanged?.Invoke(this, EventArgs.Empty);
                        NLogHelper.LogInfo(LogModuleType.播放节目, $"播放时长：用户手动修改Duration完成 - 页面: {pageName} (UUID: {pageUuid}), Duration已保存: {currentDuration}ms");
                    }
                    finally
                    {
                        _isDurationChanging = false;
                    }
                    return;
                }

                // 处理页面次数变更 - 对齐 StandAlone_PKG usePlayPageDuration.ts 的 watch(pageData.value.repeatCount)
                // 注意：TS 中是 watch(pageRepeatCount, () => { updatePageDuration() })
                // usePlayPageDuration.ts 理论上应该不受规则影响，但现在规则也就是按次数或者时长，都是通过次数来控制页面播放，所以次数增加也要保证时长要增加
                // 原因：RepeatCount（Page级别）与单个Widget的RepeatCount不是一个字段，不联动根据产品分析确定
                // RepeatCount 直接保存，不影响 CalculatedDuration
                if (e.PropertyName == "RepeatCount")
                {
                    // Without a selected scene nothing is saved and the total duration is not
                    // notified.
                    if (SelectedSceneListItem == null)
                    {
                        return;
                    }

                    var repeatCount = SelectedSceneListItem.RepeatCount;
                    NLogHelper.LogDebug(LogModuleType.播放节目, $"播放时长：页面次数变更 - 页面 {SelectedSceneListItem.Page?.Name} (UUID: {SelectedSceneListItem.Uuid}) 页面次数已修改为: {repeatCount}，保持 CalculatedDuration 不变（不重新计算）");

                    // The flag covers only the save and the binding refresh; it is cleared in
                    // finally even if SaveData throws.
                    _isRepeatCountChanging = true;
                    try
                    {
                        SaveData();
                        RaisePropertyChanged(nameof(SelectedSceneListItem));
                    }
                    finally
                    {
                        _isRepeatCountChanging = false;
                    }

                    // The total is notified after the flag is cleared, outside the guarded
                    // section.
                    PlayListModel?.NotifyTotalDurationChanged();
                    return;
                }

                // 处理规则变更 - 对齐经典版 onRuleRadioClick 逻辑
                if (e.PropertyName == "Rules" && SelectedSceneListItem != null)
                {
                    var currentRule = SelectedSceneListItem.Rules;
                    var oldRule = e.PropertyName == "Rules" && sender is SceneData sd
                        ? sd.Rules
                        : null;

                    // 兼容设备：如果选择按时长播放，且设备不支持页面预留时长，转换为次数播放
                    // 对齐经典版 onRuleRadioClick: if (activeRules.value === PLAY_RULE.DURATION && !isSupportPageDuration.value) activeRules.value = PLAY_RULE.TIMES;
                    if (!string.IsNullOrWhiteSpace(currentRule) && currentRule.ToUpper() == "DURATION")
                    {
                        // The check is case-insensitive, so "duration" also qualifies; when the
                        // device lacks page-duration support the rule is replaced, and assigning
                        // Rules raises the notification again, running a nested pass of this
                        // handler before this one continues.
                        var convertedRule = Brireria.Core.Program.Utils.ConvertRuleForDevice(currentRule, IsSupportPageDuration);
                        if (convertedRule != currentRule)
                        {
                            NLogHelper.LogDebug(LogModuleType.播放节目, $"播放规则：用户选择按时长播放，根据IsSupportPageDuration({IsSupportPageDuration})转换规则: {currentRule} -> {convertedRule}");
                            currentRule = convertedRule;
                            SelectedSceneListItem.Rules = convertedRule;
                        }
                    }

                    NLogHelper.LogDebug($"播放时长：页面 {SelectedSceneListItem.Page?.Name} (UUID: {SelectedSceneListItem.Uuid}) 规则已切换: {oldRule} -> {currentRule}，保持用户已设置的值（不重新计算）");
                    
                    // 设置防止重复触发的标志
                    _isRulesChanging = true;
                    try
                    {
                        // The rule is logged before and after saving so a change made during
                        // SaveData can be seen.
                        NLogHelper.LogDebug(LogModuleType.播放节目, $"播放时长：保存前检查 - SelectedSceneListItem.Rules = {SelectedSceneListItem.Rules}");
                        SaveData();
                        NLogHelper.LogDebug(LogModuleType.播放节目, $"播放时长：保存后检查 - SelectedSceneListItem.Rules = {SelectedSceneListItem.Rules}");
                        
                        // 检查保存后的Rules是否被意外改变
                        if (SelectedSceneListItem.Rules != currentRule && !string.IsNullOrEmpty(currentRule))
                        {
                            NLogHelper.LogWarn(LogModuleType.播放节目, $"播放时长：检测到 Rules 被错误覆盖，从 {SelectedSceneListItem.Rules} 恢复为 {currentRule}");
                            // Restoring the value raises Rules once more; the restore is skipped
                            // when currentRule is empty.
                            SelectedSceneListItem.Rules = currentRule;
                        }
                    }
                    finally
                    {
                        _isRulesChanging = false;
                    }
                    // Total duration is refreshed even though neither Duration nor
                    // CalculatedDuration changed here.
                    PlayListModel?.NotifyTotalDurationChanged();
                }
            }
            catch (Exception exception)
            {
                // Errors are swallowed after logging; the scene keeps whatever values were set
                // before the failure.
                NLogHelper.LogError(LogModuleType.播放节目, nameof(SelectedSceneListItemPropertyChanged), exception);
            }
        }

        /// <summary>
        /// 节目时间设置为窗口时长(仅广告节目和时间序列)
        /// </summary>
        private void SetJtProgramWidgetDuration()
        {
            // A no-op unless the program is a JT type and a scene is selected.
            if (playListModel != null && playListModel.ProgramType.IsJtProgram() && SelectedSceneListItem != null)
            {
                // Every widget in every container gets the page Duration; a null page Duration
                // falls back to 10000 ms, for example three widgets all become 10000.
                for (int i = 0; i < SelectedSceneListItem.Page.WidgetContainers.Count; i++)
                {
                    foreach (var item in SelectedSceneListItem.Page.WidgetContainers[i].Contents.Widgets)
                    {
                        item.Duration = SelectedSceneListItem.Duration ?? 10000L;
                        // Widgets without a live preview only get the data change; their preview
                        // duration is set when one exists.
                        var widgetPreviewBase = PreviewManager.Instance.GetWidgetPreview(item.Uuid.ToString());
                        if (widgetPreviewBase != null)
                        {
                            SetJtTextDuration(item, widgetPreviewBase, SelectedSceneListItem.Duration ?? 10000L);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sets the preview duration for one widget; enabled-audio rich text is given a fixed 10 *
        /// 60 * 1000 = 600000 ms, every other widget gets the passed duration.
        /// </summary>
        private void SetJtTextDuration(WidgetData widget, WidgetPreviewBase widgetPreviewBase, long duration)
        {
            // When an rich text has sound and the type is JtProgram, the text is played twice. (JTTV-5188)
            if (widget.Type == MediaTypeEnum.RICHTEXT.ToString())
            {
                // A missing metadata object or missing/disabled audio falls through to the normal
                // duration.
                var jObject = widget.GetMetadata<RichTextInfo>();
                if (jObject is not null && jObject.Content.AudioAttribute != null && jObject.Content.AudioAttribute.Enable)
                {
                    widgetPreviewBase.SetWidgetDuration(10 * 60 * 1000);
                    return;
                }
            }
            widgetPreviewBase.SetWidgetDuration(duration);
        }
        #endregion
        /// <summary>
        /// Switches the edit canvas to scData; addPreview false keeps the data steps but skips
        /// building container previews and layout callbacks.
        /// </summary>
        private void InitSceneDataImpl(SceneData? scData, bool addPreview = true)
        {
            // previewPath only labels which branch ended the method in the timing log.
            var previewPath = "normal";
            var widgetCount = scData?.Page?.WidgetContainers?.Count ?? 0;
            var uuidText = scData?.Uuid.ToString() ?? "-";
            NLogHelper.LogInfo(LogModuleType.性能打点, $"[PerfTiming] PlayListEditVM InitSceneDataImpl begin uuid={uuidText} addPreview={addPreview} widgetCount={widgetCount}");
            NLogHelper.LogInfo(LogModuleType.播放节目, $"切换场景InitSceneDataImpl {scData?.Uuid} - {scData?.Page?.Name}");
            SelectedSceneListItem = scData;
            if (SelectedSceneListItem != null)
            {
                // 监听规则属性变化
                SelectedSceneListItem.PropertyChanged -= SelectedSceneListItemPropertyChanged;
                // Removing before adding keeps exactly one subscription even when the same scene
                // is initialised again.
                SelectedSceneListItem.PropertyChanged += SelectedSceneListItemPropertyChanged;

                // A page already prepared by AI beautify skips building widget previews, unless a
                // native canvas restore is still pending.
                if (addPreview && !_restoreNativeCanvasPending && IsCurrentPageAiBeautifyReady())
                {
                    addPreview = false;
                    previewPath = "aiReadySkipWidgetPreview";
                    NLogHelper.LogInfo(LogModuleType.性能打点,
                        $"【AiBeautify】InitSceneData skip widget preview (Ready page) uuid={uuidText}");
                }

                // 确保规则属性被正确初始化（用于播放时长 > 0 等场景）
                if (string.IsNullOrWhiteSpace(SelectedSceneListItem.Rules) ||
                    (!Brireria.Core.Program.Utils.IsTimesRule(SelectedSceneListItem.Rules) &&
                     !Brireria.Core.Program.Utils.IsDurationRule(SelectedSceneListItem.Rules)))
                {
                    // An empty rule or one that is neither a times nor a duration rule becomes
                    // "TIMES"; the handler is already attached, so when SceneData reports this
                    // assignment it goes through the Rules branch and is saved.
                    var defaultRule = "TIMES";
                    NLogHelper.LogInfo(LogModuleType.播放节目, $"播放规则：页面 {SelectedSceneListItem.Page?.Name} (UUID: {SelectedSceneListItem.Uuid}) Rules 为空或无效，设置默认值: {defaultRule}");
                    SelectedSceneListItem.Rules = defaultRule;
                }
            }
            NLogHelper.LogInfo($"InitSceneDataImpl InitQtAction {InitQtAction}");
            InitQtAction?.Invoke();
            // JT programs allow one widget per container; all other program types allow 999.
            RtPreviewDll.SetContainerMaxWidget(ProgramType.IsJtProgram() ? 1 : 999);
            // All previews of the previous scene are disposed before the new ones are built.
            PreviewManager.Instance.DisposeAll();
            if (scData == null)
            {
                // With no scene only the realtime check runs; nothing is selected.
                ProgramRealTimeCheck();
                previewPath = "scDataNull";
                NLogHelper.LogInfo(LogModuleType.性能打点,
                    $"[PerfTiming] PlayListEditVM InitSceneDataImpl end branch={previewPath} uuid={uuidText} addPreview={addPreview} widgetCount={widgetCount}");
                return;
            }

            // Page is dereferenced without a null check from here on; an IOException for one
            // container is logged and the loop moves on to the next, while other exceptions leave
            // the loop.
            foreach (var con in scData!.Page.WidgetContainers)
            {
                try
                {
                    if (addPreview)
                    {
                        AddWidgetContainerPreview(con, false, true, false);
                    }
                }
                catch (IOException e)
                {
                    NLogHelper.LogError(LogModuleType.文件导入, "初始化节目失败!", e);
                }
            }

            // 添加控件设置画中画回调
            if (addPreview)
            {
                // The drag and picture-in-picture callback is attached only when previews were
                // built.
                if (scData.Page?.WidgetContainers != null)
                {
                    foreach (var containerData in scData.Page.WidgetContainers)
                    {
                        if (containerData.Layout != null)
                        {
                            containerData.Layout.CallBack = RaiseDragHelperAndSelectImage;
                        }
                    }
                }
            }

            // 防线：Page 存在但无任何 WidgetContainers 时 SetFirstConSelected 会空集合；逻辑保持、前置 guard 防备
            if (scData.Page.WidgetContainers.Count != 0 && scData.Page?.WidgetContainers?.FirstOrDefault()?.Uuid != null)
            {
                // At least one container exists, so the method falls through to the shared
                // selection steps below.
                previewPath = "normal";
            }
            else
            {
                // With no containers SetFirstConSelected clears ContainerSelected, so
                // SelectedWidgetItem ends up null.
                SetFirstConSelected();
                SelectedWidgetItem = containerSelected?.Contents.Widgets.FirstOrDefault();
                ProgramRealTimeCheck();
                previewPath = "emptyOrDefaultFirstWidget";
                NLogHelper.LogInfo(LogModuleType.性能打点,
                    $"[PerfTiming] PlayListEditVM InitSceneDataImpl end branch={previewPath} uuid={uuidText} addPreview={addPreview} widgetCount={widgetCount}");
                return;
            }

            // Selects the first container and its first widget, which also caches the page's
            // calculated duration.
            SetFirstConSelected();
            SelectedWidgetItem = containerSelected?.Contents?.Widgets?.FirstOrDefault();
            ProgramRealTimeCheck();
            previewPath = "normal";
            NLogHelper.LogInfo(LogModuleType.性能打点,
                $"[PerfTiming] PlayListEditVM InitSceneDataImpl end branch={previewPath} uuid={uuidText} addPreview={addPreview} widgetCount={widgetCount}");

        }

        public ICommand AddMediaToEditArea
        {
            get;
            set;
        }
        /// <summary>
        /// obj is "flag,index[,name]": "true,0" adds a blank window, "true,3" applies
        /// DefautLayoutBorders[3], and "false,0,Name" applies the custom layout named Name.
        /// </summary>
        private void OnAddMediaToEditArea(object obj)
        {
            // 健壮性防御：页面详情打开前 SelectedSceneListItem 可能仍为 null，加载 TemplateItems 的左侧栏点击需先跳过，待详情加载后由后续点击事件生效
            if (SelectedSceneListItem == null
                || obj == null || obj.ToString() == null || !obj.ToString().Contains(',')) return;

            string[] arr = obj.ToString().Split(',');
            // An unparsable index ends the command silently.
            if (arr.Length < 2 || !int.TryParse(arr[1], out int index)) return;

            // The lookup runs for every input, including "true,0", before the blank-window case is
            // chosen.
            var selectedLayout = GetSelectLayoutBorder(arr, index);
            if ("true".Equals(arr[0]) && index == 0)
            {
                AddBlankWindowToCanvas();
                return;
            }
            else//添加布局模板到编辑区
            {
                if (SelectedSceneListItem.Page.WidgetContainers != null && SelectedSceneListItem.Page.WidgetContainers.Count > 0)
                {
                    // Confirmation is asked only when some container already holds a widget;
                    // layouts of empty windows are replaced without a prompt.
                    bool withWidget = SelectedSceneListItem.Page.WidgetContainers.ToList().Exists(r => r.Contents.Widgets.Count > 0);
                    bool replace = true;
                    if (withWidget)
                    {
                        replace = ShowReplaceLayoutDialog();
                    }
                    if (!replace)
                    {
                        return;//不替换就返回
                    }
                }
                // 对齐：画布切换引起销毁重建（设备/项目 uuid 变化），预览不清空会导致残留控件上一个项目的旧窗口
                PreviewManager.Instance.DisposeAll();
                // Existing containers are removed before the template's borders are added; a null
                // template leaves the page with no containers.
                SelectedSceneListItem.Page.WidgetContainers.Clear();
                if (selectedLayout?.LayoutBorders != null)
                {
                    foreach (LayoutBorder layoutBorder in selectedLayout.LayoutBorders)
                    {
                        AddWidgetConToEditArea(SelectedSceneListItem!, MediaTypeEnum.DEFAULT, useLayout: layoutBorder);
                    }
                }
                SetFirstConSelected();
                // IsUserCustomerLayout becomes true only when no container could be selected, e.g.
                // when the template had no borders.
                IsUserCustomerLayout = ContainerSelected != null ? false : true;
                SaveData();
                AiResize.OnCanvasEdited();
                SelectedTabIndex = 1;
            }
            // The realtime check runs after any path except the blank-window one and the early
            // returns.
            ProgramRealTimeCheck();
        }

        /// <summary>
        /// 添加空白窗口到画布
        /// </summary>
        private void AddBlankWindowToCanvas()
        {
            // Nothing happens without a selected scene and a program model.
            if (SelectedSceneListItem == null || playListModel == null)
            {
                return;
            }

            // At most 20 windows per page; the 21st is refused with an error that shows the limit.
            if (SelectedSceneListItem.Page.WidgetContainers.Count >= 20)
            {
                ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("Program_MaxWindowCount", null), 20),
                    Brireria.UI.Common.Enum.ResultType.Error);
                return;
            }

            // The new window goes above all others: ZOrders 0 and 2 give 3, and the first window
            // of a page gets 0.
            var newLayerIndex = 0;
            if (SelectedSceneListItem.Page.WidgetContainers.Count != 0)
            {
                newLayerIndex = SelectedSceneListItem.Page.WidgetContainers.Max(x => x.ZOrder) + 1;
            }

            // The window is half the program size, rounded, e.g. 1920x1080 gives 960x540;
            // _lastPosition is updated so the next blank window is placed relative to this one.
            var point = CalculateNewPosition(playListModel.Width, playListModel.Height, _lastPosition, _offset, MaxRetry);
            ContainerSelected = new WidgetContainerData
            {
                Layout = new Layout
                {
                    width = $"{Math.Round(playListModel.Width / 2.0)}",
                    height = $"{Math.Round(playListModel.Height / 2.0)}",
                    x = $"{point.X}",
                    y = $"{point.Y}"
                },
                ZOrder = newLayerIndex
            };
            _lastPosition = point;
            SelectedSceneListItem.Page.WidgetContainers.Add(ContainerSelected);
            AddWidgetContainerPreview(ContainerSelected, true, true, true);
            IsUserCustomerLayout = true;
            SaveData();
            AiResize.OnCanvasEdited();
            // The preview's z-order is applied after it has been created and saved, using the
            // container's ZOrder.
            PreviewManager.Instance.GetContainerPreview(ContainerSelected.Uuid.ToString())?.SetWidgetZ(ContainerSelected.ZOrder);
            // The Clear button state depends on the container count, which just changed.
            RaisePropertyChanged(nameof(ClearIsEnabled));
        }

        /// <summary>
        /// 更换分辨率之前弹窗提示
        /// </summary>
        /// <returns>是否替换分辨率</returns>
        private static bool ShowReplaceLayoutDialog()
        {
            // Returns true without showing anything when the dialog's DataContext is not a
            // DialogBoxViewModel.
            var dialog = new Brireria.UI.Common.View.DialogWindow(needTiming: true);
            var replace = true;
            if (dialog.DataContext is DialogBoxViewModel vm)
            {
                vm.SetDialogType(DialogType.Confirm, ResourceDictionaryManager.GetResource("PlayList_ChangeLayoutTips"));
                vm.ContentTip = "";
                vm.TipsVisibility = Visibility.Visible;
                // ShowDialog blocks until closed; closing without either callback keeps the
                // default true.
                vm.ConfirmCallback = () => replace = true;
                vm.CancelCallback = () => replace = false;
                dialog.ShowDialog();
            }
            return replace;
        }
        /// <summary>
        /// 布局类型获取图片选取相应的布局模板集合
        /// arr[0]精选布局="true"，自定义="false"
        /// </summary>
        /// <param name="arr">精选与自定义 布局数组</param>
        /// <param name="index">布局模板的索引</param>
        /// <returns></returns>
        private LayoutBorderModel? GetSelectLayoutBorder(string[] arr, int index)
        {
            // Returns null for a custom layout when no name is given or no custom layout has
            // exactly that name.
            LayoutBorderModel? layoutBorderModel = null;
            if ("true".Equals(arr[0]))
            {
                layoutBorderModel = DefautLayoutBorders[index];
            }
            else
            {
                // Without a name part the command only switches to tab 1.
                if (arr.Count() < 3)
                {
                    SelectedTabIndex = 1;
                    return layoutBorderModel;
                };
                layoutBorderModel = CustomLayoutBorders.FirstOrDefault(r => r.Name.Equals(arr[2]));
            }
            return layoutBorderModel;
        }
        /// <summary>
        /// 默认选中第一个组件
        /// </summary>
        private void SetFirstConSelected()
        {
            // 修正 Warning First 需要嵌套判空
            // 原因：评审提示 FirstOrDefault 需要嵌套判空，添加显式 Count 检查
            var containers = SelectedSceneListItem?.Page?.WidgetContainers;
            // Only the first container is selected; its preview is marked selected when one
            // exists.
            if (containers != null && containers.Count > 0)
            {
                var con = containers[0];
                // uuid 已判空，将 string? 明确缩窄为 string
                // 原因：uuid 类型为 string?，PreviewManager.GetContainerPreview 要求 string，补显式判空
                var conUuid = con.Uuid.ToString();
                if (conUuid != null)
                {
                    var containerPreview = PreviewManager.Instance.GetContainerPreview(conUuid);
                    containerPreview?.SetWidgetSelect(true);
                    ContainerSelected = con;
                    // 同步 ContainerSelected 的屏幕尺寸(Layout.width/height 已是相对屏幕比例,无需 Canvas 维度)
                    UpdateContainerSelectedScreenSize();
                    
                    // 切换页面时，选中第一个窗口，重新计算该页面的总时长
                    if (SelectedSceneListItem != null)
                    {
                        // These fallbacks only feed the log line.
                        var pageName = SelectedSceneListItem?.Page?.Name ?? "未知页面";
                        var pageUuid = SelectedSceneListItem?.Uuid ?? Guid.Empty;
                        var currentDuration = SelectedSceneListItem?.Duration;
                        NLogHelper.LogInfo(LogModuleType.播放节目, $"播放时长：选中第一个窗口 - 页面: {pageName} (UUID: {pageUuid}), 当前Duration: {currentDuration}ms");
                        // 用 CalcOnly 而非 Recalculate：本次只是缓存 CalculatedDuration 供 total 累加/绑定 RefreshDuration 用，不改动 Duration/Rules。
                        // 原 Recalculate 会按规则覆盖 Duration/Rules，打开节目时广告类被压成 10min（Duration 被压成 60 片 × 10s）。
                        Brireria.Core.Program.Utils.RecalculatePageDurationCalcOnly(SelectedSceneListItem, ProgramType.IsJtProgram());
                    }
                }
            }
            else
            {
                // A missing page or an empty container list clears the selection.
                ContainerSelected = null;
            }
        }
    }
}
