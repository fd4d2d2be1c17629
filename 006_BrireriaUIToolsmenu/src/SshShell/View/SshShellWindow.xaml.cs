/*
 * Code-behind for the SSH terminal window: the view model asks it to focus the command input
 * through an event, and every change to the command history scrolls the output to the end.
 * ApplyIndependentWindowSettings sets the start position, which WPF applies only before the window
 * is shown.
 */
using System.Windows;
using Brireria.UI.Toolsmenu.SshShell.ViewModel;

namespace Brireria.UI.Toolsmenu.SshShell.View
{
    /// <summary>
    /// SSH 终端独立窗口（由 SshShellWindowManager 创建，单例）
    /// </summary>
    public partial class SshShellWindow : Window
    {
        public SshShellWindow(SshShellWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.FocusInputRequested += (_, _) => CommandInput.Focus();
            viewModel.CommandHistoryItems.CollectionChanged += (_, _) => OutputScroll.ScrollToEnd();
        }

        /// <summary>
        /// 独立窗口：不设 Owner（不随主窗口最小化），在任务栏单独显示，初始位于 owner 中央
        /// </summary>
        public void ApplyIndependentWindowSettings(Window owner)
        {
            ShowInTaskbar = true;
            if (owner == null)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }

            WindowStartupLocation = WindowStartupLocation.Manual;
            // Centers by this window's Width and the owner's actual width: owner Left 100 and 1000
            // wide with a 600 wide window gives Left 300.
            Left = owner.Left + (owner.ActualWidth - Width) / 2;
            Top = owner.Top + (owner.ActualHeight - Height) / 2;
        }
    }
}
