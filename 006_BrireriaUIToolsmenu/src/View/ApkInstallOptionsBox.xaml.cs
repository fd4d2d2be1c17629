using System.Windows;
using Brireria.UI.Toolsmenu.ViewModel;

namespace Brireria.UI.Toolsmenu.View
{
    /// <summary>
    /// 安装 APK 前的选项弹窗
    /// </summary>
    public partial class ApkInstallOptionsBox : Window
    {
        public ApkInstallOptionsBox()
        {
            InitializeComponent();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // The window closes before the view model is told, so Confirm and Cancel run with the
            // dialog already gone.
            Close();
            (DataContext as ApkInstallOptionsBoxViewModel)?.Confirm();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
            (DataContext as ApkInstallOptionsBoxViewModel)?.Cancel();
        }
    }
}
