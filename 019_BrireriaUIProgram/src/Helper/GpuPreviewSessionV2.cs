/*
 * Tells the Qt renderer the preview's layout size and render mode, and remembers the last values
 * it accepted so that repeated layout passes do not resend them. Each public sync method funnels
 * into Sync. Sync updates the remembered window, size and mode only when
 * RenderControlBase.TryNotifyQtRenderSize succeeds, so a failed notification is retried on the
 * next call. OnWindowCreated later hands the renderer's shared texture handle to the GPU control
 * at the last synced size.
 */
using System.Windows;
using Brireria.Base.Log;
using Brireria.UI.Program.qt;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 预览窗口渲染尺寸的同步与 GPU 共享纹理的接入：
    /// 记下最近一次告知渲染器的布局尺寸与模式（尺寸闸门），相同则不重复告知。
    /// </summary>
    public class GpuPreviewSessionV2
    {
        private string _lastWindowId;
        private double _lastLayoutWidth;
        private double _lastLayoutHeight;
        /// <summary>
        /// -1 marks that no mode has been sent yet.
        /// </summary>
        private int _lastRenderMode = -1;

        /// <summary>
        /// 重新进入页面/重建控件后清空闸门，下次同步必定告知渲染器
        /// </summary>
        public void ResetSizeGateForTabReturn()
        {
            _lastWindowId = null;
            _lastLayoutWidth = 0;
            _lastLayoutHeight = 0;
            _lastRenderMode = -1;
        }

        /// <summary>
        /// Syncs unconditionally, bypassing the size gate, and defaults to the direct render mode.
        /// </summary>
        public bool SyncRenderSizeAfterCreateWindow(string windowId, FrameworkElement host, double layoutWidth, double layoutHeight,
            int renderMode = RenderWidget.MODE_DIRECT)
        {
            return Sync(windowId, host, layoutWidth, layoutHeight, renderMode, "afterCreateWindow");
        }

        /// <summary>
        /// Always uses the Qt (CPU) render mode.
        /// </summary>
        public bool SyncRenderSizeForCpuMode(string windowId, FrameworkElement host, double layoutWidth, double layoutHeight)
        {
            return Sync(windowId, host, layoutWidth, layoutHeight, RenderWidget.MODE_QT, "cpuMode");
        }

        /// <summary>
        /// 仅当窗口、尺寸或模式与上次告知的不同才同步
        /// </summary>
        public bool SyncRenderSizeIfLayoutChanged(string windowId, FrameworkElement host, double layoutWidth, double layoutHeight, int renderMode)
        {
            // Sizes within half a pixel count as unchanged. Against a stored 800, a width of 800.3
            // is skipped but 800.6 triggers a sync.
            if (windowId == _lastWindowId && renderMode == _lastRenderMode &&
                Math.Abs(layoutWidth - _lastLayoutWidth) < 0.5 && Math.Abs(layoutHeight - _lastLayoutHeight) < 0.5)
            {
                return false;
            }
            return Sync(windowId, host, layoutWidth, layoutHeight, renderMode, "layoutChanged");
        }

        /// <summary>
        /// 渲染器新建窗口后给出共享纹理句柄：按最近同步的布局尺寸交给 GPU 控件绑定
        /// </summary>
        public void OnWindowCreated(GpuRenderControlV2 control, IntPtr sharedHandle, string windowId)
        {
            if (control == null || sharedHandle == IntPtr.Zero) return;
            // With no synced size, or after a reset, the control's current actual size is used
            // instead.
            double width = _lastLayoutWidth > 0 ? _lastLayoutWidth : control.ActualWidth;
            double height = _lastLayoutHeight > 0 ? _lastLayoutHeight : control.ActualHeight;
            NLogHelper.LogInfo(LogModuleType.GpuRender, $"[GpuPreviewSessionV2] windowCreated window={windowId} layout={width:0.##}x{height:0.##}");
            control.PresentFromQt(sharedHandle, width, height, "windowCreated");
        }

        private bool Sync(string windowId, FrameworkElement host, double layoutWidth, double layoutHeight, int renderMode, string context)
        {
            if (!RenderControlBase.TryNotifyQtRenderSize(windowId, host, layoutWidth, layoutHeight, renderMode, context))
            {
                return false;
            }
            // Stored only after a successful notification, so the gate never records a size the
            // renderer did not accept.
            _lastWindowId = windowId;
            _lastLayoutWidth = layoutWidth;
            _lastLayoutHeight = layoutHeight;
            _lastRenderMode = renderMode;
            return true;
        }
    }
}
