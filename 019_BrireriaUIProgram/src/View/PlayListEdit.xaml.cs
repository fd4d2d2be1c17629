/*
 * Hosts the playlist editing screen as a single shared control. It keeps one app-wide view model,
 * which can be created before the view exists and is reattached to it. On first load it sets up
 * the view-independent pieces once: the AI beautify runtime, the publish executors, the publish
 * popup and the app/theme/language handlers. The native preview window is then driven through
 * RtPreviewDll calls. Those calls are guarded by isInit and winId so that they are skipped until
 * the preview exists. Widget-change callbacks from the view model flow into the left-hand drag
 * list, which disables the HDMI input item once a playlist already holds one.
 */
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Core.AiCommon;
using Brireria.Core.Device;
using Brireria.Core.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Publish;
using Brireria.Core.TaskCenter;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Common.Helper;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.AiCommon;
using Brireria.UI.Cloud.Login;
using Brireria.UI.Program.Controls;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.View.BottomTab;
using Brireria.UI.Program.ViewModel.BottomTab;
using Brireria.UI.Program.ViewModel;
using Brireria.UI.Program.ViewModel.AiBeautify.Editor;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls.Ribbon.Primitives;
using System.Windows.Shapes;
using System.IO.Packaging;
using Brireria.Bll;
using Brireria.Base.Utils;
using Brireria.UI.Program.qt;
using Button = System.Windows.Controls.Button;
using Brireria.UI.Common.Component.Buttons;
using GongSolutions.Wpf.DragDrop;
using IDragSource = GongSolutions.Wpf.DragDrop.IDragSource;
using Forms = System.Windows.Forms;
using Image = System.Windows.Controls.Image;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;
using Point = System.Windows.Point;
using Border = System.Windows.Controls.Border;
using Rectangle = System.Windows.Shapes.Rectangle;
using Popup = System.Windows.Controls.Primitives.Popup;
using Application = System.Windows.Application;
using TextBox = System.Windows.Controls.TextBox;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using Orientation = System.Windows.Controls.Orientation;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using Thumb = System.Windows.Controls.Primitives.Thumb;
using Brireria.Core.AiBeautify;
using GpuPreviewSessionV2 = Brireria.UI.Program.Helper.GpuPreviewSessionV2;
using AiCapsuleDisplayMode = Brireria.UI.Program.AiBeautify.AiCapsuleMode;
using Brireria.UI.Program.View.AiBeautify.Editor;
using Brireria.UI.Program.View.Dialog;
namespace Brireria.UI.Program.View
{
    /// <summary>
    /// PlayListEdit.xaml 的交互逻辑
    /// </summary>
    public partial class PlayListEdit : LifecycleUserControl
    {
        /// <summary>
        /// Exposes the same object that the constructor either creates or takes from
        /// _sharedEditViewModel.
        /// </summary>
        public PlayListEditViewModel ViewModel => pLEditVM;
        private PlayListEditViewModel pLEditVM;
        public Popup PopupWindow { get; set; }
        private double dpiScale = 1;
        private double _scale = 1;

        /// <summary>
        /// Backing field for Instance; it is set on first access and never cleared here.
        /// </summary>
        static PlayListEdit instance;
        /// <summary>
        /// App 级共享 ViewModel：第一次构造时创建，后续构造直接复用，
        /// 避免多份 ViewModel 同时响应业务事件导致界面状态冲突和内存堆积。
        /// </summary>
        private static PlayListEditViewModel _sharedEditViewModel;
        /// <summary>
        /// Static, so the view model's event handlers are wired only once per process. They are
        /// bound to whichever PlayListEdit was constructed first.
        /// </summary>
        private static bool _vmViewHandlersWired;
        /// <summary>
        /// Per-instance guard for EnsureShellInfrastructureInitialized.
        /// </summary>
        private bool _shellInfrastructureInitialized;

