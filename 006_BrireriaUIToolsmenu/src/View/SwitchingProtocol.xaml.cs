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
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            // Closing is ignored while the view model is busy. This window sets no DataContext of
            // its own, so the check applies only when a SwitchingProtocolViewModel is assigned
            // from outside.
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
