/*
 * Runs the main window's own chrome: dragging by the title area, restoring from a maximized state
 * when such a drag starts, resizing from the edges through system size commands, and a manual
 * maximize that fills the monitor's working area and hides the maximize button. The minimum and
 * maximum size follow the current monitor's working area. While the physical left button is held,
 * those updates are deferred, then flushed on a button-up mouse move or after DragMove returns. A
 * WndProc hook handles restore, activation, font, setting and display messages. Taskbar restores
 * pass a time gate, and activation and display changes are debounced by DispatcherTimers before
 * "MainWindowActivatedStable" and "DisplayTopologyStable" are published through MessageCenter.
 * Closing can ask for confirmation during device upgrades or unfinished AI work, then saves the
 * shared play-list editor and kills same-named processes before Close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Base.MessageCenter;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Helper;
using Brireria.Base.Uitls.Models;

namespace Main
{
    public partial class MainWindow
    {
        /// <summary>
        /// Created in the constructor and also set as DataContext; Loaded and Unloaded reach it
        /// through DataContext to hook and unhook OnActivateWindow.
        /// </summary>
        private readonly MainWindowViewModel _viewModel;
        /// <summary>
        /// Captured right after InitializeComponent, so it holds the XAML minimum;
        /// UpdateMinSizeByCurrentScreen falls back to these two values whenever the monitor's
        /// working area is large enough.
        /// </summary>
        private readonly double _defaultMinWidth;
        private readonly double _defaultMinHeight;
        /// <summary>
        /// Set when the title area is pressed while maximized; the restore waits in
        /// Window_MouseMove until the pointer passes the system drag distance, so a plain click or
        /// double click does not restore the window.
        /// </summary>
        private bool _pendingMaximizedDragRestore;
        /// <summary>
        /// Press position in window DIPs: its X is turned into a horizontal ratio for the restored
        /// window, and its Y becomes the restored window's top offset from the cursor.
        /// </summary>
        private System.Windows.Point _maximizedDragStartPoint;
        /// <summary>
        /// True from the moment RestoreForDragAndContinue posts its dispatcher callback until that
        /// callback finishes; Grid_MouseDown ignores presses in between so a second drag cannot
        /// start mid-restore.
        /// </summary>
        private bool _isRestoringForDrag;
        /// <summary>
        /// Marks a size-limit refresh that was requested while the left button was down;
        /// FlushPendingMinSizeUpdateIfNeeded runs it once the button is up.
        /// </summary>
        private bool _pendingMinSizeRefresh;
        /// <summary>
        /// False until the first visual-tree walk that starts at the window has recorded the resize
        /// cursors; Loaded resets it so that walk happens again over the loaded tree.
        /// </summary>
        private bool _borderCursorsInitialized;

        #region DLL

        /// <summary>
        /// Used with SendMessage by DragResize: releasing WPF's mouse capture first lets the system
        /// size loop take the mouse.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Virtual-key code of the left mouse button, read through GetAsyncKeyState for the
        /// physical button state rather than WPF's event state.
        /// </summary>
        private const int VkLButton = 0x01;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Callers must set cbSize to the struct size before calling, as MaximizeToWorkingArea
        /// does.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowInfo(IntPtr hwnd, ref WINDOWINFO pwi);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// 获取鼠标指针的坐标
        /// </summary>
        /// <param name="lpPoint"></param>
        /// <returns></returns>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out Point lpPoint);

        /// <summary>
        /// 根据窗口类名和窗口名获取窗口句柄
        /// </summary>
        /// <param name="lpClassName"></param>
        /// <param name="lpWindowName"></param>
        /// <returns></returns>
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        // ===== 常量定义 =====
        private const int WM_SYSCOMMAND = 0x0112;
        /// <summary>
        /// The WM_SYSCOMMAND branch compares against these after masking wParam with 0xFFF0,
        /// because the system uses the low four bits of the command.
        /// </summary>
        private const int SC_RESTORE = 0xF120;
        private const int SC_MINIMIZE = 0xF020;
        private const int WM_ACTIVATE = 0x0006;
        private const int WM_NCACTIVATE = 0x0086;
        private const int WM_FONTCHANGE = 0x001D;
        private const int WM_SETTINGCHANGE = 0x001A;

        /// <summary>
        /// HandleTaskbarClick drops a restore request when TryAccept refuses it, and WM_ACTIVATE
        /// with a deactivation calls Reset on it.
        /// </summary>
        private readonly ActivationRestoreGate _activationRestoreGate = new(TimeSpan.FromMilliseconds(500));
        /// <summary>
        /// True only during the synchronous part of HandleTaskbarClick; because the actual restore
        /// is posted to the dispatcher, the flag is already false when that restore runs.
        /// </summary>
        private bool _isHandlingActivation = false;

        #endregion DLL

        #region 常量

        private const int WM_DISPLAYCHANGE = 0x007E;
        /// <summary>
        /// Debounce for display changes: each transition restarts a 2000 ms timer, and only the
        /// quiet period after the last one publishes "DisplayTopologyStable".
        /// </summary>
        private const int DisplayTopologyStableDelayMs = 2000;
        private DispatcherTimer? _displayStableTimer;
        private string? _pendingDisplayStableSource;
        /// <summary>
        /// Epoch copied when the stable timer was last scheduled, so the stable message carries the
        /// epoch of the latest transition.
        /// </summary>
        private int _pendingDisplayStableEpoch;
        /// <summary>
        /// Incremented on every display transition and published with "DisplayTopologyChanged",
        /// letting listeners match a stable message to the change it closes.
        /// </summary>
        private int _displayTopologyEpoch;
        /// <summary>
        /// Last WM_DISPLAYCHANGE width, height and bits per pixel, kept only for the log lines of
        /// later transitions and of the stable tick.
        /// </summary>
        private int _pendingDisplayChangeWidth;
        private int _pendingDisplayChangeHeight;
        private int _pendingDisplayChangeBpp;

        #endregion 常量

        public MainWindow()
        {
            // Must run first: the buttons referenced below and the XAML MinWidth/MinHeight only
            // exist after it.
            InitializeComponent();
            // The window buttons' art is a blank placeholder, so each shows its action as text.
            btnMin.SetResourceReference(ContentProperty, "MainWindow_Minimize");
            btnmax.SetResourceReference(ContentProperty, "MainWindow_Maximize");
            btnReset.SetResourceReference(ContentProperty, "MainWindow_Restore");
            closebtn.SetResourceReference(ContentProperty, "Common_Close");
            // Reads the Instance property only for its side effect; the returned value is
            // discarded.
            _ = Brireria.UI.Common.View.CommonSavingMask.Instance;
            // Taken before anything else changes MinWidth/MinHeight, so these stay the XAML
            // defaults for the window's lifetime.
            _defaultMinWidth = MinWidth;
            _defaultMinHeight = MinHeight;
            _viewModel = new MainWindowViewModel();
            DataContext = _viewModel;
            // Activation schedules the debounced "MainWindowActivatedStable" message; deactivation
            // cancels it and closes any open canvas context menu.
            Activated += MainWindow_OnActivated;
            Deactivated += MainWindow_OnDeactivated;
        }
        /// <summary>
        /// Last normal bounds, saved when BtnReset_Click maximizes and read when it restores or
        /// when a drag restores; the 1366x768 at 100,100 defaults apply if a restore happens before
        /// any save.
        /// </summary>
        private double _lastMinimumWidth = 1366;
        private double _lastMinimumHeight = 768;
        private double _lastMinimumLeft = 100;
        private double _lastMinimumTop = 100;
        // 保存原始光标
        private readonly Dictionary<Border, Cursor> _originalBorderCursors = new();
        /// <summary>
        /// Source label handed from ScheduleMainWindowActivatedStable to the timer tick, which logs
        /// and publishes it.
        /// </summary>
        private string _pendingActivatedStableSource = "Activated";
        /// <summary>
        /// 最小化,最大化,还原,关闭按钮点击事件相关代码
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnMin_Click(object sender, RoutedEventArgs e)
        {
            // Window_StateChanged then minimizes the application's other visible windows and
            // refreshes the border cursors.
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Async void handler: if the checks pass, the shared editor's HTML is persisted, and
        /// ConfigureAwait(true) brings KillAndClose back onto the UI thread.
        /// </summary>
        private async void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // May show up to two modal dialogs; any refusal leaves the window open and skips the
            // persist step.
            if (CheckCanClose())
            {
                var playListEditVm = Brireria.UI.Program.View.PlayListEdit.TryGetSharedViewModel();
                if (playListEditVm != null)
                {
                    await playListEditVm.PersistHtmlEditorOnCloseAsync().ConfigureAwait(true);
                }
                KillAndClose();
            }
        }
        /// <summary>
        /// 结束当前进程并关闭窗口
        /// </summary>
        private void KillAndClose()
        {
            // The process-name argument targets every process sharing this executable's name;
            // Close runs afterwards on this window.
            ProcessHelper.KillAllProcess(Process.GetCurrentProcess().ProcessName, true);
            Close();
        }
        /// <summary>
        /// 关闭前检查当前软件是否可以关闭
        /// </summary>
        private bool CheckCanClose()
        {
            // Only while devices are upgrading is a Yes/No confirmation shown; otherwise this step
            // passes straight to the AI check.
            if ((Brireria.Bll.Device.Maintenance.UpgradeService.Instance.HasUpgradingDevices))
            {
                var dialogWindow = new Brireria.UI.Common.View.DialogWindow(true);
                // Stays false unless the Yes callback runs, so a dialog whose DataContext is not a
                // DialogBoxViewModel, or one dismissed without either callback, refuses the close.
                var canClose1 = false;
                if (dialogWindow.DataContext is Brireria.UI.Device.ViewModel.DialogBoxViewModel viewModel)
                {
                    viewModel.SetDialogType(Brireria.UI.Common.Enum.DialogType.YesNo);
                    viewModel.TipsVisibility = Visibility.Visible;
                    viewModel.ContentTip = ResourceDictionaryManager.GetResource("MainWindow_CloseConfirmTip");
                    viewModel.Content = ResourceDictionaryManager.GetResource("MainWindow_CloseConfirmTitle");
                    viewModel.ConfirmCallback = () => { canClose1 = true; };
                    viewModel.CancelCallback = () => { canClose1 = false; };
                    dialogWindow.ShowDialog();
                }

                if (!canClose1)
                {
                    return false;
                }
            }

            // Runs only after the upgrade check has passed, so the two dialogs never appear at
            // once.
            if (!ConfirmCloseWhileAiWorkUnfinished())
                return false;

            return true;
        }

        /// <summary>
        /// 通用 AI 任务（美化 / 智能改版）未完成时弹出确认；确认关闭后中断未完成的 AI 任务。
        /// </summary>
        private static bool ConfirmCloseWhileAiWorkUnfinished()
        {
            var editVm = Brireria.UI.Program.View.PlayListEdit.TryGetSharedViewModel();
            // Returns true at once when no source reports work: a null editor view model counts as
            // none, then the AI task slot and running AI resize sessions are checked.
            if (editVm?.HasUnfinishedAiWork() != true
                && !Brireria.Core.AiCommon.Slot.AiCommonTaskSlot.Instance.IsHeld
                && !Brireria.BLL.Cloud.AiResize.AiResizeService.HasAnyRunningSession())
                return true;

            // Message choice: the editor's own text when it gives one; otherwise the resize text
            // if a resize session runs, else the beautify text.
            var message = editVm?.GetUnfinishedAiExitMessage()
                          ?? (Brireria.BLL.Cloud.AiResize.AiResizeService.HasAnyRunningSession()
                              ? ResourceDictionaryManager.GetResource("AiResize_ExitUnfinished")
                              : ResourceDictionaryManager.GetResource("AiBeautify_ExitUnfinished"));
            NLogHelper.LogInfo(LogModuleType.AiCommon,
                $"关软：检测到未完成 AI 任务，弹出确认 content={message}");
            var dialogWindow = new Brireria.UI.Common.View.DialogWindow(true);
            var canClose = false;
            if (dialogWindow.DataContext is Brireria.UI.Device.ViewModel.DialogBoxViewModel viewModel)
            {
                viewModel.SetDialogType(Brireria.UI.Common.Enum.DialogType.OkCancel);
                viewModel.TipsVisibility = Visibility.Visible;
                viewModel.Content = message;
                // Confirming cancels the editor's unfinished AI work before allowing the close;
                // Cancel and an unusual DataContext both leave canClose false.
                viewModel.ConfirmCallback = () =>
                {
                    editVm?.CancelUnfinishedAiWorkOnExit();
                    canClose = true;
                };
                viewModel.CancelCallback = () => { canClose = false; };
                dialogWindow.ShowDialog();
            }

            return canClose;
        }
        /// <summary>
        /// 最大化或者还原按钮点击事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // A hidden maximize button means the window is in the custom maximized state, so this
            // branch restores and the else branch maximizes.
            if (btnmax.Visibility != Visibility.Visible)
            {
                btnmax.Visibility = Visibility.Visible;
                btnReset.Visibility = Visibility.Collapsed;

                // 恢复为正常窗口
                WindowState = WindowState.Normal;

                // Set after WindowState is Normal, so the saved bounds are not overridden by the
                // state change.
                Left = _lastMinimumLeft;
                Top = _lastMinimumTop;
                Width = _lastMinimumWidth;
                Height = _lastMinimumHeight;


                // 恢复设置,使边框支持拉伸
                UpdateResizeBordersCursor();
            }
            else
            {
                // 保存当前大小
                _lastMinimumWidth = Width;
                _lastMinimumHeight = Height;
                _lastMinimumLeft = Left;
                _lastMinimumTop = Top;

                // 使用工作区域最大化
                MaximizeToWorkingArea();


                btnmax.Visibility = Visibility.Collapsed;
                btnReset.Visibility = Visibility.Visible;

                // 最大化时禁用边框调整大小
                UpdateResizeBordersCursor();
            }
        }
        /// <summary>
        /// 顶部搜索区域及菜单栏区域拖动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A restore-for-drag callback is still pending; starting DragMove now would race its
            // repositioning.
            if (_isRestoringForDrag)
            {
                return;
            }
            // Double clicks are left to UIElement_OnMouseLeftButtonDown, which toggles maximize; a
            // drag would swallow them.
            if (e.LeftButton != MouseButtonState.Pressed || e.ClickCount > 1)
            {
                return;
            }
            // In maximized state the window is not moved yet: only the start point is recorded,
            // and Window_MouseMove decides whether a real drag began.
            if (IsCustomMaximized())
            {
                _pendingMaximizedDragRestore = true;
                _maximizedDragStartPoint = e.GetPosition(this);
                return;
            }
            _pendingMaximizedDragRestore = false;
            TryDragMove();
        }
        /// <summary>
        /// 根据设备升级状态更新界面相应控件状态
        /// </summary>
        public void UpdateEnabledByUpgradeState(bool isEnabled)
        {
            // Only the toolbar and the close button follow the upgrade state; the other window
            // buttons stay enabled.
            toolBar.IsEnabled = isEnabled;
            closebtn.IsEnabled = isEnabled;
        }
        /// <summary>
        /// 窗口状态改变事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            NLogHelper.LogDebug(LogModuleType.UI, $@"窗口状态改变:{this.GetHashCode()}=>{WindowState}");
            // Subscribers receive the new WindowState as the payload under
            // "MainWindowStateChanged".
            MessageCenter.Instance.Publish(this, new MessageEventArgs("MainWindowStateChanged", WindowState));
            // 用户最小化窗口时，最小化所有子窗口
            if (WindowState == WindowState.Minimized)
            {
                MinimizeAllWindows();
            }
            UpdateResizeBordersCursor();
        }
        private void UpdateResizeBordersCursor()
        {
            // Either the custom maximize (hidden maximize button) or a real Maximized state
            // counts, matching IsCustomMaximized.
            bool isMaximized = btnmax.Visibility != Visibility.Visible || WindowState == WindowState.Maximized;

            // 遍历所有边框并更新光标
            UpdateBorderCursorRecursive(this, isMaximized);
        }

        /// <summary>
        /// Walks the visual tree depth first; on the first walk it records each Border whose cursor
        /// is a resize cursor, and on every walk it switches only recorded borders between Arrow
        /// and their recorded cursor.
        /// </summary>
        private void UpdateBorderCursorRecursive(DependencyObject element, bool isMaximized)
        {
            if (element == null) return;

            // 如果是边框，更新光标
            if (element is Border border)
            {
                // 首次调用时保存原始光标
                if (!_borderCursorsInitialized)
                {
                    // 只保存调整大小用的光标
                    if (border.Cursor == Cursors.SizeNS ||
                        border.Cursor == Cursors.SizeWE ||
                        border.Cursor == Cursors.SizeNWSE ||
                        border.Cursor == Cursors.SizeNESW)
                    {
                        _originalBorderCursors[border] = border.Cursor;
                    }
                }

                // 根据状态设置光标
                if (_originalBorderCursors.ContainsKey(border))
                {
                    if (isMaximized)
                    {
                        // Arrow hides the resize hint while maximized; DragResize also refuses to
                        // resize in that state.
                        border.Cursor = Cursors.Arrow;
                    }
                    else
                    {
                        // 恢复原始光标
                        if (_originalBorderCursors.TryGetValue(border, out Cursor? originalCursor))
                        {
                            // Puts back the cursor recorded on the first walk, e.g. SizeWE for a
                            // side border, when the window returns to normal size.
                            border.Cursor = originalCursor;
                        }
                    }
                }
            }

            // 递归处理子元素
            int childCount = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                UpdateBorderCursorRecursive(child, isMaximized);
            }

            // 首次调用后标记为已初始化
            if (!_borderCursorsInitialized && element == this)
            {
                _borderCursorsInitialized = true;
            }
        }

        private void MinimizeAllWindows()
        {
            // Each other window that is visible and not yet minimized is minimized; the main
            // window itself is skipped.
            foreach (Window window in Application.Current.Windows)
            {
                // 排除主窗口，并最小化其他所有可见窗口
                if (window != this &&
                    window.WindowState != WindowState.Minimized &&
                    window.IsVisible)
                {
                    NLogHelper.LogDebug(LogModuleType.UI, $@"窗口状态改变 MinimizeAllWindows:{window.GetHashCode()}=>{window.WindowState}=>Minimized");
                    window.WindowState = WindowState.Minimized;
                }
            }
        }
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            // A pending maximized drag is resolved here: releasing the button cancels it, and
            // moving far enough turns it into a restore-and-drag.
            if (_pendingMaximizedDragRestore)
            {
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    _pendingMaximizedDragRestore = false;
                }
                else
                {
                    var currentPos = e.GetPosition(this);
                    // Threshold is the system drag distance on either axis; with a threshold of 4,
                    // moving from X=800 to X=805 triggers the restore while a 2 DIP jitter does
                    // not.
                    if (Math.Abs(currentPos.X - _maximizedDragStartPoint.X) >= SystemParameters.MinimumHorizontalDragDistance
                        || Math.Abs(currentPos.Y - _maximizedDragStartPoint.Y) >= SystemParameters.MinimumVerticalDragDistance)
                    {
                        _pendingMaximizedDragRestore = false;
                        // Passes the original press X so the restored, narrower window keeps the
                        // cursor at the same relative position across its width.
                        RestoreForDragAndContinue(_maximizedDragStartPoint.X);
                        return;
                    }
                }
            }

            // A button-up move is the first chance to apply a size-limit refresh that was deferred
            // during a drag.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                FlushPendingMinSizeUpdateIfNeeded();
            }
            // No resize cursors while maximized, matching the border cursor update and
            // DragResize's guard.
            if (btnmax.Visibility != Visibility.Visible || WindowState == WindowState.Maximized)
            {
                Cursor = Cursors.Arrow;
                return;
            }

            System.Windows.Point position = e.GetPosition(this);

            // 判断鼠标位置设置光标样式
            if (position.X <= 5 && position.Y <= 5)
                Cursor = Cursors.SizeNWSE;
            else if (position.X >= ActualWidth - 5 && position.Y <= 5)
                Cursor = Cursors.SizeNESW;
            else if (position.X <= 5 && position.Y >= ActualHeight - 5)
                Cursor = Cursors.SizeNESW;
            else if (position.X >= ActualWidth - 5 && position.Y >= ActualHeight - 5)
                Cursor = Cursors.SizeNWSE;
            else if (position.X <= 5 || position.X >= ActualWidth - 5)
                Cursor = Cursors.SizeWE;
            else if (position.Y <= 5 || position.Y >= ActualHeight - 5)
                Cursor = Cursors.SizeNS;
            else
                Cursor = Cursors.Arrow;
        }
        #region 窗口缩放
        /// <summary>
        /// Hands resizing to the system: SC_SIZE (0xF000) plus the direction's numeric value forms
        /// the size command, and ReleaseCapture first frees the mouse from WPF.
        /// </summary>
        private void DragResize(WindowResizeDirection direction)
        {
            // No edge resizing while custom-maximized; the Maximized check below covers the system
            // state.
            if (btnmax.Visibility != Visibility.Visible) return;
            if (WindowState != WindowState.Maximized)
            {
                IntPtr handle = new WindowInteropHelper(this).Handle;
                ReleaseCapture();
                SendMessage(handle, WM_SYSCOMMAND, 0xF000 + (int)direction, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Each edge and corner border maps to one direction, and only the left button starts a
        /// resize.
        /// </summary>
        private void Border_MouseTopButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragResize(WindowResizeDirection.Top);
            }

        }

        private void Border_MouseBottomButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragResize(WindowResizeDirection.Bottom);
            }
        }

        private void Border_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragResize(WindowResizeDirection.Right);
            }
        }

        private void Border_MouseLeftTopButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragResize(WindowResizeDirection.TopLeft);
            }
        }

        private void Border_MouseRightTopButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragResize(WindowResizeDirection.TopRight);
            }
        }

        private void Border_MouseLeftBottomButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragResize(WindowResizeDirection.BottomLeft);
            }
        }

        private void Border_MouseRightBottomButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragResize(WindowResizeDirection.BottomRight);
            }
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragResize(WindowResizeDirection.Left);
            }
        }
        #endregion
        #region 设置窗口大小到工作区域
        /// <summary>
        /// Sizes the window to the working area of the monitor the resolver picks, in DIPs, minus
        /// the border and title-bar sizes reported by Win32.
        /// </summary>
        public void MaximizeToWorkingArea()
        {
            Window window = Window.GetWindow(this);
            var windowInteropHelper = new WindowInteropHelper(window);
            IntPtr hwnd = windowInteropHelper.Handle;
            // The resolver is given two callbacks: the working area of the screen under the
            // cursor, and the one of the screen holding this window's handle.
            var screen = ResolveCurrentWorkingArea(hwnd);
            // DPI缩放考虑
            var presentationSource = PresentationSource.FromVisual(window);
            // 96 is the base DPI; TransformToDevice.M11 is device pixels per DIP, so at 150%
            // scaleX becomes 144 and every pixel value below is divided by 1.5.
            double scaleX = 96.0, scaleY = 96.0;
            if (presentationSource?.CompositionTarget != null)
            {
                scaleX = 96.0 * presentationSource.CompositionTarget.TransformToDevice.M11;
                scaleY = 96.0 * presentationSource.CompositionTarget.TransformToDevice.M22;
            }

            var winfo = new WINDOWINFO();
            // GetWindowInfo requires cbSize to hold the struct size before the call.
            winfo.cbSize = (uint)Marshal.SizeOf(typeof(WINDOWINFO));
            GetWindowInfo(hwnd, ref winfo);

            // 计算边框偏移量（左 + 右）
            int borderWidthOffset = (int)winfo.cxWindowBorders * 2;
            //计算标题栏加上边框偏移量
            int borderHeightOffset = (int)winfo.cyWindowBorders + GetTitleBarHeight(hwnd);

            // 调整窗口左边和上边的位置
            window.Left = screen.Left / (scaleX / 96.0);
            // Working-area coordinates are device pixels and are converted to DIPs with the same
            // scale as the size.
            window.Top = screen.Top / (scaleY / 96.0);

            // 设置宽度和高度时，减去边框偏移量
            window.Width = Math.Max(100, (screen.Width - borderWidthOffset) / (scaleX / 96.0));
            // Each dimension is clamped to at least 100 DIP.
            window.Height = Math.Max(100, (screen.Height - borderHeightOffset) / (scaleY / 96.0));
        }

        /// <summary>
        /// Gathers the two candidate working areas as Windows Forms rectangles in device pixels;
        /// which one wins is decided by the resolver.
        /// </summary>
        private static Rectangle ResolveCurrentWorkingArea(IntPtr hwnd)
        {
            return Brireria.Base.Utils.Helper.Window.WindowWorkingAreaResolver.ResolveWorkingArea(
                tryGetCurrentCursorWorkingArea: () =>
                {
                    var cursor = System.Windows.Forms.Cursor.Position;
                    return System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
                },
                tryGetCurrentWindowWorkingArea: () => System.Windows.Forms.Screen.FromHandle(hwnd).WorkingArea);
        }

        private bool IsCustomMaximized()
        {
            // Same test as UpdateResizeBordersCursor and Window_MouseMove use for the maximized
            // state.
            return btnmax.Visibility != Visibility.Visible || WindowState == WindowState.Maximized;
        }

        private void TryDragMove()
        {
            // DragMove throws unless the primary button is down, so the physical state is checked
            // first; after a posted restore the WPF event state may no longer match it.
            if (!IsPhysicalLeftButtonPressed())
            {
                return;
            }
            try
            {
                DragMove();
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, and the finally block still flushes the
                // deferred size-limit refresh.
                NLogHelper.LogError(LogModuleType.UI, "TryDragMove 异常", ex);
            }
            finally
            {
                // 拖动结束后补一次拖动期间推迟的尺寸约束刷新
                FlushPendingMinSizeUpdateIfNeeded();
            }
        }

        private static bool IsPhysicalLeftButtonPressed()
        {
            // The high bit (0x8000) of GetAsyncKeyState is set while the key is physically down at
            // call time.
            return (GetAsyncKeyState(VkLButton) & 0x8000) != 0;
        }

        private void RestoreForDragAndContinue(double dragStartX)
        {
            // With no usable current width or saved size, the window is dragged without restoring.
            if (ActualWidth <= 0 || _lastMinimumWidth <= 0 || _lastMinimumHeight <= 0)
            {
                TryDragMove();
                return;
            }

            // Clamped to 0..1; pressing at X=960 in a 1920 DIP window gives 0.5, so a 1366 DIP
            // restored window is placed with the cursor 683 DIP from its left edge.
            double ratioX = dragStartX / ActualWidth;
            ratioX = Math.Max(0, Math.Min(1, ratioX));

            double restoredWidth = _lastMinimumWidth > 0 ? _lastMinimumWidth : 1366;
            double restoredHeight = _lastMinimumHeight > 0 ? _lastMinimumHeight : 768;

            // 先完成状态恢复和尺寸恢复，避免在拖拽会话中途触发 WindowState 切换导致卡顿
            btnmax.Visibility = Visibility.Visible;
            btnReset.Visibility = Visibility.Collapsed;
            WindowState = WindowState.Normal;
            Width = restoredWidth;
            Height = restoredHeight;

            // Set before posting so any presses that arrive before the callback runs are ignored.
            _isRestoringForDrag = true;
            // Posted at Input priority, so positioning runs after this mouse handler returns and
            // after the Normal state and size have been applied.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                try
                {
                    // Cursor.Position is in device pixels; TransformFromDevice converts it and the
                    // working-area corners into DIPs.
                    var cursorInDevice = System.Windows.Forms.Cursor.Position;
                    var source = PresentationSource.FromVisual(this);
                    if (source?.CompositionTarget == null)
                    {
                        // Without a composition target there is no DPI transform, so the saved
                        // normal position is used instead of following the cursor.
                        Left = _lastMinimumLeft;
                        Top = _lastMinimumTop;
                        TryDragMove();
                        return;
                    }

                    var toDip = source.CompositionTarget.TransformFromDevice;
                    var cursorInDip = toDip.Transform(new System.Windows.Point(cursorInDevice.X, cursorInDevice.Y));

                    double desiredLeft = cursorInDip.X - Width * ratioX;
                    var targetArea = ResolveCurrentWorkingArea(new WindowInteropHelper(this).Handle);
                    var areaTopLeft = toDip.Transform(new System.Windows.Point(targetArea.Left, targetArea.Top));
                    var areaBottomRight = toDip.Transform(new System.Windows.Point(targetArea.Right, targetArea.Bottom));
                    double minLeft = areaTopLeft.X;
                    // Keeps the window inside the working area horizontally; Math.Max keeps
                    // maxLeft from falling below minLeft when the window is wider than the area.
                    double maxLeft = Math.Max(minLeft, areaBottomRight.X - Width);
                    double minTop = areaTopLeft.Y;
                    // The top may go no lower than 60 DIP above the working area's bottom; with
                    // the area bottom at 1040, Top is capped at 980.
                    double maxTop = Math.Max(minTop, areaBottomRight.Y - 60);

                    // 拖动时窗口顶部直接贴近鼠标（避免 DragMove 初始阶段抖动）
                    double topOffset = Math.Max(0, _maximizedDragStartPoint.Y);
                    double desiredTop = cursorInDip.Y - topOffset;

                    Left = Math.Max(minLeft, Math.Min(maxLeft, desiredLeft));
                    Top = Math.Max(minTop, Math.Min(maxTop, desiredTop));

                    UpdateResizeBordersCursor();
                    TryDragMove();
                }
                finally
                {
                    // Cleared in finally, so both the early fallback return and any exception
                    // still re-enable Grid_MouseDown.
                    _isRestoringForDrag = false;
                }
            }));
        }

        /// <summary>
        /// Outer window height minus client height; a 900 px window with an 869 px client area
        /// gives 31, which also includes the frame borders.
        /// </summary>
        private int GetTitleBarHeight(IntPtr hwnd)
        {
            // 获取标题栏高度
            RECT clientRect;
            GetClientRect(hwnd, out clientRect);
            RECT windowRect;
            GetWindowRect(hwnd, out windowRect);

            return windowRect.Height - clientRect.Height;
        }

        /// <summary>
        /// Centers a window filling about 98% of the working area and raises MinWidth/MinHeight to
        /// that size, logging instead of throwing on failure.
        /// </summary>
        private void MaximizeToWorkingAreaSafe()
        {
            try
            {
                var windowInteropHelper = new WindowInteropHelper(this);
                var screen = System.Windows.Forms.Screen.FromHandle(windowInteropHelper.Handle).WorkingArea;

                var pw = PresentationSource.FromVisual(this);
                double scaleX = 96.0, scaleY = 96.0;
                if (pw?.CompositionTarget != null)
                {
                    scaleX = 96.0 * pw.CompositionTarget.TransformToDevice.M11;
                    scaleY = 96.0 * pw.CompositionTarget.TransformToDevice.M22;
                }

                // 计算与设备无关的尺寸
                double screenWidth = screen.Width / (scaleX / 96.0);
                double screenHeight = screen.Height / (scaleY / 96.0);
                double screenLeft = screen.Left / (scaleX / 96.0);
                double screenTop = screen.Top / (scaleY / 96.0);

                const int margin = 30; // 边距

                // 设置为工作区域大小（避开任务栏）
                double width = Math.Min(screenWidth * 0.98, screenWidth - margin);
                double height = Math.Min(screenHeight * 0.98, screenHeight - margin);

                // 确保不会小于最小尺寸
                double minWidth = Math.Max(800, width);
                double minHeight = Math.Max(600, height);


                // 计算居中位置
                double leftOffset = (screenWidth - minWidth) / 2;
                double topOffset = (screenHeight - minHeight) / 2;

                Left = screenLeft + leftOffset;
                Top = screenTop + topOffset;
                MinWidth = minWidth;
                MinHeight = minHeight;
                Width = minWidth;
                Height = minHeight;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UI, "MaximizeToWorkingAreaSafe 异常", ex);
            }
        }
        #endregion

        /// <summary>
        /// Forces a layout pass on the clicked element and its menu ancestors before the view
        /// model's help action runs.
        /// </summary>
        private void UIElement_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // 每次点击帮助菜单前主动刷新一次布局,保证子菜单宽度计算所依赖的测量结果已定稿。
            if (sender is FrameworkElement anchor)
            {
                ForceRefreshMenuLayout(anchor);
            }

            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.OnHelpAction();
            }
        }

        // 帮助子菜单真正打开后 (Dispatcher 优先级选择介于 Render 与 ApplicationIdle 之间)
        // 重算一次子菜单项的 Width,等效于用户手动"关再开"一次。
        private void HelpMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem helpMenuItem)
            {
                return;
            }
            // Deferred so the submenu's items are realized and laid out before their widths are
            // measured.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                RefreshHelpMenuItemsWidth(helpMenuItem);
            }));
        }

        /// <summary>
        /// 按当前文本实际宽度重算教程和帮助下所有子菜单项的 Width:统一填充到
        /// 最宽项的宽度,并用 Ceiling 向上取整子像素。
        /// </summary>
        private static void RefreshHelpMenuItemsWidth(MenuItem helpMenuItem)
        {
            // pass 1: 重置宽度并强制 InvalidateMeasure
            foreach (var child in helpMenuItem.Items)
            {
                if (child is not MenuItem subItem)
                {
                    continue;
                }
                // NaN is Auto, so the next measure reports the item's natural width instead of a
                // width fixed earlier.
                subItem.Width = double.NaN;
                subItem.InvalidateMeasure();
                subItem.InvalidateArrange();
            }
            // Applies the reset before measuring, so DesiredSize is not taken from the previous
            // fixed widths.
            helpMenuItem.UpdateLayout();

            // pass 2: 用 Measure 强制测量,确定最宽项
            double maxTextWidth = 0;
            foreach (var child in helpMenuItem.Items)
            {
                if (child is not MenuItem subItem)
                {
                    continue;
                }
                // Measuring with infinite space gives each item's unconstrained width, raised to
                // its MinWidth below.
                subItem.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                var desired = subItem.DesiredSize.Width;
                if (desired < subItem.MinWidth)
                {
                    desired = subItem.MinWidth;
                }
                if (desired > maxTextWidth)
                {
                    maxTextWidth = desired;
                }
            }

            // With no MenuItem children, or all measuring zero, widths are left at Auto.
            if (maxTextWidth <= 0)
            {
                return;
            }

            // Rounds sub-pixel widths up, e.g. 152.3 becomes 153, so the widest text is not
            // clipped.
            maxTextWidth = Math.Ceiling(maxTextWidth);

            // pass 3: 集中赋值所有子菜单项的 Width
            foreach (var child in helpMenuItem.Items)
            {
                if (child is MenuItem subItem)
                {
                    // Only MenuItem children get the shared width; other items such as separators
                    // are left as they are.
                    subItem.Width = maxTextWidth;
                }
            }
        }

        /// <summary>
        /// 强制当前 FrameworkElement 及其上层 MenuItem/Menu 重新走一遍布局渲染,
        /// 保证点击时内部手算 Width 所依赖的测量结果已定稿。
        /// </summary>
        private static void ForceRefreshMenuLayout(FrameworkElement element)
        {
            // Invalidates and synchronously lays out the element, then does the same for the
            // MenuItem and Menu ancestors found by FindVisualAncestor, skipping any that is null.
            element.InvalidateMeasure();
            element.InvalidateArrange();
            element.InvalidateVisual();
            element.UpdateLayout();

            var topMenuItem = FindVisualAncestor<MenuItem>(element);
            if (topMenuItem != null)
            {
                topMenuItem.InvalidateMeasure();
                topMenuItem.InvalidateArrange();
                topMenuItem.InvalidateVisual();
                topMenuItem.UpdateLayout();
            }

            var menu = FindVisualAncestor<Menu>(element);
            if (menu != null)
            {
                menu.InvalidateMeasure();
                menu.InvalidateArrange();
                menu.InvalidateVisual();
                menu.UpdateLayout();
            }
        }
        private void TopMenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            // The tracking properties are passed as a callback rather than as a built value.
            Brireria.Base.TrackingPoint.TrackingPointManager.Instance.TryTrackSettings(
                Brireria.Base.TrackingPoint.Models.Enums.SettingsOperationType.About,
                () => Brireria.Base.TrackingPoint.Helper.TrackingPointBuilder.BuildAboutUsProperties());
            var window = new AboutWindowNew();
            window.ShowDialog();
        }
        /// <summary>
        /// 评价反馈 — 顶部菜单“评价反馈”入口回调
        /// </summary>
        private void TopMenuItem_EvaluationFeedback_Click(object sender, RoutedEventArgs e)
        {
            // MediaConvert 模块, [EvaluationFeedback] 前缀便于支持定位
            NLogHelper.LogInfo(LogModuleType.MediaConvert, "[EvaluationFeedback] WindowOpened");
            var window = new Brireria.UI.Toolsmenu.View.Help.EvaluationFeedback.EvaluationFeedbackWindow();
            window.ShowDialog();
        }

        private void MainWindow_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only left clicks close the canvas context menu; clicks inside a RenderControlBase
            // subtree are left to that control.
            if (e.ChangedButton != MouseButton.Left)
                return;

            // 点击到 RenderControl 画布子树时,交给 RenderControl 自己的逻辑处理,
            // 不再统一广播 CloseCanvasRightMenu。
            if (DependencyObjectHelper.HasAncestorOrSelf<Brireria.UI.Program.Helper.RenderControlBase>(e.OriginalSource as DependencyObject))
                return;

            PublishCloseCanvasRightMenu();
        }

        private void MainWindow_OnActivated(object sender, EventArgs e)
        {
            // Every activation restarts the 250 ms timer, so only a settled activation publishes
            // "MainWindowActivatedStable".
            ScheduleMainWindowActivatedStable("Activated");
        }

        private void MainWindow_OnDeactivated(object sender, EventArgs e)
        {
            // Deactivation cancels a pending stable message before it fires.
            _mainWindowActivatedStableTimer?.Stop();
            PublishCloseCanvasRightMenu();
        }

        private void PublishCloseCanvasRightMenu()
        {
            MessageCenter.Instance.Publish(this, new MessageEventArgs("CloseCanvasRightMenu"));
        }

        private void UIElement_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles maximize and restore; clearing the pending drag keeps the
            // second click's press from also starting a restore-by-drag.
            if (e.ClickCount == 2)
            {
                _pendingMaximizedDragRestore = false;
                BtnReset_Click(sender, e);
            }
        }



        /// <summary>
        /// Applies screen-based size limits, registers the warm-up WebView host and the main
        /// router, hooks the short-URL activation, runs the view model's load, then re-records the
        /// border cursors.
        /// </summary>
        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            NLogHelper.LogDebug("[StartupTiming] MainWindow.Loaded.Begin");
            AdjustWindowSizeToScreen();
            Brireria.UI.Cloud.AIAgent.AiAgentWebViewWarmupService.RegisterHost(AiWarmupWebViewHost);
            Brireria.UI.Common.Component.RouterManager.Instance.InitMainRouter(frameMainPage);
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.OnActivateWindow += HandleShortUrl;
                NLogHelper.LogDebug("[StartupTiming] MainWindow.Loaded.ViewModelOnLoaded.Begin");
                viewModel.OnLoaded();
                NLogHelper.LogDebug("[StartupTiming] MainWindow.Loaded.ViewModelOnLoaded.End");
            }
            // Resetting the flag makes the next walk record resize cursors again, now that the
            // loaded tree and templates exist.
            _borderCursorsInitialized = false;
            UpdateResizeBordersCursor();
            NLogHelper.LogDebug("[StartupTiming] MainWindow.Loaded.End");
        }
        /// <summary>
        /// 处理打开的新的Url第二个实例传递过来的数据
        /// </summary>
        private void HandleShortUrl()
        {
            try
            {
                // 还原窗口
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }

                // 显示窗口并激活
                Show();

                Activate();
                Topmost = true; // 置顶，确保可见
                Topmost = false; // 取消置顶，避免影响体验
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ShortUrl, $"处理短链 URL 异常", ex);
            }
        }

        /// <summary>
        /// Wraps the size-limit update so a failure at load is logged instead of thrown.
        /// </summary>
        private void AdjustWindowSizeToScreen()
        {
            try
            {
                UpdateMinSizeByCurrentScreen();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UI, "AdjustWindowSizeToScreen 异常", ex);
            }
        }

        /// <summary>
        /// Called for every move and size change; while the button is down the update is only
        /// marked, so limits do not change during a drag.
        /// </summary>
        private void RequestMinSizeUpdateByCurrentScreen()
        {
            // 拖动过程中可能触发 Window 位移/尺寸变化，避免边拖边收敛
            if (IsPhysicalLeftButtonPressed())
            {
                _pendingMinSizeRefresh = true;
                return;
            }

            UpdateMinSizeByCurrentScreen();
        }

        /// <summary>
        /// Runs the marked update only once the button is up, clearing the mark first; it is called
        /// from button-up mouse moves and after DragMove returns.
        /// </summary>
        private void FlushPendingMinSizeUpdateIfNeeded()
        {
            if (!_pendingMinSizeRefresh || IsPhysicalLeftButtonPressed())
            {
                return;
            }

            _pendingMinSizeRefresh = false;
            UpdateMinSizeByCurrentScreen();
        }

        /// <summary>
        /// Converts the monitor's working area into DIPs and pins both the minimum and maximum to
        /// it on any axis where the XAML minimum would not fit.
        /// </summary>
        private void UpdateMinSizeByCurrentScreen()
        {
            // 使用 WindowInteropHelper 获取窗口句柄
            var windowInteropHelper = new WindowInteropHelper(this);
            IntPtr hwnd = windowInteropHelper.Handle;
            if (hwnd == IntPtr.Zero)
            {
                // The handle does not exist yet; the update is posted again at Loaded priority and
                // repeats until a handle is available.
                Dispatcher.BeginInvoke(new Action(UpdateMinSizeByCurrentScreen), DispatcherPriority.Loaded);
                return;
            }
            try
            {
                // 使用正确的 API 获取显示器工作区域
                var screen = System.Windows.Forms.Screen.FromHandle(hwnd).WorkingArea;


                var presentationSource = PresentationSource.FromVisual(this);
                double scaleX = 96.0, scaleY = 96.0;
                if (presentationSource?.CompositionTarget != null)
                {
                    scaleX = 96.0 * presentationSource.CompositionTarget.TransformToDevice.M11;
                    scaleY = 96.0 * presentationSource.CompositionTarget.TransformToDevice.M22;
                }

                // 计算与设备无关的尺寸
                double screenWidth = screen.Width / (scaleX / 96.0);
                double screenHeight = screen.Height / (scaleY / 96.0);

                double minWidth = _defaultMinWidth;
                double minHeight = _defaultMinHeight;
                double maxWidth = double.PositiveInfinity;
                double maxHeight = double.PositiveInfinity;

                // With a 1366 DIP XAML minimum and a 1280 DIP wide working area, MinWidth and
                // MaxWidth both become 1280, fixing the width to the screen; on a larger screen
                // the maximum goes back to infinity.
                if (screenWidth < _defaultMinWidth)
                {
                    minWidth = screenWidth;
                    maxWidth = screenWidth;
                }

                if (screenHeight < _defaultMinHeight)
                {
                    minHeight = screenHeight;
                    maxHeight = screenHeight;
                }


                // Each property is written only when it differs by 0.5 DIP or more, so the
                // repeated calls from move and size events settle on the same values.
                if (!AreClose(MinWidth, minWidth))
                {
                    MinWidth = minWidth;
                }

                if (!AreClose(MinHeight, minHeight))
                {
                    MinHeight = minHeight;
                }

                if (!AreClose(MaxWidth, maxWidth))
                {
                    MaxWidth = maxWidth;
                }

                if (!AreClose(MaxHeight, maxHeight))
                {
                    MaxHeight = maxHeight;
                }

            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UI, "UpdateMinSizeByCurrentScreen 异常", ex);
            }
        }

        /// <summary>
        /// Needs the explicit infinity cases because Infinity minus Infinity is NaN and NaN &lt;
        /// 0.5 is false, which would report two unbounded maxima as different.
        /// </summary>
        private static bool AreClose(double left, double right)
        {
            if (double.IsPositiveInfinity(left) && double.IsPositiveInfinity(right))
            {
                return true;
            }

            if (double.IsNegativeInfinity(left) && double.IsNegativeInfinity(right))
            {
                return true;
            }

            return Math.Abs(left - right) < 0.5;
        }

        /// <summary>
        /// Undoes Loaded's registrations in the same order: WebView host, main router, then the
        /// view model's event and unload.
        /// </summary>
        private void MainWindow_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Brireria.UI.Cloud.AIAgent.AiAgentWebViewWarmupService.UnregisterHost(AiWarmupWebViewHost);
            Brireria.UI.Common.Component.RouterManager.Instance.ResetMainRouter();
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.OnActivateWindow -= HandleShortUrl;
                viewModel.OnUnLoad();
            }
        }

        #region 任务栏点击处理

        /// <summary>
        /// 窗口源初始化时注入 WndProc 钩子，拦截 sc_restore / wm_activate / wm_ncactivate，
        /// 让任务栏点击能主动唤起最小化窗口。
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            // The hook needs the HwndSource, which exists only after the base call has created the
            // native window.
            base.OnSourceInitialized(e);
            var hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            hwndSource?.AddHook(WndProc);
        }

        /// <summary>
        /// 窗口位置变化时更新最小尺寸约束（跨屏时重新计算工作区域）。
        /// </summary>
        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            // A move may cross onto a monitor of a different size, so the limits are recomputed;
            // during a drag they are deferred.
            RequestMinSizeUpdateByCurrentScreen();
        }

        /// <summary>
        /// 窗口大小变化时更新最小尺寸约束。
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            RequestMinSizeUpdateByCurrentScreen();
        }

        /// <summary>
        /// 框架窗口消息钩子。
        /// 拦截系统菜单恢复、窗口激活、非客户区激活等消息，
        /// 检测到任务栏点击时恢复最小化窗口。
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Handled is never set true and the return is always zero, so WPF's default processing
            // still runs for every message.
            switch (msg)
            {
                case WM_SYSCOMMAND:
                    // 解析系统命令类型
                    var cmd = wParam.ToInt32() & 0xFFF0;

                    // 处理恢复命令（任务栏点击）
                    if (cmd == SC_RESTORE)
                    {
                        HandleTaskbarClick("WM_SYSCOMMAND_RESTORE");
                        handled = false; // 不阻止默认处理
                    }
                    // 处理最小化命令
                    else if (cmd == SC_MINIMIZE)
                    {
                        // 允许最小化命令
                        handled = false;
                    }
                    break;

                case WM_ACTIVATE:
                    // 解析激活状态
                    var activationState = wParam.ToInt32() & 0xFFFF;

                    // 窗口失去激活
                    if (activationState == 0)
                    {
                        _isHandlingActivation = false;
                        // Deactivation also resets the restore gate, so the next taskbar restore
                        // after losing focus is not refused as a repeat.
                        _activationRestoreGate.Reset();
                    }
                    // 窗口被激活（含鼠标点击激活）
                    else if (activationState == 1 || activationState == 2)
                    {
                        if (WindowState == WindowState.Minimized && !_isHandlingActivation)
                        {
                            HandleTaskbarClick("WM_ACTIVATE");
                        }
                    }
                    break;

                case WM_NCACTIVATE:
                    // 非客户区激活，处理最小化窗口的被激活情况
                    if (wParam != IntPtr.Zero && WindowState == WindowState.Minimized && !_isHandlingActivation)
                    {
                        HandleTaskbarClick("WM_NCACTIVATE");
                    }
                    break;

                case WM_FONTCHANGE:
                    // 执行刷新变更字体
                    _ = Task.Run(async () => { await Brireria.Core.Program.Helper.CustomFontManager.Instance.RefreshInstalledFonts(); });
                    break;
                case WM_SETTINGCHANGE:
                    // 执行刷新亮色暗色主题
                    SystemThemeHelper.NotifyThemeChangeMessageReceived(lParam);
                    break;

                case WM_DISPLAYCHANGE:
                    NotifyDisplayTopologyTransition("WM_DISPLAYCHANGE", wParam, lParam);
                    break;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// 任务栏点击恢复窗口，短时间内的重复恢复消息会被忽略。
        /// </summary>
        private void HandleTaskbarClick(string messageSource)
        {
            // A restore already in progress, or one refused by the gate, is dropped; the gate's
            // refusals are logged.
            if (_isHandlingActivation)
            {
                return;
            }

            if (!_activationRestoreGate.TryAccept(DateTime.UtcNow))
            {
                NLogHelper.LogDebug(LogModuleType.UI, $"忽略重复任务栏恢复消息({messageSource}),窗口状态:{WindowState}");
                return;
            }

            _isHandlingActivation = true;
            try
            {
                NLogHelper.LogDebug(LogModuleType.UI, $"检测到任务栏图标点击({messageSource}),恢复窗口,窗口状态:{WindowState}=>Normal\nVisibility:{Visibility} Top:{Top} Left:{Left} Width:{ActualWidth} Height:{ActualHeight}");
                // Only posts the restore to the dispatcher, so the flag covers the scheduling and
                // is cleared before the restore runs.
                HandleApplicationActivation();
            }
            finally
            {
                _isHandlingActivation = false;
            }
        }

        #endregion 任务栏点击处理

        private void ScheduleMainWindowActivatedStable(string source)
        {
            // Hidden or minimized windows never schedule the message, so a restore from minimized
            // schedules it through HandleApplicationActivation instead.
            if (!IsVisible || WindowState == WindowState.Minimized)
            {
                return;
            }

            _pendingActivatedStableSource = source;

            if (_mainWindowActivatedStableTimer == null)
            {
                // Created once, on first use, at Background priority.
                _mainWindowActivatedStableTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(MainWindowActivatedStableDelayMs)
                };
                _mainWindowActivatedStableTimer.Tick += OnMainWindowActivatedStableTimerTick;
            }

            // Stop then Start restarts the interval: activations at 0 and 100 ms produce a single
            // tick at about 350 ms.
            _mainWindowActivatedStableTimer.Stop();
            _mainWindowActivatedStableTimer.Start();
            NLogHelper.LogDebug(LogModuleType.UI, $"[MainWindowActivation] stable schedule source={source} delayMs={MainWindowActivatedStableDelayMs} state={WindowState} active={IsActive}");
        }

        private const int MainWindowActivatedStableDelayMs = 250;
        private DispatcherTimer? _mainWindowActivatedStableTimer;

        private void OnMainWindowActivatedStableTimerTick(object? sender, EventArgs e)
        {
            _mainWindowActivatedStableTimer?.Stop();

            // Rechecks visibility, state and focus at tick time, since they may have changed
            // during the 250 ms.
            if (!IsVisible || WindowState == WindowState.Minimized || !IsActive)
            {
                NLogHelper.LogDebug(LogModuleType.UI, $"[MainWindowActivation] stable skip source={_pendingActivatedStableSource} reason=windowNotInteractive state={WindowState} active={IsActive} visible={IsVisible}");
                return;
            }

            NLogHelper.LogInfo(LogModuleType.UI, $"[MainWindowActivation] stable source={_pendingActivatedStableSource} state={WindowState} active={IsActive}");
            MessageCenter.Instance.Publish(this, new MessageEventArgs("MainWindowActivatedStable", _pendingActivatedStableSource), DispatcherPriority.Background);
        }

        private void NotifyDisplayTopologyTransition(string source, IntPtr wParam = default, IntPtr lParam = default)
        {
            if (source == "WM_DISPLAYCHANGE")
            {
                // Only WM_DISPLAYCHANGE refreshes the stored metrics; other sources log and
                // publish with the previous values.
                var metrics = Brireria.Base.Utils.Models.DisplayTopologyMetrics.FromWin32Params(wParam, lParam);
                _pendingDisplayChangeWidth = metrics.Width;
                _pendingDisplayChangeHeight = metrics.Height;
                _pendingDisplayChangeBpp = metrics.BitsPerPixel;
            }

            _displayTopologyEpoch++;
            var epoch = _displayTopologyEpoch;
            NLogHelper.LogInfo(LogModuleType.UI,
                $"[DisplayTopology] transition source={source} epoch={epoch} res={_pendingDisplayChangeWidth}x{_pendingDisplayChangeHeight}@{_pendingDisplayChangeBpp}bpp " +
                $"monitorCount={System.Windows.Forms.SystemInformation.MonitorCount} windowState={WindowState}");
            // "DisplayTopologyChanged" is published at once with the new epoch, while the stable
            // message waits for the debounce.
            MessageCenter.Instance.Publish(this, new MessageEventArgs("DisplayTopologyChanged",
                new Brireria.Base.Utils.Models.DisplayTopologyPayload(source, epoch)), DispatcherPriority.DataBind);
            // Each transition restarts the stable timer, so the stable message carries only the
            // latest source and epoch.
            ScheduleDisplayTopologyStable(source, epoch);
        }

        private void ScheduleDisplayTopologyStable(string source, int epoch)
        {
            _pendingDisplayStableSource = source;
            _pendingDisplayStableEpoch = epoch;
            if (_displayStableTimer == null)
            {
                _displayStableTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(DisplayTopologyStableDelayMs)
                };
                _displayStableTimer.Tick += OnDisplayTopologyStableTimerTick;
            }

            _displayStableTimer.Stop();
            // Restart gives one stable tick after a burst: transitions at 0, 500 and 900 ms with
            // epochs 1 to 3 give a single tick near 2900 ms with epoch 3.
            _displayStableTimer.Start();
            NLogHelper.LogDebug(LogModuleType.UI, $"[DisplayTopology] stable schedule source={source} epoch={epoch} delayMs={DisplayTopologyStableDelayMs}");
        }

        private void OnDisplayTopologyStableTimerTick(object? sender, EventArgs e)
        {
            _displayStableTimer?.Stop();
            // Falls back to "unknown" if no source is pending, and clears it after reading.
            var source = _pendingDisplayStableSource ?? "unknown";
            var epoch = _pendingDisplayStableEpoch;
            _pendingDisplayStableSource = null;

            NLogHelper.LogInfo(LogModuleType.UI,
                $"[DisplayTopology] stable source={source} epoch={epoch} res={_pendingDisplayChangeWidth}x{_pendingDisplayChangeHeight}@{_pendingDisplayChangeBpp}bpp " +
                $"primaryScreen={SystemParameters.PrimaryScreenWidth:0}x{SystemParameters.PrimaryScreenHeight:0} " +
                $"monitorCount={System.Windows.Forms.SystemInformation.MonitorCount} workArea={SystemParameters.WorkArea}");
            MessageCenter.Instance.Publish(this, new MessageEventArgs("DisplayTopologyStable",
                new Brireria.Base.Utils.Models.DisplayTopologyPayload(source, epoch)), DispatcherPriority.Normal);
        }

        /// <summary>
        /// 处理任务栏激活：恢复窗口并激活、置顶、确保文档也激活。
        /// </summary>
        private void HandleApplicationActivation()
        {
            // Posted at Normal priority, so it runs after the current message handling rather than
            // inside WndProc.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // 确保窗口可见
                    if (Visibility != Visibility.Visible)
                    {
                        Visibility = Visibility.Visible;
                    }

                    // 还原窗口
                    if (WindowState == WindowState.Minimized)
                    {
                        WindowState = WindowState.Normal;
                    }

                    // 激活窗口
                    Show();
                    Activate();
                    Topmost = true;
                    Topmost = false;
                    BringIntoView();
                    // Ends by scheduling the activated-stable message, tagged with this method's
                    // name as its source.
                    ScheduleMainWindowActivatedStable("HandleApplicationActivation");
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.UI, $"HandleApplicationActivation 异常", ex);
                }
            }), DispatcherPriority.Normal);

        }

        /// <summary>
        /// Fields are in Win32 RECT order; Width and Height are computed from the edges rather than
        /// stored.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public int Width => Right - Left;

            public int Height => Bottom - Top;
        }

        /// <summary>
        /// Inside this class it shadows other Point types, which is why the WPF point is always
        /// written as System.Windows.Point; GetCursorPos fills this one in screen pixels.
        /// </summary>
        public struct Point
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Fields follow the Win32 WINDOWINFO order; only cxWindowBorders and cyWindowBorders are
        /// read, by MaximizeToWorkingArea.
        /// </summary>
        public struct WINDOWINFO
        {
            public uint cbSize;
            public RECT rcWindow;
            public RECT rcClient;
            public uint dwStyle;
            public uint dwExStyle;
            public uint dwWindowStatus;
            public uint cxWindowBorders;
            public uint cyWindowBorders;
            public short atomWindowType;
            public short wCreatorVersion;
        }
    }
}
