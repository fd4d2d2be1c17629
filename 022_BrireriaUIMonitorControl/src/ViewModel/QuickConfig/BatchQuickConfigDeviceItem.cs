/*
 * Wraps one device for the batch import list and pairs it with a notifying import state, which the
 * batch view model moves through Waiting, Importing, Success and Failed.
 */
using Brireria.Base.Uitls.Models;
using brireria.Core.Device.Model.Device;

namespace Brireria.UI.MonitorControl.ViewModel.QuickConfig;

/// <summary>
/// 批量快速配置中的一台设备及其导入状态
/// </summary>
public class BatchQuickConfigDeviceItem : ViewModelBase
{
    /// <summary>
    /// 导入状态：等待、导入中、成功、失败
    /// </summary>
    public enum ImportState
    {
        Waiting,
        Importing,
        Success,
        Failed,
    }

    private ImportState _state;

    public BatchQuickConfigDeviceItem(DeviceModel device)
    {
        Device = device;
    }

    public DeviceModel Device { get; }

    /// <summary>
    /// Falls back to the serial number when the alias is null or empty.
    /// </summary>
    public string Name => string.IsNullOrEmpty(Device.AliasName) ? Device.Sn : Device.AliasName;

    public ImportState State
    {
        get => _state;
        set => SetProperty(ref _state, value);
    }
}
