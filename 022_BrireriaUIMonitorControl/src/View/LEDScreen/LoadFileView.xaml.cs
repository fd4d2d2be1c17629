/*
 * Code-behind for a dialog window that closes from its close button and can be dragged wherever
 * the left mouse button handler is attached.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.MonitorControl.View.LEDScreen
{
    /// <summary>
    /// LoadFileView.xaml 的交互逻辑
    /// </summary>
    public partial class LoadFileView : Window
    {
        public LoadFileView()
        {
            InitializeComponent();
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the button state is checked
            // first.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) // 检查鼠标左键是否按下
                this.DragMove(); // 启用拖拽行为
        }
    }
}
