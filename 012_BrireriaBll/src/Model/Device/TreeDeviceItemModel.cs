using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Model.Device
{
    /// <summary>
    /// 设备树中的设备；名称、IP、SN 与状态取自 DeviceModel
    /// </summary>
    public class TreeDeviceItemModel : TreeItemModel
    {
        private bool _isMultiSelected;

        /// <summary>
        /// deviceModel may be null. The getters then fall back to empty strings, or NotVisible for
        /// Status.
        /// </summary>
        public TreeDeviceItemModel(DeviceModel deviceModel, int level)
        {
            DeviceModel = deviceModel;
            Level = level;
        }

        public DeviceModel DeviceModel { get; }

        /// <summary>
        /// Id is the SN but stays null without a DeviceModel, while SN gives an empty string.
        /// </summary>
        public override string Id => DeviceModel?.Sn;

        /// <summary>
        /// Falls back to the SN when the alias is null or empty.
        /// </summary>
        public override string Name => string.IsNullOrEmpty(DeviceModel?.AliasName) ? DeviceModel?.Sn : DeviceModel.AliasName;

        public override string IpAddress => DeviceModel?.IpAddress ?? string.Empty;

        public override string SN => DeviceModel?.Sn ?? string.Empty;

        public override DeviceStatus Status
        {
            get => DeviceModel?.Status ?? DeviceStatus.NotVisible;
            // Writes to the shared DeviceModel and raises no notification. Call
            // NotifyDevicePropertiesChanged.
            set => DeviceModel.Status = value;
        }

        public override bool IsGroup => false;

        /// <summary>
        /// 是否在多选集合中
        /// </summary>
        public bool IsMultiSelected
        {
            get => _isMultiSelected;
            set => SetProperty(ref _isMultiSelected, value);
        }

        /// <summary>
        /// DeviceModel 的字段被改写后通知界面刷新
        /// </summary>
        public void NotifyDevicePropertiesChanged()
        {
            // These values are computed from DeviceModel, so bindings refresh only when this is
            // called.
            RaisePropertyChanged(nameof(DeviceModel));
            RaisePropertyChanged(nameof(Name));
            RaisePropertyChanged(nameof(IpAddress));
            RaisePropertyChanged(nameof(SN));
            RaisePropertyChanged(nameof(Status));
        }
    }
}