        private AiBeautifyRuntimeServices _aiBeautifyRuntimeServices;
        private FrameworkElement _aiCapsuleBar;
        private AiCommonOverlay _aiOverlay;
        private float LastWindowWidth;
        private float LastWindowHeight;
        private float LastWindowScale;
        private bool isInit;
        private IntPtr winId;
        private string _winIdString;
        private AiBeautifyHtmlEditorHost _htmlEditorHost;
        private long _currentHtmlEditorLoadAttempt;
        private static bool _cefFirstHtmlLoadSeen;
        private AiBeautifyEditorCoordinator _aiEditorCoordinator;
        private AiBeautifyPropertyPanelViewModel _aiEditorProperties;
        private AiBeautifyComponentPanelViewModel _aiEditorComponents;
        private IDragSource _nativeMediaDragHandler;
        private IDragSource _nativeTextDragHandler;
        private AiBeautifyEditorDragHandler _aiBeautifyEditorDragHandler;
        private string _htmlEditorPlayListUuid;
        private Task _htmlEditorDisposalTask = Task.CompletedTask;
        /// <summary>
        /// Uses ordinal comparison, so keys that differ only in letter case count as distinct
        /// entries.
        /// </summary>
        private readonly HashSet<string> _aiMediaDropSeen = new HashSet<string>(StringComparer.Ordinal);
        private CancellationTokenSource _htmlEditorLifecycle = new CancellationTokenSource();

        private RenderControlBase _renderControl;
        private int _frameCount;
        private long _canvasBlankDiagFrameWindowStartMs;
        private int _canvasBlankDiagAccepted;
        private int _canvasBlankDiagStale;
        private int _canvasBlankDiagMismatch;
        private int _canvasBlankDiagNullData;
        private int _canvasBlankDiagNotCpu;
        private readonly GpuPreviewSessionV2 _gpuPreviewSessionV2 = new GpuPreviewSessionV2();
        private bool _useGpuMode = true;

        private const int BackgroundResumeCpuFallbackSeconds = 30;
        private const int BackgroundRestoreDelayMs = 120;
        private const int MinimizePauseDelayMs = 800;
        private const int HtmlLoadRetryDelayMs = 300;
        private const int HtmlLoadMaxRetries = 2;

        private DateTime? _previewMinimizedUtc;
        private CancellationTokenSource _windowRestoreCts;
        private CancellationTokenSource _windowMinimizePauseCts;
        private bool _previewPausedForMinimize;
        private bool _forceCpuForCurrentResume;
        private bool _blockGpuRestoreAfterUceerr;
        private bool _renderThreadFailureDetected;
        /// <summary>
        /// Volatile, so a write made on one thread is seen by reads on other threads without taking
        /// a lock.
        /// </summary>
        private volatile bool _previewSurfaceActive;
        private readonly DisplayTopologyEpochTracker _displayTopologyEpochTracker = new DisplayTopologyEpochTracker();
        private bool _displayTopologyRecoveryPending;
        private bool _displayTopologyStableObserved;
        private int _pendingForegroundRestoreEpoch;
        private string _pendingForegroundRestoreSource = "unknown";
        private DateTime _lastDisplayTopologyTransitionUtc = DateTime.MinValue;
        private int _previewTeardownEpoch;
        private int _staleWindowCreatedLogCount;
        private int _staleFrameReadyLogCount;
        private static bool _rtPreviewRuntimeInitialized;

        private DispatcherTimer _remoteSessionCheckTimer;
        private bool _lastRemoteSessionState;
        private bool _isHandlingRemoteSessionChange;

        private readonly object _selectedWidgetLock = new object();
        private string _lastSelectedWidgetId = "";

        /// <summary>
        /// The native callback delegates are kept in instance fields so they stay reachable as long
        /// as this control lives. A delegate handed to unmanaged code but referenced only locally
        /// can be garbage-collected while native code still calls it.
        /// </summary>
        private RtPreviewDll.CallBackFunction OnWidgetContainerSelectCallback;
        private RtPreviewDll.CallBackFunction OnCurrentWidgetChangedCallback;
        private RtPreviewDll.CallBackFunction OnRectChangedCallback;
        private RtPreviewDll.CallBackFunction OnWidgetDoubleClickCallBack;
        private RtPreviewDll.CallBackFunction OnsetOnKeyChangedCallback;
        private RtPreviewDll.CallBackFunction OnFpsCallback;
        private RtPreviewDll.CallBackFunction OnMouseWheelChangedCallback;
        private RtPreviewDll.CallBackFunction OnAddWidgetCallback;
        private RtPreviewDll.CallBackFunction OnDrapInfochangedCallback;
        private RtPreviewDll.CallBackFunction OnScreenShotCallback;
        private RtPreviewDll.CallBackFunction OnWidgetFullCalTback;
        private RtPreviewDll.CallBackFunction OnWidgetDurationCallback;
        private RtPreviewDll.CallBackFunction OnAiEditCallback;

