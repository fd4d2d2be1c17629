/*
 * Shows the about window, owned by the main window when there is one, with the app name and
 * version from CommonAppConfig.
 */
using System.Windows;
using Config;

namespace Main
{
    /// <summary>
    /// 关于：软件名称与版本
    /// </summary>
    public partial class AboutWindowNew : Window
    {
        public AboutWindowNew()
        {
            InitializeComponent();
            Owner = Application.Current?.MainWindow;
            AppNameText.Text = CommonAppConfig.AppName;
            VersionText.Text = CommonAppConfig.VersionName;
        }
    }
}
