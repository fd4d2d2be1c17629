using System.Collections.ObjectModel;
using Brireria.Base.Uitls.Models;
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Model.Device
{
    /// <summary>
    /// 设备树节点：分组（TreeGroupItemModel）或设备（TreeDeviceItemModel）
    /// </summary>
    public abstract class TreeItemModel : ViewModelBase
    {
        private string _name;
        /// <summary>
        /// Nodes start visible until a filter hides them.
        /// </summary>
        private bool _isVisible = true;
        private bool _isItemSelected;
        private string _errorCode;

        /// <summary>
        /// No change notification, so bindings don't see later Id changes.
        /// </summary>
        public virtual string Id { get; set; }

        public virtual string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        /// <summary>
        /// Groups keep these empty defaults; devices override them from DeviceModel.
        /// </summary>
        public virtual string IpAddress => string.Empty;

        public virtual string SN => string.Empty;

        /// <summary>
        /// 分组没有状态：取 NotVisible，设置不起作用
        /// </summary>
        public virtual DeviceStatus Status
        {
            get => DeviceStatus.NotVisible;
            // The value is discarded and no notification is raised.
            set { }
        }

        public abstract bool IsGroup { get; }

        /// <summary>
        /// 层级，根为 0
        /// </summary>
        public int Level { get; set; }

        /// <summary>
        /// 子节点；设备节点没有子节点，集合为空
        /// </summary>
        public ObservableCollection<TreeItemModel> Children { get; } = new ObservableCollection<TreeItemModel>();

        /// <summary>
        /// 搜索/过滤后是否显示
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        public bool IsItemSelected
        {
            get => _isItemSelected;
            set => SetProperty(ref _isItemSelected, value);
        }

        /// <summary>
        /// 最近一次登录失败时界面显示的错误码
        /// </summary>
        public string ErrorCode
        {
            get => _errorCode;
            set => SetProperty(ref _errorCode, value);
        }
    }
}
