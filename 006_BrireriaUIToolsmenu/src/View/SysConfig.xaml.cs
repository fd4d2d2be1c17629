/*
 * System configuration window whose settings live in SysLogSettingViewModel, and whose Loaded
 * command runs with the window once it has loaded. The two check box handlers keep Confirm enabled
 * only while IsAndroidChecked or IsKernalChecked is true.
 */
using Brireria.UI.Toolsmenu.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brireria.UI.Toolsmenu.View
{
    /* 修改于 2025-08-06
     * 当PC重启两次(或VProgram传来desk.xml中值没变，比如本地已经存了false，传来的也是false)，然后运行软件后，
     * 点击系统设置菜单打开系统配置窗口后，
     * Android系统和最底层的没有自动勾选，虽然数据跟踪分析内存总上限有值，
     *  之前只要修改系统配置的值，就会同步到desk文件，但是现在修改后没有同步。后来手动打开底层和Android系统进行保存，可以了。
     * 原因是CheckBox上添加了 Checked="CheckBox_Checked" Unchecked="CheckBox_Checked"
     * 
     * 修改于2025-08-07 
     * 设备管理V2版本， 数据跟踪分析>内存总上限 要支持3位小数
     */
    /// <summary>
    /// 系统配置
    /// </summary>
    // 文件名：Brireria.UI.Toolsmenu/Toolsmenu/View/SysConfig.xaml
    // 创建时间：2025/07/18 10:41:03
    public partial class SysConfig : Common.Component.Lifecycle.LifecycleWindow
    {
        private SysLogSettingViewModel currentViewModel;

        public SysConfig()
        {
            InitializeComponent();
            currentViewModel = DataContext as SysLogSettingViewModel;
            // 打开时从设备读回日志配置
            Loaded += (_, _) => currentViewModel.Loaded.Execute(this);
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Decides from the view model flags rather than from the sender. With both flags off,
        /// Confirm is disabled; with either one on, it is enabled.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (!currentViewModel.IsAndroidChecked && !currentViewModel.IsKernalChecked)
            {
                ConfirmButton.IsEnabled = false;
            }
            else
            {
                ConfirmButton.IsEnabled = true;
            }
        }
        /// <summary>
        /// Same rule as CheckBox_Checked, so unticking the last ticked box disables Confirm.
        /// </summary>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!currentViewModel.IsAndroidChecked && !currentViewModel.IsKernalChecked)
            {
                ConfirmButton.IsEnabled = false;
            }
            else
            {
                ConfirmButton.IsEnabled = true;
            }
        }

    }
}
