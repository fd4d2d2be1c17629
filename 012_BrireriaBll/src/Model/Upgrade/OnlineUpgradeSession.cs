/*
 * Lists the devices of an online upgrade. A device is in the task once its state is anything but
 * NotStart, finished states included, while HasUpgradingDevices counts only in-progress states.
 */
namespace Brireria.Bll.Model.Upgrade
{
    /// <summary>
    /// 在线升级的目标设备
    /// </summary>
    public class OnlineUpgradeSession
    {
        public List<UpgradeDeviceModel> Devices { get; } = new List<UpgradeDeviceModel>();

        public bool HasUpgradingDevices => Devices.Any(d => d.UpgradeState.IsUpgrading());

        public bool IsDeviceInUpgradeTask(string sn)
        {
            return Devices.Any(d => d.DeviceModel?.Sn == sn && d.UpgradeState != UpgradeState.NotStart);
        }
    }
}
