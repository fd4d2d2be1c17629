/*
 * Holds the bottom-tab defaulting, program-management tracking, publish-progress display state,
 * text-edit visibility and AI beautify wiring of the playlist editor view model. The host view
 * plugs in through the Action and Func properties, and the AiBeautifyEntry built here gets lambdas
 * that call back into this class for the current scene, saving, overlay control and capsule
 * refresh. Overlay state is shared through _aiOverlayOwner and _aiOverlayBusy, and capsule state
 * through AiCapsuleMode, which raises the button visibilities. AI editor loads are versioned:
 * BeginAiBeautifyEditorLoadAttempt issues a version, TryRestoreNativeCanvas accepts it at most
 * once, and InvalidateAiBeautifyEditorLoadAttempts retires every issued version.
 */
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Log;
using Brireria.Bll.Impl;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.Device.Control;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.JtProgram;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.ProgramImport.Common;
using Brireria.Core.ProgramImport.Model;
using Brireria.UI;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.Helper;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Cloud.AIAgent;
using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.Win32;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.AiCommon;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.View;
using ExcelApplication = Microsoft.Office.Interop.Excel.Application;
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Timers;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GongSolutions.Wpf.DragDrop;
using Integer = System.Int32;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Size = System.Windows.Size;
namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, Brireria.UI.Program.AiBeautify.Editor.IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// Tab indexes used as fallback defaults; entering AI beautify editor panel mode also
        /// forces the media tab.
        /// </summary>
        private const int LayoutTabIndex = 0;
        private const int MediaTabIndex = 1;
        private bool _skipBottomTabReset;
        private bool _isRulesChanging;
        private bool _isDurationChanging;
        private bool _isRepeatCountChanging;
        private bool _isSceneInitializing;
        private bool _suppressDeviceRelatedProgramOnSave;
        /// <summary>
        /// 底部标签默认索引随可见页变化，由宿主从命令栏可见标签解析得到。
        /// </summary>
        internal Func<int?> ResolveFirstVisibleBottomTabIndex { get; set; }

        /// <summary>
        /// The host resolver wins when it is set and returns a value, so a resolver returning 2
        /// gives 2, while a null resolver or a null result falls back to the computed default.
        /// </summary>
        private int DefaultBottomTabIndex =>
            ResolveFirstVisibleBottomTabIndex?.Invoke() ?? FallbackDefaultBottomTabIndex;

        /// <summary>
        /// Media tab when the AI editor panel is open, the current page is AI-beautify ready, or
        /// the program is JT; otherwise the layout tab, so a non-JT program with no AI state gives
        /// 0.
        /// </summary>
        private int FallbackDefaultBottomTabIndex =>
            IsAiBeautifyEditorPanelMode || IsCurrentPageAiBeautifyReady()
                ? MediaTabIndex
                : IsJtProgram == true
                    ? MediaTabIndex
                    : LayoutTabIndex;

        private void SelectDefaultBottomTab()
        {
            SelectedTabIndex = DefaultBottomTabIndex;
        }
        /// <summary>
        /// Read-only view of _deviceModel for derived classes; the setter path is the private
        /// field.
        /// </summary>
        protected DeviceModel DeviceModel => _deviceModel;
        private DeviceModel _deviceModel;

        // 节目管理点位按节目类型取节目ID：编辑器里打开的总是当前节目，无论它属于哪类节目。
        private PlayListData UserPlayList => PlayListModel;
        private PlayListData DefaultPlayList => PlayListModel;
        private PlayListData ConstMonitorPlayList => PlayListModel;
        private PlayListData ConstVideoPlayList => PlayListModel;
        private PlayListData ConstEnvPlayList => PlayListModel;
        private PlayListData ConstLineItemPlayList => PlayListModel;

        /// <summary>
        /// 记录操作点位：节目管理
        /// </summary>
        /// <param name="operationType">操作类型</param>
        /// <param name="programName">节目名称</param>
        /// <param name="success">操作是否成功</param>
        /// <param name="reason">失败原因（可选）</param>
        private void TrackProgramManagement(ProgramManagementOperationType operationType, string programName, bool success, string reason = "")
        {
            // Computed once per call, outside the factory lambda.
            var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.DeviceScreen);
            // The properties are passed as a factory delegate rather than a built object, so
            // ProgramType and PlayListModel are read when the lambda runs, not when this method is
            // called.
            TrackingPointManager.Instance.TryTrackProgramManagement(operationType, () =>
            {
                // In the ProgramId switch below every listed ProgramType resolves to
                // PlayListModel.Uuid through the alias properties, and any unlisted value yields
                // an empty string.
                var properties = new ProgramManagementProperties
                {
                    OperationType = OperationTypeConverter.ToOperationTypeString(operationType),
                    ScreenTerminal2 = "播放端"
                };

                // 设置操作模块：默认改动画面
                properties.OperationModule = OperationTypeConverter.ToChangeRangeName(ChangeRange.Area);

                // 设置终端类型（使用转换方法）
                properties.TerminalType = terminalType;

                // 设置节目ID：使用当前节目类型的节目ID
                properties.ProgramId = this.ProgramType switch
                {
                    ProgramType.UserLocal => UserPlayList.Uuid,
                    ProgramType.SystemDefault => DefaultPlayList.Uuid,
                    ProgramType.SystemMonitor => ConstMonitorPlayList.Uuid,
                    ProgramType.SystemVideo => ConstVideoPlayList.Uuid,
                    ProgramType.SystemEnv => ConstEnvPlayList.Uuid,
                    ProgramType.SystemLineItem => ConstLineItemPlayList.Uuid,
                    ProgramType.ThirdParty => UserPlayList.Uuid,
                    _ => string.Empty
                };

                // 设置节目名称
                properties.ProgramName = programName;

                // 设置操作结果
                if (success)
                {
                    properties.OperationResult = OperationTypeConverter.ToActionStateString(ActionState.Success);
                    // "-1" is the Cause for a success and also for a failure that carries no
                    // reason.
                    properties.Cause = "-1";
                }
                else
                {
                    properties.OperationResult = OperationTypeConverter.ToActionStateString(ActionState.Fail);
                    // 映射失败原因
                    if (!string.IsNullOrEmpty(reason))
                    {
                        // Only a non-empty reason is mapped; null and empty both fall through to
                        // "-1".
                        properties.Cause = OperationTypeConverter.MapReasonToCause(reason);
                    }
                    else
                    {
                        properties.Cause = "-1";
                    }
                }

                return properties;
            });
        }
        public Brireria.UI.Common.Component.DropHandler<AudioDetail> BkMusicDropHandler
        {
            get; set;
        }

        public Brireria.UI.Common.Component.DropHandler<WidgetData> WidgetDropHandler { get; set; }

        /// <summary>
        /// Hooks set by the host view; the ones invoked in this class are called with ?.Invoke, so
        /// leaving one unset simply skips that step.
        /// </summary>
        public System.Action NoSupportMediaFileAction { get; set; }
        public System.Action PopupPublishAction { get; set; }
        public System.Action<string> ScenePageScreenShotAction { get; set; }
        public System.Action<ObservableCollection<WidgetContainerData>> OnWidgetChangedCallback { get; set; }
        public System.Action MediaAddedToScreenAction { get; set; }

        public System.Func<object, System.Threading.Tasks.Task> AiBeautifyComponentAddAsync { get; set; }

        public System.Action<bool> AiBeautifyEditorPanelModeChanged { get; set; }

        public System.Action LoginAction { get; set; }

        public event System.Action DeviceChangedForAiWatermarkPreview;

        public System.Action ClearRelatedProgramsAction { get; set; }
        public System.Action<string> TopSelectedRelatedProgramAction {  get; set; }

        public bool IsLoaded { get; set; }

        private bool _isPublishButtonEnabled;

        /// <summary>
        /// SetProperty raises change notification only when the value differs.
        /// </summary>
        public bool IsPublishButtonEnabled
        {
            get => _isPublishButtonEnabled;
            set => SetProperty(ref _isPublishButtonEnabled, value);
        }

        private bool _isBatchPublishButtonEnabled;

        public bool IsBatchPublishButtonEnabled
        {
            get => _isBatchPublishButtonEnabled;
            set => SetProperty(ref _isBatchPublishButtonEnabled, value);
        }

        /// <summary>
        /// 清空按钮是否可用
        /// 当存在可删除元素时为true
        /// </summary>
        public bool ClearIsEnabled
        {
            // With no selected scene the lifted comparison null > 0 is false, so the button is
            // disabled; nothing here raises change notification for this computed value.
            get => this.SelectedSceneListItem?.Page.WidgetContainers.Count > 0;
        }

        private bool _isShowTaskRunning;
        public bool IsShowTaskRunning
        {
            get => _isShowTaskRunning;
            set
            {
                // IsEditAreaLocked is computed, so it is re-raised here whenever the running flag
                // actually changes.
                if (SetProperty(ref _isShowTaskRunning, value))
                    RaisePropertyChanged(nameof(IsEditAreaLocked));
            }
        }

        /// <summary>
        /// 编辑区按钮/手势是否禁用：发布中 或 AI overlay 占用时均禁用。
        /// </summary>
        public bool IsEditAreaLocked => IsShowTaskRunning || _aiOverlayBusy;

        // 发布进度。
        private int _publishProgress;
        public int PublishProgress
        {
            get => _publishProgress;
            set => SetProperty(ref _publishProgress, value);
        }

        // 已完成任务数，与 TaskCount 成对，用于顶栏紧凑进度 (i/n) 展示。
        private int _completedCount;
        /// <summary>
        /// Read directly through _completedCount by TaskProgressText.
        /// </summary>
        public int CompletedCount
        {
            get => _completedCount;
            set => SetProperty(ref _completedCount, value);
        }

        // 总任务数，和 CompletedCount 一起驱动顶栏紧凑进度文案。
        private int _taskCount;
        /// <summary>
        /// A count of 0 hides the compact progress entirely.
        /// </summary>
        public int TaskCount
        {
            get => _taskCount;
            set => SetProperty(ref _taskCount, value);
        }

        /// <summary>
        /// 顶栏发布进度紧凑文案：TaskCount &gt; 0 时返回 "(i/n)"，否则返回空串（不显示任何括号）。
        /// </summary>
        public string TaskProgressText
        {
            get
            {
                // For example 2 completed of 5 gives "(2/5)"; with TaskCount 0 the completed count
                // is ignored.
                if (_taskCount > 0)
                    return $"({_completedCount}/{_taskCount})";
                return string.Empty;
            }
        }

        /// <summary>
        /// 顶栏"发布中"标签的最终文案：有进度文案时填入 {0}，否则去掉 {0} 占位符。
        /// </summary>
        public string PublishRunningText
        {
            get
            {
                // The resource pattern is expected to carry a {0} slot for the compact progress.
                var pattern = ResourceDictionaryManager.GetResource("TaskCenter_PublishRunning_Static");
                if (!string.IsNullOrEmpty(TaskProgressText))
                    return string.Format(pattern, TaskProgressText);
                // Without progress the placeholder is stripped, so a pattern such as "X{0}"
                // becomes "X" instead of showing a raw "{0}".
                return pattern.Replace("{0}", string.Empty);
            }
        }

        private string jtProtocolText;
        public string JtProtocolText
        {
            get { return jtProtocolText; }
            set => SetProperty(ref jtProtocolText, value);
        }

        private bool _isShowTaskSuccess;
        public bool IsShowTaskSuccess
        {
            get => _isShowTaskSuccess;
            set => SetProperty(ref _isShowTaskSuccess, value);
        }

        private bool _isShowTaskError;
        public bool IsShowTaskError
        {
            get => _isShowTaskError;
            set => SetProperty(ref _isShowTaskError, value);
        }

        public bool IsShowSenceToolBar
        {
            get => _isShowSenceToolBar;
            set => SetProperty(ref _isShowSenceToolBar, value);
        }

        public bool IsExsitPublishError { get; set; }

        private int _countdown;
        public int Countdown { get => _countdown; set => SetProperty(ref _countdown, value); }
        private string _beforeCountdown;
        public string BeforeCountdown { get => _beforeCountdown; set => SetProperty(ref _beforeCountdown, value); }
        private string _afterCountdown;
        public string AfterCountdown { get => _afterCountdown; set => SetProperty(ref _afterCountdown, value); }

        private bool _isShowTextEdit;
        public bool IsShowTextEdit
        {
            get => _isShowTextEdit;
            set
            {
                // The native editor's visibility also depends on panel mode, so it is re-raised
                // with this flag.
                if (SetProperty(ref _isShowTextEdit, value))
                    RaisePropertyChanged(nameof(IsNativeTextEditVisible));
            }
        }

        /// <summary>
        /// 原生文本编辑框是否可见（AI 美化编辑器面板模式下隐藏）
        /// </summary>
        public bool IsNativeTextEditVisible => IsShowTextEdit && !IsAiBeautifyEditorPanelMode;

        public TextEditControl TextEdit { get; set; }

        /// <summary>
        /// 隐藏原生文本编辑框并清理 AI 裁切抑制状态
        /// </summary>
        public void HideTextEdit()
        {
            // Hidden first so the view stops showing the editor before its hooks are torn down.
            IsShowTextEdit = false;
            if (TextEdit != null)
            {
                // Both suppression callbacks are detached before the suppression is released and
                // the widget exits, so later text activity in this editor no longer reaches the AI
                // resize suppression.
                TextEdit.AiResizeSuppressOnTextActivity = null;
                TextEdit.AiResizeSuppressAfterDebounceSave = null;
            }
            ReleaseTextEditAiResizeSuppress();
            // Null-guarded separately because the callback detach above is skipped entirely when
            // TextEdit is null.
            TextEdit?.ExitWidget();
        }
        private double _conHeight;

        private bool _isJtProgram;
        public bool IsJtProgram
        {
            get => _isJtProgram;
            set
            {
                // The capsule mode refresh runs only on an actual change, while the preview device
                // model is pushed on every assignment.
                if (SetProperty(ref _isJtProgram, value))
                {
                    RtPreviewDll.SetDeviceModel(value ? "JT" : "TB");
                    RefreshAiCapsuleMode();
                }
                else
                {
                    // Reached when the value is unchanged; the preview DLL still gets "JT" or "TB"
                    // so it is re-synced on each set.
                    RtPreviewDll.SetDeviceModel(value ? "JT" : "TB");
                }
            }
        }

        /// <summary>
        /// Feeds IsEditAreaLocked; changed through SetAiOverlayBusy.
        /// </summary>
        private bool _aiOverlayBusy;
        /// <summary>
        /// AiOverlayOwner.None means the overlay is free; the Begin, Preempt and End methods below
        /// guard transitions.
        /// </summary>
        private AiOverlayOwner _aiOverlayOwner;
        private bool _isAiBeautifiedCanvas;
        public bool IsAiBeautifiedCanvas
        {
            get => _isAiBeautifiedCanvas;
            // Private so the flag only follows RefreshAiBeautifiedCanvas.
            private set
            {
                SetProperty(ref _isAiBeautifiedCanvas, value);
            }
        }

        /// <summary>
        /// 按当前页是否已完成 AI 美化刷新 IsAiBeautifiedCanvas，
        /// 并把结果同步到当前 SceneData.IsAiBeautifyPictureMode 以触发时长重算。
        /// </summary>
        public void RefreshAiBeautifiedCanvas()
        {
            bool value = IsCurrentPageAiBeautifyReady();
            IsAiBeautifiedCanvas = value;

            var scene = SelectedSceneListItem;
            // The page duration is recalculated only when the scene's flag actually flips, and
            // nothing happens with no selected scene.
            if (scene != null && scene.IsAiBeautifyPictureMode != value)
            {
                scene.IsAiBeautifyPictureMode = value;
                // The JT flag passed comes from ProgramType, not from IsJtProgram.
                Brireria.Core.Program.Utils.RecalculatePageDurationCalcOnly(scene, ProgramType.IsJtProgram());
            }
        }

        private bool _isAiBeautifyEditorPanelMode;
        public bool IsAiBeautifyEditorPanelMode
        {
            get => _isAiBeautifyEditorPanelMode;
            private set
            {
                // Order on change: the text-edit visibility is re-raised, the host is told, the
                // canvas flag is refreshed, then the media tab is forced when entering; leaving
                // the mode keeps the current tab.
                if (SetProperty(ref _isAiBeautifyEditorPanelMode, value))
                {
                    RaisePropertyChanged(nameof(IsNativeTextEditVisible));
                    AiBeautifyEditorPanelModeChanged?.Invoke(value);
                    RefreshAiBeautifiedCanvas();
                    if (value)
                        SelectedTabIndex = MediaTabIndex;
                }
            }
        }

        /// <summary>
        /// 切换 AI 美化编辑器面板模式
        /// </summary>
        public void SetAiBeautifyEditorPanelMode(bool value)
        {
            // Public entry to the private setter; the side effects run only when the mode changes.
            IsAiBeautifyEditorPanelMode = value;
        }

        public static void MarkAiBeautifyPageViewed(string playListUuid, string pageUuid)
        {
            // Fire-and-forget through TaskAsyncHelper; when AiStatusFeed is null the call does
            // nothing.
            TaskAsyncHelper.RunAsync(() =>
            {
                AiBeautifyServices.AiStatusFeed?.MarkAiPageViewed(
                    playListUuid,
                    pageUuid,
                    AiPageFeatureKind.Material);
            });
        }

        /// <summary>
        /// Set to true by MarkRestoreNativeCanvasPending; nothing in this class resets it.
        /// </summary>
        private bool _restoreNativeCanvasPending;

        /// <summary>标记待恢复原生画布</summary>
        public void MarkRestoreNativeCanvasPending() => _restoreNativeCanvasPending = true;

        /// <summary>
        /// Last issued AI editor load attempt version; bumped by Begin and Invalidate.
        /// </summary>
        private long _aiBeautifyEditorLoadAttemptVersion;
        /// <summary>
        /// Attempt version for which the native canvas was already restored, which keeps each
        /// restore to one.
        /// </summary>
        private long _nativeCanvasRestoredAttemptVersion;

        public long BeginAiBeautifyEditorLoadAttempt()
        {
            // Pre-increment, so the first attempt is 1 and each call supersedes all earlier ones.
            return ++_aiBeautifyEditorLoadAttemptVersion;
        }

        public bool IsCurrentAiBeautifyEditorLoadAttempt(long attemptVersion)
        {
            return attemptVersion == _aiBeautifyEditorLoadAttemptVersion;
        }

        public bool TryRestoreNativeCanvas(long attemptVersion)
        {
            // Restores only for the latest attempt and only once, e.g. after Begin returns 3,
            // TryRestore(3) is true, a second TryRestore(3) is false, and after the next Begin
            // returns 4 TryRestore(3) is false.
            if (!IsCurrentAiBeautifyEditorLoadAttempt(attemptVersion) ||
                _nativeCanvasRestoredAttemptVersion == attemptVersion)
                return false;

            _nativeCanvasRestoredAttemptVersion = attemptVersion;
            SetAiBeautifyEditorPanelMode(false);
            return true;
        }

        public long InvalidateAiBeautifyEditorLoadAttempts()
        {
            // Bumps the version and marks it as already restored, so from 4 this yields 5 and
            // TryRestore(5) returns false; panel mode is left here directly, and only a later
            // Begin (6) makes a restore possible again.
            _nativeCanvasRestoredAttemptVersion = ++_aiBeautifyEditorLoadAttemptVersion;
            SetAiBeautifyEditorPanelMode(false);
            return _aiBeautifyEditorLoadAttemptVersion;
        }

        /// <summary>
        /// Awaited by the beautify entry; when unset the entry gets Task.CompletedTask.
        /// </summary>
        public Func<AiBeautifyTaskProgressEvent, CancellationToken, Task> AiBeautifyReadyAsync { get; set; }

        public Func<HtmlEditorPersistReason, CancellationToken, Task<HtmlEditorPersistResult>> PersistHtmlEditorAsync { get; set; }

        public Func<bool> IsHtmlEditorDirtyFunc { get; set; }

        public Func<UI.Program.Models.PageInfo, CancellationToken, Task> AiBeautifyPageActivatedAsync { get; set; }

        /// <summary>
        /// Passed to AiBeautifyRevertWorkflow so the HTML editor can be discarded before a revert.
        /// </summary>
        public Func<CancellationToken, Task<bool>> DiscardHtmlEditorAsync { get; set; }

        public System.Action AiCapsuleModeChanged { get; set; }
        public System.Action AiOverlayMountRequested { get; set; }

        public AiOverlayOwner OverlayOwner => _aiOverlayOwner;

        public bool TryBeginOverlay(AiOverlayOwner owner)
        {
            // None is never a valid owner to begin with.
            if (owner == AiOverlayOwner.None) return false;
            // 同一 owner 重入命中；不同 owner 拒绝（None 才能 Begin）
            if (_aiOverlayOwner != AiOverlayOwner.None && _aiOverlayOwner != owner) return false;

            // Only claims ownership; the overlay mode and busy flag are left untouched.
            _aiOverlayOwner = owner;
            return true;
        }

        /// <summary>
        /// 抢占 overlay 所有权：不论当前 owner 是谁都转移给新 owner，不改可视状态；owner 变更时记录日志。
        /// </summary>
        public bool PreemptOverlay(AiOverlayOwner owner)
        {
            // Unlike TryBeginOverlay this succeeds for any non-None owner, and it logs only when
            // ownership passes between two different real owners.
            if (owner == AiOverlayOwner.None) return false;
            if (_aiOverlayOwner != AiOverlayOwner.None && _aiOverlayOwner != owner)
            {
                NLogHelper.LogInfo(
                    LogModuleType.ProgramManagement,
                    $"【AiBeautify】Overlay 从 {_aiOverlayOwner} 交给 {owner}，准备期间盖住编辑区");
            }
            _aiOverlayOwner = owner;
            return true;
        }

        public void EndOverlay(AiOverlayOwner owner)
        {
            // Only the current owner can end the overlay; a mismatched owner leaves everything as
            // is.
            if (_aiOverlayOwner != owner) return;
            _aiOverlayOwner = AiOverlayOwner.None;
            // Full teardown: mode hidden, elapsed clock reset and edit-area lock released.
            AiOverlayState.Mode = AiOverlayMode.Hidden;
            AiOverlayState.ResetElapsedClock();
            SetAiOverlayBusy(false);
        }

        /// <summary>
        /// 仅隐藏覆盖层并解除占用，保留 owner。
        /// 完整结束请用 <see cref="EndOverlay"/>。
        /// </summary>
        public void HideOverlayVisual()
        {
            // The owner stays set, so the same owner can re-enter with TryBeginOverlay while
            // others are still refused.
            AiOverlayState.Mode = AiOverlayMode.Hidden;
            SetAiOverlayBusy(false);
        }

        /// <summary>
        /// 请求 View 层将 AI 美化覆盖层挂载到当前可视树。
        /// </summary>
        public void RequestOverlayMount()
        {
            AiOverlayMountRequested?.Invoke();
        }

        public void SetOverlayBusy(bool busy) => SetAiOverlayBusy(busy);

        private AiCapsuleMode _aiCapsuleMode;
        public AiCapsuleMode AiCapsuleMode
        {
            get => _aiCapsuleMode;
            private set
            {
                // Dependent visibilities, the margin and the host callback fire only on an actual
                // mode change.
                if (!SetProperty(ref _aiCapsuleMode, value))
                    return;

                RaisePropertyChanged(nameof(AiCapsuleBeautifyButtonVisibility));
                RaisePropertyChanged(nameof(AiCapsuleRevertButtonVisibility));
                RaisePropertyChanged(nameof(AiCapsuleRebeautifyButtonVisibility));
                RaisePropertyChanged(nameof(AiResizeCapsuleButtonMargin));
                AiCapsuleModeChanged?.Invoke();
            }
        }

        /// <summary>
        /// BeautifyOnly shows only this button; RevertAndRebeautify shows the two below; None hides
        /// all three.
        /// </summary>
        public Visibility AiCapsuleBeautifyButtonVisibility =>
            AiCapsuleMode == AiCapsuleMode.BeautifyOnly ? Visibility.Visible : Visibility.Collapsed;

        public Visibility AiCapsuleRevertButtonVisibility =>
            AiCapsuleMode == AiCapsuleMode.RevertAndRebeautify ? Visibility.Visible : Visibility.Collapsed;

        public Visibility AiCapsuleRebeautifyButtonVisibility =>
            AiCapsuleMode == AiCapsuleMode.RevertAndRebeautify ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Depends on AiResize, not on AiCapsuleMode, so the capsule mode setter does not re-raise
        /// it.
        /// </summary>
        public Visibility AiResizeCapsuleButtonVisibility =>
            AiResize.IsButtonVisible ? Visibility.Visible : Visibility.Collapsed;

        public Thickness AiResizeCapsuleButtonMargin
        {
            get
            {
                // A right margin of 24 is applied only when the resize button and a capsule mode
                // are both present; otherwise 0.
                if (!AiResize.IsButtonVisible || AiCapsuleMode == AiCapsuleMode.None)
                    return new Thickness(0);

                // 与右侧胶囊按钮保持间距
                return new Thickness(0, 0, 24, 0);
            }
        }

        public ICommand AiResizeCapsuleCommand => AiResize.RunCommand;

        private ICommand _aiBeautifyEntryCommand;
        private ICommand _aiBeautifyRevertCommand;
        private ICommand _aiBeautifyRebeautifyCommand;
        private AiBeautifyEntry _aiBeautifyEntry;
        /// <summary>
        /// Each command is created lazily once and ignores its parameter.
        /// </summary>
        public ICommand AiBeautifyEntryCommand =>
            _aiBeautifyEntryCommand ??
            (_aiBeautifyEntryCommand = new DelegateCommand<object>(_ => OnAiBeautifyEntry()));

        public ICommand AiBeautifyRevertCommand =>
            _aiBeautifyRevertCommand ??
            (_aiBeautifyRevertCommand = new DelegateCommand<object>(_ => OnAiBeautifyRevert()));

        public ICommand AiBeautifyRebeautifyCommand =>
            _aiBeautifyRebeautifyCommand ??
            (_aiBeautifyRebeautifyCommand = new DelegateCommand<object>(_ => OnAiBeautifyRebeautify()));

        private async void OnAiBeautifyEntry()
        {
            try
            {
                // async void has no caller to observe failures, so every exception is caught and
                // logged; ConfigureAwait(true) resumes on the captured UI context.
                await EnsureAiBeautifyEntry().RunAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ProgramManagement, "【AiBeautify】PlayListEdit 美化入口执行失败", ex);
            }
        }

        private async void OnAiBeautifyRebeautify()
        {
            try
            {
                // Same error handling as the entry command, using the rebeautify path of the
                // shared entry.
                await EnsureAiBeautifyEntry()
                    .RunRebeautifyAsync()
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(
                    LogModuleType.ProgramManagement,
                    "【AiBeautify】OnAiBeautifyRebeautify failed",
                    ex);
            }
        }

        private void OnAiBeautifyRevert()
        {
            // The playlist and page ids are captured before the confirmation, so the confirmed
            // revert targets the page selected at click time even if the selection changes
            // meanwhile.
            string playListUuid = playListModel?.Uuid;
            Guid? pageUuid = SelectedSceneListItem?.Uuid;

            // Without a playlist id or a selected page the revert is skipped with only a log
            // entry.
            if (string.IsNullOrWhiteSpace(playListUuid) || !pageUuid.HasValue)
            {
                NLogHelper.LogInfo(
                    LogModuleType.ProgramManagement,
                    "【AiBeautify】PlayListEdit Revert skipped: no context");
                return;
            }

            NLogHelper.LogInfo(
                LogModuleType.ProgramManagement,
                $"【AiBeautify】PlayListEdit Revert confirm pl={playListUuid} page={pageUuid}");

            // The revert runs only from the confirm callback of the entry's error presenter.
            EnsureAiBeautifyEntry().ErrorPresenter.ConfirmRevert(
                () => OnAiBeautifyRevertConfirmed(playListUuid, pageUuid.Value.ToString()));
        }

        private async void OnAiBeautifyRevertConfirmed(string playListUuid, string pageUuid)
        {
            try
            {
                // The workflow receives the discard hook and a revert delegate that does nothing
                // when PageCommand is null, and it reports whether the revert completed.
                bool completed = await AiBeautifyRevertWorkflow.ExecuteAsync(
                        DiscardHtmlEditorAsync,
                        () => AiBeautifyServices.PageCommand?.RevertToOriginal(playListUuid, pageUuid),
                        CancellationToken.None)
                    .ConfigureAwait(true);

                // On a cancelled or incomplete revert the overlay and capsule state are left
                // unchanged.
                if (!completed)
                    return;

                // After a completed revert the overlay is hidden, then the capsule mode and canvas
                // flag are refreshed to match the restored page.
                HideAiOverlay();
                RefreshAiCapsuleMode();
                RefreshAiBeautifiedCanvas();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ProgramManagement, "【AiBeautify】PlayListEdit 回原稿失败", ex);
                // Failures are logged and then shown to the user as a failed result.
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("AiBeautify_Overlay_FailBeautify"),
                    ResultType.Fail);
            }
        }

        private AiBeautifyEntry EnsureAiBeautifyEntry()
        {
            // Built once and reused; its lambdas read SelectedSceneListItem and playListModel when
            // called, so they always see the current page. getContext returns null when the
            // playlist id, page or model is missing, and clamps the size to at least 1, so a width
            // of 0 becomes 1 while 1920 stays 1920.
            return _aiBeautifyEntry ??= new AiBeautifyEntry(
                getCurrentScene: () => SelectedSceneListItem,
                getContext: () =>
                {
                    var playListUuid = playListModel?.Uuid;
                    var pageUuid = SelectedSceneListItem?.Uuid;
                    if (string.IsNullOrWhiteSpace(playListUuid) || !pageUuid.HasValue || playListModel == null)
                        return null;
                    return (
                        playListUuid,
                        pageUuid.Value.ToString(),
                        (int)Math.Max(1, playListModel.Width),
                        (int)Math.Max(1, playListModel.Height));
                },
                deleteWidgetByUuid: DeleteWidgetForAiBeautify,
                reanchorContainers: DeleteEmptyContainersForAiBeautify,
                saveCanvas: () => SaveData(),
                updateCapsuleMode: RefreshAiCapsuleMode,
                mountOverlay: () => AiOverlayMountRequested?.Invoke(),
                overlayState: AiOverlayState,
                setOverlayBusy: SetAiOverlayBusy,
                endOverlay: () => EndOverlay(AiOverlayOwner.Beautify),
                ensureAiBeautifyReadyAsync: (progress, cancellationToken) =>
                    AiBeautifyReadyAsync?.Invoke(progress, cancellationToken) ?? Task.CompletedTask,
                beginOverlayBeautify: () => TryBeginOverlay(AiOverlayOwner.Beautify),
                hideOverlayVisual: HideOverlayVisual,
                captureCardStartRect: AiResize.OnBeautifyStarted,
                preemptOverlayIfOwner: () => PreemptOverlay(AiOverlayOwner.Beautify));
        }

        private void SyncAiBeautifyOverlayToCurrentPage()
        {
            // Re-points the entry's overlay at the current playlist and page, passing null ids
            // when either is missing.
            EnsureAiBeautifyEntry().SyncOverlayToHostPage(
                playListModel?.Uuid,
                SelectedSceneListItem?.Uuid.ToString());
        }

        public Task<bool> EnsureHtmlEditorPersistedAsync(HtmlEditorPersistReason reason, CancellationToken cancellationToken = default)
        {
            // Marshals the persist onto the UI dispatcher at Send priority and passes the token
            // through to both the dispatch and the core method.
            return Brireria.Base.Threading.UiDispatcherProvider.Current.InvokeAsync(
                () => EnsureHtmlEditorPersistedCoreAsync(reason, cancellationToken),
                Brireria.Base.Threading.UiDispatchPriority.Send,
                cancellationToken);
        }

        public Task<bool> EnsureHtmlEditorPersistedForExportAsync(CancellationToken cancellationToken = default)
        {
            // Export shortcut with the reason fixed to Export.
            return EnsureHtmlEditorPersistedAsync(HtmlEditorPersistReason.Export, cancellationToken);
        }

    }
}
