/*
 * Dialog that explains an update; the confirm button runs a caller-supplied action and then
 * closes, while the other button only closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Device.View.Configuration
{
    /// <summary>
    /// UpdateExplanationWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateExplanationWindow : Window
    {
        /// <summary>
        /// Set by the caller before showing the window; if it is left null, confirming just closes
        /// the window.
        /// </summary>
        public Action UpgradeAction { get; set; }
        public UpdateExplanationWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            UpgradeAction?.Invoke();
            this.Close();
        }
    }
}
