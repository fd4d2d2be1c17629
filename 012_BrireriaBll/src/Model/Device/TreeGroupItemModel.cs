using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Model.Device
{
    /// <summary>
    /// 设备树中的分组；根分组的 Id 为 "Root"
    /// </summary>
    public class TreeGroupItemModel : TreeItemModel
    {
        private bool _expand;
        private bool _isEditing;

        /// <summary>
        /// group must not be null because its Id is read directly. Id, Name, Level and Expand are
        /// copied once, and later edits to group are not picked up.
        /// </summary>
        public TreeGroupItemModel(DeviceGroupModel group)
        {
            Group = group;
            Id = group.Id;
            Name = group.Name;
            Level = group.Level;
            _expand = group.Expand;
        }

        /// <summary>
        /// 对应的分组数据（名称、展开状态随节点修改）
        /// </summary>
        public DeviceGroupModel Group { get; }

        public override bool IsGroup => true;

        public override string Name
        {
            get => base.Name;
            set
            {
                // Written through so a rename lands in the group data too.
                base.Name = value;
                if (Group != null)
                {
                    Group.Name = value;
                }
            }
        }

        /// <summary>
        /// 所属分组Id
        /// </summary>
        public string Pid => Group?.Pid;

        /// <summary>
        /// Without a Group the type defaults to Device.
        /// </summary>
        public GroupType GroupType => Group?.GroupType ?? GroupType.Device;

        public bool Expand
        {
            get => _expand;
            set
            {
                // Written back only when the value actually changes.
                if (SetProperty(ref _expand, value) && Group != null)
                {
                    Group.Expand = value;
                }
            }
        }

        /// <summary>
        /// 分组名称是否处于编辑状态
        /// </summary>
        public bool IsEditing
        {
            get => _isEditing;
            set => SetProperty(ref _isEditing, value);
        }
    }
}
