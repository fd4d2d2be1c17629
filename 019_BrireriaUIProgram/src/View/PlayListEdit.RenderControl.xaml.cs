/*
 * Brings up the native preview window that draws the playlist canvas and keeps a WPF render
 * control, GPU or CPU, bound to it. GetHwnd picks GPU or CPU from the remote-session check, the
 * old-GPU check and a per-resume force-CPU flag. It initializes the native runtime once and
 * registers callbacks there, builds the control through CreateRenderControl, then creates and
 * attaches the native window and sends it canvas size, localized strings and fonts. CPU fallback
 * can start from the control's GpuInitializationFailed event or from a window-created callback
 * with a zero shared handle; both set the force-CPU flag, rebuild the control and start CPU
 * polling. Frame callbacks are filtered by window id and feed either the CPU bitmap or the GPU
 * frame-ready signal, while per-second counters summarize where frames went.
 */
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.TrackingPoint;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Helper;
using Brireria.Bll;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Common.Models;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.ViewModel;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Config;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;


namespace Brireria.UI.Program.View
{
    /// <summary>
    /// 节目编辑界面
    /// </summary>
    public partial class PlayListEdit : LifecycleUserControl
    {
        /// <summary>
        /// Runs the whole preview bring-up for one playlist. Failures are logged, not thrown, so
        /// callers only see _previewSurfaceActive, which is set to true only after every step has
        /// completed.
        /// </summary>
        private void GetHwnd(PlayListData parameter)
        {
            // Records which exit was taken ("ok", "initPreviewFail" or "exception") so the finally
            // block can report it on every path, including the early return.
            var outcome = "ok";
            NLogHelper.LogInfo(LogModuleType.File, ($"[PerfTiming] PlayListEdit GetHwnd begin"));
            try
            {
                // Remote Desktop / virtual machine: always use CPU mode (GPU cross-process texture sharing fails).
                // Otherwise only downgrade when D3D or D3D9Ex GpuUsable returns false (incompatible GPU).
                var smRemote = RenderControlBase.IsRemoteSession;
                // Because of && short-circuiting, the old-GPU probe runs only outside a remote
                // session, so in a remote session the log shows oldGpu=false even though CPU is
                // chosen.
                var gpuOldDeviceRecoveryExempt = !smRemote && RenderControlBase.IsOldIncompatibleGpu();
                // GPU needs all three conditions at once. For example, a local session with a
                // compatible GPU still goes to CPU if OnGpuInitializationFailed or a zero-handle
                // window callback already set _forceCpuForCurrentResume during this resume.
                var newGpuOk = !smRemote && !gpuOldDeviceRecoveryExempt && !_forceCpuForCurrentResume;
                _useGpuMode = newGpuOk;
                NLogHelper.LogInfo(LogModuleType.File, $"[RenderDiag] getHwnd smRemote={smRemote} oldGpu={gpuOldDeviceRecoveryExempt} useGpu={_useGpuMode}");

                // 将 Qt 控件目录/各文件目录设置为程序启动目录的子目录，与 exe/dll 放同一处
                string startupDir = CommonFolderHelper.DefaultStartupFolder ?? "";
                // If DefaultStartupFolder is null, startupDir is "" and Path.Combine returns the
                // relative path "rtpreview". That same value is later passed to SetRunningPath.
                string rtPreviewDir = Path.Combine(startupDir, "rtpreview");
                RtPreviewDll.SetPreviewDllDirectory(rtPreviewDir);   // Qt 控件目录 -> 启动目录/rtpreview
                // The log directory is handed to the native side only when the helper returns a
                // non-empty path; otherwise the native default is left untouched.
                string logPath = CommonFolderHelper.GetLogFilesPath("", "PreviewLog");
                if (!string.IsNullOrEmpty(logPath))
                {
                    RtPreviewDll.SetLogPath(logPath); // 日志 -> 启动目录/PreviewLog
                }

                // 初始化渲染控件
                if (!_rtPreviewRuntimeInitialized)
                {
                    // This runs only while _rtPreviewRuntimeInitialized is false. A non-zero
                    // result returns before any control or window is created and leaves the flag
                    // false, so the next GetHwnd call tries initPreview again.
                    int initResult = RtPreviewDll.initPreview(default, IntPtr.Zero);
                    if (initResult != 0)
                    {
                        // initPreview 内部已在错误时调用 NWindow_HidePreview，不要再次调用，否则 sm 会被设为 CPU
                        NLogHelper.LogError(LogModuleType.FileAndConsole, "[GetHwnd] initPreview返回false");
                        outcome = "initPreviewFail";
                        return;
                    }

                    // 绑定后续窗口/客户端/SS；勿改客户端键（swdx11/swdx9）。
                    RtPreviewDll.MarkInitialized();
                    // The running path is set only after MarkInitialized, and in both branches it
                    // uses the same rtPreviewDir passed to SetPreviewDllDirectory.
                    RtPreviewDll.SetRunningPath(rtPreviewDir); // 程序内有 SetRunningPath，与 Qt 控件目录保持一致
                    // Callbacks are registered only in this one-time branch, so later calls that
                    // reuse the runtime keep the lambdas registered here. Those lambdas read the
                    // current fields, such as _renderControl and _winIdString, at the time each
                    // call arrives.
                    RegisterCallbacks();
                    RenderControlBase.InitializeCursorCallback();
                    _rtPreviewRuntimeInitialized = true;
                    NLogHelper.LogInfo(LogModuleType.File, ($"[RenderDiag] preview.runtime.init"));
                }
                else
                {
                    // When the runtime is reused, only the running path is refreshed; initPreview,
                    // callback registration and cursor callback setup are skipped.
                    RtPreviewDll.SetRunningPath(rtPreviewDir);
                    NLogHelper.LogInfo(LogModuleType.File, ($"[RenderDiag] preview.runtime.reuse skipInitPreview"));
                }

                // 必须创建 GPU/CPU 控件与当前渲染控制器一致
                CreateRenderControl();

                // ========== 关键：先更新布局系统，确保所有控件已测量和布局 ==========
                // 强制更新布局，确保控件尺寸已计算
                RenderContainer.UpdateLayout();
                // Forcing layout on both the container and the new control gives GetRenderSize
                // real ActualWidth and ActualHeight values instead of zeros from a control that
                // has not been measured yet.
                _renderControl?.UpdateLayout();

                // ========== 检查渲染控制器类型并获取正确的尺寸 ==========
                var renderTarget = (Visual)_renderControl ?? RenderContainer;
                // 优先用节目/虚拟屏逻辑尺寸创建 Direct3D 窗（仅当 actualWH 为 0 或极小时使用）
                double plW = ResolvePreviewLayoutWidth(parameter.Width);
                // The resolved playlist width and height are only fallbacks passed to
                // GetRenderSize; the native canvas size below still uses the raw parameter.Width
                // and parameter.Height.
                double plH = ResolvePreviewLayoutHeight(parameter.Height);
                // GetRenderSize yields both logical and pixel dimensions. Both pairs go to
                // CreateWindow so the native window knows its layout size and its device-pixel
                // size separately.
                var previewRenderSize = RenderControlBase.GetRenderSize(renderTarget, plW, plH);

                // The last argument uses the same mapping as SetRenderMode: 1 means CPU and 0
                // means GPU. The returned winId points to an ANSI string that names the window in
                // later native calls.
                winId = RtPreviewDll.CreateWindow(
                    previewRenderSize.LogicalWidth,
                    previewRenderSize.LogicalHeight,
                    previewRenderSize.PixelWidth,
                    previewRenderSize.PixelHeight,
                    (!_useGpuMode ? 1 : 0)
                );

                // The canvas color comes from the current resource dictionary. If the resource is
                // missing, ToString is never reached and the hard-coded color string below is sent
                // instead.
                string? canvasBg = ResourceDictionaryManager
                    .GetResourceObj<SolidColorBrush>("CanvasBackColor", null)
                    ?.ToString();
                RtPreviewDll.SetWindowBackColor(winId, canvasBg ?? "#FFC1C1C1");
                // _winIdString is the managed copy of the native id. Callbacks compare against it,
                // and render controls use it as their WindowId.
                _winIdString = Marshal.PtrToStringAnsi(winId);

                // 配置渲染控件
                if (_renderControl != null && !string.IsNullOrEmpty(_winIdString))
                {
                    // The control is bound here only when the id string is non-empty. Otherwise
                    // the window-created and frame callbacks fill in WindowId later from the
                    // reported id.
                    _renderControl.WindowId = _winIdString;

                    // 先设置渲染模式，避免对GPU控件执行CPU路径初始化
                    _renderControl.SetRenderMode(!_useGpuMode ? 1 : 0);

                    // 设置渲染控件大小
                    AdjustWH();

                    // 开始渲染循环（仅CPU控件需要启动轮询）
                    if (!_useGpuMode && _renderControl is CpuRenderControl cpuControl)
                        cpuControl.StartRendering();
                }

                // 保存初始尺寸
                LastWindowWidth = previewRenderSize.LogicalWidth;
                // These store the logical size sent to CreateWindow, not the pixel size.
                LastWindowHeight = previewRenderSize.LogicalHeight;

                // 附加窗口到预览系统
                RtPreviewDll.AttachWindow(winId);
                // The canvas is sized in playlist units, independent of the window size computed
                // above, so content coordinates don't depend on the control's on-screen size.
                RtPreviewDll.SetCanvasWidth(winId, (float)parameter.Width);
                RtPreviewDll.SetCanvasHeight(winId, (float)parameter.Height);

                // 设置窗口小部件最大数量
                RtPreviewDll.SetWindowWidgetMaxCount(winId, 20);

                // Passing 0 turns the AI watermark off for this window.
                RtPreviewDll.NWindow_setAIWatermarkVisible(winId, 0);

                // GetQtErrorString returns "" when building the strings throws. In that case
                // UpdateErrorString is skipped and the native side keeps whatever strings it had.
                String error = GetQtErrorString();
                if (!string.IsNullOrEmpty(error))
                {
                    RtPreviewDll.UpdateErrorString(error);
                }

                // The current mode flag is passed through. The CPU fallback paths call this again
                // with false after they rebuild the control.
                RtPreviewDll.PausePreviewForce(winId, _useGpuMode);
                // 必须设置字体
                SetFonts();
                // This flag is set last, so it is true only when no earlier step threw and
                // initPreview did not fail. The per-second diagnostics report its value.
                _previewSurfaceActive = true;
                NLogHelper.LogInfo(LogModuleType.File, $"[RenderDiag] preview.surface.active winId={_winIdString} epoch={_previewTeardownEpoch}");
            }
            catch (Exception ex)
            {
                outcome = "exception";
                NLogHelper.LogError(LogModuleType.FileAndConsole, "Init RtPreviewDll Failed: ", ex);
            }
            finally
            {
                // This runs on the initPreview-failure return and on exceptions too, so every call
                // logs exactly one end line with its outcome and the final mode.
                NLogHelper.LogInfo(LogModuleType.File, ($"[PerfTiming] PlayListEdit GetHwnd end outcome={outcome} useGpuMode={_useGpuMode}"));
            }
        }
        /// <summary>
        /// OnResume 里已按 IsOldIncompatibleGpu 算出 _useGpuMode 和 sm；这里只负责建/拆控件并挂到 RenderContainer，不再无意义在 sm 与 _useGpuMode 之间来回试探
        /// </summary>
        private void CreateRenderControl()
        {
            //清理旧控件
            RenderContainer.Child = null;

            // Detaching first means a GPU control that is about to be disposed can no longer raise
            // a fallback into this view.
            if (_renderControl is GpuRenderControlV2 existingGpu)
            {
                existingGpu.GpuInitializationFailed -= OnGpuInitializationFailed;
            }

            // The container's Child was cleared above, so the old control is out of the visual
            // tree before it is disposed and the field is nulled.
            _renderControl?.Dispose();
            _renderControl = null;


            //重新创建
            if (_useGpuMode)
            {
                // Stretch alignment makes the control fill RenderContainer. That matters because
                // its ActualWidth and ActualHeight feed GetRenderSize.
                var gpuCtrl = new GpuRenderControlV2
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch
                };
                // Only GPU controls get this subscription. The handler in turn calls back into
                // this method to swap in a CPU control.
                gpuCtrl.GpuInitializationFailed += OnGpuInitializationFailed;

                _renderControl = gpuCtrl;
            }
            else
            {
                // Reached whenever _useGpuMode is false, which is how both fallback paths end up
                // with a CpuRenderControl after calling this method.
                _renderControl = new CpuRenderControl
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch
                };
            }

