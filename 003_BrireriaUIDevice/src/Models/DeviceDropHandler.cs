/*
 * Implements drop-target behaviour for a device tree. While dragging, it resolves the target group
 * and shows Move only when the move is allowed; on drop it reparents the nodes and saves them. A
 * dragged device expands to the whole selection when it is itself selected. A drop on a non-group
 * node targets that node's parent group, and a drop on empty space targets the root. Parents are
 * found by searching the tree recursively from the root each time.
 */
using System.Windows;
using GongSolutions.Wpf.DragDrop;
using Brireria.Base.Log;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.UI.Device.ViewModel.List;
using brireria.Core.Device;

namespace Brireria.UI.Device.Models
{
    /// <summary>
    /// 设备树拖放：把设备（拖动的设备在多选集合中时为全部选中设备）或分组拖进另一个分组；
    /// 落在设备上时进入该设备所在的分组。分组不能拖进自己或自己的子分组。
    /// </summary>
    public class DeviceDropHandler : IDropTarget
    {
        private readonly AbsDeviceListViewModel _viewModel;

        public DeviceDropHandler(AbsDeviceListViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        public void DragOver(IDropInfo dropInfo)
        {
            var target = GetTargetGroup(dropInfo.TargetItem);
            // DragOver and Drop use the same GetDraggedItems, GetTargetGroup and CanMove, so the
            // cursor effect matches what Drop would do.
            dropInfo.Effects = CanMove(GetDraggedItems(dropInfo.Data), target) ? DragDropEffects.Move : DragDropEffects.None;
        }

        public void DragLeave(IDropInfo dropInfo)
        {
        }

        public void Drop(IDropInfo dropInfo)
        {
            // MoveToGroup checks CanMove again, so a drop the preview refused changes nothing.
            MoveToGroup(GetDraggedItems(dropInfo.Data), GetTargetGroup(dropInfo.TargetItem));
        }

        /// <summary>
        /// 把节点移到 target 分组下并保存；不能移动时不做任何事，返回 false
        /// </summary>
        public bool MoveToGroup(IList<TreeItemModel> items, TreeGroupItemModel target)
        {
            if (!CanMove(items, target))
            {
                return false;
            }

            foreach (var item in items)
            {
                // The node is detached from its current parent before being added, so it is not
                // listed under two groups. When no parent is found, the node is only added.
                FindParent(_viewModel.TreeViewItems, item)?.Children.Remove(item);
                target.Children.Add(item);
                if (item is TreeGroupItemModel group)
                {
                    // The stored parent id or group id is updated on the underlying model so that
                    // the save below records the new group.
                    group.Group.Pid = target.Id;
                }
                else if (item is TreeDeviceItemModel device)
                {
                    device.DeviceModel.DeviceGroupId = target.Id;
                }
                // The level is the target's level plus one; for example, a target at level 2 gives
                // the item level 3 and its children level 4, applied recursively while saving.
                SetLevelAndSave(item, target.Level + 1);
                NLogHelper.LogInfo(LogModuleType.UI, $"拖放 {item.Name} 到分组 {target.Name}");
            }
            return true;
        }

        private IList<TreeItemModel> GetDraggedItems(object data)
        {
            if (data is TreeDeviceItemModel device)
            {
                // If the dragged device is in the selection, every selected device moves, not just
                // the one under the cursor. Any data that is neither a device nor a group yields
                // an empty list, which CanMove rejects.
                return _viewModel.SelectedDevices.Contains(device)
                    ? _viewModel.SelectedDevices.Cast<TreeItemModel>().ToList()
                    : new List<TreeItemModel> { device };
            }
            return data is TreeGroupItemModel group ? new List<TreeItemModel> { group } : new List<TreeItemModel>();
        }

        private TreeGroupItemModel GetTargetGroup(object targetItem)
        {
            if (targetItem is TreeGroupItemModel group)
            {
                return group;
            }
            // TreeViewItems is the root group. A non-group target resolves to the group that
            // contains it, or to null if it is not found, and CanMove rejects null.
            return targetItem is TreeItemModel item ? FindParent(_viewModel.TreeViewItems, item) : _viewModel.TreeViewItems;
        }

        private bool CanMove(IList<TreeItemModel> items, TreeGroupItemModel target)
        {
            // The move is allowed when at least one item is outside the target, so a mixed
            // selection still moves. Items already in the target are then removed and added back
            // to the end of its children.
            if (target == null || items.Count == 0)
            {
                return false;
            }

            // 全部已在目标分组下时无需移动；分组不能进入自己的子树
            return items.Any(item => FindParent(_viewModel.TreeViewItems, item) != target)
                && items.All(item => item is not TreeGroupItemModel group || !Contains(group, target));
        }

        private static bool Contains(TreeItemModel root, TreeItemModel node)
        {
            // Searches the subtree by reference. It is used so that a group cannot be dropped on
            // itself or on any of its descendants.
            return root == node || root.Children.Any(child => Contains(child, node));
        }

        private static TreeGroupItemModel FindParent(TreeItemModel root, TreeItemModel node)
        {
            if (root == null)
            {
                return null;
            }
            if (root.Children.Contains(node))
            {
                return root as TreeGroupItemModel;
            }
            // Depth-first search returning the first node whose direct children contain the given
            // node, as a group; the result is null when the node is not in the tree or its parent
            // is not a group.
            return root.Children.Select(child => FindParent(child, node)).FirstOrDefault(found => found != null);
        }

        private static void SetLevelAndSave(TreeItemModel item, int level)
        {
            item.Level = level;
            if (item is TreeDeviceItemModel device)
            {
                // Devices are saved by serial through the device manager. Groups are saved through
                // the list service and then each child is handled recursively, so moving a group
                // re-saves its whole subtree.
                DeviceManager.Instance.SaveDeviceModelBySn(device.SN);
            }
            else if (item is TreeGroupItemModel group)
            {
                group.Group.Level = level;
                DeviceListService.Instance.UpdateDeviceGroupModel(group);
                foreach (var child in group.Children)
                {
                    SetLevelAndSave(child, level + 1);
                }
            }
        }
    }
}
