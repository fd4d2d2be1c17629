/*
 * Sets up the program-editing view model and handles adding media to the canvas and tracking
 * publish tasks. The constructor wires the drop handlers and the view callbacks, and queues the
 * default border setup on the UI dispatcher. EnsureDeferredViewModelInitialization runs later and
 * only once: it fills the border collections, hooks language changes and subscribes to the
 * message-center topics. OnAddMediaToScreenAction uses TryResolveMediaAddTarget to choose a
 * target, builds a widget and puts it either in an existing container or in a new one. A new
 * container is placed by CalculateNewPosition from the _lastPosition and _offset state that
 * UpdateLastPosition seeds. The task-center handlers turn task progress and status for the current
 * program into the running, error and success flags.
 */
using Config;
using Config.Models;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.ProgramCheck;
using Brireria.Core.TaskCenter;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.AiCommon;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.ViewModel.AiResize;
using Brireria.UI.Program.ViewModel.BottomTab;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using MessageEventArgs = Base.MessageCenter.MessageEventArgs;
using MessageCenter = Base.MessageCenter.MessageCenter;

namespace Brireria.UI.Program.ViewModel
{
    /// <summary>
    ///     节目编辑
    /// </summary>
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        private string GetLocalizedCountdownString()
        {
            return ResourceDictionaryManager.GetResource("TaskCenter_PublishSuccess_Static");
        }

        /// <summary>
        /// Splits a template at its first "{0}" placeholder into the text before and after it, for
        /// example "Back in {0}s" gives BeforeNumber "Back in " and AfterNumber "s".
        /// </summary>
        private CountdownResult ExtractNumberAndSurroundingStrings(string input)
        {
            var result = new CountdownResult();
            // The lazy first group stops at the first "{0}", so any later placeholder ends up in
            // the second group. Without RegexOptions.Singleline "." does not match a newline, so
            // text with an inner line break does not match. The one-second timeout makes a slow
            // match throw RegexMatchTimeoutException instead of hanging.
            var regex = new Regex(@"^(.*?)\{0\}(.*)$", RegexOptions.None, TimeSpan.FromSeconds(1));
            var match = regex.Match(input);
            // When the input has no "{0}" nothing is assigned, and the caller gets a
            // CountdownResult with its default values.
            if (match.Success)
            {
                if (match.Groups.Count >= 2)
                    result.BeforeNumber = match.Groups[1].Value;
                if (match.Groups.Count >= 3)
                    result.AfterNumber = match.Groups[2].Value;
            }

            return result;
        }

        /// <summary>
        /// Passes no-op delegates so the layout and Qt callbacks are never null before
        /// AttachViewSurface supplies the real ones from the view.
        /// </summary>
        public PlayListEditViewModel()
            : this((_, _) => { }, () => { })
        {
        }

        public AiResizeViewModel AiResize { get; } = new AiResizeViewModel();

        public double CanvasScale { get; set; } = 1;

        public AiCommonOverlayViewModel AiOverlayState { get; } = new AiCommonOverlayViewModel();

        private ObservableCollection<JtProtocolModel> _jtProtocolModels = [];
        private bool isLoadRelated = true;
        private bool isSelectRelated = true;
        private bool isErrorRelated = true;
        private bool _isShowSenceToolBar = true;

        private Point _lastPosition = new(0, 0);

        // 设置默认步长
        private int _offset = 10;

        private bool _mediumVisibility = true;
        private bool _layoutHeaderVisibility = true;
        private readonly List<LayoutBorderModel> DefautLayoutBorders = new();

        private readonly SemaphoreSlim _loadParamsLock = new(1, 1);
        private DateTime _lastInvokeTime = DateTime.MinValue;
        private readonly ActionDebouncer<(PlayListData play, int containerIndex, Action selectContainerEdit, Action editFunc)> _loadParamsDebouncer = new(TimeSpan.Zero);
        private ObservableCollection<WidgetMediaStore> _fileItems = [];
        private ObservableCollection<WidgetMediaStore> _allFileItems = [];

        private double _borderScrollSpeed = 2;
        private double _borderWidth = 1;
        private string _firstBColor = "#FF0000";
        private string _secondBColor = "#00FF00";

        private ObservableCollection<MemberValue> _borderTypes = [];
        private ObservableCollection<MemberValue> _borderStyles = [];
        private ObservableCollection<MemberValue> _patternStyles = [];
        private bool _isClockWise = true;

