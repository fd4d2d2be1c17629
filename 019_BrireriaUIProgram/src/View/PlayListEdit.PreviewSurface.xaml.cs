/*
 * Manages the playlist editor's preview render surface across its lifecycle. Leaving the page or
 * tab tears the surface down, and returning rebuilds the render control, reattaches the native
 * preview window and unpauses it. Native preview callbacks that arrive while the surface is
 * inactive are either recovered or logged as stale, and container size and scale changes are
 * pushed to the native window. The shared state is isInit, winId, _winIdString, _renderControl,
 * _previewSurfaceActive, _previewTeardownEpoch and two stale-log counters. Teardown clears the
 * active flag and bumps the epoch; ReactivatePreviewSurface sets the flag again once a window and
 * an attached control both exist.
 */
using Brireria.Base.Log;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.qt;
using System;
using System.Drawing;
using System.Windows;

namespace Brireria.UI.Program.View
{
    /// <summary>
    /// 播放列表编辑
    /// </summary>
    public partial class PlayListEdit : LifecycleUserControl
    {
        /// <summary>
        /// Returns true only after reactivating the surface. The callback must be "windowCreated",
        /// or "frameReady" while the current control is a CpuRenderControl. The window must be
        /// initialized, the callback id must match, and the control must still be the container's
        /// child. On false the caller gets no side effects.
        /// </summary>
        private bool TryRecoverPreviewSurfaceFromCallback(string callbackName, string callbackWinId)
        {
            // For example, "frameReady" with a GpuRenderControlV2 attached returns false here, so
            // only a window-created callback can recover a GPU surface.
            if (callbackName != "windowCreated" && !(callbackName == "frameReady" && _renderControl is CpuRenderControl))
            {
                return false;
            }
            if (!isInit || winId == IntPtr.Zero || string.IsNullOrEmpty(_winIdString))
            {
                return false;
            }
            // A null or empty callback id counts as a match. Only a non-empty id that differs
            // ordinally from the current window id rejects the callback.
            if (!string.IsNullOrEmpty(callbackWinId) &&
                !string.Equals(callbackWinId, _winIdString, StringComparison.Ordinal))
            {
                return false;
            }
            // After teardown the container child is null, so callbacks arriving before a control
            // is reattached cannot reactivate the surface.
            if (RenderContainer == null || _renderControl == null || RenderContainer.Child != _renderControl)
            {
                return false;
            }
            // These guards are the same ones ReactivatePreviewSurface checks, so this call always
            // sets the active flag and resets both stale counters.
            ReactivatePreviewSurface($"callback:{callbackName}");
            NLogHelper.LogInfo(LogModuleType.Program, $"[RenderDiag] preview.callback.recovered name={callbackName} callbackWinId={callbackWinId ?? ""} winId={_winIdString} epoch={_previewTeardownEpoch}");
            return true;
        }

        /// <summary>
        /// Keeps a separate count for each callback kind and logs only the first five of each. Any
        /// name other than "windowCreated" is counted as a frame-ready callback.
        /// </summary>
        private void LogStalePreviewCallback(string callbackName, string callbackWinId)
        {
            int count;
            if (callbackName == "windowCreated")
            {
                _staleWindowCreatedLogCount++;
                count = _staleWindowCreatedLogCount;
            }
            else
            {
                _staleFrameReadyLogCount++;
                count = _staleFrameReadyLogCount;
            }

            // The counter keeps growing past the limit. For example, the sixth stale
            // "windowCreated" gives count 6 and returns silently. Both counters reset on
            // reactivation and on teardown, so each inactive period can log up to five of each
            // kind again.
            if (count > 5)
            {
                return;
            }

            var msg =
                $"[RenderDiag] preview.callback.stale name={callbackName} count={count} " +
                $"active={_previewSurfaceActive} isInit={isInit} winId={_winIdString ?? ""} callbackWinId={callbackWinId ?? ""} epoch={_previewTeardownEpoch}";
            // The same message goes to both the program log and the error log.
            NLogHelper.LogWarn(LogModuleType.Program, msg);
            NLogHelper.LogError(LogModuleType.Error, msg);
        }

