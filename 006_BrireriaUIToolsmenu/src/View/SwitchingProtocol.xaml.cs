/*
 * Frameless window for switching the device protocol, with the logic in
 * SwitchingProtocolViewModel. Its Loaded command runs once the window has loaded, with the window
 * as parameter. The border drags the window, and closing is refused while the view model reports
 * busy.
 */
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Toolsmenu.ViewModel;
using System.Windows;
using System.Windows.Input;

namespace Brireria.UI.Toolsmenu.View
{
    /// <summary>
    /// 切换协议的时候的国产百万级应急显控 和 美国飞离应急桌面显控 按钮
    /// </summary>
    public partial class SwitchingProtocol : LifecycleWindow
    {
        public SwitchingProtocol()
        {
            InitializeComponent();
            // 加载后读回设备当前协议（设备由 ApplySelectedDevice 或设备树选中给出）
            Loaded += (_, _) => (DataContext as SwitchingProtocolViewModel)?.Loaded.Execute(this);
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            // Closing is ignored while the view model is busy.
            if (DataContext is SwitchingProtocolViewModel viewModel && viewModel.IsBusy)
            {
                return;
            }
            this.Close();
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
