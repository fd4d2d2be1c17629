/*
 * Actions a host page provides to an upgrade device list: upgrade several devices or one by
 * serial, refresh with cancellation, and show the update notes for a device.
 */
namespace Brireria.UI.Device.ViewModel.Configuration
{
    /// <summary>
    /// 升级设备列表（UpgradeDeviceListViewModel）的宿主：本地升级/降级或在线升级页面
    /// </summary>
    public interface IUpgradeListHost
    {
        void UpgradeSelected(IEnumerable<string> sns);

        void UpgradeOne(string sn);

        Task RefreshAsync(CancellationToken ct = default);

        void ShowUpdateExplanation(string sn);
    }
}