        /// <summary>
        /// Does only light setup: event and command wiring and the drop handlers. Border
        /// collections, language hooks and message subscriptions wait for
        /// EnsureDeferredViewModelInitialization.
        /// </summary>
        public PlayListEditViewModel(Action<LayoutBorderModel, bool> action, Action initQt)
            : base(false)
        {
            NLogHelper.LogInfo(LogModuleType.PlayList, "[PerfTiming] PlayListEditVM ctor (light) begin");
            SubscribeEvent();
            BindingCommand();
            // 装饰:细线
            UiDispatcherProvider.Post(() =>
            {
                // This runs from the dispatcher queue after the constructor has returned, so the
                // default and custom border lists are filled later and not during construction.
                InitDefalutLayoutBorder();
                InitCustomLayoutBorder();
            });
            // Removing the delegate before adding it means that passing the same delegate twice
            // still leaves only one subscription.
            AddLayoutBorderAction -= action;
            AddLayoutBorderAction += action;
            InitQtAction -= initQt;
            InitQtAction += initQt;
            // AI 缩放:service 无引用,挂回调 + 把 binding 目标(自己)传进去
            AiResize.BindHost(this);
            // The AI resize view model holds this instance as its binding host, and its property
            // changes come back through OnAiResizePropertyChanged.
            AiResize.PropertyChanged += OnAiResizePropertyChanged;

            MediumDropHandler = new MediumDropHandler();
            MediumDragHandler = new MediumDragHandler();

            // Background-music drops and widget drops report changes through the same
            // DeviceDropHandler_DataChanged handler.
            BkMusicDropHandler = new();
            BkMusicDropHandler.DataChanged += DeviceDropHandler_DataChanged;

            WidgetDropHandler = new();
            WidgetDropHandler.DataChanged += DeviceDropHandler_DataChanged;
            NLogHelper.LogInfo(LogModuleType.PlayList, "[PerfTiming] PlayListEditVM ctor (light) end");
        }

        /// <summary>
        /// View 侧注入：画布图层刷新动作 + Qt 初始化动作。
        /// </summary>
        public void AttachViewSurface(Action<LayoutBorderModel, bool> layoutOp, Action initQt)
        {
            // Plain assignment replaces every delegate added earlier, including the no-op ones
            // from the parameterless constructor, so only the view's callbacks stay attached.
            AddLayoutBorderAction = layoutOp;
            InitQtAction = initQt;
        }

        // 延迟初始化：边框集合、语言监听、消息订阅与埋点上下文，只执行一次。
        private void EnsureDeferredViewModelInitialization()
        {
            // The flag is set before any work runs. A second call, or a call after a part-way
            // exception, returns at once and does not subscribe again.
            if (_deferredVmInitCompleted)
            {
                return;
            }
            _deferredVmInitCompleted = true;
            NLogHelper.LogInfo(LogModuleType.PlayList, "[PerfTiming] PlayListEditVM deferred init begin");
            // These collections must be filled before LangChanged can run, because that handler
            // copies BorderTypes and BorderStyles to relocalize them.
            BorderTypes = MemberValue.GetBorderType();
            BorderStyles = MemberValue.GetColorBorderStyles();
            PatternStyles = MemberValue.PatternBorderStyles;

            // 监控语言变化
            CommonAppConfig.AppLanguageChanged += LangChanged;
            //添加控件的视图
            WidContainerSettingControlViewModel = new WidContainerSettingControlViewModel();

            // Each Subscribe here runs once per instance because of the flag above. Nothing in
            // this method removes the subscriptions.
            MessageCenter.Instance.Subscribe("Program_PublishBtnIsEnableMessage", OnPublishBtnIsEnableAction);
            MessageCenter.Instance.Subscribe("Program_BatchPublishBtnIsEnableMessage", OnBatchPublishBtnIsEnableAction);

            ProgramCheckManager.GetInstance().SetProgramCheckAction(OnProgramCheckDeleteAction);
            //监听设备读取节目消息
            MessageCenter.Instance.Subscribe("DeviceReadProgram", OnDeviceReadProgram);
            //监听任务中心的消息
            MessageCenter.Instance.Subscribe("TaskCenter_TaskStatusChanged", OnTaskCenter_TaskStatusChanged);
            MessageCenter.Instance.Subscribe("TaskCenter_TaskGroupProgressChanged",
                OnTaskCenter_TaskGroupProgressChanged);
            MessageCenter.Instance.Subscribe("TaskCenterRetryMessage", OnTaskCenter_RetryMessageChanged);
            // 节目编辑_添加素材到屏幕
            MessageCenter.Instance.Subscribe("AddMediaToScreenMessage", OnAddMediaToScreenAction);

            MessageCenter.Instance.Subscribe("ProgramRealTimeCheckMessage",
                OnProgramRealTimeCheckAction);
            MessageCenter.Instance.Subscribe("Program_MediaImported", OnProgramMediaImportedAction);
            // 监听设备屏幕分辨率变化消息
            MessageCenter.Instance.Subscribe("DeviceScreenResolutionChanged", OnDeviceScreenResolutionChanged);

            // 追踪上下文绑定（延迟构造路径）
            ProgramEditTrackingHelper.SetProgramContext(
                () => PlayListModel?.Name ?? string.Empty,
                () => SelectedSceneListItem?.Page?.Name ?? string.Empty);
            // The lambdas read PlayListModel and SelectedSceneListItem each time they are called,
            // so tracking always reports the program and page current at that moment, or an empty
            // string when none is set.
            AiCreationTrackingHelper.SetProgramContext(() => PlayListModel?.Name ?? string.Empty);
            NLogHelper.LogInfo(LogModuleType.PlayList, "[PerfTiming] PlayListEditVM deferred init end");
        }