        /// <summary>
        /// Maps a string key to the image button drawn for it in the layout panel.
        /// </summary>
        private Dictionary<string, Brireria.UI.Common.Component.Buttons.ImageButton> layoutBorderDic = new Dictionary<string, Brireria.UI.Common.Component.Buttons.ImageButton>();
        private SolidColorBrush layoutBorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 153, 255));
        private SolidColorBrush layoutBorderBackgroundBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(235, 243, 255));
        /// <summary>
        /// Looked up once from the current theme's resources. The theme-change handler looks it up
        /// again and falls back to an empty brush when the key is not found.
        /// </summary>
        private SolidColorBrush layoutBorderMouseoverBrush = ResourceDictionaryManager.GetResourceObj<SolidColorBrush>("ResolutionCheckedBorderBackgroud");
        private SolidColorBrush layoutBorderClickBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(235, 243, 255));

        /// <summary>
        /// Lazy accessor and the only way to get a PlayListEdit from outside the class, because the
        /// constructor is private. The first read constructs the control, and every later read
        /// returns that same object.
        /// </summary>
        public static PlayListEdit Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new PlayListEdit();
                }
                return instance;
            }
           
        }

        /// <summary>
        /// 在创建 View 之前即可获取共享 VM。
        /// </summary>
        public static PlayListEditViewModel GetOrCreateShellViewModel()
        {
            // Creates the view model with its parameterless constructor when no view exists yet.
            // The later PlayListEdit constructor sees the non-null field and calls
            // AttachViewSurface instead of creating another one.
            if (_sharedEditViewModel == null)
                _sharedEditViewModel = new PlayListEditViewModel();
            return _sharedEditViewModel;
        }

        /// <summary>
        /// Unlike GetOrCreateShellViewModel, this never creates anything and returns null when no
        /// view model has been made yet.
        /// </summary>
        public static PlayListEditViewModel TryGetSharedViewModel()
        {
            return _sharedEditViewModel;
        }

        private PlayListEdit()
        {
            NLogHelper.LogInfo(LogModuleType.UI, $"[PerfTiming] PlayListEdit ctor begin tsUtc={DateTime.UtcNow:O} managedThreadId={Environment.CurrentManagedThreadId}");
            // The resources looked up below come from the XAML, so InitializeComponent must run
            // first or FindResource fails.
            InitializeComponent();
            // The Document tab imports through the media list's import; its list reloads after it.
            ((MediaListControlViewModel)FindResource("MediaListViewModel")).Imported +=
                ((OfficeWidgetListControlViewModel)FindResource("OfficeListViewModel")).OnRefreshList;

            // Recorded only for the timing log at the end of the constructor.
            bool reuseExistingShell;
            if (_sharedEditViewModel == null)
            {
                // First construction: the layout-border and Qt-init callbacks go straight into the
                // new view model, which then becomes the shared one.
                pLEditVM = new PlayListEditViewModel(LayoutBorderOper, InitQt);
                _sharedEditViewModel = pLEditVM;
                reuseExistingShell = false;
            }
            else
            {
                pLEditVM = _sharedEditViewModel;
                // A view model created earlier, either by GetOrCreateShellViewModel or by an
                // earlier view, gets this view's callbacks attached after the fact.
                pLEditVM.AttachViewSurface(LayoutBorderOper, InitQt);
                reuseExistingShell = true;
            }

            // 仅在第一次创建共享 ViewModel 时注册事件，避免后续重复构造时向同一 VM 叠加监听器。
            if (!_vmViewHandlersWired)
            {
                pLEditVM.NoSupportMediaFileAction   += NoSupportMediaFile;
                pLEditVM.PopupPublishAction         += PopupPublish;
                pLEditVM.OnWidgetChangedCallback    += OnWidgetChangedCallback;
                pLEditVM.MediaAddedToScreenAction   += ClearMediaSelectionAndFocusCanvas;
                pLEditVM.AiCapsuleModeChanged       += OnAiCapsuleModeChanged;
                pLEditVM.AiOverlayMountRequested    += OnAiOverlayMountRequested;
                _vmViewHandlersWired = true;
            }
            // Removing before adding keeps this instance's handler registered only once, even if
            // this line runs again for the same instance.
            pLEditVM.PlayListContextChanged -= OnPlayListContextChanged;
            pLEditVM.PlayListContextChanged += OnPlayListContextChanged;

            // Plain assignment rather than +=, so the most recently constructed view replaces any
            // earlier view's handler.
            pLEditVM.AiBeautifyEditorPanelModeChanged = ApplyAiBeautifyEditorComponentMode;

            // Bindings in the XAML resolve against the shared view model from here on.
            this.DataContext = pLEditVM;
            NLogHelper.LogInfo(LogModuleType.UI, $"[PerfTiming] PlayListEdit ctor end shellReuse={reuseExistingShell}");
        }

        /// <summary>
        /// 美化页、资源栏、AI Overlay 等不依赖画布 HWND 的基础设施，仅初始化一次。
        /// </summary>
        private void EnsureShellInfrastructureInitialized()
        {
            // Guards against repeated Loaded events, so executors, popups and app-level handlers
            // are not registered twice.
            if (_shellInfrastructureInitialized)
            {
                return;
            }

            // The flag is set before any of the work, so later calls return immediately however
            // this call ends.
            _shellInfrastructureInitialized = true;
            NLogHelper.LogInfo(
                LogModuleType.UI,
                "[PerfTiming] PlayListEdit Loaded EnsureShellInfrastructure begin");

            // The runtime services are created before RefreshAiCapsuleMode so that the capsule
            // mode can be recomputed against them.
            _aiBeautifyRuntimeServices = AiBeautifyBootstrapper.Run();
            pLEditVM?.RefreshAiCapsuleMode();

            AiBeautifyServices.Materialize?.AttachThumbnailWriter(new WpfPageThumbnailWriter());

            // The rasterizer callback reads _htmlEditorHost and _winIdString when a page is
            // rasterized, not when the callback is built. It copies the host into a local so the
            // null check and the capture use the same object. It throws InvalidOperationException
            // if the HTML editor host has not been created or the window id string is blank.
            // Otherwise it captures the page as PNG through a fresh capture bridge.
            var raster = new AiBeautifyRasterizer((pl, page, token) =>
            {
                var host = _htmlEditorHost;
                if (host == null || string.IsNullOrWhiteSpace(_winIdString))
                {
                    throw new InvalidOperationException(
                        $"【AiBeautify】Rasterize 缺 PageImageMd5 且无 Capture 回调 pl={pl} page={page}（HTML 编辑器未初始化，请先打开该美化页保存一次）");
                }

                return new AiBeautifySessionCaptureBridge(host, _winIdString).CapturePng(pl, page, token);
            });
            // Both publish paths wrap their ordinary executors with the AI beautify variants and
            // share one rasterizer instance. TaskProgram uses the playlist executor and
            // TaskPublish uses the schedule executor.
            PublichTaskManager.GetInstance().AddTaskExecutor(
                Core.TaskCenter.TaskType.TaskProgram,
                new AiBeautifyPublishExecutor(new PublishPlayListExecutor(), raster));
            PublichTaskManager.GetInstance().AddTaskExecutor(
                Core.TaskCenter.TaskType.TaskPublish,
                new AiBeautifyPublishScheduleExecutor(new PublishScheduleTaskExecutor(), raster));

            // StaysOpen = false makes WPF close the popup when the user clicks outside it. The
            // custom placement callback positions it from the helper's right-aligned-below rule.
            PopupWindow = new Popup()
            {
                StaysOpen = false,
                AllowsTransparency = true,
                Placement = PlacementMode.Custom,
                CustomPopupPlacementCallback = PopupPlacementHelper.CreateRightAlignBelowCallback(37, 8),
                Child = new PublishCheckWindow()
            };

            // The four publish-related controls share one hover handler.
            ButtonPublish.MouseEnter += PublishButton_MouseEnter;
            ButtonPublishJt.MouseEnter += PublishButton_MouseEnter;
            BatchPublishMenu.MouseEnter += PublishButton_MouseEnter;
            BatchPublishMenuJt.MouseEnter += PublishButton_MouseEnter;
            pLEditVM.OnInitPreviewAction += OnInitPreview;
            // Both watermark triggers, a cloud config change and a device selection change, go
            // through RefreshAiWatermark. That method does nothing until the preview window
            // exists.
            CloudLoginManager.Instance.OnWatermarkConfigChanged += () =>
            {
                NLogHelper.LogDebug(LogModuleType.UI, $"【AI水印】收到水印配置变更通知，刷新预览");
                RefreshAiWatermark();
            };

            pLEditVM.DeviceChangedForAiWatermarkPreview += () =>
            {
                NLogHelper.LogDebug(LogModuleType.UI, $"【AI水印】设备树选中设备变更，刷新预览水印状态");
                RefreshAiWatermark();
            };
            pLEditVM.AfterLayoutBorderAction += () => { layoutPanel.ScrollToBottom(); };

            // The main window's handlers are registered once here and are never removed in this
            // code.
            Application.Current.MainWindow.LocationChanged += MainWindow_LocationChanged;
            // A WPF Popup is its own top-level window, so it is hidden while the main window is
            // inactive and shown again on activation.
            Application.Current.MainWindow.Deactivated += (r, e) => { thumbPopup.IsOpen = false; };
            Application.Current.MainWindow.Activated += (r, e) => { thumbPopup.IsOpen = true; };

            Config.CommonAppConfig.AppThemeTypeChanged += (r, e) =>
            {
                // The theme brush is fetched again before OnAppThemeChanged runs, so the handler
                // repaints with the new theme's colour rather than the one cached at construction.
                layoutBorderMouseoverBrush = ResourceDictionaryManager.GetResourceObj<SolidColorBrush>("ResolutionCheckedBorderBackgroud") ?? new SolidColorBrush();
                OnAppThemeChanged();
            };

            Config.CommonAppConfig.AppLanguageChanged += (r, e) =>
            {
                // Loaded priority defers the icon update until pending layout work has run, so the
                // new language resources are in place first.
                Dispatcher.BeginInvoke(new Action(UpdateImportIconOnly), DispatcherPriority.Loaded);
                // The error string is pushed to the native preview only after it is initialized.
                // An empty result leaves the native text unchanged.
                if (isInit)
                {
                    string err = GetQtErrorString();
                    if (!string.IsNullOrEmpty(err))
                        RtPreviewDll.UpdateErrorString(err);
                }
            };

            NLogHelper.LogInfo(
                LogModuleType.UI,
                "[PerfTiming] PlayListEdit Loaded EnsureShellInfrastructure end");
        }

        /// <summary>
        /// 窗口移动时，重新更新菜单栏下拉框
        /// </summary>
        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            try
            {
                // A WPF Popup does not follow its owner window when that window moves. Changing
                // VerticalOffset to 0 and back to its old value is a real property change, which
                // forces the popup to recompute its screen position. Assigning the same value once
                // would not trigger that.
                thumbPopup.PlacementTarget = gridLeft;
                var locationY = thumbPopup.VerticalOffset;
                thumbPopup.VerticalOffset = 0;
                thumbPopup.VerticalOffset = locationY;
                thumbPopup.UpdateLayout();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("MainWindow_LocationChanged 异常", ex);
            }

        }
        /// <summary>
        /// Does nothing until the native preview is initialized. When leaving preview mode
        /// (isPreview false), the size is recalculated first. The logo flag then follows isPreview.
        /// </summary>
        private void OnInitPreview(bool isPreview)
        {
            if (!isInit)
            {
                return;
            }

            if (!isPreview)
            {
                AdjustWH();
            }
            RtPreviewDll.ShowLogo(winId, isPreview);
        }

        public void RefreshAiWatermark()
        {
            // Both checks are needed because native watermark calls take winId, which stays zero
            // until the preview window is created.
            if (!isInit || winId == IntPtr.Zero)
                return;

            // JT devices always hide the watermark, whatever the cloud configuration says.
            if (pLEditVM.IsJT)
            {
                NLogHelper.LogDebug(LogModuleType.UI, $"【AI水印】JT设备，预览窗口强制隐藏水印 winId={_winIdString}");
                RtPreviewDll.NWindow_setAIWatermarkVisible(winId, 0);
                return;
            }

            var cfg = Brireria.UI.Cloud.Login.CloudLoginManager.Instance.CachedWatermarkConfig;
            // A null config, which the log records as not logged in, is treated as watermark on.
            // For example, with cfg null the watermark becomes visible (1) and its position comes
            // from CommonAppConfig.AiWatermarkPosition. With a config whose IsWatermarkEnabled is
            // false, it is set invisible (0) and no position is sent.
            if (cfg == null || cfg.IsWatermarkEnabled)
            {
                var position = cfg?.WatermarkPosition ?? Config.CommonAppConfig.AiWatermarkPosition;
                NLogHelper.LogDebug(LogModuleType.UI, $"【AI水印】预览窗口水印显示 winId={_winIdString} position={position} notLoggedIn={cfg == null}");
                RtPreviewDll.NWindow_setAIWatermarkVisible(winId, 1);
                RtPreviewDll.NWindow_setAIWatermarkPosition(winId, position);
            }
            else
            {
                NLogHelper.LogDebug(LogModuleType.UI, $"【AI水印】预览窗口水印隐藏 winId={_winIdString}");
                RtPreviewDll.NWindow_setAIWatermarkVisible(winId, 0);
            }
        }
        /// <summary>
        /// 窗口监听数据变化
        /// </summary>
        /// <param name="widgetData"></param>
        private void OnWidgetChangedCallback(ObservableCollection<WidgetContainerData> widgetData)
        {
            // A null collection leaves the drag list exactly as it was.
            if (widgetData == null)
            {
                return;
            }
              UpdateDragWidgetItems(widgetData);
        }

        private void OnAiCapsuleModeChanged()
        {
            // The capsule bar is built only when it has something to show. For example, with mode
            // Off and the resize button hidden, nothing is mounted. With mode Off but the button
            // visible, the bar is still mounted.
            if (pLEditVM == null) return;
            // 胶囊关闭且按钮区不可见时无需挂载
            if (pLEditVM.AiCapsuleMode == AiCapsuleDisplayMode.Off && !pLEditVM.AiResize.IsButtonVisible)
                return;
            EnsureAiCapsuleMounted();
        }

        private void EnsureAiCapsuleMounted()
        {
            // Built lazily, once per view. After mounting it is never removed here, so turning the
            // mode back to Off later does not unmount it.
            if (_aiCapsuleBar != null || pLEditVM == null) return;
            _aiCapsuleBar = AiBeautifyCapsuleBarBuilder.Build(pLEditVM);
            AiCapsuleHost.Children.Add(_aiCapsuleBar);
        }

        private void OnAiOverlayMountRequested()
        {
            EnsureAiOverlayMounted();
        }

        private void EnsureAiOverlayMounted()
        {
            if (_aiOverlay != null || pLEditVM == null) return;
            // The overlay binds to the view model's AiOverlayState rather than to the whole view
            // model.
            _aiOverlay = new AiCommonOverlay { DataContext = pLEditVM.AiOverlayState };
            AiOverlayHost.Children.Add(_aiOverlay);
        }

        /// <summary>
        /// 更新左侧可拖拽组件
        /// </summary>
        /// <param name="widgetContainer"></param>
        private void UpdateDragWidgetItems(ObservableCollection<WidgetContainerData> widgetContainer)
        {
            if (widgetContainer == null)
            {
                return;
            }

            try
            {
                // Computed once for the whole playlist, then applied to every drag item.
                bool hasHDMI = ContainsHDMI(widgetContainer);
                // The as-cast yields null when the list's items are not of this generic type, and
                // the method then leaves every item untouched.
                var items = TabWidgetListItems.TabListItems as IEnumerable<DragWidgetItem<DragItemData>>;
                if (items is null)
                    return;
                // Exceptions from scanning the containers or updating the items are caught below
                // and only logged, so the drag list may be left partly updated.
                foreach (var dragWidgetItem in items)
                {
                    UpdateDragWidgetItem(dragWidgetItem, hasHDMI);
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("更新可拖拽组件状态异常", ex);
            }
        }

        /// <summary>
        /// 检查窗口内容是否包含HDMI
        /// </summary>
        private bool ContainsHDMI(ObservableCollection<WidgetContainerData> widgetContainer)
        {
            // Compares each widget's Type string with the enum member's name, so the check is
            // exact and case-sensitive. A container with null Contents or Widgets throws a
            // NullReferenceException here, which the caller catches and logs.
            return widgetContainer.Any(widgetContainerData =>
                widgetContainerData.Contents.Widgets.Any(contentsWidget =>
                    contentsWidget.Type == MediaTypeEnum.HDMIIN.ToString()
                ));
        }

        /// <summary>
        /// 更新单个拖拽项状态
        /// </summary>
        private void UpdateDragWidgetItem(DragWidgetItem<DragItemData> dragWidgetItem, bool hasHDMI)
        {
            // Only the HDMI input item reacts. When any window already holds an HDMI input, the
            // item is disabled and its tooltip switches to the explanatory text. With none
            // present, it is enabled and shows its normal label.
            if (dragWidgetItem.ItemData != null && dragWidgetItem.ItemData.MediaType == MediaTypeEnum.HDMIIN)
            {
                dragWidgetItem.ItemData.IsEnable = !hasHDMI;
                dragWidgetItem.ItemData.ToolTips = hasHDMI
                    ? ResourceDictionaryManager.GetResource("PlayList_Edit_HDMI_Tips")
                    : ResourceDictionaryManager.GetResource("PlayList_Edit_HDMIIN");
            }
        }

    }
}
