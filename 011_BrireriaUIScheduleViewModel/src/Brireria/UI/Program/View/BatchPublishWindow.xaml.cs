using System;
using System.Linq;
using System.Windows;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;

namespace Brireria.UI.Program.View
{
    /// <summary>
    /// 批量发布：把节目或排期（dataModel）发布到选中的多台已登录设备，同一批次共用一个 batchId。
    /// 列出与当前设备同类（是否 JT）的已登录设备，当前设备默认选中。发布后 DialogResult 为 true。
    /// </summary>
    public partial class BatchPublishWindow : Window
    {
        private readonly object _dataModel;

        public BatchPublishWindow(DeviceModel deviceModel, object dataModel)
        {
            InitializeComponent();
            _dataModel = dataModel;
            var isJt = deviceModel?.GetIsSupportProtocolDebugging() == true;
            var devices = DeviceListService.Instance
                .QueryTreeDevice(x => x.Status == DeviceStatus.OnlineLogged &&
                                      x.DeviceModel.GetIsSupportProtocolDebugging() == isJt)
                .ToList();
            DeviceList.ItemsSource = devices;
            var current = devices.FirstOrDefault(x => x.SN == deviceModel?.Sn);
            if (current != null)
            {
                DeviceList.SelectedItems.Add(current);
            }
        }

        private void Publish_Click(object sender, RoutedEventArgs e)
        {
            var devices = DeviceList.SelectedItems.OfType<TreeDeviceItemModel>().ToList();
            if (devices.Count == 0)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("BatchPublish_PleaseSelectScreen"), ResultType.Warning, owner: this);
                return;
            }

            var batchId = Guid.NewGuid().ToString();
            foreach (var device in devices)
            {
                Core.Program.Publish.Publish.StartPublish(device.DeviceModel, _dataModel, batchId);
            }

            DialogResult = true;
        }
    }
}