        /// <summary>
        /// Marks the surface active only when the native window is initialized and the current
        /// render control is attached to the container. Otherwise it logs at debug level and leaves
        /// _previewSurfaceActive unchanged.
        /// </summary>
        private void ReactivatePreviewSurface(string reason)
        {
            if (!isInit || winId == IntPtr.Zero || string.IsNullOrEmpty(_winIdString))
            {
                NLogHelper.LogDebug(LogModuleType.Program,
                    $"[RenderDiag] preview.surface.reactivate.skip reason={reason} isInit={isInit} winId={winId}");
                return;
            }
            if (RenderContainer == null || _renderControl == null || RenderContainer.Child != _renderControl)
            {
                NLogHelper.LogDebug(LogModuleType.Program,
                    $"[RenderDiag] preview.surface.reactivate.skip reason={reason} renderControlNull={_renderControl == null} childAttached={RenderContainer?.Child == _renderControl}");
                return;
            }

            // Resetting the counters here lets a later inactive period report its first five stale
            // callbacks again.
            _previewSurfaceActive = true;
            _staleWindowCreatedLogCount = 0;
            _staleFrameReadyLogCount = 0;
            NLogHelper.LogInfo(LogModuleType.Program,
                $"[RenderDiag] preview.surface.reactivate reason={reason} winId={_winIdString} epoch={_previewTeardownEpoch}");
        }

        /// <summary>
        /// 拆除预览表面但保留 Qt 窗口（同 destroyQtWindow: false）
        /// </summary>
        private void TeardownPreviewSurface(string reason) => TeardownPreviewSurface(reason, destroyQtWindow: false);

        /// <summary>
        /// Order matters here. Pending restore and minimize-pause work is cancelled first. The
        /// native preview is force-paused, the GPU control stops rendering, and the control is
        /// removed from the container and disposed. Only then is the native window detached, and
        /// destroyed if requested. Each native call has its own try/catch, so one failure is logged
        /// and the remaining steps still run.
        /// </summary>
        private void TeardownPreviewSurface(string reason, bool destroyQtWindow)
        {
            // Skips only when all four values show there is nothing left. For example, isInit true
            // with a zero winId still runs the teardown and disposes any control.
            if (!_previewSurfaceActive && !isInit && winId == IntPtr.Zero && _renderControl == null)
            {
                NLogHelper.LogInfo(LogModuleType.Program,
                    $"[RenderDiag] preview.teardown.skip reason={reason} destroyQt={destroyQtWindow}");
                return;
            }

            // The epoch increases once per real teardown and appears in the recovery and
            // stale-callback logs, so they can be matched to the teardown they follow.
            _previewTeardownEpoch++;
            _previewSurfaceActive = false;
            _staleWindowCreatedLogCount = 0;
            _staleFrameReadyLogCount = 0;
            // The handle is copied before it may be zeroed below, so pause, detach and destroy all
            // use the same window.
            var wordId = winId;
            var winIdText = _winIdString ?? string.Empty;
            CancelPendingWindowRestore();
            CancelPendingMinimizePause();

            // A result stays -1 in the log when the handle was zero or the native call threw.
            int pauseResult = -1;
            int detachResult = -1;
            int destroyResult = -1;
            if (wordId != IntPtr.Zero)
            {
                try
                {
                    pauseResult = RtPreviewDll.PausePreviewForce(wordId, true);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Temp, $"[RenderDiag] preview.teardown.pause fail reason={reason}", ex);
                }
            }

            if (_renderControl is GpuRenderControlV2 gpuControl)
            {
                gpuControl.PauseRendering();
                // Unsubscribing before disposal keeps the disposed control from raising
                // OnGpuInitializationFailed on this page.
                gpuControl.GpuInitializationFailed -= OnGpuInitializationFailed;
            }

