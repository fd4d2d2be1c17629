/*
 * Shows the update-check dialog centred on the application's main window and, once it has loaded,
 * drives its view model: with no result passed in it starts a fresh check, otherwise it displays
 * the given result. The constructor does not set DataContext, so if it is not a
 * CheckUpdateViewModel then neither the load step nor the confirm button does anything.
 */
using Brireria.Base.Log;
using Brireria.Bll.Model.CheckUpdate;
using Brireria.UI.Toolsmenu.ViewModel.Help.CheckUpdate;
using System;
using System.Linq;
using System.Windows;

namespace Brireria.UI.Toolsmenu.View.Help.CheckUpdate
{
    public partial class CheckUpdateWindow : Window
    {
        public CheckUpdateWindow(CheckUpdateResult result)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            //居中显示
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // 在加载完成后进行定位
            this.Loaded += (s, e) =>
            {
                if (Owner is not null)
                {
                    // Sets the top edge 242 above the owner's vertical centre, but never higher
                    // than 50. For an owner at Top 100 with Height 600 this gives 158, while
                    // Height 300 gives 8, which is raised to 50.
                    Top = Math.Max(Owner.Top + Owner.Height / 2 - 242, 50);
                }
                else
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }

                //50 只是与顶部的短巨， 可根据需要调整
                NLogHelper.LogInfo($"CheckUpdateWindow onloaded left {Left} ,top {Top}");

                if (DataContext is CheckUpdateViewModel viewModel)
                {
                    if (result is null)
                    {
                        viewModel.CheckUpdate();
                    }
                    else
                    {
                        viewModel.ShowUpdateResult(result);
                    }

                }
            };
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is CheckUpdateViewModel viewModel)
            {
                // The view model gets Close as a callback and decides itself whether and when the
                // window shuts.
                viewModel.ConfirmButtonClick(() => Close());
            }
        }
    }
}
