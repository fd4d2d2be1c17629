/*
 * Shows frames copied from native BGRA memory in a WPF control. StartRendering hooks
 * CompositionTarget.Rendering, so each UI frame calls RtPreviewDll.updateQuickWindow.
 * UpdateFromMemoryBgra copies a frame into a WriteableBitmap and invalidates the control. OnRender
 * draws that bitmap stretched to the control, or a background placeholder before the first frame.
 * ReleaseResources stops the per-frame hook and drops the bitmap, which must be updated on the
 * control's UI thread.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Program.qt;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 适配VisionInput方案的CPU渲染控件（基于C++ RtPreview库）
    /// </summary>
    public class CpuRenderControl : RenderControlBase
    {
        private WriteableBitmap? _bitmap;
        /// <summary>
        /// Lets StartRendering and StopRendering be called repeatedly without double subscribing or
        /// unsubscribing.
        /// </summary>
        private bool _isRenderingStarted = false;

        /// <summary>
        /// 获取渲染位图（供外部访问）
        /// </summary>
        public WriteableBitmap? BitmapSource => _bitmap;

        /// <summary>
        /// 构造函数
        /// </summary>
        public CpuRenderControl()
        {
        }

        /// <summary>
        /// 开始渲染
        /// </summary>
        public void StartRendering()
        {
            if (_isRenderingStarted)
            {
                return;
            }

            // Removing before adding keeps the handler attached at most once, even if the flag got
            // out of step.
            CompositionTarget.Rendering -= OnRendering;
            CompositionTarget.Rendering += OnRendering;
            _isRenderingStarted = true;
        }

        /// <summary>
        /// 停止渲染
        /// </summary>
        public void StopRendering()
        {
            if (!_isRenderingStarted)
            {
                return;
            }

            CompositionTarget.Rendering -= OnRendering;
            _isRenderingStarted = false;
        }

        /// <summary>
        /// 每帧从播放器获取最新帧
        /// </summary>
        private void OnRendering(object? sender, EventArgs e)
        {
            // Runs on the UI thread for every composition frame while the handler is subscribed.
            RtPreviewDll.updateQuickWindow();
        }

        /// <summary>
        /// 从内存指针更新渲染（VisionInput方式）
        /// </summary>
        public unsafe void UpdateFromMemoryBgra(IntPtr dataPtr, int width, int height)
        {
            // A null pointer is ignored, which leaves the last frame on screen.
            if (dataPtr == IntPtr.Zero)
            {
                return;
            }

            try
            {
                // 第一次调用或者尺寸变化时，创建或更新WriteableBitmap
                if (_bitmap == null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
                {
                    // Recreated only when the size changes, so frames of a steady size reuse one
                    // back buffer. At 96 DPI one pixel equals one device-independent unit.
                    _bitmap = new WriteableBitmap(
                        width, height,
                        96, 96,
                        PixelFormats.Bgra32, // 对应C++的BGRA格式
                        null
                    );
                }

                // 锁定BackBuffer进行直接像素写入（VisionInput同款）
                _bitmap.Lock();

                try
                {
                    // 复制像素数据到WriteableBitmap的BackBuffer
                    int bytesPerPixel = 4;
                    // Rows must be tightly packed at 4 bytes per pixel with no padding, and the
                    // source must hold at least this many bytes. For example, 1920x1080 copies
                    // 8,294,400 bytes.
                    int byteCount = width * bytesPerPixel * height;
                    Buffer.MemoryCopy((void*)dataPtr, (void*)_bitmap.BackBuffer, byteCount, byteCount);

                    // 标记脏区域，触发WPF刷新
                    _bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
                }
                finally
                {
                    // Unlocking in finally releases the back buffer even when the copy throws.
                    _bitmap.Unlock();
                }

                // 触发UI重绘
                InvalidateVisual();
            }
            catch (Exception ex)
            {
                // The exception is logged with the frame size and not rethrown, so a bad frame
                // does not stop later updates.
                NLogHelper.LogError(LogModuleType.RealtimeStreamDebug,
                    $"[CpuRenderControl] UpdateFromMemoryBgra异常 (size={width}x{height})", ex);
            }
        }

        /// <summary>
        /// 重写渲染：有位图时按控件实际尺寸绘制，否则用画布背景色填充占位
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if (_bitmap != null && _bitmap.PixelWidth > 0 && _bitmap.PixelHeight > 0)
            {
                // 控件尚未完成布局（ActualWidth/ActualHeight 仍为 0）时用位图像素尺寸兜底
                double renderWidth = ActualWidth > 0 ? ActualWidth : _bitmap.PixelWidth;
                double renderHeight = ActualHeight > 0 ? ActualHeight : _bitmap.PixelHeight;
                drawingContext.DrawImage(_bitmap, new Rect(0, 0, renderWidth, renderHeight));
            }
            else
            {
                // Before any frame arrives, the placeholder falls back to 800x600 until layout
                // gives a real size. It is filled with the CanvasBackColor resource, or gray if
                // that resource is absent.
                double fallbackWidth = ActualWidth > 0 ? ActualWidth : 800;
                double fallbackHeight = ActualHeight > 0 ? ActualHeight : 600;
                drawingContext.DrawRectangle(
                    ResourceDictionaryManager.GetResourceObj<SolidColorBrush>("CanvasBackColor", Brushes.Gray),
                    null,
                    new Rect(0, 0, fallbackWidth, fallbackHeight));
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        protected override void ReleaseResources()
        {
            // Unhooks the per-frame callback before dropping the bitmap, so no further updates are
            // driven.
            StopRendering();
            _bitmap = null;
        }
    }
}