        //语言出来转换对象
        private void LangChanged(object sender, LanguageType e)
        {
            try
            {
                NLogHelper.LogDebug(LogModuleType.Avcon, $"Init LangChanged {e}");
                // The selection is saved first because setting the property to null further down
                // would otherwise lose it.
                var value = BorderTypeSelected;
                var borderTypeSelected =  new List<MemberValue>();
                // SetCount sizes the list to match BorderTypes so the span can be filled by index;
                // the loop then copies each item in collection order.
                CollectionsMarshal.SetCount(borderTypeSelected, BorderTypes.Count);
                Span<MemberValue> borderTypeSelectedSpan = CollectionsMarshal.AsSpan(borderTypeSelected);
                var index = 0;
                foreach (var t in BorderTypes)
                {
                    var item = t;
                    borderTypeSelectedSpan[index] = item;
                    index++;
                }
                // The copied list is given to MemberValue.UpdateMember so the shared border-type
                // items get text in the new language.
                MemberValue.UpdateMember(borderTypeSelected);
                // The property is set to null, then the saved value is written straight to the
                // backing field, and then PropertyChanged is raised. This makes bound controls
                // read the selection again with its new text without running the setter a second
                // time with the old value.
                BorderTypeSelected = null;
                _borderTypeSelected = value;
                RaisePropertyChanged("BorderTypeSelected");
                var borderStylesSelected =  new List<MemberValue>();
                CollectionsMarshal.SetCount(borderStylesSelected, BorderStyles.Count);
                var borderStylesSelectedSpan = CollectionsMarshal.AsSpan(borderStylesSelected);
                index = 0;
                foreach (var t in BorderStyles)
                {
                    var item = t;
                    borderStylesSelectedSpan[index] = item;
                    index++;
                }
                MemberValue.UpdateColorBorderStyles(borderStylesSelected);
                var value1 = BorderStylesSelected;
                BorderStylesSelected = null;
                _borderStylesSelected = value1;
                RaisePropertyChanged("BorderStylesSelected");
                RaisePropertyChanged("PublishRunningText");
                RaisePropertyChanged("ImportFailMessage");
                // The AI overlay text is refreshed only while the overlay is showing. A hidden
                // overlay keeps its old text until it is refreshed.
                if (AiOverlayState.IsVisible)
                {
                    AiOverlayState.RefreshLocalTextsForLanguage(OverlayOwner);
                }
            }
            catch (Exception ex)
            {
                // Any exception during relocalization is logged and swallowed, so a language
                // switch never fails up into the config event.
                NLogHelper.LogError(LogModuleType.Avcon, "多语言异常", ex);
            }
        }