            // Clearing the child and nulling the field makes
            // NeedsRenderControlRebuildForCurrentMode return true on the next restore, which
            // forces a fresh control.
            RenderContainer.Child = null;
            _renderControl?.Dispose();
            _renderControl = null;

            if (wordId != IntPtr.Zero)
            {
                try
                {
                    detachResult = RtPreviewDll.DetachWindow(wordId);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Temp, $"[RenderDiag] preview.teardown.detach fail reason={reason}", ex);
                }

                // The window is destroyed only on request. Tab leave and page navigation pass
                // false, so the handle survives and a later restore can call AttachWindow on it.
                if (destroyQtWindow)
                {
                    try
                    {
                        destroyResult = RtPreviewDll.DestroyWindow(wordId);
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogError(LogModuleType.Temp, $"[RenderDiag] preview.teardown.destroy fail reason={reason}", ex);
                    }
                }
            }

            // Clearing these makes every restore and rebuild path skip until a new native window
            // is created, because they all require isInit and a non-empty id.
            if (destroyQtWindow)
            {
                winId = IntPtr.Zero;
                _winIdString = null;
                isInit = false;
            }

            // The summary goes to both the program log and the error log. The canvas diagnostic
            // log also gets the playlist uuid and size, or "-" when no playlist is loaded.
            var recoveryMsg =
                $"[RenderDiag] preview.teardown reason={reason} destroyQt={destroyQtWindow} epoch={_previewTeardownEpoch} " +
                $"winId={winIdText} pause={pauseResult} detach={detachResult} destroy={destroyResult}";
            NLogHelper.LogInfo(LogModuleType.Program, recoveryMsg);
            NLogHelper.LogError(LogModuleType.Error, recoveryMsg);
            CanvasBlankDiagLog.Info(LogModuleType.Program,
                $"teardown reason={reason} destroyQt={destroyQtWindow} epoch={_previewTeardownEpoch} " +
                $"winId={winIdText} playList={pLEditVM?.PlayListModel?.Uuid ?? "-"} " +
                $"{(pLEditVM?.PlayListModel != null ? $"{pLEditVM.PlayListModel.Width}x{pLEditVM.PlayListModel.Height}" : "-")}");
        }

        /// <summary>
        /// 页签离场：拆除预览表面，保留 Qt 窗口。
        /// </summary>
        private void ReleaseGpuPreviewSurfaceForTabLeave()
        {
            // Keeps the Qt window, so returning to the tab can reattach the same winId instead of
            // creating a new window.
            TeardownPreviewSurface("tabLeave", destroyQtWindow: false);
        }

        /// <summary>
        /// 页面回归时恢复预览：
        ///  - 若初始化未完成（winId / _winIdString 为空或无播放列表），跳过
        ///  - 必要时重建并挂载渲染控件，重新附加窗口并取消暂停
        ///  - 若当前页已完成 AI 美化且无活动编辑器，重新激活该页
        /// </summary>
        private void RestorePreviewAfterPageReturn()
        {
            // Restoring needs an existing native window and a loaded playlist. A window destroyed
            // by teardown clears isInit, so this path then only logs and returns.
            if (!isInit || winId == IntPtr.Zero || string.IsNullOrEmpty(_winIdString) || pLEditVM?.PlayListModel == null)
            {
                NLogHelper.LogInfo(LogModuleType.Program,
                    $"[RenderDiag] preview.restore.pageReturn.skip isInit={isInit} winId={winId} winIdString={_winIdString ?? ""}");
                CanvasBlankDiagLog.Info(LogModuleType.Program,
                    $"restore.pageReturn.skip isInit={isInit} winIdZero={winId == IntPtr.Zero} " +
                    $"winIdStringEmpty={string.IsNullOrEmpty(_winIdString)} playListNull={pLEditVM?.PlayListModel == null}");
                return;
            }

            var playListData = pLEditVM.PlayListModel;
            NLogHelper.LogInfo(LogModuleType.Program, "[RenderDiag] preview.restore.pageReturn begin");
            CanvasBlankDiagLog.Info(LogModuleType.Program,
                $"restore.pageReturn.begin winId={_winIdString} useGpu={_useGpuMode} ctrl={_renderControl?.GetType().Name ?? "null"} " +
                $"active={_previewSurfaceActive} playList={playListData.Uuid} {playListData.Width}x{playListData.Height}");

            // The control is rebuilt before attach and unpause, so the native window is reattached
            // while a matching control is already in the container.
            EnsureRenderControlReadyForPageReturn();

            int attachR = -1;
            int unpauseR = -1;
            try
            {
                // The boolean attach result is logged as 1 or 0. If AttachWindow throws, unpause
                // is never called and both values stay -1.
                attachR = RtPreviewDll.AttachWindow(winId) ? 1 : 0;
                unpauseR = RtPreviewDll.PausePreviewForce(winId, force: false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Temp, "[RenderDiag] preview.restore.pageReturn attach/pause failed", ex);
            }

            // Only an unpause result of 0 reactivates the surface here. Any other result leaves it
            // inactive until the tab-return restore or a callback reactivates it.
            if (unpauseR == 0)
            {
                ReactivatePreviewSurface("pageReturn");
            }

            // While a display-topology recovery is pending, restoring goes through the
            // foreground-stable path instead of the normal tab-return restore.
            if (_displayTopologyRecoveryPending)
            {
                TryRestoreGpuAfterForegroundStable("pageReturn");
            }
            else
            {
                RestoreGpuPreviewAfterTabReturn();
            }
            NLogHelper.LogInfo(LogModuleType.Program, $"[RenderDiag] preview.restore.pageReturn end attach={attachR} unpause={unpauseR} active={_previewSurfaceActive}");
            CanvasBlankDiagLog.Info(LogModuleType.Program,
                $"restore.pageReturn.end attach={attachR} unpause={unpauseR} active={_previewSurfaceActive} " +
                $"useGpu={_useGpuMode} ctrl={_renderControl?.GetType().Name ?? "null"}");

            // Unload detaches and disposes the HTML editor host. With no active editor, a page
            // whose AI beautify already completed is activated again so its editor is rebuilt.
            if (_htmlEditorHost?.HasActiveEditor != true)
            {
                if (pLEditVM?.PlayListModel != null && pLEditVM.SelectedSceneListItem != null)
                {
                    var plUuid = pLEditVM.PlayListModel.Uuid;
                    var pageUuid = pLEditVM.SelectedSceneListItem.Uuid.ToString();
                    // When PageQuery is null, pageInfo is null, the status check fails and nothing
                    // is reactivated.
                    var pageInfo = AiBeautifyServices.PageQuery?.GetPage(plUuid, pageUuid);
                    if (pageInfo?.BeautifyStatus == BeautifyStatus.Completed)
                    {
                        NLogHelper.LogInfo(LogModuleType.Temp,
                            "【AiBeautify】pageReturn 重激活 HTML（Unloaded 已销毁会话）pl=" + plUuid + " page=" + pageUuid);
                        var page = pLEditVM.WidContainerSettingControlViewModel?.SelectedPage;
                        if (page != null)
                        {
                            // The returned task is not awaited, so this method finishes before the
                            // page activation completes.
                            pLEditVM.RaisePageActivatedForRestoreAsync(page);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 确保 RenderContainer 内挂有与当前渲染模式一致的渲染控件；
        /// 只在控件缺失、未挂载或类型与当前模式不一致时重建。
        /// </summary>
        private void EnsureRenderControlReadyForPageReturn()
        {
            // Uses the same guard as the restore path, so calling it before the native window
            // exists does nothing.
            if (!isInit || winId == IntPtr.Zero || string.IsNullOrEmpty(_winIdString) || pLEditVM?.PlayListModel == null)
                return;

            if (!NeedsRenderControlRebuildForCurrentMode())
                return;

            // Resets the size gate because the control is rebuilt against an existing window after
            // a page return.
            TryRebuildRenderControlForCurrentMode("pageReturn", resetSizeGateForTabReturn: true);
        }

        /// <summary>
        /// 按当前全局渲染模式恢复预览上下文：
        ///  - GPU：控件需重建时重建；否则复用 GpuRenderControlV2，设 WindowId + 渲染模式并同步尺寸
        ///  - CPU：容器为空时新建控件；设 WindowId + 渲染模式，开启渲染，同步尺寸并取消暂停
        /// </summary>
        private void RestoreGpuPreviewAfterTabReturn()
        {
            // Any missing window id or playlist ends the restore silently, and the surface stays
            // inactive.
            if (!isInit || winId == IntPtr.Zero || string.IsNullOrEmpty(_winIdString) || pLEditVM?.PlayListModel == null)
                return;

            NLogHelper.LogInfo(LogModuleType.Program, "[RenderDiag] preview.restore.tabReturn begin");

            // Forces a layout pass so the container's sizes are current before the layout width
            // and height are resolved below.
            RenderContainer.UpdateLayout();

            if (_useGpuMode)
            {
                // If the rebuild fails, the method returns without the end log or reactivation, so
                // the surface stays inactive.
                if (NeedsRenderControlRebuildForCurrentMode())
                {
                    if (!TryRebuildRenderControlForCurrentMode("tabReturn", resetSizeGateForTabReturn: true))
                    {
                        return;
                    }
                }
                else if (_renderControl is GpuRenderControlV2 gpuControl)
                {
                    // On the reuse path the existing GPU control is rebound to the current window
                    // id and set to direct mode before its size is synced.
                    gpuControl.WindowId = _winIdString;
                    gpuControl.SetRenderMode(RenderWidget.MODE_DIRECT);

                    double stableWidth = ResolvePreviewLayoutWidth(desiredPhysicalWidth: 0);
                    double stableHeight = ResolvePreviewLayoutHeight(desiredPhysicalHeight: 0);

                    // Here the size gate is reset before syncing, matching the order used in
                    // TryRebuildRenderControlForCurrentMode.
                    _gpuPreviewSessionV2.ResetSizeGateForTabReturn();
                    _gpuPreviewSessionV2.SyncRenderSizeAfterCreateWindow(
                        _winIdString, gpuControl, stableWidth, stableHeight,
                        RenderWidget.MODE_DIRECT);

                    AdjustWH();
                }
                else
                {
                    NLogHelper.LogWarn(LogModuleType.Program,
                        $"[RenderDiag] preview.restore.tabReturn skip reason=gpuControlMissingAfterReuse ctrl={_renderControl?.GetType().Name ?? "null"}");
                    return;
                }
            }
            else
            {
                // A control is created only when the container is empty. If the container holds a
                // control that is not a CpuRenderControl, the block below is skipped and the
                // method still reaches reactivation.
                if (RenderContainer.Child == null)
                {
                    CreateRenderControl();
                }
                if (_renderControl is CpuRenderControl cpuCtrl)
                {
                    cpuCtrl.WindowId = _winIdString;
                    cpuCtrl.SetRenderMode(RenderWidget.MODE_QT);
                    cpuCtrl.StartRendering();

                    double stableWidth = ResolvePreviewLayoutWidth(desiredPhysicalWidth: 0);
                    double stableHeight = ResolvePreviewLayoutHeight(desiredPhysicalHeight: 0);

                    _gpuPreviewSessionV2.ResetSizeGateForTabReturn();
                    _gpuPreviewSessionV2.SyncRenderSizeForCpuMode(
                        _winIdString, cpuCtrl, stableWidth, stableHeight);

                    // The unpause result is not checked. Reactivation below depends only on the
                    // window and control guards.
                    RtPreviewDll.PausePreviewForce(winId, false);
                }
            }

            NLogHelper.LogInfo(LogModuleType.Program, "[RenderDiag] preview.restore.tabReturn end");
            // In CPU mode this line is always reached. In GPU mode it is reached only when the
            // rebuild succeeded or the existing control was reused.
            ReactivatePreviewSurface("tabReturn");
        }

        /// <summary>
        /// 根据 _useGpuMode 判断当前正在显示的渲染控件类型是否与目标模式匹配
        /// 不匹配时返回 true，需要销毁并重建
        /// </summary>
        private bool NeedsRenderControlRebuildForCurrentMode()
        {
            // An "is" test fails for null, so a null control counts as a mismatch in both modes.
            // For example, GPU mode with a CpuRenderControl attached gives modeMismatch true, and
            // a rebuild follows.
            bool modeMismatch =
                (_useGpuMode && !(_renderControl is GpuRenderControlV2)) ||
                (!_useGpuMode && !(_renderControl is CpuRenderControl));
            return _renderControl == null ||
                   RenderContainer == null ||
                   RenderContainer.Child != _renderControl ||
                   modeMismatch;
        }

        /// <summary>
        /// 按当前全局渲染模式重新创建 RenderControl 并绑定到现有 winId。
        /// </summary>
        private bool TryRebuildRenderControlForCurrentMode(string reason, bool resetSizeGateForTabReturn = false)
        {
            // Returns false without creating anything when the window or playlist is missing.
            // Callers such as RestoreGpuPreviewAfterTabReturn treat that as a reason to stop.
            if (!isInit || winId == IntPtr.Zero || string.IsNullOrEmpty(_winIdString) || pLEditVM?.PlayListModel == null)
            {
                return false;
            }

            RenderContainer.UpdateLayout();
            // The type checks below confirm the newly created control matches the current mode
            // before it is bound to the window.
            CreateRenderControl();

            // Sizes are resolved after the layout pass and the control creation. The size gate is
            // reset afterwards only when the caller asks for it.
            double stableWidth = ResolvePreviewLayoutWidth(desiredPhysicalWidth: 0);
            double stableHeight = ResolvePreviewLayoutHeight(desiredPhysicalHeight: 0);
            if (resetSizeGateForTabReturn)
            {
                _gpuPreviewSessionV2.ResetSizeGateForTabReturn();
            }

            // The GPU path uses direct mode and finishes with AdjustWH. The CPU path uses Qt mode
            // and starts rendering, but does not unpause the native preview.
            if (_useGpuMode)
            {
                if (!(_renderControl is GpuRenderControlV2 gpuControl))
                {
                    NLogHelper.LogWarn(LogModuleType.Program,
                        $"[RenderDiag] preview.rebuild.skip reason={reason} detail=gpuControlMissing");
                    return false;
                }

                gpuControl.WindowId = _winIdString;
                gpuControl.SetRenderMode(RenderWidget.MODE_DIRECT);
                _gpuPreviewSessionV2.SyncRenderSizeAfterCreateWindow(
                    _winIdString, gpuControl, stableWidth, stableHeight,
                    RenderWidget.MODE_DIRECT);
                AdjustWH();
            }
            else
            {
                if (!(_renderControl is CpuRenderControl cpuCtrl))
                {
                    NLogHelper.LogWarn(LogModuleType.Program,
                        $"[RenderDiag] preview.rebuild.skip reason={reason} detail=cpuControlMissing");
                    return false;
                }

                cpuCtrl.WindowId = _winIdString;
                cpuCtrl.SetRenderMode(RenderWidget.MODE_QT);
                cpuCtrl.StartRendering();
                _gpuPreviewSessionV2.SyncRenderSizeForCpuMode(
                    _winIdString, cpuCtrl, stableWidth, stableHeight);
            }

            NLogHelper.LogInfo(LogModuleType.Program,
                $"[RenderDiag] preview.rebuild reason={reason} useGpu={_useGpuMode} ctrl={_renderControl?.GetType().Name ?? "null"} " +
                $"layout={stableWidth:0.##}x{stableHeight:0.##}");
            // Returns true only after the new control is bound to the window id and its size is
            // synced.
            return true;
        }

        /// <summary>
        /// Converts the container's size to physical pixels and derives the native scale percent.
        /// It syncs render size when the pixel size changes, and calls SetWindowScale when either
        /// the size or the percent changed since the last call.
        /// </summary>
        private void UpdateWindowSize()
        {
            if (double.IsNaN(_scale))
                return;

            if (RenderContainer.ActualWidth <= 0 || RenderContainer.ActualHeight <= 0 ||
                double.IsNaN(RenderContainer.ActualWidth) || double.IsNaN(RenderContainer.ActualHeight) ||
                double.IsInfinity(RenderContainer.ActualWidth) || double.IsInfinity(RenderContainer.ActualHeight))
            {
                // 渲染容器尺寸异常（未布局完成或 NaN/Infinity），跳过本次 UpdateWindowSize。
                return;
            }

            // For example, an 800x450 container at dpiScale 1.25 gives 1000x562.5.
            float calcWidth = (float)(RenderContainer.ActualWidth * dpiScale);
            float calcHeight = (float)(RenderContainer.ActualHeight * dpiScale);

            // 验证计算结果
            if (calcWidth <= 0 || calcHeight <= 0 || float.IsNaN(calcWidth) || float.IsNaN(calcHeight) ||
                float.IsInfinity(calcWidth) || float.IsInfinity(calcHeight))
            {
                // 计算后预览尺寸无效（≤0 或 NaN/Infinity），跳过。
                return;
            }

            // For example, _scale 1.5 gives (1.49 × 100) = 149. _scale 0.01 gives 0, which the
            // range check below rejects.
            int scalePercent = Convert.ToInt32((_scale - 0.01) * 100);
            if (scalePercent <= 0 || scalePercent > 400)
            {
                // 缩放百分比超出合法范围(1~400)，跳过。
                return;
            }

            // 只有当窗口大小真正改变时才更新
            bool needUpdateSize = false;

            // The comparison is exact, so any change counts as a resize, even a fractional one.
            if (Math.Abs(calcWidth - LastWindowWidth) != 0)
            {
                LastWindowWidth = calcWidth;
                needUpdateSize = true;
            }

            if (Math.Abs(calcHeight - LastWindowHeight) != 0)
            {
                LastWindowHeight = calcHeight;
                needUpdateSize = true;
            }

            // Sizing needs a window id. When no render control exists, the container itself is
            // passed as the element to sync against.
            if (needUpdateSize && !string.IsNullOrEmpty(_winIdString))
            {
                var syncControl = (FrameworkElement)_renderControl ?? RenderContainer;
                double stableWidth = ResolvePreviewLayoutWidth(desiredPhysicalWidth: 0);
                double stableHeight = ResolvePreviewLayoutHeight(desiredPhysicalHeight: 0);
                _gpuPreviewSessionV2.SyncRenderSizeIfLayoutChanged(
                    _winIdString, syncControl,
                    stableWidth, stableHeight,
                    _useGpuMode ? RenderWidget.MODE_DIRECT : RenderWidget.MODE_QT);
            }

            // SetWindowScale is skipped only when neither size nor percent changed. A size change
            // reapplies the same percent.
            if (!needUpdateSize && Math.Abs(scalePercent - LastWindowScale) == 0)
            {
                return;
            }

            // 设置窗口缩放
            try
            {
                // The log call is wrapped so that a formatting or logging exception cannot stop
                // the scale update below.
                NLogHelper.LogInfo(LogModuleType.Temp,
                    $"[PlayListEdit] UpdateWindowSize: renderContainer={RenderContainer.ActualWidth:0.##}x{RenderContainer.ActualHeight:0.##}, " +
                    $"dpiScale={dpiScale:0.###}, calcWidth={calcWidth:0.##}, calcHeight={calcHeight:0.##}, " +
                    $"_scale={_scale:0.###}, scalePercent={scalePercent}, " +
                    $"needUpdateScale={needUpdateSize}, LastWindowScale={LastWindowScale}, " +
                    $"winIdString={( string.IsNullOrEmpty(_winIdString) ? "" : _winIdString )}");
            }
            catch { }

            // LastWindowScale is recorded after the native call, so the next call can compare
            // against it.
            RtPreviewDll.SetWindowScale(winId, scalePercent);
            LastWindowScale = scalePercent;
        }

        /// <summary>
        /// 获取系统DPI
        /// </summary>
        /// <returns>DPI值</returns>
        private double GetDpiScale()
        {
            // Reads the horizontal DPI of the desktop device context, since a null window handle
            // is passed. For example, 144 DPI gives 1.5.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                double dpiX = g.DpiX;
                return dpiX / 96f;
            }
        }

        /// <summary>
        /// Ignores resizes while no playlist is loaded, and zero, NaN or infinite sizes. Otherwise
        /// it adjusts the canvas and copies the resulting CanvasScale into the view model.
        /// </summary>
        private void RenderContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (pLEditVM.PlayListModel == null)
                return;

            // 添加更严格的验证，避免无效值
            if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0 ||
                double.IsNaN(e.NewSize.Width) || double.IsNaN(e.NewSize.Height) ||
                double.IsInfinity(e.NewSize.Width) || double.IsInfinity(e.NewSize.Height))
            {
                return;
            }

            AdjustWH();
            pLEditVM.CanvasScale = CanvasScale;
        }

        /// <summary>
        /// 窗口卸载
        /// </summary>
        /// <param name="sender">窗口</param>
        /// <param name="e">事件</param>
        private void PlaylistEditWindow_UnLoaded(object sender, RoutedEventArgs e)
        {
            // Unhooks the view model event and clears its callbacks first, so the view model
            // cannot call back into this view while teardown runs.
            pLEditVM.PlayListContextChanged -= OnPlayListContextChanged;
            pLEditVM.AiBeautifyReadyAsync = null;
            pLEditVM.PersistHtmlEditorAsync = null;
            pLEditVM.AiBeautifyPageActivatedAsync = null;
            pLEditVM.DiscardHtmlEditorAsync = null;
            pLEditVM.AiBeautifyComponentAddAsync = null;
            pLEditVM.AiBeautifyEditorPanelModeChanged = null;
            pLEditVM.ResolveFirstVisibleBottomTabIndex = null;
            _htmlEditorLifecycle.Cancel();
            // Keeps the value the view model returns after invalidating its AI beautify editor
            // load attempts.
            _currentHtmlEditorLoadAttempt = pLEditVM.InvalidateAiBeautifyEditorLoadAttempts();
            DisposeAiEditorPanelInfrastructure();
            var oldHost = DetachHtmlEditorHost();
            if (oldHost != null)
            {
                // The disposal task is stored in a field and is not awaited, so unload continues
                // while the editor is being disposed.
                _htmlEditorDisposalTask = DisposeHtmlEditorOnUnloadAsync(oldHost);
            }

            pLEditVM?.OnUnLoad();
            global::Base.MessageCenter.MessageCenter.Instance.Unsubscribe("CloseCanvasRightMenu", OnCloseCanvasRightMenuAction);
            global::Base.MessageCenter.MessageCenter.Instance.Unsubscribe("MainWindowStateChanged", OnMainWindowStateChanged);
            global::Base.MessageCenter.MessageCenter.Instance.Unsubscribe("DisplayTopologyChanged", OnDisplayTopologyChanged);
            global::Base.MessageCenter.MessageCenter.Instance.Unsubscribe("DisplayTopologyStable", OnDisplayTopologyStable);
            global::Base.MessageCenter.MessageCenter.Instance.Unsubscribe("MainWindowActivatedStable", OnMainWindowActivatedStable);
            global::Base.MessageCenter.MessageCenter.Instance.Unsubscribe("UceRenderFailureDetected", OnUceRenderFailureDetected);
            CancelPendingWindowRestore();
            CancelPendingMinimizePause();

            // 离开编辑页时拆除预览表面（保留 Qt 窗口）并停止轮询。
            TeardownPreviewSurface("pageNavigateAway", destroyQtWindow: false);
            StopRemoteSessionPolling();
        }
    }
}
