/*
 * Flattens a tree node into the device nodes under it through depth-first recursion.
 */
using Brireria.Bll.Model.Device;

namespace Brireria.UI.MonitorControl.ViewModel.Group
{
    /// <summary>
    /// 分组监控的设备范围：选中分组时为分组下（含子分组）的全部设备，多选时为选中的设备
    /// </summary>
    public static class GroupDeviceSelection
    {
        public static List<TreeDeviceItemModel> DevicesOf(TreeItemModel model)
        {
            var devices = new List<TreeDeviceItemModel>();
            Collect(model, devices);
            return devices;
        }

        private static void Collect(TreeItemModel model, List<TreeDeviceItemModel> devices)
        {
            // A device node is treated as a leaf: it is added and its children are not visited.
            if (model is TreeDeviceItemModel device)
            {
                devices.Add(device);
                return;
            }

            // A null model or null children list adds nothing, so DevicesOf(null) returns an empty
            // list.
            foreach (var child in model?.Children ?? Enumerable.Empty<TreeItemModel>())
            {
                Collect(child, devices);
            }
        }
    }
}