        private void OnAddMediaToScreenAction(object sender, MessageEventArgs e)
        {
            // Library items flagged as not addable are dropped silently, with no feedback.
            if (e.Data is WidgetMediaStore mediaItem && !mediaItem.CanAddToScreen)
            {
                return;
            }

            // In AI beautify editing the payload goes only to the AI component callback, and the
            // program's scenes and containers are left unchanged.
            if (IsAiBeautifyEditorPanelMode)
            {
                // AI 美化编辑态忽略控件库“应用/替换”，改走 AI 美化组件库；不污染节目编辑上下文。
                _ = AiBeautifyComponentAddAsync?.Invoke(e.Data);
                return;
            }

            var canAdd = TryResolveMediaAddTarget(
                SelectedSceneListItem,
                ContainerSelected,
                ProgramType,
                out WidgetContainerData targetContainer,
                out var errorResourceKey);

            // A null errorResourceKey comes from a missing scene, and in that case the add is
            // cancelled without a message.
            if (!canAdd)
            {
                if (errorResourceKey != null)
                {
                    const string maxWindowCountKey = "Program_MaxWindowCount";
                    var isMaxWindowCount = string.Equals(errorResourceKey, maxWindowCountKey, StringComparison.Ordinal);
                    // Only the window-limit message is formatted, with 20, the same count checked
                    // in TryResolveMediaAddTarget. It is shown as a warning, while every other
                    // reason is shown as a failure.
                    var feedback = isMaxWindowCount
                        ? string.Format(ResourceDictionaryManager.GetResource(errorResourceKey), 20)
                        : ResourceDictionaryManager.GetResource(errorResourceKey);
                    ResultBox.Instance.ShowResult(feedback, isMaxWindowCount ? ResultType.Warning : ResultType.Failed);
                }
                return;
            }

            // 获取控件数据
            WidgetData widgetData = null;
            // This is the field, not the property. Without a program there are no dimensions to
            // size the widget from.
            if (playListModel == null)
            {
                return;
            }

            // By default the widget is half the program size, for example 1920x1080 gives (960,
            // 540). Library items below may replace this with a size for their media type.
            var widgetSize = (x: (int)playListModel.Width / 2, y: (int)playListModel.Height / 2);
            var isJt437Protocol = false;
            if (e.Data is WidgetMediaStore mediaModel)
            {
                widgetData = WidgetDataManager.Instance.CreateWidgetData(
                    new DragWidgetItem<WidgetMediaStore>(WidgetTabType.Media, mediaModel));
            }
            else if (e.Data is DragWidgetItem<DragItemData> item && item.ItemData != null)
            {
                // JT437 items are remembered here because a new container made for them takes the
                // widget size at the origin, not the half-size cascaded spot.
                isJt437Protocol = item.ItemData.MediaType == MediaTypeEnum.JT437 ||
                                  item.ItemData.MediaType == MediaTypeEnum.ModelJT437;
                widgetSize = WidgetDataManager.Instance.GetWidgetWidthAndHeight(item.ItemData.MediaType,
                    (int)playListModel!.Width, (int)playListModel!.Height);
                widgetData = WidgetDataManager.Instance.CreateWidgetData(
                    item: item,
                    pageExtent: (int)Math.Min(playListModel!.Width, playListModel!.Height),
                    programType: ProgramType,
                    height: widgetSize.y);
            }

            if (widgetData == null)
            {
                return;
            }

            // The widget is looked up again by its Uuid string, and the manager's copy is the
            // instance that gets placed and selected.
            var widgetModel = WidgetDataManager.Instance.GetWidgetData(widgetData.Uuid.ToString());
            if (widgetModel == null)
            {
                return;
            }

            // The layout starts at the origin with the computed size, and
            // NormalizeAspectRatioForJtMedia then sets the display ratio and aspect lock.
            widgetModel.Layout = new Layout
            {
                width = $"{widgetSize.x}",
                height = $"{widgetSize.y}",
                x = "0",
                y = "0"
            };
            NormalizeAspectRatioForJtMedia(widgetModel);

            // If an existing container was chosen, the widget takes that container's layout and
            // joins its widgets instead of getting its own window.
            if (targetContainer != null)
            {
                widgetModel.Layout = targetContainer.Layout;
                WidgetDataManager.Instance.UpdateMetaData(widgetModel, targetContainer.Layout);
                targetContainer.Contents.Widgets.Add(widgetModel);

                AddWidgetPreview(targetContainer.WinId, widgetModel);
                ContainerSelected = targetContainer;
                SelectedWidgetItem = widgetModel;

                // JT节目媒体添加后设置默认时长
                SetJtProgramWidgetDuration();

                // Saving happens before the real-time check so the check sees the data with the
                // new widget already in it.
                SaveData();
                ProgramRealTimeCheck();
                RaisePropertyChanged("ClearIsEnabled");
            }
            else if (SelectedSceneListItem != null && playListModel != null)
            {
                // The new container is placed above every existing one, for example z-orders 0 and
                // 2 give 3, and an empty page gives 0.
                var nextZOrder = 0;
                if (SelectedSceneListItem.Page.WidgetContainers.Count > 0)
                {
                    nextZOrder = SelectedSceneListItem.Page.WidgetContainers.Max(x => x.ZOrder) + 1;
                }

                // _lastPosition advances even when the JT437 override below moves the container to
                // the origin, so the next cascaded container still steps on from here.
                var newPosition = CalculateNewPosition(playListModel.Width, playListModel.Height, _lastPosition, _offset, MaxRetry);
                // 计算控件容器的层级
                var containerData = new WidgetContainerData
                {
                    Layout = new Layout
                    {
                        width = $"{Math.Round(playListModel.Width / 2)}",
                        height = $"{Math.Round(playListModel.Height / 2)}",
                        x = $"{newPosition.X}",
                        y = $"{newPosition.Y}"
                    },
                    ZOrder = nextZOrder
                };
                ContainerSelected = containerData;
                _lastPosition = newPosition;
                // For JT437 the half-size cascaded layout is replaced by the media-specific size
                // at (0, 0).
                if (isJt437Protocol)
                {
                    containerData.Layout = new Layout
                    {
                        width = $"{widgetSize.x}",
                        height = $"{widgetSize.y}",
                        x = "0",
                        y = "0"
                    };
                }

                // The container goes onto the page and gets its preview before the widget is added
                // and previewed. The widget preview needs the container's WinId to attach to.
                SelectedSceneListItem.Page.WidgetContainers.Add(containerData);

                AddWidgetContainerPreview(containerData); // 预览容器
                containerData.Contents.Widgets.Add(widgetModel);
                AddWidgetPreview(containerData.WinId, widgetModel); // 预览控件（写入 Layout 并触发画布刷新）
                // JT节目媒体添加后设置默认时长
                SetJtProgramWidgetDuration();
                SaveData();
                // The AI resize edit notice and MediaAddedToScreenAction run only on this
                // new-container path, not when media goes into an existing container.
                this.AiResize.OnCanvasEdited();
                // 向 C++ 显式下发容器层级（JSON layout 里已有 zorder，这里是与 JT 加媒体路径对齐的显式调用）
                PreviewManager.Instance.GetContainerPreview(containerData.Uuid.ToString())?.SetWidgetZ(containerData.ZOrder);

                ProgramRealTimeCheck();
                RaisePropertyChanged("ClearIsEnabled");
                MediaAddedToScreenAction?.Invoke();
            }
        }

