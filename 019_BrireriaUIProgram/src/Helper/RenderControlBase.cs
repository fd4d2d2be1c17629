/*
 * Bridges a WPF element to a native preview window named by WindowId: mouse buttons, moves, wheel
 * turns, the Delete key, layout sizes and drag/drop are turned into RtPreviewDll calls in element
 * coordinates. The constructor subscribes the lifecycle and drag events and claims the static
 * cursor target. OnLoaded hooks the parent window's message loop for horizontal wheel messages and
 * registers RenderDropHandler with GongSolutions; OnUnloaded and Dispose undo the hook, cancel
 * pending intercepted drops and call the subclass's ReleaseResources. The nested handler packs
 * drag data as JSON and maps drop actions both ways, or hands drops to DropInterceptor
 * asynchronously. Static helpers turn a layout size into logical and pixel sizes and send them to
 * setWindowRenderSize.
 */
using GongSolutions.Wpf.DragDrop;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.ViewModel.AiBeautify;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 渲染控件基类
    /// </summary>
    public abstract class RenderControlBase : FrameworkElement, IDisposable
    {
        /// <summary>
        /// Win32 query used by IsRemoteSession; it returns the metric for the given index, here a
        /// flag.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// Metric index for GetSystemMetrics; a nonzero result means the process runs inside a
        /// Remote Desktop session.
        /// </summary>
        private const int SM_REMOTESESSION = 0x1000;
        /// <summary>
        /// Win32 horizontal wheel message; WPF raises no routed event for it, so WndProc watches
        /// for it on the parent window.
        /// </summary>
        private const int WM_MOUSEHWHEEL = 0x020E;
        /// <summary>
        /// Render mode stored by SetRenderMode and passed as renderMode to setWindowRenderSize from
        /// OnSizeChanged; it stays 0 until set.
        /// </summary>
        private int _useGpuMode;

        /// <summary>
        /// Asks Windows on every read; nothing is cached, so the answer follows the session state
        /// at call time.
        /// </summary>
        public static bool IsRemoteSession
        {
            get
            {
                return GetSystemMetrics(SM_REMOTESESSION) != 0;
            }
        }


        /// <summary>
        /// Matches each GPU name by uppercase substring and returns true at the first match. A null
        /// or empty name list, no match, or any exception gives false, so a failed check never
        /// reports an old GPU. The method only returns the flag; acting on it is up to the caller.
        /// </summary>
        public static bool IsOldIncompatibleGpu()
        {
            try
            {
                var gpuNames = GpuInfoHelper.GetGpuNames();
                if (gpuNames == null || gpuNames.Count == 0)
                {
                    return false;
                }

                foreach (var gpu in gpuNames)
                {
                    // Uppercasing with the invariant culture makes the match case-insensitive and
                    // culture-independent; e.g. "AMD Radeon HD 7570" becomes "AMD RADEON HD 7570",
                    // which contains "RADEON HD 7".
                    var gpuUpper = gpu.ToUpperInvariant();

                    // 软件渲染驱动（无硬件加速能力）
                    if (gpuUpper.Contains("MICROSOFT BASIC RENDER DRIVER") ||
                        (gpuUpper.Contains("MICROSOFT") && gpuUpper.Contains("BASIC")))
                    {
                        // Reached for the exact software driver name or for any name containing
                        // both MICROSOFT and BASIC; the warning is written to both the HOOK and
                        // UIProgram log modules.
                        NLogHelper.LogWarn(LogModuleType.HOOK, $"[RenderControlBase] 检测到软件显卡({gpu})，强制使用CPU模式");
                        NLogHelper.LogWarn(LogModuleType.UIProgram, $"[RenderControlBase] 检测到软件显卡({gpu})，强制使用CPU模式");
                        return true;
                    }

                    // AMD 老旧显卡（R5 230, R7 240, HD 7000/6000 系列等）
                    if (gpuUpper.Contains("RADEON R5 230") ||
                        gpuUpper.Contains("RADEON R7 240") ||
                        gpuUpper.Contains("RADEON HD 7") ||
                        gpuUpper.Contains("RADEON HD 6") ||
                        (gpuUpper.Contains("RADEON") && gpuUpper.Contains("200")))
                    {
                        // Reached for the listed AMD substrings, or for any name containing both
                        // RADEON and 200 anywhere, e.g. "AMD Radeon R7 200 Series".
                        NLogHelper.LogWarn(LogModuleType.HOOK, $"[RenderControlBase] 检测到老显卡({gpu})，强制使用CPU模式");
                        NLogHelper.LogWarn(LogModuleType.UIProgram, $"[RenderControlBase] 检测到老显卡({gpu})，强制使用CPU模式");
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false; // 检测失败则不强制
            }
        }

        /// <summary>
        /// Only stores the mode; nothing is sent until the next OnSizeChanged call to
        /// TryNotifyQtRenderSize.
        /// </summary>
        public void SetRenderMode(int useGpu)
        {
            _useGpuMode = useGpu;
        }

        // 添加DeleteAction属性，匹配原控件的使用方式
        public Action DeleteAction { get; set; } = null;

        // Qt CursorShape 枚举值到 WPF Cursor 的映射
        // 来自 Qt 的 Qt::CursorShape 枚举
        private static class QtCursorShape
        {
            /// <summary>
            /// These are the integers that arrive in OnQtCursorShapeChanged; only 0 to 16 get
            /// dedicated cursors, and any other value ends at Arrow in ConvertQtCursorToWpf.
            /// </summary>
            public const int ArrowCursor = 0;
            public const int UpArrowCursor = 1;
            public const int CrossCursor = 2;
            public const int WaitCursor = 3;
            public const int IBeamCursor = 4;
            public const int SizeVerCursor = 5;
            public const int SizeHorCursor = 6;
            public const int SizeBDiagCursor = 7;
            public const int SizeFDiagCursor = 8;
            public const int SizeAllCursor = 9;
            public const int BlankCursor = 10;
            public const int SplitVCursor = 11;
            public const int SplitHCursor = 12;
            public const int PointingHandCursor = 13;
            public const int ForbiddenCursor = 14;
            public const int WhatsThisCursor = 15; // Qt 有这个但 WPF 没有，用 arrow 代替
            public const int BusyCursor = 16;
        }

        // 静态 WPF Cursor 映射
        private static System.Windows.Input.Cursor ConvertQtCursorToWpf(int qtCursor)
        {
            // Split cursors reuse SizeNS and SizeWE, Blank maps to Cursors.None, which hides the
            // pointer, and Busy maps to AppStarting; an unknown value such as 20 falls to the
            // default arm and gives Arrow.
            return qtCursor switch
            {
                QtCursorShape.ArrowCursor => System.Windows.Input.Cursors.Arrow,
                QtCursorShape.UpArrowCursor => System.Windows.Input.Cursors.UpArrow,
                QtCursorShape.CrossCursor => System.Windows.Input.Cursors.Cross,
                QtCursorShape.WaitCursor => System.Windows.Input.Cursors.Wait,
                QtCursorShape.IBeamCursor => System.Windows.Input.Cursors.IBeam,
                QtCursorShape.SizeVerCursor => System.Windows.Input.Cursors.SizeNS,
                QtCursorShape.SizeHorCursor => System.Windows.Input.Cursors.SizeWE,
                QtCursorShape.SizeBDiagCursor => System.Windows.Input.Cursors.SizeNESW,
                QtCursorShape.SizeFDiagCursor => System.Windows.Input.Cursors.SizeNWSE,
                QtCursorShape.SizeAllCursor => System.Windows.Input.Cursors.SizeAll,
                QtCursorShape.BlankCursor => System.Windows.Input.Cursors.None,
                QtCursorShape.SplitVCursor => System.Windows.Input.Cursors.SizeNS,
                QtCursorShape.SplitHCursor => System.Windows.Input.Cursors.SizeWE,
                QtCursorShape.PointingHandCursor => System.Windows.Input.Cursors.Hand,
                QtCursorShape.ForbiddenCursor => System.Windows.Input.Cursors.No,
                QtCursorShape.WhatsThisCursor => System.Windows.Input.Cursors.Arrow, // WPF没有直接对应，用arrow代替
                QtCursorShape.BusyCursor => System.Windows.Input.Cursors.AppStarting,
                _ => System.Windows.Input.Cursors.Arrow
            };
        }

        // 静态回调，由 Qt 调用，通过 Dispatcher 切换到 UI 线程
        private static void OnQtCursorShapeChanged(int cursorType)
        {
            // The static field is read once into a local, so clearing it in Dispose between the
            // null check and the lambda cannot make the lambda see null. BeginInvoke moves the
            // Cursor assignment onto the target's UI thread without blocking the calling thread.
            var target = _currentCursorTarget;
            if (target != null)
            {
                target.Dispatcher.BeginInvoke(() =>
                {
                    target.Cursor = ConvertQtCursorToWpf(cursorType);
                });
            }
        }

        // 当前绑定游标回调的渲染控件实例（静态，支持单例场景）
        private static RenderControlBase _currentCursorTarget;

        /// <summary>
        /// 初始化 Qt 光标变化回调绑定。
        /// 调用后 Qt 游标改变时会自动更新绑定的 WPF 控件 Cursor 属性。
        /// </summary>
        public static void InitializeCursorCallback()
        {
            // Registers one static callback; cursor changes then apply to whichever instance was
            // constructed most recently, because the constructor overwrites _currentCursorTarget.
            RtPreviewDll.setCursorShapeCallback(OnQtCursorShapeChanged);
        }


        /// <summary>
        /// When null or empty, mouse, wheel, size and drag/drop forwarding all return early without
        /// calling RtPreviewDll.
        /// </summary>
        public string WindowId { get; set; }

        // 释放时，对应的釋放內容
        protected abstract void ReleaseResources();

        /// <summary>
        /// 控件是否已被销毁
        /// </summary>
        protected bool _isDisposed = false;

        // 释放
        public virtual void Dispose()
        {
            // Second and later calls return at once, so Dispose can be called repeatedly.
            if (_isDisposed) return;

            // The finally block runs even if DetachWndProcHook or ReleaseResources throws; the
            // flag and unsubscriptions still happen, and the exception still propagates.
            try
            {
                DetachWndProcHook();
                ReleaseResources();
            }
            finally
            {
                _isDisposed = true;
                // Unsubscribing Loaded keeps a later load from hooking the window again on a
                // disposed control.
                Loaded -= OnLoaded;
                Unloaded -= OnUnloaded;
                SizeChanged -= OnSizeChanged;
                DropInterceptor = null;
                DeleteAction = null;
                // Cleared only if this instance still holds the cursor target; a later-constructed
                // instance keeps its claim.
                if (_currentCursorTarget == this)
                {
                    _currentCursorTarget = null;
                }
                // Pending intercepted drops see the cancellation; after Dispose the source is not
                // replaced, because OnLoaded returns early once _isDisposed is set.
                _dropLifetimeCts.Cancel();
                _dropLifetimeCts.Dispose();
            }
        }

        /// <summary>
        /// Created once in the constructor and registered with GongSolutions on every load.
        /// </summary>
        public RenderDropHandler DropHandler { get; private set; }
        /// <summary>
        /// Optional; when its CanHandle accepts the dragged data, Drop sends the data to it instead
        /// of the native window.
        /// </summary>
        public IRenderDropInterceptor DropInterceptor { get; set; }

        /// <summary>
        /// 控件生命周期内有效的 CTS，控件销毁时取消，防止异步拖入操作
        /// 在应用已经关闭时还访问已卸载的 Qt 渲染窗口
        /// </summary>
        private CancellationTokenSource _dropLifetimeCts = new();

        // 拖拽状态由 WPF 事件管理（替代原 native static 变量）
        internal bool _isDragging = false;
        /// <summary>
        /// Parent window source carrying the WndProc hook; null whenever no hook is attached, which
        /// DetachWndProcHook relies on.
        /// </summary>
        private HwndSource _hwndSource;

        /// <summary>
        /// Focusable lets Focus() on a button press succeed, so that OnKeyDown sees IsFocused and
        /// the Delete key works.
        /// </summary>
        protected RenderControlBase()
        {
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            SizeChanged += OnSizeChanged;
            IsHitTestVisible = true;
            Focusable = true;

            // Every new instance takes over the static cursor target from the previous one.
            _currentCursorTarget = this;
            DropHandler = new RenderDropHandler(this);
            // Plain WPF drag events run alongside GongSolutions to keep _isDragging and
            // _isInterceptedDragging current.
            DragEnter += OnDragEnterForLeave;
            DragLeave += OnDragLeaveForLeave;
        }

        // 拖拽状态跟踪（内部使用）
        internal bool _isInterceptedDragging = false;

        /// <summary>
        /// Sets the drag flag and asks the interceptor once per entry whether it owns this data;
        /// with no interceptor the intercepted flag is false.
        /// </summary>
        private void OnDragEnterForLeave(object sender, DragEventArgs e)
        {
            // 标记拖拽进入（GongSolutions 可能会跳过 DragLeave）
            _isDragging = true;
            // 检查是否为拦截型拖拽
            _isInterceptedDragging = DropInterceptor?.CanHandle(e.Data) ?? false;
        }

        /// <summary>
        /// Sends a leave only after an entry was seen, for a drag that is not intercepted, with a
        /// WindowId set. The flag is always cleared afterwards, so a second DragLeave without a new
        /// DragEnter sends nothing from this handler.
        /// </summary>
        private void OnDragLeaveForLeave(object sender, DragEventArgs e)
        {
            // 拖拽离开时通知 Qt
            if (_isDragging && !_isInterceptedDragging && !string.IsNullOrEmpty(WindowId))
            {
                try
                {
                    RtPreviewDll.sendDragLeaveEvent();
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.UIProgram, $"[{GetType().Name}] OnDragLeave异常", ex);
                }
            }
            _isDragging = false;
        }

        /// <summary>
        /// May run several times as the element enters and leaves the visual tree; after Dispose it
        /// does nothing.
        /// </summary>
        protected virtual void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isDisposed) return;
            try
            {
                // 每轮生命周期重新创建 CTS（上一轮在 OnUnloaded 中已 cancel）
                if (_dropLifetimeCts.IsCancellationRequested)
                {
                    // A cancelled source cannot be reset, so each load cycle gets a fresh one;
                    // drops queued in the previous cycle stay cancelled.
                    _dropLifetimeCts.Dispose();
                    _dropLifetimeCts = new CancellationTokenSource();
                }

                // Detaching first keeps repeated loads from leaving WndProc registered twice, or
                // on an old window.
                DetachWndProcHook();

                // GetWindow returns null when the element is not hosted in a Window; then no hook
                // is added and horizontal wheel messages are not forwarded.
                Window parentWindow = Window.GetWindow(this);
                if (parentWindow != null)
                {
                    // The hook goes on the top-level window because this element has no HWND of
                    // its own and the wheel message is delivered to the window.
                    _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(parentWindow).Handle);
                    _hwndSource?.AddHook(WndProc);
                }

                // 配置 GongSolutions DragDrop
                GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(this, DropHandler);
                // Without this flag GongSolutions does not route drags over this element to
                // DropHandler.
                GongSolutions.Wpf.DragDrop.DragDrop.SetIsDropTarget(this, true);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UIProgram, $"[{GetType().Name}] OnLoaded异常", ex);
            }
        }

        /// <summary>
        /// Runs ReleaseResources on every unload as well as in Dispose, so subclasses must tolerate
        /// repeated calls. Cancel is skipped after Dispose because the source is already disposed
        /// there and Cancel would throw ObjectDisposedException.
        /// </summary>
        protected virtual void OnUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                DetachWndProcHook();
                if (!_isDisposed)
                {
                    _dropLifetimeCts.Cancel();
                }
                ReleaseResources();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UIProgram, $"[{GetType().Name}] OnUnloaded异常", ex);
            }
        }

        /// <summary>
        /// Sees every message of the parent window but acts only on horizontal wheel messages; it
        /// always returns IntPtr.Zero and sets handled only when the pointer is over this control.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_MOUSEHWHEEL)
            {
                if (!string.IsNullOrEmpty(WindowId))
                {
                    // 提取水平滚动参数
                    int delta = -((short)((wParam.ToInt64() >> 16) & 0xFFFF));
                    // The wParam high word holds the signed wheel delta, negated above, so 120
                    // becomes -120. lParam packs screen x and y as signed 16-bit words; the short
                    // cast keeps negative coordinates, e.g. low word 0xFFF6 gives x = -10.
                    var x = (short)(lParam.ToInt64() & 0xFFFF);
                    var y = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
                    var screenPoint = new Point(x, y);
                    // Converts physical screen pixels to this element's device-independent
                    // coordinates, so the bounds check can use ActualWidth and ActualHeight.
                    var pos = PointFromScreen(screenPoint);

                    // Messages outside the control stay unhandled and reach the rest of the
                    // window.
                    if (pos.X >= 0 && pos.X < ActualWidth && pos.Y >= 0 && pos.Y < ActualHeight)
                    {
                        bool isControlPressed = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                        // The horizontal amount goes in the xDelta slot with yDelta 0, the same
                        // argument order as OnMouseWheel.
                        RtPreviewDll.sendMouseWheelEvent((int)pos.X, (int)pos.Y, delta, 0, isControlPressed);
                        handled = true;
                    }
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Can be called repeatedly; nulling the field after removal prevents a second RemoveHook.
        /// </summary>
        private void DetachWndProcHook()
        {
            if (_hwndSource == null)
            {
                return;
            }

            _hwndSource.RemoveHook(WndProc);
            _hwndSource = null;
        }

        /// <summary>
        /// GpuRenderControlV2 returns at once, skipping both invalidation and notification.
        /// Zero-size changes are ignored. ActualWidth and ActualHeight are preferred, with NewSize
        /// used when they are still 0; the bool from TryNotifyQtRenderSize is ignored because
        /// failures are logged there.
        /// </summary>
        protected virtual void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this is GpuRenderControlV2)
            {
                return;
            }

            try
            {
                if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
                {
                    // 使VisualObject失效，下次渲染时重绘
                    InvalidateVisual();

                    // 通知Qt更新渲染大小
                    if (!string.IsNullOrEmpty(WindowId))
                    {
                        TryNotifyQtRenderSize(
                            WindowId,
                            this,
                            ActualWidth > 0 ? ActualWidth : e.NewSize.Width,
                            ActualHeight > 0 ? ActualHeight : e.NewSize.Height,
                            _useGpuMode,
                            $"{GetType().Name}.OnSizeChanged");
                    }
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UIProgram, $"[{GetType().Name}] OnSizeChanged异常", ex);
            }
        }


        // ==================== 鼠标事件处理 ====================

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Button code 1 is left and 2 is right, and coordinates are truncated to whole units.
            // Capturing the mouse makes the matching release arrive here even if the pointer
            // leaves the control.
            base.OnMouseLeftButtonDown(e);
            if (string.IsNullOrEmpty(WindowId)) return;

            try
            {
                var pos = e.GetPosition(this);
                RtPreviewDll.sendMousePressEvent((int)pos.X, (int)pos.Y, 1);
                CaptureMouse();
                Focus(); // 设置焦点以接收键盘事件
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UIProgram, $"[{GetType().Name}] OnMouseLeftButtonDown异常", ex);
            }
        }

        /// <summary>
        /// Sends the release for button 1 and ends the capture taken on press.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (string.IsNullOrEmpty(WindowId)) return;

            try
            {
                var pos = e.GetPosition(this);
                RtPreviewDll.sendMouseReleaseEvent((int)pos.X, (int)pos.Y, 1);
                ReleaseMouseCapture();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UIProgram, $"[{GetType().Name}] OnMouseLeftButtonUp异常", ex);
            }
        }

        /// <summary>
        /// Right-button press uses code 2 and also captures the mouse and takes focus.
        /// </summary>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            if (string.IsNullOrEmpty(WindowId)) return;

            try
            {
                var pos = e.GetPosition(this);
                RtPreviewDll.sendMousePressEvent((int)pos.X, (int)pos.Y, 2);
                CaptureMouse();
                Focus(); // 设置焦点以接收键盘事件
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UIProgram, $"[{GetType().Name}] OnMouseRightButtonDown异常", ex);
            }
        }

        /// <summary>
        /// Sends the release for button 2 and ends the capture.
        /// </summary>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            if (string.IsNullOrEmpty(WindowId)) return;

            try
            {
                var pos = e.GetPosition(this);
                RtPreviewDll.sendMouseReleaseEvent((int)pos.X, (int)pos.Y, 2);
                ReleaseMouseCapture();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UIProgram, $"[{GetType().Name}] OnMouseRightButtonUp异常", ex);
            }
        }

        /// <summary>
        /// Sent on every move while WindowId is set, including with no buttons pressed (mask 0);
        /// the mask bits are left 0x1, right 0x2 and middle 0x4, so left plus middle gives 5.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (string.IsNullOrEmpty(WindowId)) return;

            try
            {
                var pos = e.GetPosition(this);
                int buttonMask = 0;
                if (e.LeftButton == MouseButtonState.Pressed)
                    buttonMask |= 0x1;
                if (e.RightButton == MouseButtonState.Pressed)
                    buttonMask |= 0x2;
                if (e.MiddleButton == MouseButtonState.Pressed)
                    buttonMask |= 0x4;

                RtPreviewDll.sendMouseMoveEvent((int)pos.X, (int)pos.Y, buttonMask);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UIProgram, $"[{GetType().Name}] OnMouseMove异常", ex);
            }
        }

        /// <summary>
        /// Holding Alt sends the vertical delta as horizontal, e.g. Alt with one notch of 120 gives
        /// xDelta 120 and yDelta 0. Marking the event handled keeps ancestors from also scrolling.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (string.IsNullOrEmpty(WindowId)) return;

            try
            {
                var pos = e.GetPosition(this);
                bool isControlPressed = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                bool isAltPressed = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;

                int xDelta = isAltPressed ? e.Delta : 0;
                int yDelta = isAltPressed ? 0 : e.Delta;

                RtPreviewDll.sendMouseWheelEvent((int)pos.X, (int)pos.Y, xDelta, yDelta, isControlPressed);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UIProgram, $"[{GetType().Name}] OnMouseWheel异常", ex);
            }
        }

        // ==================== 键盘事件处理 ====================

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Requires this element to hold focus itself, which the button-press handlers set;
            // Delete is marked handled even when DeleteAction is null.
            if (!IsFocused) return;

            // 处理删除键（替代原控件的消息循环中的VK_DELETE处理）
            if (e.Key == Key.Delete)
            {
                DeleteAction?.Invoke();
                e.Handled = true;
            }
        }

        // ==================== 拖放（统一逻辑在 RenderDropHandler） ====================

        private void QueueInterceptedDrop(IDataObject dataObject, Point viewportPoint, Size viewportSize)
        {
            // Fire-and-forget: the task is discarded, and the token is read now, so a later unload
            // or Dispose of this load cycle cancels it.
            _ = HandleInterceptedDropSafeAsync(dataObject, viewportPoint, viewportSize, _dropLifetimeCts.Token);
        }

        /// <summary>
        /// Wraps the drop so that no exception escapes the discarded task; cancellation is treated
        /// as normal control teardown.
        /// </summary>
        private async Task HandleInterceptedDropSafeAsync(IDataObject dataObject, Point viewportPoint, Size viewportSize, CancellationToken cancellationToken)
        {
            try
            {
                // ConfigureAwait(false) lets the rest run off the UI thread; the only work after
                // it is logging.
                await RenderDropHandler.TryHandleInterceptedDropAsync(
                    dataObject,
                    viewportPoint,
                    viewportSize,
                    DropInterceptor,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // 控件已销毁，正常取消，不记录为错误
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautifyVPlayerEditorPanels, "【AiBeautify】【EditorPanels】处理编辑器拖放失败。", ex);
            }
        }

        /// <summary>
        /// 渲染控件的拖放处理器，使用 GongSolutions.WPF.DragDrop IDropTarget 接口
        /// 负责将 WPF DataObject 转换为 MIME JSON 传递给 Qt
        /// </summary>
        public class RenderDropHandler : IDropTarget
        {
            /// <summary>
            /// Back-reference used to read WindowId, ActualWidth, ActualHeight and DropInterceptor,
            /// and to reset the control's drag flags.
            /// </summary>
            private readonly RenderControlBase _control;
            /// <summary>
            /// False until the first DragOver of a drag; it picks sendDragEnterEvent over
            /// sendDragMoveEvent and is reset on every Drop and DragLeave path.
            /// </summary>
            private bool _hasEntered;

            public RenderDropHandler(RenderControlBase control)
            {
                _control = control;
            }

            // ==================== Qt::DropAction 值映射 ====================
            private static class DropActions
            {
                /// <summary>
                /// Bit values of the native drop actions, combined with OR.
                /// </summary>
                public const int None = 0;
                public const int Copy = 1;
                public const int Move = 2;
                public const int Link = 4;
            }

            /// <summary>
            /// 将 WPF DragDropEffects 转换为 Qt::DropActions（整数）
            /// </summary>
            private static int ConvertToDropAction(DragDropEffects effects)
            {
                // Maps each WPF flag to its bit; e.g. Copy plus Move gives 1 | 2 = 3, and any
                // other flag such as Scroll is dropped.
                int qtAction = DropActions.None;
                if (effects.HasFlag(DragDropEffects.Copy)) qtAction |= DropActions.Copy;
                if (effects.HasFlag(DragDropEffects.Move)) qtAction |= DropActions.Move;
                if (effects.HasFlag(DragDropEffects.Link)) qtAction |= DropActions.Link;
                return qtAction;
            }

            /// <summary>
            /// 将 Qt::DropActions（整数）转换回 WPF DragDropEffects
            /// </summary>
            private static DragDropEffects ConvertFromDropAction(int action)
            {
                // Reverse mapping; e.g. 5 gives Copy plus Link, 0 gives None, and unknown bits are
                // ignored.
                var effects = DragDropEffects.None;
                if ((action & DropActions.Copy) != 0) effects |= DragDropEffects.Copy;
                if ((action & DropActions.Move) != 0) effects |= DragDropEffects.Move;
                if ((action & DropActions.Link) != 0) effects |= DragDropEffects.Link;
                return effects;
            }

            /// <summary>
            /// 将 IDropInfo.Data 中的 WPF 数据转换为 MIME JSON 字符串
            /// </summary>
            private static string ConvertDropInfoDataToMimeJson(IDropInfo dropInfo)
            {
                // Builds a JSON object with optional keys urls (string array), text and html,
                // omitting missing or empty formats; with no data object the result is the empty
                // object "{}".
                var data = new Dictionary<string, object>();
                var dataObject = GetDataObject(dropInfo);
                if (dataObject == null)
                {
                    return JsonSerializer.Serialize(data);
                }

                // 使用 DataFormats.FileDrop 枚举值（替代字符串 "FileDrop"）
                if (dataObject.GetDataPresent(DataFormats.FileDrop))
                {
                    // The as-cast gives null for anything other than a string array, and that case
                    // is skipped.
                    var files = dataObject.GetData(DataFormats.FileDrop) as string[];
                    if (files != null && files.Length > 0)
                    {
                        data["urls"] = files;
                    }
                }

                if (dataObject.GetDataPresent(DataFormats.Text))
                {
                    var text = dataObject.GetData(DataFormats.Text) as string;
                    if (!string.IsNullOrEmpty(text))
                    {
                        data["text"] = text;
                    }
                }

                if (dataObject.GetDataPresent(DataFormats.Html))
                {
                    var html = dataObject.GetData(DataFormats.Html) as string;
                    if (!string.IsNullOrEmpty(html))
                    {
                        data["html"] = html;
                    }
                }

                // UnicodeText only fills text when Text gave nothing, so when both exist the Text
                // value is kept.
                if (dataObject.GetDataPresent(DataFormats.UnicodeText))
                {
                    var unicodeText = dataObject.GetData(DataFormats.UnicodeText) as string;
                    if (!string.IsNullOrEmpty(unicodeText) && !data.ContainsKey("text"))
                    {
                        data["text"] = unicodeText;
                    }
                }

                return JsonSerializer.Serialize(data);
            }

            /// <summary>
            /// Returns false without calling HandleDropAsync when there is no interceptor or
            /// CanHandle rejects the data, and true once the interceptor finishes; its exceptions
            /// and cancellations reach the caller.
            /// </summary>
            public static async Task<bool> TryHandleInterceptedDropAsync(
                IDataObject dataObject,
                Point viewportPoint,
                Size viewportSize,
                IRenderDropInterceptor interceptor,
                CancellationToken cancellationToken)
            {
                if (interceptor == null || !interceptor.CanHandle(dataObject))
                {
                    return false;
                }

                await interceptor.HandleDropAsync(
                    dataObject,
                    viewportPoint,
                    viewportSize,
                    cancellationToken).ConfigureAwait(false);

                return true;
            }

            // ==================== IDropTarget 实现 ====================

            public void DragOver(IDropInfo dropInfo)
            {
                // With no WindowId the drag is refused, so no drop effect is shown, and it is
                // marked not handled.
                if (string.IsNullOrEmpty(_control.WindowId))
                {
                    dropInfo.Effects = DragDropEffects.None;
                    dropInfo.NotHandled = true;
                    return;
                }

                try
                {
                    // 捕获归一化的鼠标位置（GongSolutions 已将坐标归一化）
                    var pos = dropInfo.DropPosition;

                    // 将 WPF DataObject 转换为 MIME JSON
                    string mimeJson = ConvertDropInfoDataToMimeJson(dropInfo);

                    // 在进入拖放调用 C++ 之前捕获字符串，防止 WPF 回收拖放的 DataObject
                    string safeWindowId = _control.WindowId ?? string.Empty;

                    // The first DragOver after entry or reset sends an enter offering all three
                    // actions; later ones send moves with the effects GongSolutions computed. The
                    // MIME JSON is rebuilt on every call.
                    if (!_hasEntered)
                    {
                        // 首次拖入：通知 Qt 拖拽进入
                        int proposedActions = ConvertToDropAction(DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
                        int acceptedActions = RtPreviewDll.sendDragEnterEvent(
                            (int)pos.X, (int)pos.Y, mimeJson, proposedActions);

                        // Effects show only what the native side accepted; an accepted value of 0
                        // shows no-drop.
                        dropInfo.Effects = ConvertFromDropAction(acceptedActions);
                        _hasEntered = true;

                        NLogHelper.LogInfo($"[DragTrace] Target DragEnter, windowId={safeWindowId}, pos=({(int)pos.X},{(int)pos.Y}), proposed={proposedActions}, accepted={acceptedActions}, mimeLength={mimeJson.Length}");
                    }
                    else
                    {
                        // 使用 dropInfo.Effects 作为可用操作（GongSolutions 会自动检测 Ctrl/Shift）
                        // 如果 Effects 为 None，则提供 Copy/Move/Link 全部操作
                        var effects = dropInfo.Effects;
                        // An empty effect set is widened to all three actions, i.e. proposed value
                        // 1 | 2 | 4 = 7.
                        if (effects == DragDropEffects.None)
                            effects = DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link;

                        int proposedActions = ConvertToDropAction(effects);

                        int acceptedActions = RtPreviewDll.sendDragMoveEvent(
                            (int)pos.X, (int)pos.Y, mimeJson, proposedActions);

                        dropInfo.Effects = ConvertFromDropAction(acceptedActions);

                        NLogHelper.LogDebug($"[DragTrace] Target DragMove, windowId={safeWindowId}, pos=({(int)pos.X},{(int)pos.Y}), proposed={proposedActions}, accepted={acceptedActions}");
                    }

                    dropInfo.NotHandled = false;
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.UIProgram, "[RenderDropHandler] DragOver异常", ex);
                    dropInfo.Effects = DragDropEffects.None;
                    dropInfo.NotHandled = true;
                }
            }

            /// <summary>
            /// Intercepted data is checked first and queued asynchronously with the drop point and
            /// the control's current size; in that case no native drop event is sent.
            /// </summary>
            public void Drop(IDropInfo dropInfo)
            {
                if (string.IsNullOrEmpty(_control.WindowId))
                {
                    dropInfo.NotHandled = true;
                    _hasEntered = false;
                    _control._isDragging = false;
                    return;
                }

                try
                {
                    var pos = dropInfo.DropPosition;

                    var interceptedData = GetDataObject(dropInfo);
                    if (interceptedData != null && _control.DropInterceptor?.CanHandle(interceptedData) == true)
                    {
                        _control.QueueInterceptedDrop(interceptedData, pos, new Size(_control.ActualWidth, _control.ActualHeight));
                        dropInfo.NotHandled = false;
                        _hasEntered = false;
                        _control._isDragging = false;
                        return;
                    }

                    string mimeJson = ConvertDropInfoDataToMimeJson(dropInfo);
                    // Uses the effects left by the last DragOver, i.e. what the native side last
                    // accepted.
                    int dropAction = ConvertToDropAction(dropInfo.Effects);

                    string safeWindowId = _control.WindowId ?? string.Empty;

                    bool handled = RtPreviewDll.sendDropEvent(
                        (int)pos.X, (int)pos.Y, mimeJson, dropAction);

                    // Marked not handled when the native side reports false.
                    dropInfo.NotHandled = !handled;
                    NLogHelper.LogInfo($"[DragTrace] Target Drop, windowId={safeWindowId}, pos=({(int)pos.X},{(int)pos.Y}), dropAction={dropAction}, handled={handled}, mimeLength={mimeJson.Length}");

                    // Every exit path resets both flags, so the next drag starts again with an
                    // enter event.
                    _hasEntered = false;
                    _control._isDragging = false;
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.UIProgram, "[RenderDropHandler] Drop异常", ex);
                    dropInfo.NotHandled = true;
                    _hasEntered = false;
                    _control._isDragging = false;
                }
            }

            public void DragLeave(IDropInfo dropInfo)
            {
                // When DragEnter found the drag intercepted, no leave is sent to the native side
                // from here; the entry state is still reset.
                if (_control._isInterceptedDragging)
                {
                    dropInfo.NotHandled = false;
                    _hasEntered = false;
                    return;
                }

                if (string.IsNullOrEmpty(_control.WindowId))
                {
                    dropInfo.NotHandled = true;
                    _hasEntered = false;
                    return;
                }

                try
                {
                    // Reached only with a WindowId; _hasEntered is reset whether or not the call
                    // throws.
                    RtPreviewDll.sendDragLeaveEvent();
                    NLogHelper.LogInfo("[DragTrace] Target DragLeave");
                    _hasEntered = false;
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.UIProgram, "[RenderDropHandler] DragLeave 异常", ex);
                    dropInfo.NotHandled = true;
                    _hasEntered = false;
                }
            }
            /// <summary>
            /// Takes the first available data object, trying DragInfo.DataObject and then Data, and
            /// otherwise lets AiBeautifyEditorDragHandler.TryCreateDataObject convert the raw data;
            /// it returns null when conversion fails.
            /// </summary>
            private static IDataObject GetDataObject(IDropInfo dropInfo)
            {
                var dragInfoData = dropInfo.DragInfo?.DataObject;
                if (dragInfoData is IDataObject dragInfoDataObject)
                {
                    return dragInfoDataObject;
                }

                if (dropInfo.Data is IDataObject dirDataObject)
                {
                    return dirDataObject;
                }

                // The raw source is the first non-null of DragInfo.DataObject, DragInfo.Data and
                // Data.
                var sourceData = dragInfoData ?? dropInfo.DragInfo?.Data ?? dropInfo.Data;
                return AiBeautifyEditorDragHandler.TryCreateDataObject(sourceData, out var dataObject) ? dataObject : null;
            }
        }

        /// <summary>
        /// Keeps the logical size in device-independent units together with the pixel size and the
        /// DPI scale used to derive it.
        /// </summary>
        public readonly struct PreviewRenderSize
        {
            public PreviewRenderSize(float logicalWidth, float logicalHeight, int pixelWidth, int pixelHeight, double dpiScaleX, double dpiScaleY)
            {
                LogicalWidth = logicalWidth;
                LogicalHeight = logicalHeight;
                PixelWidth = pixelWidth;
                PixelHeight = pixelHeight;
                DpiScaleX = dpiScaleX;
                DpiScaleY = dpiScaleY;
            }

            public float LogicalWidth { get; }

            public float LogicalHeight { get; }

            public int PixelWidth { get; }

            public int PixelHeight { get; }

            public double DpiScaleX { get; }

            public double DpiScaleY { get; }
        }

        /// <summary>
        /// Non-positive or NaN sizes default to 800x600 logical units. Pixels are logical size
        /// times scale, rounded up and at least 1; e.g. 333.3 wide at scale 1.25 gives 416.6, so
        /// 417 pixels.
        /// </summary>
        public static PreviewRenderSize GetRenderSize(Visual visual, double width, double height)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(visual);
            double logicalWidth = width > 0 ? width : 800;
            double logicalHeight = height > 0 ? height : 600;

            return new PreviewRenderSize(
                (float)logicalWidth,
                (float)logicalHeight,
                Math.Max(1, (int)Math.Ceiling(logicalWidth * dpi.DpiScaleX)),
                Math.Max(1, (int)Math.Ceiling(logicalHeight * dpi.DpiScaleY)),
                dpi.DpiScaleX,
                dpi.DpiScaleY);
        }

        /// <summary>
        /// Sends logical and pixel sizes for a window; a result of 0 counts as success and is
        /// logged to two modules, while any other result is logged as an error and returns false.
        /// context appears only in the log text.
        /// </summary>
        public static bool TryNotifyQtRenderSize(
            string windowId,
            Visual visual,
            double layoutWidth,
            double layoutHeight,
            int renderMode,
            string context)
        {
            if (string.IsNullOrWhiteSpace(windowId))
            {
                return false;
            }

            // Rejects bad sizes before GetRenderSize, which would otherwise replace a zero width
            // with 800 and send that size.
            if (layoutWidth <= 0 ||
                layoutHeight <= 0 ||
                double.IsNaN(layoutWidth) ||
                double.IsNaN(layoutHeight) ||
                double.IsInfinity(layoutWidth) ||
                double.IsInfinity(layoutHeight))
            {
                return false;
            }

            PreviewRenderSize size = GetRenderSize(visual, layoutWidth, layoutHeight);
            int result = RtPreviewDll.setWindowRenderSize(
                windowId,
                size.LogicalWidth,
                size.LogicalHeight,
                size.PixelWidth,
                size.PixelHeight,
                renderMode);

            if (result != 0)
            {
                NLogHelper.LogError(
                    LogModuleType.UIProgram,
                    $"[RenderControlBase] setWindowRenderSize失败 context={context} WindowId={windowId} " +
                    $"logical={size.LogicalWidth:F0}x{size.LogicalHeight:F0} " +
                    $"pixel={size.PixelWidth}x{size.PixelHeight} mode={renderMode} result={result}");
                return false;
            }

            NLogHelper.LogInfo(
                LogModuleType.UIProgram,
                $"[RenderControlBase] setWindowRenderSize ok context={context} WindowId={windowId} " +
                $"logical={size.LogicalWidth:F0}x{size.LogicalHeight:F0} " +
                $"pixel={size.PixelWidth}x{size.PixelHeight} mode={renderMode}");
            NLogHelper.LogInfo(LogModuleType.HOOK, $"[RenderDiag] setWindowRenderSize context={context} pixel={size.PixelWidth}x{size.PixelHeight} mode={renderMode}");
            return true;
        }
    }
}
