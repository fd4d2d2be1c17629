/*
 * Dialog that lists the devices of the current device's type that are neither offline nor logged
 * out, preselects the current one, and on confirm publishes the same program or schedule to every
 * selected device under one shared batch id. For playlist data it first records the program as
 * related to each device, then publishes the stored copy when the library has one.
 */
using System;
using System.Linq;
using System.Windows;
using BLL.Program;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;

namespace Brireria.UI.Program.View
{
    /// <summary>
    /// 批量发布：列出与当前设备同类型、单设备发布可发的设备（当前设备默认勾选），把节目或排程发布到勾选的每台设备。
    /// 节目发布前先更新每台设备的关联节目，所有设备的发布任务共用一个批次号。
    /// </summary>
    public partial class BatchPublishWindow : Window
    {
        /// <summary>
        /// The program or schedule to publish; only a PlayListData instance gets the
        /// related-program update and library lookup, other types are published as given.
        /// </summary>
        private readonly object _dataModel;

        public BatchPublishWindow(DeviceModel currentDevice, object dataModel)
        {
            InitializeComponent();
            _dataModel = dataModel;

            // 与单设备发布（PlayListEditViewModel.OnPublishCommand）相同：离线或未登录的设备不发布
            var devices = DeviceManager.Instance.QueryDeviceModels(d => d.DeviceType == currentDevice.DeviceType
                && d.Status != DeviceStatus.Offline && d.Status != DeviceStatus.UnLogin);
            DeviceList.ItemsSource = devices;
            // Matched by Sn rather than by reference; if the current device was filtered out for
            // being offline or not logged in, nothing is preselected.
            var current = devices?.FirstOrDefault(d => d.Sn == currentDevice.Sn);
            if (current != null)
            {
                DeviceList.SelectedItems.Add(current);
            }
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            var selected = DeviceList.SelectedItems.Cast<DeviceModel>().ToList();
            if (selected.Count == 0)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("BatchPublish_PleaseSelectScreen"), ResultType.Warning);
                return;
            }

            // Generated once before the loop so every device's publish task carries the same id,
            // e.g. three selected devices give three StartPublish calls with one batch id.
            var batchId = Guid.NewGuid().ToString();
            foreach (var device in selected)
            {
                var dataModel = _dataModel;
                // For each device the related-program update runs before the library lookup and
                // the publish call.
                if (_dataModel is PlayListData playList)
                {
                    PlayListService.Instance.UpdateDeviceRelatedProgram(device.Sn, playList.Uuid);
                    // 与单设备发布一致：优先发布库中的节目
                    dataModel = PlayListService.Instance.GetPlayListDataByUuid(playList.Uuid) ?? playList;
                }

                NLogHelper.LogInfo(LogModuleType.Publish, $"批量发布 batchId={batchId} sn={device.Sn}");
                Brireria.Core.Program.Publish.Publish.StartPublish(device, dataModel, batchId);
            }

            // Closes the dialog with true after StartPublish has been called for every selected
            // device; the empty-selection path returns early and leaves the dialog open.
            DialogResult = true;
        }
    }
}