        private static bool TryResolveMediaAddTarget(SceneData scene,
                                                     WidgetContainerData selectedContainer,
                                                     ProgramType programType,
                                                     out WidgetContainerData targetContainer,
                                                     out string errorKey)
        {
            // Both outs are set first so every return leaves them defined, and a null target with
            // true means a new container must be created.
            targetContainer = null;
            errorKey = null;

            // With no scene the result is false and errorKey stays null, which the caller treats
            // as a silent refusal.
            if (scene == null)
            {
                return false;
            }

            // JT programs never add into the selected container. The selected container is matched
            // by Uuid within this scene's page, so a selection from another scene gives no target.
            if (!programType.IsJtProgram() && selectedContainer != null)
            {
                targetContainer = scene.Page.WidgetContainers.FirstOrDefault(c => c.Uuid == selectedContainer.Uuid);
            }

            if (targetContainer != null)
            {
                // A container holding an Excel fixed-rows widget refuses more media and reports
                // "ExcelFixRowsTips".
                if (CheckContainerHasExcelFixedRowsWidget(targetContainer))
                {
                    errorKey = "ExcelFixRowsTips";
                    return false;
                }

                return true;
            }

            // A new container is allowed only while the page has fewer than 20 containers, so 19
            // passes and 20 is refused.
            if (scene.Page.WidgetContainers.Count >= 20)
            {
                errorKey = "Program_MaxWindowCount";
                return false;
            }

            return true;
        }

