/*
 * Window owned by the main window that lists the given failure rows in a grid under the given
 * title. The collection is bound directly, so later changes to it appear in the grid.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Brireria.UI.Device.Models;

namespace Brireria.UI.Device.View
{
    /// <summary>
    /// 批量操作的失败详情：每台失败设备的名称与原因
    /// </summary>
    public partial class BatchOperationDetail : Window
    {
        public BatchOperationDetail(string title, ObservableCollection<DeviceOperation> details)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            Title = title;
            detailGrid.ItemsSource = details;
        }
    }
}
