/*
 * Handles the playlist editor's preview when the rendering environment changes, and wires up the
 * editor's load-time hooks. A DispatcherTimer samples RenderControlBase.IsRemoteSession every
 * three seconds and queues TryHandleRemoteSessionChangeIfNeeded on a change. That method compares
 * the sample with _lastRemoteSessionState, calls HandleRemoteSessionChange to recreate the render
 * control in GPU or CPU mode and resync its size, and only then stores the new state.
 * Display-topology messages tear down the preview surface, switch it to CPU and record an epoch;
 * GPU restore is left to the main-window activation message. The Loaded handler hands view
 * callbacks to the view model, resubscribes the message-center topics and starts the polling.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GongSolutions.Wpf.DragDrop;

using Vortice.Direct3D9;

using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Enum;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.ViewModel;
using Base.MessageCenter;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Base.Uitls.Models;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Common.View;


using Brireria.Base.Log;

using Brireria.Bll.Interface.AiBeautify;

using Brireria.UI.Program.View.BottomTab;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.ViewModel.BottomTab;
using Control = System.Windows.Controls.Control;
using SysPoint = System.Windows.Point;
using Duration = System.Windows.Duration;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Point = System.Drawing.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Cursors = System.Windows.Input.Cursors;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using FileDialog = Microsoft.Win32.FileDialog;
using Image_bmp = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;
using WindowState = System.Windows.WindowState;
using Orientation = System.Windows.Controls.Orientation;
using Cursor = System.Windows.Input.Cursor;
using Orientation_ic = System.Windows.Controls.Orientation;
using Grid_png = System.Windows.Controls.Grid;
using Point_pt = System.Windows.Point;
using Microsoft.Win32;
using MessageBoxButton = System.Windows.MessageBoxButton;
using Orientation_mt = System.Windows.Controls.Orientation;
using Cursors_mt = System.Windows.Input.Cursors;
using Brireria.UI.Common.Component.Menus;

using System.ComponentModel;
using UserControl = System.Windows.Controls.UserControl;
using Image_icon = System.Windows.Controls.Image;
using Brireria.UI.Cloud;

namespace Brireria.UI.Program.View
{
    /// <summary>
    /// PlayListEdit.xaml 的交互逻辑
    /// </summary>
    public partial class PlayListEdit : LifecycleUserControl
    {
        #region 远程桌面检测相关方法

        /// <summary>
        /// 初始化远程桌面状态轮询检测
        /// </summary>
        private void InitializeRemoteSessionPolling()
        {
            try
            {
                // The baseline is taken before the timer starts, so a tick only reports a change
                // that happened after start-up.
                _lastRemoteSessionState = RenderControlBase.IsRemoteSession;
           
                // 创建定时器，每隔3秒检测一次远程桌面状态
                _remoteSessionCheckTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
                // A DispatcherTimer raises Tick on the dispatcher thread that created it, so the
                // handler can read and compare the shared state field without locking.
                _remoteSessionCheckTimer.Tick += OnRemoteSessionCheckTimerTick;
                _remoteSessionCheckTimer.Start();
                NLogHelper.LogInfo(LogModuleType.Program, "[PlayListEdit] 远程桌面状态轮询已启动，当前状态: " + (_lastRemoteSessionState ? "远程" : "本地"));
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "[PlayListEdit] 初始化远程桌面状态轮询异常", ex);
            }
        }

        /// <summary>
        /// 停止远程桌面状态轮询
        /// </summary>
        private void StopRemoteSessionPolling()
        {
            try
            {
                // The null check lets Stop be called more than once. Detaching the handler and
                // clearing the field leave no live timer behind, so a later Initialize builds a
                // fresh one.
                if (_remoteSessionCheckTimer != null)
                {
                    _remoteSessionCheckTimer.Stop();
                    _remoteSessionCheckTimer.Tick -= OnRemoteSessionCheckTimerTick;
                    _remoteSessionCheckTimer = null;
                    NLogHelper.LogInfo(LogModuleType.Program, "[PlayListEdit] 远程桌面状态轮询已停止");
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "[PlayListEdit] 停止远程桌面状态轮询异常", ex);
            }
        }

        /// <summary>
        /// 远程桌面状态检测定时器事件
        /// </summary>
        private void OnRemoteSessionCheckTimerTick(object sender, EventArgs e)
        {
            // The tick only detects a change and does no switching itself. The switch is queued on
            // the dispatcher, and TryHandleRemoteSessionChangeIfNeeded checks the state again
            // before acting.
            try
            {
                // 检测当前远程桌面状态
                bool currentRemoteSessionState = RenderControlBase.IsRemoteSession;

                // 如果状态发生变化
                if (currentRemoteSessionState != _lastRemoteSessionState)
                {
                    // _lastRemoteSessionState is left unchanged here. While the window is not
                    // initialized, the same change is therefore logged again on every three-second
                    // tick until it is handled.
                    NLogHelper.LogInfo(LogModuleType.Program, "[PlayListEdit] 检测到远程桌面状态变化: " + (_lastRemoteSessionState ? "远程" : "本地") + " -> " + (currentRemoteSessionState ? "远程" : "本地"));

                    // 处理状态变化
                    // 只有在窗口已初始化时才处理
                    if (isInit && !_isHandlingRemoteSessionChange)
                    {
                        // 在UI线程中处理状态变化
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // 重新检查状态（确保在延迟期间状态没有再次变化）
                            // 如果状态没有变化，TryHandleRemoteSessionChangeIfNeeded 会直接返回，不会执行切换逻辑
                            TryHandleRemoteSessionChangeIfNeeded("RemotePoll");
                        }), DispatcherPriority.Normal);
                    }
                    // 注意：不更新状态，让 TryHandleRemoteSessionChangeIfNeeded 来处理
                    // 这样可以确保如果状态再次变化，能够正确处理
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged. The timer keeps running, so the next tick samples
                // again.
                NLogHelper.LogError(LogModuleType.Program, "[PlayListEdit] 检查远程桌面状态异常", ex);
            }
        }

        /// <summary>
        /// Takes a fresh sample and returns when it matches the last handled state. When several
        /// ticks queue invocations before the dispatcher runs them, only the first one switches and
        /// the rest return here. Example: last=false and a sample of true calls
        /// HandleRemoteSessionChange(false, true), after which last becomes true.
        /// </summary>
        private void TryHandleRemoteSessionChangeIfNeeded(string context)
        {
            var inRemote = RenderControlBase.IsRemoteSession;
            if (inRemote == _lastRemoteSessionState)
            {
                return;
            }

            // The old value is captured first because the field is overwritten once handling
            // returns.
            var oldState = _lastRemoteSessionState;
            NLogHelper.LogInfo(LogModuleType.GpuRender, $"[RenderDiag] remoteSession.check context={context} change={oldState}->{inRemote}");
            HandleRemoteSessionChange(oldState, inRemote);
            // The new state is stored even when HandleRemoteSessionChange skipped because the
            // window was uninitialized, or swallowed an exception. In both cases the change counts
            // as consumed and is not retried until the state flips again.
            _lastRemoteSessionState = inRemote;
        }

        /// <summary>
        /// 处理远程桌面状态变化
        /// 两种状态下都尝试使用GPU渲染，切换规则：
        /// 1. 本地 -> 远程：在UI线程中销毁原有渲染控件（不影响SDK内部的预览放大窗口），切换到CPU渲染并重新创建控件
        /// 2. 远程 -> 本地：在UI线程中销毁原有渲染控件（不影响SDK内部的预览放大窗口），尝试切换到GPU渲染并重新创建控件
        /// </summary>
        private void HandleRemoteSessionChange(bool wasRemote, bool isRemote)
        {
            // This re-entrancy guard drops a nested call while a switch is in progress. The
            // finally block clears the flag on every exit path.
            if (_isHandlingRemoteSessionChange)
            {
                return;
            }

            try
            {
                // The flag is set inside the try, so the finally block always resets it, even when
                // logging or recreation throws.
                _isHandlingRemoteSessionChange = true;
                NLogHelper.LogInfo(LogModuleType.GpuRender, $"[RenderDiag] remoteChange {wasRemote}->{isRemote} sm={RenderControlBase.IsRemoteSession} last={_lastRemoteSessionState} useGpu={_useGpuMode}");
                // ========== 第一步：记录状态变化 ==========
                NLogHelper.LogInfo(LogModuleType.Program, $"[PlayListEdit] HandleRemoteSessionChange: 远程桌面状态变化 {wasRemote} -> {isRemote}");
                // The next step picks the mode: GPU only when the session is local and
                // _forceCpuForCurrentResume is false. For example, a local session with the force
                // flag set still gets CPU.
                NLogHelper.LogInfo(LogModuleType.GpuRender, $"[PlayListEdit] HandleRemoteSessionChange: 远程桌面状态变化 {wasRemote} -> {isRemote}");

                // ========== 第二步：更新GPU模式标志（以检测为准，不再保存开机恢复） ==========
                _useGpuMode = !isRemote && !_forceCpuForCurrentResume;

                // ========== 第三步：根据检测结果在UI线程中重新创建渲染控件 ==========
                // 根据当前检测的远程桌面状态重新创建渲染控件
                // 同时检查 PlayListModel 是否已初始化
                if (isInit && winId != IntPtr.Zero && !string.IsNullOrEmpty(_winIdString) && pLEditVM?.PlayListModel != null)
                {
                    // 保存当前窗口ID和尺寸，用于重新创建渲染控件
                    string currentWindowId = _winIdString;
                    // Recreation needs an initialized view, a native window handle, a window-id
                    // string and a loaded PlayListModel. Otherwise the else branch only logs a
                    // warning.
                    var oldRenderControl = _renderControl;
                    // A control that is null or not laid out reports 0 and falls back to 800x600.
                    // A width of 1280.6 is truncated to 1280. Width and height are used here only
                    // in the log lines.
                    int width = oldRenderControl?.ActualWidth > 0 ? (int)oldRenderControl.ActualWidth : 800;
                    int height = oldRenderControl?.ActualHeight > 0 ? (int)oldRenderControl.ActualHeight : 600;

                    NLogHelper.LogInfo(LogModuleType.Program, $"[PlayListEdit] HandleRemoteSessionChange: 重新创建渲染控件, mode={(_useGpuMode ? "GPU" : "CPU")}, size={width}x{height}");
                    NLogHelper.LogInfo(LogModuleType.GpuRender, $"[PlayListEdit] HandleRemoteSessionChange: 重新创建渲染控件, mode={(_useGpuMode ? "GPU" : "CPU")}, size={width}x{height}");

                    // 重新创建渲染控件（只销毁原有渲染控件，不影响SDK内部的预览放大窗口）
                    CreateRenderControl();

                    // 重新设置窗口ID和渲染模式
                    if (_renderControl != null && !string.IsNullOrEmpty(currentWindowId))
                    {
                        // CreateRenderControl yields a new control, so the saved window id is
                        // assigned to it again. SetRenderMode takes 1 for CPU and 0 for GPU.
                        _renderControl.WindowId = currentWindowId;

                        // 设置新渲染模式
                        _renderControl.SetRenderMode(!_useGpuMode ? 1 : 0);
                    }

                    {
                        // If recreation left no render control, the user control itself serves as
                        // the size host, with an 800x600 fallback for the size query.
                        FrameworkElement sizeHost = _renderControl ?? (FrameworkElement)this;
                        // previewSz is used only in the diagnostic log at the end of this block.
                        RenderControlBase.PreviewRenderSize previewSz = RenderControlBase.GetRenderSize(
                            sizeHost,
                            _renderControl?.ActualWidth ?? 800,
                            _renderControl?.ActualHeight ?? 600);
                        double layoutW = ResolvePreviewLayoutWidth(0);
                        double layoutH = ResolvePreviewLayoutHeight(0);
                        // The size gate is reset before either sync branch runs, so both GPU and
                        // CPU paths start from the same gate state.
                        _gpuPreviewSessionV2.ResetSizeGateForTabReturn();
                        if (_useGpuMode)
                        {
                            _gpuPreviewSessionV2.SyncRenderSizeAfterCreateWindow(
                                currentWindowId,
                                sizeHost,
                                layoutW,
                                layoutH);
                        }
                        else
                        {
                            _gpuPreviewSessionV2.SyncRenderSizeForCpuMode(
                                currentWindowId,
                                sizeHost,
                                layoutW,
                                layoutH);
                            // SDK 层 CPU 适配：确保远端恢复时 disable_render 被正确清除
                            // 使用 Force 绕过可能的幂等状态缓存
                            RtPreviewDll.PausePreviewForce(winId, false);
                        }
                        // The logged mode uses the same 1=CPU, 0=GPU encoding passed to
                        // SetRenderMode.
                        NLogHelper.LogInfo(LogModuleType.GpuRender, $"[RenderDiag] remoteSession.sync ok mode={(!_useGpuMode ? 1 : 0)} pixel={previewSz.PixelWidth}x{previewSz.PixelHeight}");
                    }
                }
                else
                {
                    // Nothing is recreated on this path, yet the caller still records the new
                    // state as handled.
                    NLogHelper.LogWarn(LogModuleType.Program, $"[PlayListEdit] HandleRemoteSessionChange: 窗口未初始化，跳过处理 (isInit={isInit}, winId={winId}, winIdString={_winIdString})");
                    NLogHelper.LogWarn(LogModuleType.GpuRender, $"[PlayListEdit] HandleRemoteSessionChange: 窗口未初始化，跳过处理 (isInit={isInit}, winId={winId}, winIdString={_winIdString})");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged to both the Program and GpuRender modules and are not
                // rethrown, so the timer and dispatcher callers continue.
                NLogHelper.LogError(LogModuleType.Program, "[PlayListEdit] 处理远程桌面状态变化异常", ex);
                NLogHelper.LogError(LogModuleType.GpuRender, "[PlayListEdit] 处理远程桌面状态变化异常", ex);
            }
            finally
            {
                // Clearing the guard here lets the next state change be handled even after an
                // exception.
                _isHandlingRemoteSessionChange = false;
            }
        }
        #endregion

        /// <summary>
        /// Read-only view of the current canvas scale field.
        /// </summary>
        public double CanvasScale => _scale;

    #region 事件注册

        //工具页停止选中
        private void OnStopSelected(object sender, EventArgs e)
        {
          
        }

        //滚动选中
        private void OnScrollSelected(object sender, EventArgs e)
        {
           
        }

        //翻页选中
        private void OnPageTurnSelected(object sender, EventArgs e)
        {
            
        }

        #endregion

        /// <summary>
        /// 显示拓扑变化：记录 epoch 与来源，进入 CPU 过渡态。
        /// </summary>
        private void OnDisplayTopologyChanged(object sender, MessageEventArgs e)
        {
            // Ignored until the view is initialized and the native preview window exists, so no
            // epoch or flags are recorded before that point.
            if (!isInit || winId == IntPtr.Zero)
            {
                return;
            }

            (string source, int epoch) = DisplayTopologyPayload.TryParse(e.Data);
            // The topology epoch is recorded first, so a later stable message can be checked
            // against the tracker's current epoch.
            _displayTopologyEpochTracker.OnTopologyTransition(epoch);
            // Marks recovery as pending with stability not yet seen, and remembers the epoch and
            // source for the later foreground-triggered GPU restore.
            _displayTopologyRecoveryPending = true;
            _displayTopologyStableObserved = false;
            _pendingForegroundRestoreEpoch = epoch;
            _pendingForegroundRestoreSource = source;
            _lastDisplayTopologyTransitionUtc = DateTime.UtcNow;
            // The switch to CPU is immediate. GPU returns only through
            // TryRestoreGpuAfterForegroundStable.
            EnterDisplayTransitionMode(source);
        }

        /// <summary>
        /// A stable-topology message does not restore GPU. It records that stability was observed,
        /// along with the epoch and source, and waits for the main-window activation message.
        /// </summary>
        private void OnDisplayTopologyStable(object sender, MessageEventArgs e)
        {
            if (!isInit || winId == IntPtr.Zero)
            {
                return;
            }

            (string source, int epoch) = DisplayTopologyPayload.TryParse(e.Data);
            // When the tracker does not accept this epoch as current, the message is dropped and
            // no restore flags change.
            if (!_displayTopologyEpochTracker.IsGpuRestoreEpochCurrent(epoch))
            {
                NLogHelper.LogInfo(LogModuleType.GpuRender, $"[RenderDiag] display.stable gpuRestore.skip source={source} reason=staleEpoch restoreEpoch={epoch} currentEpoch={_displayTopologyEpochTracker.CurrentEpoch}");
                return;
            }

            _displayTopologyStableObserved = true;
            _pendingForegroundRestoreEpoch = epoch;
            _pendingForegroundRestoreSource = source;
            NLogHelper.LogInfo(LogModuleType.GpuRender, $"[RenderDiag] display.stable gpuRestore.skip source={source} reason=deferUntilForeground restoreEpoch={epoch} currentEpoch={_displayTopologyEpochTracker.CurrentEpoch}");
        }

        /// <summary>
        /// The payload is used as the source tag when it is a string. Otherwise a fixed name is
        /// logged.
        /// </summary>
        private void OnMainWindowActivatedStable(object sender, MessageEventArgs e)
        {
            string source = e.Data as string ?? "MainWindowActivatedStable";
            TryRestoreGpuAfterForegroundStable(source);
        }

        private void EnterDisplayTransitionMode(string source)
        {
            // Pending window restore and minimize pause are cancelled first, even when the method
            // later returns early because preview is already on CPU or the window is not ready.
            CancelPendingWindowRestore();
            CancelPendingMinimizePause();

            // Nothing is done when the mode is already CPU, a CpuRenderControl is in place and the
            // preview surface is active.
            if (!_useGpuMode && _renderControl is CpuRenderControl && _previewSurfaceActive)
            {
                NLogHelper.LogDebug(LogModuleType.GpuRender, $"[RenderDiag] display.transition skip source={source} reason=alreadyCpu");
                return;
            }

            NLogHelper.LogInfo(LogModuleType.GpuRender, $"[RenderDiag] display.transition begin source={source} isInit={isInit} winId={_winIdString ?? ""} useGpu={_useGpuMode}");
            if (!isInit || winId == IntPtr.Zero)
            {
                return;
            }

            // outcome ends as "cpu" when teardown and switch both succeed, and "failed" when
            // either throws. The end log reports it with the resulting control type.
            string outcome = "skip";
            try
            {
                // 拓扑变化时立即销毁预览 surface，再切换到 CPU 预览。
                TeardownPreviewSurface("displayTransition:" + source, false);
                // The switch runs only after teardown, and both use the same source-tagged reason
                // string.
                SwitchPreviewToCpuForCurrentResume("displayTransition:" + source);
                outcome = "cpu";
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "[RenderDiag] display.transition exception source=" + source, ex);
                outcome = "failed";
            }

            NLogHelper.LogInfo(LogModuleType.GpuRender, $"[RenderDiag] display.transition end source={source} outcome={outcome} useGpu={_useGpuMode} ctrl={_renderControl?.GetType().Name ?? "null"}");
        }

        #region 菜单与提示

        private void PopupPublish()
        {
            // Closes both resolution submenus.
            menuresolution.IsSubmenuOpen = false;
            menuresolutionJt.IsSubmenuOpen = false;
        }

        /// <summary>
        /// 不支持的媒体文件提示
        /// </summary>
        private void NoSupportMediaFile()
        {
            //不是常见媒体类型提示
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke runs on the application UI thread and blocks the caller until
                // the message is shown, so the method can be called from worker threads.
                ResultBox.Instance.ShowResult(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Program_MediaNoSupport", null), ResultType.Progress);
            });
        }

        #endregion

        private void PlaylistEditWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Shell infrastructure is ensured before any view-model delegate or subscription below
            // might use it.
            EnsureShellInfrastructureInitialized();

            // A token source cancelled during an earlier unload is disposed and replaced, so HTML
            // editor work after a reload gets a live token.
            if (_htmlEditorLifecycle.IsCancellationRequested)
            {
                _htmlEditorLifecycle.Dispose();
                _htmlEditorLifecycle = new CancellationTokenSource();
            }

            //通用界面
            pLEditVM.AiBeautifyReadyAsync = SwitchCanvasForPageAsync;
            // These delegates let the view model call back into this view for AI beautify pages,
            // HTML editor persistence and discard, and bottom-tab selection.
            pLEditVM.PersistHtmlEditorAsync = PersistHtmlEditorAsync;
            // The editor counts as dirty only when a host exists, has an active editor and reports
            // unsaved changes. A null host yields false.
            pLEditVM.IsHtmlEditorDirtyFunc = () =>
            {
                AiBeautifyHtmlEditorHost host = _htmlEditorHost;
                return host != null && host.HasActiveEditor && host.IsDirty;
            };
            pLEditVM.AiBeautifyPageActivatedAsync = ActivateAiBeautifyPageAsync;
            pLEditVM.DiscardHtmlEditorAsync = DiscardHtmlEditorForRevertAsync;
            pLEditVM.AiBeautifyComponentAddAsync = OnAiBeautifyComponentAddAsync;
            pLEditVM.AiBeautifyEditorPanelModeChanged = ApplyAiBeautifyEditorComponentMode;
            pLEditVM.ResolveFirstVisibleBottomTabIndex = SelectFirstVisibleBottomTab;
            // IsLoaded is set only when the view was already initialized, which is the case on a
            // reload.
            if (isInit)
            {
                pLEditVM.IsLoaded = true;
            }

            pLEditVM?.OnLoaded();

            //页面事件绑定
            if (pLEditVM != null)
            {
                pLEditVM.OnSelectWidgetChanged = OnSelectWidgetChanged;

                pLEditVM.TextEdit = textEdit;

                pLEditVM.ImportFileAction = OnImportFileAction;
            }
      
            InitQt();

            // Both branches queue the preview restore at Loaded priority. Only the
            // not-yet-initialized branch also reapplies AI beautify editor panel mode.
            if (isInit)
            {
                Dispatcher.BeginInvoke(
                    new Action(RestorePreviewAfterPageReturn),
                    DispatcherPriority.Loaded);
            }
            else
            {
                Dispatcher.BeginInvoke(
                    new Action(RestorePreviewAfterPageReturn),
                    DispatcherPriority.Loaded);
                Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        if (pLEditVM.IsAiBeautifyEditorPanelMode)
                        {
                            ApplyAiBeautifyEditorComponentMode(true);
                        }
                    }),
                    DispatcherPriority.Loaded);
            }

            try
            {
                // 展开再收起一次子菜单，确保菜单面板已经生成
                foreach (var wnd in new[] { menuresolution, menuresolutionJt })
                {
                    wnd.IsSubmenuOpen = true;
                    wnd.IsSubmenuOpen = false;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("初始化异常", ex);
            }

            //画布内右键菜单关闭消息订阅（先取消避免热重载后重复订阅）
            MessageCenter.Instance.Unsubscribe("CloseCanvasRightMenu", OnCloseCanvasRightMenuAction);
            // Every topic uses the same unsubscribe-then-subscribe pair, so repeated Loaded events
            // leave one subscription per handler.
            MessageCenter.Instance.Subscribe("CloseCanvasRightMenu", OnCloseCanvasRightMenuAction, false, DispatcherPriority.Background);
            MessageCenter.Instance.Unsubscribe("MainWindowStateChanged", OnMainWindowStateChanged);
            MessageCenter.Instance.Subscribe(
                "MainWindowStateChanged",
                OnMainWindowStateChanged,
                false,
                DispatcherPriority.Background);
            MessageCenter.Instance.Unsubscribe("DisplayTopologyChanged", OnDisplayTopologyChanged);
            // Topology changes and render-failure messages subscribe at DataBind priority with
            // MessageDispatchMode.Immediate. The other topics use Background or Normal priority.
            MessageCenter.Instance.Subscribe(
                "DisplayTopologyChanged",
                OnDisplayTopologyChanged,
                false,
                DispatcherPriority.DataBind,
                MessageDispatchMode.Immediate);
            MessageCenter.Instance.Unsubscribe("DisplayTopologyStable", OnDisplayTopologyStable);
            MessageCenter.Instance.Subscribe(
                "DisplayTopologyStable",
                OnDisplayTopologyStable,
                false,
                DispatcherPriority.Normal);
            MessageCenter.Instance.Unsubscribe("MainWindowActivatedStable", OnMainWindowActivatedStable);
            MessageCenter.Instance.Subscribe(
                "MainWindowActivatedStable",
                OnMainWindowActivatedStable,
                false,
                DispatcherPriority.Background);
            MessageCenter.Instance.Unsubscribe("UceRenderFailureDetected", OnUceRenderFailureDetected);
            MessageCenter.Instance.Subscribe(
                "UceRenderFailureDetected",
                OnUceRenderFailureDetected,
                false,
                DispatcherPriority.DataBind,
                MessageDispatchMode.Immediate);

            // 初始化远程桌面状态轮询检测
            InitializeRemoteSessionPolling();
        }

        private void TabHeader_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Any header size change recomputes whether the import buttons show only their icon.
            UpdateImportIconOnly();
        }

        /// <summary>页签头宽度不足时，媒体/文档筛选栏的导入按钮仅显示图标。</summary>
        private void UpdateImportIconOnly()
        {
            // Returns without changes when a template part is missing or the header grid has no
            // width yet.
            ControlTemplate template = playTabControl.Template;
            if (!(template?.FindName("TabHeaderGrid", playTabControl) is FrameworkElement headerGrid))
            {
                return;
            }
            if (!(template.FindName("TabHeaderActions", playTabControl) is FrameworkElement headerActions))
            {
                return;
            }
            if (!(template.FindName("MediaFilter", playTabControl) is MediaFilterControl mediaFilter))
            {
                return;
            }
            if (!(template.FindName("OfficeFilter", playTabControl) is OfficeFilterControl officeFilter) || headerGrid.ActualWidth <= 0)
            {
                return;
            }

            // Only visible tabs count, each by its measured desired width.
            double tabsWidth = 0;
            foreach (object item in playTabControl.Items)
            {
                if (item is TabItem tab && tab.Visibility == Visibility.Visible)
                {
                    tabsWidth += tab.DesiredSize.Width;
                }
            }

            // Both filters are reset to full labels before measuring, so the actions width is the
            // full-label width and icon-only mode can be left again. Example: tabs 300 plus
            // actions 250 in a 500-wide grid gives icon-only; a 600-wide grid gives full labels.
            mediaFilter.IsImportIconOnly = false;
            officeFilter.IsImportIconOnly = false;
            headerActions.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            bool iconOnly = tabsWidth + headerActions.DesiredSize.Width > headerGrid.ActualWidth;
            mediaFilter.IsImportIconOnly = iconOnly;
            officeFilter.IsImportIconOnly = iconOnly;
        }

        /// <summary>
        /// 通过媒体库页签的 ViewModel 导入文件
        /// </summary>
        private Task<WidgetMediaStore> OnImportFileAction(string path)
        {
            // The import runs on the thread pool through the media tab's view model. With no media
            // tab or a different DataContext type, a task with a null result is returned.
            if (MediaTabItem != null)
            {
                var vm = MediaTabItem.DataContext as AbsTabWidgetListControlViewModel;
                if (vm != null)
                {
                    return Task.Run(() =>
                    {
                        return vm.ImportFile(path);
                    });
                }
            }

            return Task.FromResult<WidgetMediaStore>(null);
        }

        /// <summary>媒体页空白处单击：清除媒体库选中态并将键盘焦点交给预览画布。</summary>
        private void ClearMediaSelectionAndFocusCanvas()
        {
            // The media tab selection is cleared before the render control gets keyboard focus. If
            // there is no render control, no focus moves.
            MediaTabItem.ClearSelection();
            _renderControl?.Focus();
        }

        private void OnAppThemeChanged()
        {
            // The brush's string form is its color in hex, so "#" is sent only when the resource
            // is missing. The SDK call is skipped until the view is initialized.
            var colorObj = ResourceDictionaryManager.GetResourceObj<System.Windows.Media.SolidColorBrush>("CanvasBackColor");
            string colorStrCode = "#";
            if (colorObj != null)
            {
                colorStrCode = colorObj.ToString();
            }
            if (!isInit)
            {
                return;
            }
            RtPreviewDll.SetWindowBackColor(winId, colorStrCode);
        }

        #region 画布内右键菜单关闭预览删除按钮

        private void OnCloseCanvasRightMenuAction(object sender, MessageEventArgs e)
        {
            // Before initialization or without a native window there is no preview to update.
            if (!isInit || winId == IntPtr.Zero)
            {
                return;
            }
            RtPreviewDll.SetDeleteButtonInvisible(winId);
        }

        private void OnMainWindowStateChanged(object sender, MessageEventArgs e)
        {
            // Payloads that are not a WindowState are ignored.
            if (!(e.Data is WindowState newState))
            {
                return;
            }

            // Minimizing pauses the preview. Any other window state schedules a restore after the
            // main window is activated.
            if (newState == WindowState.Minimized)
            {
                PausePreviewForMainWindowMinimized();
                return;
            }

            SchedulePreviewRestoreAfterMainWindowActivated();
        }

        #endregion
    }
}