        /// <summary>
        /// 媒体宽高比适配：JT 节目下视频/图片/文本解除宽高比锁定并铺满；
        /// 普通节目下视频/图片/文本按锁定状态设置显示比例。
        /// </summary>
        private void NormalizeAspectRatioForJtMedia(WidgetData widgetData)
        {
            // In normal programs, Picture, Video and Text widgets show ORIGINAL_SIZE when their
            // aspect ratio is locked and FULL when it is not. Widgets without border data count as
            // unlocked.
            if (!ProgramType.IsJtProgram())
            {
                // 普通节目：视频/图片/文本按锁定状态设置显示比例，其余类型保留工厂默认
                if (Enum.TryParse(widgetData.Type, out MediaTypeEnum tp) &&
                    (tp == MediaTypeEnum.Picture || tp == MediaTypeEnum.Video || tp == MediaTypeEnum.Text))
                {
                    var isLocked = widgetData.Border?.AspectRatio?.IsLocked ?? false;
                    widgetData.DisplayRatio = isLocked ? "ORIGINAL_SIZE" : "FULL";
                }
                return;
            }

            // Enum.TryParse is case-sensitive by default, so a Type string that does not exactly
            // match an enum name is left unchanged.
            if (!Enum.TryParse(widgetData.Type, out MediaTypeEnum mediaType) ||
                (mediaType != MediaTypeEnum.Video &&
                 mediaType != MediaTypeEnum.Picture &&
                 mediaType != MediaTypeEnum.Text))
            {
                return;
            }

            // JT节目：解除宽高比锁定并铺满
            if (widgetData.Border?.AspectRatio is { } aspectRatio)
            {
                // In JT programs the aspect lock is cleared whenever aspect data is present. FULL
                // is set even when it is not.
                aspectRatio.IsLocked = false;
            }

            widgetData.DisplayRatio = "FULL";
        }

        private void UpdateLastPosition()
        {
            // With no program loaded the previous step and start position are kept.
            if (PlayListModel == null)
            {
                return;
            }

            // 按节目分辨率，动态计算最小控件尺寸的10%，并作为步长
            double minWidgetSize = PlayListModel.Width * 0.1f;
            double minWidgetHeight = PlayListModel.Height * 0.1f;
            // The step is 10% of the smaller side, for example 1920x1080 gives min(192, 108) =
            // 108.
            _offset = (int)Math.Min(minWidgetSize, minWidgetHeight);

            //最初的起始位置，假设前一个控件大小是容器的50%
            _lastPosition = new Point((PlayListModel.Width) / 4 - _offset, (PlayListModel.Height) / 4 - _offset);
        }

        /// <summary>
        /// 根据最后一个控件的坐标及容器边界，计算出“右斜下方”的新控件坐标，
        /// 若超出边界则换行/换列，最大尝试次数可通过 maxTryCount 参数传入。
        /// </summary>
        private static Point CalculateNewPosition(double containerWidth, double containerHeight, Point lastPosition, float offset, int maxTryCount = 100)
        {
            // 控件尺寸取容器的一半
            double itemWidth = containerWidth / 2;
            double itemHeight = containerHeight / 2;

            // 超出容器边界检测
            bool IsOutOfBounds(Point pos) =>
                pos.X < 0
                || pos.Y < 0
                || pos.X + itemWidth > containerWidth
                || pos.Y + itemHeight > containerHeight;

            //按 +offset，并对超出边界的位置进行折返处理：
            //当 X + 控件宽度 > 容器宽度时，换行 => X=0，Y增加 offset;
            //当 Y + 控件高度 > 容器高度时，换列 => Y=0。
            int tryCount = 0;
            Point newPos;
            // For 1920x1080 with step 108, the candidates go (480,270), (588,378), (696,486). The
            // next one, (804,594), overflows vertically (594+540 > 1080) and drops to (804,0).
            // lastPosition never changes inside the loop, so each pass produces the same
            // candidate.
            do
            {
                // 计算候选位置（右斜方向）
                newPos = new Point(lastPosition.X + offset, lastPosition.Y + offset);
                // 若超出右侧边界，则换行
                if (newPos.X + itemWidth > containerWidth)
                {
                    newPos = new Point(0, newPos.Y + offset);
                }

                // 若超出下方边界，则换列
                if (newPos.Y + itemHeight > containerHeight)
                {
                    newPos = new Point(newPos.X, 0);
                }

                tryCount++;
                // After more than maxTryCount passes still out of bounds, the origin is returned
                // instead of looping forever.
                if (tryCount > maxTryCount)
                {
                    return new Point(0, 0);
                }
            } while (IsOutOfBounds(newPos));

            return newPos;
        }

