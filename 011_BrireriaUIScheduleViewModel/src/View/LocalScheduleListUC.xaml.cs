using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Schedule.Models;
using Brireria.UI.Schedule.ViewModel.LeftProgramList;

namespace Brireria.UI.Schedule.View
{
    /// <summary>
    /// 离线排期列表，DataContext 为 LocalScheduleListUCViewModel
    /// </summary>
    public partial class LocalScheduleListUC : LifecycleUserControl
    {
        public LocalScheduleListUC()
        {
            InitializeComponent();
        }

        private void ScheduleListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (DataContext as LocalScheduleListUCViewModel)?.CheckIsMultiSelect();
        }

        /// <summary>
        /// 名称编辑结束：保存
        /// </summary>
        private void NameBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ScheduleModel model)
            {
                model.RenameSaveCommand.Execute(null);
            }
        }

        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Keyboard.ClearFocus();
            }
        }
    }
}
