/*
 * Code-behind for the AI watermark settings window. Show opens it non-modally under an owner.
 * ShowDialog opens it modally at the owner's rendered size and returns the dialog result. The
 * mouse-down handler closes the window.
 */
using Brireria.UI.Common.Component.Lifecycle;
using System.Windows;
using System.Windows.Input;

namespace Brireria.UI.Cloud.AIAgent
{
    /// <summary>
    /// AI水印设置窗口。
    /// </summary>
    public partial class AiWatermarkSettingsWindow : LifecycleWindow
    {
        public AiWatermarkSettingsWindow()
        {
            InitializeComponent();
        }

        // 显示窗口
        public static AiWatermarkSettingsWindow Show(Window owner)
        {
            var window = new AiWatermarkSettingsWindow { Owner = owner };
            window.Show();
            return window;
        }

        public static bool? ShowDialog(Window ownerWindow)
        {
            // With no owner passed, the application's main window is used, and its rendered size
            // becomes the dialog's size.
            var owner = ownerWindow ?? Application.Current.MainWindow;
            var window = new AiWatermarkSettingsWindow
            {
                Owner = owner,
                Width = owner.ActualWidth,
                Height = owner.ActualHeight,
            };
            return window.ShowDialog();
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
