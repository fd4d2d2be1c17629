/*
 * Window shell for quick configuration that loads its XAML and takes the main window, if any, as
 * its owner.
 */
using System.Windows;

namespace Brireria.UI.MonitorControl.View.QuickConfig
{
    /// <summary>
    /// 快速配置弹窗（DataContext 为 QuickConfigViewModel）：导出、导入预览、导入进度、导入结果四个页面随 CurrentView 切换
    /// </summary>
    public partial class QuickConfigDialog : Window
    {
        public QuickConfigDialog()
        {
            InitializeComponent();
            Owner = Application.Current?.MainWindow;
        }
    }
}
