/*
 * Binds one sensor's type selection back to its MFNSensorData.
 */
using Brireria.Base.Uitls.Models;
using Brireria.Core.Device.Control.ExternalDevice.Model;
using Brireria.UI.MonitorControl.Models;

namespace Brireria.UI.MonitorControl.ViewModel.ExternalDevice
{
    /// <summary>
    /// 多功能卡上的一个校正传感器；选择的类型（Data 为类型码）写回 MFNSensorData.DeviceType
    /// </summary>
    public class MFNSensorVM : ViewModelBase
    {
        private ComboBoxMenuItem _selectedMenuItem;

        public MFNSensorData MFNSensorData { get; set; }

        public ComboBoxMenuItem SelectedMenuItem
        {
            get => _selectedMenuItem;
            set
            {
                // Only a changed item whose Data is an int is written. A null item, other Data or
                // a missing MFNSensorData leaves DeviceType as it is.
                if (SetProperty(ref _selectedMenuItem, value) && value?.Data is int deviceType && MFNSensorData != null)
                {
                    MFNSensorData.DeviceType = deviceType;
                }
            }
        }
    }
}