        /// <summary>
        /// The error flag cleared here is the sticky one that OnTaskCenter_TaskStatusChanged sets
        /// on a faulted task and reads to choose the error view.
        /// </summary>
        private void OnTaskCenter_RetryMessageChanged(object sender, MessageEventArgs message)
        {
            // 任务重试时重置发布错误状态。
            IsExsitPublishError = false;
        }

        private void OnTaskCenter_TaskGroupProgressChanged(object sender, MessageEventArgs message)
        {
            if (message.Data is not TaskGroupProgressInfo taskGroupProgressInfo)
            {
                return;
            }

            // Progress is matched to this editor by program name, and reports for other programs
            // are ignored.
            if (PlayListModel?.Name != taskGroupProgressInfo.TaskName)
            {
                return;
            }

            // 直接使用任务组的双进度信息
            PublishProgress = taskGroupProgressInfo.TotalProgress;
            TaskCount = taskGroupProgressInfo.TaskCount;
            // Once total progress reaches MaxRetry, the completed count is shown as the full task
            // count whatever the reported completed count says.
            if (taskGroupProgressInfo.TotalProgress >= MaxRetry)
            {
                CompletedCount = taskGroupProgressInfo.TaskCount;
            }
            else
            {
                CompletedCount = taskGroupProgressInfo.CompletedCount;
            }
            
            RaisePropertyChanged(nameof(TaskProgressText));
            RaisePropertyChanged(nameof(PublishRunningText));

            NLogHelper.LogInfo(LogModuleType.TaskCenter, 
                $"任务组总进度更新：{taskGroupProgressInfo.TaskName}，总进度：{taskGroupProgressInfo.TotalProgress}%，任务数：{taskGroupProgressInfo.TaskCount}，已完成：{CompletedCount}");
        }

        private void OnTaskCenter_TaskStatusChanged(object sender, MessageEventArgs message)
        {
            if (message.Data is not TaskMetadata taskMetadata)
            {
                return;
            }

            // Status changes are matched to the open program by name, and changes for other
            // programs leave these flags alone.
            if (PlayListModel?.Name != taskMetadata.TaskName)
            {
                return;
            }

            //任务失败
            if (taskMetadata.TaskStatus == CustomTaskStatus.Faulted)
            {
                // The error flag is only ever set to true here. It stays set across later status
                // changes until the retry message clears it.
                IsExsitPublishError = true;
            }

            // IsShowTaskRunning is recomputed from every task in the publish manager, not only the
            // task in this message. One unfinished task with this program's name keeps the running
            // view.
            var tempTasks = PublichTaskManager.GetInstance().GetAllTasks();
            // Any task with this program's name that is neither completed, faulted nor canceled
            // keeps the running view.
            IsShowTaskRunning = tempTasks.Any(t => t.TaskName == PlayListModel?.Name &&
                                                   t.TaskStatus != CustomTaskStatus.Completed &&
                                                   t.TaskStatus != CustomTaskStatus.Faulted &&
                                                   t.TaskStatus != CustomTaskStatus.Canceled);

            //运行中、有任务失败、全部成功
            if (IsShowTaskRunning)
            {
                // While tasks are running the method returns early, so the publish buttons stay as
                // they are until the tasks finish.
                IsShowTaskError = false;
                IsShowTaskSuccess = false;
                IsShowSenceToolBar = false;
                return;
            }
            else if (IsExsitPublishError)
            {
                IsShowTaskError = true;
                IsShowTaskRunning = false;
                IsShowTaskSuccess = false;
                IsShowSenceToolBar = false;
            }
            else
            {
                // The success view and countdown start only when no task is running and no fault
                // has been recorded since the last retry.
                IsShowTaskSuccess = true;
                IsShowTaskRunning = false;
                IsShowTaskError = false;
                IsShowSenceToolBar = false;
                StartCountdown();
            }

            // Both publish buttons are enabled again only once no task for this program is
            // unfinished, whether it ended in error or in success.
            IsPublishButtonEnabled = true;
            IsBatchPublishButtonEnabled = true;
        }
    }
}
