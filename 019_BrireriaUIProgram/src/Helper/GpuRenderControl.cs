/*
 * Shows a Direct3D 9 surface, opened from a handle supplied by the Qt player, inside a WPF element
 * through a D3DImage. PresentFromQt wraps each handle and layout size in a GpuPresentRequest for
 * the presenter. The presenter receives this control as its IGpuTextureBindHost:
 * CommitSharedTextureBind hands over the device, texture and surface, and NotifyBindFailed records
 * a failure. A Success or SkippedDuplicate outcome hooks CompositionTarget.Rendering, where each
 * frame marks the whole image dirty and invalidates the visual. OnRender draws only after a
 * first-draw gate opens, and ReleaseResources clears the gate counters, stopwatch and D3D objects;
 * the file also declares the record structs exchanged with the presenter.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Brireria.Base.Log;
using Brireria.UI.Program.qt;
using Vortice.Direct3D9;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// GPU 显示控件（V2：MultiGPU_SharedTexture）。
    ///
    /// 渲染管线：
    ///   Qt 多 GPU 软件插件 → 共享句柄 → presenter 绑定 → 本控件 D3DImage
    ///
    /// 成功绑定的适配器序号记录在 LastSuccessfulAdapterOrdinal。
    /// </summary>
    /// <remarks>
    /// @date 2026-05-12
    /// </remarks>
    public class GpuRenderControlV2 : RenderControlBase, IGpuTextureBindHost
    {
        /// <summary>首绘前需要收到的 Qt 视频帧信号条数。</summary>
        private const int QtPresentSignalsAfterBindSkipGarbage = 6;

        /// <summary>
        /// SetBackBuffer 之后首绘闸门：至少渲染帧帧数 + 计时器 + 视频帧信号三者全满足才画。
        /// </summary>
        private const int ComposeWpfFramesFloor = 2;
        /// <summary>
        /// Minimum milliseconds on the gate stopwatch before OnRender may draw. It is checked
        /// together with the WPF frame floor and the signal condition, never alone.
        /// </summary>
        private const int ComposeTimeFloorMs = 50;
        /// <summary>
        /// Fallback wait used only while no Qt frame-ready signal has arrived since the last gate
        /// reset. With zero signals at 200 ms nothing is drawn; at 380 ms or more, with the other
        /// floors met, the image is drawn.
        /// </summary>
        private const int SharedTextureNoQtSignalDelayMs = 380;

        /// <summary>
        /// Created once in the constructor and never replaced; ReleaseResources calls Release on it
        /// but keeps the instance.
        /// </summary>
        private readonly GpuSharedTexturePresenterV2 _presenter;
        /// <summary>
        /// Created once, in the first CommitSharedTextureBind, and set back to null only in
        /// ReleaseResources.
        /// </summary>
        private D3DImage _d3dImage;
        /// <summary>
        /// Device, texture and surface are owned here after CommitSharedTextureBind; they are
        /// disposed on the next bind or in ReleaseResources.
        /// </summary>
        private IDirect3DDevice9Ex _d3d9Device;
        private IDirect3DTexture9 _d3d9Texture;
        private IDirect3DSurface9 _d3d9Surface;
        /// <summary>
        /// Set only by NotifyBindFailed and never cleared in this file; once true, PresentFromQt
        /// ignores every handle and ResumeRendering returns false.
        /// </summary>
        private bool _gpuInitializationFailed;
        /// <summary>
        /// Null until SetBackBuffer resets the gate, and null again after ReleaseResources; while
        /// null, OnRender draws only the background.
        /// </summary>
        private System.Diagnostics.Stopwatch _delayDrawSharedTextureSw;
        /// <summary>
        /// Incremented once per Rendering callback while an image and surface exist; compared with
        /// ComposeWpfFramesFloor.
        /// </summary>
        private int _renderingFramesSinceSetBackBuffer;
        private int _qtFrameReadyCountSinceSetBackBuffer;
        /// <summary>
        /// While true, StartRendering does not subscribe and OnRendering returns at once.
        /// </summary>
        private bool _isRenderingPaused;

        /// <summary>GPU 初始化失败事件</summary>
        public event EventHandler GpuInitializationFailed;

        /// <inheritdoc />
        /// <remarks>
        /// @date 2026/5/12
        /// </remarks>
        public bool HasOpenedSharedTexture { get; private set; }

        /// <summary>
        /// 暴露给外部监控（ToString/日志）用：真正绑定成功的 adapter ordinal。-1 表示尚未绑定。
        /// </summary>
        /// <remarks>
        /// @date 2026-05-12
        /// </remarks>
        public int LastSuccessfulAdapterOrdinal
        {
            get => _lastSuccessfulAdapterOrdinal;
            set => _lastSuccessfulAdapterOrdinal = value;
        }

        /// <summary>
        /// Stays -1 until the first CommitSharedTextureBind stores an ordinal.
        /// </summary>
        private int _lastSuccessfulAdapterOrdinal = -1;

        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <remarks>
        /// @date 2026-05-12
        /// </remarks>
        public GpuRenderControlV2()
        {
            // Passing this makes the control the bind host that receives the presenter's results.
            _presenter = new GpuSharedTexturePresenterV2(this);
        }

        /// <summary>
        /// Qt 播放器 SET_BACKBUFFERS 回调：把最新布局尺寸送给 presenter，由 presenter 复用/重建共享纹理。
        /// </summary>
        /// <param name="sharedHandle">Qt 全局插件传来的共享句柄</param>
        /// <param name="layoutWidth">WPF 布局宽（DIP）</param>
        /// <param name="layoutHeight">WPF 布局高（DIP）</param>
        /// <param name="phase">回调阶段标签（仅用于日志）</param>
        /// <remarks>
        /// @date 2026-05-12
        /// </remarks>
        public void PresentFromQt(IntPtr sharedHandle, double layoutWidth, double layoutHeight, string phase)
        {
            // A zero handle or an earlier bind failure stops the request before it reaches the
            // presenter.
            if (_gpuInitializationFailed || sharedHandle == IntPtr.Zero)
            {
                return;
            }

            // A null WindowId is sent as an empty string.
            GpuPresentRequest request = new GpuPresentRequest(
                WindowId: WindowId ?? string.Empty,
                SharedHandle: sharedHandle,
                LayoutWidth: layoutWidth,
                LayoutHeight: layoutHeight,
                Host: this,
                Phase: phase);

            GpuPresentResult result = _presenter.PresentSharedTexture(request);
            // A duplicate present also counts as an open texture and (re)starts the Rendering
            // hook.
            if (result.Outcome == GpuPresentOutcome.Success ||
                result.Outcome == GpuPresentOutcome.SkippedDuplicate)
            {
                HasOpenedSharedTexture = true;
                // Does nothing while paused, so a present during a pause leaves the hook off until
                // ResumeRendering.
                StartRendering();
            }
        }

        /// <summary>
        /// Qt 每次「发送视频帧成功」后自增；<see cref="OnRender"/> 首帧闸门会参考该计数。
        /// </summary>
        /// <remarks>
        /// @date 2026/5/12
        /// </remarks>
        public void NotifySharedTextureFrameReady()
        {
            // Compared in OnRender against QtPresentSignalsAfterBindSkipGarbage (6). It is reset
            // only by a gate-resetting SetBackBuffer or by ReleaseResources.
            _qtFrameReadyCountSinceSetBackBuffer++;
        }

        /// <summary>
        /// 暂停渲染。
        /// </summary>
        /// <remarks>
        /// @date 2026/5/12
        /// </remarks>
        public void PauseRendering()
        {
            _isRenderingPaused = true;
            // Unsubscribing keeps paused frames from calling into the native preview update.
            CompositionTarget.Rendering -= OnRendering;
        }

        /// <summary>
        /// 恢复渲染。
        /// </summary>
        /// <remarks>
        /// @date 2026/5/12
        /// </remarks>
        public bool ResumeRendering()
        {
            // Fails before the first bind, after ReleaseResources or after a bind failure, so the
            // caller can tell that nothing was restarted.
            if (_gpuInitializationFailed ||
                _d3dImage == null ||
                ReferenceEquals(_d3d9Surface, null))
            {
                return false;
            }

            _isRenderingPaused = false;
            // The gate is not reset, so a control whose gate was already open draws again on the
            // next frame.
            SetBackBuffer(resetFirstDrawGate: false);
            StartRendering();
            return true;
        }

        /// <inheritdoc />
        /// <remarks>
        /// @date 2026/5/12
        /// </remarks>
        public void CommitSharedTextureBind(
            IDirect3DDevice9Ex device,
            IDirect3DTexture9 texture,
            IDirect3DSurface9 surface,
            int ordinal,
            string adapterName)
        {
            // 先释放旧的 surface 与 texture，device 仅在变化时替换。
            _d3d9Surface?.Dispose();
            _d3d9Surface = null;

            _d3d9Texture?.Dispose();
            _d3d9Texture = null;

            // The device is replaced and disposed only when a different instance arrives, so a
            // device shared across rebinds stays alive.
            if (!ReferenceEquals(_d3d9Device, device))
            {
                _d3d9Device?.Dispose();
                _d3d9Device = device;
            }

            _d3d9Texture = texture;
            _d3d9Surface = surface;
            _lastSuccessfulAdapterOrdinal = ordinal;

            // The front-buffer handler is attached here only, once, and detached in
            // ReleaseResources.
            if (_d3dImage == null)
            {
                _d3dImage = new D3DImage();
                _d3dImage.IsFrontBufferAvailableChanged += OnIsFrontBufferAvailableChanged;
            }

            // A new surface resets the gate, so the first frames after a rebind are held back
            // again.
            SetBackBuffer(resetFirstDrawGate: true);

            NLogHelper.LogInfo(LogModuleType.UiProgram,
                $"[GpuRenderControlV2] 绑定成功 adapter={ordinal} \"{adapterName}\"");
        }

        /// <inheritdoc />
        /// <remarks>
        /// @date 2026/5/12
        /// </remarks>
        public IntPtr ResolveDeviceWindowHandle()
        {
            // Prefers the window hosting this control, then the application's main window. It
            // returns zero when neither exists; EnsureHandle creates the HWND if it is not created
            // yet.
            Window win = Window.GetWindow(this);
            if (win != null)
            {
                return new WindowInteropHelper(win).EnsureHandle();
            }

            if (Application.Current?.MainWindow != null)
            {
                return new WindowInteropHelper(Application.Current.MainWindow).EnsureHandle();
            }

            return IntPtr.Zero;
        }

        /// <inheritdoc />
        /// <remarks>
        /// @date 2026/5/12
        /// </remarks>
        public void NotifyBindFailed()
        {
            // Only the first failure raises GpuInitializationFailed; later calls return without
            // raising it again.
            if (_gpuInitializationFailed)
            {
                return;
            }
            _gpuInitializationFailed = true;
            GpuInitializationFailed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 设置 BackBuffer
        /// </summary>
        /// <param name="resetFirstDrawGate">是否重置首绘闸门</param>
        /// <remarks>
        /// @date 2026/5/12
        /// </remarks>
        private void SetBackBuffer(bool resetFirstDrawGate)
        {
            // Without an image or surface there is nothing to attach, and the gate is left
            // unchanged.
            if (_d3dImage == null || _d3d9Surface == null)
            {
                return;
            }
            try
            {
                // D3DImage needs Lock around SetBackBuffer and AddDirtyRect. Unlock is in finally
                // so an exception cannot leave the image locked.
                _d3dImage.Lock();
                try
                {
                    _d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _d3d9Surface.NativePointer);
                    // The dirty rect covers the whole image, but only when the image reports a
                    // nonzero pixel size.
                    if (_d3dImage.PixelWidth > 0 && _d3dImage.PixelHeight > 0)
                    {
                        _d3dImage.AddDirtyRect(new Int32Rect(0, 0, _d3dImage.PixelWidth, _d3dImage.PixelHeight));
                    }
                }
                finally
                {
                    _d3dImage.Unlock();
                }
                // Resetting zeroes both counters and restarts the stopwatch, so every floor in
                // OnRender is measured from this call.
                if (resetFirstDrawGate)
                {
                    _renderingFramesSinceSetBackBuffer = 0;
                    _qtFrameReadyCountSinceSetBackBuffer = 0;
                    _delayDrawSharedTextureSw = System.Diagnostics.Stopwatch.StartNew();
                }
                // Schedules OnRender so the gate is checked again.
                InvalidateVisual();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. If Lock or SetBackBuffer throws, the gate reset
                // and the invalidation are skipped.
                NLogHelper.LogError(LogModuleType.UiProgram, "[GpuRenderControlV2] SetBackBuffer异常", ex);
            }
        }

        /// <summary>
        /// 启动GPU渲染
        /// </summary>
        /// <remarks>
        /// @date 2026/5/12
        /// </remarks>
        private void StartRendering()
        {
            if (_isRenderingPaused)
            {
                return;
            }
            // Removing before adding keeps exactly one subscription, however many times presents
            // arrive.
            CompositionTarget.Rendering -= OnRendering;
            CompositionTarget.Rendering += OnRendering;
        }

        /// <summary>
        /// 渲染回调
        /// </summary>
        /// <param name="sender">事件源</param>
        /// <param name="e">事件参数</param>
        /// <remarks>
        /// @date 2026/5/12
        /// </remarks>
        private void OnRendering(object sender, EventArgs e)
        {
            if (_isRenderingPaused)
            {
                return;
            }

            // Runs every unpaused frame, even before any surface exists.
            RtPreviewDll.updateQuickWindow();

            if (_d3dImage != null && !ReferenceEquals(_d3d9Surface, null))
            {
                _renderingFramesSinceSetBackBuffer++;
            }

            // Without an image and surface only the native update above runs for this frame.
            if (_d3dImage == null || _d3d9Surface == null)
            {
                return;
            }

            try
            {
                _d3dImage.Lock();
                try
                {
                    // Marking the full area dirty each frame makes WPF recompose the surface,
                    // whose contents change outside WPF.
                    if (_d3dImage.PixelWidth > 0 && _d3dImage.PixelHeight > 0)
                    {
                        _d3dImage.AddDirtyRect(new Int32Rect(0, 0, _d3dImage.PixelWidth, _d3dImage.PixelHeight));
                    }
                }
                finally
                {
                    _d3dImage.Unlock();
                }
                InvalidateVisual();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UiProgram, "[GpuRenderControlV2] OnRendering异常", ex);
            }
        }

        /// <summary>
        /// 前端缓冲可用性变化回调
        /// </summary>
        /// <param name="sender">事件源</param>
        /// <param name="e">事件参数</param>
        /// <remarks>
        /// @date 2026/5/12
        /// </remarks>
        private void OnIsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When the front buffer becomes available again, the back buffer is reattached without
            // resetting the gate.
            if ((bool)e.NewValue && _d3d9Surface != null)
            {
                SetBackBuffer(resetFirstDrawGate: false);
            }
        }

        /// <summary>
        /// 自定义渲染
        /// </summary>
        /// <param name="drawingContext">绘制上下文</param>
        /// <remarks>
        /// @date 2026/5/12
        /// </remarks>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Falls back to RenderSize, then to 1, so the rectangles are never zero or negative in
            // size.
            double layoutWidth = ActualWidth > 0 ? ActualWidth : RenderSize.Width;
            double layoutHeight = ActualHeight > 0 ? ActualHeight : RenderSize.Height;
            if (layoutWidth <= 0) layoutWidth = 1;
            if (layoutHeight <= 0) layoutHeight = 1;

            // The background is always painted, so before the gate opens the control shows the
            // theme brush.
            drawingContext.DrawRectangle(
                GetCanvasBackBrush(),
                null,
                new Rect(0, 0, layoutWidth, layoutHeight));

            if (_d3dImage != null && _d3dImage.IsFrontBufferAvailable && _d3dImage.PixelWidth > 0 && _d3dImage.PixelHeight > 0)
            {
                // A null stopwatch means no gate reset has happened since creation or release, so
                // only the background is shown.
                if (_delayDrawSharedTextureSw == null)
                {
                    return;
                }

                long elapsedMs = _delayDrawSharedTextureSw.ElapsedMilliseconds;
                bool wpfFrameFloorOk = _renderingFramesSinceSetBackBuffer >= ComposeWpfFramesFloor;
                bool timeFloorOk = elapsedMs >= ComposeTimeFloorMs;
                bool anyQtSignal = _qtFrameReadyCountSinceSetBackBuffer > 0;
                // Example: at 120 ms with 3 WPF frames and 2 Qt signals, the frame and time floors
                // pass but 2 < 6, so nothing is drawn. With 0 signals, 2 frames and 400 ms, the
                // image is drawn.
                bool signalPhaseOk = anyQtSignal
                    ? _qtFrameReadyCountSinceSetBackBuffer >= QtPresentSignalsAfterBindSkipGarbage
                    : elapsedMs >= SharedTextureNoQtSignalDelayMs;

                if (wpfFrameFloorOk && timeFloorOk && signalPhaseOk)
                {
                    // The image is stretched over the layout size in DIPs, not its pixel size.
                    drawingContext.DrawImage(_d3dImage, new Rect(0, 0, layoutWidth, layoutHeight));
                }
            }
        }

        /// <summary>
        /// 取与主题一致的控件背景笔刷，找不到时用 DimGray。
        /// </summary>
        /// <remarks>
        /// @date 2026/06/03
        /// </remarks>
        private static System.Windows.Media.Brush GetCanvasBackBrush()
        {
            try
            {
                // Looks the key up from the application's resources; a missing application, a
                // non-brush value or an exception all lead to DimGray.
                if (System.Windows.Application.Current?.TryFindResource("CanvasBackColor") is System.Windows.Media.Brush br)
                {
                    return br;
                }
            }
            catch
            {
                // 忽略
            }

            return System.Windows.Media.Brushes.DimGray;
        }

        /// <summary>
        /// 释放D3D资源
        /// </summary>
        /// <remarks>
        /// @date 2026/5/12
        /// </remarks>
        protected override void ReleaseResources()
        {
            // Unsubscribing first keeps OnRendering from touching objects that are about to be
            // disposed.
            CompositionTarget.Rendering -= OnRendering;
            // Clearing the pause flag lets a later present start rendering again.
            _isRenderingPaused = false;
            _delayDrawSharedTextureSw = null;
            _renderingFramesSinceSetBackBuffer = 0;
            _qtFrameReadyCountSinceSetBackBuffer = 0;
            HasOpenedSharedTexture = false;

            if (_d3dImage != null)
            {
                try
                {
                    _d3dImage.Lock();
                    // Detaching the back buffer before the surface is disposed keeps the image
                    // from holding that surface.
                    _d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
                    _d3dImage.Unlock();
                }
                catch (Exception ex2)
                {
                    NLogHelper.LogError(LogModuleType.UiProgram, "[GpuRenderControlV2] ReleaseResources D3DImage", ex2);
                }
                _d3dImage.IsFrontBufferAvailableChanged -= OnIsFrontBufferAvailableChanged;
                _d3dImage = null;
            }

            // Disposal runs surface, texture, then device, the reverse of the order they depend on
            // each other.
            _d3d9Surface?.Dispose();
            _d3d9Surface = null;

            _d3d9Texture?.Dispose();
            _d3d9Texture = null;

            _d3d9Device?.Dispose();
            _d3d9Device = null;

            // The presenter is released last but kept, so the control can bind again after a later
            // PresentFromQt.
            _presenter.Release();
        }
    }

    /// <summary>
    /// 显示侧返回给 presenter 的绑定尝试结果（纯数据）。
    /// </summary>
    /// <remarks>
    /// @date 2026-05-12
    /// </remarks>
    /// <param name="AdapterOrdinal">适配器枚举序号</param>
    /// <param name="AdapterName">适配器名</param>
    /// <param name="DeviceCreated"><c>true</c> = 已为本次绑定创建/复用 Ex device</param>
    /// <param name="BindSucceeded"><c>true</c> = 绑定成功</param>
    /// <param name="HResult">最后一次相关 API 的 HResult</param>
    /// <param name="FailureReason">失败原因（枚举，见 <see cref="AdapterBindFailureReason"/>）</param>
    /// <param name="FailureDetail">失败附加描述</param>
    public readonly record struct AdapterBindAttemptResult(
        int AdapterOrdinal,
        string AdapterName,
        bool DeviceCreated,
        bool BindSucceeded,
        int HResult,
        AdapterBindFailureReason FailureReason,
        string FailureDetail);

    /// <summary>
    /// 跨适配器枚举/绑定的最终结果（纯数据）。
    /// </summary>
    /// <param name="Success">是否在某个适配器上绑定成功</param>
    /// <param name="SelectedAdapterOrdinal">成功的 ordinal</param>
    /// <param name="SelectedAdapterName">成功时的适配器名</param>
    /// <param name="Attempt">最后一次（成功或失败）尝试的结构化结果</param>
    /// <remarks>
    /// @date 2026-05-12
    /// </remarks>
    public readonly record struct BindAcrossAdaptersResult(bool Success, int SelectedAdapterOrdinal, string SelectedAdapterName, AdapterBindAttemptResult Attempt);

    /// <summary>
    /// GPU 推流请求。
    /// </summary>
    /// <remarks>
    /// @date 2026-05-12
    /// </remarks>
    /// <param name="WindowId">区域标识</param>
    /// <param name="SharedHandle">Qt 全局插件填入的共享句柄</param>
    /// <param name="LayoutWidth">WPF 布局宽度（DIP）</param>
    /// <param name="LayoutHeight">WPF 布局高度（DIP）</param>
    /// <param name="Host">显示控件宿主</param>
    /// <param name="Phase">调用阶段标签（日志用）</param>
    public readonly record struct GpuPresentRequest(
        string WindowId,
        System.IntPtr SharedHandle,
        double LayoutWidth,
        double LayoutHeight,
        IGpuTextureBindHost Host,
        string Phase);

    /// <summary>
    /// GPU 推流结果。
    /// </summary>
    /// <remarks>
    /// @date 2026-05-12
    /// </remarks>
    /// <param name="Outcome">推流结果枚举</param>
    /// <param name="BoundAdapterOrdinal">实际绑定的适配器序号</param>
    /// <param name="PixelWidth">绑定时的纹理像素宽</param>
    /// <param name="PixelHeight">绑定时的纹理像素高</param>
    /// <param name="HResult">最后一次关键 API 的 HResult</param>
    public readonly record struct GpuPresentResult(GpuPresentOutcome Outcome, int BoundAdapterOrdinal, int PixelWidth, int PixelHeight, int HResult);
}
