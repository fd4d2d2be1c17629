/*
 * Manages the native preview for the PlayListEdit control. It covers first-time setup or a canvas
 * resize, pausing when the main window is minimized, resuming when the window is reactivated, and
 * dropping to CPU rendering after render failures. Minimize and restore each run a delayed task
 * whose CancellationTokenSource lives in a field. Each scheduler cancels pending tokens, so only
 * the latest window transition acts, and the delayed work checks its token and state again once it
 * reaches the dispatcher. Shared flags such as _previewMinimizedUtc, _previewPausedForMinimize,
 * _forceCpuForCurrentResume, _useGpuMode and _blockGpuRestoreAfterUceerr carry decisions between
 * these calls. GPU restoration after display topology changes passes a chain of gates, and
 * failures along these paths end in SwitchPreviewToCpuForCurrentResume.
 */
using AngleSharp.Common;
using AngleSharp.Dom;
using Config;
using Brireria.Base.Log;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.View.BottomTab;
using Brireria.UI.Program.ViewModel;
using Brireria.UI.Program.ViewModel.BottomTab;
using Brireria.UI.Program.qt;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Program.View
{
    /// <summary>
    /// PlayListEdit.xaml 的交互逻辑
    /// </summary>
    public partial class PlayListEdit : LifecycleUserControl
    {
        /// <summary>
        /// 同步左侧列表和右侧的预览选择
        /// </summary>
        /// <param name="data"></param>
        private void OnSelectWidgetChanged(Brireria.Core.Program.Model.Data.WidgetData data)
        {
            // Null data, such as a cleared selection, leaves the list's scroll position unchanged.
            if (this.listView != null && data != null) 
            {
                this.listView.ScrollIntoView(data);
            }
        }

        private void InitQt()
        {
            // Records which path ran, for the end log; it stays "playListNull" only on the early
            // return.
            string branch = "playListNull";
            // Captured on entry because isInit is set true near the end, so the logs report the
            // state the call started from.
            bool firstInit = !isInit;
            NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                $"[PerfTiming] PlayListEdit InitQt begin firstInit={firstInit}");
            // Without a playlist model there is no size or program type to apply. isInit stays
            // false, so the next call still takes the first-init path.
            if (pLEditVM.PlayListModel == null)
            {
                NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                    $"[PerfTiming] PlayListEdit InitQt end branch={branch} firstInit={firstInit}");
                return;
            }

            // The bottom tabs' drag handler makes dragged items for this program's type (JT text
            // carries its audio attributes); its size comes from the tab lists.
            if (TryFindResource("WidgetDragHandler") is TabItemDragHandler widgetDragHandler)
            {
                widgetDragHandler.ProgramType = pLEditVM.ProgramType;
            }
            // The text list offers only the text kinds this program takes.
            if (TryFindResource("TextListViewModel") is TextWidgetListControlViewModel textList)
            {
                textList.ProgramType = pLEditVM.ProgramType;
                textList.IsSuperWideProgram = pLEditVM.IsSuperWideProgram;
            }
            // The widget list offers only the widgets this program type can make.
            if (TryFindResource("WidgetListViewModel") is WidgetListControlViewModel widgetList)
            {
                widgetList.ProgramType = pLEditVM.ProgramType;
            }
            // Recomputed on every call, both first init and resize, before any native window or
            // canvas work.
            dpiScale = GetDpiScale();
            // The first successful call obtains the native window through GetHwnd. Later calls
            // only push the model's new width and height to the existing winId.
            if (!isInit)
            {
                branch = "firstInit_GetHwnd";
                GetHwnd(pLEditVM.PlayListModel);
            }
            else
            {
                branch = "resizeUpdate";
                if (pLEditVM.PlayListModel != null)
                {
                    NLogHelper.LogInfo(LogModuleType.ServiceLogger, $"InitQt winId:{winId} update canvas size:{pLEditVM.PlayListModel.Width}x{pLEditVM.PlayListModel.Height}");
                    // Width and height go through two separate native calls, each converted to
                    // float.
                    RtPreviewDll.SetCanvasWidth(winId, (float)pLEditVM.PlayListModel.Width);
                    RtPreviewDll.SetCanvasHeight(winId, (float)pLEditVM.PlayListModel.Height);
                    try
                    {
                        NLogHelper.LogDebug(LogModuleType.SolutionDiagnosis,
                            $"[ImageEditDiag] InitQt resizeUpdate begin tid={Environment.CurrentManagedThreadId} ui={this.Dispatcher.CheckAccess()} prog={pLEditVM.PlayListModel.Uuid}");
                        // Only the content of the currently selected tab is asked to update its
                        // program size here.
                        var selectedContent = playTabControl.SelectedContent;
                        if (selectedContent is TabWidgetListControl tabControl)
                        {
                            tabControl.UpdateProgramSize();
                        }
                        else if (selectedContent is DocumentWidgetListControl documentControl)
                        {
                            documentControl.UpdateProgramSize();
                        }
                        NLogHelper.LogDebug(LogModuleType.SolutionDiagnosis,
                            "[ImageEditDiag] InitQt resizeUpdate ok content=" + (selectedContent?.GetType().Name ?? "null"));
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogError(LogModuleType.SolutionDiagnosis,
                            "[ImageEditDiag] InitQt resizeUpdate failed", ex);
                        // Rethrown after logging, so the caller sees the failure and the HTML
                        // editor host, watermark refresh and remote-session check below are
                        // skipped for this call.
                        throw;
                    }
                }
            }

            // Reached only when setup did not throw, so a failed resize never runs the steps that
            // follow.
            isInit = true;
            EnsureHtmlEditorHost();
            NLogHelper.LogDebug(LogModuleType.SolutionDiagnosis, "【AI水印】预览初始化完成，首次刷新水印状态");
            RefreshAiWatermark();
            // Queued rather than called inline, so the remote-session check runs after the current
            // dispatcher work has finished.
            Dispatcher.BeginInvoke(() =>
            {
                TryHandleRemoteSessionChangeIfNeeded("InitQt");
            }, System.Windows.Threading.DispatcherPriority.Normal);
            NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                $"[PerfTiming] PlayListEdit InitQt end branch={branch} firstInit={firstInit}");
        }
        /// <summary>
        /// 显示区发现渲染线程失败后的集中恢复入口。
        /// 只切换当前显示区，不影响 MainWindow 及其他多窗口。
        /// </summary>
        private void OnUceRenderFailureDetected(object sender, global::Base.MessageCenter.MessageEventArgs e)
        {
            // 兼容两种 payload：新式 UceRenderFailurePayload，
            // 旧式 int（仅猝发次数，向后兼容旧调用方）。
            var payload = e.Data as UceRenderFailurePayload;
            // Falls back to -1 when Data is neither payload type. For example, e.Data = 3 gives
            // burst 3, hr 0 and err "unknown".
            int burst = payload != null ? payload.BurstCount : (e.Data is int b ? b : -1);
            int hr = payload?.HResult ?? 0;
            string err = payload?.ErrorName ?? "unknown";

            // Set before the isInit check, so even a skipped recovery blocks later GPU restores in
            // TryRestoreGpuAfterForegroundStable.
            _blockGpuRestoreAfterUceerr = true;
            // A legacy int payload carries no such flag and yields false.
            _renderThreadFailureDetected = payload?.IsRenderThreadFailure ?? false;
            NLogHelper.LogWarn(LogModuleType.ServiceLogger,
                $"[UceRecover] received burst={burst} hResult=0x{hr:X8} error={err} renderThreadFailure={_renderThreadFailureDetected} isInit={isInit} winId={_winIdString ?? ""} useGpu={_useGpuMode}");

            // There is no native preview to tear down yet, so only the GPU-restore block set above
            // takes effect.
            if (!isInit || winId == IntPtr.Zero)
            {
                NLogHelper.LogInfo(LogModuleType.ServiceLogger, $"[UceRecover] skip isInit={isInit} winId={winId}");
                return;
            }

            // Pending restore and minimize-pause tasks are cancelled so a delayed task cannot
            // resume or pause a surface that is being torn down.
            CancelPendingWindowRestore();
            CancelPendingMinimizePause();

            // Used only for the end log: "cpu" on success, "failed" if either step threw. The
            // exception is logged, not rethrown.
            string action = "skip";
            try
            {
                // Step 1: 清空输出窗口,避免 non-blocking D3D11ShmSurface::Present
                // 用已失效的 HWND/共享句柄反复触发 WGC UCEERR 级联。
                TeardownPreviewSurface($"uceRecover:burst{burst}");

                // Step 2: 锁定 CPU 模式(不再尝试 GPU 重建)。
                SwitchPreviewToCpuForCurrentResume($"uceRecover:burst{burst}");
                action = "cpu";
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ServiceLogger,
                    $"[UceRecover] exception burst={burst} hResult=0x{hr:X8} error={err}", ex);
                action = "failed";
            }

            NLogHelper.LogWarn(LogModuleType.ServiceLogger,
                $"[UceRecover] end burst={burst} hResult=0x{hr:X8} error={err} renderThreadFailure={_renderThreadFailureDetected} outcome={action} useGpu={_useGpuMode} ctrl={_renderControl?.GetType().Name ?? "null"}");
        }

        private void PausePreviewForMainWindowMinimized()
        {
            // Nothing is paused before the preview exists.
            if (!isInit || winId == IntPtr.Zero)
            {
                return;
            }

            // Keeps the earliest minimize time across repeated calls, so the background duration
            // is measured from the first minimize.
            if (_previewMinimizedUtc == null)
            {
                _previewMinimizedUtc = DateTime.UtcNow;
            }

            // Cancelling both means a pending restore cannot undo this pause, and a repeated
            // minimize restarts the delay from zero.
            CancelPendingWindowRestore();
            CancelPendingMinimizePause();
            _windowMinimizePauseCts = new CancellationTokenSource();
            var token = _windowMinimizePauseCts.Token;
            // Fire-and-forget; the async method catches its own exceptions.
            _ = PausePreviewForMainWindowMinimizedAsync(token);
        }

        private async Task PausePreviewForMainWindowMinimizedAsync(CancellationToken token)
        {
            try
            {
                // The delay runs off the UI thread. Cancellation throws
                // OperationCanceledException, caught below; otherwise the pause is marshalled back
                // at Background priority.
                await Task.Delay(MinimizePauseDelayMs, token).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(
                    () => ApplyPreviewPauseForMainWindowMinimized(token),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
                // 用户很快回到应用，跳过最小化暂停。
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ServiceLogger, "[PlayListEdit] 延迟暂停预览异常", ex);
            }
        }

        private void ApplyPreviewPauseForMainWindowMinimized(CancellationToken token)
        {
            // Rechecked because cancellation can land after the delay but before the dispatcher
            // runs this. A null timestamp means a restore has already cleared the minimized state.
            if (token.IsCancellationRequested || _previewMinimizedUtc == null || !isInit || winId == IntPtr.Zero)
            {
                return;
            }

            try
            {
                // The native preview is paused first, then the local render control matching its
                // type. The flag below is still set when neither control type matches.
                RtPreviewDll.PausePreviewForce(winId, true);
                if (_renderControl is GpuRenderControlV2 gpuCtrlMin)
                {
                    gpuCtrlMin.PauseRendering();
                }
                else if (_renderControl is CpuRenderControl cpuCtrlMin)
                {
                    cpuCtrlMin.StopRendering();
                }
                // Set only if nothing threw. RestorePreviewAfterMainWindowActivated uses it to
                // choose between a quick reactivation and a full resume.
                _previewPausedForMinimize = true;
                NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                    $"[RenderDiag] preview.pause.minimized useGpu={_useGpuMode} ctrl={_renderControl?.GetType().Name ?? "null"}");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ServiceLogger, "[PlayListEdit] 最小化暂停预览异常", ex);
            }
        }

        private void SchedulePreviewRestoreAfterMainWindowActivated()
        {
            // Cancels a pause still waiting out its delay, so a quick minimize-and-restore never
            // pauses the preview.
            CancelPendingMinimizePause();
            // No minimize recorded means there is nothing to restore.
            if (_previewMinimizedUtc == null)
            {
                return;
            }

            CancelPendingWindowRestore();
            _windowRestoreCts = new CancellationTokenSource();
            var token = _windowRestoreCts.Token;
            _ = RestorePreviewAfterMainWindowActivatedAsync(token);
        }

        private async Task RestorePreviewAfterMainWindowActivatedAsync(CancellationToken token)
        {
            try
            {
                // The restore runs at Loaded priority once the delay has passed without
                // cancellation.
                await Task.Delay(BackgroundRestoreDelayMs, token).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(
                    () => RestorePreviewAfterMainWindowActivated(token),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (OperationCanceledException)
            {
                // 用户在恢复间隔内立即切回，避免旧任务覆盖当前状态。
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ServiceLogger, "[PlayListEdit] 恢复预览异常", ex);
            }
        }

        private void RestorePreviewAfterMainWindowActivated(CancellationToken token)
        {
            // Checked again because a newer minimize or restore may have cancelled this one while
            // it waited in the dispatcher queue.
            if (token.IsCancellationRequested)
            {
                return;
            }

            // The timestamp is cleared so a later restore does not measure from a stale start
            // time.
            if (!isInit || winId == IntPtr.Zero || string.IsNullOrEmpty(_winIdString))
            {
                _previewMinimizedUtc = null;
                return;
            }

            // The ?? fallback gives a zero duration. Example: minimized at T and restored at T+45s
            // gives 45s, which takes the CPU branch below.
            var backgroundDuration = DateTime.UtcNow - (_previewMinimizedUtc ?? DateTime.UtcNow);
            _previewMinimizedUtc = null;

            // The delayed pause never ran, so the surface only needs reactivating, not a render
            // resume.
            if (!_previewPausedForMinimize)
            {
                ReactivatePreviewSurface("mainWindowRestore.quickNoPause");
                NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                    $"[RenderDiag] preview.resume.quickNoPause durationMs={backgroundDuration.TotalMilliseconds:0}");
                return;
            }

            // Cleared before branching so no exit path below leaves it set.
            _previewPausedForMinimize = false;

            // 长时间后台后，优先使用 CPU 恢复，避免 GPU/WDDM 状态在恢复时触发 UCEERR。
            if (backgroundDuration >= TimeSpan.FromSeconds(30))
            {
                SwitchPreviewToCpuForCurrentResume($"longBackground:{backgroundDuration.TotalSeconds:0.0}s");
                return;
            }

            // Once the CPU fuse is set, every later resume stays on CPU until
            // TryRestoreGpuAfterForegroundStable clears it.
            if (_forceCpuForCurrentResume)
            {
                SwitchPreviewToCpuForCurrentResume("cpuFuse");
                return;
            }

            try
            {
                if (_renderControl is GpuRenderControlV2 gpuCtrl)
                {
                    // On a failed GPU resume the native preview is left paused here; the CPU
                    // switch unpauses it after rebuilding.
                    if (!gpuCtrl.ResumeRendering())
                    {
                        SwitchPreviewToCpuForCurrentResume("gpuResumeFailed");
                        return;
                    }
                    // The native preview is unpaused only after the GPU control resumed; then
                    // sizes are adjusted and the surface reactivated.
                    RtPreviewDll.PausePreviewForce(winId, false);
                    AdjustWH();
                    ReactivatePreviewSurface("mainWindowRestore.gpuResume");
                    NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                        $"[RenderDiag] preview.resume.gpu durationMs={backgroundDuration.TotalMilliseconds:0}");
                    return;
                }

                if (_renderControl is CpuRenderControl cpuCtrl)
                {
                    cpuCtrl.StartRendering();
                    // The CPU render size is synced to the current layout before the native
                    // preview is unpaused.
                    _gpuPreviewSessionV2.SyncRenderSizeForCpuMode(_winIdString, cpuCtrl, ResolvePreviewLayoutWidth(), ResolvePreviewLayoutHeight());
                    RtPreviewDll.PausePreviewForce(winId, false);
                    ReactivatePreviewSurface("mainWindowRestore.cpuResume");
                    NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                        $"[RenderDiag] preview.resume.cpu durationMs={backgroundDuration.TotalMilliseconds:0}");
                    return;
                }

                // There is no render control. With a topology recovery pending, the gated GPU
                // restore is tried first. If it left no active surface and is not in GPU mode, the
                // preview is recreated directly.
                if (_displayTopologyRecoveryPending)
                {
                    TryRestoreGpuAfterForegroundStable("mainWindowRestore");
                    if (!_previewSurfaceActive && !_useGpuMode)
                    {
                        RestoreGpuPreviewAfterTabReturn();
                    }
                    return;
                }

                // 无控件：尝试重新创建 GPU
                RestoreGpuPreviewAfterTabReturn();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ServiceLogger, "[PlayListEdit] 恢复预览处理异常，降级CPU", ex);
                // Any exception in the resume paths ends in the CPU fallback instead of leaving
                // the preview paused.
                SwitchPreviewToCpuForCurrentResume("resumeException");
            }
        }

        private void SwitchPreviewToCpuForCurrentResume(string reason)
        {
            // The flags are set even when the rebuild is skipped below, so the next resume goes
            // straight to CPU.
            _forceCpuForCurrentResume = true;
            _previewPausedForMinimize = false;
            _useGpuMode = false;
            if (!isInit || winId == IntPtr.Zero || string.IsNullOrEmpty(_winIdString))
            {
                NLogHelper.LogWarn(LogModuleType.SolutionDiagnosis,
                    $"[RenderDiag] preview.resume.cpuFallback.skip reason={reason} isInit={isInit} winId={winId}");
                return;
            }

            // If the rebuild fails, the native preview stays paused and the surface is not
            // reactivated.
            if (!TryRebuildRenderControlForCurrentMode($"cpuFallback:{reason}", false))
            {
                return;
            }

            RtPreviewDll.PausePreviewForce(winId, false);
            ReactivatePreviewSurface($"cpuFallback:{reason}");
            NLogHelper.LogWarn(LogModuleType.SolutionDiagnosis,
                $"[RenderDiag] preview.resume.cpuFallback reason={reason} mode=cpu");
        }

        private void CancelPendingWindowRestore()
        {
            if (_windowRestoreCts == null)
            {
                return;
            }

            // The source is cancelled, disposed and nulled; the running task already holds its
            // token, which then reports cancellation, and the next schedule creates a fresh
            // source.
            _windowRestoreCts.Cancel();
            _windowRestoreCts.Dispose();
            _windowRestoreCts = null;
        }

        private void CancelPendingMinimizePause()
        {
            if (_windowMinimizePauseCts == null)
            {
                return;
            }

            // Same cancel, dispose and null sequence as for the restore source, so at most one
            // minimize pause is pending.
            _windowMinimizePauseCts.Cancel();
            _windowMinimizePauseCts.Dispose();
            _windowMinimizePauseCts = null;
        }

        private void TryRestoreGpuAfterForegroundStable(string trigger)
        {
            // Each guard below returns early and logs its reason, so a skipped restore leaves
            // recovery pending for a later trigger.
            if (!_displayTopologyRecoveryPending)
            {
                return;
            }

            // Epoch and source are read once so the stale check and every log line use the same
            // values.
            int restoreEpoch = _pendingForegroundRestoreEpoch;
            string source = _pendingForegroundRestoreSource;
            if (_blockGpuRestoreAfterUceerr)
            {
                NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                    $"[RenderDiag] foreground.gpuRestore.skip trigger={trigger} source={source} reason=uceerrBlocked");
                return;
            }
            if (!_displayTopologyStableObserved)
            {
                NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                    $"[RenderDiag] foreground.gpuRestore.skip trigger={trigger} source={source} reason=awaitTopologyStable");
                return;
            }
            if (RenderControlBase.IsRemoteSession)
            {
                NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                    $"[RenderDiag] foreground.gpuRestore.skip trigger={trigger} source={source} reason=remoteSession");
                return;
            }
            if (!isInit || winId == IntPtr.Zero || string.IsNullOrEmpty(_winIdString) || pLEditVM?.PlayListModel == null)
            {
                NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                    $"[RenderDiag] foreground.gpuRestore.skip trigger={trigger} source={source} isInit={isInit} winId={winId}");
                return;
            }
            // A newer topology change has superseded the epoch this restore was scheduled for.
            if (!_displayTopologyEpochTracker.IsGpuRestoreEpochCurrent(restoreEpoch))
            {
                NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                    $"[RenderDiag] foreground.gpuRestore.skip trigger={trigger} source={source} reason=staleEpoch restoreEpoch={restoreEpoch} currentEpoch={_displayTopologyEpochTracker.CurrentEpoch}");
                return;
            }
            // The quiet period must have fully passed since the last topology transition; a
            // transition more recent than that period skips this attempt.
            if (DateTime.UtcNow - _lastDisplayTopologyTransitionUtc < DisplayTopologyForegroundRestoreQuietPeriod)
            {
                NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                    $"[RenderDiag] foreground.gpuRestore.skip trigger={trigger} source={source} reason=quietPeriod restoreEpoch={restoreEpoch}");
                return;
            }

            var mainWindow = System.Windows.Application.Current?.MainWindow;
            // GPU recreation is attempted only while the main window is visible, not minimized and
            // active.
            if (mainWindow == null || !mainWindow.IsVisible || mainWindow.WindowState == WindowState.Minimized || !mainWindow.IsActive)
            {
                NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                    $"[RenderDiag] foreground.gpuRestore.skip trigger={trigger} source={source} reason=mainWindowNotInteractive");
                return;
            }

            NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                $"[RenderDiag] foreground.gpuRestore.attempt trigger={trigger} source={source} restoreEpoch={restoreEpoch} currentEpoch={_displayTopologyEpochTracker.CurrentEpoch}");

            string outcome = "skip";
            try
            {
                // The CPU fuse is cleared and GPU mode requested before recreating. Layout and
                // window size are refreshed first so the new surface gets the current dimensions.
                _forceCpuForCurrentResume = false;
                _useGpuMode = true;
                RenderContainer.UpdateLayout();
                UpdateWindowSize();
                RestoreGpuPreviewAfterTabReturn();

                // Success is judged from the resulting state, since the recreation can end in CPU
                // mode.
                bool restoredGpu = _useGpuMode && _renderControl is GpuRenderControlV2;
                outcome = restoredGpu ? "gpu" : "cpu";
                // Recovery stays pending when the preview fell back to CPU, so a later trigger can
                // retry.
                _displayTopologyRecoveryPending = !restoredGpu;
                if (restoredGpu)
                {
                    // After a GPU success, the next restore must wait for a fresh stability
                    // signal.
                    _displayTopologyStableObserved = false;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ServiceLogger,
                    "[RenderDiag] foreground.gpuRestore exception trigger=" + trigger + " source=" + source, ex);
                // The CPU fallback is guarded too; if it throws, only "failed" is recorded and
                // nothing propagates.
                try
                {
                    SwitchPreviewToCpuForCurrentResume($"foregroundRestoreException:{trigger}");
                    outcome = "cpuFallback";
                }
                catch
                {
                    outcome = "failed";
                }
            }

            NLogHelper.LogInfo(LogModuleType.SolutionDiagnosis,
                $"[RenderDiag] foreground.gpuRestore.end trigger={trigger} source={source} outcome={outcome} useGpu={_useGpuMode} ctrl={_renderControl?.GetType().Name ?? "null"}");
        }
    }
}
