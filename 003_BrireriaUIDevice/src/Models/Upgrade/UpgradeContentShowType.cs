namespace Brireria.UI.Device.Models.Upgrade
{
    /// <summary>
    /// 升级设备列表区域显示的内容：None 显示设备列表，其余为占位页
    /// </summary>
    public enum UpgradeContentShowType
    {
        /// <summary>显示设备列表</summary>
        None,
        /// <summary>正在匹配/查询设备</summary>
        Loading,
        /// <summary>请先上传升级包</summary>
        UploadPackage,
        /// <summary>没有可升级（降级）的设备</summary>
        NoDevice,
        /// <summary>云端节点不可用</summary>
        NotNetwork,
        /// <summary>在线升级没有可升级的设备</summary>
        NoData,
    }
}
