/*
 * Code-behind for the local program list that routes list selection to the view model and inline
 * rename events to the ProgramModel bound to each name box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.ViewModel.LeftProgramList;

namespace Brireria.UI.Program.View.LeftProgramList
{
    /// <summary>
    /// 本地节目列表，DataContext 为 LocalProgramListUCViewModel
    /// </summary>
    public partial class LocalProgramListUC : LifecycleUserControl
    {
        public LocalProgramListUC()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 单选一个节目时在编辑区打开；多选时只更新多选状态
        /// </summary>
        private void ProgramListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not LocalProgramListUCViewModel viewModel)
            {
                return;
            }

            // Multi-select state is refreshed on every selection change, before anything is
            // opened.
            viewModel.CheckIsMultiSelect();
            // Only exactly one selected item opens a program; an empty selection or two or more
            // items only update the multi-select state.
            if (sender is ListBox { SelectedItems.Count: 1 } listBox)
            {
                viewModel.ItemClickCommand.Execute(listBox.SelectedItem);
            }
        }

        /// <summary>
        /// 重命名开始：聚焦并全选名称
        /// </summary>
        private void NameBox_Loaded(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as ProgramModel)?.FocusEnd(sender as TextBox);
        }

        /// <summary>
        /// 名称编辑结束：保存
        /// </summary>
        private void NameBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as ProgramModel)?.OnLostFocus(sender, e);
        }

        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter saves through the same path as losing focus.
                NameBox_LostFocus(sender, e);
            }
        }
    }
}
