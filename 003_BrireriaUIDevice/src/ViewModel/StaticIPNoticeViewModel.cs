using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Base.MessageCenter;
using Brireria.Base.Log;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.ViewModel;
using Microsoft.Practices.Composite.Presentation.Commands;
namespace Brireria.UI.Device.ViewModel
{
    public class StaticIPNoticeViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// Message name used for the subscription in OnLoaded. Each notification carries a device
        /// serial and a DHCP value.
        /// </summary>
        private const string NetworkInfoMessage = "DeviceOriginalNetworkInfoReceived";
        private IMessageSubscription _networkInfoSubscription;
        /// <summary>
        /// Serial of the device the notice is about. It is null when no device or more than one
        /// device is selected, and after OnUnLoad.
        /// </summary>
        private string _noticeDeviceSn;

        public ICommand IKnowCommand { get; }

        #region 页面属性

        private bool _isMainContentVisible= true;

        public bool IsMainContentVisible
        {
            get => _isMainContentVisible;
            set => SetProperty(ref _isMainContentVisible,value);
        }

        /// <summary>
        /// Null means the original DHCP setting is not known. Otherwise it holds 0 or 1, as read
        /// from MacDeviceService.
        /// </summary>
        private int? _confirmedDhcp;

        public int? ConfirmedDhcp
        {
            get => _confirmedDhcp;
            private set => SetProperty(ref _confirmedDhcp, value);
        }

        #endregion
        public StaticIPNoticeViewModel() : base(false)
        {
            IKnowCommand = new DelegateCommand<object>(OnIKnow,
                arg => true);
        }

        public override void OnLoaded()
        {
            // The ??= keeps a single subscription when OnLoaded runs again without an OnUnLoad in
            // between.
            _networkInfoSubscription ??= MessageCenter.Instance.Subscribe(
                NetworkInfoMessage,
                OnDeviceNetworkInfoReceived);
            base.OnLoaded();
            RefreshNetworkConfiguration();
        }

        public override void OnUnLoad()
        {
            // The field is cleared after Dispose, so the guard in OnDeviceNetworkInfoReceived
            // drops any message that still arrives after unloading.
            _networkInfoSubscription?.Dispose();
            _networkInfoSubscription = null;
            _noticeDeviceSn = null;
            ConfirmedDhcp = null;
            base.OnUnLoad();
        }

        private void OnDeviceNetworkInfoReceived(object sender, MessageEventArgs e)
        {
            // Messages are ignored while unloaded or while no single device is tracked.
            if (_networkInfoSubscription == null || string.IsNullOrWhiteSpace(_noticeDeviceSn))
            {
                return;
            }

            // The payload is (sn, dhcp); anything else never matches. The comparison is
            // case-sensitive.
            var notificationSn = (e.Data as System.Tuple<string, int>)?.Item1;
            // A missing or wrongly typed payload gives a null serial, which never equals the
            // non-blank tracked serial.
            if (string.Equals(notificationSn, _noticeDeviceSn, System.StringComparison.Ordinal))
            {
                RefreshNetworkConfiguration();
            }
        }

        private void RefreshNetworkConfiguration()
        {
            int originalDhcp = 0;
            // Short-circuits, so the service is not called for a blank serial. Example: the
            // service returns true with originalDhcp 2, the range check fails, and ConfirmedDhcp
            // becomes null.
            var hasConfirmedNetworkInfo = !string.IsNullOrWhiteSpace(_noticeDeviceSn) &&
                MacDeviceService.Instance.TryGetDeviceOriginalDhcpBySn(_noticeDeviceSn, out originalDhcp) &&
                (originalDhcp == 0 || originalDhcp == 1);

            ConfirmedDhcp = hasConfirmedNetworkInfo ? originalDhcp : null;
        }

        private void OnIKnow(object obj)
        {
            var before = IsMainContentVisible;
            var selectedSn = SelectedTreeItemModel?.SN;
            NLogHelper.LogInfo(LogModuleType.Notice,
                $"[StaticIPNotice] OnIKnow vmHash={GetHashCode()} selectedSn={selectedSn} IsMainContentVisible {before}->false");
            NLogHelper.LogInfo(LogModuleType.Notice, "用户点击我知道了，系统继续等待自动IP分配");
            IsMainContentVisible = false;
        }

        // 单选路径：重置为主体可见。
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            var before = IsMainContentVisible;
            if (model is TreeDeviceItemModel deviceModel)
            {
                NLogHelper.LogInfo(LogModuleType.Notice,
                    $"[StaticIPNotice] OnTreeItemSelectChanged(单选路径) vmHash={GetHashCode()} sn={deviceModel.SN} status={deviceModel.DeviceModel?.Status} IsMainContentVisible {before}->true");
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.Notice,
                    $"[StaticIPNotice] OnTreeItemSelectChanged(单选路径) vmHash={GetHashCode()} model={(model == null ? "null" : model.GetType().Name)} IsMainContentVisible {before}->true");
            }
            // A group node or null clears the serial, so the refresh that follows sets
            // ConfirmedDhcp to null.
            _noticeDeviceSn = (model as TreeDeviceItemModel)?.SN;
            RefreshNetworkConfiguration();
            IsMainContentVisible = true;
        }

        // 列表路径：不重置 IsMainContentVisible，主体可见性只在单选路径中恢复。
        protected override void OnTreeDeviceItemListSelectChanged(List<TreeDeviceItemModel> treeDeviceModelList)
        {
            // A null list counts as zero devices, so string.Join is never reached with a null
            // source.
            var count = treeDeviceModelList?.Count ?? 0;
            var sns = count == 0 ? "" : string.Join(",", treeDeviceModelList.Select(x => x.SN));
            NLogHelper.LogInfo(LogModuleType.Notice,
                $"[StaticIPNotice] OnTreeDeviceItemListSelectChanged(列表路径) vmHash={GetHashCode()} count={count} sns=[{sns}] IsMainContentVisible={IsMainContentVisible}(列表路径不会在此处自动恢复主体可见性)");
            base.OnTreeDeviceItemListSelectChanged(treeDeviceModelList);
            // Example: with two selected devices the serial becomes null and ConfirmedDhcp is
            // cleared. With exactly one, that device's serial is tracked.
            _noticeDeviceSn = count == 1 ? treeDeviceModelList[0].SN : null;
            RefreshNetworkConfiguration();
        }
    }
}
