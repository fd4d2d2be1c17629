/*
 * Code-behind for the home program card that passes UI events on to the
 * MonitorHomeProgramViewModel held in DataContext. Clicking a tile opens the PlayListData stored
 * in the clicked element's Tag. Leaving the search box, or releasing Enter in it, runs the search.
 * Scrolling down to the bottom of the virtualizing grid asks the view model for more items. Every
 * handler does nothing when DataContext is not that view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.MonitorControl.ViewModel.Home;

namespace Brireria.UI.MonitorControl.View.Home
{
    /// <summary>
    /// MonitorHomeProgramView.xaml 的交互逻辑
    /// </summary>
    public partial class MonitorHomeProgramView : LifecycleUserControl
    {
        /// <summary>
        /// ctor
        /// </summary>
        public MonitorHomeProgramView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 单击打开节目
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OverBorder_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each tile carries its program in Tag, so a click on an element whose Tag is not a
            // PlayListData is ignored.
            if (sender is not FrameworkElement { Tag: PlayListData item })
                return;

            if (DataContext is MonitorHomeProgramViewModel viewModel)
            {
                viewModel.OnProgramClick(item);
            }
        }

        /// <summary>
        /// 轻量搜索框失焦，执行搜索节目项
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UIElement_OnLostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is MonitorHomeProgramViewModel viewModel)
            {
                viewModel.OnSearchAction();
            }
        }

        /// <summary>
        /// 按下回车键，执行搜索节目
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UIElement_OnKeyUp(object sender, KeyEventArgs e)
        {
            // The check runs on KeyUp against Key.Return, so the search fires when Enter is
            // released; other keys leave the search to run later, when focus is lost.
            if (e.Key == Key.Return)
            {
                if (DataContext is MonitorHomeProgramViewModel viewModel)
                {
                    viewModel.OnSearchAction();
                }
            }
        }

        /// <summary>
        /// 此处新增滚动到底自动加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProgramGrid_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only this grid type exposes its inner ScrollViewer through ItemsScrollViewer, so
            // scroll events from any other sender are ignored.
            if (sender is not WPF.UI.Toolkit.Controls.ItemsControls.VirtualizingWrapPanelGrid grid)
            {
                return;
            }

            var scrollViewer = grid.ItemsScrollViewer;
            if (scrollViewer is null)
            {
                return;
            }

            if (DataContext is not MonitorHomeProgramViewModel viewModel)
            {
                return;
            }

            // When all content fits in the viewport nothing can scroll, so this handler never
            // loads more.
            if (scrollViewer.ScrollableHeight <= 0)
            {
                return;
            }

            // 只对向下滚动生效。反复触发的判断基坑：ExtentHeight 变化会让差值再次回到阈值内。
            if (e.VerticalChange <= 0)
            {
                return;
            }

            // 滚动的时候,下面的计算出来的值会在0-20来回跳动,+20补偿能解决,但没有道理,设置成<=1
            if (Math.Abs(scrollViewer.VerticalOffset + scrollViewer.ViewportHeight - scrollViewer.ExtentHeight) > 1)
            {
                return;
            }

            // A load happens only when the bottom of the viewport is within 1 pixel of the end of
            // the content. For example, with offset 900 and viewport 100, an extent of 1000.5
            // gives 0.5 and loads, while an extent of 1020 gives 20 and returns.
            viewModel.LoadMoreItems();
        }
    }
}
