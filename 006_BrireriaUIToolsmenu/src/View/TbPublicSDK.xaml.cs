/*
 * Setup window for the tracking host's connection, where a host type choice switches between a
 * domain editor and an IP editor. The TbPublicSDKViewModel from the XAML DataContext receives a
 * CloseAction so it can close the window itself. Editor visibility is set once after construction
 * and again on every host type change.
 */
using Brireria.UI.Toolsmenu.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brireria.UI.Toolsmenu.View
{
    /// <summary>
    /// 跟踪分析主机初始化设置
    /// </summary>
    public partial class TbPublicSDK : Common.Component.Lifecycle.LifecycleWindow
    {
        public TbPublicSDK()
        {
            InitializeComponent();

            if (DataContext is TbPublicSDKViewModel viewModel)
            {
                viewModel.CloseAction = () => Close();
            }
            UpdateHostEditorVisibility();
        }
        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void CancelWindow(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void HostType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateHostEditorVisibility();
        }

        private void UpdateHostEditorVisibility()
        {
            // SelectionChanged can fire while InitializeComponent is still connecting controls, so
            // nothing changes until all four editors exist.
            if (DomainLabel == null || DomainInput == null ||
                IpLabel == null || IpInput == null)
            {
                return;
            }

            // IP mode is chosen when the selected value is exactly "Ip" (case-sensitive), or when
            // no value is set and the first item is selected. Any other value shows the domain
            // editor instead.
            bool useIp = string.Equals(HostType.SelectedValue?.ToString(), "Ip", StringComparison.Ordinal)
                || (HostType.SelectedValue == null && HostType.SelectedIndex == 0);

            DomainLabel.Visibility = useIp ? Visibility.Collapsed : Visibility.Visible;
            DomainInput.Visibility = useIp ? Visibility.Collapsed : Visibility.Visible;
            IpLabel.Visibility = useIp ? Visibility.Visible : Visibility.Collapsed;
            IpInput.Visibility = useIp ? Visibility.Visible : Visibility.Collapsed;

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
