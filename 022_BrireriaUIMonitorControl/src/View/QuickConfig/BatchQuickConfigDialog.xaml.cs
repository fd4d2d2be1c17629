/*
 * Window shell for batch quick configuration; it only loads its XAML and makes the main window its
 * owner when there is one.
 */
using System.Windows;

namespace Brireria.UI.MonitorControl.View.QuickConfig
{
    /// <summary>
    /// 批量快速配置弹窗（DataContext 为 BatchQuickConfigViewModel）
    /// </summary>
    public partial class BatchQuickConfigDialog : Window
    {
        public BatchQuickConfigDialog()
        {
            InitializeComponent();
            Owner = Application.Current?.MainWindow;
        }
    }
}
