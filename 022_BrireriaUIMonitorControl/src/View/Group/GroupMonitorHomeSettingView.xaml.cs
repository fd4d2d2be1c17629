/*
 * Hosts the group monitor home settings cards and drives the lifecycle of the view models bound
 * inside them. On load it walks the visual trees under SettingItemsPanel and AboutPanel, calls
 * OnLoaded on each collected lifecycle view model, then hands the whole list to the page's
 * GroupMonitorHomeSettingViewModel and registers ShowBatchQuickConfigDialog as its batch dialog
 * callback. On unload the same walk runs again, and children get OnUnLoad before the page's own
 * base unload. The batch dialog is modal, capped at 200 devices, and disposes its view model once
 * closed.
 */
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.MonitorControl.ViewModel.Group;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Brireria.Base.FrameRouter.Attributes;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.View;

namespace Brireria.UI.MonitorControl.View.Group
{
    /// <summary>
    /// 群组监播主页设置视图 (GroupMonitorHomeSettingView)
    /// 嵌入在群组监播主页中显示
    /// </summary>
    [InjectViewModel(typeof(GroupMonitorHomeSettingViewModel))]
    public partial class GroupMonitorHomeSettingView : LifecyclePage
    {
        public GroupMonitorHomeSettingView()
        {
            InitializeComponent();
        }

        protected override void OnPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Base load runs before the children are collected, so the page loads first and its
            // children after; unload reverses this order.
            base.OnPage_Loaded(sender, e);

            // 触发子 ViewModel 的生命周期
            var childViewModels = new List<ViewModelBase>();
            childViewModels.AddRange(FindAllChildViewModel(SettingItemsPanel));
            // Each panel is searched with its own visited set, so a view model bound under both
            // panels appears twice in the list.
            childViewModels.AddRange(FindAllChildViewModel(AboutPanel));

            foreach (var vm in childViewModels)
            {
                // View models that are not lifecycle view models get no OnLoaded call but are
                // still passed to InitializeAllViewModels below.
                if (vm is LifecycleViewModelBase lifecycleVM)
                {
                    lifecycleVM.OnLoaded();
                }
            }

            // 将所有子 ViewModel 传递给 GroupMonitorHomeSettingViewModel
            if (DataContext is GroupMonitorHomeSettingViewModel viewModel)
            {
                viewModel.InitializeAllViewModels(childViewModels);
                // 注入批量快捷配置弹窗回调
                viewModel.SetBatchQuickConfigDialogAction(ShowBatchQuickConfigDialog);
            }
        }

        /// <summary>
        /// 创建并打开批量快捷配置弹窗。
        /// </summary>
        private void ShowBatchQuickConfigDialog(IReadOnlyList<brireria.Core.Device.Model.Device.DeviceModel> devices)
        {
            // Without the expected parent view model there is nothing to build the dialog's view
            // model from, so the call does nothing.
            if (!(DataContext is GroupMonitorHomeSettingViewModel parentViewModel))
            {
                return;
            }

            // The limit is inclusive: 200 devices open the dialog, while 201 show a warning and
            // return.
            if (devices.Count > 200)
            {
                ResultBox.Instance.ShowResult(string.Format(
                    ResourceDictionaryManager.GetResource("QuickConfig_BatchMaxDevice"), 200),
                    Brireria.UI.Common.Enum.ResultType.Warning);
                return;
            }

            var dialogViewModel = parentViewModel.CreateBatchQuickConfigViewModel(devices);
            // A null result from the parent view model opens no window.
            if (dialogViewModel == null)
            {
                return;
            }

            var dialog = new View.QuickConfig.BatchQuickConfigDialog
            {
                DataContext = dialogViewModel
            };

            // Lets the dialog's view model close the window by raising CloseRequested.
            dialogViewModel.CloseRequested += (_, _) => dialog.Close();

            // Dispose is tied to Closed so it runs whether the window is closed by the user or
            // through CloseRequested.
            dialog.Closed += (_, _) =>
            {
                dialogViewModel.Dispose();
            };

            // ShowDialog blocks until the window closes, so both handlers above must be attached
            // before it.
            dialog.ShowDialog();
        }

        protected override void OnPage_UnLoaded(object sender, RoutedEventArgs e)
        {
            // 先触发子 ViewModel 的 OnUnLoad
            var childViewModels = new List<ViewModelBase>();
            // Children are collected again at unload rather than reused from load, so the list
            // reflects the visual tree as it stands now.
            childViewModels.AddRange(FindAllChildViewModel(SettingItemsPanel));
            childViewModels.AddRange(FindAllChildViewModel(AboutPanel));

            foreach (var vm in childViewModels)
            {
                if (vm is LifecycleViewModelBase lifecycleVM)
                {
                    lifecycleVM.OnUnLoad();
                }
            }

            // 再触发自己的 OnUnLoad
            base.OnPage_UnLoaded(sender, e);
        }

        /// <summary>
        /// 递归查找所有包含 ViewModel 的子元素
        /// </summary>
        private List<ViewModelBase> FindAllChildViewModel(FrameworkElement parent)
        {
            var result = new List<ViewModelBase>();
            var visited = new HashSet<ViewModelBase>();
            CollectChildViewModels(parent, result, visited);
            return result;
        }

        /// <summary>
        /// 递归收集子元素中的 ViewModel
        /// </summary>
        private void CollectChildViewModels(FrameworkElement parent, List<ViewModelBase> result, HashSet<ViewModelBase> visited)
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i) as FrameworkElement;
                if (child != null)
                {
                    // 检查是否有 DataContext
                    if (BindingOperations.IsDataBound(child, FrameworkElement.DataContextProperty)
                        || child.ReadLocalValue(FrameworkElement.DataContextProperty) != DependencyProperty.UnsetValue)
                    {
                        var viewModel = child.DataContext as ViewModelBase;
                        // 去重：同一个 ViewModel 可能被绑定到多个节点，只保留一份。
                        if (viewModel != null && visited.Add(viewModel))
                        {
                            result.Add(viewModel);
                        }
                    }

                    // 递归查找子元素
                    CollectChildViewModels(child, result, visited);
                }
            }
        }

        /// <summary>
        /// 设置面板尺寸变化时，自动调整列数
        /// </summary>
        private void SettingItemsPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is System.Windows.Controls.Primitives.UniformGrid grid)
            {
                // A width of 599 gives 3 columns; 600 and above gives 4.
                grid.Columns = e.NewSize.Width < 600 ? 3 : 4;
            }
        }
    }
}
