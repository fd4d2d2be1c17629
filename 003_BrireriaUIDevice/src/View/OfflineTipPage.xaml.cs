/*
 * Notice window that closes when its acknowledge button is clicked; it sets no owner of its own.
 */
using System.Windows;

namespace Brireria.UI.Device.View
{
    /// <summary>
    /// 选中设备离线时，需要登录的操作弹出的提示
    /// </summary>
    public partial class OfflineTipPage : Window
    {
        public OfflineTipPage()
        {
            InitializeComponent();
        }

        private void IKnowButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
