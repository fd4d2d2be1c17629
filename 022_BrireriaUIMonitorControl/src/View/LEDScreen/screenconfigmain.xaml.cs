/*
 * Code-behind for the LED screen configuration editor. On load it takes MainViewMode from the
 * LEDScreenConfigViewMode DataContext, gives it the canvas, the ruler panels and the scale
 * transform, and hooks the window's messages so that a left-button release ends dragging. The
 * zoom, 1:1 and fit-to-window buttons all write one uniform scale to the shared ScaleTransform,
 * mostly clamped to 0.25–4, then update the percentage text and resize the ruler headers. The
 * other handlers forward to the view model or toggle the reset popup. VM is null until Loaded has
 * run with that DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using Brireria.UI.Common.Component.Buttons;
using Brireria.UI.MonitorControl.ViewModel.LEDScreen;
namespace Brireria.UI.MonitorControl.View.LEDScreen
{
    /// <summary>
    /// ScreenConfigMain.xaml 的交互逻辑
    /// </summary>
    public partial class ScreenConfigMain : UserControl
    {
        #region 屏体配置属性
        private const double MinScale = 0.25; // 比例滑块的最小值
        private const double MaxScale = 4; // 比例滑块的最大值
        /// <summary>
        /// 画布缩放因子
        /// </summary>
        private const double ZoomFactor = 1.1;
        /// <summary>
        /// 屏体默认长宽
        /// </summary>
        private const int defaultWidth = 26;
        /// <summary>
        /// Set only in UserControl_Loaded; the mouse, undo and blank handlers use it without a null
        /// check.
        /// </summary>
        public ScreenConfigMainViewMode VM { get; set; }
        /// <summary>
        /// Kept so that Unloaded can remove the same hook that Loaded added.
        /// </summary>
        private HwndSource _hwndSource;

        // WM_LBUTTONUP 消息常量
        private const int WM_LBUTTONUP = 0x0202;

        #endregion

        #region 构造/释放函数
        public ScreenConfigMain()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _hwndSource = PresentationSource.FromVisual(this) as HwndSource;

            // The window-level hook sees WM_LBUTTONUP even when the release happens over an
            // element other than mainScroll.
            _hwndSource?.AddHook(this.WndProc);

            LEDScreenConfigViewMode ledVm = this.DataContext as LEDScreenConfigViewMode;
            if (ledVm == null)
            {
                return;
            }
            VM = ledVm.MainViewMode;
            VM.StackLeft = leftStackPanel;
            VM.StackTop = topStackPanel;
            VM.CurCanvas = screenCanvas;
            // Removing each handler before adding it keeps one subscription even if Loaded runs
            // again after a reload.
            this.VM.CurCanvas.MouseMove -= VM.Canvas_MouseMove;
            this.VM.CurCanvas.MouseMove += VM.Canvas_MouseMove;
            this.VM.CurCanvas.MouseLeave -= VM.Canvas_MouseLeave;
            this.VM.CurCanvas.MouseLeave += VM.Canvas_MouseLeave;
            // The position cache is built over the canvas and refreshed in full on every canvas
            // size change.
            VM.PositionCache = new ControlPositionCache(screenCanvas);
            this.VM.CurCanvas.SizeChanged -= this.CurCanvas_SizeChanged;
            this.VM.CurCanvas.SizeChanged += this.CurCanvas_SizeChanged;
            VM.MainScaleTransform = scaleTransform;
            // The view model calls this when rows or columns change. It fits the canvas to the
            // window, caps the scale at the passed value and at 1, then resizes the rulers.
            this.VM.ColRowChangedAction = (val) =>
                      {
                          this.Extend(val, isRowChanged: true);
                          this.SetScale();
                      };
        }
        private void CurCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.VM.PositionCache.UpdateAllPositions();
        }
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // 移除钩子
            _hwndSource?.RemoveHook(this.WndProc);
        }
        #endregion

        #region 屏体配置ScrollViewer滚动行为既定义

        /// <summary>
        /// Keeps the top and left rulers scrolled in step with the main canvas.
        /// </summary>
        private void mainScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            topScroll.ScrollToHorizontalOffset(e.HorizontalOffset);
            leftScroll.ScrollToVerticalOffset(e.VerticalOffset);
        }
        private void leftScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marking the wheel event handled stops the left ruler scrolling on its own; it only
            // follows mainScroll.
            e.Handled = true;
        }
        //鼠标事件
        private void mainScroll_MouseDown(object sender, MouseButtonEventArgs e)
        {
            VM.ResetPortLoadReleaseSchedule();
            VM.IsMouseDown = true;
        }
        private void mainScroll_MouseLeave(object sender, MouseEventArgs e)
        {
        }
        private void mainScroll_MouseUp(object sender, MouseButtonEventArgs e)
        {
            VM.IsMouseDown = false;
        }
        //监听鼠标抬起
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The handled flag is never set, so WPF still processes the release as usual after
            // this runs.
            if (msg == WM_LBUTTONUP && VM != null)
            {
                VM.UndoMouseUp();
                VM.IsMouseDown = false;
                if (VM.IsSupportScreenConfig)
                {
                    VM.SetPortLoadPercentOnMouseRelease();
                }

            }
            return IntPtr.Zero;
        }
        #endregion

        #region 中上按钮组：缩小、占比、放大、1:1缩放、撑满窗口、撤销、重做

        /// <summary>
        /// 放大按钮
        /// </summary>
        private void ZoomInButton_Click(object sender, RoutedEventArgs e)
        {
            // Multiplying and then rounding gives, for example, 1.21 × 1.1 = 1.331, stored as
            // 1.33.
            this.scaleTransform.ScaleX *= ZoomFactor;
            this.scaleTransform.ScaleY *= ZoomFactor;
            this.scaleTransform.ScaleX = Math.Round(this.scaleTransform.ScaleX, 2); //保留两位小数
            this.scaleTransform.ScaleY = Math.Round(this.scaleTransform.ScaleY, 2);
            // 如果ScaleX小于最小值，则设置为最小值
            if (this.scaleTransform.ScaleX < MinScale)
            {
                this.scaleTransform.ScaleX = MinScale;
                this.scaleTransform.ScaleY = MinScale;
            }

            // 如果ScaleX大于最大值，则设置为最大值
            if (this.scaleTransform.ScaleX > MaxScale)
            {
                // For example, 3.7 × 1.1 = 4.07 is clamped to 4.
                this.scaleTransform.ScaleX = MaxScale;
                this.scaleTransform.ScaleY = MaxScale;
            }
            perTxt.Text = Math.Round((this.scaleTransform.ScaleX * 100), 2) + "%";//100.00
            //设置两侧标尺的大小
            this.SetScale();
        }

        /// <summary>
        /// 缩小按钮
        /// </summary>
        private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
        {
            // For example, 1 / 1.1 = 0.909…, stored as 0.91.
            this.scaleTransform.ScaleX /= ZoomFactor;
            this.scaleTransform.ScaleY /= ZoomFactor;
            this.scaleTransform.ScaleX = Math.Round(this.scaleTransform.ScaleX, 2); //保留两位小数
            this.scaleTransform.ScaleY = Math.Round(this.scaleTransform.ScaleY, 2);
            // 如果ScaleX小于最小值，则设置为最小值
            if (this.scaleTransform.ScaleX < MinScale)
            {
                // For example, 0.26 / 1.1 = 0.236…, rounded to 0.24 and then raised to 0.25.
                this.scaleTransform.ScaleX = MinScale;
                this.scaleTransform.ScaleY = MinScale;
            }

            // 如果ScaleX大于最大值，则设置为最大值
            if (this.scaleTransform.ScaleX > MaxScale)
            {
                this.scaleTransform.ScaleX = MaxScale;
                this.scaleTransform.ScaleY = MaxScale;
            }
            //比例显示两位小数
            perTxt.Text = Math.Round((this.scaleTransform.ScaleX * 100), 2) + "%";
            this.SetScale();
        }
        /// <summary>
        /// 1：1缩放按钮
        /// </summary>
        private void One2OneBtn_Click(object sender, RoutedEventArgs e)
        {
            this.scaleTransform.ScaleX = 1;
            this.scaleTransform.ScaleY = 1;
            //设置两侧标尺的大小
            this.SetScale();
            perTxt.Text = "100%";
        }

        //设置标尺大小
        private void SetScale()
        {
            // Each ruler header is 80 units times the current scale, so it lines up with the
            // scaled canvas. Both loops read ScaleY, which always equals ScaleX here.
            foreach (var child in leftStackPanel.Children)
            {
                var child1 = child as LeftHeadControl;
                if (child1 != null)
                {
                    child1.Height = 80 * this.scaleTransform.ScaleY;
                }
            }
            foreach (var child in topStackPanel.Children)
            {
                var child1 = child as TopHeadControl;
                if (child1 != null)
                {
                    child1.Width = 80 * this.scaleTransform.ScaleY;
                }
            }
        }

        /// <summary>
        /// 按钮-铺满视窗
        /// </summary>
        private void ExtendButton_Click(object sender, RoutedEventArgs e)
        {
            this.Extend();
        }
        /// <summary>
        /// Computes a fit-to-window scale. A nonzero val caps it, and isRowChanged caps it at 1.
        /// </summary>
        private void Extend(double val = 0, bool isRowChanged = false)
        {
            int maxWidth = 0;
            int maxHeight = 0;

            maxWidth = (int)this.mainGrid.ActualWidth - 8;//比mainGrid实际长度小8
            maxHeight = (int)this.mainGrid.ActualHeight - 40 - 8;//mainGrid的实际高度-40-8

            //实际列数是26 + 配置页面的列数 实际高度是26 + 配置页面的行数

            double val1 = (maxWidth + 0.0) / (this.VM.CanvasWidth + defaultWidth);
            // Each side adds defaultWidth (26) to the canvas size, and the smaller ratio wins so
            // the whole canvas fits. For example, a grid of 1008×548 gives 1000 and 500; with a
            // canvas of 474×474, the ratios are 1000/500 = 2 and 500/500 = 1, so 1 is used.
            double val2 = (maxHeight + 0.0) / (this.VM.CanvasHeight + defaultWidth);
            double val3 = val1 > val2 ? val2 : val1;
            val3 = Math.Round(val3, 3);
            this.scaleTransform.ScaleX = val3;
            this.scaleTransform.ScaleY = val3;
            if (this.scaleTransform.ScaleX < MinScale)
            {
                this.scaleTransform.ScaleX = MinScale;
                this.scaleTransform.ScaleY = MinScale;
            }

            // 如果ScaleX大于最大值，则设置为最大值
            if (this.scaleTransform.ScaleX > MaxScale)
            {
                this.scaleTransform.ScaleX = MaxScale;
                this.scaleTransform.ScaleY = MaxScale;
            }
            // A val of 0 means no cap; the tiny tolerance avoids comparing doubles exactly with
            // zero.
            if (Math.Abs(val) > 0.000000001)
            {
                // This runs after the min/max clamp, so val is applied as given. For example, a
                // fitted scale of 1.5 with val 1.2 becomes 1.2.
                if (this.scaleTransform.ScaleX - val > 0.000000001)//传入的比例小于算出的比例时,强制设置为传入比例
                {
                    this.scaleTransform.ScaleX = val;
                    this.scaleTransform.ScaleY = val;
                }
            }
            if (isRowChanged && this.scaleTransform.ScaleX > 1)  //如果是行列数改变且比例系数大于1，则改成1
            {
                this.scaleTransform.ScaleX = 1;
                this.scaleTransform.ScaleY = 1;
            }

            // The text shows the scale as a percentage, for example 0.875 shows as 87.5%.
            perTxt.Text = Math.Round((this.scaleTransform.ScaleX * 100), 2) + "%";
            //设置两侧标尺的大小
            this.SetScale();
        }
        /// <summary>
        /// 撤销操作
        /// </summary>
        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            // Undo and redo history is kept by the view model; this view only forwards the click.
            VM.Undo();
        }
        /// <summary>
        /// 重做操作
        /// </summary>
        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            VM.Redo();
        }
        #endregion
        #region 中下按钮组：清除、重置
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            this.screenCanvas.Focus(); //若拥焦点的元素是输入控件，则冲掉ctrl z 撤销的快捷键
            // Checking the box turns blank on in the view model, and unchecking turns it off.
            VM.SetBlank(true);
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.screenCanvas.Focus(); //若拥焦点的元素是输入控件，则冲掉ctrl z 撤销的快捷键

            VM.SetBlank(false);
        }

        //方形查看大屏
        private void TextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            // Flips IsBlank directly on the view model rather than calling SetBlank.
            VM.IsBlank = !VM.IsBlank;

        }
        /// <summary>
        /// 绑定‘重置’按钮的事件处理程序
        /// </summary>
        private void resetBtn_Click(object sender, RoutedEventArgs e)
        {
            // The popup is looked up by name. The reset button toggles it open or closed, while
            // the confirm button only closes it.
            var mediunpopup = base.FindName("mediunpopup") as Popup;
            if (mediunpopup != null)
            {
                mediunpopup.IsOpen = !mediunpopup.IsOpen;
            }
        }
        //确定按钮
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var mediunpopup = base.FindName("mediunpopup") as Popup;
            if (mediunpopup != null)
            {
                mediunpopup.IsOpen = false;
            }
        }
        #endregion
    }
}