            // The mode is set on every new control. GetHwnd and the fallback paths set it again
            // afterwards, once the window id is known.
            _renderControl.SetRenderMode(!_useGpuMode ? 1 : 0);

            if (_aiEditorCoordinator != null)
            {
                // The drop interceptor is attached only if the AI editor coordinator exists when
                // the control is created. Each rebuilt control gets a new interceptor instance.
                _renderControl.DropInterceptor = new AiBeautifyEditorDropInterceptor(_aiEditorCoordinator);
            }

            // The control is attached to the container before DeleteAction is assigned. Both
            // happen on each rebuild, so a replacement control behaves the same as the first one.
            RenderContainer.Child = _renderControl;

            // The Delete key is routed at press time. If the AI editor is active it deletes the
            // editor selection; otherwise the view model deletes the selected widget container.
            _renderControl.DeleteAction = () =>
            {
                if (_aiEditorCoordinator?.IsActive == true)
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】【EditorPanels】AI 编辑器模式，Delete 键转发编辑器删除选中元素");
                    OnAiEditorDeleteRequested(null, EventArgs.Empty);
                }
                else
                {
                    pLEditVM.OnDeleteWidgetContainer();
                }
            };
            NLogHelper.LogInfo(LogModuleType.File, $"[RenderDiag] createRenderControl useGpu={_useGpuMode} ctrl={_renderControl.GetType().Name}");
        }

        private void OnGpuInitializationFailed(object? sender, EventArgs e)
        {
            try
            {
                // This diagnostic line is written before any state changes, so it shows the mode
                // and control type that were in place when the failure arrived.
                NLogHelper.LogInfo(LogModuleType.File, $"[RenderDiag] gpuFail useGpu={_useGpuMode} ctrl={_renderControl?.GetType().Name ?? "null"}");
                NLogHelper.LogWarn(LogModuleType.FileAndConsole, $"[PlayListEdit] 检测到GPU初始化失败，开始自动降级到CPU模式 (isInit={isInit}, winId={winId}, winIdString={_winIdString})");

                // 根据经验修正的模型，当前初次 Init 就是仍在旧卡档，当前若为 CPU 则等 sm(1) 客户端就位
                _forceCpuForCurrentResume = true;
                _useGpuMode = false;

                // 常见场景是 winId/_winIdString 尚未生成（窗口打开流程还未创建 RT 窗口）。
                // 此时只需后续 GetHwnd 自然走 CPU，不应报错并影响窗口更新链路；忽略本次即可。
                if (!isInit ||
                    winId == IntPtr.Zero
                    || string.IsNullOrEmpty(_winIdString))
                {
                    // When the native window does not exist yet, the handler stops after setting
                    // the flags. The control is not rebuilt now, because GetHwnd will create a CPU
                    // control itself.
                    NLogHelper.LogInfo(LogModuleType.FileAndConsole, "[PlayListEdit] 窗口未初始化，将在初始化时使用CPU模式");
                    return;
                }

                // 计算当前控件尺寸（用于CPU渲染后备）
                var fallbackSize = RenderControlBase.GetRenderSize(_renderControl, _renderControl?.ActualWidth ?? 800d, _renderControl?.ActualHeight ?? 600d);

                // 重新创建控件为CPU模式并完成绑定
                NLogHelper.LogInfo(LogModuleType.FileAndConsole, $"[PlayListEdit] 重新创建渲染控件为CPU模式 (size={fallbackSize.LogicalWidth}x{fallbackSize.LogicalHeight})");
                // fallbackSize was measured on the GPU control before this call disposes it. If
                // the control was null, the 800 by 600 defaults feed GetRenderSize.
                CreateRenderControl();

                if (_renderControl is CpuRenderControl cpuControl)
                {
                    // A freshly created control has no WindowId, so it is bound to the existing
                    // native window instead of a new one.
                    if (string.IsNullOrEmpty(cpuControl.WindowId))
                    {
                        cpuControl.WindowId = _winIdString;
                    }

                    // Mode 1 is CPU. StartRendering begins the frame polling that a CPU control
                    // needs and that the GPU path never started.
                    cpuControl.SetRenderMode(1);
                    cpuControl.StartRendering();

                    // 将当前控件尺寸同步到Qt后备渲染链路（不通过refresh回退到GPU）
                    _gpuPreviewSessionV2.SyncRenderSizeForCpuMode(
                        _winIdString,
                        cpuControl,
                        fallbackSize.LogicalWidth,
                        fallbackSize.LogicalHeight
                    );

                    // 强制暂停GPU推送，让Qt走CPU轮询拉帧
                    RtPreviewDll.PausePreviewForce(winId, false);
                    // Success is logged only inside the CPU branch. If the rebuilt control were
                    // not a CpuRenderControl, nothing would be synced or paused.
                    NLogHelper.LogInfo(LogModuleType.FileAndConsole, "[PlayListEdit] 成功降级到CPU模式并通知Qt端");
                }
            }
            catch (Exception exception)
            {
                // Exceptions are caught here so a failed fallback doesn't propagate out of the
                // event handler into the control that raised it.
                NLogHelper.LogError(LogModuleType.FileAndConsole, "[PlayListEdit] GPU降级处理异常", exception);
            }

        }

        /// <summary>
        /// Runs once per runtime initialization, from GetHwnd. It registers the window-created and
        /// frame-ready callbacks, then SetPreviewCallback.
        /// </summary>
        private void RegisterCallbacks()
        {
            // Window 创建回调 — 仅在预览窗口已存在后的重建期间生效。
            // 每次 Qt 创建新窗口（sm 切换等）后需要用新的 SharedGLTextureHandle 重新 open
            RtPreviewDll.setOnWindowCreated((winIdPtr, sharedHandle) =>
            {
                // Dispatcher.Invoke runs the handler on the UI thread and blocks the native
                // callback thread until it returns, so all field access below happens on the UI
                // thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The native id is copied into a managed string at once. It is used for the
                    // stale check and may be adopted as _winIdString.
                    string? reportedWinId = Marshal.PtrToStringAnsi(winIdPtr);
                    // TryHandlePreviewCallback decides whether this callback still belongs to the
                    // live preview. If it rejects the callback, nothing in the view changes.
                    if (!TryHandlePreviewCallback("windowCreated", reportedWinId))
                    {
                        return;
                    }

                    // The reported id is adopted only when none is known yet; an existing
                    // _winIdString is never overwritten here.
                    if (!string.IsNullOrEmpty(reportedWinId) && string.IsNullOrEmpty(_winIdString))
                    {
                        _winIdString = reportedWinId;
                    }

                    NLogHelper.LogInfo(LogModuleType.File, $"[RenderDiag] windowCreated handle=0x{sharedHandle.ToInt64():X} useGpu={_useGpuMode} ctrl={_renderControl?.GetType().Name ?? "null"}");

                    // Only a GPU control consumes sharedHandle. A zero handle leads to CPU
                    // fallback, and a non-zero handle opens the shared texture.
                    if(_renderControl is GpuRenderControlV2 gpuControl)
                    {
                        if (sharedHandle == IntPtr.Zero)
                        {
                            // Qt 已经退回到 CPU 轮询优先模式；OpenGL/GDI 不再是必然条件。
                            // 这里必须把 WPF 控件切成 CPU 表面，避免黑底控件继续没有帧源。
                            var fallbackSize = RenderControlBase.GetRenderSize(gpuControl, _renderControl?.ActualWidth ?? 800d, _renderControl?.ActualHeight ?? 600d);
                            // This mirrors OnGpuInitializationFailed: both flags are set so the
                            // rebuild and any later GetHwnd choose CPU. fallbackSize was taken
                            // from the GPU control before it is replaced.
                            _forceCpuForCurrentResume = true;
                            _useGpuMode = false;
                            CreateRenderControl();

                            if (_renderControl is CpuRenderControl cpuControl)
                            {
                                if (string.IsNullOrEmpty(cpuControl.WindowId))
                                {
                                    cpuControl.WindowId = _winIdString;
                                }

                                cpuControl.SetRenderMode(1);
                                cpuControl.StartRendering();
                            }

                            // Syncing size and pausing GPU push need a window id. Without one, the
                            // CPU control is created and polling starts, but size sync waits for a
                            // later path.
                            if (!string.IsNullOrEmpty(_winIdString) && _renderControl != null)
                            {
                                _gpuPreviewSessionV2.SyncRenderSizeForCpuMode(_winIdString, _renderControl, fallbackSize.LogicalWidth, fallbackSize.LogicalHeight);
                                RtPreviewDll.PausePreviewForce(winId, false);
                            }

                            // Returning here skips the GPU binding below, which would otherwise
                            // pass a zero handle to the session.
                            return;
                        }

                        if (string.IsNullOrEmpty(gpuControl.WindowId))
                        {
                            // The id is filled in only if the control has none, so an id bound
                            // earlier in GetHwnd stays as it is.
                            gpuControl.WindowId = _winIdString;
                        }

                        // With a non-zero handle, the session opens the shared texture for this
                        // control under the current window id.
                        _gpuPreviewSessionV2.OnWindowCreated(gpuControl, sharedHandle, _winIdString);
                    }
                    else if (_renderControl is CpuRenderControl cpuControl2)
                    {
                        // Even without a shared texture, a CPU control present at window creation
                        // gets the id, and polling starts so the control has a frame source.
                        if (string.IsNullOrEmpty(cpuControl2.WindowId))
                        {
                            cpuControl2.WindowId = _winIdString;
                        }

                        // CPU 路径不需要 SharedTextureUri，主动启动帧轮询兜底
                        cpuControl2.StartRendering();
                    }
                });
            });

            // 帧数据回调 (GPU模式用于修复兜底画面；CPU模式作为主画面)
            _frameCount = 0;
            // _frameCount is reset just before this registration and counts only callbacks that
            // pass the stale check. The "<= 5" limits below therefore log at most the first five
            // such frames per registration.
            RtPreviewDll.setOnFrameReady((winIdPtr, dataPtr, width, height) =>
            {
                // Each frame is marshalled to the UI thread at Normal priority through
                // UiDispatcherProvider, not Application.Current.Dispatcher as in the
                // window-created callback.
                UiDispatcherProvider.Invoke(() =>
                {
                    string? reportedWinId = Marshal.PtrToStringAnsi(winIdPtr);
                    // A rejected callback is counted as "stale" and dropped before _frameCount
                    // changes.
                    if (!TryHandlePreviewCallback("frameReady", reportedWinId))
                    {
                        NoteCanvasBlankDiagFrame("stale");
                        return;
                    }

                    _frameCount++;

                    // GPU路径：收到软帧也立即置有效，保证黑/兜底缩略图不会湮没已出现的软件帧
                    if (_renderControl is GpuRenderControlV2 gpuFrameControl
                        && !string.IsNullOrEmpty(_winIdString)
                        && string.Equals(reportedWinId, _winIdString, StringComparison.Ordinal))
                    {
                        // The GPU control is told a frame is ready only when the reported id
                        // matches the known id exactly (ordinal comparison). An empty known id
                        // never matches.
                        gpuFrameControl.NotifySharedTextureFrameReady();
                    }

                    // CPU路径：主画面显示来自这里的内存数据流
                    if (_renderControl is CpuRenderControl cpuControl && dataPtr != IntPtr.Zero)
                    {
                        // A mismatch needs both ids non-empty and different. If either side is
                        // empty, the frame is accepted and binding happens below.
                        if (!string.IsNullOrEmpty(cpuControl.WindowId)
                            && !string.IsNullOrEmpty(reportedWinId)
                            && !string.Equals(cpuControl.WindowId, reportedWinId, StringComparison.Ordinal))
                        {
                            NoteCanvasBlankDiagFrame("mismatch");
                            if (_frameCount <= 5)
                            {
                                NLogHelper.LogWarn(LogModuleType.File, "[RenderDiag] preview.frame.skip reason=winIdMismatch controlWinId=" + cpuControl.WindowId + " callbackWinId=" + reportedWinId);
                            }
                            return;
                        }

                        // Binding prefers the known _winIdString. Only when that is empty is the
                        // reported id adopted for both the field and the control.
                        if (string.IsNullOrEmpty(cpuControl.WindowId) && !string.IsNullOrEmpty(_winIdString))
                        {
                            cpuControl.WindowId = _winIdString;
                        }
                        else if (string.IsNullOrEmpty(cpuControl.WindowId) && !string.IsNullOrEmpty(reportedWinId))
                        {
                            _winIdString = reportedWinId;
                            cpuControl.WindowId = _winIdString;
                        }

                        cpuControl.UpdateFromMemoryBgra(dataPtr, width, height);
                        // "accepted" is counted only after the bitmap update returns without
                        // throwing.
                        NoteCanvasBlankDiagFrame("accepted");
                    }
                    else if (!(_renderControl is CpuRenderControl))
                    {
                        // 回调收到但主画面控件不是CPU控件，记录一次诊断
                        NoteCanvasBlankDiagFrame("notCpu");
                        // The same warning goes to two log modules, FileAndConsole and File, for
                        // each of the first five frames.
                        if (_frameCount <= 5)
                        {
                            NLogHelper.LogWarn(LogModuleType.FileAndConsole, $"[PlayListEdit] setOnFrameReady回调: 帧#{_frameCount}, 跳过处理，_renderControl不是CpuRenderControl (类型={_renderControl?.GetType().Name})");
                            NLogHelper.LogWarn(LogModuleType.File, $"[PlayListEdit] setOnFrameReady回调: 帧#{_frameCount}, 跳过处理，_renderControl不是CpuRenderControl (类型={_renderControl?.GetType().Name})");
                        }
                    }

                    // This check is separate from the branches above. A CPU control with null data
                    // reaches only this bucket, while a GPU control with null data is counted
                    // twice, as "notCpu" and then "nullData".
                    if (dataPtr == IntPtr.Zero)
                    {
                        NoteCanvasBlankDiagFrame("nullData");
                        if (_frameCount <= 5)
                        {
                            NLogHelper.LogWarn(LogModuleType.FileAndConsole, $"[PlayListEdit] setOnFrameReady回调: 帧#{_frameCount}, 跳过处理，dataPtr为0");
                            NLogHelper.LogWarn(LogModuleType.File, $"[PlayListEdit] setOnFrameReady回调: 帧#{_frameCount}, 跳过处理，dataPtr为0");
                        }
                    }

                }, UiDispatchPriority.Normal);
            });

            // Registered after both callbacks above, so it is also part of the one-time runtime
            // setup.
            SetPreviewCallback();
        }

        /// <summary>
        /// 每秒汇总预览帧回调去向：用于对照「Qt 已发 BGRA、Canvas 仍 latest=-」是在 accept 被丢还是上屏链断了。
        /// stale=回调线程上窗口已销毁或 epoch 已过期；mismatch=CPU 绑定的 WindowId 与回调 winId 不一致；
        /// nullData=dataPtr 为 0。
        /// </summary>
        private void NoteCanvasBlankDiagFrame(string bucket)
        {
            try
            {
                // An unrecognized bucket increments nothing, but it can still trigger the
                // once-per-second flush below.
                switch (bucket)
                {
                    case "accepted":
                        Interlocked.Increment(ref _canvasBlankDiagAccepted);
                        break;
                    case "stale":
                        Interlocked.Increment(ref _canvasBlankDiagStale);
                        break;
                    case "mismatch":
                        Interlocked.Increment(ref _canvasBlankDiagMismatch);
                        break;
                    case "nullData":
                        Interlocked.Increment(ref _canvasBlankDiagNullData);
                        break;
                    case "notCpu":
                        Interlocked.Increment(ref _canvasBlankDiagNotCpu);
                        break;
                }

                // TickCount64 gives milliseconds without wrapping, so subtracting the anchor
                // always gives the elapsed time.
                var now = Environment.TickCount64;
                long anchor = Interlocked.Read(ref _canvasBlankDiagFrameWindowStartMs);
                // The first call only starts the window and returns. Its increment stays in the
                // counters and is reported in the first flush.
                if (anchor == 0)
                {
                    Interlocked.CompareExchange(ref _canvasBlankDiagFrameWindowStartMs, now, 0);
                    return;
                }
                // Example: with the anchor at 5000 ms, a call at 5600 returns here, and a call at
                // 6010 goes on to flush.
                if (now - anchor < 1000)
                {
                    return;
                }

                // The compare-exchange lets only one thread win each window. A losing thread
                // returns, and its increments are left for the winner's exchange or the next
                // window.
                if (Interlocked.CompareExchange(ref _canvasBlankDiagFrameWindowStartMs, now, anchor) != anchor)
                {
                    return;
                }

                // Each exchange reads a counter and resets it. An increment that lands between two
                // exchanges falls into the next window instead of being lost.
                int acc = Interlocked.Exchange(ref _canvasBlankDiagAccepted, 0);
                int sta = Interlocked.Exchange(ref _canvasBlankDiagStale, 0);
                int mis = Interlocked.Exchange(ref _canvasBlankDiagMismatch, 0);
                int nul = Interlocked.Exchange(ref _canvasBlankDiagNullData, 0);
                int noc = Interlocked.Exchange(ref _canvasBlankDiagNotCpu, 0);
                // A window with no recorded frames writes no log line.
                if (acc + sta + mis + nul + noc == 0)
                {
                    return;
                }

                // Along with the counts, the line shows surface state, mode, control type and the
                // playlist Uuid, with "-" when any part of that chain is null.
                CanvasBlankDiagLog.Info(
                    LogModuleType.File,
                    $"frameReady.1s accepted={acc} stale={sta} mismatch={mis} nullData={nul} notCpu={noc} " +
                    $"active={_previewSurfaceActive} useGpu={_useGpuMode} ctrl={_renderControl?.GetType().Name ?? "null"} " +
                    $"playList={pLEditVM?.PlayListModel?.Uuid ?? "-"}");
            }
            catch { }
        }

        /// <summary>
        /// Static, because it only forwards font data. Each entry from the default font list is
        /// registered; an empty list registers nothing.
        /// </summary>
        static void SetFonts()
        {
            // 获取都有什么字体格式
            List<TerminalFontInfo> fonts = CustomFontManager.GetDefaultFontInfoList();
            foreach (var item in fonts)
            {
                // Each font is passed as its file path together with its family name.
                RtPreviewDll.AddSystemFont(item.FontPath, item.FontFamilyName);
            }
        }

        /// <summary>
        /// 自定义界面文本转换
        /// </summary>
        /// <returns></returns>
        private String GetQtErrorString()
        {
            // The empty string is the result when anything below throws, and GetHwnd treats that
            // as "no update".
            String errorStr = "";
            try
            {
                // Besides error texts, the dictionary carries localized labels for the delete,
                // layer-order and AI buttons drawn by the preview, each under its
                // PreviewLanguageKey.
                QtStringDictionary dictionary = new QtStringDictionary();
                dictionary.Info = new List<InfoItem>() {
                    new InfoItem(){
                        Key = PreviewLanguageKey.FILE_NOT_FOUND,
                        ErrorDescription = ResourceDictionaryManager.GetResource("PublishCheck_Canvas_MediaNotExsit")
                    },
                    new InfoItem(){
                        Key = PreviewLanguageKey.MEDIA_NOT_FOUND,
                        ErrorDescription = ResourceDictionaryManager.GetResource("Program_EditTip1")
                    },
                    new InfoItem(){
                        Key = PreviewLanguageKey.PUBLISH_CENTER,
                        ErrorDescription = ResourceDictionaryManager.GetResource("TaskCenter_WindowTitle")
                    },
                    new InfoItem(){
                        Key = PreviewLanguageKey.DELETE_BUTTON_TEXT,
                        ErrorDescription = ResourceDictionaryManager.GetResource("Default_Delete")
                    },
                    new InfoItem(){
                        Key = PreviewLanguageKey.UP_BUTTON_TEXT,
                        ErrorDescription = ResourceDictionaryManager.GetResource("PlayList_Edit_zUp")
                    },
                    new InfoItem(){
                        Key = PreviewLanguageKey.DOWN_BUTTON_TEXT,
                        ErrorDescription = ResourceDictionaryManager.GetResource("PlayList_Edit_zDown")
                    },
                    new InfoItem(){
                        Key = PreviewLanguageKey.TOP_BUTTON_TEXT,
                        ErrorDescription = ResourceDictionaryManager.GetResource("PlayList_Edit_zTop")
                    },
                    new InfoItem(){
                        Key = PreviewLanguageKey.BOTTOM_BUTTON_TEXT,
                        ErrorDescription = ResourceDictionaryManager.GetResource("PlayList_Edit_zBottom")
                    },
                    new InfoItem(){
                        Key = PreviewLanguageKey.AI_EDIT_MEDIA,
                        ErrorDescription = ResourceDictionaryManager.GetResource("AI_EDIT_BTN")
                    },
                    new InfoItem(){
                        Key = PreviewLanguageKey.AI_CREATE_MEDIA,
                        ErrorDescription = ResourceDictionaryManager.GetResource("AI_CREATE_BTN")
                    }
                };
                // Newtonsoft serializes the whole QtStringDictionary to JSON, and that JSON string
                // is what GetHwnd passes to UpdateErrorString.
                errorStr = Newtonsoft.Json.JsonConvert.SerializeObject(dictionary);
            }
            catch (Exception ex)
            {
                // A failure is logged under the Tip module, and the method still returns the empty
                // string.
                NLogHelper.LogError(LogModuleType.Tip, "Qt字段转化执行失败-捕获异常", ex);
            }
            return errorStr;
        }
    }
}
